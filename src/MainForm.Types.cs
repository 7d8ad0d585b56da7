/*
 * Turns an AI reply into validated, position-sorted edit lists for each selected document. It also
 * cancels background work when the form closes, and builds in the static constructor the color
 * table and the precompiled regular expressions shared by variable queries, script checks,
 * drop-rate checks and folder sync. The nested types are small holders those features pass between
 * methods. The exception is ScriptBreakCheck, a per-row state machine that is fed by Read and
 * flushed by FinishSection and writes to an issue list owned by its caller. DiskReplaceQuery
 * validates and normalizes its extension list in its constructor, so every built instance has at
 * least one well-formed extension.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Drawing.Text;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;
namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each reply entry must name a key of snapshots and supply string before and after fields.
        /// The entries may hold at most 50 edits and 60000 characters of replacement text in total.
        /// Each before text must occur exactly once in its snapshot, compared ordinally. Valid
        /// entries become (start, length, replacement) edits grouped by target. Any violation
        /// throws InvalidDataException and no partial map is returned.
        /// </summary>
        static Dictionary<string, List<AiScriptEdit>> ParseAiScriptResponse(string content, Dictionary<string, string> snapshots)
        {
            object item = ReadAiJson(content, AiScriptJson());
            object edited = AiJsonField(item, "edits");
            IList list = edited as IList;
            if (list == null || list.Count > 50) throw new InvalidDataException("AI 修改建议格式错误或条目过多。");

            var map = new Dictionary<string, List<AiScriptEdit>>(StringComparer.Ordinal);
            int total = 0;
            foreach (object raw in list)
            {
                string target = AiJsonField(raw, "target") as String;
                string before = AiJsonField(raw, "before") as String;
                string after = AiJsonField(raw, "after") as String;
                string snapshot;
                if (target == null || !snapshots.TryGetValue(target, out snapshot) || before == null || after == null) throw new InvalidDataException("AI 修改建议包含未选中的目标或缺少文本字段。");
                total += after.Length;
                if (total > 60000 || after.IndexOf('\0') >= 0) throw new InvalidDataException("AI 修改内容过长或包含无效字符。");
                // An empty before is accepted only when the snapshot is empty, which gives an
                // insert at 0. For a non-empty snapshot it yields -1, which the next line rejects.
                int index = before.Length == 0 ? (snapshot.Length == 0 ? 0 : -1) : snapshot.IndexOf(before, StringComparison.Ordinal);
                // The second search starts at index + 1, so overlapping repeats also count as
                // duplicates. For snapshot "aaa" and before "aa", matches at 0 and at 1 both
                // exist, so the entry is rejected.
                if (index < 0 || (before.Length != 0 && snapshot.IndexOf(before, index + 1, StringComparison.Ordinal) >= 0)) throw new InvalidDataException("AI 修改的原文未找到或不是唯一位置。");
                // An identical before and after has already passed every check, but it produces no
                // edit, and its target gets no list unless another entry adds one.
                if (before == after) continue;
                List<AiScriptEdit> segments;
                if (!map.TryGetValue(target, out segments)) map.Add(target, segments = new List<AiScriptEdit>());
                segments.Add(new AiScriptEdit(index, before.Length, after));
            }
            foreach (List<AiScriptEdit> segments in map.Values)
            {
                // After sorting, each edit needs comparing only with its predecessor to detect any
                // overlap in the list.
                segments.Sort(delegate(AiScriptEdit a, AiScriptEdit b) { return a.Start.CompareTo(b.Start); });
                for (int i = 1; i < segments.Count; i++)
                {
                    AiScriptEdit previous = segments[i - 1];
                    // The equal-start test catches zero-length edits, which the range test alone
                    // misses. For example, two inserts into an empty snapshot both start at 0 with
                    // length 0. With previous Start 5 and Length 3 (characters 5 to 7), a next
                    // Start of 7 is rejected and 8 is accepted.
                    if (segments[i].Start == previous.Start || segments[i].Start < previous.Start + previous.Length) throw new InvalidDataException("AI 修改建议中的范围重叠。");
                }
            }
            return map;
        }
        /// <summary>
        /// Stops folder watchers and cancels every pending background search or check so none of
        /// them keeps running after the form is gone.
        /// </summary>
        void MainForm_FormClosed(object sender,EventArgs e)
        {
            StopDirectoryWatches();
            CancelVersionDiscovery();
            CancelVersionScriptCheck();
            CancelDropRateCheck();
            CancelVariableQuery();
            CancelGotoSearch();
        }
        static MainForm()
        {
            // Each row holds a group caption, an item caption, a color key name and an optional
            // remark. The last row has a null key and a remark only.
            ColorRows = new string[,]
            {
                { "主界面", "背景", "InterfaceBackColor", null },
                { "主界面", "工具条背景", "ToolBarBackColor", null },
                { "主界面", "状态栏背景", "StatusBarBackColor", null },
                { "左侧栏", "背景", "FuncPanelBackColor", null },
                { "左侧栏", "文字", "FuncPanelForeColor", null },
                { "左侧栏", "选中分页", "FuncPanelSelectedColor", null },
                { "左侧栏", "分隔边框", "FuncPanelBorderColor", null },
                { "大纲", "背景", "OutlineBackColor", null },
                { "大纲", "文字", "OutlineForeColor", null },
                { "大纲", "当前标签背景", "OutlineHotColor", null },
                { "大纲", "重复标签", "OutlineDupColor", null },
                { "文档分页", "页签底色（边缘）", "TabBackColor", null },
                { "文档分页", "选中高亮线", "TabSelectedHighlightColor", null },
                { "文档分页", "普通背景", "TabNormalBackColor", null },
                { "文档分页", "普通文字", "TabNormalForeColor", null },
                { "文档分页", "选中背景", "TabSelectedBackColor", null },
                { "文档分页", "选中文字", "TabSelectedForeColor", null },
                { "编辑区", "默认背景", "EditorBackColor", null },
                { "编辑区", "默认文字", "EditorForeColor", null },
                { "编辑区", "当前行（行号栏）", "CursorLineColor", null },
                { "编辑区", "行号栏背景", "LineNumBackColor", null },
                { "编辑区", "行号文字", "LineNumForeColor", null },
                { "编辑区", "折叠指示线", "LineUnderColor", null },
                { "脚本语法", "注释", "CommentColor", null },
                { "脚本语法", "流程控制", "FlowControlColor", null },
                { "脚本语法", "检查命令", "CheckCmdColor", null },
                { "脚本语法", "执行命令", "ExecCmdColor", null },
                { "编辑区", "光标", "CursorColor", "由系统绘制" },
                { "编辑区", "选择背景", "SelectBackColor", "由系统绘制" },
                { "编辑区", "选择文字", "SelectForeColor", "由系统绘制" },
                { "编辑区", "制表符标记", "TabCharColor", "尚未实现" },
                { "编辑区", "书签", null, "尚未实现" },
            };
            VersionScriptDirectories = new string[] { "Market_Def", "QuestDiary", "MonItems", "MapQuest_Def", "Npc_Def" };

            // Shared by the query and script-command patterns. QueryArgument, QueryFlagArgument,
            // ScriptHeader, ScriptUnclosedHeader, ScriptComment and the drop-entry patterns do not
            // use these options, so they stay case-sensitive.
            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            // Matches a whole variable name: one listed letter followed by digits, such as "P12",
            // or N$ or S$ followed by a name, such as "S$score". Because of IgnoreCase, "p12" also
            // matches.
            QueryBare = new Regex(@"\A(?:[PDMNSUTJZIGA][0-9]+|[NS]\$[\p{L}\p{Nd}_]+)\z", options);
            // Matches a variable reference written either as "<$P12>" or as "<$STR(P12)>". Both
            // forms capture the variable name in the same "key" group.
            QueryExpansion = new Regex(@"<\$(?:STR\(\s*(?<key>(?:[PDMNSUTJZIGA][0-9]+|[NS]\$[\p{L}\p{Nd}_]+))\s*\)|(?<key>(?:[PDMNSUTJZIGA][0-9]+|[NS]\$[\p{L}\p{Nd}_]+)))>", options);
            // Splits a row into whitespace-separated tokens and keeps a quoted run whole when
            // whitespace or the end follows it. For example, GIVE "big sword" 1 gives GIVE, "big
            // sword" and 1.
            QueryArgument = new Regex(@"(?<!\S)(?:""[^""]*""|'[^']*'|\S+)(?!\S)");
            // Captures the A or G variable inside "<$CSTR(A3)>", or the G variable written as
            // "<$$G3>".
            QueryNewGlobal = new Regex(@"<\$(?:CSTR\(\s*(?<key>[AG][0-9]+)\s*\)|\$(?<key>G[0-9]+))>", options);
            // Captures the number inside "<$FLAG(12)>".
            QueryFlagValue = new Regex(@"<\$FLAG\(\s*([0-9]+)\s*\)>", options);
            // The \G anchor makes this match only at the exact start position passed to Match. It
            // reads a bracketed list of numbers and ranges after whitespace, such as " [1-3, 7]",
            // and requires whitespace or the end right after the closing bracket.
            QueryFlagArgument = new Regex(@"\G\s+\[([0-9]+(?:\s*-\s*[0-9]+)?(?:\s*,\s*[0-9]+(?:\s*-\s*[0-9]+)?)*)\](?=\s|$)");
            // For "[@OnTimer5]", group 1 is "OnTimer" and group 2 is "5". The header must be the
            // whole string.
            QueryNumberedHeader = new Regex(@"\A\[@(ButtonClick|OnTimerEx|OnTimer|StdModeFunc)([0-9]+)\]\z", options);
            QueryTypes = new string[] { "P", "D", "M", "N", "S", "U", "T", "J", "Z", "I", "G", "A", "N$", "S$", FlagType, ButtonType, IconType, TimerType, TimerExType, ItemType };
            // Writes no byte-order mark and throws on invalid byte sequences instead of silently
            // substituting characters.
            UserOftenEncoding = new UTF8Encoding(false, true);

            // Anchored only at the start, so text after the closing bracket is allowed. The
            // captured name keeps its leading @.
            ScriptHeader = new Regex(@"^\[(@[\p{L}\p{Nd}_-]+)\]");
            ScriptUnclosedHeader = new Regex(@"^\[(@[\p{L}\p{Nd}_-]+)$");
            // Matches "GOTO @name" or "#GOTO @name" as the whole row. Read relies on this to keep
            // #GOTO rows from being treated as block directives.
            ScriptGoto = new Regex(@"^#?GOTO\s+(@[\p{L}\p{Nd}_-]+)$", options);
            ScriptComment = new Regex(@";|(?:^|\s)//");
            // The comparison operator is optional. "CHECKGOLD >= 100" gives groups GOLD, >= and
            // 100.
            BalanceCheck = new Regex(@"^CHECK(GOLD|GAMEGOLD|GAMEGOLDEX|GAMEPOINT|GAMEDIAMOND|GAMEGIRD|GAMEGLORY)\s+(>=|>|=)?\s*([0-9]+)$", options);
            SimpleTradeCondition = new Regex(@"^(?:NOT\s+)?(?:CHECKLEVEL(?:EX)?\s+(?:[<>=]+\s*)?[0-9]+|CHECKBAGSIZE\s+[0-9]+|CHECKJOB\s+[^\s<>$%{}]+|CHECKITEM\s+[^\s<>$%{}]+\s+[0-9]+)$", options);
            // "GAMEGOLD - 50" fills group 1 with GAMEGOLD and group 2 with 50. A TAKE form leaves
            // group 1 unmatched, and ReadAction then assumes GOLD as the currency.
            CurrencyDebit = new Regex(@"^(?:(GOLD|GAMEGOLD|GAMEGOLDEX|GAMEPOINT|GAMEDIAMOND|GAMEGIRD|GAMEGLORY)\s+-\s*|TAKE\s+(?:金币|GOLD)\s+)([0-9]+)$", options);
            // Group 1 holds an unquoted item name and group 2 a quoted one. Exactly one of them
            // succeeds. Group 3 is the count.
            ItemGive = new Regex(@"^GIVE\s+(?:([^\s<>\[\]$%{}""']+)|""([^<>\[\]$%{}""]+)"")\s+([0-9]+)$", options);
            // "CHECKGOLD < 1000" gives currency GOLD and threshold 1000. This is the only
            // condition form that arms the balance-popup pattern in ScriptBreakCheck.
            LowBalanceCheck = new Regex(@"^CHECK(GOLD|GAMEGOLD|GAMEGOLDEX|GAMEPOINT|GAMEDIAMOND|GAMEGIRD|GAMEGLORY)\s+<\s*([0-9]+)$", options);
            // Matches a check command that has no numeric operand, such as "CHECKLEVEL >=" or "NOT
            // CHECKGOLD". Group 1 captures the command name for the error text.
            IncompleteComparison = new Regex(@"^(?:NOT\s+)?(CHECK(?:GOLD|GAMEGOLD|GAMEGOLDEX|GAMEPOINT|GAMEDIAMOND|GAMEGIRD|GAMEGLORY|LEVEL(?:EX)?|BAGSIZE))(?:\s+[<>]=?|\s+=)?$", options);
            // A message box with a single plain argument. Text containing @, angle brackets,
            // square brackets, $, %, braces, a backslash or a pipe does not qualify.
            PlainMessageBox = new Regex(@"^MESSAGEBOX\s+(?:[^\s@<>\[\]$%{}""'\\|]+|""[^@<>\[\]$%{}""\\|]+"")$", options);
            SimpleSendMessage = new Regex(@"^SENDMSG\s+[0-9]+\s+.+$", options);
            // Recognizes other concrete actions: TAKE of a counted item, adding to or setting a
            // currency, and MOV, INC or DEC of a variable by a number.
            OtherClearAction = new Regex(@"^(?:TAKE\s+[^\s<>\[\]$%{}""']+\s+[0-9]+|(?:GOLD|GAMEGOLD|GAMEGOLDEX|GAMEPOINT|GAMEDIAMOND|GAMEGIRD|GAMEGLORY)\s+[+=]\s*[0-9]+|(?:MOV|INC|DEC)\s+[A-Z][0-9]+\s+-?[0-9]+)$", options);

            // Recognizes the start of a drop-rate entry. The accepted shapes are a number followed
            // by a slash ("1/100"), a name, a slash and a number, a leading slash, or two
            // whitespace-separated numbers. Both the ASCII slash and the full-width slash are
            // accepted.
            DropEntryStart = new Regex(@"^(?:[+-]?[0-9][^\s/／]*\s*[/／]|[\p{L}_][\p{L}\p{N}_-]*\s*[/／]\s*[+-]?[0-9]|[/／](?=\s|$|[+-]?[0-9])|[+-]?[0-9]+\s+[+-]?[0-9]+(?=\s|$))");
            // Group 1 is the text before the slash run, group 2 is the slash run itself (which may
            // repeat, as in "//"), and group 3 is the token after it.
            DropEntryRate = new Regex(@"^([^\s/／]*)\s*([/／]+)\s*(\S*)");

            // Folder names are compared case-insensitively.
            SyncExcludedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "$RECYCLE.BIN", "System Volume Information", "Windows", "Program Files", "Program Files (x86)",
                "AppData", "WeChat Files", "wechat_files", "xwechat_files", "FlashCenter"
            };
        }
        /// <summary>
        /// Command resolves to the user entry's converted CommandInfo when an entry exists, and to
        /// the built-in definition otherwise. BuiltIn stays available for comparison either way.
        /// </summary>
        sealed class UserCommandRow
        {
            public readonly CommandInfo BuiltIn;
            public readonly CommandInfo Command;
            public readonly UserCommand Entry;

            public UserCommandRow(CommandInfo builtIn, UserCommand entry)
            {
                this.BuiltIn = builtIn;
                this.Entry = entry;
                this.Command = entry == null ? builtIn : entry.ToCommandInfo();
            }
        }

        sealed class DirectoryWatch
        {
            internal FileSystemWatcher Watcher;
            internal TreeNode Branch;
            internal int Changed;
        }
        sealed class GotoMatch
        {
            internal readonly string Path, RelativePath;
            internal readonly int Line;

            internal GotoMatch(string path, string relativePath, int line)
            {
                Path = path;
                RelativePath = relativePath;
                Line = line;
            }

            /// <summary>
            /// Produces the list text: the relative path followed by the line number.
            /// </summary>
            public override string ToString()
            {
                return RelativePath + "（第 " + Line + " 行）";
            }
        }

        /// <summary>
        /// Equality covers the root, the find text, the replacement text and the extension set, but
        /// not the order in which extensions were typed.
        /// </summary>
        sealed class DiskReplaceQuery
        {
            public readonly string Root, Find, Replacement;
            public readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public DiskReplaceQuery(string root, string find, string replacement, string extensions)
            {
                // The find text must be non-null and non-empty. The replacement text may be empty.
                if (string.IsNullOrWhiteSpace(root) || find.Length == 0) throw new ArgumentException("请输入目录和查找内容。");
                this.Root = new DirectoryInfo(Path.GetFullPath(root.Trim())).FullName;
                this.Find = find;
                this.Replacement = replacement;
                // Separators include spaces, tabs, newlines and both ASCII and full-width commas
                // and semicolons.
                foreach (string raw in extensions.Split(new char[]{' ', '\t', '\r', '\n', ';', ',', '；', '，'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    // "*.txt", ".txt" and "txt" all normalize to ".txt". "tar.gz" is rejected
                    // because of its second dot. "*" becomes "." and fails the length check.
                    string value = raw.StartsWith("*.", StringComparison.Ordinal) ? raw.Substring(1) : raw;
                    if (!value.StartsWith(".", StringComparison.Ordinal)) value = "." + value;
                    if (value.Length < 2 || value.IndexOf('.', 1) >= 0 || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException("无效的扩展名：" + raw);
                    this.Extensions.Add(value);
                }
                if (this.Extensions.Count == 0) throw new ArgumentException("请至少指定一种扩展名。");
            }

            // A copy whose extension set cannot be changed through the original.
            public DiskReplaceQuery Snapshot()
            {
                // Rebuilds through the constructor. The stored extensions are already normalized,
                // so they pass validation again unchanged.
                return new DiskReplaceQuery(Root, Find, Replacement, string.Join(" ", Extensions));
            }

            public override bool Equals(object obj)
            {
                DiskReplaceQuery other = obj as DiskReplaceQuery;
                return other != null && Root == other.Root && Find == other.Find && Replacement == other.Replacement && Extensions.SetEquals(other.Extensions);
            }

            public override int GetHashCode()
            {
                // Leaves out the extension set, so two queries that Equals treats as equal always
                // get the same hash.
                return (Root + "\0" + Find + "\0" + Replacement).GetHashCode();
            }
        }
        sealed class DiskReplaceRow
        {
            public string Path, State, Detail, Digest;
            public int Hits;
            public DiskReplaceIdentity Identity;

            public DiskReplaceRow(string path, string state, string detail, int hits = 0)
            {
                Path = path;
                State = state;
                Detail = detail;
                Hits = hits;
            }
        }
        /// <summary>
        /// Identifies a file by a volume number plus a 64-bit index split into high and low halves.
        /// Two values are equal only when all three parts match.
        /// </summary>
        struct DiskReplaceIdentity : IEquatable<DiskReplaceIdentity>
        {
            public uint Volume;
            public uint High, Low;

            public bool Equals(DiskReplaceIdentity other)
            {
                return Volume == other.Volume && High == other.High && Low == other.Low;
            }

            public override bool Equals(object obj)
            {
                return obj is DiskReplaceIdentity && Equals((DiskReplaceIdentity)obj);
            }

            public override int GetHashCode()
            {
                // The casts and multiplications wrap around in the default unchecked context, so
                // large values cannot throw here.
                return ((((int)Volume * 397) ^ (int)High) * 397) ^ (int)Low;
            }
        }
        /// <summary>
        /// Field order matches the Win32 BY_HANDLE_FILE_INFORMATION structure. That structure
        /// stores the size and the file index each as two 32-bit halves.
        /// </summary>
        struct DiskReplaceFileInfo
        {
            public FileAttributes Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;

            public DiskReplaceIdentity Identity
            {
                get { return new DiskReplaceIdentity{Volume=Volume, High=IndexHigh, Low=IndexLow}; }
            }
        }
        sealed class VariableHit
        {
            internal string Path, RelativePath, Text;
            internal int Line;
        }
        sealed class VariableScan
        {
            internal string Engine;
            internal int Files, Skipped;
            /// <summary>
            /// Hits are keyed case-insensitively, so "P1" and "p1" share one list.
            /// </summary>
            internal readonly Dictionary<string, List<VariableHit>> Hits = new Dictionary<string, List<VariableHit>>(StringComparer.OrdinalIgnoreCase);
        }
        sealed class SpawnFileSnapshot
        {
            internal byte[] Bytes;
            internal DiskReplaceIdentity Identity;
        }
        sealed class DropRateIssue
        {
            internal readonly string Path;
            internal readonly string Group;
            internal readonly int Line;
            internal readonly string Problem;

            /// <summary>
            /// Builds the problem text from a label meaning "missing" followed by the missing
            /// character.
            /// </summary>
            internal DropRateIssue(string path, string group, int line, char missing)
                : this(path, group, line, "缺少 " + missing)
            { }

            internal DropRateIssue(string path, string group, int line, string problem)
            {
                this.Path = path; this.Group = group; this.Line = line; this.Problem = problem;
            }
        }
        sealed class ScriptIssue
        {
            internal readonly string Level;
            internal readonly int Line;
            internal readonly int RelatedLine;
            internal readonly string Problem;
            internal readonly string GotoTarget;

            /// <summary>
            /// A RelatedLine of 0 and a null GotoTarget mean no linked line and no jump target.
            /// </summary>
            internal ScriptIssue(string level, int line, string problem, int relatedLine = 0, string gotoTarget = null)
            {
                this.Level = level; this.Line = line; this.Problem = problem; this.RelatedLine = relatedLine; this.GotoTarget = gotoTarget;
            }
        }
        sealed class ScriptTrade
        {
            internal string Currency, DebitCurrency;
            internal int CheckLine, CheckAmount, DebitLine, DebitAmount, GiveLine;
            internal bool Strict, HasAct, Stopped;
        }
        /// <summary>
        /// Detects one simple pattern per section. The pattern is an #IF with a single low-balance
        /// check such as "CHECKGOLD &lt; 1000", then an #ACT that shows a plain MESSAGEBOX. A later
        /// debit of the same currency at or above the threshold is flagged as a suspicion. A popup
        /// with no BREAK gets a hint. Any action placed after BREAK is flagged as unreachable.
        /// These findings are buffered for each section and are dropped when the section turns out
        /// to be complex.
        /// </summary>
        sealed class ScriptBreakCheck
        {
            private readonly List<ScriptIssue> _issues;
            private readonly List<ScriptIssue> _sectionFlow = new List<ScriptIssue>();
            private ScriptPart _part;
            private bool _complex, _wrapper, _simpleActions;
            private int _conditions, _conditionLine, _threshold, _popupLine, _debitLine, _breakLine;
            private string _currency;

            internal ScriptBreakCheck(List<ScriptIssue> issues)
            {
                _issues = issues;
            }

            internal void Read(string row, int line)
            {
                // Directives are compared as the exact upper-cased row, so a row with surrounding
                // spaces reaches the generic checks further down instead.
                if (row.Length == 0) return;
                // A header row closes the previous section, which publishes or drops its buffered
                // findings.
                if (row.StartsWith("[@", StringComparison.Ordinal))
                {
                    FinishSection();
                    return;
                }

                string command = row.ToUpperInvariant();
                switch (command)
                {
                    case "#IF":
                        EndActions();
                        _part = ScriptPart.Conditions;
                        _conditions = 0;
                        _conditionLine = 0;
                        return;
                    case "#AND":
                    case "#OR":
                        // Setting the count to 2 marks the block as multi-condition. From then on,
                        // #ACT cannot enable the simple pattern, because that needs exactly one
                        // condition.
                        _conditions = 2;
                        if (_part == ScriptPart.Actions || _part == ScriptPart.ElseActions) { EndActions(false); _part = ScriptPart.Other; return; }
                        _part = ScriptPart.Conditions;
                        return;
                    case "#ACT":
                        if (_part == ScriptPart.Conditions)
                        {
                            // The pattern is armed only when exactly one condition was read and
                            // that condition was a positive low-balance check.
                            _simpleActions = _conditions == 1 && _conditionLine != 0;
                        }
                        else
                        {
                            EndActions();
                        }
                        _part = ScriptPart.Actions;
                        return;
                    case "#ELSEIF":
                        _complex = true; EndActions(false); _part = ScriptPart.Conditions; _conditions = 2;
                        return;
                    case "#ELSEACT":
                        EndActions(); _part = ScriptPart.ElseActions;
                        return;
                    case "#SAY": case "#ELSESAY":
                        EndActions(); _part = ScriptPart.Dialogue;
                        return;
                    case "#ELSE": case "#ENDIF":
                        _complex = true; EndActions(false); _part = ScriptPart.Other;
                        return;
                    case "{":
                        // The first brace inside actions is treated as a harmless wrapper. A
                        // second brace, or a brace anywhere else, marks the section as complex.
                        if (_part == ScriptPart.Actions && !_wrapper) _wrapper = true; else { _complex = true; EndActions(false); _part = ScriptPart.Other; }
                        return;
                    case "}":
                        // Closing the wrapper still allows the missing-BREAK hint. Any other
                        // closing brace suppresses it.
                        EndActions(_wrapper); _wrapper = false; _part = ScriptPart.Other;
                        return;
                }

                // Any other # directive ends the pattern, except a #GOTO row, which is handled as
                // an action.
                if (row[0] == '#' && !ScriptGoto.IsMatch(row))
                {
                    EndActions(false);
                    _part = ScriptPart.Other;
                    return;
                }

                if (_part == ScriptPart.Conditions)
                {
                    Match incomplete = IncompleteComparison.Match(row);
                    // This error goes straight into the shared list rather than the section
                    // buffer, so it is reported even in complex sections.
                    if (incomplete.Success) _issues.Add(new ScriptIssue("错误", line, incomplete.Groups[1].Value.ToUpperInvariant() + " 缺少比较参数"));
                    // Only the first condition can arm the pattern. Counting stops at 2 because
                    // any higher number means the same thing here.
                    if (_conditions >= 2) return;
                    _conditions += 1;
                    if (_conditions == 1)
                    {
                        Match m = LowBalanceCheck.Match(row);
                        // For example, "CHECKGOLD < 1000" stores threshold 1000 and currency GOLD.
                        // A zero threshold leaves the condition line unset, so the pattern stays
                        // off.
                        if (m.Success && int.TryParse(m.Groups[2].Value, out _threshold) && _threshold > 0)
                        {
                            _conditionLine = line;
                            _currency = m.Groups[1].Value.ToUpperInvariant();
                        }
                    }
                    return;
                }
                if (_part != ScriptPart.Actions && _part != ScriptPart.ElseActions) return;
                ReadAction(row, line);
            }

            private void ReadAction(string row, int line)
            {
                if (string.Equals(row, "BREAK", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first BREAK is remembered. Later findings point back to it as the
                    // related line.
                    if (_breakLine == 0) _breakLine = line;
                    return;
                }
                bool popup = PlainMessageBox.IsMatch(row);
                bool close = string.Equals(row, "CLOSE", StringComparison.OrdinalIgnoreCase);
                bool stop = string.Equals(row, "STOP", StringComparison.OrdinalIgnoreCase);
                bool gotoAction = ScriptGoto.IsMatch(row);
                Match debit = CurrencyDebit.Match(row);
                Match give = ItemGive.Match(row);
                bool message = SimpleSendMessage.IsMatch(row);
                // Once a BREAK has been seen, any recognized action is reported as unreachable.
                // The block then ends, and because a BREAK was seen, EndActions cannot add the
                // hint.
                if (_breakLine != 0 && (popup || close || stop || gotoAction || debit.Success || give.Success || message || OtherClearAction.IsMatch(row)))
                {
                    _sectionFlow.Add(new ScriptIssue("疑点", line, "此动作位于 BREAK 之后，不会执行", _breakLine));
                    EndActions();
                    _part = ScriptPart.Other;
                    return;
                }
                // A jump leaves the block and ends the pattern without the missing-BREAK hint.
                if (gotoAction)
                {
                    EndActions(false);
                    _part = ScriptPart.Other;
                    return;
                }
                if (popup || close || stop || message)
                {
                    if (popup && _simpleActions && _popupLine == 0) _popupLine = line;
                    return;
                }
                if (debit.Success)
                {
                    int amount;
                    string currency = debit.Groups[1].Success ? debit.Groups[1].Value : "GOLD";
                    // The debit counts only when the pattern is armed, a popup came first, no
                    // debit is recorded yet, and the currency matches. With threshold 1000, "GOLD
                    // - 1000" is flagged and "TAKE GOLD 500" is not.
                    if (_simpleActions && _popupLine != 0 && _debitLine == 0 && int.TryParse(debit.Groups[2].Value, out amount) && amount >= _threshold && string.Equals(currency, _currency, StringComparison.OrdinalIgnoreCase)) _debitLine = line;
                    return;
                }
                if (give.Success)
                {
                    string item = give.Groups[1].Success ? give.Groups[1].Value : give.Groups[2].Value;
                    // Giving gold, written either way, lets the block continue. Any other GIVE,
                    // and any unrecognized row, ends the pattern below without a hint.
                    if (item != "金币" && !string.Equals(item, "GOLD", StringComparison.OrdinalIgnoreCase)) return;
                }
                EndActions(false);
                _part = ScriptPart.Other;
            }

            /// <summary>
            /// A recorded debit takes precedence over the hint. The hint needs hints allowed, a
            /// popup and no BREAK. Afterwards the per-block state is reset, but the threshold, the
            /// currency and the condition line are left as they are.
            /// </summary>
            private void EndActions(bool allowHint = true)
            {
                if (_debitLine != 0) _sectionFlow.Add(new ScriptIssue("疑点", _debitLine, "余额不足弹窗后仍执行 " + _currency + " 固定扣款，且扣款金额不低于检测门槛", _conditionLine));
                else if (allowHint && _popupLine != 0 && _breakLine == 0) _sectionFlow.Add(new ScriptIssue("提示", _popupLine, "余额不足弹窗后未见明确终止，请确认是否需要 BREAK", _conditionLine));
                _simpleActions = false;
                _popupLine = _debitLine = _breakLine = 0;
            }

            /// <summary>
            /// Read calls this at each header. The final section is published only when the caller
            /// invokes it once more after the last row.
            /// </summary>
            internal void FinishSection()
            {
                EndActions();
                // Sections marked complex by #ELSEIF, #ELSE, #ENDIF or extra braces drop their
                // buffered flow findings, but the errors already added directly stay in the list.
                if (!_complex) _issues.AddRange(_sectionFlow);
                _sectionFlow.Clear();
                _part = ScriptPart.Other;
                _complex = _wrapper = false;
            }
        }
        sealed class VersionScriptScan
        {
            internal readonly string Root;
            internal int Scanned, Applicable, Skipped;
            internal readonly List<VersionScriptIssue> Issues = new List<VersionScriptIssue>();
            internal VersionScriptScan(string root) { Root = root; }
        }
        sealed class VersionScriptIssue
        {
            internal readonly string Path, RelativePath, Digest, Level, Problem, GotoTarget;
            internal readonly int Line, RelatedLine;
            internal VersionScriptIssue(string path, string relativePath, string digest, string level, int line, string problem, int relatedLine = 0, string gotoTarget = null)
            {
                Path = path; RelativePath = relativePath; Digest = digest; Level = level; Line = line; Problem = problem; RelatedLine = relatedLine; GotoTarget = gotoTarget;
            }
        }
        /// <summary>
        /// Scanned is volatile so another thread can read the counter while a scan updates it.
        /// Clock starts when the object is constructed.
        /// </summary>
        sealed class VersionCheckProgress
        {
            internal volatile int Scanned;
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
        }
        sealed partial class DocumentSearchWindow : Form
        {
            readonly MainForm owner;
            readonly TextBox query = new TextBox(), replacement = new TextBox();
            readonly CheckBox regex = new CheckBox(), wrap = new CheckBox();
            readonly Label replaceLabel = new Label(), status = new Label(), replacementHint = new Label();
            readonly Button current = new Button(), all = new Button();
            readonly TabControl tabs = new TabControl();
            readonly Panel body = new Panel();
            readonly Button prev = new Button(), next = new Button();
            /// <summary>
            /// Held weakly, so the window's memory of the last searched box does not keep that box
            /// alive.
            /// </summary>
            WeakReference lastBox;
            string lastText;
            int zeroIndex;
        }
    }
}
