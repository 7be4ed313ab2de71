/*
 * Holds one FTP directory entry for JSON exchange through Newtonsoft.Json. The date and the entry
 * type are stored as their raw JSON strings in private fields, and typed properties parse those
 * strings on each read and format them on each write.
 */
using System;
using Newtonsoft.Json;

namespace SellaNex.Data
{
    public struct FTPData
    {
        public string User;
        public string Group;
        public uint Size;
        public string Name;

        [JsonProperty("Date")]
        private string dateStr;
        [JsonIgnore]
        public DateTime? Date
        {
            get
            {
                // A missing or empty date string reads as null, and a non-empty string that
                // DateTime.Parse cannot read throws a FormatException.
                if (string.IsNullOrEmpty(dateStr))
                    return null;
                return DateTime.Parse(dateStr, null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime();
            }
            set
            {
                // Setting null stores "" rather than null, so the getter maps it back to null.
                dateStr = value.HasValue ? value.Value.ToString("O") : "";
            }
        }

        public string Permissions;

        [JsonProperty("Type")]
        private string typeStr;
        [JsonIgnore]
        public FTPObjectType Type
        {
            get
            {
                switch (typeStr)
                {
                    case "F": return FTPObjectType.FILE;
                    case "D": return FTPObjectType.DIRECTORY;
                    case "L": return FTPObjectType.SYMLINK;
                    // Any code other than "F", "D" or "L", including null, reads as FILE.
                    default: return FTPObjectType.FILE;
                }
            }
            set
            {
                typeStr = value == FTPObjectType.DIRECTORY ? "D" : value == FTPObjectType.SYMLINK ? "L" : "F";
            }
        }
    }
}
