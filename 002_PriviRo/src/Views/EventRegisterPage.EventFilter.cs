/*
 * Declares a four-member enum nested inside the partial page class.
 */
using Xamarin.Forms;

namespace PriviRo.Views
{
    public partial class EventRegisterPage : ContentPage
    {
        public enum EventFilter
        {
            ALL,
            ALARMS,
            FAULTS,
            TESTS
        }
    }
}
