/*
 * Holds a count and recolors itself from application resources whenever the count is set; a
 * positive amount gets the app color as background with contrast text.
 */
using static PriviRo.Controls.Dashboard;
using Xamarin.Forms;

namespace PriviRo.Views
{
    public class EventDashboardElement : DashboardElement
    {
        protected int _amount;
        protected Color _txtColor;
        public Color TxtColor
        {
            get => _txtColor;
            set
            {
                _txtColor = value;
                OnPropertyChanged(nameof(TxtColor));
            }
        }
        public int Amount
        {
            get => _amount;
            set
            {
                _amount = value;
                // Zero and negative amounts share the plain branch.
                if(_amount > 0)
                {
                    // The resource indexer throws if a key is missing.
                    TxtColor = (Color)Application.Current.Resources["ContrastBgColor"];
                    BgColor = (Color)Application.Current.Resources["AppColor"];
                } else
                {
                    TxtColor = (Color)Application.Current.Resources["PrimaryTxtColor"];
                    BgColor = (Color)Application.Current.Resources["ContrastBgColor"];
                }
                    // Raised after both color changes.
                    OnPropertyChanged(nameof(Amount));
            }
        }
    }
}
