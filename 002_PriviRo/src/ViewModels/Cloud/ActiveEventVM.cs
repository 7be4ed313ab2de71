/*
 * Wraps one fire device event in a bindable view model for an event list row. Most properties read
 * and write the wrapped event and raise change notification. Some properties hold row display
 * state of their own, and the rest are derived on each read: text labels, location path segments
 * and flags that decide which actions the row offers. The map and snapshot flags look up the
 * event's system by DeviceId in SystemsVM.Instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SellaNex;
using SellaNex.Data;
using PriviRo.Extensions;
using PriviRo.Helpers;

namespace PriviRo.ViewModels
{
    public class ActiveEventVM : ABaseViewModel
    {
        /// <summary>
        /// Set once by the constructor. The getters below read it without a null check; only
        /// CanSnapshot tests it for null.
        /// </summary>
        private FireDeviceEvent model;
        public ulong Id { get { return model.Id; } set { model.Id = value; OnPropertyChanged(nameof(Id)); } }
        public string Description { get { return model.Description; } set { model.Description = value; OnPropertyChanged(nameof(Description)); } }
        public string DeviceName { get { return model.DeviceName; } set { model.DeviceName = value; OnPropertyChanged(nameof(DeviceName)); } }
        public uint DeviceId { get { return model.DeviceId; } set { model.DeviceId = value; OnPropertyChanged(nameof(DeviceId)); } }
        public uint? PanelId { get { return model.Panel; } set { model.Panel = value; OnPropertyChanged(nameof(PanelId)); } }

        public string ItemTypeLabel
        {
            get
            {
                // Tests the stored model.ObjectType, not the ObjectType property, so an event
                // flagged IsDialer but stored with another type takes the localized type-name
                // branch.
                if (model.ObjectType == FireItem.DIALER)
                {
                    // For a date-time-setting dialer event, Data holds a signed offset in seconds.
                    // EventDate must have a value and Data must parse as a long, or this getter
                    // throws.
                    if (model.Category == WSDataCategory.SET_DATETIME)
                    {
                        var ev = new System.DateTime(1970, 1, 1, 0, 0, 0);
                        // The event date is turned into whole seconds since 1970-01-01, dropping
                        // any fraction, and the offset is added. Example: EventDate 1970-01-01
                        // 00:01:00.7 gives 60, Data "30" gives 90, so the result is 1970-01-01
                        // 00:01:30, formatted by ToString.
                        ev = ev.AddSeconds((long)model.EventDate.Value.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds + long.Parse(model.Data));
                        return ev.ToString();
                    }
                    else if(model.Data == null)
                    {
                        // A dialer event without data shows its group name as a localized label.
                        return LocalizationWorker._(model.Group.ToString().CapitalizeFirstLetterOnly(), false, false, false, true);
                    }

                    return model.Data;
                }

                // Any other event shows its object type name with only the first letter
                // capitalized, passed through localization.
                return LocalizationWorker._(model.ObjectType.ToString().CapitalizeFirstLetterOnly(), false, false, true, true);
            }
        }

        public string EndPathLabel
        {
            get
            {
                // The point name wins when it is set; otherwise the type label above fills the
                // last path element.
                return (string.IsNullOrEmpty(model.PointName)) ? ItemTypeLabel : model.PointName;
            }
        }

        /// <summary>
        /// Reading throws when the event has no date.
        /// </summary>
        public DateTime Timestamp { get { return model.EventDate.Value; } set { model.EventDate = value; OnPropertyChanged(nameof(Timestamp)); } }
        public bool HasNotes { get { return model.HasNotes; } set { model.HasNotes = value; OnPropertyChanged(nameof(HasNotes)); } }
        public bool Signed { get { return model.Signed; } set { model.Signed = value; OnPropertyChanged(nameof(Signed)); } }
        public bool IsRegister { get { return model.Register; } set { model.Register = value; OnPropertyChanged(nameof(IsRegister)); } }

        /// <summary>
        /// This field and the three like it below hold state for the list row only and never touch
        /// the wrapped event.
        /// </summary>
        private bool _isExpanded;
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        private bool _toBeNoted = false;
        public bool ToBeNoted
        {
            get
            {
                return _toBeNoted;
            }
            set
            {
                _toBeNoted = value;
                OnPropertyChanged(nameof(ToBeNoted));
            }
        }

        private int _rowHeight;
        public int RowHeight
        {
            get
            {
                return _rowHeight;
            }
            set
            {
                _rowHeight = value;
                OnPropertyChanged(nameof(RowHeight));
            }
        }

        private double _rowOpacity;
        public double RowOpacity
        {
            get
            {
                return _rowOpacity;
            }
            set
            {
                _rowOpacity = value;
                OnPropertyChanged(nameof(RowOpacity));
            }
        }

        /// <summary>
        /// The getter reports DIALER whenever IsDialer is set, whatever type is stored. Because the
        /// setter writes the stored type, reading back after a set can return DIALER instead of the
        /// value written.
        /// </summary>
        public FireItem ObjectType { get { return model.IsDialer ? FireItem.DIALER : model.ObjectType; } set { model.ObjectType = value; OnPropertyChanged(nameof(ObjectType)); } }
        public ulong? ObjectId { get { return model.ObjectId; } set { model.ObjectId = value; OnPropertyChanged(nameof(ObjectId)); } }

        public ObservableCollection<string> DetailPathSegments
        {
            get
            {
                // A new collection is built on every read, holding the zone, block and point names
                // in that order and skipping empty ones.
                ObservableCollection<string> path = new ObservableCollection<string>();
                if (!string.IsNullOrEmpty(model.ZoneName))
                {
                    path.Add(model.ZoneName);
                }
                if (!string.IsNullOrEmpty(model.BlockName))
                {
                    path.Add(model.BlockName);
                }
                if (!string.IsNullOrEmpty(model.PointName))
                {
                    path.Add(model.PointName);
                }
                return path;
            }
        }

        public ObservableCollection<string> PathSegments
        {
            get
            {
                ObservableCollection<string> path = new ObservableCollection<string>();
                // An external event is placed under its cluster. "Cluster " plus any value is
                // never empty, so for external events this first segment is always added. Example:
                // Cluster 3 gives "Cluster 3".
                var firstElem = (!model.External) ? model.DeviceName : ("Cluster " + model.Cluster);
                if (!string.IsNullOrEmpty(firstElem))
                {
                    path.Add(firstElem);
                }
                if (!string.IsNullOrEmpty(model.PanelName))
                {
                    path.Add(model.PanelName);
                }
                return path;
            }
        }

        public ObservableCollection<string> CompletePathSegments
        {
            get
            {
                ObservableCollection<string> path = new ObservableCollection<string>();

                // System-level segments come first, then the detail segments. Example: device "D",
                // panel "P", zone "Z", point "S" gives D, P, Z, S.
                this.PathSegments.ToList().ForEach(p =>
                {
                    path.Add(p);
                });

                this.DetailPathSegments.ToList().ForEach(p =>
                {
                    path.Add(p);
                });

                return path;
            }
        }

        public bool CanJumpTo
        {
            get
            {
                // Needs an object id. A stored DIALER type also needs IsDialer, and any other type
                // qualifies unless it is UNDEFINED.
                return model.ObjectId != null &&
                    ((model.ObjectType == FireItem.DIALER) ? model.IsDialer :
                    (model.ObjectType != FireItem.UNDEFINED) ? true : false);
            }
        }

        public bool CanJumpToMap
        {
            get
            {
                // A system that cannot be found by DeviceId counts as having no maps.
                if (model.ObjectId != null && (SystemsVM.Instance.FireSystemVMById(DeviceId)?.HasMaps ?? false))
                {
                    return SellaNexHelper.IsDevice(model.ObjectType) || 
                        model.ObjectType == FireItem.ZONE || 
                        model.ObjectType == FireItem.InventoryItem;
                }

                return false;
            }
        }

        public bool CanSnapshot
        {
            get
            {
                // Device events resolve a point and zone events resolve a zone in the event's
                // system. When that lookup finds nothing, the snapshot is allowed; otherwise the
                // entity's HasCamera flag decides.
                if (model == null) return false;
                if (model.ObjectId == null) return false;
                if (SellaNexHelper.IsDevice(model.ObjectType))
                {
                    var point = (FirePoint)SystemsVM.Instance.FireSystemVMById(DeviceId)?.GetSystemEntityByUId(FireItem.POINT, model.ObjectId.Value);
                    return (point == null) ? true : point.HasCamera;
                }
                else if (model.ObjectType == FireItem.ZONE)
                {
                    var zone = (FireZone)SystemsVM.Instance.FireSystemVMById(DeviceId)?.GetSystemEntityByUId(FireItem.ZONE, model.ObjectId.Value);
                    return (zone == null) ? true : zone.HasCamera;
                }

                return false;
            }
        }

        public bool IsInteractable
        {
            get
            {
                // Evaluation stops at the first true flag, so the system lookups in CanJumpToMap
                // and CanSnapshot run only when the earlier checks are false.
                return CanJumpTo || CanJumpToMap || CanSnapshot;
            }
        }

        public ActiveEventVM(FireDeviceEvent fireDeviceEvent)
        {
            // The event is kept as given. The property setters above write into it.
            model = fireDeviceEvent;
        }
    }
}
