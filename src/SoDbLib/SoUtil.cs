/*
 * Static helpers shared across the library: file-system tasks (recursive copy, ensuring a
 * directory, picking an unused numbered name, touching timestamps, normalizing paths, CRC32 file
 * hashes), AES-CBC string encryption that keeps the IV next to the ciphertext, JavaScript-style
 * timeouts and intervals on System.Timers timers, parsing of date and duration strings, and
 * finding the local IPv4 address. The timer helpers share one id counter and one registry, so ids
 * never collide between timeouts and intervals, and each Clear call only acts on an id that is
 * still registered. Several file and crypto helpers log failures and return an empty value, null
 * or their input instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Serilog;

using System.Net;
using System.Net.Sockets;

using Force.Crc32;

using Timer = System.Timers.Timer;

namespace SoDbLib
{
    public static class SoUtil
    {
        /// <summary>
        /// Copies files and subdirectories recursively. Overwrite is false, so copying onto a file
        /// that already exists at the destination throws, and the destination should be empty or
        /// hold no clashing names.
        /// </summary>
        public static void CopyDirectory(string sourceDirName, string destDirName)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // The subdirectory list is read before the destination is created, so a destination
            // created directly inside the source is not walked into at this level.
            DirectoryInfo[] dirs = dir.GetDirectories();
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                file.CopyTo(Path.Combine(destDirName, file.Name), false);
            }

            // Copy subdirectories and their contents to new location.
            foreach (DirectoryInfo subdir in dirs)
            {
                CopyDirectory(subdir.FullName, Path.Combine(destDirName, subdir.Name));
            }
        }

        /// <summary>
        /// A plain file with the same name is deleted first, because a directory cannot be created
        /// over it. Errors are logged and rethrown, so callers still see them.
        /// </summary>
        public static void EnsureDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    if (File.Exists(path))
                        File.Delete(path);

                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                Log.Error("EnsureDirectory failed: {e}", e);
                throw;
            }
        }

        /// <summary>
        /// GetAttributes throws when nothing exists at the path, so callers need an existing path.
        /// </summary>
        public static bool IsDirectory(string path)
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }
        
        public static string GetNextAvailableFilename(string filename)
        {
            return GetNextAvailableName(filename, File.Exists);
        }

        /// <summary>
        /// The set's own comparer decides matches, and candidates are built with Path.Combine, so
        /// entries must be in the same form as the generated names.
        /// </summary>
        public static string GetNextAvailableName(string filename, HashSet<string> collection)
        {
            return GetNextAvailableName(filename, collection.Contains);
        }

        /// <summary>
        /// Returns the name unchanged if it is free; otherwise it strips the trailing digits from
        /// the title and counts upward from them. Example: if "log9.txt" is taken it tries
        /// "log10.txt", then "log11.txt" if that is taken too; "a.txt" gives "a1.txt".
        /// </summary>
        private static string GetNextAvailableName(string filename, Func<string, bool> exists)
        {
            if (!exists(filename)) return filename;

            string new_filename;
            string directory = Path.GetDirectoryName(filename);
            string file_title = Path.GetFileNameWithoutExtension(filename);
            string file_ext = Path.GetExtension(filename);
            long index = 0;

            // (.*?) is lazy, so group 2 takes every trailing digit: "v2019" splits into "v" and
            // 2019.
            Regex regex = new Regex(@"(.*?)(\d+)$");
            Match match = regex.Match(file_title);
            if (match.Success)
            {
                file_title = match.Groups[1].Value;
                // A digit run too long for a long fails conversion. The index then stays 0, but
                // the digits are already dropped from the title, so numbering restarts at 1.
                try { index = Convert.ToInt64(match.Groups[2].Value); } catch { }
            }
            do
            {
                index++;
                // A name with no directory part stays without one.
                new_filename = Path.Combine(directory, $"{file_title}{index}{file_ext}");
            } while (exists(new_filename));

            return new_filename;
        }

        /// <summary>
        /// Sets the last-write time, reading time as UTC. A read-only flag is cleared first and
        /// stays cleared afterwards. Any failure, including a missing file, gives false instead of
        /// an exception.
        /// </summary>
        public static bool TouchFile(string path, DateTime time)
        {
            try
            {
                var att = File.GetAttributes(path);
                if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    Log.Information("[SoUtil] Touched readonly file");
                    att &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(path, att);
                }
                File.SetLastWriteTimeUtc(path, time);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Backslashes become forward slashes so Uri can parse Windows-style paths. The result is
        /// made absolute and trailing separators are trimmed. A string that Uri rejects, such as a
        /// relative path, is returned as given.
        /// </summary>
        public static string NormalizePath(string path)
        {
            try
            {
                var uri = new Uri(path.Replace("\\", "/")); // Convert backward slashes
                return Path.GetFullPath(uri.LocalPath).TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Several arguments are joined with Path.Combine, and a single one is used as is.
        /// FileShare.ReadWrite lets the file be hashed while another handle writes to it. The
        /// result is the CRC32 as eight uppercase hex digits without separators, or an empty string
        /// on any failure, including an empty argument list.
        /// </summary>
        public static string GetFileHash(params string[] paths)
        {
            try
            {
                using (var stream = new FileStream(paths.Length > 1 ? Path.Combine(paths) : paths.First(),
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var algo = new Force.Crc32.Crc32Algorithm();
                    return BitConverter.ToString(algo.ComputeHash(stream)).Replace("-", "");
                }
            }
            catch (FileNotFoundException)
            {
                // A missing SQLite write-ahead log is logged at information level rather than as
                // an error.
                if (paths.Last().EndsWith("db.sqlite3-wal"))
                    Log.Information("NOWAL");
                else
                    Log.Error("Hash target not exists: {e}", paths);
                return "";
            }
            catch (Exception e)
            {
                Log.Error("GetFileHash failed: {e}", e);
                return "";
            }
        }

        /// <summary>
        /// Pairs the generated IV with the ciphertext, since decryption needs both.
        /// </summary>
        public class AesEncryptResult
        {
            public readonly byte[] IV, Result;

            public AesEncryptResult(byte[] iv, byte[] result)
            {
                IV = iv;
                Result = result;
            }
        }

        /// <summary>
        /// Only 24-byte keys are accepted, which selects AES-192. The provider's IV is returned
        /// with the ciphertext. Failures after the key check are logged and give null.
        /// </summary>
        public static AesEncryptResult AesEncrypt(string input, byte[] encryptKey)
        {
            if (encryptKey.Length != 24)
                throw new Exception("InvalidKey");
            try {
                using (var aes = new AesCryptoServiceProvider
                {
                    Key = encryptKey,
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                })
                {
                    var encryptor = aes.CreateEncryptor(encryptKey, aes.IV);
                    using (var ms = new MemoryStream())
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        var byteArray = Encoding.UTF8.GetBytes(input);
                        cs.Write(byteArray, 0, byteArray.Length);
                        // FlushFinalBlock writes the PKCS7-padded last block before the buffer is
                        // read; without it the tail of the ciphertext would be missing.
                        cs.FlushFinalBlock();
                        return new AesEncryptResult(aes.IV, ms.ToArray());
                    }
                }
            } catch (Exception e) {
                Log.Error(e, "AesEncrypt failed");
                return null;
            }
        }

        public static string AesEncryptBase64(string input, byte[] encryptKey)
        {
            // { IV@0~16, ciphertext } => base64
            var aes = AesEncrypt(input, encryptKey);
            // Example: a 5-byte input pads to one 16-byte block, so the buffer is 16 + 16 = 32
            // bytes and encodes to 44 Base64 characters.
            var buffer = new byte[aes.Result.Length + aes.IV.Length];
            Array.Copy(aes.IV, buffer, aes.IV.Length);
            Array.Copy(aes.Result, 0, buffer, aes.IV.Length, aes.Result.Length);
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// Expects the layout AesEncryptBase64 writes: a 16-byte IV first, then the ciphertext.
        /// </summary>
        public static string AesDecryptBase64(string data, byte[] encryptKey)
        {
            var buffer = Convert.FromBase64String(data);
            return AesDecrypt(buffer.Slice(16), encryptKey, buffer.Slice(0, 16));
        }

        /// <summary>
        /// The key length is not checked here. A wrong key or IV usually shows up as a padding
        /// error, which is logged and turned into null. StreamReader reads the plaintext back as
        /// text, matching the UTF-8 bytes AesEncrypt wrote.
        /// </summary>
        public static string AesDecrypt(byte[] data, byte[] encryptKey, byte[] iv)
        {
            try {
                using (var aes = new AesCryptoServiceProvider
                {
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                })
                {
                    var decryptor = aes.CreateDecryptor(encryptKey, iv);
                    using (var ms = new MemoryStream(data))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        return sr.ReadToEnd();
                    }
                }
            } catch (Exception e) {
                Log.Error(e, "AesDecrypt failed");
                return null;
            }
        }

        /// <summary>
        /// Builds the set {init, init+diff, ...} with length terms; length 3, diff 2, init 1 gives
        /// {1, 3, 5}. A zero or negative length gives an empty set, and diff 0 collapses to {init}.
        /// </summary>
        public static HashSet<uint> CreateUintApSet(int length, uint diff = 1, uint init = 0)
        {
            var apset = new HashSet<uint>();
            for (var i = init; length > 0; apset.Add(i), i += diff, length--);
            return apset;
        }

        /// <summary>
        /// Shared id source for timeouts and intervals, incremented atomically so concurrent calls
        /// get distinct ids.
        /// </summary>
        private static int _timeoutId = 0;

        /// <summary>
        /// Live timers by id; an entry that is present means its timer may still fire.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Timer>
        TimeoutCache = new ConcurrentDictionary<int, Timer>();

        /// <summary>
        /// Runs action once after timeoutMs on a thread-pool thread and returns an id for
        /// ClearTimeout.
        /// </summary>
        public static int SetTimeout(Action action, double timeoutMs)
        {
            var id = Interlocked.Increment(ref _timeoutId);
            var timer = new Timer(timeoutMs) { AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                // Whichever side removes the entry, this handler or ClearTimeout, is the only one
                // that acts, so the action runs at most once and never after a successful clear.
                if (TimeoutCache.TryRemove(id, out _))
                {
                    action();
                    timer.Dispose();
                }
            };

            // The timer is registered before it is enabled, so even a very short delay finds the
            // entry.
            TimeoutCache[id] = timer;
            timer.Enabled = true;
            return id;
        }

        /// <summary>
        /// Unknown or already fired ids are ignored.
        /// </summary>
        public static void ClearTimeout(int timeoutId)
        {
            if (TimeoutCache.TryRemove(timeoutId, out var timer))
            {
                timer.Enabled = false;
                timer.Dispose();
            }
        }

        /// <summary>
        /// Repeats action every timeoutMs until ClearInterval is called; the returned id comes from
        /// the counter shared with timeouts.
        /// </summary>
        public static int SetInterval(Action action, double timeoutMs)
        {
            var id = Interlocked.Increment(ref _timeoutId);
            // AutoReset is off and the timer is restarted only after the action ends, even by an
            // exception, so runs never overlap and each gap is measured from the end of the
            // previous run.
            var timer = new Timer(timeoutMs) { AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                try
                {
                    action();
                }
                finally
                {
                    timer.Start();
                }
            };

            timer.Start();
            TimeoutCache[id] = timer;
            return id;
        }

        /// <summary>
        /// Removes and stops the timer; an unknown id does nothing.
        /// </summary>
        public static void ClearInterval(int intervalId)
        {
            if (TimeoutCache.TryRemove(intervalId, out var timer))
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        /// <summary>
        /// A bare three- or four-digit number becomes January 1 of that year. Any other text goes
        /// to DateTime.TryParse with the current culture. Empty or unparseable input gives 0.
        /// </summary>
        public static long ParseDateString(string datestr)
        {
            if (string.IsNullOrEmpty(datestr))
                return 0;

            datestr = datestr.Trim();
            if (Regex.Match(datestr, @"^\d{3,4}$").Success)
            {
                return new DateTime(Convert.ToInt32(datestr), 1, 1).UtcTimestamp();
            }
            if (!DateTime.TryParse(datestr, out var time))
                return 0;
            return time.UtcTimestamp();
        }

        /// <summary>
        /// Splits on colons into seconds, minutes, hours and days, counted from the right, and
        /// treats commas as decimal points. Example: "1:30" reverses to [30, 1] and sums 30*1 +
        /// 1*60 = 90; "2,5" gives 2.5. Empty input gives 0. A non-number, or more than four parts,
        /// throws inside the try and gives -1.
        /// </summary>
        public static double ParseDurationString(string durationStr)
        {
            if (string.IsNullOrEmpty(durationStr))
                return 0;

            try {
                var units = durationStr.Replace(',', '.')
                    .Split(':').Select(u => Convert.ToDouble(u, CultureInfo.InvariantCulture)).Reverse().ToArray();
                var multiplier = new double[] { 1, 60, 3600, 24 * 3600 };

                var column = units.Select((t, i) => t * multiplier[i]);
                return column.Sum();
            } catch {}

            return -1;
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet; it only makes the OS choose a route, so
        /// LocalEndPoint shows the IPv4 address of the interface that route would use. The target
        /// address and port serve only for that choice.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                socket.Connect("1.0.0.1", 65530);
                return (socket.LocalEndPoint as IPEndPoint).Address.ToString();
            }
        }
    }
}
