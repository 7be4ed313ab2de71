/*
 * Fills the app's resource dictionary in code with colors, per-platform values and control styles;
 * later entries read earlier ones through Resources[...], so each key must be added before it is
 * looked up.
 */
using PriviRo.Effects;
using PriviRo.Extensions;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviRo {

    public partial class App : Application {

        private void InitializeComponent() {
            Resources.Add("BooleanTrue", true);
            Resources.Add("BooleanFalse", false);

            Resources.Add("PrimaryBgColor", Color.FromHex("#303030"));
            Resources.Add("SecondaryBgColor", Color.FromHex("#707070"));
            Resources.Add("NavbarBgColor", Color.FromHex("#212121"));
            Resources.Add("GridBgColor", Color.FromHex("#464646"));
            Resources.Add("ContrastBgColor", Color.FromHex("#FFFFFF"));
            Resources.Add("LoadingBgColor", Color.FromHex("#7F000000"));
            Resources.Add("PrimaryTxtColor", Color.FromHex("#707070"));
            Resources.Add("AlternativeTxtColor", Color.FromHex("#95989A"));
            Resources.Add("SecondaryTxtColor", Color.FromHex("#008B8B"));
            Resources.Add("ContrastTxtColor", Color.FromHex("#FFFFFF"));
            Resources.Add("AlarmColor", Color.FromHex("#BA1B24"));
            Resources.Add("FaultColor", Color.FromHex("#F9C02F"));
            Resources.Add("WarningColor", Color.FromHex("#F0AD4E"));
            Resources.Add("TestColor", Color.FromHex("#777777"));
            Resources.Add("CloudColor", Color.FromHex("#68A4CF"));
            Resources.Add("MaintenanceColor", Color.FromHex("#B7CB29"));
            Resources.Add("AppColor", Color.FromHex("#953735"));
            Resources.Add("AppAccentColor", Color.FromHex("#325995"));
            Resources.Add("NavbarBtnColor", Color.FromHex("#FFFFFF"));
            Resources.Add("AppSecondaryHueShift", -145d);

            Resources.Add("MaterialFontFamily", new OnPlatform<string> {
                Platforms = {
                    CreateOn("iOS", "Material Design Icons"),
                    CreateOn("Android", "materialdesignicons-webfont.ttf#Material Design Icons")
                }
            });

            Resources.Add("TalmenexFontFamily", new OnPlatform<string> {
                Platforms = {
                    CreateOn("iOS", "talmenex-font"),
                    CreateOn("Android", "talmenex-font.ttf# talmenex-font")
                }
            });

            Resources.Add("ActivityIndicatorScale", new OnPlatform<double> {
                Platforms = {
                    CreateOn("iOS", 3d),
                    CreateOn("Android", 1d)
                }
            });

            Resources.Add("DarkenOniOS", new OnPlatform<Color> {
                Platforms = {
                    CreateOn("iOS", ProvideColor(new ChangeHSL {
                        Source = (Color)Resources["ContrastBgColor"],
                        AmountL = 0.9
                    })),
                    CreateOn("Android", Resources["ContrastBgColor"])
                }
            });

            Resources.Add("DefaultActivityIndicatoryStyle", new Style(typeof(ActivityIndicator)) {
                Setters = {
                    CreateSetter(VisualElement.ScaleProperty, Resources["ActivityIndicatorScale"]),
                    CreateSetter(ActivityIndicator.ColorProperty, Resources["AppColor"])
                }
            });

            Resources.Add("DefaultButtonStyle", new Style(typeof(Button)) {
                Setters = {
                    CreateSetter(VisualElement.HeightRequestProperty, 45d),
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(Button.BorderColorProperty, Resources["SecondaryBgColor"]),
                    CreateSetter(Button.TextColorProperty, Resources["ContrastTxtColor"]),
                    CreateSetter(Button.BorderWidthProperty, 1d),
                    CreateSetter(Button.FontAttributesProperty, FontAttributes.Bold)
                },
                Triggers = {
                    new Trigger(typeof(Button)) {
                        Property = VisualElement.IsEnabledProperty,
                        Value = false,
                        Setters = {
                            CreateSetter(Button.TextColorProperty, Resources["GridBgColor"]),
                            CreateSetter(VisualElement.BackgroundColorProperty, Resources["SecondaryBgColor"])
                        }
                    }
                }
            });

            Resources.Add("DefaultEntryStyle", new Style(typeof(Entry)) {
                Setters = {
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(Entry.PlaceholderColorProperty, Resources["AlternativeTxtColor"]),
                    CreateSetter(Entry.TextColorProperty, Resources["ContrastTxtColor"])
                }
            });

            Resources.Add("DefaultDatePickerStyle", new Style(typeof(DatePicker)) {
                Setters = {
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(DatePicker.TextColorProperty, Resources["ContrastTxtColor"])
                }
            });

            Resources.Add("DefaultTimePickerStyle", new Style(typeof(TimePicker)) {
                Setters = {
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(TimePicker.TextColorProperty, Resources["ContrastTxtColor"])
                }
            });

            Resources.Add("DefaultPickerStyle", new Style(typeof(Picker)) {
                Setters = {
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(Picker.TextColorProperty, Resources["ContrastTxtColor"]),
                    CreateSetter(Picker.TitleColorProperty, Resources["AlternativeTxtColor"])
                }
            });

            Resources.Add("DefaultEditorStyle", new Style(typeof(Editor)) {
                Setters = {
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["GridBgColor"]),
                    CreateSetter(Editor.PlaceholderColorProperty, Resources["AlternativeTxtColor"]),
                    CreateSetter(Editor.TextColorProperty, Resources["ContrastTxtColor"]),
                    CreateSetter(Editor.AutoSizeProperty, EditorAutoSizeOption.TextChanges),
                    CreateSetter(VisualElement.HeightRequestProperty, 70d)
                }
            });

            Resources.Add("AccentButtonStyle", new Style(typeof(Button)) {
                Setters = {
                    CreateSetter(Button.TextColorProperty, Resources["ContrastTxtColor"]),
                    CreateSetter(VisualElement.BackgroundColorProperty, ProvideColor(new ChangeHSL {
                        Source = (Color)Resources["AppColor"],
                        AmountH = (double)Resources["AppSecondaryHueShift"]
                    })),
                    CreateSetter(VisualElement.HeightRequestProperty, 40d)
                }
            });

            Resources.Add("AccentSwitchThumbColor", new OnPlatform<Color> {
                Platforms = {
                    CreateOn("iOS", Color.FromHex("#5195FF")),
                    CreateOn("Android", ProvideColor(new ChangeHSL {
                        Source = (Color)Resources["AppColor"],
                        AmountH = (double)Resources["AppSecondaryHueShift"]
                    }))
                }
            });

            Resources.Add("AccentSwitchOnColor", new OnPlatform<Color> {
                Platforms = {
                    CreateOn("iOS", Color.FromHex("#4581DF")),
                    CreateOn("Android", ProvideColor(new ChangeHSL {
                        Source = (Color)Resources["AppColor"],
                        AmountH = (double)Resources["AppSecondaryHueShift"],
                        AmountL = 1.2
                    }))
                }
            });

            Resources.Add("AccentSwitchStyle", new Style(typeof(Switch)) {
                Setters = {
                    CreateSetter(Switch.ThumbColorProperty, Resources["AccentSwitchThumbColor"]),
                    CreateSetter(Switch.OnColorProperty, Resources["AccentSwitchOnColor"])
                }
            });

            Resources.Add("AccentCheckboxStyle", new Style(typeof(CheckBox)) {
                Setters = {
                    CreateSetter(CheckBox.ColorProperty, ProvideColor(new ChangeHSL {
                        Source = (Color)Resources["AppColor"],
                        AmountH = (double)Resources["AppSecondaryHueShift"]
                    }))
                }
            });

            Resources.Add("DefaultSearchBarStyle", new Style(typeof(SearchBar)) {
                Setters = {
                    CreateSetter(VisualElement.VisualProperty, VisualMarker.Material),
                    CreateSetter(SearchBar.CancelButtonColorProperty, Resources["ContrastTxtColor"]),
                    CreateSetter(SearchBar.TextColorProperty, Resources["AlternativeTxtColor"]),
                    CreateSetter(SearchBar.PlaceholderColorProperty, Resources["AlternativeTxtColor"]),
                    CreateSetter(VisualElement.BackgroundColorProperty, Resources["PrimaryBgColor"])
                }
            });

            Resources.Add("DefaultCheckboxStyle", new Style(typeof(CheckBox)) {
                Setters = {
                    CreateSetter(CheckBox.ColorProperty, Resources["ContrastTxtColor"])
                },
                Triggers = {
                    new Trigger(typeof(CheckBox)) {
                        Property = CheckBox.IsCheckedProperty,
                        Value = true,
                        Setters = {
                            CreateSetter(CheckBox.ColorProperty, ProvideColor(new ChangeHSL {
                                Source = (Color)Resources["AppColor"]
                            }))
                        }
                    }
                }
            });

            Resources.Add("RefreshViewColor", new OnPlatform<Color> {
                Platforms = {
                    CreateOn("iOS", Resources["ContrastTxtColor"]),
                    CreateOn("Android", Resources["PrimaryTxtColor"])
                }
            });

            Resources.Add("StatusRedColor", Color.FromHex("#BA1B24"));
            Resources.Add("StatusOrangeColor", Color.FromHex("#DB8600"));
            Resources.Add("StatusYellowColor", Color.FromHex("#F9C02F"));
            Resources.Add("StatusBlueColor", Color.FromHex("#325993"));

            Resources.Add("LabelWithTooltip", new Style(typeof(Label)) {
                ApplyToDerivedTypes = true,
                Setters = {
                    CreateSetter(TooltipEffect.HasTooltipProperty, true),
                    CreateSetter(TooltipEffect.BackgroundColorProperty, Resources["ContrastBgColor"]),
                    CreateSetter(TooltipEffect.TextColorProperty, Resources["AlternativeTxtColor"]),
                    CreateSetter(TooltipEffect.ExpiresInProperty, 1.5),
                    CreateSetter(TooltipEffect.PositionProperty, TooltipPosition.Bottom)
                }
            });
        }

        private static On CreateOn(string platform, object value) {
            return new On {
                Platform = new List<string> { platform },
                Value = value
            };
        }

        private static Setter CreateSetter(BindableProperty property, object value) {
            return new Setter {
                Property = property,
                Value = value
            };
        }

        /// <summary>
        /// Evaluates ChangeHSL right away with a null service provider, yielding a plain Color.
        /// </summary>
        private static Color ProvideColor(ChangeHSL change) {
            return ((IMarkupExtension<Color>)change).ProvideValue(null);
        }
    }
}
