/*
 * A Xamarin.Forms view that draws a round badge with an icon and a counter label, styled through
 * bindable properties. Every property change runs through OnPropertyChanged, which copies the new
 * value onto the child elements declared in the XAML. Color changes are applied differently
 * depending on IsActive, and toggling IsActive calls SetActive to repaint the whole active or
 * inactive color scheme. Colors are applied only at the moment they change, so a color ignored in
 * the current state takes effect only once IsActive flips.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace PriviRo.Controls
{
    public partial class BadgeCounter : ContentView
    {
        /// <summary>
        /// The counter is a string so it can carry text as well as numbers; every property here is
        /// declared TwoWay.
        /// </summary>
        public static readonly BindableProperty LabelCounterProperty =
            BindableProperty.Create(nameof(LabelCounter), typeof(string), typeof(BadgeCounter), null, BindingMode.TwoWay);

        public static readonly BindableProperty BadgeColorProperty =
            BindableProperty.Create(nameof(BadgeColor), typeof(Color), typeof(BadgeCounter), default(Color), BindingMode.TwoWay);

        public static readonly BindableProperty BadgeIconProperty =
            BindableProperty.Create(nameof(BadgeIcon), typeof(string), typeof(BadgeCounter), null, BindingMode.TwoWay);

        public static readonly BindableProperty BadgeFontFamilyProperty =
            BindableProperty.Create(nameof(BadgeFontFamily), typeof(string), typeof(BadgeCounter), null, BindingMode.TwoWay);

        public static readonly BindableProperty BadgeLineColorProperty =
            BindableProperty.Create(nameof(BadgeLineColor), typeof(Color), typeof(BadgeCounter), default(Color), BindingMode.TwoWay);

        public static readonly BindableProperty BadgeBorderColorProperty =
            BindableProperty.Create(nameof(BadgeBorderColor), typeof(Color), typeof(BadgeCounter), default(Color), BindingMode.TwoWay);

        public static readonly BindableProperty BadgeInactiveColorProperty =
           BindableProperty.Create(nameof(BadgeInactiveColor), typeof(Color), typeof(BadgeCounter), default(Color), BindingMode.TwoWay);

        public static readonly BindableProperty IsActiveProperty =
            BindableProperty.Create(nameof(IsActive), typeof(bool), typeof(BadgeCounter), false, BindingMode.TwoWay);

        public static readonly BindableProperty BadgeRadiusRequestProperty =
            BindableProperty.Create(nameof(BadgeRadiusRequest), typeof(double), typeof(BadgeCounter), 0.0, BindingMode.TwoWay);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(BadgeCounter), null, BindingMode.TwoWay);

        public string LabelCounter
        {
            get => (string)GetValue(LabelCounterProperty);
            set => SetValue(LabelCounterProperty, value);
        }

        public Color BadgeColor
        {
            get => (Color)GetValue(BadgeColorProperty);
            set => SetValue(BadgeColorProperty, value);
        }

        public string BadgeIcon
        {
            get => (string)GetValue(BadgeIconProperty);
            set => SetValue(BadgeIconProperty, value);
        }

        public string BadgeFontFamily
        {
            get => (string)GetValue(BadgeFontFamilyProperty);
            set => SetValue(BadgeFontFamilyProperty, value);
        }

        public Color BadgeLineColor
        {
            get => (Color)GetValue(BadgeLineColorProperty);
            set => SetValue(BadgeLineColorProperty, value);
        }

        public Color BadgeBorderColor
        {
            get => (Color)GetValue(BadgeBorderColorProperty);
            set => SetValue(BadgeBorderColorProperty, value);
        }

        public Color BadgeInactiveColor
        {
            get => (Color)GetValue(BadgeInactiveColorProperty);
            set => SetValue(BadgeInactiveColorProperty, value);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public double BadgeRadiusRequest
        {
            get => (double)GetValue(BadgeRadiusRequestProperty);
            set => SetValue(BadgeRadiusRequestProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        /// <summary>
        /// Until BadgeRadiusRequest is set, the badge container is sized 40 by 40.
        /// </summary>
        public BadgeCounter()
        {
            InitializeComponent();
            labelGroup.IsVisible = true;
            circleBtnContainer.WidthRequest = circleBtnContainer.HeightRequest = 40;
        }

        /// <summary>
        /// Each change updates only the children tied to the changed property, and only one branch
        /// runs per change.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == LabelCounterProperty.PropertyName)
            {
                // "1500" shows "999+", "007" shows "7", and non-numeric text such as "new" or a
                // null value is shown unchanged.
                if (int.TryParse(LabelCounter, out int convertedVal))
                    labelCounter.Text = convertedVal > 999 ? "999+" : "" + convertedVal;
                else labelCounter.Text = LabelCounter;
            }
            else if (propertyName == BadgeColorProperty.PropertyName)
            {
                // When active, BadgeColor fills both buttons; when inactive, it only outlines
                // them.
                if (IsActive)
                    circleButton.BackgroundColor = labelButton.BackgroundColor = BadgeColor;
                else
                    circleButton.BorderColor = labelButton.BorderColor = BadgeColor;
            }
            else if (propertyName == BadgeFontFamilyProperty.PropertyName)
                badgeLabel.FontFamily = BadgeFontFamily;
            else if (propertyName == BadgeIconProperty.PropertyName)
                badgeLabel.Text = BadgeIcon;
            else if (propertyName == BadgeLineColorProperty.PropertyName)
            {
                // While inactive, the line color is stored but not shown until SetActive runs on
                // activation.
                if (IsActive)
                    labelCounter.TextColor = badgeLabel.TextColor = labelButton.BorderColor = BadgeLineColor;
            }
            else if (propertyName == BadgeBorderColorProperty.PropertyName)
            {
                // While active, only the circle's border follows this color.
                if (IsActive)
                    circleButton.BorderColor = BadgeBorderColor;

                // While inactive, this color is used for the text and labelButton border. The next
                // line then sets labelButton's border back to BadgeColor, so only the text keeps
                // this color.
                if (!IsActive)
                {
                    labelCounter.TextColor = badgeLabel.TextColor = labelButton.BorderColor = BadgeBorderColor;
                    circleButton.BorderColor = labelButton.BorderColor = BadgeColor;
                }
            }
            else if (propertyName == BadgeInactiveColorProperty.PropertyName)
            {
                // While active, the inactive fill is ignored until the badge is deactivated.
                if (!IsActive)
                    circleButton.BackgroundColor = labelButton.BackgroundColor = BadgeInactiveColor;
            }
            else if (propertyName == BadgeRadiusRequestProperty.PropertyName)
            {
                // The value sets width and height equally, so 30 gives a 30 by 30 container.
                circleBtnContainer.WidthRequest = circleBtnContainer.HeightRequest = BadgeRadiusRequest;
            }
            else if (propertyName == IsActiveProperty.PropertyName)
            {
                // Repaints every state-dependent color at once, so colors set while in the other
                // state take effect here.
                SetActive();
            }
            else if (propertyName == CommandProperty.PropertyName)
                circleButton.Command = Command;
        }

        /// <summary>
        /// Applies the full color scheme for the current IsActive value, reading all color
        /// properties at once.
        /// </summary>
        private void SetActive()
        {
            if (IsActive)
            {
                // Active: BadgeLineColor colors the text and labelButton outline.
                labelCounter.TextColor = badgeLabel.TextColor = labelButton.BorderColor = BadgeLineColor;
                // Active: BadgeColor fills both buttons.
                circleButton.BackgroundColor = labelButton.BackgroundColor = BadgeColor;
                // Active: the circle's border uses BadgeBorderColor.
                circleButton.BorderColor = BadgeBorderColor;
            }
            else
            {
                // Inactive: BadgeBorderColor colors the text.
                labelCounter.TextColor = badgeLabel.TextColor = BadgeBorderColor;
                // Inactive: both buttons are filled with BadgeInactiveColor.
                circleButton.BackgroundColor = labelButton.BackgroundColor = BadgeInactiveColor;
                // Inactive: BadgeColor outlines both buttons.
                circleButton.BorderColor = labelButton.BorderColor = BadgeColor;
            }
        }
    }
}
