/*
 * Reads a whitespace-separated spawn list of map, x, y, name, range, count and time tokens, plus
 * bracketed map headers from a second text, and reads a binary map file into a blocked-tile grid.
 * Parse walks the spawn text line by line and tracks each line's absolute offset. Beside each
 * public Row it keeps a snapshot of the token matches and parsed numbers. Callers edit Row fields,
 * and Render copies the original text, splicing in only tokens whose value changed. Map headers
 * are read after the rows so that maps named only by rows still get entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MirScriptEditor
{
    // Parses spawn rows and map headers and lets spawn rows be edited while
    // preserving every untouched byte of the spawn source.
    sealed class MapSpawnData
    {
        /// <summary>
        /// Tokens are runs of non-whitespace; their Index is relative to the line start because the
        /// parsed content always begins at column 0.
        /// </summary>
        static readonly Regex Token = new Regex(@"\S+");
        /// <summary>
        /// For "[A1|B2 North Road]" this gives id A1, base B2 and title "North Road"; ids and bases
        /// cannot hold whitespace, brackets, '|' or ';'.
        /// </summary>
        static readonly Regex MapHeader = new Regex(
            @"^\s*\[\s*(?<id>[^\s\[\]|;]+)(?:\|(?<base>[^\s\[\]|;]+))?(?:\s+(?<title>[^\s\[\]|;][^\[\];]*))?\s*\]");

        // Content ends at the first ';' or '//'.
        static int ContentLength(string line)
        {
            int semi = line.IndexOf(';');
            int slash = line.IndexOf("//", StringComparison.Ordinal);
            // Whichever marker comes first wins, so "x // y ; z" yields 2.
            if (slash >= 0 && (semi < 0 || slash < semi)) semi = slash;
            return semi < 0 ? line.Length : semi;
        }

        /// <summary>
        /// ColorCode stays null when the source row has no ninth token; Line is 1-based.
        /// </summary>
        internal sealed class Row
        {
            internal string Map;
            internal string Name;
            internal int X, Y, Range, Count, Time;
            internal int Line;
            internal string ColorCode;
        }

        /// <summary>
        /// Ids are matched case-insensitively when headers and rows are merged.
        /// </summary>
        internal sealed class MapEntry
        {
            internal string Id;
            internal string Title;
            // Null when the map is only known from a spawn row.
            internal string BaseName;
            // True when a later [id|...] row contradicts the first base binding.
            // Later exact duplicates remain no-ops.
            internal bool Conflict;
        }

        internal sealed class Grid
        {
            /// <summary>
            /// The tile at (x, y) is bit x * Height + y, so with Height 2 the tile (1, 1) is bit 3.
            /// </summary>
            internal readonly int Width, Height;
            readonly BitArray _blocked;

            internal Grid(int width, int height, BitArray blocked)
            {
                Width = width; Height = height; _blocked = blocked;
            }

            internal bool IsBlocked(int x, int y)
            {
                // Coordinates outside the grid count as blocked.
                return x < 0 || y < 0 || x >= Width || y >= Height || _blocked[x * Height + y];
            }
        }

        /// <summary>
        /// Holds the parse-time token matches and numbers so edits can be detected and written back
        /// in place; Offset is the line's start in the source.
        /// </summary>
        sealed class SourceRow
        {
            internal Row Row;
            internal Match[] Fields;
            internal Match ColorField;
            internal bool HasEighthField;
            internal int Offset;
            internal int X, Y, Range, Count, Time;

            /// <summary>
            /// Numbers are compared by value, so a "007" token set back to 7 counts as unchanged
            /// and keeps its spelling.
            /// </summary>
            internal bool Changed =>
                Row.Map != Fields[0].Value ||
                Row.Name != Fields[3].Value ||
                Row.X != X || Row.Y != Y || Row.Range != Range ||
                Row.Count != Count || Row.Time != Time ||
                Row.ColorCode != (ColorField == null ? null : ColorField.Value);
        }

        internal readonly List<Row> Rows = new List<Row>();
        internal readonly List<MapEntry> Maps = new List<MapEntry>();
        /// <summary>
        /// Counts content lines with fewer than seven tokens or a non-digit number field; such
        /// lines are left out of Rows but survive Render untouched.
        /// </summary>
        internal int Unrecognized;

        readonly string _source;
        readonly List<SourceRow> _sourceRows = new List<SourceRow>();

        MapSpawnData(string source)
        {
            _source = source;
        }

        internal static MapSpawnData Parse(string monGen, string mapInfo)
        {
            // A null spawn text is treated as empty.
            MapSpawnData data = new MapSpawnData(monGen ?? string.Empty);
            using (StringReader lines = new StringReader(data._source))
            {
                int offset = 0, number = 0;
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    data.ParseRow(line, offset, ++number);
                    // ReadLine drops "\r\n", "\r" or "\n", so the offset skips them by hand; for
                    // "ab\r\ncd" the second line starts at 4.
                    offset += line.Length;
                    if (offset < data._source.Length && data._source[offset] == '\r') offset++;
                    if (offset < data._source.Length && data._source[offset] == '\n') offset++;
                }
            }
            data.ParseMaps(mapInfo ?? string.Empty);
            return data;
        }

        static bool ReadNumber(Match token, out int value)
        {
            string text = token.Value;
            value = 0;
            // Only ASCII digits pass, which rejects signs and other digit forms; values above
            // int.MaxValue fail in TryParse.
            for (int i = 0; i < text.Length; i++)
                if (text[i] < '0' || text[i] > '9') return false;
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        void ParseRow(string line, int offset, int number)
        {
            string code = line.Substring(0, ContentLength(line));
            // Blank lines and lines starting with '#' are skipped without counting as
            // unrecognized.
            if (string.IsNullOrWhiteSpace(code) || code.TrimStart().StartsWith("#", StringComparison.Ordinal)) return;

            Match[] fields = new Match[7];
            Match next = Token.Match(code);
            for (int i = 0; i < fields.Length; i++)
            {
                // A line with fewer than seven tokens is counted and dropped.
                if (!next.Success) { Unrecognized++; return; }
                fields[i] = next;
                next = next.NextMatch();
            }
            Row row = new Row { Map = fields[0].Value, Name = fields[3].Value, Line = number };
            if (!ReadNumber(fields[1], out row.X) || !ReadNumber(fields[2], out row.Y) ||
                !ReadNumber(fields[4], out row.Range) || !ReadNumber(fields[5], out row.Count) ||
                !ReadNumber(fields[6], out row.Time)) { Unrecognized++; return; }
            // The eighth token is skipped and the ninth becomes the color, so "M 1 2 N 3 4 5 A B"
            // gives ColorCode "B".
            Match color = next.Success ? next.NextMatch() : Match.Empty;
            if (color.Success) row.ColorCode = color.Value;
            Rows.Add(row);
            _sourceRows.Add(new SourceRow {
                Row = row, Fields = fields, Offset = offset,
                ColorField = color.Success ? color : null,
                HasEighthField = next.Success,
                X = row.X, Y = row.Y, Range = row.Range, Count = row.Count, Time = row.Time
            });
        }

        void ParseMaps(string text)
        {
            // Only the first header for an id creates an entry; later ones can only flag a
            // conflict.
            Dictionary<string, MapEntry> index = new Dictionary<string, MapEntry>(StringComparer.OrdinalIgnoreCase);
            using (StringReader lines = new StringReader(text))
            {
                string line;
                while ((line = lines.ReadLine()) != null)
                {
                    Match header = MapHeader.Match(line);
                    if (!header.Success) continue;
                    string id = header.Groups["id"].Value;
                    string title = header.Groups["title"].Value.Trim();
                    // Without "|base" the id doubles as the base name.
                    string mapBase = header.Groups["base"].Success ? header.Groups["base"].Value : id;
                    MapEntry existing;
                    if (index.TryGetValue(id, out existing))
                    {
                        if (!string.Equals(existing.BaseName, mapBase, StringComparison.OrdinalIgnoreCase))
                        {
                            string canonical = MapFileName(new MapEntry { BaseName = mapBase });
                            // Differing spellings of one file, such as "X" and "x.map", are not a
                            // conflict; a later base with no valid file name always is.
                            if (canonical == null || !string.Equals(MapFileName(existing), canonical, StringComparison.OrdinalIgnoreCase))
                                existing.Conflict = true;
                        }
                        continue;
                    }
                    MapEntry entry = new MapEntry { Id = id, Title = title, BaseName = mapBase };
                    index.Add(id, entry);
                    Maps.Add(entry);
                }
            }
            // Maps seen only in rows get a null base, so MapFileName returns null for them.
            foreach (Row row in Rows)
                if (!index.ContainsKey(row.Map))
                {
                    MapEntry entry = new MapEntry { Id = row.Map, Title = string.Empty, BaseName = null };
                    index.Add(entry.Id, entry);
                    Maps.Add(entry);
                }
        }

        internal bool Dirty
        {
            get
            {
                foreach (SourceRow sourceRow in _sourceRows) if (sourceRow.Changed) return true;
                return false;
            }
        }

        // Replaces changed spans only.
        internal string Render()
        {
            // An unedited source is returned unchanged.
            if (!Dirty) return _source;
            StringBuilder output = new StringBuilder(_source.Length);
            // Marks the first source character not yet copied; rows and fields are visited in
            // source order, so it only moves forward.
            int start = 0;
            foreach (SourceRow sourceRow in _sourceRows)
            {
                if (!sourceRow.Changed) continue;
                Row row = sourceRow.Row;
                // A null entry keeps the original token; the first token may not start with '#',
                // which would turn the line into a comment on the next parse.
                string[] values = new[] {
                    row.Map == sourceRow.Fields[0].Value ? null : RenderToken(row.Map, true),
                    RenderNumber(row.X, sourceRow.X),
                    RenderNumber(row.Y, sourceRow.Y),
                    row.Name == sourceRow.Fields[3].Value ? null : RenderToken(row.Name, false),
                    RenderNumber(row.Range, sourceRow.Range),
                    RenderNumber(row.Count, sourceRow.Count),
                    RenderNumber(row.Time, sourceRow.Time)
                };
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] == null) continue;
                    int fieldStart = sourceRow.Offset + sourceRow.Fields[i].Index;
                    output.Append(_source, start, fieldStart - start);
                    output.Append(values[i]);
                    start = fieldStart + sourceRow.Fields[i].Length;
                }
                // The new color replaces an existing ninth token, or is added after the eighth
                // token, or follows an inserted " 0 " filler when the row has only seven tokens,
                // e.g. "M 1 2 N 3 4 5" becomes "M 1 2 N 3 4 5 0 C". Clearing an existing color
                // throws in RenderToken.
                if (row.ColorCode != (sourceRow.ColorField == null ? null : sourceRow.ColorField.Value))
                {
                    Match slot = sourceRow.ColorField ?? sourceRow.Fields[6];
                    int end = sourceRow.Offset + slot.Index + (sourceRow.ColorField == null ? slot.Length : 0);
                    if (sourceRow.ColorField == null && sourceRow.HasEighthField)
                    {
                        Match eighth = slot.NextMatch();
                        end = sourceRow.Offset + eighth.Index + eighth.Length;
                    }
                    output.Append(_source, start, end - start);
                    if (sourceRow.ColorField == null) output.Append(sourceRow.HasEighthField ? " " : " 0 ");
                    output.Append(RenderToken(row.ColorCode, false));
                    // Skips over the old color token when one was replaced.
                    start = end + (sourceRow.ColorField == null ? 0 : sourceRow.ColorField.Length);
                }
            }
            output.Append(_source, start, _source.Length - start);
            return output.ToString();
        }

        static string RenderToken(string value, bool first)
        {
            // Rejects values that would split into several tokens or be cut off as a comment on
            // the next parse.
            if (string.IsNullOrEmpty(value) || first && value[0] == '#' || ContentLength(value) != value.Length)
                throw new InvalidOperationException("Invalid spawn field.");
            foreach (char ch in value)
                if (char.IsWhiteSpace(ch))
                    throw new InvalidOperationException("Invalid spawn field.");
            return value;
        }

        static string RenderNumber(int value, int original)
        {
            // Negative values would not parse back through ReadNumber; an unchanged value returns
            // null so its original spelling stays.
            if (value < 0) throw new InvalidOperationException("Spawn numbers must be non-negative.");
            return value == original ? null : value.ToString(CultureInfo.InvariantCulture);
        }

        // Tiles follow a 52-byte header; a tile is blocked when the high bit of
        // byte 1, 3 or 5 is set. Only payloads of exactly W*H tiles of 12 or 14
        // bytes are accepted.
        internal static Grid ReadGrid(string path)
        {
            // Returns null for short files, out-of-range sizes, payloads of the wrong length or
            // truncated reads.
            using (var input = File.OpenRead(path))
            using (var reader = new BinaryReader(input))
            {
                if (input.Length < 52) return null;
                // The first two little-endian 16-bit values are width and height.
                int width = reader.ReadUInt16();
                int height = reader.ReadUInt16();
                // The 4096 limit keeps the tile count, and thus the BitArray, at most 16,777,216.
                if (width == 0 || height == 0 || width > 4096 || height > 4096) return null;
                int expected = width * height;
                long payload = input.Length - 52;
                // For 100 by 50 tiles, a 60000-byte payload gives step 12 and 70000 gives 14.
                int step = payload == (long)expected * 12 ? 12 : payload == (long)expected * 14 ? 14 : 0;
                if (step == 0) return null;
                // Skips the rest of the header.
                input.Position = 52;
                BitArray blocked = new BitArray(expected);
                byte[] tile = new byte[step];
                for (int i = 0; i < blocked.Length; i++)
                {
                    int total = 0, read;
                    while (total < tile.Length && (read = input.Read(tile, total, tile.Length - total)) > 0) total += read;
                    if (total != tile.Length) return null;
                    // Tile i in file order becomes bit i, which IsBlocked reads as x = i / Height,
                    // y = i % Height.
                    blocked[i] = ((tile[1] | tile[3] | tile[5]) & 0x80) != 0;
                }
                return new Grid(width, height, blocked);
            }
        }

        /// <summary>
        /// Matches Windows device names, including COM and LPT with superscript digits.
        /// </summary>
        static readonly Regex ReservedFileName = new Regex(
            @"\A(?:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|(?:COM|LPT)[1-9\u00B9\u00B2\u00B3])\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        internal static string MapFileName(MapEntry entry)
        {
            // Conflicted entries and entries without a base have no file name.
            if (entry == null || entry.Conflict || string.IsNullOrEmpty(entry.BaseName)) return null;
            string name = entry.BaseName;
            bool hasExtension = name.EndsWith(".map", StringComparison.OrdinalIgnoreCase);
            string stem = hasExtension ? name.Substring(0, name.Length - 4) : name;
            // NTFS strips a trailing dot or space from every path element.
            if (string.IsNullOrWhiteSpace(stem) || stem[stem.Length - 1] == '.' ||
                stem[stem.Length - 1] == ' ' || stem.Length > 251) return null;
            foreach (char ch in stem)
                if (ch < ' ' || "<>:\"/\\|?*".IndexOf(ch) >= 0) return null;
            int dot = stem.IndexOf('.');
            // The device check uses the part before the first dot with trailing spaces removed, so
            // "NUL .txt" is rejected.
            string device = dot < 0 ? stem : stem.Substring(0, dot).TrimEnd(' ');
            if (ReservedFileName.IsMatch(device)) return null;
            // "abc" becomes "abc.map", while "abc.MAP" is returned as given.
            return hasExtension ? name : name + ".map";
        }
    }
}
