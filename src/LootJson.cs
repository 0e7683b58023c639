/*
 * Serializes a SavedLootFile to indented JSON text and parses that text back, using a hand-written
 * writer and a small cursor-based Reader rather than a general JSON library. ToJson writes a
 * version number and four arrays (pools, vanilla, fixed, seen), with one writer method per element
 * type. FromJson walks the top-level object key by key and hands each array to the matching
 * Read*List method; SkipValue discards any key it does not know. All reader methods share one
 * Reader whose position only moves forward, so each must leave the cursor just past the value it
 * consumed. Numbers are read as integers only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PEAKNatureItems
{
    internal static class LootJson
    {
        public static string ToJson(SavedLootFile file)
        {
            // A null argument is written as a new SavedLootFile, so the output always has all five
            // top-level keys.
            if (file == null) file = new SavedLootFile();

            var sb = new StringBuilder(2048);
            sb.Append("{\n");
            sb.Append("  \"version\": ").Append(file.version).Append(",\n");
            sb.Append("  \"pools\": ");
            // Each list writer appends only the array value. The caller writes the key and the
            // comma, and the "  " indent places closing brackets level with the key.
            WritePoolList(sb, file.pools, "  ");
            sb.Append(",\n  \"vanilla\": ");
            WritePoolList(sb, file.vanilla, "  ");
            sb.Append(",\n  \"fixed\": ");
            WriteFixedList(sb, file.fixedSpawners, "  ");
            sb.Append(",\n  \"seen\": ");
            WriteStringList(sb, file.seenFixed, "  ");
            sb.Append("\n}");
            return sb.ToString();
        }

        public static SavedLootFile FromJson(string json)
        {
            // The lists start empty rather than null, so blank input or a file missing a key still
            // gives callers non-null lists. Version keeps its default when the key is absent.
            var file = new SavedLootFile
            {
                pools = new List<SavedPool>(),
                vanilla = new List<SavedPool>(),
                fixedSpawners = new List<SavedFixed>(),
                seenFixed = new List<string>(),
            };
            // Blank or whitespace-only input returns the empty file instead of throwing.
            if (string.IsNullOrWhiteSpace(json)) return file;

            var reader = new Reader(json);
            reader.SkipWs();
            reader.Expect('{');
            // Reads key/value pairs until the closing brace; commas are consumed when present but
            // not required. If input ends early, Expect or ReadString throws FormatException to
            // the caller.
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume('}')) break;
                string key = reader.ReadString();
                reader.SkipWs();
                reader.Expect(':');
                reader.SkipWs();
                // Keys match case-sensitively, and a repeated key replaces the earlier value.
                // Unknown keys are skipped whole, so files carrying extra keys still load.
                if (key == "version") file.version = reader.ReadInt();
                else if (key == "pools") file.pools = ReadPoolList(reader);
                else if (key == "vanilla") file.vanilla = ReadPoolList(reader);
                else if (key == "fixed") file.fixedSpawners = ReadFixedList(reader);
                else if (key == "seen") file.seenFixed = ReadStringList(reader);
                else reader.SkipValue();
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return file;
        }

        // ---------- writer ----------
        private static void WritePoolList(StringBuilder sb, List<SavedPool> list, string indent)
        {
            // Null and empty lists are both written as "[]" and both read back as empty lists, so
            // the two are not told apart after a round trip.
            if (list == null || list.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                // Each pool gets indent + "  ", which puts the pool objects one level inside the
                // array.
                WritePool(sb, list[i], indent + "  ");
            }
            sb.Append('\n').Append(indent).Append(']');
        }

        private static void WritePool(StringBuilder sb, SavedPool pool, string indent)
        {
            // A null pool is written as {}; reading that back yields a SavedPool with empty lists
            // and default numbers.
            if (pool == null) { sb.Append(indent).Append("{}"); return; }
            sb.Append(indent).Append("{\n");
            sb.Append(indent).Append("  \"pool\": ").Append(Quote(pool.pool)).Append(",\n");
            sb.Append(indent).Append("  \"weights\": [");
            if (pool.weights != null)
            {
                for (int i = 0; i < pool.weights.Count; i++)
                {
                    var w = pool.weights[i];
                    // A null entry is skipped; the separator goes before every entry but the first
                    // one written, so the array never starts with ", ".
                    if (w == null) continue;
                    // For weights [null, (3,50), (7,20)], the first written entry follows '['
                    // directly, giving [{"id": 3, "weight": 50}, {"id": 7, "weight": 20}].
                    if (sb[sb.Length - 1] != '[') sb.Append(", ");
                    sb.Append("{\"id\": ").Append(w.id).Append(", \"weight\": ").Append(w.weight).Append('}');
                }
            }
            sb.Append("],\n");
            sb.Append(indent).Append("  \"removed\": [");
            if (pool.removed != null)
            {
                for (int i = 0; i < pool.removed.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(pool.removed[i]);
                }
            }
            sb.Append("],\n");
            // A multiplier below 1 is written as 1. For example, a multiplier of 0 becomes
            // "multiplier": 1 and loads back as 1.
            sb.Append(indent).Append("  \"multiplier\": ").Append(pool.multiplier < 1 ? 1 : pool.multiplier);
            // spawnChance and copyChance are written only when >= 0, and copyRoll and eachCopy
            // only when > 0. Otherwise the key is left out, and ReadPool leaves that field at
            // SavedPool's own default.
            if (pool.spawnChance >= 0)
                sb.Append(",\n").Append(indent).Append("  \"spawnChance\": ").Append(pool.spawnChance);
            if (pool.copyRoll > 0)
                sb.Append(",\n").Append(indent).Append("  \"copyRoll\": ").Append(pool.copyRoll);
            if (pool.copyChance >= 0)
                sb.Append(",\n").Append(indent).Append("  \"copyChance\": ").Append(pool.copyChance);
            if (pool.eachCopy > 0)
                sb.Append(",\n").Append(indent).Append("  \"eachCopy\": ").Append(pool.eachCopy);
            // The closing brace goes on its own line at the pool's indent, matching the opening
            // line.
            sb.Append('\n');
            sb.Append(indent).Append('}');
        }

        private static void WriteFixedList(StringBuilder sb, List<SavedFixed> list, string indent)
        {
            if (list == null || list.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                var f = list[i];
                if (i > 0) sb.Append(",\n");
                // A null spawner still produces an object with prefab "" and multiplier 1, so the
                // number of entries is kept.
                sb.Append(indent).Append("  {\"prefab\": ").Append(Quote(f != null ? f.prefab : null));
                sb.Append(", \"multiplier\": ").Append(f != null && f.multiplier > 0 ? f.multiplier : 1);
                // replace, mix and picks are left out when empty or not positive, so ReadFixedList
                // leaves those fields at their defaults.
                if (f != null && !string.IsNullOrEmpty(f.replace)) sb.Append(", \"replace\": ").Append(Quote(f.replace));
                if (f != null && f.mix > 0) sb.Append(", \"mix\": ").Append(f.mix);
                if (f != null && f.picks != null && f.picks.Count > 0)
                {
                    sb.Append(", \"picks\": [");
                    for (int p = 0; p < f.picks.Count; p++)
                    {
                        if (p > 0) sb.Append(", ");
                        var pk = f.picks[p];
                        // A null pick, or a weight of 0 or less, is written as 100. This is the
                        // same weight ReadPickList gives a pick that has no weight key.
                        int pw = pk != null && pk.weight > 0 ? pk.weight : 100;
                        sb.Append("{\"name\": ").Append(Quote(pk != null ? pk.name : null));
                        sb.Append(", \"weight\": ").Append(pw).Append('}');
                    }
                    sb.Append(']');
                }
                sb.Append('}');
            }
            sb.Append('\n').Append(indent).Append(']');
        }

        /// <summary>
        /// Each string goes on its own line, one level deeper than the closing bracket, and is
        /// escaped through Quote.
        /// </summary>
        private static void WriteStringList(StringBuilder sb, List<string> list, string indent)
        {
            if (list == null || list.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(",\n");
                sb.Append(indent).Append("  ").Append(Quote(list[i]));
            }
            sb.Append('\n').Append(indent).Append(']');
        }

        // ---------- reader ----------
        private static List<SavedPick> ReadPickList(Reader reader)
        {
            // Each element may be a bare string, which becomes a pick with weight 100, or an
            // object with name and weight keys; any other value is skipped. For example, ["a",
            // {"name": "b", "weight": 30}] gives (a,100) and (b,30).
            var list = new List<SavedPick>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                // PeekChar returns '\0' at end of input. That falls to SkipValue, which throws, so
                // a truncated list cannot loop forever.
                char c = reader.PeekChar();
                if (c == '"')
                {
                    list.Add(new SavedPick { name = reader.ReadString(), weight = 100 });
                }
                else if (c == '{')
                {
                    // The weight starts at 100 so an object without a weight key still gets the
                    // writer's default; a name left out stays null.
                    var pk = new SavedPick { weight = 100 };
                    reader.Expect('{');
                    while (true)
                    {
                        reader.SkipWs();
                        if (reader.TryConsume('}')) break;
                        string key = reader.ReadString();
                        reader.SkipWs();
                        reader.Expect(':');
                        reader.SkipWs();
                        if (key == "name") pk.name = reader.ReadString();
                        else if (key == "weight") pk.weight = reader.ReadInt();
                        else reader.SkipValue();
                        reader.SkipWs();
                        reader.TryConsume(',');
                    }
                    list.Add(pk);
                }
                else
                {
                    reader.SkipValue();
                }
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        /// <summary>
        /// Every element must be a string; a number or object makes ReadString throw
        /// FormatException.
        /// </summary>
        private static List<string> ReadStringList(Reader reader)
        {
            var list = new List<string>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                list.Add(reader.ReadString());
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        private static List<SavedFixed> ReadFixedList(Reader reader)
        {
            var list = new List<SavedFixed>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                // Each spawner object fills a fresh SavedFixed, and keys that are absent keep that
                // type's defaults.
                var f = new SavedFixed();
                reader.Expect('{');
                while (true)
                {
                    reader.SkipWs();
                    if (reader.TryConsume('}')) break;
                    string key = reader.ReadString();
                    reader.SkipWs();
                    reader.Expect(':');
                    reader.SkipWs();
                    if (key == "prefab") f.prefab = reader.ReadString();
                    else if (key == "multiplier") f.multiplier = reader.ReadInt();
                    else if (key == "replace") f.replace = reader.ReadString();
                    else if (key == "mix") f.mix = reader.ReadInt();
                    else if (key == "picks") f.picks = ReadPickList(reader);
                    else reader.SkipValue();
                    reader.SkipWs();
                    reader.TryConsume(',');
                }
                list.Add(f);
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        private static List<SavedPool> ReadPoolList(Reader reader)
        {
            var list = new List<SavedPool>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                list.Add(ReadPool(reader));
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        private static SavedPool ReadPool(Reader reader)
        {
            // weights and removed start empty so a pool object without those keys still has
            // non-null lists.
            var pool = new SavedPool { weights = new List<SavedWeight>(), removed = new List<int>() };
            reader.Expect('{');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume('}')) break;
                string key = reader.ReadString();
                reader.SkipWs();
                reader.Expect(':');
                reader.SkipWs();
                // A repeated key overwrites the earlier value, so the last occurrence wins.
                switch (key)
                {
                    case "pool": pool.pool = reader.ReadString(); break;
                    case "weights": pool.weights = ReadWeightList(reader); break;
                    case "removed": pool.removed = ReadIntList(reader); break;
                    case "multiplier": pool.multiplier = reader.ReadInt(); break;
                    case "spawnChance": pool.spawnChance = reader.ReadInt(); break;
                    case "copyRoll": pool.copyRoll = reader.ReadInt(); break;
                    case "copyChance": pool.copyChance = reader.ReadInt(); break;
                    case "eachCopy": pool.eachCopy = reader.ReadInt(); break;
                    default: reader.SkipValue(); break;
                }
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return pool;
        }

        private static List<SavedWeight> ReadWeightList(Reader reader)
        {
            var list = new List<SavedWeight>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                // A missing id or weight leaves SavedWeight's default in place; the entry is still
                // added.
                var w = new SavedWeight();
                reader.Expect('{');
                while (true)
                {
                    reader.SkipWs();
                    if (reader.TryConsume('}')) break;
                    string key = reader.ReadString();
                    reader.SkipWs();
                    reader.Expect(':');
                    reader.SkipWs();
                    if (key == "id") w.id = reader.ReadInt();
                    else if (key == "weight") w.weight = reader.ReadInt();
                    else reader.SkipValue();
                    reader.SkipWs();
                    reader.TryConsume(',');
                }
                list.Add(w);
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        /// <summary>
        /// Every element must be an integer; anything else makes ReadInt throw FormatException.
        /// </summary>
        private static List<int> ReadIntList(Reader reader)
        {
            var list = new List<int>();
            reader.Expect('[');
            while (true)
            {
                reader.SkipWs();
                if (reader.TryConsume(']')) break;
                list.Add(reader.ReadInt());
                reader.SkipWs();
                reader.TryConsume(',');
            }
            return list;
        }

        /// <summary>
        /// Null is written as "". Quote and backslash get a preceding backslash, and newline,
        /// return and tab become \n, \r and \t, which ReadString reverses. For example, a"b is
        /// written as "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            if (value == null) value = string.Empty;
            var sb = new StringBuilder(value.Length + 8);
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Holds the text and a forward-only index. Expect, ReadString, ReadInt and SkipValue skip
        /// whitespace first; TryConsume and PeekChar do not, so callers run SkipWs before those
        /// two.
        /// </summary>
        private sealed class Reader
        {
            private readonly string _s;
            private int _i;

            public Reader(string json)
            {
                // Null input is treated as empty, so the first Expect throws FormatException
                // rather than NullReferenceException.
                _s = json ?? string.Empty;
            }

            public void SkipWs()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
            }

            public void Expect(char c)
            {
                SkipWs();
                // The message includes the index where the expected character was missing, which
                // helps locate a bad spot in a preset file.
                if (_i >= _s.Length || _s[_i] != c)
                    throw new FormatException("Expected '" + c + "' at " + _i);
                _i++;
            }

            public char PeekChar()
            {
                return _i < _s.Length ? _s[_i] : '\0';
            }

            /// <summary>
            /// Advances only on a match and never throws, which lets callers use it for optional
            /// commas and closing brackets.
            /// </summary>
            public bool TryConsume(char c)
            {
                if (_i < _s.Length && _s[_i] == c) { _i++; return true; }
                return false;
            }

            public string ReadString()
            {
                SkipWs();
                Expect('"');
                var sb = new StringBuilder();
                while (_i < _s.Length)
                {
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    // An escaped n, r or t becomes a control character; any other escaped
                    // character is appended as is, so \" yields " and \\ yields \. A backslash
                    // that is the last character ends the loop and throws.
                    if (c == '\\' && _i < _s.Length)
                    {
                        char n = _s[_i++];
                        if (n == 'n') sb.Append('\n');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 't') sb.Append('\t');
                        else sb.Append(n);
                        continue;
                    }
                    sb.Append(c);
                }
                // Reaching the end of input without a closing quote is an error, not a truncated
                // string.
                throw new FormatException("Unterminated string.");
            }

            /// <summary>
            /// Reads an optional sign followed by digits and leaves the cursor on the next
            /// character. For example, "-12," gives -12 with the cursor on ','.
            /// </summary>
            public int ReadInt()
            {
                SkipWs();
                int start = _i;
                if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+')) _i++;
                while (_i < _s.Length && char.IsDigit(_s[_i])) _i++;
                // A lone sign such as "-" passes this check, but int.Parse then throws
                // FormatException. Digits beyond int range throw OverflowException.
                if (start == _i) throw new FormatException("Expected number at " + _i);
                return int.Parse(_s.Substring(start, _i - start), CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Consumes one value of any shape, recursing into nested objects and arrays, so
            /// unknown keys can be ignored. At end of input it throws, so a loop that skips values
            /// in a truncated file always ends.
            /// </summary>
            public void SkipValue()
            {
                SkipWs();
                if (_i >= _s.Length) throw new FormatException("Unexpected end of input at " + _i);
                char c = _s[_i];
                if (c == '"') { ReadString(); return; }
                if (c == '{') { _i++; while (true) { SkipWs(); if (TryConsume('}')) break; ReadString(); SkipWs(); Expect(':'); SkipValue(); SkipWs(); TryConsume(','); } return; }
                if (c == '[') { _i++; while (true) { SkipWs(); if (TryConsume(']')) break; SkipValue(); SkipWs(); TryConsume(','); } return; }
                // The literals must match exactly. Any other text, such as "tru", falls through to
                // ReadInt, which throws.
                if (Match("true") || Match("false") || Match("null")) return;
                ReadInt();
            }

            private bool Match(string token)
            {
                // Advances past the token only when all of its characters match, so a failed match
                // leaves the cursor unchanged.
                if (_i + token.Length > _s.Length) return false;
                for (int i = 0; i < token.Length; i++)
                {
                    if (_s[_i + i] != token[i]) return false;
                }
                _i += token.Length;
                return true;
            }
        }
    }
}
