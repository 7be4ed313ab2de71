/*
 * Declares plain data holders with no behavior: unsigned quota counts, FTP entry kinds, image
 * sizes, calendar repeat intervals and a sound preference.
 */
using System;

namespace SellaNex.Data
{
    public struct ConfigurationQuota
    {
        public uint QuotaAssigned;
        public uint QuotaUsed;
        public uint BackupQuota;
    }

    public enum FTPObjectType
    {
        FILE,
        DIRECTORY,
        SYMLINK
    }

    public enum ImageType
    {
        THUMBNAIL,
        FULL
    }

    public enum CalendarRepeatInterval
    {
        NO_REPEAT,
        DAILY,
        WEEKDAY,
        WEEKLY,
        MONTHLY,
        YEARLY
    }

    public struct SoundPref
    {
        public string Sound;
        public uint Device;
        public string Type;
        public string Category;
        /// <summary>
        /// Nullable, so a missing or null JSON value stays distinct from class 0.
        /// </summary>
        public int? Class;
    }

}
