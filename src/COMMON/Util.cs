using System;
using System.IO;

namespace COMMON
{
    public static class Util
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Unix time: the seconds since 1970-01-01 UTC.</summary>
        public static long GetTimestampFromDateTime(DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }

        public static string FileToBase64String(string path)
        {
            return Convert.ToBase64String(File.ReadAllBytes(path));
        }

        /// <summary>False for a folder name holding a character that a new folder's name must not contain.</summary>
        public static bool IsValid(string folderName)
        {
            return folderName.IndexOfAny(new[] { '@', '/', '<', '>', '\\', ':', '*', '?' }) < 0;
        }
    }
}
