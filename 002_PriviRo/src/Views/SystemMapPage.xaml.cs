/*
 * Shows the site maps of one fire system on a zoomable SkiaSharp canvas and keeps each placed
 * entity's icon in step with that entity's state. Init runs PrepareLocalFiles, LoadXML and
 * LoadAssets in that order, and each step adds to MapLoadingProgress. PrepareLocalFiles downloads
 * and unzips the map archive when the stored checksum differs. LoadXML parses map.xml into maps,
 * objects, links and buttons. LoadAssets resolves each object to its entity, loads the bitmaps and
 * fills the lookup dictionaries. Drawing and tap handling work only on the map at index
 * currentLayer, while websocket alerts, the manual poll and button actions go through the shared
 * dictionaries to pick new icons and redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using SkiaSharp;
using PriviRo.Helpers;
using PriviRo.ViewModels;
using System.Reflection;
using System.IO;
using PriviRo.Controls;
using PriviRo.Extensions;
using System.IO.Compression;
using System.Xml;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using System.Windows.Input;
using SellaNex;
using SellaNex.Data;
using System.Text.RegularExpressions;

namespace PriviRo.Views
{
    public partial class SystemMapPage : ContentPage
    {
        #region Properties
        private float _mapLoadingProgress;
        /// <summary>
        /// Each set raises a change notification, so bindings on this page (whose BindingContext is
        /// the page itself) see the new value. Init and RequestPollCommand add to it in fractions
        /// while they work, and Init resets it to zero first.
        /// </summary>
        public float MapLoadingProgress
        {
            get { return _mapLoadingProgress; }
            set
            {
                _mapLoadingProgress = value;
                OnPropertyChanged(nameof(MapLoadingProgress));
            }
        }

        private string _pageTitle;
        /// <summary>
        /// Starts as a localized key set in the constructor. Init then replaces it with the label
        /// of the first map, and ChangeLayer replaces it with the label of the map being shown.
        /// </summary>
        public string PageTitle
        {
            get { return _pageTitle; }
            set
            {
                _pageTitle = value;
                OnPropertyChanged(nameof(PageTitle));
            }
        }

        private bool _showingProgressBar = false;
        /// <summary>
        /// True while Init or RequestPollCommand is running. Each of them sets it back to false
        /// when it finishes.
        /// </summary>
        public bool ShowingProgressBar
        {
            get { return _showingProgressBar; }
            set
            {
                _showingProgressBar = value;
                OnPropertyChanged(nameof(ShowingProgressBar));
            }
        }

        #endregion

        #region Commands
        /// <summary>
        /// All three commands are created in the constructor. RequestPollCommand is the only one
        /// with a CanExecute test, which refuses to run while IsBusy is set.
        /// </summary>
        public ICommand RequestPollCommand { get; private set; }
        public ICommand ForceDownloadCommand { get; private set; }
        public ICommand BackButtonCommand { get; private set; }
        #endregion

        #region Classes
        /// <summary>
        /// One map sheet parsed from a map element. Its Id becomes the Layer of every drawable on
        /// it, and Img names its background file inside mapFolder. ImgLoaded stops LoadAssets from
        /// decoding the same background twice.
        /// </summary>
        private class Map
        {
            public int Id { get; set; }
            public String Label { get; set; }
            public String Img { get; set; }
            public Boolean ImgLoaded { get; set; }
            public List<MapObject> MapObject { get; set; }
            public List<MapLink> MapLink { get; set; }
            public List<MapButton> Button { get; set; }
        }

        /// <summary>
        /// Base for everything placed on a map. Position is the top-left corner in
        /// background-bitmap pixels, and Size keeps the width in X and the height in Y. Layer holds
        /// the Id of the owning map. BitmapLoaded marks elements that LoadAssets has finished, and
        /// Highlit asks the next draw for a highlight rectangle.
        /// </summary>
        private abstract class MapDrawable
        {
            public SKPoint Position { get; set; }
            public SKPoint Size { get; set; }
            public SKBitmap Bitmap { get; set; }
            public Boolean BitmapLoaded { get; set; }
            public int Layer { get; set; }
            public float ZIndex { get; set; }
            public bool Highlit { get; set; } = false;

            /// <summary>
            /// Splits on the "|#|" separator and keeps empty entries, so each position still
            /// matches a state index. For example, "a.png|#||#|c.png" gives ["a.png", "", "c.png"].
            /// An empty slot means the default icon for that state is used.
            /// </summary>
            public static List<string> SplitImg(string imgList)
            {
                return new List<string>(imgList.Split(new string[] { "|#|" }, StringSplitOptions.None));
            }

            /// <summary>
            /// Parses "x,y" with the invariant culture, so "12.5,40" gives (12.5, 40) whatever the
            /// device locale is. Text without a comma throws IndexOutOfRangeException at pos[1],
            /// and LoadXML catches that and reports it as a loading error.
            /// </summary>
            public static SKPoint GetSKPoint(string strPoint)
            {
                var pos = strPoint.Split(',');

                return new SKPoint(float.Parse(pos[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(pos[1], System.Globalization.CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Built from Position and Size: position (100,200) with size (40,20) gives left 100,
            /// top 200, right 140, bottom 220. The same rect is used both to draw the element and
            /// to hit-test taps, so what is drawn is also what can be tapped.
            /// </summary>
            public SKRect Rect
            {
                get
                {
                    return new SKRect(Position.X, Position.Y, Position.X + Size.X, Position.Y + Size.Y);
                }
            }
        }

        /// <summary>
        /// Parsed from a button element. Action is the raw number read as ButtonAction, and Type is
        /// read as FireItem. For entity actions, Panel, Loop and Counter pick the target entity;
        /// for ACTION, Counter is the value passed to SetCoilCommand.
        /// </summary>
        private class MapButton : MapDrawable
        {
            public int Action { get; set; }
            public String Label { get; set; }
            public int Counter { get; set; }
            public int Type { get; set; }
            public String Img { get; set; }

            public int Panel { get; set; }
            public int Loop { get; set; }

            /// <summary>
            /// Used only when the button targets a POINT, which matches how LoadAssets composes
            /// point UIds. Other device types use Counter as it is.
            /// </summary>
            public int CounterPlusOne { get { return Counter + 1; } }
            public ButtonAction ButtonAction { get { return (ButtonAction)Action; } }
            /// <summary>
            /// True for action values 1 to 4: INCLUDE, BYPASS, ACTIVATE (which shares its value
            /// with TEST) and DEACTIVATE (which shares with UNTEST). These act on one entity and
            /// need a panel. ACTION, RESET, SILENCE and RELEASE act on the whole system instead.
            /// </summary>
            public Boolean IsEntityAction
            {
                get
                {
                    return ButtonAction >= ButtonAction.INCLUDE && ButtonAction <= ButtonAction.DEACTIVATE;
                }
            }

            public FireItem FireItemType { get { return (FireItem)Type; } }
            /// <summary>
            /// When true, the button is resolved through firePointsDic with a composed point UId,
            /// whatever its exact FireItem type.
            /// </summary>
            public Boolean IsDevice { get { return SellaNexHelper.IsDevice(FireItemType); } }
        }

        /// <summary>
        /// Parsed from a maplink element. Counter is the index of the map to switch to, and a
        /// negative Counter makes a tap leave this page.
        /// </summary>
        private class MapLink : MapDrawable
        {
            public int Counter { get; set; }
            public String Img { get; set; }

            public int CounterPlusOne { get { return Counter + 1; } }
        }

        /// <summary>
        /// An entity placed on a map. UId stays 0 until LoadAssets composes it from system, panel
        /// and counter or loop. Img holds one optional custom image per state index. LinkMap is the
        /// map a zone opens, or -1 when the element is missing. Camera and Preset are -999 when
        /// their elements are empty.
        /// </summary>
        private class MapObject : MapDrawable
        {
            public UInt64 UId;
            public int Id { get; set; }
            public int Type { get; set; }
            public String Label { get; set; }
            public int Counter { get; set; }
            public int Camera { get; set; }
            public int Preset { get; set; }
            public int Classe { get; set; }
            public List<string> Img { get; set; }
            public int Loop { get; set; }
            public int Panel { get; set; }
            public int LinkMap { get; set; }

            public int CounterPlusOne { get { return Counter + 1; } }
            public FireItem FireItemType { get { return (FireItem)Type; } }
            /// <summary>
            /// When true, the object is resolved as a point through ComposePointUIdByFireItem and
            /// firePointsDic instead of by the dictionary for its own type.
            /// </summary>
            public Boolean IsLoopDevice { get { return SellaNexHelper.IsDevice(FireItemType); } }
        }

        /// <summary>
        /// Root of map.xml. Version comes from the swversion attribute, and Map holds the sheets in
        /// document order. The list index is what currentLayer and backgroundBitmap use.
        /// </summary>
        private class MapList
        {
            public string Version { get; set; }
            public List<Map> Map { get; set; }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Every object, button and link of all maps, frontmost first. LoadAssets inserts each one
        /// at index 0, so the last link of the last map ends up first. MapElement_Drawing paints
        /// objects, then buttons, then links, each in list order. Because the tap handlers walk
        /// this list from the start, they reach whatever is painted on top first.
        /// </summary>
        private readonly List<MapDrawable> drawablesZLayered = new List<MapDrawable>();

        /// <summary>
        /// Decoded icons keyed by image name: a default icon name, the placeholder key, or a custom
        /// path with "/img/maps/" removed. GetIcon returns keys in exactly these forms, so
        /// GetIconBitmapSafe can find what LoadAssets cached. Several objects can hold the same
        /// SKBitmap instance taken from here.
        /// </summary>
        private readonly Dictionary<string, SKBitmap> bitmapsDic = new Dictionary<string, SKBitmap>();

        /// <summary>
        /// Maps an entity UId to every MapObject that shows it, so one state change can refresh all
        /// copies on all maps. LoadAssets adds only objects whose entity it found.
        /// </summary>
        private readonly Dictionary<ulong, List<MapObject>> objectsListDict = new Dictionary<ulong, List<MapObject>>();

        /// <summary>
        /// Entities of this system that are placed on some map, keyed by UId and taken from
        /// SystemsVM during LoadAssets. RequestPollCommand copies fresh status fields into them,
        /// and their CurrentState picks each icon.
        /// </summary>
        private readonly Dictionary<ulong, FirePoint> firePointsDic = new Dictionary<ulong, FirePoint>();
        private readonly Dictionary<ulong, FireTimer> fireTimersDic = new Dictionary<ulong, FireTimer>();
        private readonly Dictionary<ulong, FireZone> fireZonesDic = new Dictionary<ulong, FireZone>();
        private readonly Dictionary<ulong, FireGroup> fireGroupsDic = new Dictionary<ulong, FireGroup>();
        private readonly Dictionary<ulong, FireLoop> fireLoopsDic = new Dictionary<ulong, FireLoop>();
        private readonly Dictionary<ulong, FireExtinguisher> fireExtingsDic = new Dictionary<ulong, FireExtinguisher>();

        /// <summary>
        /// Per-type sets of UIds. Point EVENT messages add to the POINT set, and LoadAssets empties
        /// every set on each load. Only a POINT entry is created here, so any other type needs its
        /// own entry before anything is added to it.
        /// </summary>
        private readonly Dictionary<FireItem, HashSet<ulong>> entitiesToBeUpdated = new Dictionary<FireItem, HashSet<ulong>>
        {
            { FireItem.POINT, new HashSet<ulong>() }
        };

        /// <summary>
        /// Opaque green outline, 4 pixels wide, drawn around each button's rect after that rect is
        /// inflated by 2 pixels on every side.
        /// </summary>
        private readonly SKPaint paintButtonBorder = new SKPaint
        {
            Color = new SKColor(0, 0xFF, 0, 0xFF),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4f
        };
        /// <summary>
        /// The no-image paints are half transparent (alpha 127 of 255), with one colour per
        /// drawable kind. A drawable without a bitmap is still visible this way and can still be
        /// tapped.
        /// </summary>
        private readonly SKPaint paintZoneNoImg = new SKPaint()
        {
            Color = new SKColor(0, 0xFF, 0, 127)
        };
        private readonly SKPaint paintObjectNoImg = new SKPaint()
        {
            Color = new SKColor(0, 0, 0xFF, 127)
        };
        private readonly SKPaint paintButtonNoImg = new SKPaint()
        {
            Color = new SKColor(0xFF, 0xFF, 0, 127)
        };
        /// <summary>
        /// Cyan fill drawn once under an object whose Highlit flag is set.
        /// </summary>
        private readonly SKPaint paintHighlitZone = new SKPaint()
        {
            Color = new SKColor(0, 0xFF, 0xFF, 127)
        };
        private readonly SKPaint paintLinkNoImg = new SKPaint()
        {
            Color = new SKColor(0xFF, 0, 0, 127)
        };
        #endregion

        #region Variables
        /// <summary>
        /// Folder under local app data for one system. It holds the unzipped archive, map.xml and
        /// the checksum file; its name is built in the constructor.
        /// </summary>
        private readonly string mapFolder;
        /// <summary>
        /// One decoded background per map, in mapList.Map order, so currentLayer indexes it
        /// directly.
        /// </summary>
        private readonly List<SKBitmap> backgroundBitmap = new List<SKBitmap>();
        private readonly FireSystemVM fireSystem;
        /// <summary>
        /// sourceObjectType, targetObjectUId and inhibitJumps are set only by the second
        /// constructor. With a target, Init opens the map holding that entity at zoom 1 and
        /// highlights it.
        /// </summary>
        private readonly FireItem sourceObjectType = FireItem.UNDEFINED;
        private readonly UInt64? targetObjectUId;
        private readonly Boolean inhibitJumps;
        /// <summary>
        /// Set by whichever loading step fails. Init shows it in an alert and then leaves the page.
        /// </summary>
        private string lastErrMsg;
        /// <summary>
        /// Key of the placeholder bitmap decoded from the embedded Unknown.png. GetIcon returns
        /// this key when no icon fits.
        /// </summary>
        private readonly string missingIcon = "Unknown";
        /// <summary>
        /// For each type, embedded icon names ordered by GetIconIndex, so entry i is the icon for
        /// the state that method maps to i. The lengths match that method: ZONE has seven entries
        /// for indexes 0–6, and EXTINCTION has nine for indexes 0–8.
        /// </summary>
        private readonly Dictionary<FireItem, List<string>> defaultIcons = new Dictionary<FireItem, List<string>>
        {
            { FireItem.TIMER, new List<string> { "128_1", "128_2", "128_3" } },
            { FireItem.ZONE, new List<string> { "1129_1", "1129_2", "1129_3", "1129_4", "1129_5", "1129_6", "1129_7" } },
            { FireItem.GROUP, new List<string> { "130_1", "130_2", "130_3", "130_4", "130_5" } },
            { FireItem.LOOP, new List<string> { "131_1", "131_2", "131_3" } },
            { FireItem.POINT, new List<string> { "132_1", "132_2", "132_3", "132_4", "132_5", "132_6", "132_7" } },
            { FireItem.IFM4IO, new List<string> { "133_1", "133_2", "133_3", "133_4", "133_5", "133_6", "133_7" } },
            { FireItem.IFM4R, new List<string> { "134_1", "134_2", "134_3" } },
            { FireItem.PSU, new List<string> { "135_1", "135_2", "135_3", "135_4", "135_5", "135_6", "135_7" } },
            { FireItem.IFM16IO, new List<string> { "136_1", "136_2", "136_3", "136_4", "136_5" } },
            { FireItem.PANEL, new List<string> { "137_1", "137_2", "137_3", "137_4", "137_5", "137_6", "137_7" } },
            { FireItem.EXTINCTION, new List<string> { "139_1", "139_2", "139_3", "139_4", "139_5", "139_6", "139_7","139_8","139_9" } }
        };
        /// <summary>
        /// One FirePanelVM per panel UId, built on first use by LazyGetFirePanelVM and emptied by
        /// LoadAssets whenever the maps are reloaded.
        /// </summary>
        private readonly Dictionary<ulong, FirePanelVM> cachedFirePanelVMs = new Dictionary<ulong, FirePanelVM>();
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the commands and hooks the canvas events but loads nothing. Loading starts from
        /// OnAppearing.
        /// </summary>
        public SystemMapPage(FireSystemVM systemVM)
        {
            PageTitle = "SystemMaps"._();
            fireSystem = systemVM;
            // The Id string is reversed, passed through Truncate and reversed back, so whatever
            // Truncate keeps from the start of the reversed text is the end of the Id. If ten
            // characters are kept, Id 123456789012 gives the folder "maps_3456789012".
            mapFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "maps_" + string.Concat(string.Concat(fireSystem.Id.ToString().Reverse()).Truncate(10, addEllipses: false).Reverse()));

            #region Commands initialization
            // Asks every panel to push an update, then fetches the system's current state and
            // refreshes the icons of every placed entity it returns.
            RequestPollCommand = new AsyncCommand(async () =>
            {
                mapElement.ToggleActivityIndicator(true);
                IsBusy = true;
                MapLoadingProgress = 0f;
                ShowingProgressBar = true;
                // There are two steps per panel, and together they add up to .67. With 2 panels
                // each step is .1675, so the bar stands at .67 when the loop ends.
                float progressStep = (.67f / (fireSystem.Panels.Length * 2));

                foreach (FirePanel panel in fireSystem.Panels)
                {
                    MapLoadingProgress += progressStep;
                    await App.API.RequestPollAsync(fireSystem.Id, SellaNex.PollType.FIRE_OBJECT_UPDATE, panel.Id, FireItem.PANEL);
                    MapLoadingProgress += progressStep;
                    // Waits 6500 ms after each panel's request before the next one. With 3 panels
                    // that adds about 19.5 seconds before the fetch below.
                    await Task.Delay(6500);
                }

                // Only one system id is passed, so only devices[0] is read. Each collection on the
                // returned panels is checked for null before it is walked.
                var (replyHeader, devices) = App.API.GetDevicesExtended(FireDeviceFilter.INFO_LOOPS | FireDeviceFilter.INFO_POINTS, new uint[] { fireSystem.Id });

                if (replyHeader.Successful && devices != null && devices[0] != null)
                {
                    foreach (FirePanel auxPanel in devices[0].Panels)
                    {
                        if (auxPanel.Loops != null)
                        {
                            foreach (FireLoop auxLoop in auxPanel.Loops)
                            {
                                // Only entities already placed on a map are touched; the rest of
                                // the reply is ignored. Status fields are copied into the stored
                                // instance instead of replacing it. Then every object showing that
                                // entity gets a new icon chosen from the stored instance's
                                // CurrentState.
                                if (fireLoopsDic.ContainsKey(auxLoop.UId))
                                {
                                    fireLoopsDic[auxLoop.UId].Bypassed = auxLoop.Bypassed;
                                    fireLoopsDic[auxLoop.UId].FaultStatus = auxLoop.FaultStatus;

                                    foreach (var listedObject in objectsListDict[auxLoop.UId])
                                    {
                                        listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, fireLoopsDic[auxLoop.UId].CurrentState, listedObject.Img));
                                    }
                                }

                                if (auxLoop.Points != null)
                                {
                                    foreach (FirePoint auxPoint in auxLoop.Points)
                                    {
                                        if (firePointsDic.ContainsKey(auxPoint.UId))
                                        {
                                            firePointsDic[auxPoint.UId].Bypassed = auxPoint.Bypassed;
                                            firePointsDic[auxPoint.UId].FaultStatus = auxPoint.FaultStatus;
                                            firePointsDic[auxPoint.UId].AlarmStatus = auxPoint.AlarmStatus;
                                            firePointsDic[auxPoint.UId].OutputOn = auxPoint.OutputOn;

                                            foreach (var listedObject in objectsListDict[auxPoint.UId])
                                            {
                                                listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, firePointsDic[auxPoint.UId].CurrentState, listedObject.Img));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (auxPanel.Timers != null)
                        {
                            foreach (FireTimer auxTimer in auxPanel.Timers)
                            {
                                if (fireTimersDic.ContainsKey(auxTimer.UId))
                                {
                                    fireTimersDic[auxTimer.UId].Bypassed = auxTimer.Bypassed;
                                    fireTimersDic[auxTimer.UId].OutputOn = auxTimer.OutputOn;

                                    foreach (var listedObject in objectsListDict[auxTimer.UId])
                                    {
                                        listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, fireTimersDic[auxTimer.UId].CurrentState, listedObject.Img));
                                    }
                                }
                            }
                        }

                        if (auxPanel.Groups != null)
                        {
                            foreach (FireGroup auxGroup in auxPanel.Groups)
                            {
                                if (fireGroupsDic.ContainsKey(auxGroup.UId))
                                {
                                    fireGroupsDic[auxGroup.UId].Bypassed = auxGroup.Bypassed;
                                    fireGroupsDic[auxGroup.UId].AlarmStatus = auxGroup.AlarmStatus;
                                    foreach (var listedObject in objectsListDict[auxGroup.UId])
                                    {
                                        listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, fireGroupsDic[auxGroup.UId].CurrentState, listedObject.Img));
                                    }
                                }
                            }
                        }

                        if (auxPanel.Extinguishers != null)
                        {
                            foreach (FireExtinguisher extinguisher in auxPanel.Extinguishers)
                            {
                                if (fireExtingsDic.ContainsKey(extinguisher.UId))
                                {
                                    fireExtingsDic[extinguisher.UId].Status = extinguisher.Status;
                                    fireExtingsDic[extinguisher.UId].Fault = extinguisher.Fault;

                                    foreach (var listedObject in objectsListDict[extinguisher.UId])
                                    {
                                        listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, fireExtingsDic[extinguisher.UId].CurrentState, listedObject.Img));
                                    }
                                }
                            }
                        }

                        if (auxPanel.Zones != null)
                        {
                            foreach (FireZone auxZone in auxPanel.Zones)
                            {
                                if (fireZonesDic.ContainsKey(auxZone.UId))
                                {
                                    fireZonesDic[auxZone.UId].Bypassed = auxZone.Bypassed;
                                    fireZonesDic[auxZone.UId].AlarmStatus = auxZone.AlarmStatus;
                                    fireZonesDic[auxZone.UId].Test = auxZone.Test;
                                    fireZonesDic[auxZone.UId].FaultStatus = auxZone.FaultStatus;

                                    foreach (var listedObject in objectsListDict[auxZone.UId])
                                    {
                                        listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType, fireZonesDic[auxZone.UId].CurrentState, listedObject.Img));
                                    }
                                }
                            }
                        }
                    }
                }

                MapLoadingProgress += 1;
                // Redraws once, after all the updates, instead of once per entity.
                mapElement.RedrawCanvas();
                ShowingProgressBar = false;
                IsBusy = false;
                mapElement.ToggleActivityIndicator(false);
            }, _ => !IsBusy);

            // Asks for confirmation, then drops everything held in memory and on disk. Deleting
            // the folder also deletes the checksum file, so PrepareLocalFiles has to download the
            // archive again.
            ForceDownloadCommand = new AsyncCommand(async () =>
            {
                if (await DisplayAlert("Warning"._(), "ForceMapDownload"._(), "Yes"._(), "No"._()))
                {
                    IsBusy = true;
                    ClearAndDispose();

                    if (Directory.Exists(mapFolder))
                    {
                        Directory.Delete(mapFolder, true);
                    }

                    // Awaited so that the layer switch queued below sees the reloaded maps.
                    await Init();

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (mapList?.Map?.Count > 0) // a failed download has left no map (Init says so and leaves)
                            ChangeLayer(0);
                    });

                    IsBusy = false;
                }
            });

            // Releases the bitmaps, unsubscribes from the seven messages OnAppearing subscribed
            // to, then pops the page. This is the only place in the page that unsubscribes.
            BackButtonCommand = new AsyncCommand(async () =>
            {
                ClearAndDispose();
                foreach (string message in new[] { App.MSG_WS_POINT_RESPONSE, App.MSG_WS_TIMER_RESPONSE, App.MSG_WS_ZONE_RESPONSE, App.MSG_WS_GROUP_RESPONSE, App.MSG_WS_LOOP_RESPONSE, App.MSG_WS_EXTING_RESPONSE, App.MSG_WS_SYSTEM_RESPONSE })
                    MessagingCenter.Unsubscribe<SystemsVM, WSResponse>(this, message);
                await Navigation.PopAsync();
            });
            #endregion

            // InitializeComponent creates mapElement from the XAML, so the event hooks below have
            // to come after it.
            InitializeComponent();
            BindingContext = this;

            mapElement.Drawing += MapElement_Drawing;
            mapElement.SingleTapped += MapElement_SingleTapped;
            mapElement.TapNHeld += MapElement_TapNHeld;
        }


        /// <summary>
        /// Runs the first constructor, then records which entity to open on. Init looks for a
        /// placed object with this UId whose type equals sourceType.
        /// </summary>
        public SystemMapPage(FireSystemVM systemVM, ulong targetUId, FireItem sourceType, bool inhibitJumps = false) : this(systemVM)
        {
            targetObjectUId = targetUId;
            sourceObjectType = sourceType;
            this.inhibitJumps = inhibitJumps;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Returning true cancels the default back navigation, so the hardware back button always
        /// goes through BackButtonCommand and its cleanup.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.InvokeOnMainThreadAsync(async () =>
            {
                await ((AsyncCommand)BackButtonCommand).ExecuteAsync();
            });

            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The flyout is disabled while the map is shown, and OnDisappearing turns it back on.
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;

            // OnAppearing also runs when the user comes back from a detail page pushed from here.
            // The flag keeps subscribing and loading to the first appearance, so the loaded maps
            // and the current layer survive such round trips.
            if (!alreadyAppeared)
            {
                mapElement.ToggleActivityIndicator(true);

                // Each handler first drops messages for other systems. An ALERT naming a placed
                // entity refreshes the icons of all its objects from the stored entity's
                // CurrentState, then redraws.
                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_POINT_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.PointUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.PointUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  firePointsDic[response.Data.PointUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                    else if (response.Type == SellaNex.Data.WSResponseType.EVENT)
                    {
                        // A point EVENT only records the listed point UIds in entitiesToBeUpdated;
                        // nothing is redrawn here.
                        if (response.Data.InnerData.Points != null)
                        {
                            response.Data.InnerData.Points.ToList().ForEach(pointUId =>
                            {
                                entitiesToBeUpdated[FireItem.POINT].Add(pointUId);
                            });
                        }
                    }

                }, null);

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_TIMER_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.TimerUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.TimerUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  fireTimersDic[response.Data.TimerUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                }, null);

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_ZONE_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.ZoneUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.ZoneUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  fireZonesDic[response.Data.ZoneUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                }, null);

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_GROUP_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.GroupUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.GroupUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  fireGroupsDic[response.Data.GroupUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                }, null);

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_LOOP_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.LoopUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.LoopUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  fireLoopsDic[response.Data.LoopUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                }, null);

                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_EXTING_RESPONSE, (sender, response) =>
                {
                    if (fireSystem.Id != response.Data.Device_Id)
                    {
                        return;
                    }
                    if (response.Type == SellaNex.Data.WSResponseType.ALERT && objectsListDict.ContainsKey(response.Data.ExtinguisherUId_FromAlert))
                    {
                        foreach (var listedObject in objectsListDict[response.Data.ExtinguisherUId_FromAlert])
                        {
                            listedObject.Bitmap = GetIconBitmapSafe(GetIcon(listedObject.FireItemType,
                                                  fireExtingsDic[response.Data.ExtinguisherUId_FromAlert].CurrentState,
                                                  listedObject.Img));
                        }

                        mapElement.RedrawCanvas();
                    }
                }, null);

                // System-level messages are passed on to SystemsPage.HandleSystemResponse,
                // together with this page, the system id and its InnerCRCChanged member.
                MessagingCenter.Subscribe<SystemsVM, WSResponse>(this, App.MSG_WS_SYSTEM_RESPONSE, (sender, response) =>
                {
                    SystemsPage.HandleSystemResponse(this, fireSystem.Id, response, fireSystem.InnerCRCChanged);
                }, null);

                // Init runs on the thread pool after a 200 ms delay, so OnAppearing returns at
                // once. Init sends its page and alert changes through BeginInvokeOnMainThread.
                Task.Run(async () =>
                {
                    await Task.Delay(200);
                    await Init();
                });

                alreadyAppeared = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
        }
        #endregion

        #region Draw Element handlers
        /// <summary>
        /// Predicates used by Init: they look for a placed object of the target entity whose type
        /// equals sourceObjectType. The second one applies the same test and is used for First.
        /// </summary>
        private bool IsEntityAndMatchSource(MapObject o)
        {
            return o.FireItemType == sourceObjectType;
        }
        private bool IsEntityAndMatchSource2(MapObject o)
        {
            return o.FireItemType == sourceObjectType;
        }

        /// <summary>
        /// A long press on a zone that links to another map opens that zone's page instead of
        /// switching maps, which is what a single tap would do. Every drawable on the current layer
        /// whose rect holds the point is checked.
        /// </summary>
        private void MapElement_TapNHeld(SKPoint windowPoint, SKPoint canvasPoint)
        {
            #region Tap and hold behaviours (zone area opens its zone)
            for (int i = 0; i < drawablesZLayered.Count; i++)
            {
                if (drawablesZLayered[i].Layer != currentLayer)
                {
                    continue;
                }

                if (drawablesZLayered[i].Rect.Contains(canvasPoint))
                {
                    if (drawablesZLayered[i] is MapObject drawnObject && drawnObject.FireItemType == FireItem.ZONE)
                    {
                        if (drawnObject.LinkMap > 0)
                        {
                            // With jumps inhibited, the handler shows an alert and stops at the
                            // first linked zone found.
                            if (inhibitJumps)
                            {
                                DisplayAlert("Info"._(), "AvoidMapLoops"._(), "Ok"._());
                                return;
                            }

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Convert.ToUInt32 throws OverflowException for a negative panel
                                // number. The panel VM comes from the per-panel cache.
                                var panelVM = LazyGetFirePanelVM(Convert.ToUInt32(drawnObject.Panel));

                                await Navigation.PushAsync(new ZonesPage(
                                        new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                        new ZonesVM(panelVM, showAllPointsZone: false, new List<UInt64> { drawnObject.UId }))
                                );
                            });
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Hit-tests only the current layer. Because of the order of drawablesZLayered, the first
        /// hit is the frontmost drawable, and the break at the end keeps it to that one. What
        /// happens next depends on the drawable's kind.
        /// </summary>
        private void MapElement_SingleTapped(SKPoint windowPoint, SKPoint canvasPoint)
        {
            #region Regular press behaviours TOP DRAWABLE
            for (int i = 0; i < drawablesZLayered.Count; i++)
            {
                if (drawablesZLayered[i].Layer != currentLayer)
                {
                    continue;
                }

                if (drawablesZLayered[i].Rect.Contains(canvasPoint))
                {
                    if (drawablesZLayered[i] is MapObject mapObject)
                    {
                        // With jumps inhibited, only objects that link to another map stay usable;
                        // every other object shows the alert instead.
                        if (inhibitJumps && mapObject.LinkMap < 1)
                        {
                            DisplayAlert("Info"._(), "AvoidMapLoops"._(), "Ok"._());
                            return;
                        }

                        // Navigation and dialogs are queued on the main thread. The loop has
                        // already left by the time they run.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            var panelVM = LazyGetFirePanelVM(Convert.ToUInt32(mapObject.Panel));

                            if (panelVM != null)
                            {
                                #region MapObject details
                                // IsLoopDevice is checked before any exact type comparison, so
                                // every device type opens PointDetailPage, provided LoadAssets
                                // registered its UId.
                                if (mapObject.IsLoopDevice)
                                {
                                    if (firePointsDic.ContainsKey(mapObject.UId))
                                    {
                                        await Navigation.PushAsync(new PointDetailPage(
                                                new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                                new FirePointVM(firePointsDic[mapObject.UId], panelVM) { InhibitMapJump = true })
                                        );
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (3)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                else if (mapObject.FireItemType == FireItem.TIMER)
                                {
                                    await Navigation.PushAsync(new TimersPage(
                                            new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                            new TimersVM(panelVM, new List<UInt64> { mapObject.UId }))
                                    );
                                }
                                else if (mapObject.FireItemType == FireItem.ZONE)
                                {
                                    // A zone that links to a map switches the canvas to that map.
                                    // Otherwise the zones page opens, filtered to this zone.
                                    if (mapObject.LinkMap > 0)
                                    {
                                        ChangeLayer(mapObject.LinkMap);
                                    }
                                    else
                                    {
                                        await Navigation.PushAsync(new ZonesPage(
                                                new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                                new ZonesVM(panelVM, showAllPointsZone: false, new List<UInt64> { mapObject.UId }))
                                        );
                                    }
                                }
                                else if (mapObject.FireItemType == FireItem.GROUP)
                                {
                                    await Navigation.PushAsync(new GroupsPage(
                                            new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                            new GroupsVM(panelVM, new List<UInt64> { mapObject.UId }))
                                    );
                                }
                                else if (mapObject.FireItemType == FireItem.LOOP)
                                {
                                    await Navigation.PushAsync(new LoopsPage(
                                             new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                             new LoopsVM(panelVM, new List<UInt64> { mapObject.UId }))
                                     );
                                }
                                else if (mapObject.FireItemType == FireItem.EXTINCTION)
                                {
                                    await Navigation.PushAsync(new ExtinctionsPage(
                                            new ObservableCollection<string> { fireSystem.Name, panelVM.Name },
                                            new ExtinctionsVM(panelVM, mapObject.UId))
                                    );
                                }
                                #endregion
                            }
                        });
                    }
                    else if (drawablesZLayered[i] is MapLink mapLink)
                    {
                        // A negative counter leaves this page. Any other value is used as the
                        // index of the map to show.
                        if (mapLink.Counter < 0)
                        {
                            Navigation.PopAsync();
                        }
                        else
                        {
                            ChangeLayer(mapLink.Counter);
                        }
                    }
                    else if (drawablesZLayered[i] is MapButton mapButton)
                    {
                        // The action is read before queuing, and the lambda below compares against
                        // this copy.
                        var buttonAction = mapButton.ButtonAction;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (mapButton.IsEntityAction)
                            {
                                // Entity actions always ask first. The dialog shows the button's
                                // label, or a localized "Send" when the label is empty.
                                if (!await DisplayAlert("Info"._(), string.IsNullOrEmpty(mapButton.Label) ? "Send"._() : mapButton.Label, "Ok"._(), "Cancel"._()))
                                {
                                    return;
                                }

                                var panelVM = LazyGetFirePanelVM(Convert.ToUInt32(mapButton.Panel));
                                if (panelVM == null)
                                {
                                    return;
                                }

                                #region Real time
                                if (mapButton.IsDevice)
                                {
                                    // Counter is computed the same way LoadAssets does when it
                                    // composes point UIds, so the result matches the keys in
                                    // firePointsDic. For example, a POINT button with Counter 4
                                    // composes with 5.
                                    UInt32 counter = Convert.ToUInt32(mapButton.FireItemType == FireItem.POINT ? mapButton.CounterPlusOne : mapButton.Counter);
                                    var deviceUId = SellaNexHelper.ComposePointUIdByFireItem(mapButton.FireItemType, fireSystem.Id, (UInt32)mapButton.Panel, counter, mapButton.Loop);
                                    if (firePointsDic.ContainsKey(deviceUId))
                                    {
                                        var pointVM = new FirePointVM(firePointsDic[deviceUId], panelVM);
                                        // INCLUDE and BYPASS both go to ChangeBypassedCommand,
                                        // with true for BYPASS and false for INCLUDE. ACTIVATE and
                                        // DEACTIVATE go to ChangeOutputCommand, with true for
                                        // ACTIVATE.
                                        if (buttonAction == ButtonAction.INCLUDE || buttonAction == ButtonAction.BYPASS)
                                        {
                                            await ((AsyncCommand<bool?>)pointVM.ChangeBypassedCommand).ExecuteAsync(buttonAction == ButtonAction.BYPASS);
                                        }
                                        else if (buttonAction == ButtonAction.ACTIVATE || buttonAction == ButtonAction.DEACTIVATE)
                                        {
                                            await ((AsyncCommand<bool?>)pointVM.ChangeOutputCommand).ExecuteAsync(buttonAction == ButtonAction.ACTIVATE);
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (2.1)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                else if (mapButton.FireItemType == FireItem.TIMER)
                                {
                                    // The timer UId uses panelVM.Id and Counter, the same inputs
                                    // LoadAssets uses, so it matches the fireTimersDic key.
                                    ulong deviceUId = SellaNexHelper.ComposeTimerUId(fireSystem.Id, panelVM.Id, (UInt32)mapButton.Counter);
                                    if (fireTimersDic.ContainsKey(deviceUId))
                                    {
                                        var timerVM = new FireTimerVM(fireTimersDic[deviceUId], panelVM);
                                        if (buttonAction == ButtonAction.INCLUDE || buttonAction == ButtonAction.BYPASS)
                                        {
                                            await ((AsyncCommand<bool?>)timerVM.ChangeBypassedCommand).ExecuteAsync(buttonAction == ButtonAction.BYPASS);
                                        }
                                        else if (buttonAction == ButtonAction.ACTIVATE || buttonAction == ButtonAction.DEACTIVATE)
                                        {
                                            await ((AsyncCommand<bool?>)timerVM.ChangeOutputCommand).ExecuteAsync(buttonAction == ButtonAction.ACTIVATE);
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (2.2)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                else if (mapButton.FireItemType == FireItem.ZONE)
                                {
                                    ulong deviceUId = SellaNexHelper.ComposeZoneUId(fireSystem.Id, panelVM.Id, (UInt32)mapButton.Counter);
                                    if (fireZonesDic.ContainsKey(deviceUId))
                                    {
                                        var zoneVM = new FireZoneVM(fireZonesDic[deviceUId], panelVM);
                                        if (buttonAction == ButtonAction.INCLUDE || buttonAction == ButtonAction.BYPASS)
                                        {
                                            await ((AsyncCommand<bool?>)zoneVM.ChangeBypassedCommand).ExecuteAsync(buttonAction == ButtonAction.BYPASS);
                                        }
                                        else if (buttonAction == ButtonAction.ACTIVATE || buttonAction == ButtonAction.DEACTIVATE)
                                        {
                                            // ACTIVATE and DEACTIVATE share their values with TEST
                                            // and UNTEST, and for zones they run ChangeTestCommand
                                            // with true to start the test.
                                            await ((AsyncCommand<bool?>)zoneVM.ChangeTestCommand).ExecuteAsync(buttonAction == ButtonAction.ACTIVATE);
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (2.3)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                else if (mapButton.FireItemType == FireItem.GROUP)
                                {
                                    ulong deviceUId = SellaNexHelper.ComposeGroupUId(fireSystem.Id, panelVM.Id, (UInt32)mapButton.Counter);
                                    if (fireGroupsDic.ContainsKey(deviceUId))
                                    {
                                        var groupVM = new FireGroupVM(fireGroupsDic[deviceUId], panelVM);
                                        if (buttonAction == ButtonAction.INCLUDE || buttonAction == ButtonAction.BYPASS)
                                        {
                                            await ((AsyncCommand<bool?>)groupVM.ChangeBypassedCommand).ExecuteAsync(buttonAction == ButtonAction.BYPASS);
                                        }
                                        else if (buttonAction == ButtonAction.ACTIVATE || buttonAction == ButtonAction.DEACTIVATE)
                                        {
                                            await ((AsyncCommand<bool?>)groupVM.ChangeOutputCommand).ExecuteAsync(buttonAction == ButtonAction.ACTIVATE);
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (2.4)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                else if (mapButton.FireItemType == FireItem.LOOP)
                                {
                                    // Loops are keyed by Loop, not Counter. Only include and
                                    // bypass are handled for them, so an activate or deactivate
                                    // button on a loop does nothing.
                                    ulong deviceUId = SellaNexHelper.ComposeLoopUId(fireSystem.Id, panelVM.Id, (UInt32)mapButton.Loop);
                                    if (fireLoopsDic.ContainsKey(deviceUId))
                                    {
                                        var loopVM = new FireLoopVM(fireLoopsDic[deviceUId], panelVM);
                                        if (buttonAction == ButtonAction.INCLUDE || buttonAction == ButtonAction.BYPASS)
                                        {
                                            await ((AsyncCommand<bool?>)loopVM.ChangeBypassedCommand).ExecuteAsync(buttonAction == ButtonAction.BYPASS);
                                        }
                                    }
                                    else
                                    {
                                        await DisplayAlert($"{"Error"._()} (2.5)", "EntityNotHandled"._(), "Ok"._());
                                    }
                                }
                                #endregion
                            }
                            else
                            {
                                // System-wide actions each ask for confirmation first. Any other
                                // value falls through to default and does nothing.
                                switch (buttonAction)
                                {
                                    case ButtonAction.ACTION:
                                        if (await DisplayAlert("Info"._(), mapButton.Label, "Ok"._(), "Cancel"._()))
                                        {
                                            // The button's Counter is the value handed to
                                            // SetCoilCommand.
                                            await ((AsyncCommand<int>)fireSystem.SetCoilCommand).ExecuteAsync(mapButton.Counter);
                                        }
                                        break;
                                    case ButtonAction.RESET:
                                        if (await DisplayAlert("Info"._(), "Reset"._(), "Ok"._(), "Cancel"._()))
                                        {
                                            await ((AsyncCommand)fireSystem.ResetCommand).ExecuteAsync();
                                        }
                                        break;
                                    case ButtonAction.SILENCE:
                                        if (await DisplayAlert("Info"._(), "SilenceSirens"._(), "Ok"._(), "Cancel"._()))
                                        {
                                            await ((AsyncCommand)fireSystem.SilenceCommand).ExecuteAsync();
                                        }
                                        break;
                                    case ButtonAction.RELEASE:
                                        if (await DisplayAlert("Info"._(), "ReleaseSirens"._(), "Ok"._(), "Cancel"._()))
                                        {
                                            await ((AsyncCommand)fireSystem.ReleaseCommand).ExecuteAsync();
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        });
                    }
                    else
                    {
                        // Any other kind of drawable shows a warning.
                        DisplayAlert("Warning"._(), "EntityNotHandled"._(), "Ok"._());
                    }
                    break; // No multiple objects per coordinate, period
                }
            }
            #endregion
        }
        #endregion

        #region Helpers
        /// <summary>
        /// On a cache hit, returns the shared cached bitmap. Otherwise it returns the placeholder,
        /// decoding Unknown.png if the cache lacks it. It never decodes the requested icon itself,
        /// so every icon key must have been loaded by LoadAssets beforehand or the placeholder
        /// shows.
        /// </summary>
        private SKBitmap GetIconBitmapSafe(string iconKey)
        {
            if (bitmapsDic.ContainsKey(iconKey))
            {
                return bitmapsDic[iconKey];
            }
            else
            {
                if (!bitmapsDic.ContainsKey(missingIcon))
                {
                    using (Stream s = GetType().Assembly.GetManifestResourceStream($"PriviRo.Resx.Images.Maps.Unknown.png"))
                    {
                        bitmapsDic.Add(missingIcon, SKBitmap.Decode(s));
                    }
                }

                return bitmapsDic[missingIcon];
            }
        }

        /// <summary>
        /// Gives the position of a state within defaultIcons[item], which is also the slot in an
        /// object's custom image list. For example, ZONE with BYPASSED gives 5, the sixth entry.
        /// Any state not listed for the type, or any type not listed at all, gives -1; TIMER with
        /// ALARM, for instance, gives -1.
        /// </summary>
        private int GetIconIndex(FireItem item, FireItemState state)
        {
            switch (item)
            {
                case FireItem.TIMER:
                    switch (state)
                    {
                        case FireItemState.SUPERVISED:
                            return 0;
                        case FireItemState.OUTPUT_ON:
                            return 1;
                        case FireItemState.STANDBY:
                            return 2;
                        default:
                            return -1;
                    }
                case FireItem.ZONE:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.PRE_ALARM:
                            return 3;
                        case FireItemState.SUPERVISED:
                            return 4;
                        case FireItemState.BYPASSED:
                            return 5;
                        case FireItemState.STANDBY:
                            return 6;
                        default:
                            return -1;
                    }
                case FireItem.GROUP:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.SUPERVISED:
                            return 3;
                        case FireItemState.STANDBY:
                            return 4;
                        default:
                            return -1;
                    }
                case FireItem.LOOP:
                    switch (state)
                    {
                        case FireItemState.PRE_ALARM:
                            return 0;
                        case FireItemState.SUPERVISED:
                            return 1;
                        case FireItemState.STANDBY:
                            return 2;
                        default:
                            return -1;
                    }
                case FireItem.POINT:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.PRE_ALARM:
                            return 3;
                        case FireItemState.SUPERVISED:
                            return 4;
                        case FireItemState.OUTPUT_ON:
                            return 5;
                        case FireItemState.STANDBY:
                            return 6;
                        default:
                            return -1;
                    }
                case FireItem.IFM4IO:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.PRE_ALARM:
                            return 3;
                        case FireItemState.SUPERVISED:
                            return 4;
                        case FireItemState.OUTPUT_ON:
                            return 5;
                        case FireItemState.STANDBY:
                            return 6;
                        default:
                            return -1;
                    }
                case FireItem.IFM4R:
                    switch (state)
                    {
                        case FireItemState.SUPERVISED:
                            return 0;
                        case FireItemState.OUTPUT_ON:
                            return 1;
                        case FireItemState.STANDBY:
                            return 2;
                        default:
                            return -1;
                    }
                case FireItem.PSU:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.PRE_ALARM:
                            return 3;
                        case FireItemState.SUPERVISED:
                            return 4;
                        case FireItemState.OUTPUT_ON:
                            return 5;
                        case FireItemState.STANDBY:
                            return 6;
                        default:
                            return -1;
                    }
                case FireItem.IFM16IO:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.SUPERVISED:
                            return 2;
                        case FireItemState.OUTPUT_ON:
                            return 3;
                        case FireItemState.STANDBY:
                            return 4;
                        default:
                            return -1;
                    }
                case FireItem.PANEL:
                    switch (state)
                    {
                        case FireItemState.ALARM:
                            return 0;
                        case FireItemState.FAULT:
                            return 1;
                        case FireItemState.TEST:
                            return 2;
                        case FireItemState.PRE_ALARM:
                            return 3;
                        case FireItemState.SUPERVISED:
                            return 4;
                        case FireItemState.EARLY_WARNING:
                            return 5;
                        case FireItemState.STANDBY:
                            return 6;
                        default:
                            return -1;
                    }
                case FireItem.EXTINCTION:
                    switch (state)
                    {
                        case FireItemState.READY:
                            return 0;
                        case FireItemState.OUTPUT_ON:
                            return 1;
                        case FireItemState.PRE_ALARM:
                            return 2;
                        case FireItemState.FAULT:
                            return 3;
                        case FireItemState.EXPIRED:
                            return 4;
                        case FireItemState.SUPERVISED:
                            return 5;
                        case FireItemState.PRE_EXTINGUISH:
                            return 6;
                        case FireItemState.EXTINGUISH:
                            return 7;
                        case FireItemState.STANDBY:
                            return 8;
                        default:
                            return -1;
                    }
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Picks the bitmapsDic key for an item in a given state. When stateIndex is given it
        /// replaces the state lookup, which LoadAssets uses to preload every slot. For example,
        /// ZONE with BYPASSED gives index 5. A custom list ["", "", "", "", "", "/img/maps/z.png",
        /// ""] then returns "z.png", while an empty slot 5 returns the sixth default zone icon.
        /// </summary>
        private string GetIcon(FireItem item, FireItemState state, List<string> customs, int? stateIndex = null)
        {
            int index = stateIndex ?? GetIconIndex(item, state);

            // Returns the placeholder key when the index is negative, the type has no default
            // list, or the index lies past that list's end.
            if (index < 0 || !defaultIcons.ContainsKey(item) || index > defaultIcons[item].Count - 1)
            {
                return missingIcon;
            }

            // customs must have an entry at this index, or ArgumentOutOfRangeException is thrown.
            // The "/img/maps/" prefix is removed so the key matches the one LoadAssets stored.
            if (!string.IsNullOrEmpty(customs[index]))
            {
                return customs[index].Replace("/img/maps/", "");
            }
            else
            {
                return defaultIcons[item][index];
            }
        }

        #endregion

        #region Base methods
        /// <summary>
        /// Composes the panel UId from the system id and the panel number. It builds a FirePanelVM
        /// from SystemsVM's panel the first time and reuses it afterwards, until LoadAssets clears
        /// the cache.
        /// </summary>
        private FirePanelVM LazyGetFirePanelVM(UInt32 panelId)
        {
            var panelUId = SellaNexHelper.ComposePanelUId(fireSystem.Id, panelId);
            if (!cachedFirePanelVMs.ContainsKey(panelUId))
            {
                cachedFirePanelVMs.Add(panelUId, new FirePanelVM(SystemsVM.Instance.GetFirePanel(panelUId), fireSystem));
            }

            return cachedFirePanelVMs[panelUId];
        }

        /// <summary>
        /// Disposes the bitmaps held by every map's objects, links and buttons and empties those
        /// lists and the map list. Then it does the same for the icon cache, the backgrounds and
        /// drawablesZLayered.
        /// </summary>
        private void ClearAndDispose()
        {
            #region Releasing Resources
            if (mapList?.Map != null)
            {
                foreach (var map in mapList.Map)
                {
                    if (map != null)
                    {
                        if (map.MapObject != null)
                        {
                            foreach (var obj in map.MapObject)
                            {
                                obj?.Bitmap?.Dispose();
                            }
                            map.MapObject.Clear();
                        }
                        if (map.MapLink != null)
                        {
                            foreach (var obj in map.MapLink)
                            {
                                obj?.Bitmap?.Dispose();
                            }
                            map.MapLink.Clear();
                        }
                        if (map.Button != null)
                        {
                            foreach (var obj in map.Button)
                            {
                                obj?.Bitmap?.Dispose();
                            }
                            map.Button.Clear();
                        }
                    }
                }

                mapList.Map.Clear();
            }

            foreach (var bitmap in bitmapsDic)
            {
                bitmap.Value?.Dispose();
            }
            bitmapsDic.Clear();
            // The placeholder is decoded again right away, so GetIconBitmapSafe still has a
            // fallback after the cache is emptied.
            using (Stream s = GetType().Assembly.GetManifestResourceStream($"PriviRo.Resx.Images.Maps.Unknown.png"))
            {
                bitmapsDic.Add(missingIcon, SKBitmap.Decode(s));
            }

            foreach (var bitmap in backgroundBitmap)
            {
                bitmap?.Dispose();
            }
            backgroundBitmap.Clear();

            foreach (var drawable in drawablesZLayered)
            {
                drawable?.Bitmap?.Dispose();
            }
            drawablesZLayered.Clear();
            #endregion
        }
        #endregion

        #region Init
        /// <summary>
        /// Makes sure mapFolder holds the archive matching fireSystem.MapChecksum, downloading it
        /// when there is no checksum file or its value differs. Returns false with lastErrMsg set
        /// on any failure, and adds .25 to the progress on success.
        /// </summary>
        private async Task<bool> PrepareLocalFiles()
        {
            try
            {
                bool mapNeedsUpdate = !File.Exists(Path.Combine(mapFolder, "checksum"));

                if (!mapNeedsUpdate)
                {
                    // A checksum file that doesn't parse as ulong throws here, and the catch below
                    // reports it.
                    mapNeedsUpdate = !(ulong.Parse(await File.ReadAllTextAsync(Path.Combine(mapFolder, "checksum"))) == fireSystem.MapChecksum);
                }

                if (mapNeedsUpdate)
                {
                    // The second item of the reply is the archive stream, and null means no
                    // archive came back.
                    var maps = await App.API.GetDeviceMapsAsync(fireSystem.Id);

                    if (maps.Item2 != null)
                    {
                        // Storage permission is requested only when it isn't already granted.
                        // Without it nothing is deleted or written.
                        var permission = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
                        if (permission != PermissionStatus.Granted)
                        {
                            permission = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
                        }

                        if (permission == PermissionStatus.Granted)
                        {
                            // The old folder is removed first, so files from an older archive
                            // don't stay next to the new ones.
                            if (Directory.Exists(mapFolder))
                            {
                                Directory.Delete(mapFolder, true);
                            }

                            var random = new Random();
                            // A temporary archive in local app data, named maparchive_ plus five
                            // characters picked at random from the 36 letters and digits.
                            string zipfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"maparchive_{new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", 5).Select(s => s[random.Next(s.Length)]).ToArray())}.zip");

                            // The stream is cast to MemoryStream. Any other stream type throws
                            // InvalidCastException, which the catch below reports.
                            await File.WriteAllBytesAsync(zipfile, ((MemoryStream)maps.Item2).ToArray());
                            // The finally block deletes the temporary zip even when extraction
                            // throws.
                            try { ZipFile.ExtractToDirectory(zipfile, mapFolder); } finally { File.Delete(zipfile); }
                            // The checksum is written last, so a failure at any earlier step
                            // leaves no checksum file and the next call downloads again.
                            await File.WriteAllTextAsync(Path.Combine(mapFolder, "checksum"), fireSystem.MapChecksum.ToString());
                        }
                        else
                        {
                            lastErrMsg = "StoragePermissionError"._();
                            return false;
                        }
                    }
                    else
                    {
                        lastErrMsg = "SysMapLoadingError"._();
                        return false;
                    }
                }

                MapLoadingProgress += .25f;

            }
            catch (Exception e)
            {
                lastErrMsg = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null until LoadXML first succeeds. ClearAndDispose empties its Map list but keeps the
        /// instance.
        /// </summary>
        private MapList mapList = null;
        /// <summary>
        /// Parses map.xml from mapFolder into mapList. It returns false with lastErrMsg set when
        /// parsing throws or no map is found, and adds .25 to the progress on success.
        /// </summary>
        private async Task<bool> LoadXML()
        {
            try
            {
                // DTDs are ignored and no resolver is set, so references outside map.xml are not
                // loaded while it is parsed.
                using (var xmlFile = new FileStream(System.IO.Path.Combine(mapFolder, "map.xml"), FileMode.Open))
                using (var xmlReader = XmlReader.Create(xmlFile, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, Async = true }))
                {
                    XDocument xml = await XDocument.LoadAsync(xmlReader, LoadOptions.PreserveWhitespace, CancellationToken.None);

                    // The file was already opened above, so a missing map.xml has already thrown
                    // and reached the catch before this check.
                    if (File.Exists(Path.Combine(mapFolder, "map.xml")))
                    {
                        mapList = new MapList
                        {
                            Version = xml.Root.Attribute("swversion").Value,

                            #region Maps
                            Map = (from m in xml.Descendants("map")
                                   select new Map
                                   {
                                       // First() takes the first matching element anywhere under
                                       // the map, in document order, so the map's own id, label
                                       // and img must come before those inside its objects. A
                                       // missing element throws InvalidOperationException and ends
                                       // up in lastErrMsg.
                                       Id = int.Parse(m.Descendants("id").First().Value),
                                       Label = m.Descendants("label").First().Value,
                                       Img = m.Descendants("img").First().Value,

                                       #region MapObjects
                                       MapObject = (from mo in m.Descendants("mapobject")
                                                    select new MapObject
                                                    {
                                                        // Every field here is required except three. An
                                                        // empty camera or preset becomes -999, and linkmap
                                                        // is used only when exactly one is present,
                                                        // otherwise -1. Objects of type PANEL are dropped
                                                        // after parsing.
                                                        Id = int.Parse(mo.Descendants("id").First().Value),
                                                        Type = int.Parse(mo.Descendants("type").First().Value),
                                                        Label = mo.Descendants("label").First().Value,
                                                        Counter = int.Parse(mo.Descendants("counter").First().Value),
                                                        Camera = (mo.Descendants("camera").First().Value != String.Empty ? int.Parse(mo.Descendants("camera").First().Value) : -999),
                                                        Preset = (mo.Descendants("preset").First().Value != String.Empty ? int.Parse(mo.Descendants("preset").First().Value) : -999),
                                                        Classe = int.Parse(mo.Descendants("classe").First().Value),

                                                        Img = MapDrawable.SplitImg(mo.Descendants("img").First().Value),

                                                        Position = MapDrawable.GetSKPoint(mo.Descendants("pos").First().Value),
                                                        Size = MapDrawable.GetSKPoint(mo.Descendants("size").First().Value),
                                                        Loop = int.Parse(mo.Descendants("loop").First().Value),
                                                        Panel = int.Parse(mo.Descendants("panel").First().Value),
                                                        LinkMap = (mo.Descendants("linkmap").Count() == 1 ? int.Parse(mo.Descendants("linkmap").First().Value) : -1)
                                                    }).Where(a => a.FireItemType != FireItem.PANEL).ToList(),
                                       #endregion

                                       #region MapLinks
                                       MapLink = (from mo in m.Descendants("maplink")
                                                  select new MapLink
                                                  {
                                                      // A link needs counter, img, pos and size; a
                                                      // negative counter makes the link leave the page.
                                                      Counter = int.Parse(mo.Descendants("counter").First().Value),
                                                      Img = mo.Descendants("img").First().Value,

                                                      Position = MapDrawable.GetSKPoint(mo.Descendants("pos").First().Value),
                                                      Size = MapDrawable.GetSKPoint(mo.Descendants("size").First().Value)
                                                  }).ToList(),
                                       #endregion

                                       #region MapButtons
                                       Button = (from mo in m.Descendants("button")
                                                 select new MapButton
                                                 {
                                                     // A button needs every element listed here. An empty
                                                     // img later selects the embedded default button
                                                     // image.
                                                     Action = int.Parse(mo.Descendants("action").First().Value),
                                                     Type = int.Parse(mo.Descendants("type").First().Value),
                                                     Label = mo.Descendants("label").First().Value,
                                                     Counter = int.Parse(mo.Descendants("counter").First().Value),
                                                     Img = mo.Descendants("img").First().Value,

                                                     Position = MapDrawable.GetSKPoint(mo.Descendants("pos").First().Value),
                                                     Size = MapDrawable.GetSKPoint(mo.Descendants("size").First().Value),
                                                     Loop = int.Parse(mo.Descendants("loop").First().Value),
                                                     Panel = int.Parse(mo.Descendants("panel").First().Value)
                                                 }).ToList()
                                       #endregion
                                   }).ToList()
                            #endregion
                        };

                        // A file with no map element counts as a loading error.
                        if (mapList.Map == null || mapList.Map.Count < 1)
                        {
                            lastErrMsg = "SysMapLoadingError"._();
                            return false;
                        }
                    }
                    else
                    {
                        lastErrMsg = "SysMapLoadingError"._();
                        return false;
                    }
                }

                MapLoadingProgress += .25f;
            }
            catch (Exception e)
            {
                lastErrMsg = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the maps and sets up the canvas. On failure it shows lastErrMsg and leaves the
        /// page.
        /// </summary>
        private async Task Init()
        {
            MapLoadingProgress = 0f;
            ShowingProgressBar = true;
            // The steps short-circuit, so a failed step skips the ones after it and lastErrMsg
            // holds the first error.
            if (await PrepareLocalFiles() && await LoadXML() && await LoadAssets())
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    ShowingProgressBar = false;
                    if (mapList.Map != null && mapList.Map.Count > 0)
                    {
                        PageTitle = mapList.Map[0].Label;
                    }
                    mapElement.ToggleActivityIndicator(false);
                });

                if (targetObjectUId.HasValue)
                {
                    // With a target, the view starts at the origin at zoom 1, and CenterCanvasAt
                    // below then moves it to the object.
                    mapElement.Initialize(new SKPoint(backgroundBitmap[0].Width, backgroundBitmap[0].Height), new SKPoint(), 1);
                }
                else
                {
                    // Without a target, the view starts at zoom .5 with an offset of a quarter of
                    // the background size. For example, a 2000×1000 background starts at (-500,
                    // -250).
                    mapElement.Initialize(
                        new SKPoint(backgroundBitmap[0].Width, backgroundBitmap[0].Height),
                        new SKPoint(-backgroundBitmap[0].Width * .5f / 2, -backgroundBitmap[0].Height * .5f / 2),
                        .5f);
                }

                if (targetObjectUId.HasValue)
                {
                    // The target is only used when some placed object with that UId also has the
                    // requested type.
                    if (objectsListDict.ContainsKey(targetObjectUId.Value) && objectsListDict[targetObjectUId.Value].Count > 0 && objectsListDict[targetObjectUId.Value].Any(IsEntityAndMatchSource))
                    {
                        var targetObject = objectsListDict[targetObjectUId.Value].First(IsEntityAndMatchSource2); // Any object will do
                        // Layer is the map Id, and Drawing uses currentLayer as a list index, so
                        // the two agree only when map ids run 0, 1, 2… in file order.
                        currentLayer = targetObject.Layer;
                        targetObject.Highlit = true;

                        // Centers on the middle of the object: position (100,200) with size
                        // (40,20) gives (120, 210).
                        mapElement.CenterCanvasAt(new SKPoint(targetObject.Position.X + targetObject.Size.X / 2, targetObject.Position.Y + targetObject.Size.Y / 2));
                    }
                    else
                    {
                        // When the target isn't on any map, the user is told and the page closes.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Info"._(), "SysMapEntityNotFound"._(), "Ok"._());
                            await Navigation.PopAsync();
                        });
                    }
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Error"._(), lastErrMsg, "Ok"._());
                    await Navigation.PopAsync();
                });
            }
        }

        /// <summary>
        /// Rebuilds every lookup from mapList. It assigns layers, decodes backgrounds and icons,
        /// resolves each object to its entity and spreads .5 of progress over the drawables. It
        /// returns false with lastErrMsg set if anything throws.
        /// </summary>
        private async Task<bool> LoadAssets()
        {
            // Loading always starts on the first map.
            currentLayer = 0;

            cachedFirePanelVMs.Clear();

            #region Clear prev. retrieved maps
            backgroundBitmap.Clear();
            drawablesZLayered.Clear();
            firePointsDic.Clear();
            fireTimersDic.Clear();
            fireZonesDic.Clear();
            fireGroupsDic.Clear();
            fireLoopsDic.Clear();
            fireExtingsDic.Clear();
            foreach (var item in objectsListDict)
            {
                item.Value.Clear();
            }
            objectsListDict.Clear();
            foreach (var itemList in entitiesToBeUpdated)
            {
                itemList.Value.Clear();
            }

            // The icon cache is reset and the placeholder put back before any icon lookups run.
            bitmapsDic.Clear();
            using (Stream s = GetType().Assembly.GetManifestResourceStream($"PriviRo.Resx.Images.Maps.Unknown.png"))
            {
                bitmapsDic.Add(missingIcon, SKBitmap.Decode(s));
            }
            #endregion

            // Each drawable takes its map's Id as Layer and is inserted at the front, which gives
            // drawablesZLayered its frontmost-first order.
            foreach (var map in mapList.Map)
            {
                foreach (var mapObject in map.MapObject)
                {
                    mapObject.Layer = map.Id;
                    drawablesZLayered.Insert(0, mapObject);
                }
                foreach (var mapButton in map.Button)
                {
                    mapButton.Layer = map.Id;
                    drawablesZLayered.Insert(0, mapButton);
                }
                foreach (var mapLink in map.MapLink)
                {
                    mapLink.Layer = map.Id;
                    drawablesZLayered.Insert(0, mapLink);
                }
            }

            try
            {
                #region Backgrounds
                // Backgrounds are read from mapFolder after the "/img/maps/" prefix is removed
                // from the path.
                foreach (var map in mapList.Map)
                {
                    if (!map.ImgLoaded)
                    {
                        using (Stream s = new FileStream(System.IO.Path.Combine(mapFolder, map.Img.Replace("/img/maps/", "")), FileMode.Open))
                        {
                            backgroundBitmap.Add(SKBitmap.Decode(s));
                            map.ImgLoaded = true;
                        }
                    }
                }
                #endregion

                // Turns a default-icon path into an embedded resource name. For example,
                // "/img/def_point/points/132_5.png" captures "points" and "132_5", giving
                // PriviRo.Resx.Images.Maps.points.132_5.png.
                Regex defaultIconFromUrl = new Regex("/img/def_point/(.*)/(.*)\\.");
                FireItemState state = FireItemState.UNDEFINED;

                #region Drawables
                // With no drawables, loading succeeds without adding this step's share of the
                // progress.
                if (drawablesZLayered.Count < 1)
                {
                    return true;
                }

                // The .5 share is split evenly over the drawables; with 200 drawables each adds
                // .0025.
                var stepPerElement = .5f / drawablesZLayered.Count;
                for (int i = 0; i < drawablesZLayered.Count; i++)
                {
                    var el = drawablesZLayered[i];

                    if (!el.BitmapLoaded)
                    {
                        switch (el)
                        {
                            case MapObject o:
                                // The panel is read from SystemsVM; its Id is used below for
                                // timer, zone, group, loop and extinguisher UIds.
                                FirePanel panel = SystemsVM.Instance.GetFirePanel(SellaNexHelper.ComposePanelUId(fireSystem.Id, (UInt32)o.Panel));

                                if (o.IsLoopDevice)
                                {
                                    // POINT objects use Counter plus one. This matches how buttons
                                    // compose point UIds, so both end up with the same key.
                                    UInt32 counter = Convert.ToUInt32(o.FireItemType == FireItem.POINT ? o.CounterPlusOne : o.Counter);
                                    var deviceUID = SellaNexHelper.ComposePointUIdByFireItem(o.FireItemType, fireSystem.Id, (UInt32)o.Panel, counter, o.Loop);
                                    var point = SystemsVM.Instance.GetFirePoint(deviceUID);
                                    if (point == null)
                                    {
                                        // An object whose entity isn't found is skipped. It gets
                                        // no UId, bitmap or objectsListDict entry, so it is drawn
                                        // with the no-image fill and no live update reaches it.
                                        continue;
                                    }
                                    firePointsDic.SafeAdd(deviceUID, point);
                                    o.UId = deviceUID;
                                    state = point.CurrentState;
                                }
                                else if (o.FireItemType == FireItem.TIMER)
                                {
                                    ulong deviceUID = SellaNexHelper.ComposeTimerUId(fireSystem.Id, panel.Id, (UInt32)o.Counter);
                                    var timer = SystemsVM.Instance.GetFireTimer(deviceUID);
                                    if (timer == null)
                                    {
                                        continue;
                                    }
                                    fireTimersDic.SafeAdd(deviceUID, timer);
                                    o.UId = deviceUID;
                                    state = timer.CurrentState;
                                }
                                else if (o.FireItemType == FireItem.ZONE)
                                {
                                    ulong deviceUID = SellaNexHelper.ComposeZoneUId(fireSystem.Id, panel.Id, (UInt32)o.Counter);
                                    var zone = SystemsVM.Instance.GetFireZone(deviceUID);
                                    if (zone == null)
                                    {
                                        continue;
                                    }
                                    fireZonesDic.SafeAdd(deviceUID, zone);
                                    o.UId = deviceUID;
                                    state = zone.CurrentState;
                                }
                                else if (o.FireItemType == FireItem.GROUP)
                                {
                                    ulong deviceUID = SellaNexHelper.ComposeGroupUId(fireSystem.Id, panel.Id, (UInt32)o.Counter);
                                    var group = SystemsVM.Instance.GetFireGroup(deviceUID);
                                    if (group == null)
                                    {
                                        continue;
                                    }
                                    fireGroupsDic.SafeAdd(deviceUID, group);
                                    o.UId = deviceUID;
                                    state = group.CurrentState;
                                }
                                else if (o.FireItemType == FireItem.LOOP)
                                {
                                    ulong deviceUID = SellaNexHelper.ComposeLoopUId(fireSystem.Id, panel.Id, (UInt32)o.Loop);
                                    var loop = SystemsVM.Instance.GetFireLoop(deviceUID);
                                    if (loop == null)
                                    {
                                        continue;
                                    }
                                    fireLoopsDic.SafeAdd(deviceUID, loop);
                                    o.UId = deviceUID;
                                    state = loop.CurrentState;
                                }
                                else if (o.FireItemType == FireItem.EXTINCTION)
                                {
                                    ulong deviceUID = SellaNexHelper.ComposeExtinguisherUId(fireSystem.Id, panel.Id, (UInt32)(o.Counter + 96));
                                    var extinguisher = SystemsVM.Instance.GetFireExtinguisher(deviceUID);
                                    if (extinguisher == null)
                                    {
                                        continue;
                                    }
                                    fireExtingsDic.SafeAdd(deviceUID, extinguisher);
                                    o.UId = deviceUID;
                                    state = extinguisher.CurrentState;
                                }

                                // Preloads one bitmap for every state slot of the object, so later
                                // state changes find their icon already in bitmapsDic.
                                for (int j = 0; j < o.Img.Count; j++)
                                {
                                    var image = o.Img[j].Replace("/img/maps/", "");
                                    if (String.IsNullOrEmpty(image))
                                    {
                                        // An empty slot loads the default icon for slot j. When j
                                        // has no default, GetIcon returns the placeholder key,
                                        // which is already cached.
                                        var defIcon = GetIcon(o.FireItemType, state, o.Img, j);
                                        if (!bitmapsDic.ContainsKey(defIcon))
                                        {
                                            using (Stream s = GetType().Assembly.GetManifestResourceStream($"PriviRo.Resx.Images.Maps.{defIcon}.png"))
                                            {
                                                o.Bitmap = SKBitmap.Decode(s);
                                                bitmapsDic.Add(defIcon, o.Bitmap);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!bitmapsDic.ContainsKey(image))
                                        {
                                            // Paths containing "/img/def_point/" come from
                                            // embedded resources through the regex above; every
                                            // other path comes from a file in mapFolder.
                                            if (!image.Contains("/img/def_point/"))
                                            {
                                                using (Stream s = new FileStream(System.IO.Path.Combine(mapFolder, image), FileMode.Open))
                                                {
                                                    o.Bitmap = SKBitmap.Decode(s);
                                                }
                                            }
                                            else
                                            {
                                                using (Stream s = GetType().Assembly.GetManifestResourceStream($"PriviRo.Resx.Images.Maps.{defaultIconFromUrl.Match(image).Groups[1]?.ToString()}.{defaultIconFromUrl.Match(image).Groups[2]?.ToString()}.png"))
                                                {
                                                    o.Bitmap = SKBitmap.Decode(s);
                                                }
                                            }

                                            bitmapsDic.Add(image, o.Bitmap);
                                        }
                                    }
                                }

                                // The icon actually shown is the one for the entity's current
                                // state, taken from the cache just filled.
                                o.Bitmap = GetIconBitmapSafe(GetIcon(o.FireItemType, state, o.Img));

                                // Several objects can show the same entity, so each UId keeps a
                                // list of them.
                                if (!objectsListDict.ContainsKey(o.UId))
                                {
                                    objectsListDict.Add(o.UId, new List<MapObject>());
                                }

                                objectsListDict[o.UId].Add(o);
                                break;
                            case MapButton b:
                                // An empty Img uses the embedded Action_Button image; otherwise
                                // the file comes from mapFolder.
                                using (Stream s = (b.Img == string.Empty ? GetType().Assembly.GetManifestResourceStream("PriviRo.Resx.Images.Maps.Action_Button.png") : new FileStream(System.IO.Path.Combine(mapFolder, b.Img.Replace("/img/maps/", "")), FileMode.Open)))
                                {
                                    b.Bitmap = SKBitmap.Decode(s);
                                }
                                break;
                            case MapLink l:
                                // An empty Img uses the embedded Link_Button image; otherwise the
                                // file comes from mapFolder.
                                using (Stream s = (l.Img == string.Empty ? GetType().Assembly.GetManifestResourceStream("PriviRo.Resx.Images.Maps.Link_Button.png") : new FileStream(System.IO.Path.Combine(mapFolder, l.Img.Replace("/img/maps/", "")), FileMode.Open)))
                                {
                                    l.Bitmap = SKBitmap.Decode(s);
                                }
                                break;
                            default:
                                break;
                        }

                        // Marks the element as handled; skipped objects never reach this line.
                        el.BitmapLoaded = true;
                    }

                    MapLoadingProgress += stepPerElement;
                }
                #endregion

            }
            catch (Exception e)
            {
                lastErrMsg = e.Message;
                return await Task.FromResult(false);
            }

            return await Task.FromResult(true);
        }

        #endregion

        #region Draw
        private bool alreadyAppeared = false;
        private int currentLayer = 0;

        /// <summary>
        /// Switches the visible map and resets the view to the same zoom Init started with: 1 with
        /// a target and .5 without. The layer is used as an index into mapList.Map, so a value at
        /// or past its count throws ArgumentOutOfRangeException.
        /// </summary>
        private void ChangeLayer(int layer)
        {
            currentLayer = layer;
            PageTitle = mapList.Map[currentLayer].Label;

            if (targetObjectUId.HasValue)
            {
                mapElement.UpdateImageProperties(0f, 0f, 1, true);
            }
            else
            {
                mapElement.UpdateImageProperties(0f, 0f, .5f, false);
            }
        }

        #region Drawables presentation
        /// <summary>
        /// Draws only the current map: background first, then objects, buttons and links, so links
        /// end up on top. It draws nothing while backgrounds are missing or the layer is past their
        /// count.
        /// </summary>
        private void MapElement_Drawing(SKCanvas canvas)
        {
            if (backgroundBitmap.Count < 1 || currentLayer >= backgroundBitmap.Count)
            {
                return;
            }

            canvas.DrawBitmap(backgroundBitmap[currentLayer], new SKPoint(0, 0));
            foreach (var screenObject in mapList.Map[currentLayer].MapObject)
            {
                // The highlight shows only on the draw after Highlit is set, because the flag is
                // cleared right after drawing it.
                if (screenObject.Highlit)
                {
                    canvas.DrawRect(screenObject.Rect, paintHighlitZone);
                    screenObject.Highlit = false;
                }

                if (screenObject.FireItemType == FireItem.ZONE)
                {
                    if (screenObject.Bitmap != null)
                    {
                        canvas.DrawBitmap(screenObject.Bitmap, screenObject.Rect);
                    }
                    else
                    {
                        canvas.DrawRect(screenObject.Rect, paintZoneNoImg);
                    }
                }
                else
                {
                    if (screenObject.Bitmap != null)
                    {
                        canvas.DrawBitmap(screenObject.Bitmap, screenObject.Rect);
                    }
                    else
                    {
                        canvas.DrawRect(screenObject.Rect, paintObjectNoImg);
                    }
                }
            }
            foreach (var screenObject in mapList.Map[currentLayer].Button)
            {
                canvas.DrawRect(SKRect.Inflate(screenObject.Rect, 2, 2), paintButtonBorder);

                if (screenObject.Bitmap != null)
                {
                    canvas.DrawBitmap(screenObject.Bitmap, screenObject.Rect);
                }
                else
                {
                    canvas.DrawRect(screenObject.Rect, paintButtonNoImg);
                }
            }
            foreach (var screenObject in mapList.Map[currentLayer].MapLink)
            {
                if (screenObject.Bitmap != null)
                {
                    canvas.DrawBitmap(screenObject.Bitmap, screenObject.Rect);
                }
                else
                {
                    canvas.DrawRect(screenObject.Rect, paintLinkNoImg);
                }
            }
        }
        #endregion
        #endregion

        #region Draw Elements
        /// <summary>
        /// Numbering runs ACTION 0, INCLUDE 1, BYPASS 2, ACTIVATE 3, DEACTIVATE 4, RESET 5, SILENCE
        /// 6, RELEASE 7. TEST and UNTEST reuse 3 and 4, so comparisons can't tell them apart from
        /// ACTIVATE and DEACTIVATE.
        /// </summary>
        private enum ButtonAction
        {
            ACTION = 0,
            INCLUDE,
            BYPASS,
            ACTIVATE,
            TEST = 3,
            DEACTIVATE,
            UNTEST = 4,
            RESET,
            SILENCE,
            RELEASE
        }
        #endregion
    }
}
