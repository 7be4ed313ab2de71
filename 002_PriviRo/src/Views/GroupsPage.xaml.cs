/*
 * Lists a panel's groups through a GroupsVM and opens a timed bypass popup for a chosen group. The
 * view model is active, and system responses are handled, only while the page is visible. Errors
 * from the view model appear as alerts on the UI thread.
 */
using System;
using PriviRo.ViewModels;
using PriviRo.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using SellaNex.Data;
using System.Windows.Input;
using SellaNex;
using PriviRo.Helpers;
using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupsPage : ContentPage
    {
        /// <summary>
        /// Stored in BindingContext, so XAML bindings resolve against this GroupsVM; reads give
        /// null if the context holds another type.
        /// </summary>
        public GroupsVM ViewModel { get => BindingContext as GroupsVM; set => BindingContext = value; }
        public ObservableCollection<string> PathSegments { get; }

        public GroupsPage(ObservableCollection<string> path, GroupsVM vm)
        {
            PathSegments = path;
            // Set before InitializeComponent because this property raises no change notification,
            // so bindings created during loading would miss a later assignment.
            TimedBypassCommand = new AsyncCommand<FireGroupVM>(async (FireGroupVM group) => { await Navigation.PushPopupAsync(new TimedOperationPopup(ViewModel.ParentPanel.ParentSystem.Id, ViewModel.ParentPanel.Id, FireItem.GROUP, group.Id)); });
            InitializeComponent();

            ViewModel = vm;
            ViewModel.OnVMMessage += (ViewMessage type, string message)
                =>
            {
                // Other message types are ignored.
                if (type == ViewMessage.ERROR)
                {
                    Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Error"._(), message, "Ok"._()); });
                }
            };

        }

        public ICommand TimedBypassCommand { get; private set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.ActivateVM();

            // Responses go to SystemsPage's shared handler with this page's system id;
            // OnDisappearing removes this subscription.
            MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (SystemsVM sender, WSResponse response) =>
            {
                SystemsPage.HandleSystemResponse(this, ViewModel.ParentPanel.ParentSystem.Id, response, ViewModel.ParentPanel.ParentSystem.InnerCRCChanged);
            }, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.DeactivateVM();
            MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE);
        }
    }
}
