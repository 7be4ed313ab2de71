/*
 * Builds the panel list for one fire system and tracks which panel is selected. PanelsVM wraps
 * each panel of its ParentSystem in a FirePanelVM at construction and preselects the first one.
 * FirePanelVM passes the panel model's data and dialler flags through unchanged. It adds a gateway
 * marker in NameWithGW, and an online label and colour that are both derived from the Offline
 * flag.
 */
using System.Collections.ObjectModel;
using System.Linq;
using SellaNex.Data;
using PriviRo.Extensions;

namespace PriviRo.ViewModels
{
    public class PanelsVM : ABaseViewModel
    {
        private int _selectedIndex = 0;
        private FirePanelVM _selectedItem = null;

        /// <summary>
        /// SelectedIndex and SelectedItem are stored separately, and setting one does not update
        /// the other, so they agree only when both are set.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value;
                OnPropertyChanged("SelectedIndex");
            }
        }

        public FirePanelVM SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public FireSystemVM ParentSystem { get; private set; }

        public ObservableCollection<FirePanelVM> Panels { get; private set; } = new ObservableCollection<FirePanelVM>();

        public PanelsVM(FireSystemVM systemVM)
        {
            this.ParentSystem = systemVM;
            // The panels are wrapped once here, so panels added to the system later do not appear
            // in this collection.
            ParentSystem.Panels.ToList().ForEach((e) => Panels.Add(new FirePanelVM(e, ParentSystem)));
            if (Panels.Count > 0)
                SelectedItem = Panels[0];
        }
    }

    /// <summary>
    /// This class does not derive from ABaseViewModel, so its properties raise no change
    /// notifications, and each getter reads the panel model afresh when called.
    /// </summary>
    public class FirePanelVM
    {
        private SellaNex.Data.FirePanel panel;
        public FireSystemVM ParentSystem { get; private set; }

        public uint Id => panel.Id;
        public ulong UId => panel.UId;
        public string Name => panel.Name;
        public bool IsGateway => ParentSystem.PanelGwId == panel.UId;
        /// <summary>
        /// A gateway panel named Main shows as "* Main", while every other panel shows its plain
        /// name.
        /// </summary>
        public string NameWithGW { get => IsGateway ? ("* " + panel.Name) : panel.Name; }

        public SellaNex.Data.FireLoop[] Loops => panel.Loops;
        public SellaNex.Data.FireZone[] Zones => panel.Zones;
        public SellaNex.Data.FireGroup[] Groups => panel.Groups;
        public SellaNex.Data.FireTimer[] Timers => panel.Timers;
        public SellaNex.Data.FireExtinguisher[] Extinguishers => panel.Extinguishers;

        public string OnlineStatus => panel.Offline ? "Offline"._() : "Online"._();
        public Xamarin.Forms.Color OnlineStatusColor => panel.Offline ? Xamarin.Forms.Color.DarkRed : Xamarin.Forms.Color.Green;

        public int DiallerCallDisabled => panel.DiallerCallDisabled;
        public bool DiallerHasFaults => panel.DiallerHasFaults;
        public bool FaultGSM => panel.FaultGSM;
        public bool FaultPSTN => panel.FaultPSTN;
        public bool FaultGPRS => panel.FaultGPRS;
        public bool AlarmCallFail => panel.AlarmCallFail;
        public bool FaultCallFail => panel.FaultCallFail;
        public bool SmsFault => panel.SmsFault;
        public bool TelQueueFull => panel.TelQueueFull;
        public bool SupervisionFail => panel.SupervisionFail;

        public FirePanelVM(SellaNex.Data.FirePanel pnl, FireSystemVM systemVM)
        {
            panel = pnl;
            ParentSystem = systemVM;
        }
    }
}
