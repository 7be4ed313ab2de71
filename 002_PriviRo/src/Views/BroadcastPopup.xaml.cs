/*
 * Shows a popup with a title and body whose rendering depends on a content-type string: "html" and
 * "url" render as HTML, anything else as plain text. For "url", the body is also styled as a link
 * and opened in the browser when tapped. The page is its own binding context, so the XAML binds
 * straight to its properties and commands.
 */
using System;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using PriviRo.Helpers;
using Xamarin.Essentials;
using Rg.Plugins.Popup.Pages;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BroadcastPopup : PopupPage
    {
        private string _contentTitle;
        public string ContentTitle
        {
            get { return _contentTitle; }
            set
            {
                _contentTitle = value;
                OnPropertyChanged("ContentTitle");
            }
        }
        private string _contentBody;
        public string ContentBody
        {
            get { return _contentBody; }
            set
            {
                _contentBody = value;
                OnPropertyChanged("ContentBody");
            }
        }
        private TextType _contentType;
        public TextType ContentType
        {
            get { return _contentType; }
            set
            {
                _contentType = value;
                OnPropertyChanged("ContentType");
            }
        }
        /// <summary>
        /// contentType must be non-null, and its matching is exact and case-sensitive, so "URL"
        /// renders as plain text.
        /// </summary>
        public BroadcastPopup(string title, string content, string contentType)
        {
            CloseCommand = new AsyncCommand(async () =>
            {
                // Pops only while a popup is on the stack, so a second close after the popup is
                // gone does nothing.
                if (PopupNavigation.Instance.PopupStack.Count > 0)
                    await Navigation.PopPopupAsync();
            });
            ContentBodyTapCommand = new AsyncCommand(async () =>
            {
                if (contentType.Equals("url"))
                {
                    // Uses ContentBody at tap time, so a later change to the body changes the
                    // target; browser errors are ignored.
                    try { await Browser.OpenAsync(ContentBody); } catch { }
                }
            });
            InitializeComponent();
            ViewModel = this;
            ContentTitle = title;
            ContentBody = content;
            ContentType = contentType.Equals("html") || contentType.Equals("url") ? TextType.Html : TextType.Text;
            // lbl_ContentBody exists only after InitializeComponent, so this styling must come
            // after it.
            if (contentType.Equals("url"))
            {
                lbl_ContentBody.TextColor = Color.Blue;
                lbl_ContentBody.TextDecorations = TextDecorations.Underline;
                lbl_ContentBody.BackgroundColor = Color.White;
            }
        }
        public BroadcastPopup ViewModel
        {
            get { return BindingContext as BroadcastPopup; }
            set { BindingContext = value; }
        }
        public ICommand CloseCommand { get; private set; }
        public ICommand ContentBodyTapCommand { get; private set; }
    }
}
