/*
 * Models a fire panel and its zones, loops, points, groups, timers and extinguishers for JSON
 * exchange, along with counters, scales, real-time point data and event tallies. Panels and the
 * six item classes keep a compound UId under the JSON name "Id", and they derive Id, HierarchyIds
 * and addresses by splitting it with the SellaNexHelper decomposition methods. Many integer flags
 * are held in private fields and surfaced as bools, where exactly 1 means true. Bit-packed status
 * words are read and changed through one mask property per bit. The six item classes each collapse
 * their fields into one FireItemState through CurrentState, checking them in a fixed priority
 * order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SellaNex.Data
{
    /// <summary>
    /// Top of the hierarchy. Its compound UId splits into two parts, and the child arrays stay null
    /// unless JSON or a caller fills them.
    /// </summary>
    public class FirePanel
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposePanelUId(UId).Item2; // Id part of Compound Id

        public string Name; // Panel Name

        public int Type; // Panel Type (0=MASTER, 1=REPEATER, 2=SUB_LOOP_REPEATER)

        public int Model;

        [JsonProperty("Offline")]
        private int OfflineInt; // Offline Flag (0=online, 1=offline)
        [JsonIgnore]
        public bool Offline { get { return OfflineInt == 1; } set { OfflineInt = value ? 1 : 0; } }

        public uint DataCRC;

        public int CmdVersion; // 0 = hex, 1 = binary

        public int PrgMapVersion;
        public int RtMapVersion;
        public int StructVersion;

        public string Firma;

        public int DiallerCallDisabled;
        /// <summary>
        /// The three call-disable bits share DiallerCallDisabled: 0x01 is alarm, 0x02 is fault and
        /// 0x04 is other. Each setter ORs in or masks out only its own bit. For example, a value of
        /// 5 reads as alarm and other calls disabled, with fault calls enabled.
        /// </summary>
        public bool AlarmCallsDisabled { get { return (DiallerCallDisabled & 0x01) == 0x01; } set { DiallerCallDisabled = value ? (DiallerCallDisabled | 0x01) : (DiallerCallDisabled & ~0x01); } }
        public bool FaultCallsDisabled { get { return (DiallerCallDisabled & 0x02) == 0x02; } set { DiallerCallDisabled = value ? (DiallerCallDisabled | 0x02) : (DiallerCallDisabled & ~0x02); } }
        public bool OtherCallsDisabled { get { return (DiallerCallDisabled & 0x04) == 0x04; } set { DiallerCallDisabled = value ? (DiallerCallDisabled | 0x04) : (DiallerCallDisabled & ~0x04); } }

        public int DiallerFaults;
        /// <summary>
        /// The mask 0xEA3F covers bits 0x0001 through 0x0020, plus 0x0200, 0x0800, 0x2000, 0x4000
        /// and 0x8000. It leaves out the call-made and call-ok bits 0x0040, 0x0080, 0x0100, 0x0400
        /// and 0x1000. So 0x0140 reads false and 0x0200 reads true.
        /// </summary>
        public bool DiallerHasFaults { get { return (DiallerFaults & 0xEA3F) != 0; } } // any of fault bits is 1
        /// <summary>
        /// Each property below maps to one bit of DiallerFaults, and its setter leaves every other
        /// bit unchanged.
        /// </summary>
        public bool FaultGSM { get { return (DiallerFaults & 0x0001) == 0x0001; } set { DiallerFaults = value ? (DiallerFaults | 0x0001) : (DiallerFaults & ~0x0001); } }
        public bool FaultPSTN { get { return (DiallerFaults & 0x0002) == 0x0002; } set { DiallerFaults = value ? (DiallerFaults | 0x0002) : (DiallerFaults & ~0x0002); } }
        public bool FaultGPRS { get { return (DiallerFaults & 0x0004) == 0x0004; } set { DiallerFaults = value ? (DiallerFaults | 0x0004) : (DiallerFaults & ~0x0004); } }
        public bool AlarmCallMade { get { return (DiallerFaults & 0x0040) == 0x0040; } set { DiallerFaults = value ? (DiallerFaults | 0x0040) : (DiallerFaults & ~0x0040); } }
        public bool FaultCallMade { get { return (DiallerFaults & 0x0080) == 0x0080; } set { DiallerFaults = value ? (DiallerFaults | 0x0080) : (DiallerFaults & ~0x0080); } }
        public bool AlarmCallOk { get { return (DiallerFaults & 0x0100) == 0x0100; } set { DiallerFaults = value ? (DiallerFaults | 0x0100) : (DiallerFaults & ~0x0100); } }
        public bool AlarmCallFail { get { return (DiallerFaults & 0x0200) == 0x0200; } set { DiallerFaults = value ? (DiallerFaults | 0x0200) : (DiallerFaults & ~0x0200); } }
        public bool FaultCallOk { get { return (DiallerFaults & 0x0400) == 0x0400; } set { DiallerFaults = value ? (DiallerFaults | 0x0400) : (DiallerFaults & ~0x0400); } }
        public bool FaultCallFail { get { return (DiallerFaults & 0x0800) == 0x0800; } set { DiallerFaults = value ? (DiallerFaults | 0x0800) : (DiallerFaults & ~0x0800); } }
        public bool SmsOk { get { return (DiallerFaults & 0x1000) == 0x1000; } set { DiallerFaults = value ? (DiallerFaults | 0x1000) : (DiallerFaults & ~0x1000); } }
        public bool SmsFault { get { return (DiallerFaults & 0x2000) == 0x2000; } set { DiallerFaults = value ? (DiallerFaults | 0x2000) : (DiallerFaults & ~0x2000); } }
        public bool TelQueueFull { get { return (DiallerFaults & 0x4000) == 0x4000; } set { DiallerFaults = value ? (DiallerFaults | 0x4000) : (DiallerFaults & ~0x4000); } }
        public bool SupervisionFail { get { return (DiallerFaults & 0x8000) == 0x8000; } set { DiallerFaults = value ? (DiallerFaults | 0x8000) : (DiallerFaults & ~0x8000); } }

        public (uint, uint) HierarchyIds => SellaNexHelper.DecomposePanelUId(UId);

        public FireZone[] Zones;

        public FireLoop[] Loops;

        public FireGroup[] Groups;

        public FireTimer[] Timers;

        public FireExtinguisher[] Extinguishers;
    }


    public class FireZone
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposeZoneUId(UId).Item3; // Id part of Compound Id
        
        public string Name; // Zone Name

        public int AlarmStatus;

        [JsonProperty("FaultStatus")]
        private int FaultStatusInt;
        [JsonIgnore]
        public bool FaultStatus { get { return FaultStatusInt == 1; } set { FaultStatusInt = value ? 1 : 0; } }

        [JsonProperty("Bypassed")]
        private int BypassedInt;
        [JsonIgnore]
        public bool Bypassed { get { return BypassedInt == 1; } set { BypassedInt = value ? 1 : 0; } }

        [JsonProperty("Test")]
        private int TestInt;
        [JsonIgnore]
        public bool Test { get { return TestInt == 1; } set { TestInt = value ? 1 : 0; } }

        [JsonProperty("HasCamera")]
        private int HasCameraInt;
        [JsonIgnore]
        public bool HasCamera { get { return HasCameraInt == 1; } set { HasCameraInt = value ? 1 : 0; } }

        public (uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposeZoneUId(UId);

        /// <summary>
        /// The alarm levels 3, 2 and 1 are checked before fault, bypass and test. For example, a
        /// zone with AlarmStatus 2 and FaultStatus set reports PRE_ALARM. AlarmStatus values
        /// outside 1 to 3 fall through to the flag checks.
        /// </summary>
        public FireItemState CurrentState
        {
            get
            {
                if (AlarmStatus == 3)
                    return FireItemState.ALARM;
                if (AlarmStatus == 2)
                    return FireItemState.PRE_ALARM;
                if (AlarmStatus == 1)
                    return FireItemState.EARLY_WARNING;
                if (FaultStatus)
                    return FireItemState.FAULT;
                if (Bypassed)
                    return FireItemState.BYPASSED;
                if (Test)
                    return FireItemState.TEST;

                return FireItemState.STANDBY;
            }
        }

        /// <summary>
        /// Starts as an empty list rather than null, unlike the panel's child arrays.
        /// </summary>
        public List<FirePoint> Points = new List<FirePoint>();
    }



    public class FireLoop
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposeLoopUId(UId).Item3; // Id part of Compound Id
        
        public string Name; // Loop Name

        public int Type; // Loop Type

        public int Protocol;

        [JsonProperty("FaultStatus")]
        private int FaultStatusInt;
        [JsonIgnore]
        public bool FaultStatus { get { return FaultStatusInt == 1; } set { FaultStatusInt = value ? 1 : 0; } }

        [JsonProperty("Bypassed")]
        private int BypassedInt;
        [JsonIgnore]
        public bool Bypassed { get { return BypassedInt == 1; } set { BypassedInt = value ? 1 : 0; } }

        public (uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposeLoopUId(UId);

        /// <summary>
        /// Splits the third part of the loop UId, the same value Id returns, into a loop type and a
        /// loop index.
        /// </summary>
        public (uint loopType, uint loopIdx) LoopTypeIdx => SellaNexHelper.DecomposeLoopTypeIdx(SellaNexHelper.DecomposeLoopUId(UId).Item3);

        public FirePoint[] Points;

        /// <summary>
        /// Places the loop index above the low eight bits, so index 2 gives 512. FirePoint.Address
        /// adds the point id into those low bits.
        /// </summary>
        public uint Address => LoopTypeIdx.loopIdx << 8;

        public FireItemState CurrentState
        {
            get
            {
                // Fault outranks bypass. A loop has no alarm levels to check.
                if (FaultStatus)
                    return FireItemState.FAULT;
                if (Bypassed)
                    return FireItemState.BYPASSED;

                return FireItemState.STANDBY;
            }
        }
    }


    public class FirePoint
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        /// <summary>
        /// A point UId splits into four parts, and Id is the fourth.
        /// </summary>
        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposePointUId(UId).Item4; // Id part of Compound Id
         
        public string Name; // Point Name

        [JsonProperty("Type")]
        private int TypeInt;
        /// <summary>
        /// The stored int is cast with no range check. A number with no named PointType falls to
        /// the default branch of IOType and reads as INPUT_OUTPUT.
        /// </summary>
        [JsonIgnore]
        public PointType Type { get { return (PointType)TypeInt; } set { TypeInt = (int)value; } }

        /// <summary>
        /// A negative ZoneId marks a point with no zone, as BelongsToZone shows.
        /// </summary>
        public int ZoneId;

        public int Scale;

        [JsonProperty("HasCamera")]
        private int HasCameraInt;
        [JsonIgnore]
        public bool HasCamera { get { return HasCameraInt == 1; } set { HasCameraInt = value ? 1 : 0; } }

        [JsonProperty("OutputOn")]
        private int OutputOnInt;
        [JsonIgnore]
        public bool OutputOn { get { return OutputOnInt == 1; } set { OutputOnInt = value ? 1 : 0; } }

        public int AlarmStatus;

        [JsonProperty("FaultStatus")]
        private int FaultStatusInt;
        [JsonIgnore]
        public bool FaultStatus { get { return FaultStatusInt == 1; } set { FaultStatusInt = value ? 1 : 0; } }

        [JsonProperty("Bypassed")]
        private int BypassedInt;
        [JsonIgnore]
        public bool Bypassed { get { return BypassedInt == 1; } set { BypassedInt = value ? 1 : 0; } }

        public (uint, uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposePointUId(UId);

        public uint Address
        {
            get
            {
                // The third part of the point UId holds the loop type and index together, and the
                // fourth part is the point id.
                var (_, _, loopTypeIdx, pointId) = SellaNexHelper.DecomposePointUId(UId);
                var (_, loopIdx) = SellaNexHelper.DecomposeLoopTypeIdx(loopTypeIdx);
                // For example, loop index 2 and point id 15 give 512 + 15 = 527.
                return (loopIdx << 8) + pointId;
            }
        }

        public bool BelongsToZone => ZoneId >= 0;

        /// <summary>
        /// Takes the type half of the loop type/index packed into the point UId.
        /// </summary>
        private uint parentLoopType => SellaNexHelper.DecomposeLoopTypeIdx(SellaNexHelper.DecomposePointUId(UId).Item3).Item1;

        public FireItem ParentItemType
        {
            get
            {
                // A nonzero loop type is cast straight to FireItem, while zero maps to
                // FireItem.LOOP.
                if (parentLoopType != 0)
                    return (FireItem)parentLoopType;
                else
                    return FireItem.LOOP;
            }
        }

        /// <summary>
        /// Classifies points by PointType into no I/O, output only, input only, or both. Any type
        /// not listed counts as both.
        /// </summary>
        public PointIOType IOType
        {
            get
            {
                switch (Type)
                {
                    case PointType.PSU:
                    case PointType.MIMIC:
                    case PointType.UNDEFINED:
                        return PointIOType.NONE;
                    case PointType.OUTPUT_MODULE:
                    case PointType.OUTPUT:
                    case PointType.SIREN:
                    case PointType.LAMP:
                        return PointIOType.OUTPUT;
                    case PointType.INPUT_MODULE:
                    case PointType.INPUT:
                    case PointType.SENSOR:
                    case PointType.BUTTON:
                    case PointType.GAS_DETECTOR:
                    case PointType.HUSH_BUTTON:
                        return PointIOType.INPUT;
                    case PointType.IO_MODULE:
                    case PointType.SENSOR_IO:
                    case PointType.GENERIC:
                    default:
                        return PointIOType.INPUT_OUTPUT;
                }
            }
        }

        /// <summary>
        /// Follows the same order as a zone up to bypass, then checks OutputOn. A point that is
        /// both bypassed and switched on therefore reports BYPASSED.
        /// </summary>
        public FireItemState CurrentState
        {
            get
            {
                if (AlarmStatus == 3)
                    return FireItemState.ALARM;
                if (AlarmStatus == 2)
                    return FireItemState.PRE_ALARM;
                if (AlarmStatus == 1)
                    return FireItemState.EARLY_WARNING;
                if (FaultStatus)
                    return FireItemState.FAULT;
                if (Bypassed)
                    return FireItemState.BYPASSED;
                if (OutputOn)
                    return FireItemState.OUTPUT_ON;

                return FireItemState.STANDBY;
            }
        }
    }

    public class FireGroup
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposeGroupUId(UId).Item3; // Id part of Compound Id
        
        public string Name; // Group Name

        [JsonProperty("Bypassed")]
        private int BypassedInt;
        [JsonIgnore]
        public bool Bypassed { get { return BypassedInt == 1; } set { BypassedInt = value ? 1 : 0; } }

        public int AlarmStatus;

        public (uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposeGroupUId(UId);

        public FireItemState CurrentState
        {
            get
            {
                // A group has no fault flag, so after the alarm levels only bypass is checked.
                if (AlarmStatus == 3)
                    return FireItemState.ALARM;
                if (AlarmStatus == 2)
                    return FireItemState.PRE_ALARM;
                if (AlarmStatus == 1)
                    return FireItemState.EARLY_WARNING;
                if (Bypassed)
                    return FireItemState.BYPASSED;

                return FireItemState.STANDBY;
            }
        }
    }



    public class FireTimer
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposeTimerUId(UId).Item3; // Id part of Compound Id
        
        public string Name; // Timer Name

        [JsonProperty("Bypassed")]
        private int BypassedInt;
        [JsonIgnore]
        public bool Bypassed { get { return BypassedInt == 1; } set { BypassedInt = value ? 1 : 0; } }

        [JsonProperty("OutputOn")]
        private int OutputOnInt;
        [JsonIgnore]
        public bool OutputOn { get { return OutputOnInt == 1; } set { OutputOnInt = value ? 1 : 0; } }

        public (uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposeTimerUId(UId);

        public FireItemState CurrentState
        {
            get
            {
                // OutputOn is checked before Bypassed, which is the reverse of FirePoint. A timer
                // that is both bypassed and on reports OUTPUT_ON.
                if (OutputOn)
                    return FireItemState.OUTPUT_ON;
                if (Bypassed)
                    return FireItemState.BYPASSED;

                return FireItemState.STANDBY;
            }
        }
    }

    public class FireExtinguisher
    {
        [JsonProperty("Id")]
        public ulong UId; // Compound Id

        [JsonIgnore]
        public uint Id => SellaNexHelper.DecomposeExtinguisherUId(UId).Item3; // Id part of Compound Id

        public string Name; // Extinguisher Name

        /// <summary>
        /// A bit-packed word with eight single-bit properties, 0x01 through 0x80, each of which
        /// sets or clears only its own bit.
        /// </summary>
        public int Status;

        public bool ExtinguisherDisabled { get { return (Status & 0x01) == 0x01; } set { Status = value ? (Status | 0x01) : (Status & ~0x01); } }
        public bool AutoExtinguisherDisabled { get { return (Status & 0x02) == 0x02; } set { Status = value ? (Status | 0x02) : (Status & ~0x02); } }
        public bool ManualExtinguisherDisabled { get { return (Status & 0x04) == 0x04; } set { Status = value ? (Status | 0x04) : (Status & ~0x04); } }
        public bool Extinguish { get { return (Status & 0x08) == 0x08; } set { Status = value ? (Status | 0x08) : (Status & ~0x08); } }
        public bool PreExtinguish { get { return (Status & 0x10) == 0x10; } set { Status = value ? (Status | 0x10) : (Status & ~0x10); } }
        public bool ManualStop { get { return (Status & 0x20) == 0x20; } set { Status = value ? (Status | 0x20) : (Status & ~0x20); } }
        public bool ExternalStop { get { return (Status & 0x40) == 0x40; } set { Status = value ? (Status | 0x40) : (Status & ~0x40); } }
        public bool Fault { get { return (Status & 0x80) == 0x80; } set { Status = value ? (Status | 0x80) : (Status & ~0x80); } }

        public (uint, uint, uint) HierarchyIds => SellaNexHelper.DecomposeExtinguisherUId(UId);

        public FireItemState CurrentState
        {
            get
            {
                // Active discharge states come first, then fault, then the three disable bits,
                // then the two stop bits. For example, Status 0x0A (Extinguish plus auto-disabled)
                // reports EXTINGUISH.
                if (Extinguish)
                    return FireItemState.EXTINGUISH;
                if (PreExtinguish)
                    return FireItemState.PRE_EXTINGUISH;
                if (Fault)
                    return FireItemState.FAULT;
                if (ExtinguisherDisabled)
                    return FireItemState.BYPASSED;
                if (AutoExtinguisherDisabled)
                    return FireItemState.EXT_AUTO_BYPASSED;
                if (ManualExtinguisherDisabled)
                    return FireItemState.EXT_MANUAL_BYPASSED;
                if (ManualStop)
                    return FireItemState.EXT_MANUAL_STOP;
                if (ExternalStop)
                    return FireItemState.EXT_EXTERNAL_STOP;

                return FireItemState.STANDBY;
            }
        }
    }

    public class FireCounters
    {
        /// <summary>
        /// Null when no device id is set, which keeps "absent" distinct from 0.
        /// </summary>
        public uint? DeviceId;

        /// <summary>
        /// Each named counter below is a read-only alias of one raw field, so values must be
        /// assigned through counter_0 to counter_4.
        /// </summary>
        public uint counter_0;
        public uint TestCounter => counter_0;

        public uint counter_1;
        public uint AlarmCounter => counter_1;

        public uint counter_2;
        public uint FaultCounter => counter_2;

        public uint counter_3;
        public uint MaintenanceCounter => counter_3;

        public uint counter_4;
        public uint CloudCounter => counter_4;
    }

    public class FirePointScale
    {
        public int scale;
        public float factor;
        public int digits;
        public string unit;
    }

    public class FirePointRealTime
    {
        /// <summary>
        /// Plain real-time point values with no derived properties.
        /// </summary>
        public int PAV;

        public bool Active;
        public bool On;
        public bool Disabled;
        public bool ZoneDisabled;
        public bool LEDOn;

        public bool Alarm;
        public bool EarlyWarning;
        public bool Fault;
        public int Dirt;
    }



    public class ActiveEvents
    {
        /// <summary>
        /// One count per event category, held as plain unsigned fields.
        /// </summary>
        public uint Alarms;
        public uint Fault;
        public uint Info;
        public uint Supervisory;
        public uint Test;
        public uint Disable;
        public uint Gas;
        public uint EarlyWarning;
        public uint Generic;
    }
}
