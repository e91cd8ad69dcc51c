using System;
using System.Collections.Generic;

namespace SoDbLib
{
    public static class Extensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC; a local or unspecified time is converted first.
        /// </summary>
        public static long UtcTimestamp(this DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
        }

        public static DateTime ConvertToDateTime(this double timestamp)
        {
            return Epoch.AddSeconds(timestamp);
        }

        /// <summary>
        /// True when the first segment of the path, with either slash, is the folder.
        /// </summary>
        public static bool IsPathStartsWithFolder(string path, string folder)
        {
            return path.Replace('\\', '/').StartsWith(folder + "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// A negative length takes the rest of the array.
        /// </summary>
        public static byte[] Slice(this byte[] data, int start, int length = -1)
        {
            if (length < 0) length = data.Length - start;
            var ret = new byte[length];
            Array.Copy(data, start, ret, 0, length);
            return ret;
        }

        public static string TryGetString(this IDictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out var value) ? value?.ToString() : null;
        }
    }
}
