/*
 * Builds a searchable list of the game's items from the ItemDatabase singleton and turns text
 * typed or picked by the player back into an item. TryRefresh collects prefabs from both the id
 * lookup and the Objects list and drops repeats by Unity instance id. It appends only new rows,
 * and then BuildDropdownNames gives every row a unique label and refills the exact and
 * punctuation-folded name indexes. TryResolveCatalog and GetName read only those indexes plus the
 * database's own lookups. All state is static and shared across callers, and the empty-slot label
 * is the first dropdown string both before and after any refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zorro.Core;

namespace PEAKNatureItems
{
    /// <summary>
    /// One usable item row from the game's item database.
    /// </summary>
    internal sealed class CatalogItem
    {
        /// <summary>
        /// Item id taken from the prefab. Two rows can carry the same id, and only the first of
        /// them is reachable through the id index.
        /// </summary>
        public ushort Id;
        /// <summary>
        /// Localized name when it resolves, otherwise a spaced-out raw item or prefab name built by
        /// SafeDisplayName.
        /// </summary>
        public string DisplayName;
        /// <summary>Unique dropdown label. May differ from <see cref="DisplayName"/> when needed.</summary>
        public string DropdownName;
        /// <summary>
        /// Game object name with any "(Clone)" suffix cut off, else the item's own name, else
        /// "unknown". It also supplies the suffix that separates rows with equal display names.
        /// </summary>
        public string PrefabName;
        public Item Prefab;
    }

    internal static class ItemCatalog
    {
        public const string EmptyLabel = "(empty)";

        /// <summary>
        /// Becomes true after a refresh that leaves at least one row. Until then, each refresh
        /// clears every cache before it scans.
        /// </summary>
        public static bool IsReady { get; private set; }

        public static int Count { get { return _items.Count; } }

        public static IReadOnlyList<CatalogItem> Items { get { return _items; } }

        /// <summary>
        /// Exact dropdown strings in display order.
        /// </summary>
        public static string[] DropdownNames { get { return _dropdownNames; } }

        /// <summary>
        /// Rebuild the row list from ItemDatabase. Safe to call many times:
        /// items already seen are skipped by instance id.
        /// </summary>
        public static bool TryRefresh()
        {
            ItemDatabase db = null;
            // Reading the singleton can throw before the game's assets exist. That case, like a
            // null database, reports not ready so the caller can simply try again later.
            try { db = SingletonAsset<ItemDatabase>.Instance; }
            catch { return false; }
            if (db == null)
                return false;

            List<Item> found = new List<Item>();
            // This set only removes repeats within this scan, so a prefab reached through both
            // itemLookup and Objects is considered once.
            HashSet<int> seen = new HashSet<int>();

            if (db.itemLookup != null)
            {
                foreach (KeyValuePair<ushort, Item> pair in db.itemLookup)
                    ConsiderItem(found, seen, pair.Value);
            }
            if (db.Objects != null)
            {
                for (int i = 0; i < db.Objects.Count; i++)
                    ConsiderItem(found, seen, db.Objects[i]);
            }

            // A later scan that finds nothing keeps the rows already built and still reports
            // ready.
            if (found.Count == 0 && IsReady)
                return true;

            // Until the first refresh that yields rows, each attempt starts from empty caches.
            // Once ready, rows are only ever appended and never rebuilt or removed.
            bool structureChanged = !IsReady;
            if (!IsReady)
            {
                _items.Clear();
                _byId.Clear();
                _byName.Clear();
                _byFold.Clear();
                _seenInstances.Clear();
            }

            int added = 0;
            for (int i = 0; i < found.Count; i++)
            {
                Item item = found[i];
                if (item == null)
                {
                    continue;
                }

                int instanceId = item.GetInstanceID();
                // _seenInstances survives between refreshes, so a prefab catalogued earlier keeps
                // its old row and the names computed when that row was made.
                if (!_seenInstances.Add(instanceId))
                {
                    continue;
                }

                CatalogItem row = new CatalogItem
                {
                    Id = item.itemID,
                    Prefab = item,
                    PrefabName = SafePrefabName(item),
                    DisplayName = SafeDisplayName(item),
                };
                _items.Add(row);
                // The first row with an id claims it. Later rows sharing the id stay in Items and
                // the name indexes but are not returned by TryGet.
                if (!_byId.ContainsKey(row.Id))
                    _byId[row.Id] = row;
                added++;
            }

            // Labels depend on the whole set because duplicate names get suffixes, so they are
            // recomputed whenever rows were added or this is the first pass.
            if (added > 0 || structureChanged)
                BuildDropdownNames();

            IsReady = _items.Count > 0;
            return IsReady;
        }

        public static bool TryGet(ushort id, out CatalogItem item)
        {
            return _byId.TryGetValue(id, out item);
        }

        /// <summary>
        /// Tries the catalog row first, then asks the database directly, then builds an "Unknown
        /// item" label from the id, so callers get text for any id. The loot list sort calls this
        /// for every comparison.
        /// </summary>
        public static string GetName(ushort id)
        {
            CatalogItem row;
            if (_byId.TryGetValue(id, out row) && row != null)
                return row.DisplayName;

            Item item;
            if (ItemDatabase.TryGetItem(id, out item) && item != null)
                return SafeDisplayName(item);
            return "Unknown item " + id;
        }

        /// <summary>
        /// Resolves whatever text the player typed or picked in the custom dropdown.
        /// Matching is exact, case-insensitive, with punctuation-folded variants.
        /// </summary>
        public static bool TryResolveCatalog(string value, out CatalogItem item)
        {
            item = null;
            // The empty-slot label, in any letter case, means no item rather than an item by that
            // name.
            if (string.IsNullOrEmpty(value) || string.Equals(value.Trim(), EmptyLabel, StringComparison.OrdinalIgnoreCase))
                return false;

            string trimmed = value.Trim();

            // Matching goes from strictest to loosest: exact name, folded name, numeric id, then
            // the database's name lookup. Example: "Red-Berry" misses the exact index but folds to
            // "redberry" and matches a row labelled "Red Berry".
            if (_byName.TryGetValue(trimmed, out item)
                && item?.Prefab != null)
                return true;

            string folded = FoldName(trimmed);
            if (folded.Length > 0 && _byFold.TryGetValue(folded, out item) && item?.Prefab != null)
                return true;

            ushort parsedId;
            // Text such as "42" is tried as an id only after both name indexes miss, so a row
            // whose name is literally "42" wins over item 42.
            if (ushort.TryParse(trimmed, out parsedId) && _byId.TryGetValue(parsedId, out item))
                return item?.Prefab != null;

            Item db;
            if (ItemDatabase.TryGetItem(trimmed, out db) && db != null)
            {
                // An item the catalog has not indexed gets a throwaway row. The row is added to no
                // list or index, and its dropdown name is just the display name.
                item = WrapTransient(db);
                return item?.Prefab != null;
            }

            return false;
        }

        private static void ConsiderItem(List<Item> found, HashSet<int> seen, Item item)
        {
            if (item == null)
                return;
            int instanceId = item.GetInstanceID();
            if (!seen.Add(instanceId))
                return;
            found.Add(item);
        }

        /// <summary>
        /// Assigns conflict-free dropdown strings and indexes every alias the
        /// box might receive. Two items with the same name would otherwise
        /// collide in a by-name lookup, so duplicates get a prefab-name suffix.
        /// </summary>
        private static void BuildDropdownNames()
        {
            _byName.Clear();
            _byFold.Clear();

            // The counts use the same case-insensitive comparer as the name index, so "Rope" and
            // "rope" count as one base name and both get suffixes.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _items.Count; i++)
            {
                string baseName = DropdownBaseName(_items[i]);
                if (!counts.ContainsKey(baseName))
                    counts[baseName] = 0;
                counts[baseName]++;
            }

            // The empty-slot sentinel stays the first row, as before the first refresh.
            List<string> rows = new List<string>(_items.Count + 1) { EmptyLabel };
            // Sort a copy so the order is alphabetical but Id lookup stays intact.
            List<CatalogItem> ordered = _items
                .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.PrefabName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (CatalogItem item in ordered)
            {
                string baseName = DropdownBaseName(item);
                // Example: two rows both named "Berry", with prefab names "BerryRed" and
                // "BerryBlue", become "Berry (BerryRed)" and "Berry (BerryBlue)". A name used once
                // stays bare.
                string dropdown = (counts[baseName] > 1)
                    ? baseName + " (" + Sanitize(item.PrefabName) + ")"
                    : baseName;

                item.DropdownName = dropdown;
                // IndexName keeps the first row to claim a key. With duplicate display names, the
                // plain name resolves to the row sorted first, while each suffixed label still
                // resolves to its own row.
                IndexName(dropdown, item);
                IndexName(item.DisplayName, item);
                IndexName(item.PrefabName, item);
                rows.Add(dropdown);
            }

            _dropdownNames = rows.ToArray();
        }

        /// <summary>
        /// Falls back from display name to prefab name to an id-based label, so every row gets a
        /// non-empty base name after sanitizing.
        /// </summary>
        private static string DropdownBaseName(CatalogItem item)
        {
            string name = Sanitize(item.DisplayName);
            if (string.IsNullOrEmpty(name))
                name = Sanitize(item.PrefabName);
            if (string.IsNullOrEmpty(name))
                name = item.Id != 0 ? "Item " + item.Id : "Unnamed item";
            return name;
        }

        private static void IndexName(string name, CatalogItem item)
        {
            if (item == null || string.IsNullOrEmpty(name))
                return;

            string trimmed = name.Trim();
            if (trimmed.Length == 0)
                return;

            if (!_byName.ContainsKey(trimmed))
                _byName[trimmed] = item;

            string folded = FoldName(trimmed);
            if (folded.Length > 0 && !_byFold.ContainsKey(folded))
                _byFold[folded] = item;
        }

        private static CatalogItem WrapTransient(Item prefab)
        {
            return new CatalogItem
            {
                Id = prefab.itemID,
                Prefab = prefab,
                PrefabName = SafePrefabName(prefab),
                DisplayName = SafeDisplayName(prefab),
                DropdownName = SafeDisplayName(prefab),
            };
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased: "Rope-Spool (x2)" becomes "ropespoolx2".
        /// Input made only of punctuation folds to empty and is never indexed or matched.
        /// </summary>
        private static string FoldName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces '=', '#', square brackets, backslash, double quote and line breaks with spaces
        /// and trims, so no label contains any of those characters.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '=' || c == '#' || c == '[' || c == ']' || c == '\\' || c == '"'
                    || c == '\n' || c == '\r')
                    sb.Append(' ');
                else
                    sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        private static string SafePrefabName(Item item)
        {
            try
            {
                if (item != null && item.gameObject != null && !string.IsNullOrEmpty(item.gameObject.name))
                {
                    string name = item.gameObject.name;
                    // Runtime copies of a prefab carry a "(Clone)" suffix. Cutting it lets an
                    // instance and its prefab yield the same name.
                    int cloneAt = name.IndexOf("(Clone)", StringComparison.Ordinal);
                    if (cloneAt >= 0)
                        name = name.Substring(0, cloneAt).Trim();
                    return name;
                }
                if (item != null && !string.IsNullOrEmpty(item.name))
                    return item.name;
            }
            catch { }
            return "unknown";
        }

        private static string SafeDisplayName(Item item)
        {
            try
            {
                if (item?.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
                {
                    try
                    {
                        string localized = item.GetName();
                        // A result containing "NAME_" is rejected, and the raw item name is
                        // prettified instead. Errors from GetName also fall through to the raw
                        // name.
                        if (!string.IsNullOrEmpty(localized) && localized.IndexOf("NAME_", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            return localized;
                        }
                    }
                    catch { }

                    return Prettify(item.UIData.itemName);
                }
            }
            catch { }

            return Prettify(SafePrefabName(item));
        }

        /// <summary>
        /// Turns '_' and '-' into spaces and inserts a space before a capital that follows a
        /// lowercase letter: "HealingPuffShroom" becomes "Healing Puff Shroom". Runs of capitals
        /// such as "UI" stay joined.
        /// </summary>
        private static string Prettify(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Unknown";

            StringBuilder sb = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_' || c == '-')
                {
                    sb.Append(' ');
                    continue;
                }

                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && name[i - 1] != ' ')
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Rows in discovery order. The alphabetical dropdown order exists only in _dropdownNames.
        /// </summary>
        private static readonly List<CatalogItem> _items = new List<CatalogItem>();
        private static readonly Dictionary<ushort, CatalogItem> _byId = new Dictionary<ushort, CatalogItem>();
        /// <summary>
        /// Case-insensitive. The first row to claim a name keeps it until the next
        /// BuildDropdownNames clears the index.
        /// </summary>
        private static readonly Dictionary<string, CatalogItem> _byName =
            new Dictionary<string, CatalogItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are FoldName output, so names differing only in spacing, punctuation or case share
        /// one key.
        /// </summary>
        private static readonly Dictionary<string, CatalogItem> _byFold =
            new Dictionary<string, CatalogItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance ids of every prefab that has become a row. Unlike the per-scan set in
        /// TryRefresh, it persists between refreshes.
        /// </summary>
        private static readonly HashSet<int> _seenInstances = new HashSet<int>();
        /// <summary>
        /// Holds just the empty label until the first rebuild, so the dropdown always has a first
        /// row.
        /// </summary>
        private static string[] _dropdownNames = { EmptyLabel };
    }
}
