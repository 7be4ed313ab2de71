/*
 * Models realtime socket messages for Newtonsoft.Json: WSResponse wraps a type string, a timestamp
 * and one WSData event. WSData keeps two embedded JSON strings, Data and Info, which its
 * properties deserialize on every read into WSInnerData and User. When Data is present the panel
 * id comes from the inner data and the alert ids are 0; otherwise ids are composed by
 * SellaNexHelper from Device_Id and the WSPayload address, whose Block number is classified into
 * ranges and FireItem kinds.
 */
using Newtonsoft.Json;
using System;

namespace SellaNex.Data
{
    public struct WSResponse
    {
        [JsonProperty("Type")]
        private string typeStr;
        [JsonProperty("ts")]
        private string ts;
        public WSData Data;

        [JsonIgnore]
        public WSResponseType Type
        {
            get
            {
                // Matching is exact and case-sensitive: "alert", a null string or any other text
                // maps to UNKNOWN.
                switch (typeStr)
                {
                    case "ALERT": return WSResponseType.ALERT;
                    case "EVENT": return WSResponseType.EVENT;
                    default: return WSResponseType.UNKNOWN;
                }
            }
            // Writes the enum name, so ALERT and EVENT read back unchanged and any other member
            // reads back as UNKNOWN.
            set => typeStr = value.ToString();
        }

        [JsonIgnore]
        public DateTime Timestamp
        {
            // Unlike the nullable timestamps in this namespace there is no empty check: ts must
            // hold parseable text before this getter is read.
            get => DateTime.Parse(ts, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            set => ts = value.ToString("O");
        }
    }

    public struct WSData
    {
        public ulong DeviceEvent_Id;
        public uint Device_Id;
        public int Connection;
        [JsonProperty("EventDate")] private string eventDateStr;
        [JsonProperty("Type")] public string TypeStr;
        [JsonProperty("Category")] public string CategoryStr;
        public bool IsRestore;
        public int Class;
        public int AreaMask;
        public WSPayload Payload;
        public string Data;
        public string Info;

        [JsonIgnore]
        public DateTime EventDate
        {
            get => DateTime.Parse(eventDateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            set => eventDateStr = value.ToString("O");
        }

        [JsonIgnore]
        public WSDataType Type
        {
            get
            {
                switch (TypeStr)
                {
                    case "STD": return WSDataType.STD;
                    case "USER": return WSDataType.USER;
                    case "CLIENT": return WSDataType.CLIENT;
                    case "UPDATE": return WSDataType.UPDATE;
                    default: return WSDataType.UNKOWN;
                }
            }
        }

        [JsonIgnore] public WSDataCategory Category
        {
            get
            {
                // IsDefined with a string checks constant names only and is case-sensitive, so a
                // numeric string such as "60" or an unknown name takes the fallback branch; only
                // an exact name reaches Enum.Parse.
                if (!Enum.IsDefined(typeof(WSDataCategory), CategoryStr))
                    return WSDataCategory.MAX_PANEL_EVENT_ID; // Undefined event code (e.g. from new generations of panels)
                else
                    return Enum.Parse<WSDataCategory>(CategoryStr);
            }
        }

        /// <summary>
        /// Deserializes Data anew on every read, so repeated reads repeat the parse. An empty Data
        /// gives a default WSInnerData whose Panel is zeroed and whose arrays are null.
        /// </summary>
        public WSInnerData InnerData { get => !string.IsNullOrEmpty(Data) ? JsonConvert.DeserializeObject<WSInnerData>(Data) : new WSInnerData(); }
        /// <summary>
        /// Same pattern for Info; an empty Info gives a fresh User with default field values.
        /// </summary>
        public User InnerInfo_User { get => !string.IsNullOrEmpty(Info) ? JsonConvert.DeserializeObject<User>(Info) : new User(); }
        public ulong PanelUId
        {
            get
            {
                // With Data present the id is taken from the inner Panel as sent; otherwise it is
                // composed from Device_Id and Payload.Panel.
                if (!string.IsNullOrEmpty(Data)) return InnerData.Panel.UId;
                return SellaNexHelper.ComposePanelUId(Device_Id, Payload.Panel);
            }
        }
        public ulong LoopUId_FromAlert
        {
            get
            {
                // The five _FromAlert properties share this rule: 0 when Data is present, else an
                // id composed from Device_Id, Payload.Panel and one or two further payload fields.
                if (!string.IsNullOrEmpty(Data)) return 0; //Loops have a payload only when alerting / restoring of polling
                return SellaNexHelper.ComposeLoopUId(Device_Id, Payload.Panel, Payload.Block);
            }
        }
        public ulong PointUId_FromAlert
        {
            get
            {
                if (!string.IsNullOrEmpty(Data)) return 0; //Points have a payload only when alerting / restoring of polling
                // The loop part of a point id is the packed type and offset from
                // BlockToLoopTypeIdx, not the raw Block.
                return SellaNexHelper.ComposePointUId(Device_Id, Payload.Panel, Payload.BlockToLoopTypeIdx, Payload.Point);
            }
        }
        public ulong ZoneUId_FromAlert
        {
            get
            {
                if (!string.IsNullOrEmpty(Data)) return 0; //Zones have a payload only when alerting / restoring of polling
                return SellaNexHelper.ComposeZoneUId(Device_Id, Payload.Panel, Payload.Zone);
            }
        }
        public ulong GroupUId_FromAlert
        {
            get
            {
                if (!string.IsNullOrEmpty(Data)) return 0; //Groups have a payload only when alerting / restoring of polling
                // Groups and timers take their number from Payload.Point, while loops and
                // extinguishers use Payload.Block and zones use Payload.Zone.
                return SellaNexHelper.ComposeGroupUId(Device_Id, Payload.Panel, Payload.Point);
            }
        }
        public ulong TimerUId_FromAlert
        {
            get
            {
                if (!string.IsNullOrEmpty(Data)) return 0; //Timers have a payload only when alerting / restoring of polling
                return SellaNexHelper.ComposeTimerUId(Device_Id, Payload.Panel, Payload.Point);
            }
        }
        public ulong ExtinguisherUId_FromAlert
        {
            get
            {
                if (!string.IsNullOrEmpty(Data)) return 0; //Extinguishers have a payload only when alerting / restoring of polling
                return SellaNexHelper.ComposeExtinguisherUId(Device_Id, Payload.Panel, Payload.Block);
            }
        }

        public bool IsFaultyCategory
        {
            get
            {
                int intBasedCat = (int)Category;
                return (intBasedCat >= 60) && (intBasedCat <= 139); // Between 60 and 139 there are all the "faulty" categories (resetting included)
            }
        }

        public bool IsWarningCategory
        {
            get
            {
                int intBasedCat = (int)Category;
                return (intBasedCat >= 40) && (intBasedCat <= 49); // Between 40 and 49 there are all the "warning" categories (resetting NOT included)
            }
        }
    }

    /// <summary>
    /// The arrays hold packed UIds; each *At helper decomposes the entry at one index and returns a
    /// single part of it.
    /// </summary>
    public struct WSInnerData
    {
        public WSPanel Panel;
        public ulong[] Zones;
        public ulong[] Loops;
        public ulong[] Points;
        public ulong[] Groups;
        public ulong[] Timers;
        public ulong[] Extinguishers;

        public uint ZoneIdAt(int i)
        {
            // Zones must be non-null and i within its length, or the access throws
            // NullReferenceException or IndexOutOfRangeException; the same holds for every *At
            // method.
            return SellaNexHelper.DecomposeZoneUId(Zones[i]).Item3;
        }

        public uint LoopTypeIdxAt(int i)
        {
            return SellaNexHelper.DecomposeLoopUId(Loops[i]).Item3;
        }

        public uint PointIdAt(int i)
        {
            // Point UIds are composed from four parts, one more than zone UIds, so the point
            // number is Item4.
            return SellaNexHelper.DecomposePointUId(Points[i]).Item4;
        }

        public uint GroupIdAt(int i)
        {
            return SellaNexHelper.DecomposeGroupUId(Groups[i]).Item3;
        }

        public uint TimerIdAt(int i)
        {
            return SellaNexHelper.DecomposeTimerUId(Timers[i]).Item3;
        }

        public uint ExtinguisherIdAt(int i)
        {
            return SellaNexHelper.DecomposeExtinguisherUId(Extinguishers[i]).Item3;
        }
    }
    
    public struct WSPanel
    {
        [JsonProperty("Id")] public ulong UId; // WARNING: this contains DEVICE_ID!
        public int DiallerCallDisabled;
        public int DiallerFaults;

        [JsonIgnore] public uint Id { get => SellaNexHelper.DecomposePanelUId(UId).Item2; }
    }

    /// <summary>
    /// Raw alert address: Block selects the kind of object by range, tested by the Is*Address flags
    /// below, and Point and Zone narrow it further.
    /// </summary>
    public struct WSPayload
    {
        public uint Block;
        public uint Cluster;
        public uint Panel;
        public uint Point;
        public uint Zone;

        /// <summary>
        /// Blocks 0 through 15 are loop addresses; the named ranges do not overlap, and values
        /// outside all of them, such as 16 or 250, match no flag.
        /// </summary>
        public bool IsLoopAddress { get => (Block >= 0) && (Block <= 15); }
        public bool IsIFM4IOAddress { get => (Block >= 32) && (Block <= 47); }
        public bool IsPSUAddress { get => (Block >= 64) && (Block <= 67); }
        public bool IsExtinguisherAddress { get => (Block >= 96) && (Block <= 119); }
        public bool IsIFM4RAddress { get => (Block >= 128) && (Block <= 143); }
        public bool IsFPMLEDAddress { get => (Block >= 160) && (Block <= 166); }
        public bool IsIFM16IOAddress { get => (Block >= 168) && (Block <= 171); }
        public bool IsIFMNETAddress { get => Block == 196; }
        public bool IsIFMDIALAddress { get => Block == 197; }
        public bool IsIFMLANAddress { get => Block == 198; }
        public bool IsPanelAddress { get => (Block >= 200) && (Block <= 214); }
        public bool IsActionAddress { get => Block == 240; }
        public bool IsTimerAddress { get => Block == 241; }
        public bool IsGroupAddress { get => Block == 242; }
        public bool IsZoneAddress { get => Block == 244; }
        public bool IsEquationAddress { get => Block == 245; }
        /// <summary>
        /// Point and Zone both at 65535 mark an entire-loop address; BlockItemType uses this to
        /// split loop Blocks into LOOP and POINT.
        /// </summary>
        public bool IsEntireLoop { get => (Point == 65535) && (Zone == 65535); }
        public bool IsCallStatus { get => IsPanelAddress && (Point >= 35) && (Point <= 37); }
        public bool IsAlarmDialer { get => IsPanelAddress && (Point == 35); }
        public bool IsFaultDialer { get => IsPanelAddress && (Point == 36); }
        public bool IsInfoDialer { get => IsPanelAddress && (Point == 37); }
        public bool IsDialerPSTN { get => IsIFMDIALAddress && Point == 0; }
        public bool IsDialerGSM { get => IsIFMDIALAddress && Point == 1; }
        public bool IsDialerSupervision { get => IsIFMDIALAddress && Point == 2; }
        /// <summary>
        /// Extinguisher flags require Blocks 96 to 119; Point 0, 2 and 3 select the three cases and
        /// Point 1 matches none.
        /// </summary>
        public bool IsExtinguisher { get => IsExtinguisherAddress && Point == 0; }
        public bool IsManualExtinguisher { get => IsExtinguisherAddress && Point == 2; }
        public bool IsAutoExtinguisher { get => IsExtinguisherAddress && Point == 3; }
        public FireItem BlockItemType
        {
            get
            {
                // First match wins. Panel, IFMNET, IFMLAN, FPMLED, action and equation addresses
                // have no branch and return UNDEFINED, as do unnamed Blocks. Example: Block 3 with
                // Point 12 gives POINT; Block 3 with Point and Zone at 65535 gives LOOP.
                if (IsLoopAddress && IsEntireLoop) return FireItem.LOOP;
                else if (IsLoopAddress && !IsEntireLoop) return FireItem.POINT;
                else if (IsIFM4IOAddress) return FireItem.IFM4IO;
                else if (IsExtinguisherAddress) return FireItem.EXTINCTION;
                else if (IsPSUAddress) return FireItem.PSU;
                else if (IsIFM4RAddress) return FireItem.IFM4R;
                else if (IsIFM16IOAddress) return FireItem.IFM16IO;
                else if (IsIFMDIALAddress) return FireItem.DIALER;
                else if (IsTimerAddress) return FireItem.TIMER;
                else if (IsGroupAddress) return FireItem.GROUP;
                else if (IsZoneAddress) return FireItem.ZONE;
                else return FireItem.UNDEFINED;
            }
        }
        public uint BlockToLoopTypeIdx
        {
            get
            {
                uint type;
                uint offset;
                FireItem blockType = BlockItemType;

                switch (blockType)
                {
                    // UNDEFINED joins the loop cases, so Block 5 packs as type 0, offset 5, and a
                    // panel Block 200 packs as type 0, offset 200.
                    case FireItem.POINT: // Typeidx of points is the same as the block index
                    case FireItem.LOOP: // Typeidx of points is the same as the block index
                    case FireItem.UNDEFINED:
                        type = 0;
                        offset = Block;
                        break; 
                        
                    default:
                        // Other kinds use their FireItem number as type and subtract the first
                        // Block of their range: Block 40 is IFM4IO, giving type 133 and offset 40
                        // - 32 = 8.
                        type = (uint)blockType;

                        uint value = Block;

                        // DIALER, TIMER, GROUP and ZONE reach the discard arm, which subtracts
                        // Block from itself, so a zone Block 244 packs as type 129, offset 0.
                        offset = value - blockType switch
                        {
                            FireItem.IFM4IO => 32u,
                            FireItem.PSU => 64u,
                            FireItem.EXTINCTION => 96u,
                            FireItem.IFM4R => 128u,
                            FireItem.IFM16IO => 168u,
                            _ => value // resulting offset is 0
                        };
                        break;
                }

                return SellaNexHelper.ComposeLoopTypeIdx(type, offset);
            }
        }
    }
}
