/*
 * Scans the script files under an Envir directory for the variable names and numbered flags,
 * buttons, timers, icons and item sections they use, and shows which ones are used and which are
 * not. BuildVariableQuery lays out the tab and wires its events. ScanVariableUsage resolves the
 * Envir folder through EnvirDirectory, walks it, and feeds each line to VariablesOnLine, which
 * carries a per-file dialogue flag from line to line. The result maps each key to its hits, sorted
 * by file and line. ShowVariableLists fills the found and missing lists from the scan in
 * _variableScan, and ShowVariableHits passes the chosen key's hits to the virtual occurrence list
 * through _visibleVariableHits. Keys share one format: QueryNumberKey builds it and VariableType
 * reads the type back out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds a ten-row vertical layout: directory label and row, start/cancel buttons, type
        /// filter, status, the missing/found list pair, the occurrence header, occurrence list,
        /// preview box and a closing note.
        /// </summary>
        private void BuildVariableQuery(TabPage page)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, Padding = new Padding(5) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows 0 to 4 get fixed heights. The list pair and the occurrence list then share the
            // leftover height 40:60, with fixed rows for the header, preview and note in between.
            foreach (var height in new[] { 22, 28, 30, 28, 42 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            page.Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "版本目录（仅扫描 Envir）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var directoryRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            directoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            directoryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
            _variableDirectory = new TextBox { Dock = DockStyle.Fill, AccessibleName = "版本目录", ReadOnly = true };
            // The box is read-only, so its text changes only from code. Any change drops the
            // current results, because hits and relative paths belong to the old directory.
            _variableDirectory.TextChanged += delegate { ResetVariableQuery("目录已更改，请开始查询。"); };
            _variableDirectory.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter starts a query only while the start button is enabled, so it cannot start
                // a second scan while one is running.
                if (e.KeyCode == Keys.Enter && _variableStart.Enabled)
                {
                    // Marks the Enter key as handled so the read-only text box does not process it
                    // further.
                    e.SuppressKeyPress = true;
                    StartVariableQuery();
                }
            };
            var directoryVersion = new Button { Text = "换版本", Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 1) };
            directoryVersion.Click += delegate { ShowVersionSelection(); };
            directoryRow.Controls.Add(_variableDirectory, 0, 0);
            directoryRow.Controls.Add(directoryVersion, 1, 0);
            layout.Controls.Add(directoryRow, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            _variableStart = new Button { Text = "开始查询", AutoSize = true, Margin = new Padding(0, 2, 3, 2) };
            _variableCancel = new Button { Text = "取消", Width = 52, Enabled = false, Margin = new Padding(0, 2, 0, 2) };
            _variableStart.Click += delegate { StartVariableQuery(); };
            // Cancel goes through the same reset as a directory change: it stops the job, clears
            // the scan and re-enables the start button.
            _variableCancel.Click += delegate { ResetVariableQuery("查询已取消。"); };
            actions.Controls.AddRange(new Control[] { _variableStart, _variableCancel });
            layout.Controls.Add(actions, 0, 2);

            _variableType = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "变量类型" };
            // Item 0 means all types, and item i+1 is QueryTypes[i]. ShowVariableLists reads index
            // 0 as no filter and any other item as a type name.
            _variableType.Items.Add("全部类型");
            _variableType.Items.AddRange(QueryTypes);
            _variableType.SelectedIndex = 0;
            _variableType.SelectedIndexChanged += delegate { ShowVariableLists(); };
            layout.Controls.Add(_variableType, 0, 3);
            _variableStatus = new Label { Text = "请选择版本目录。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(_variableStatus, 0, 4);

            var splitter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            splitter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            splitter.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _variableMissing = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "扫描未发现" };
            _variableFound = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "已使用" };
            var missingBox = new GroupBox { Text = "扫描未发现", Dock = DockStyle.Fill };
            var foundBox = new GroupBox { Text = "已使用", Dock = DockStyle.Fill };
            missingBox.Controls.Add(_variableMissing);
            foundBox.Controls.Add(_variableFound);
            splitter.Controls.Add(missingBox, 0, 0);
            splitter.Controls.Add(foundBox, 1, 0);
            layout.Controls.Add(splitter, 0, 5);

            layout.Controls.Add(new Label { Text = "出处（双击跳转）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 6);
            // Virtual mode means the list holds no items of its own. Rows are built on demand from
            // _visibleVariableHits, and VirtualListSize must be kept in step with that list.
            _variableOccurrences = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, VirtualMode = true };
            _variableOccurrences.Columns.Add("文件", 130);
            _variableOccurrences.Columns.Add("行", 45);
            _variableOccurrences.Columns.Add("原文", 220);
            _variableOccurrences.RetrieveVirtualItem += delegate(object s, RetrieveVirtualItemEventArgs e)
            {
                // Copies the field to a local so the null and bounds checks and the indexing below
                // all use the same list.
                var hits = _visibleVariableHits;
                if (hits == null || e.ItemIndex < 0 || e.ItemIndex >= hits.Count)
                {
                    // Virtual mode needs e.Item set even for an index that is out of range, so a
                    // blank item is returned.
                    e.Item = new ListViewItem();
                    return;
                }
                var hit = hits[e.ItemIndex];
                e.Item = new ListViewItem(new[] { hit.RelativePath, hit.Line.ToString(), hit.Text });
            };
            _variableOccurrences.SelectedIndexChanged += delegate
            {
                var hit = SelectedVariableHit();
                _variablePreview.Text = hit == null ? "" : hit.RelativePath + "（第 " + hit.Line + " 行）\r\n" + hit.Text;
            };
            // ItemActivate fires on double-click or Enter and jumps to the selected hit, if there
            // is one.
            _variableOccurrences.ItemActivate += delegate { JumpToVariableHit(SelectedVariableHit()); };
            // Picking another key in the found list rebuilds the occurrence list for that key.
            _variableFound.SelectedIndexChanged += delegate { ShowVariableHits(); };
            layout.Controls.Add(_variableOccurrences, 0, 7);
            _variablePreview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "出处路径和原文" };
            layout.Controls.Add(_variablePreview, 0, 8);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "未发现不等于可用；物品触发仅查脚本段，不查数据库。" }, 0, 9);
        }
        /// <summary>
        /// Returns the tab to its idle state: any running job is cancelled, the scan is dropped and
        /// the lists are emptied. The message is shown after the lists are rebuilt.
        /// </summary>
        private void ResetVariableQuery(string message)
        {
            CancelVariableQuery();
            _variableScan = null;
            ShowVariableLists();
            _variableStatus.Text = message;
            _variableStart.Enabled = true;
            _variableCancel.Enabled = false;
        }
        private void CancelVariableQuery()
        {
            // Takes the job out of the field before calling Cancel, so a later call finds null and
            // does not cancel it again.
            var job = _variableJob;
            _variableJob = null;
            if (job != null) job.Cancel();
        }
        private static bool IsReparsePoint(FileAttributes attrs)
        {
            return (attrs & FileAttributes.ReparsePoint) != 0;
        }
        /// <summary>
        /// Returns false if the path or any of its ancestors is a reparse point (a link or
        /// junction). A path that does not exist makes File.GetAttributes throw, and the caller
        /// handles that.
        /// </summary>
        private static bool IsPathUnlinked(string path)
        {
            var pending = new Stack<string>();
            // Pushes the path, then each parent up to the root. Enumerating the stack then visits
            // the root first and the full path last.
            for (var current = path; current != null; current = Path.GetDirectoryName(current)) pending.Push(current);
            foreach (var item in pending)
                if (IsReparsePoint(File.GetAttributes(item))) return false;
            return true;
        }
        /// <summary>
        /// Finds the Envir folder from a chosen version folder, a Mir200 folder or an Envir folder.
        /// It returns the first candidate that is an existing directory reached through no links,
        /// and throws if there is none.
        /// </summary>
        private static string EnvirDirectory(string path)
        {
            path = Path.GetFullPath(path);
            // Drops trailing separators, except on a bare root, so DirectoryInfo.Name gives the
            // last folder name. For example, D:\Srv\ becomes D:\Srv, with candidates
            // D:\Srv\Mir200\Envir and then D:\Srv\Envir.
            if (path.Length > Path.GetPathRoot(path).Length) path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var directory = new DirectoryInfo(path);
            var candidates = new List<string>();
            if (directory.Name.Equals("Envir", StringComparison.OrdinalIgnoreCase))
                candidates.Add(directory.FullName);
            else
            {
                // For a folder named Mir200 only its own Envir is tried. For any other folder,
                // Mir200\Envir is tried before Envir.
                if (!directory.Name.Equals("Mir200", StringComparison.OrdinalIgnoreCase))
                    candidates.Add(Path.Combine(directory.FullName, "Mir200", "Envir"));
                candidates.Add(Path.Combine(directory.FullName, "Envir"));
            }
            foreach (var candidate in candidates)
            {
                try
                {
                    // This IOException is not caught by the handlers below, so a link anywhere on
                    // a candidate's path ends the search at once instead of falling through to the
                    // next candidate.
                    if (!IsPathUnlinked(candidate)) throw new IOException("不扫描目录链接，请选择实际版本目录。");
                    // A candidate that exists but is a file is passed over.
                    if ((File.GetAttributes(candidate) & FileAttributes.Directory) != 0) return candidate;
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
            }
            throw new DirectoryNotFoundException("找不到 Envir，请选择版本目录、Mir200 或 Envir。");
        }
        /// <summary>
        /// Walks the Envir tree depth-first with an explicit stack and records, for each key, every
        /// script line that uses it. Unreadable, linked or binary entries are counted in Skipped
        /// instead of failing the scan. Cancellation exceptions are not caught, so they propagate
        /// out of the method.
        /// </summary>
        private VariableScan ScanVariableUsage(string path, string engine, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var envir = EnvirDirectory(path);
            var result = new VariableScan { Engine = engine };
            var pending = new Stack<string>();
            pending.Push(envir);
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var directory = pending.Pop();
                    // Checks the popped directory itself again, because the root comes straight
                    // from EnvirDirectory and is never filtered by the child check below.
                    if (IsReparsePoint(File.GetAttributes(directory)))
                    {
                        result.Skipped++;
                        continue;
                    }
                    foreach (var child in Directory.EnumerateFileSystemEntries(directory))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            var childAttributes = File.GetAttributes(child);
                            var childIsDirectory = (childAttributes & FileAttributes.Directory) != 0;
                            // Non-script files are passed over before the link check, so they
                            // never add to Skipped. Only directories and script files can be
                            // counted as skipped.
                            if (!childIsDirectory && !IsScriptFile(child)) continue;
                            // Linked children are counted but not followed, so the walk cannot
                            // leave the Envir tree or loop through a junction.
                            if (IsReparsePoint(childAttributes))
                            {
                                result.Skipped++;
                                continue;
                            }
                            if (childIsDirectory)
                            {
                                pending.Push(child);
                                continue;
                            }
                            Encoding encoding;
                            var text = ReadTextFile(child, out encoding);
                            // A NUL character marks the file as binary. It is skipped and not
                            // counted in Files.
                            if (text.IndexOf('\0') >= 0)
                            {
                                result.Skipped++;
                                continue;
                            }
                            result.Files++;
                            using (var reader = new StringReader(text))
                            {
                                // The dialogue state starts fresh for each file and is threaded
                                // through VariablesOnLine from line to line, so a #SAY section
                                // keeps its state across the lines that follow it.
                                var dialogue = false;
                                var lineNumber = 0;
                                string rawLine;
                                while ((rawLine = reader.ReadLine()) != null)
                                {
                                    token.ThrowIfCancellationRequested();
                                    lineNumber++;
                                    var keys = VariablesOnLine(rawLine, engine, ref dialogue);
                                    if (keys == null) continue;
                                    // One hit object per line is shared by every key found on that
                                    // line. RelativePath drops the Envir prefix and its separator,
                                    // so D:\Srv\Envir\Market\a.txt becomes Market\a.txt.
                                    var hit = new VariableHit
                                    {
                                        Path = child,
                                        RelativePath = child.Substring(envir.Length + 1),
                                        Line = lineNumber,
                                        Text = rawLine
                                    };
                                    // Keys come from a case-insensitive set, so a key used twice
                                    // on one line still adds only one hit for that line.
                                    foreach (var key in keys)
                                    {
                                        List<VariableHit> hits;
                                        if (!result.Hits.TryGetValue(key, out hits))
                                            result.Hits.Add(key, hits = new List<VariableHit>());
                                        hits.Add(hit);
                                    }
                                }
                            }
                        }
                        catch (IOException)
                        {
                            // A failure on one entry skips only that entry. The walk goes on with
                            // the rest of the directory.
                            result.Skipped++;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            result.Skipped++;
                        }
                        catch (System.Security.SecurityException)
                        {
                            result.Skipped++;
                        }
                    }
                }
                catch (IOException)
                {
                    // A failure on the directory itself, including one thrown while it is being
                    // enumerated, counts one skip. Any entries of that directory not yet reached
                    // are lost.
                    result.Skipped++;
                }
                catch (UnauthorizedAccessException)
                {
                    result.Skipped++;
                }
                catch (System.Security.SecurityException)
                {
                    result.Skipped++;
                }
            }
            foreach (var hits in result.Hits.Values)
            {
                token.ThrowIfCancellationRequested();
                // The stack walk visits folders in no fixed order, so each key's hits are sorted
                // case-insensitively by relative path and then by line number.
                hits.Sort(delegate(VariableHit a, VariableHit b)
                {
                    var c = StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath);
                    return c != 0 ? c : a.Line.CompareTo(b.Line);
                });
            }
            return result;
        }
        /// <summary>
        /// Cuts a line at its comment. A ';' outside quotes always ends the code, while '//' ends
        /// it only at the start of the line or after whitespace. For example, MOV S1 "a;b" ;note
        /// becomes MOV S1 "a;b".
        /// </summary>
        private static string VariableCode(string line)
        {
            var quote = '\0';
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    continue;
                }
                // Quotes and '//' count only at a token start, so an apostrophe inside a word, as
                // in x's, does not open a quote.
                var commentStart = i == 0 || char.IsWhiteSpace(line[i - 1]);
                if (c == ';' || (commentStart && c == '/' && i + 1 < line.Length && line[i + 1] == '/'))
                    return line.Substring(0, i);
                if (commentStart && (c == '"' || c == '\'')) quote = c;
            }
            return line;
        }
        /// <summary>
        /// Returns the case-insensitive set of keys used on one raw line, or null if there are
        /// none. The dialogue flag is read and updated here, so lines must be passed in file order,
        /// one file at a time.
        /// </summary>
        private static HashSet<string> VariablesOnLine(string raw, string engine, ref bool dialogue)
        {
            var line = VariableCode(raw).Trim();
            // A blank line or a comment-only line leaves the dialogue flag as it was.
            if (line.Length == 0) return null;
            var lf = engine == "翎风";
            var gom = engine == "新GOM";
            HashSet<string> keys = null;
            // A section header always ends dialogue text. A numbered header records a button,
            // timer or timer-ex number by name, or an item number for any other name.
            if (line.StartsWith("["))
            {
                dialogue = false;
                var header = QueryNumberedHeader.Match(line);
                if (!header.Success) return null;
                string type;
                switch (header.Groups[1].Value.ToUpperInvariant())
                {
                    case "BUTTONCLICK": type = ButtonType; break;
                    case "ONTIMER": type = TimerType; break;
                    // Timer-ex headers are recognised only for the lf engine. For other engines
                    // the line yields nothing.
                    case "ONTIMEREX": if (!lf) return null; type = TimerExType; break;
                    default: type = ItemType; break;
                }
                AddQueryNumber(ref keys, engine, type, header.Groups[2].Value);
                return keys;
            }
            // #SAY and #ELSESAY start dialogue text, the condition and action markers end it, and
            // any other # line leaves the flag unchanged.
            if (line[0] == '#')
            {
                var cmd = line.Split(new[] { ' ', '\t' }, 2)[0].ToUpperInvariant();
                if (cmd == "#SAY" || cmd == "#ELSESAY") dialogue = true;
                else if (cmd == "#IF" || cmd == "#ACT" || cmd == "#ELSEACT" || cmd == "#OR" || cmd == "#AND") dialogue = false;
            }
            // <$…> expansions are collected on every line, including dialogue text and # lines.
            // The gom and lf engines add their own extra patterns.
            if (line.IndexOf("<$", StringComparison.Ordinal) >= 0)
            {
                foreach (Match match in QueryExpansion.Matches(line)) AddVariableKey(ref keys, match.Groups["key"].Value);
                if (gom)
                    foreach (Match match in QueryNewGlobal.Matches(line)) AddVariableKey(ref keys, match.Groups["key"].Value);
                if (lf)
                    foreach (Match match in QueryFlagValue.Matches(line)) AddQueryNumber(ref keys, engine, FlagType, match.Groups[1].Value);
            }
            // Dialogue text and # lines carry no commands, so only the expansions above count for
            // them.
            if (dialogue || line[0] == '#') return keys;
            var argument = QueryArgument.Match(line);
            if (!argument.Success) return keys;
            var command = argument.Value.ToUpperInvariant();
            // A leading NOT is passed over, so NOT CHECK [5] 1 is read as CHECK.
            if (command == "NOT")
            {
                argument = argument.NextMatch();
                command = argument.Value.ToUpperInvariant();
            }
            // Bit i of bareMask means that argument i after the command is checked as a bare
            // variable. For example, SUM has mask 3 and checks its first two arguments, and
            // FORMULATION has mask 2 and checks only the second.
            int bareMask;
            switch (command)
            {
                case "SET":
                case "CHECK":
                case "RESET":
                    AddQueryFlags(ref keys, line, argument, command == "RESET", lf, engine);
                    return keys;
                case "ADDBUTTON":
                    // ADDBUTTON takes the button number from its second argument. DELBUTTON below
                    // takes it from its first.
                    AddQueryNumber(ref keys, engine, ButtonType, argument.NextMatch().NextMatch().Value);
                    return keys;
                case "DELBUTTON":
                    AddQueryNumber(ref keys, engine, ButtonType, argument.NextMatch().Value);
                    return keys;
                case "ADDBUTTONEX":
                    if (gom)
                    {
                        // For the gom engine, the first argument is split on '|'. The first field
                        // is taken as the button number only when there are at least four fields.
                        var buttonParts = argument.NextMatch().Value.Split('|');
                        if (buttonParts.Length >= 4) AddQueryNumber(ref keys, engine, ButtonType, buttonParts[0]);
                    }
                    return keys;
                case "SETICON":
                case "H.SETICON":
                    // SETICON counts for every engine, and H.SETICON only for the lf engine.
                    if (command == "SETICON" || lf) AddQueryNumber(ref keys, engine, IconType, argument.NextMatch().Value);
                    return keys;
                case "SETONTIMER":
                case "SETOFFTIMER":
                    AddQueryNumber(ref keys, engine, TimerType, argument.NextMatch().Value);
                    return keys;
                case "SETONTIMEREX":
                case "SETOFFTIMEREX":
                    if (lf) AddQueryNumber(ref keys, engine, TimerExType, argument.NextMatch().Value);
                    return keys;
                case "MOV":
                case "INC":
                case "DEC":
                case "EQUAL":
                case "LARGE":
                case "SMALL":
                    bareMask = 1;
                    break;
                case "SUM":
                    bareMask = 3;
                    break;
                case "MOVR":
                    bareMask = 1;
                    break;
                case "DIV":
                case "MUL":
                    bareMask = 7;
                    break;
                case "FORMULATION":
                case "INCFILTLIST":
                case "INCFILELIST":
                    bareMask = 2;
                    break;
                default:
                    return keys;
            }
            // Each pass moves to the next argument and tests the low bit, then shifts it away. The
            // loop stops once no bits are left or the line has no more arguments. For DIV N1 N2 N3
            // (mask 7), all three arguments are checked.
            while (bareMask != 0)
            {
                argument = argument.NextMatch();
                if (!argument.Success) break;
                if ((bareMask & 1) != 0 && QueryBare.IsMatch(argument.Value)) AddVariableKey(ref keys, argument.Value);
                bareMask >>= 1;
            }
            return keys;
        }
        /// <summary>
        /// Accepts plain digits only: no sign, spaces or separators. A value that overflows int
        /// fails. For example, "012" gives 12, while "-1" and " 5" fail.
        /// </summary>
        private static bool TryQueryNumber(string text, out int number)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }
        /// <summary>
        /// Adds a numbered key when the text parses and fits the engine's range for the type. Flags
        /// are not range-checked; only flag 0 is rejected, and only for the lf engine.
        /// </summary>
        private static void AddQueryNumber(ref HashSet<string> keys, string engine, string type, string text)
        {
            int number;
            if (!TryQueryNumber(text, out number)) return;
            int min;
            var max = QueryNumberLimit(engine, type, out min);
            if (type == FlagType)
            {
                if (engine == "翎风" && number == 0) return;
            }
            else if (number < min || number > max)
                return;
            AddQueryKey(ref keys, QueryNumberKey(type, number));
        }
        /// <summary>
        /// Reads the flag argument that follows SET, CHECK or RESET. RESET takes a start number
        /// plus a count. For the lf engine SET and CHECK also accept lists and ranges, while other
        /// engines take a single number.
        /// </summary>
        private static void AddQueryFlags(ref HashSet<string> keys, string code, Match command, bool reset, bool lf, string engine)
        {
            // The search starts right after the command token, so text before the command cannot
            // match as the flag argument.
            var argument = QueryFlagArgument.Match(code, command.Index + command.Length);
            if (!argument.Success) return;
            var type = argument.Groups[1].Value;
            int first;
            if (reset)
            {
                // RESET 10 5 records flags 10 through 14. The sum is done in long so that a start
                // near int.MaxValue cannot overflow.
                if (!TryQueryNumber(type, out first)) return;
                // If the count is a <$…> expression, the span is unknown, so only the start flag
                // is recorded. A count that is missing, not numeric or zero records nothing.
                var count = QueryArgument.Match(code, argument.Index + argument.Length);
                int range;
                if (count.Success && TryQueryNumber(count.Value, out range) && range > 0)
                    AddQueryFlagRange(ref keys, lf, first, (long)first + range - 1);
                else if (count.Success && count.Value.StartsWith("<$", StringComparison.Ordinal))
                    AddQueryNumber(ref keys, engine, FlagType, type);
                return;
            }
            // For engines other than lf, the whole argument must be one number, so text such as
            // 1-5 records nothing.
            if (!lf)
            {
                AddQueryNumber(ref keys, engine, FlagType, type);
                return;
            }
            // Splits the lf list on ',' and each item on '-'. For example, "1,3-5" gives flags 1,
            // 3, 4 and 5. Items whose start is not a number are passed over.
            foreach (var item in type.Split(','))
            {
                var range = item.Split('-');
                int last;
                if (!TryQueryNumber(range[0].Trim(), out first)) continue;
                if (range.Length == 1)
                    AddQueryNumber(ref keys, engine, FlagType, range[0].Trim());
                else if (TryQueryNumber(range[1].Trim(), out last))
                    AddQueryFlagRange(ref keys, true, first, last);
            }
        }
        /// <summary>
        /// Adds one flag key per number in first..last. Reversed spans, spans of more than 65536
        /// numbers and ends past int.MaxValue are dropped whole, as is a span starting at 0 for the
        /// lf engine.
        /// </summary>
        private static void AddQueryFlagRange(ref HashSet<string> keys, bool lf, int first, long last)
        {
            if (last < first || last - first >= 65536 || last > int.MaxValue || (lf && first == 0)) return;
            for (long item = first; item <= last; item++)
                AddQueryKey(ref keys, QueryNumberKey(FlagType, (int)item));
        }
        private static void AddQueryKey(ref HashSet<string> keys, string key)
        {
            // The set is created only on the first key, which is why callers get null back when a
            // line uses nothing.
            if (keys == null) keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keys.Add(key);
        }
        /// <summary>
        /// Normalises a variable token. Its first letter is upper-cased, named forms keep the rest
        /// as written, and numbered forms lose leading zeros. For example, s$Name gives S$Name,
        /// n007 gives N7 and N000 gives N0.
        /// </summary>
        private static void AddVariableKey(ref HashSet<string> keys, string value)
        {
            var type = value.Substring(0, 1).ToUpperInvariant();
            if (value[1] == '$')
            {
                AddQueryKey(ref keys, type + value.Substring(1));
                return;
            }
            var number = value.Substring(1).TrimStart('0');
            AddQueryKey(ref keys, type + (number.Length == 0 ? "0" : number));
        }
        /// <summary>
        /// Recovers a key's type. Spaced keys give the text before the space, named keys give two
        /// characters such as S$, and other keys give one character, so N7 gives N.
        /// </summary>
        private static string VariableType(string value)
        {
            var space = value.IndexOf(' ');
            if (space >= 0) return value.Substring(0, space);
            return value.Substring(0, value[1] == '$' ? 2 : 1);
        }
        /// <summary>
        /// One-letter types are joined directly to the number, as in N + 7 = N7. Longer types get a
        /// space, which is what lets VariableType split them back apart.
        /// </summary>
        private static string QueryNumberKey(string type, int number)
        {
            return type + (type.Length == 1 ? "" : " ") + number.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Rebuilds the found and missing lists from the current scan and type filter. Updates are
        /// suspended so the lists redraw once, and the finally block resumes them even on the early
        /// returns.
        /// </summary>
        private void ShowVariableLists()
        {
            var scan = _variableScan;
            _variableFound.BeginUpdate();
            _variableMissing.BeginUpdate();
            try
            {
                _variableFound.Items.Clear();
                _variableMissing.Items.Clear();
                ShowVariableHits();
                if (scan == null) return;
                // Index 0 is the all-types entry. Any other entry is a QueryTypes name and is
                // compared with VariableType(key).
                var type = _variableType.SelectedIndex <= 0 ? null : (string)_variableType.SelectedItem;
                // Sorts by the type's position in QueryTypes, then puts named ($) keys before
                // numbered ones, then orders by length so that N9 comes before N10, then by text.
                var found = scan.Hits.Keys.Where(delegate(string key) { return type == null || VariableType(key) == type; })
                    .OrderBy(key => Array.IndexOf(QueryTypes, VariableType(key)))
                    .ThenBy(key => key[1] == '$' ? 0 : key.Length)
                    .ThenBy(key => key, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                _variableFound.Items.AddRange(found);
                // Selecting the first key raises SelectedIndexChanged, which fills the occurrence
                // list for it.
                if (_variableFound.Items.Count > 0) _variableFound.SelectedIndex = 0;
                // The unused list is built only when at least one file was read and nothing was
                // skipped, since a skipped file could hold the only use of a number.
                if (scan.Files == 0 || scan.Skipped != 0) return;
                var missing = new List<string>();
                foreach (var missingType in QueryTypes)
                {
                    if (type != null && type != missingType) continue;
                    int min;
                    var max = QueryNumberLimit(scan.Engine, missingType, out min);
                    for (var number = min; number <= max; number++)
                    {
                        var key = QueryNumberKey(missingType, number);
                        // Lists every number in the engine's range for each type that has no hit,
                        // apart from N998, N999 and S999, which never appear here.
                        if (key != "N998" && key != "N999" && key != "S999" && !scan.Hits.ContainsKey(key)) missing.Add(key);
                    }
                }
                _variableMissing.Items.AddRange(missing.ToArray());
            }
            finally
            {
                _variableMissing.EndUpdate();
                _variableFound.EndUpdate();
            }
        }
        /// <summary>
        /// Points the virtual occurrence list at the selected key's hits, or at nothing when no key
        /// or scan is present. The preview is cleared because no occurrence is selected any more.
        /// </summary>
        private void ShowVariableHits()
        {
            var key = _variableFound.SelectedItem as string;
            // Clears the selection before changing VirtualListSize so indices from the previous
            // key's list do not carry over to the new one.
            _variableOccurrences.SelectedIndices.Clear();
            _visibleVariableHits = key == null || _variableScan == null ? null : _variableScan.Hits[key];
            _variableOccurrences.VirtualListSize = _visibleVariableHits == null ? 0 : _visibleVariableHits.Count;
            _variableOccurrences.Invalidate();
            _variablePreview.Clear();
        }
        private VariableHit SelectedVariableHit()
        {
            if (_visibleVariableHits == null || _variableOccurrences.SelectedIndices.Count == 0) return null;
            var index = _variableOccurrences.SelectedIndices[0];
            // Bounds-checks the index against the list in use, returning null rather than reading
            // past its end.
            return index < _visibleVariableHits.Count ? _visibleVariableHits[index] : null;
        }
        private static bool VariableHitLineMatches(string text, VariableHit hit)
        {
            using (var reader = new StringReader(text))
            {
                // If the text ends before the hit's line, the result is false and the comparison
                // is never made.
                for (var line = 1; line < hit.Line; line++)
                    if (reader.ReadLine() == null) return false;
                return string.Equals(reader.ReadLine(), hit.Text, StringComparison.Ordinal);
            }
        }
    }
}
