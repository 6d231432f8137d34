/*
 * Keeps per-method operation times in memory and on disk as one serialized
 * GetProtocolsOperationTimesResponse. Load reads the file at start, SaveCacheAsync writes a fresh
 * response, and DeleteCache removes the file. All three end in Set, which rebuilds the map that
 * TryGet reads by method id. SmartSelectTimeScope formats a duration for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Gui.V1;
using Google.Protobuf;

namespace Britetec.Hardware
{
    /// <summary>
    /// Added: the operation times of every method, preloaded after an ECU list update and kept in
    /// the data folder for the next start; ServerManager answers a method's times from it.
    /// </summary>
    public static class OperationTimesCache
    {
        private const string FileName = "OperationTimes.cache";

        /// <summary>
        /// Set replaces this map whole and never edits it in place, so TryGet sees either the old
        /// map or the complete new one.
        /// </summary>
        private static Dictionary<int, GetProtocolOperationTimesResponse> cache = new Dictionary<int, GetProtocolOperationTimesResponse>();

        private static string PathOf(string dataFolder) => Path.Combine(dataFolder, FileName);

        public static void Load(string dataFolder)
        {
            string path = PathOf(dataFolder);
            // With no file the map is emptied, so every lookup misses and the times come from the
            // server. A file that does not parse makes ParseFrom throw before Set runs, which
            // leaves the previous map in place.
            Set(File.Exists(path) ? GetProtocolsOperationTimesResponse.Parser.ParseFrom(File.ReadAllBytes(path)) : new GetProtocolsOperationTimesResponse());
        }

        public static async Task SaveCacheAsync(string dataFolder, GetProtocolsOperationTimesResponse response)
        {
            Directory.CreateDirectory(dataFolder);
            byte[] data = response.ToByteArray();
            // FileMode.Create truncates an existing file. The map changes only after the write has
            // finished, so a failed write keeps the old map.
            using (var file = new FileStream(PathOf(dataFolder), FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
                await file.WriteAsync(data, 0, data.Length);
            Set(response);
        }

        public static void DeleteCache(string dataFolder)
        {
            File.Delete(PathOf(dataFolder));
            Set(new GetProtocolsOperationTimesResponse());
        }

        public static bool TryGet(int methodId, out GetProtocolOperationTimesResponse times)
        {
            return cache.TryGetValue(methodId, out times);
        }

        private static void Set(GetProtocolsOperationTimesResponse response)
        {
            var methods = new Dictionary<int, GetProtocolOperationTimesResponse>();
            foreach (GetProtocolOperationTimesResponse times in response.Protocols)
                methods[times.MethodId] = times;
            cache = methods;
        }

        /// <summary>A duration in the unit that suits it, rounded up: "45 s", "3 min", "1 h 05 min".</summary>
        public static string SmartSelectTimeScope(TimeSpan time)
        {
            // Each branch rounds up, so 59.2 s gives "60 s" and 3 min 10 s gives "4 min".
            if (time < TimeSpan.FromMinutes(1))
                return string.Format(CultureInfo.InvariantCulture, "{0} s", Math.Ceiling(time.TotalSeconds));
            if (time < TimeSpan.FromHours(1))
                return string.Format(CultureInfo.InvariantCulture, "{0} min", Math.Ceiling(time.TotalMinutes));
            // Whole minutes are split into hours and zero-padded minutes: 64 min 1 s rounds up to
            // 65, giving "1 h 05 min".
            int minutes = (int)Math.Ceiling(time.TotalMinutes);
            return string.Format(CultureInfo.InvariantCulture, "{0} h {1:00} min", minutes / 60, minutes % 60);
        }
    }
}
