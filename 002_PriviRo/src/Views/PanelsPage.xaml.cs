/*
 * Shows a dashboard of tiles for the selected panel and opens the matching detail page when a tile
 * is chosen. The constructor builds the tile list, hiding the loop and walk-test tiles from users
 * who are not installers, and wires the commands before the XAML loads. When a tile is chosen, its
 * tag is matched to a page, which is pushed with the breadcrumb path extended by the selected
 * panel's name. While the page is visible it also forwards system responses to the shared handler
 * in SystemsPage.
 */
using SellaNex.Data;
using static PriviRo.Controls.Dashboard;
using PriviRo.Extensions;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PanelsPage : ContentPage
    {
        public ObservableCollection<string> PathSegments { get; private set; }
        public ObservableCollection<DashboardElement> Elements { get; set; } = new ObservableCollection<DashboardElement>();
        public ICommand SelectedCommand { get; set; }
        public ICommand FocusPickerCommand { get; set; }

        /// <summary>
        /// Typed view of BindingContext; the getter yields null when the context is not a PanelsVM,
        /// so it must be set before any member that dereferences it runs.
        /// </summary>
        public PanelsVM ViewModel
        {
            get
            {
                return BindingContext as PanelsVM;
            }
            set
            {
                BindingContext = value;
            }
        }

        public PanelsPage(ObservableCollection<string> path, PanelsVM viewModel)
        {
            // Copies the caller's segments, so changes to the caller's collection after
            // construction do not alter this page's breadcrumb.
            PathSegments = new ObservableCollection<string>(path);
            Elements.Clear();
            // Tiles appear in insertion order: zones, loops for installers only, groups, timers,
            // dialer, extinctions, then walk test for installers only.
            Elements.Add(new DashboardElement
            {
                Title = LocalizationWorker._("_ZONES"),
                Tag = "_ZONES",
                Image = "戀",
                BgColor = new Color(0.5, 0.82, 0.98)
            });
            if (App.CurrentUser.IsInstaller)
            {
                Elements.Add(new DashboardElement
                {
                    Title = LocalizationWorker._("_LOOPS"),
                    Tag = "_LOOPS",
                    Image = "\uF4AA",
                    BgColor = new Color(0.53, 0.53, 1.0)
                });
            }
            Elements.Add(new DashboardElement
            {
                Title = LocalizationWorker._("_GROUPS"),
                Tag = "_GROUPS",
                Image = "ｵ",
                BgColor = new Color(0.91, 0.64, 0.97)
            });
            Elements.Add(new DashboardElement
            {
                Title = LocalizationWorker._("_TIMERS"),
                Tag = "_TIMERS",
                Image = "\uF150",
                BgColor = new Color(0.44, 0.76, 0.38)
            });
            Elements.Add(new DashboardElement
            {
                Title = LocalizationWorker._("_DIALER"),
                Tag = "_DIALER",
                Image = "龜",
                BgColor = new Color(0.92, 0.55, 0.46)
            });
            Elements.Add(new DashboardElement
            {
                Title = LocalizationWorker._("_EXTINCTIONS"),
                Tag = "_EXTINCTIONS",
                Image = "／",
                BgColor = new Color(0.87, 0.82, 0.15)
            });
            if (App.CurrentUser.IsInstaller)
            {
                Elements.Add(new DashboardElement
                {
                    Title = LocalizationWorker._("_WALKTEST"),
                    Tag = "_WALKTEST",
                    Image = "\uF583",
                    BgColor = new Color(0.87, 0.58, 0.04)
                });
            }
            // Each tile's Tag picks the destination page; a tag with no case does nothing.
            SelectedCommand = new AsyncCommand<DashboardElement>(async (e) =>
            {
                // Extends the breadcrumb with the selected panel's name, e.g. path ["Site",
                // "System"] with panel "P1" gives ["Site", "System", "P1"], which is handed to the
                // next page.
                var newPath = new ObservableCollection<string>(this.PathSegments)
                {
                    ViewModel.SelectedItem.Name
                };
                switch (e.Tag)
                {
                    case "_ZONES":
                        await Navigation.PushAsync(new ZonesPage(newPath, new ZonesVM(ViewModel.SelectedItem, true)));
                        break;
                    case "_GROUPS":
                        // An alert replaces navigation when the panel has no group data; timers,
                        // extinctions and loops follow the same pattern below.
                        if (ViewModel.SelectedItem.Groups != null)
                        {
                            await Navigation.PushAsync(new GroupsPage(newPath, new GroupsVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("NoGroups"), LocalizationWorker._("Ok"));
                        }

                        break;
                    case "_TIMERS":
                        if (ViewModel.SelectedItem.Timers != null)
                        {
                            await Navigation.PushAsync(new TimersPage(newPath, new TimersVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("NoTimers"), LocalizationWorker._("Ok"));
                        }

                        break;
                    case "_DIALER":
                        if (ViewModel.SelectedItem != null)
                        {
                            await Navigation.PushAsync(new DialersPage(newPath, new DialerVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("PanelPick"), LocalizationWorker._("Ok"));
                        }

                        break;
                    case "_EXTINCTIONS":
                        if (ViewModel.SelectedItem.Extinguishers != null)
                        {
                            await Navigation.PushAsync(new ExtinctionsPage(newPath, new ExtinctionsVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("NoExtinctions"), LocalizationWorker._("Ok"));
                        }

                        break;
                    case "_WALKTEST":
                        // Walk test depends on the parent system's CanTest flag rather than on
                        // panel data, and it shows a Warning instead of an Info alert.
                        if (ViewModel.SelectedItem.ParentSystem.CanTest)
                        {
                            // Walk test reuses ZonesVM, with false as its second argument where
                            // the zones tile passes true, and it also receives the selected panel
                            // directly.
                            await Navigation.PushAsync(new WalktestSelectPage(newPath, ViewModel.SelectedItem, new ZonesVM(ViewModel.SelectedItem, false)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Warning"), LocalizationWorker._("SystemOpeNotEnabled"), LocalizationWorker._("Ok"));
                        }

                        break;
                    case "_LOOPS":
                        if (ViewModel.SelectedItem.Loops != null)
                        {
                            await Navigation.PushAsync(new LoopsPage(newPath, new LoopsVM(ViewModel.SelectedItem)));
                        }
                        else
                        {
                            await DisplayAlert(LocalizationWorker._("Info"), LocalizationWorker._("NoLoops"), LocalizationWorker._("Ok"));
                        }

                        break;
                }
            });
            // Focuses the panelPicker element declared in the XAML, which exists only after
            // InitializeComponent has run.
            FocusPickerCommand = new Command(() =>
            {
                panelPicker.Focus();
            });

            // Both commands are created before this call. They are plain properties that raise no
            // change notification, so any binding resolved here reads values that are already set.
            InitializeComponent();
            ViewModel = viewModel;
            // Runs after the view model is assigned, because the ViewModel getter returns null
            // until then; index 0 sets the first item as the initial selection.
            ViewModel.SelectedIndex = 0;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribes each time the page appears, so responses sent by SystemsVM are handled
            // only while this page is on screen. The handler receives the parent system's Id and
            // its InnerCRCChanged value along with the response.
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>{
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentSystem.Id, response, ViewModel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Pairs with the subscription in OnAppearing. Without it, every return to this page
            // would add another handler, and responses would be processed more than once.
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
