/*
 * Shows broadcast messages as popups once the page has appeared, and clears the page-showing flag
 * when the page leaves the screen.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;

namespace PriviRo.Views
{
    public partial class SystemsPage : ContentPage
    {
        public async Task HandleBroadcast(string title, string content, string contentType)
        {
            // Broadcasts that arrive before the first full appearance are dropped, not queued.
            if (appeared)
            {
                await Navigation.PushPopupAsync(new BroadcastPopup(title, content, contentType));
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            pageShowing = false;
        }
    }
}
