/*
 * Builds the installer shell's flyout in code. It registers an InvertBool converter and a
 * FlyoutItemEx style coloured from application resources, then adds seven page items, each with a
 * translated title and a font-glyph icon. Logout and support menu items follow, with their
 * commands bound to the binding context, and the header, item and menu-item templates are set
 * last. Every lookup goes through Application.Current.Resources, so each key used must already be
 * there when InitializeComponent runs.
 */
using System;
using Xamarin.Forms;
using PriviRo.ViewModels;
using PriviRo.Views;
using Xamarin.Forms.Xaml;
using PriviRo.Controls;
using PriviRo.Converters;
using PriviRo.Extensions;

namespace PriviRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShellInstaller : Shell
    {
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            Resources = resources;
            resources.Add("InvertBool", new InvertBoolConverter());

            var flyoutItemStyle = new Style(typeof(FlyoutItemEx));
            flyoutItemStyle.Setters.Add(new Setter { Property = Shell.BackgroundColorProperty, Value = GetResource("NavbarBgColor") });
            flyoutItemStyle.Setters.Add(new Setter { Property = Shell.ForegroundColorProperty, Value = GetResource("ContrastTxtColor") });
            flyoutItemStyle.Setters.Add(new Setter { Property = Shell.TitleColorProperty, Value = GetResource("ContrastTxtColor") });
            flyoutItemStyle.Setters.Add(new Setter { Property = Shell.NavBarHasShadowProperty, Value = true });
            resources.Add(flyoutItemStyle);

            FlyoutBackgroundColor = (Color)GetResource("NavbarBgColor");
            Title = Translate("BrateRen");
            FlyoutBackdrop = new SolidColorBrush((Color)GetResource("LoadingBgColor"));

            Items.Add(CreateFlyoutItem("Home", false, "Systems", "\uF4C5", "MaterialFontFamily", typeof(SystemsPage)));
            Items.Add(CreateFlyoutItem("Enroll", false, null, "\uE806", "TalmenexFontFamily", typeof(EnrollInstallerPage)));
            Items.Add(CreateFlyoutItem("Customer", true, null, "\u6160", "MaterialFontFamily", typeof(CustomersListPage)));
            Items.Add(CreateFlyoutItem("Calendar", false, "Calendar", "\uE810", "TalmenexFontFamily", typeof(CalendarPage)));
            Items.Add(CreateFlyoutItem("Account", false, null, "\uF004", "MaterialFontFamily", typeof(ProfilePage)));
            Items.Add(CreateFlyoutItem("Documents", false, null, "\uF219", "MaterialFontFamily", typeof(DocumentsPage)));
            Items.Add(CreateFlyoutItem("Map", false, null, "\uF34E", "MaterialFontFamily", typeof(MapPage)));

            var logoutItem = new MenuItem { Text = Translate("Logout"), IconImageSource = "\uF343" };
            logoutItem.SetBinding(MenuItem.CommandProperty, "LogoutCommand");
            Items.Add(logoutItem);

            var supportItem = new MenuItem { Text = Translate("SupportFeedback"), IconImageSource = "\uF625" };
            supportItem.SetBinding(MenuItem.CommandProperty, "SupportCommand");
            Items.Add(supportItem);

            FlyoutHeaderTemplate = new DataTemplate(LoadFlyoutHeaderTemplate);
            ItemTemplate = new DataTemplate(LoadItemTemplate);
            MenuItemTemplate = new DataTemplate(LoadMenuItemTemplate);
        }

        private FlyoutItemEx CreateFlyoutItem(string titleKey, bool isPlural, string route, string icon, string fontFamilyKey, Type pageType)
        {
            var item = new FlyoutItemEx();
            item.Title = Translate(titleKey, isPlural);
            if (route != null)
                item.Route = route;
            item.Icon = icon;
            // The cast needs the resource to be an OnPlatform<string>; any other type throws here.
            item.FontFamily = (OnPlatform<string>)GetResource(fontFamilyKey);
            // DataTemplate(pageType) creates the page only when the item's content is first shown.
            item.Items.Add(new ShellContent { ContentTemplate = new DataTemplate(pageType) });
            return item;
        }

        private object LoadFlyoutHeaderTemplate() => new FlyoutHeaderTemplateLoader { parentValues = new object[] { this } }.LoadDataTemplate();

        private object LoadItemTemplate() => CreateFlyoutItemView();

        private object LoadMenuItemTemplate() => new MenuItemTemplateLoader { parentValues = new object[] { this } }.LoadDataTemplate();

        private static string Translate(string text, bool isPlural = false)
        {
            var extension = new TranslateExtension { Text = text };
            if (isPlural)
                extension.IsPlural = true;
            return (string)((IMarkupExtension)extension).ProvideValue(null);
        }

        private static object GetResource(string key)
        {
            return Application.Current.Resources[key];
        }
    }
}
