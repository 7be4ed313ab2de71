/*
 * A Xamarin.Forms page lists a view model's fire points and opens a detail page for the selected
 * item, passing on the path segments it received. The view model is the page's binding context,
 * and its error messages are shown as alerts on the main thread. While the page is visible, the
 * view model is active and the page forwards system web-service responses to SystemsPage with the
 * parent system's id.
 */
using System;
using System.Collections.ObjectModel;
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviRo.ViewModels;
using System.Windows.Input;
using PriviRo.Helpers;

namespace PriviRo.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PointsPage : ContentPage {
        /// <summary>
        /// Reads and writes BindingContext directly, so it returns null if the context holds any
        /// other type.
        /// </summary>
        public PointsVM ViewModel {
            get {
                return BindingContext as PointsVM;
            }
            set {
                BindingContext = value;
            }
        }

        public ObservableCollection<string> PathSegments { get; }

        public ICommand SelectedCommand { get; private set; }

        public PointsPage(ObservableCollection<string> path, PointsVM vm) : base() {

            PathSegments = path;

            // The command is enabled only while IsBusy is false, and a selection that is not a
            // FirePointVM leaves nothing to push.
            SelectedCommand = new AsyncCommand(async () => {
                if (cvItems.SelectedItem != null) {
                    ViewModel.SelectedItem = cvItems.SelectedItem as FirePointVM;
                    if (ViewModel.SelectedItem != null) {
                        // подать нафиг это выделение и переход далее в подробности по пожарному ШС
                        await Navigation.PushAsync(new PointDetailPage(PathSegments, ViewModel.SelectedItem));
                        // выделение заново
                        cvItems.SelectedItem = null;
                    }
                }
            }, s => !IsBusy, null, false);

            InitializeComponent();
            ViewModel = vm;

            ViewModel.OnVMMessage += (type, message) => {
                // Only ERROR messages are shown, and every other message type is ignored.
                if (type == ViewMessage.ERROR) {
                    Device.BeginInvokeOnMainThread(async () =>
                        await DisplayAlert(LocalizationWorker._("Error"), message, LocalizationWorker._("Ok"))
                    );
                }
            };
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            ViewModel.ActivateVM();
            // This pairs with the Unsubscribe in OnDisappearing, so repeated appearances don't
            // stack handlers for the same message.
            MessagingCenter.Subscribe<SystemsVM, SellaNex.Data.WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) => {
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            });
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();
            ViewModel.DeactivateVM();
            MessagingCenter.Unsubscribe<SystemsVM, SellaNex.Data.WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
