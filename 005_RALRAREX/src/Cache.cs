/*
 * Maps GUIDs to numeric IDs for each registered type and keeps the results in memory, so repeated
 * lookups skip the loader. A caller first registers a type key with Add, giving a name and a
 * loader delegate. GetIDbyGUID then checks that type's ConcurrentDictionary and calls the loader
 * only on a miss. Each entry holds the ID and a hit count; about once an hour, AutoClean evicts
 * entries hit too few times. Failures come back as non-empty strings and success as an empty one.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;

namespace RALRAREX {
    public static class Cache {
        /// <summary>
        /// Set when the class is first used and moved forward only after a successful clean, so the
        /// first automatic clean comes at least AutoClean_MaxNumberOfMinutes after startup.
        /// </summary>
        public static DateTime AutoClean_LastCleanTime = DateTime.Now;
        public static int AutoClean_MaxNumberOfMinutes = 60;

        /// <summary>
        /// Hit-count cutoff for automatic cleaning: entries with this many hits or fewer are
        /// evicted, so the default keeps only entries hit 11 or more times.
        /// </summary>
        public static int AutoClean_Threshold = 10;

        // Chia nho cache ra nhieu luong de tranh tranh chap tren mot block chung - => De laf bottle neck
        static ConcurrentDictionary<object, OneCache> Caches =
            new ConcurrentDictionary<object, OneCache>(Environment.ProcessorCount * 2, 1000);

        /// <summary>
        /// Registers one cache per type key; registering the same key twice returns an error and
        /// keeps the first loader.
        /// </summary>
        public static string Add(object type, string typeName, FuncSelectIDByGUID SelectIDByGUID) {
            if (!Caches.TryAdd(type, new OneCache(typeName, SelectIDByGUID))) {
                return "Error: There's already type: " + typeName + " @Cache.Add";
            }

            return "";
        }

        /// <summary>
        /// Parses the text first; an unparsable value returns the parser's message with id 0 and
        /// never reaches the cache.
        /// </summary>
        public static string GetIDbyGUID(string guid, object type, out long id) {
            var v = "";
            id = 0;
            Guid g;
            v = Convertor.StringToGuid(guid, out g);
            if (v.Length > 0) {
                return v;
            }

            return GetIDbyGUID(g, type, out id);
        }

        public static string GetIDbyGUID(Guid guid, object type, out long id) {
            var v = "";
            id = -1;
            if (guid == Guid.Empty) {
                return "Error: guid is empty @Cache.GetIDbyGUID";
            }

            OneCache oneCache;
            if (!Caches.TryGetValue(type, out oneCache)) {
                return "Error: There's no type: " + type.ToString() + " @Cache.GetIDbyGUID";
            }

            if (oneCache == null) {
                return "Error: oneCache is null for type: " + type.ToString() + " @Cache.GetIDbyGUID";
            }

            // Cleaning runs lazily on lookups rather than on a timer, and a failed clean aborts
            // this lookup.
            v = AutoClean();
            if (v.Length > 0) {
                return v;
            }

            // The entry layout is [id, hitCount]; a hit returns the stored id and raises the count
            // that CleanCache later compares against its threshold.
            if (oneCache.cache.TryGetValue(guid, out var oneCacheInfo)) {
                id = oneCacheInfo[0];
                oneCacheInfo[1] = oneCacheInfo[1] + 1;
            }
            else {
                v = oneCache.SelectIDByGUID(guid, out id);
                if (v.Length > 0) {
                    return v;
                }

                // Only positive IDs are cached, so a GUID the loader resolves to 0 or less is
                // looked up again on every call. A new entry starts at one hit, and TryAdd leaves
                // in place an entry that another thread added first.
                if (id > 0) {
                    oneCache.cache.TryAdd(guid, new[] {id, 1});
                }
            }

            return v;
        }

        /// <summary>
        /// Builds one row per registered type for display; columns added by name alone are
        /// string-typed, so TotalHits holds text that GetInfoTotalHits converts back to a number.
        /// </summary>
        public static string GetInfo(out DataTable dt) {
            var v = "";
            try {
                dt = new DataTable();
                dt.Columns.Add("Type");
                dt.Columns.Add("TotalHits");
                dt.Columns.Add("NumOfItems");
                dt.Columns.Add("Items");
                foreach (var type in Caches.Keys.ToArray()) {
                    var oneCache = Caches[type];
                    string j;
                    long totalHits;
                    oneCache.GetListAndTotalHits(out j, out totalHits);
                    var row = dt.NewRow();
                    row["Type"] = oneCache.CacheTypeName;
                    row["TotalHits"] = totalHits;
                    row["NumOfItems"] = oneCache.cache.Keys.Count;
                    row["Items"] = j;
                    dt.Rows.Add(row);
                }
            }
            catch (Exception e) {
                dt = null;
                v = e.ToString();
            }

            return v;
        }

        public static string GetInfoTotalHits(DataTable dt, out long total) {
            total = 0;
            try {
                if (dt == null) {
                    return "GetInfoTotalHits: dt is null";
                }

                foreach (DataRow row in dt.Rows) {
                    total += Convertor.ToNumber(row["TotalHits"], 0);
                }
            }
            catch (Exception e) {
                return e.ToString();
            }

            return "";
        }

        public static string GetInfoTotalHits(out long total) {
            var v = "";
            total = 0;
            try {
                total = 0;
                foreach (var type in Caches.Keys.ToArray()) {
                    total += Caches[type].TotalHits();
                }
            }
            catch (Exception e) {
                v = e.ToString();
            }

            return v;
        }

        public static string AutoClean() {
            var v = "";
            // Example with the defaults: at 60 minutes after the last clean nothing happens, and
            // at 61 minutes CleanCache(10) runs. The timestamp moves only on success, so a failed
            // clean is retried on the next lookup.
            if ((DateTime.Now - AutoClean_LastCleanTime).TotalMinutes <= AutoClean_MaxNumberOfMinutes) {
                return "";
            }

            v = CleanCache(AutoClean_Threshold);
            if (v.Length > 0) {
                return v;
            }

            AutoClean_LastCleanTime = DateTime.Now;
            return "";
        }

        /// <summary>
        /// A threshold below 1 empties every cache; otherwise entries whose hit count is at or
        /// below it are removed, so the default 1 drops entries used once. Surviving entries keep
        /// their counts, which are only ever incremented.
        /// </summary>
        public static string CleanCache(int threshold = 1) {
            var v = "";

            try {
                foreach (var type in Caches.Keys.ToArray()) {
                    var oneCache = Caches[type];
                    // Xoa het cache
                    if (threshold < 1) {
                        oneCache.cache.Clear();
                        continue;
                    }

                    // Chi xoa nhung item 
                    foreach (var info in oneCache.cache.ToArray()) {
                        if (info.Value[1] > threshold) {
                            continue;
                        }

                        long[] ret;
                        oneCache.cache.TryRemove(info.Key, out ret);
                    }
                }
            }
            catch (Exception e) {
                v = e.ToString();
                return v;
            }

            return "";
        }

        class OneCache {
            private const int Max_NumOfItemsDisplay = 100; // Chi list 100 items, khong thi file HTML size qua lon
            public ConcurrentDictionary<Guid, long[]> cache;

            public OneCache(string CacheTypeName, FuncSelectIDByGUID SelectIDByGUID) {
                this.CacheTypeName = CacheTypeName;
                this.SelectIDByGUID = SelectIDByGUID;
                cache = new ConcurrentDictionary<Guid, long[]>();
            }

            public string CacheTypeName { get; set; }

            public FuncSelectIDByGUID SelectIDByGUID { get; set; }

            public long TotalHits() {
                string list;
                long hits;
                GetListAndTotalHits(out list, out hits);
                return hits;
            }

            /// <summary>
            /// Builds an HTML fragment of at most 100 'guid / id / hits' items while summing hits
            /// over all entries; '...' is appended once the count reaches 100, so exactly 100
            /// entries also show it.
            /// </summary>
            public void GetListAndTotalHits(out string guidList, out long totalHits) {
                guidList = "";
                totalHits = 0;
                var list = "";
                var NumOfItemsListed = 0;
                foreach (var guid in cache.Keys.ToArray()) {
                    var info = cache[guid];
                    if (NumOfItemsListed < Max_NumOfItemsDisplay) {
                        list += guid.ToString() + " / " + info[0].ToString() + " / " + info[1].ToString() +
                                "; <br>";
                    }

                    totalHits += info[1];
                    NumOfItemsListed++;
                }

                if (NumOfItemsListed >= Max_NumOfItemsDisplay) {
                    list += "...";
                }

                guidList = list.TrimEnd(new[] {';', ' '});
            }
        }
    }
}
