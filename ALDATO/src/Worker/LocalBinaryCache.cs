/*
 * Workers store and fetch byte blobs by cache type and key; Register must run for a type before
 * Get or Add act on it, and a file's last write time decides its age.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ALDATO.Worker.ModelProvider.Base;

namespace ALDATO.Worker
{
    /// <summary>
    /// Keeps entries as files in a folder, one subfolder a cache type. An entry is found for the
    /// days its type was registered with; types not registered are not cached.
    /// </summary>
    public class LocalBinaryCache : IBinaryCache
    {
        private readonly string folder;
        /// <summary>
        /// Maps each cache type to its keep days; a second Register for a type replaces its days.
        /// </summary>
        private readonly Dictionary<string, int> days = new Dictionary<string, int>();

        public LocalBinaryCache(string folder)
        {
            this.folder = folder;
        }

        public void Register(CacheLocalAttribute cacheLocal)
        {
            lock (days)
                days[cacheLocal.CacheType] = cacheLocal.Days;
        }

        public bool Get(string cacheType, string key, out byte[] data)
        {
            data = null;
            int keepDays;
            lock (days)
                if (!days.TryGetValue(cacheType, out keepDays))
                    return false;
            string file = FileOf(cacheType, key);
            // With 7 keep days, a file written 8 days ago misses; it stays on disk until the next
            // Add for that key overwrites it.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file).AddDays(keepDays) < DateTime.UtcNow)
                return false;
            data = File.ReadAllBytes(file);
            return true;
        }

        public void Add(string cacheType, string key, byte[] data)
        {
            lock (days)
                if (!days.ContainsKey(cacheType))
                    return;
            string file = FileOf(cacheType, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        private string FileOf(string cacheType, string key)
        {
            // The SHA-256 of the UTF-8 key, as 64 hex digits, gives every key a valid,
            // fixed-length file name, the same each time.
            using (var sha = SHA256.Create())
                return Path.Combine(folder, cacheType, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "") + ".bin");
        }
    }
}
