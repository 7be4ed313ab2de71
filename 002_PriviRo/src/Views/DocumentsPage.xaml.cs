/*
 * Code-behind for a page bound to itself, which exposes a command that moves its web view back
 * through its history.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocumentsPage: ContentPage
    {
        public DocumentsPage ViewModel
        {
            get => BindingContext as DocumentsPage;
            set => BindingContext = value;
        }

        public ICommand BackCommand { get; private set; }

        public DocumentsPage()
        {
            // The command reads webView only when it runs, after InitializeComponent has created
            // it, and does nothing when there is no history.
            BackCommand = new Command(() =>
            {
                if (webView.CanGoBack)
                {
                    webView.GoBack();
                }
            });

            InitializeComponent();

            // The page binds to itself last, so its XAML bindings find BackCommand already set.
            ViewModel = this;
        }
    }
}
