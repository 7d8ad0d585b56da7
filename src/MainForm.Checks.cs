/*
 * Scans server script folders for two kinds of problems and shows the results. The drop-rate check
 * walks the MonItems folder under the resolved Envir directory and reports bracket and drop-entry
 * problems in #CHILD groups. The script check tracks sections, labels, GOTO targets and simple
 * "check a balance, then take or give" blocks, and flags deductions that do not match the check. A
 * modeless results dialog re-checks the live editor text before jumping to a line, and a status
 * bar with a timer and cancel button reports progress for the background version scan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        // === 怪物爆率检查 ===
        private List<DropRateIssue> ScanDropRates(string server, CancellationToken token)
        {
            var issues = new List<DropRateIssue>();
            // A stack gives an iterative depth-first walk with no recursion; visit order does not
            // matter because the list is sorted at the end.
            var directories = new Stack<DirectoryInfo>();
            // Any failure while resolving the starting path leaves the stack empty, so the method
            // returns an empty list rather than throwing.
            try
            {
                var root = new DirectoryInfo(server);
                var envir = root.FullName;
                // Root named Envir is used as is; otherwise Envir under it is assumed, except that
                // a Mir200\Envir child, when present, is preferred. For example D:\Server becomes
                // D:\Server\Mir200\Envir if that exists, while D:\Server\Mir200 becomes
                // D:\Server\Mir200\Envir.
                if (!string.Equals(root.Name, "Envir", StringComparison.OrdinalIgnoreCase))
                {
                    envir = Path.Combine(envir, "Envir");
                    if (!string.Equals(root.Name, "Mir200", StringComparison.OrdinalIgnoreCase))
                    {
                        var mir200 = Path.Combine(root.FullName, "Mir200", "Envir");
                        if (Directory.Exists(mir200)) envir = mir200;
                    }
                }
                // Only the MonItems tree is scanned; if it does not exist the result is empty.
                var monsters = new DirectoryInfo(Path.Combine(envir, "MonItems"));
                if (monsters.Exists) directories.Push(monsters);
            }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }

            while (directories.Count > 0)
            {
                // Cancellation is not caught by any handler below, so OperationCanceledException
                // leaves the method and discards partial results.
                token.ThrowIfCancellationRequested();
                var directory = directories.Pop();
                try
                {
                    // Reparse points (links and junctions) are skipped, both for folders here and
                    // for files below, so a link cannot send the walk into a loop or outside the
                    // tree.
                    if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (var entry in directory.EnumerateFileSystemInfos())
                    {
                        token.ThrowIfCancellationRequested();
                        // Subfolders are only queued here and read on a later pass of the outer
                        // loop.
                        if (entry is DirectoryInfo subdirectory) { directories.Push(subdirectory); continue; }
                        if (!string.Equals(entry.Extension, ".txt", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            Encoding encoding;
                            // The detected encoding is not needed here; only the decoded text is
                            // checked.
                            var text = ReadTextFile(entry.FullName, out encoding);
                            // A file that cannot be read is silently dropped; the other files are
                            // still checked.
                            issues.AddRange(CheckDropRateText(entry.FullName, text, token));
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        catch (System.Security.SecurityException) { }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (System.Security.SecurityException) { }
            }
            token.ThrowIfCancellationRequested();
            issues.Sort(CompareDropRateIssues);
            return issues;
        }

        /// <summary>
        /// Orders issues by path (case-insensitive), then line number, then problem text (ordinal),
        /// so output is stable for the list view and for JumpToDropRateIssue's position-by-position
        /// comparison.
        /// </summary>
        private static int CompareDropRateIssues(DropRateIssue left, DropRateIssue right)
        {
            int result = StringComparer.OrdinalIgnoreCase.Compare(left.Path, right.Path);
            if (result != 0) return result;
            result = left.Line.CompareTo(right.Line);
            if (result != 0) return result;
            return StringComparer.Ordinal.Compare(left.Problem, right.Problem);
        }

        /// <summary>
        /// Matches "#CHILD" in any case only as a whole word: "#CHILD" and "#child 3" match,
        /// "#CHILDREN" does not.
        /// </summary>
        private static bool IsDropRateChild(string row)
        {
            return row.StartsWith("#CHILD", StringComparison.OrdinalIgnoreCase)
                && (row.Length == 6 || char.IsWhiteSpace(row[6]));
        }

        /// <summary>
        /// Checks one drop file line by line. Drop entries are validated when the file lies under a
        /// MonItems folder or inside a #CHILD group, and each #CHILD group must have balanced "("
        /// and ")" lines. Issues are returned sorted.
        /// </summary>
        private static List<DropRateIssue> CheckDropRateText(string path, string text, CancellationToken token)
        {
            var issues = new List<DropRateIssue>();
            // Line numbers of "(" lines still waiting for their ")" in the current group.
            var pending = new Stack<int>();
            string group = null;
            int groupLine = 0;
            // Set once the current group has any "(" or ")" line; a group with neither is reported
            // as missing both.
            bool delimited = false;
            // The path must contain \MonItems\ with separators on both sides, so a file directly
            // named MonItems does not count.
            bool inMonItems = path.IndexOf(Path.DirectorySeparatorChar+"MonItems"+Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) >= 0;

            using (var reader = new StringReader(text))
            {
                string line;
                int number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    token.ThrowIfCancellationRequested();
                    number++;
                    // A byte-order mark can only appear on the first line; comments and
                    // surrounding spaces are removed before any test.
                    line = ScriptCode(number == 1 ? line.TrimStart('\uFEFF') : line);
                    if (line.Length == 0) continue;

                    if (inMonItems || group != null)
                    {
                        // Entries are checked before the #CHILD handling below, so an issue on a
                        // #CHILD line is labelled with the previous group.
                        if (DropEntryStart.IsMatch(line))
                        {
                            var problem = CheckDropEntry(line);
                            if (problem != null) issues.Add(new DropRateIssue(path, group, number, problem));
                        }
                    }
                    // A new #CHILD closes the previous group first, reporting its unbalanced
                    // brackets, then resets the state.
                    if (IsDropRateChild(line))
                    {
                        EndDropRateGroup(issues, pending, path, group, groupLine, delimited);
                        group = line;
                        groupLine = number;
                        delimited = false;
                    }
                    else if (group != null && line == "(")
                    {
                        pending.Push(number);
                        delimited = true;
                    }
                    else if (group != null && line == ")")
                    {
                        // A ")" with nothing open is reported as a missing "(" at that line.
                        if (pending.Count == 0) issues.Add(new DropRateIssue(path, group, number, '('));
                        else pending.Pop();
                        delimited = true;
                    }
                }
            }
            // The last group has no following #CHILD, so it is closed here.
            EndDropRateGroup(issues, pending, path, group, groupLine, delimited);
            issues.Sort(CompareDropRateIssues);
            return issues;
        }

        /// <summary>
        /// Reports the bracket problems of one group and empties the stack. Does nothing when no
        /// group has started yet.
        /// </summary>
        private static void EndDropRateGroup(List<DropRateIssue> issues, Stack<int> openings,
            string path, string group, int line, bool hasDelimiter)
        {
            if (group == null) return;
            // Each "(" left open becomes a missing ")" at its own line; popping yields them newest
            // first, which the caller's sort reorders.
            while (openings.Count > 0)
                issues.Add(new DropRateIssue(path, group, openings.Pop(), ')'));
            // A group with no bracket lines at all gets both a missing "(" and a missing ")" at
            // its #CHILD line.
            if (!hasDelimiter)
            {
                issues.Add(new DropRateIssue(path, group, line, '('));
                issues.Add(new DropRateIssue(path, group, line, ')'));
            }
        }

        /// <summary>
        /// Shows a modeless, non-taskbar dialog listing the issues. The list must not be empty,
        /// because the first issue is selected and focused up front.
        /// </summary>
        private void ShowDropRateResults(List<DropRateIssue> issues)
        {
            var dialog = new Form { Text = "怪物爆率检查", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(780, 300), MinimumSize = new Size(490, 220), ShowInTaskbar = false };
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add("文件", 545); list.Columns.Add("行号", 70); list.Columns.Add("问题", 190);
            var jump = new Button { Text = "跳转到选中行", AutoSize = true }; var close = new Button { Text = "关闭", AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            buttons.Controls.AddRange(new Control[] { jump, close }); dialog.Controls.Add(list); dialog.Controls.Add(buttons);
            dialog.AcceptButton = jump; dialog.CancelButton = close;
            close.Click += (sender, e) => dialog.Close();
            list.SelectedIndexChanged += (sender, e) => { jump.Enabled = list.SelectedItems.Count > 0; };
            // Tag holds the DropRateIssue of each row, which FillDropRateResults sets.
            jump.Click += (sender, e) => { if (list.SelectedItems.Count > 0) JumpToDropRateIssue(dialog, list, issues, (DropRateIssue)list.SelectedItems[0].Tag); };
            // Double-click or Enter on a row runs the same jump as the button.
            list.ItemActivate += (sender, e) => jump.PerformClick();
            FillDropRateResults(list, issues, issues[0]);
            list.Items[0].Focused = true;
            _dropRateResults = dialog;
            // Clears the field only if it still points at this dialog, so closing an older dialog
            // cannot drop a newer one.
            dialog.FormClosed += (sender, e) => { if (_dropRateResults == dialog) _dropRateResults = null; };
            dialog.Show(this);
        }

        /// <summary>
        /// Rebuilds all rows inside BeginUpdate/EndUpdate so the list repaints once. The row equal
        /// to selected is selected, focused and scrolled into view; a null selected leaves nothing
        /// selected.
        /// </summary>
        private static void FillDropRateResults(ListView list, List<DropRateIssue> issues, DropRateIssue selected)
        {
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                foreach (var item in issues)
                {
                    var row = list.Items.Add(new ListViewItem(new string[] { item.Path, item.Line.ToString(), item.Problem }) { Tag = item });
                    if (item == selected) { row.Selected = true; row.Focused = true; row.EnsureVisible(); }
                }
            }
            finally { list.EndUpdate(); }
        }

        /// <summary>
        /// Opens or selects the file's tab, re-checks the editor's current text, and refreshes the
        /// list if that file's issues changed. It then selects the issue's line, or tells the user
        /// it can no longer be found.
        /// </summary>
        private void JumpToDropRateIssue(Form dialog, ListView list, List<DropRateIssue> issues, DropRateIssue issue)
        {
            TabPage target = null;
            // Looks for a tab already showing this path, ignoring case.
            foreach (var item in _tabPath) if (string.Equals(item.Value, issue.Path, StringComparison.OrdinalIgnoreCase)) { target = item.Key; break; }
            if (target == null)
            {
                OpenEditor(issue.Path, false);
                target = _centerTabs.SelectedTab;
                string selected;
                // After OpenEditor the new tab must be selected and mapped to the same path;
                // otherwise the open is treated as failed.
                if (target == null || !_tabPath.TryGetValue(target, out selected) ||
                    !string.Equals(selected, issue.Path, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(dialog, "无法打开文件：\n" + issue.Path, dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return;
                }
            }
            var box = _tabEditor[target].TextBox;
            var source = box.Text;
            // The check runs on the editor text, which may hold unsaved edits, so positions match
            // what the user sees.
            var current = CheckDropRateText(issue.Path, source, CancellationToken.None);
            var cached = issues.FindAll(item => item.Path == issue.Path);
            DropRateIssue found = current.Find(item => item.Line == issue.Line && item.Problem == issue.Problem && item.Group == issue.Group);
            // Both lists are sorted by the same comparer and hold one path, so comparing them
            // position by position is enough to detect any change.
            bool changed = cached.Count != current.Count;
            for (int index = 0; !changed && index < current.Count; index++)
                changed = cached[index].Line != current[index].Line || cached[index].Problem != current[index].Problem || cached[index].Group != current[index].Group;
            if (changed)
            {
                if (found == null && cached.FindAll(item => item.Group == issue.Group && item.Problem == issue.Problem).Count == 1)
                {
                    var matches = current.FindAll(item => item.Group == issue.Group && item.Problem == issue.Problem);
                    if (matches.Count == 1) found = matches[0];
                }
                // Only this file's entries are replaced; the other files' cached issues stay as
                // they were.
                issues.RemoveAll(item => item.Path == issue.Path);
                issues.AddRange(current);
                issues.Sort(CompareDropRateIssues);
                FillDropRateResults(list, issues, found);
            }
            _centerTabs.SelectedTab = target;
            if (found == null)
            {
                MessageBox.Show(dialog, "编辑器中的内容已变化，原问题无法定位。列表已更新，请重新选择。", dialog.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Uses the same text that was checked, so the line number matches.
            SelectLogicalLine(box, source, found.Line);
        }

        // === 脚本语法初查 ===
        private static string ScriptCode(string row)
        {
            // Cuts the line at the first comment match, then trims spaces; an empty result means a
            // blank or comment-only line.
            var comment = ScriptComment.Match(row);
            return (comment.Success ? row.Substring(0, comment.Index) : row).Trim();
        }

        private static List<ScriptIssue> CheckScriptText(string text, CancellationToken token, HashSet<string> versionLabels)
        {
            var issues = new List<ScriptIssue>();
            // First line of each label in this file, used to point a duplicate back to its first
            // use.
            var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var gotos = new List<KeyValuePair<string, int>>();
            // Trade issues of the current section are held here and kept or dropped when the
            // section ends.
            var sectionIssues = new List<ScriptIssue>();
            // Sees every line, including blanks and braces, before they are filtered out below.
            var breakCheck = new ScriptBreakCheck(issues);
            bool skip = false;  // 统一认定无法解析的区段, 不计入总数
            ScriptTrade trade = null;

            ScriptPart part = ScriptPart.Other;
            using (var reader = new StringReader(text))
            {
                string line;
                int number = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    token.ThrowIfCancellationRequested();
                    if (++number == 1) line = line.TrimStart('\uFEFF');
                    line = ScriptCode(line);
                    // Given the stripped line before the blank and brace filter, so it sees every
                    // line.
                    breakCheck.Read(line, number);
                    if (line.Length == 0 || line == "{" || line == "}") continue;
                    // A header line ends the section. Its pending trade is finished and its issues
                    // are kept only if no #ELSE-style branch made it unparsable. Header errors go
                    // straight to issues and are kept whatever skip says.
                    if (line.StartsWith("[@", StringComparison.Ordinal))
                    {
                        FinishScriptTrade(sectionIssues, trade);
                        if (!skip) issues.AddRange(sectionIssues);
                        sectionIssues.Clear();
                        skip = false;
                        trade = null;
                        part = ScriptPart.Other;
                        var header = ScriptHeader.Match(line);
                        if (header.Success)
                        {
                            string name = header.Groups[1].Value;
                            int first;
                            if (labels.TryGetValue(name, out first)) issues.Add(new ScriptIssue("错误", number, "重复脚本头：" + name, first, null));
                            else labels.Add(name, number);
                            // Added even for duplicates, so GOTOs in any scanned file can find it.
                            versionLabels.Add(name);
                        }
                        else if (ScriptUnclosedHeader.IsMatch(line)) issues.Add(new ScriptIssue("错误", number, "脚本头缺少右方括号 ]", 0, null));
                        continue;
                    }

                    // GOTOs inside dialogue or conditions are not collected; @exit is never
                    // treated as a label.
                    if (part != ScriptPart.Dialogue && part != ScriptPart.Conditions)
                    {
                        var jump = ScriptGoto.Match(line);
                        if (jump.Success && !string.Equals(jump.Groups[1].Value, "@exit", StringComparison.OrdinalIgnoreCase))
                            gotos.Add(new KeyValuePair<string, int>(jump.Groups[1].Value, number));
                    }

                    // Section keywords drive a small state machine: #IF opens a new trade, only
                    // the first #ACT after it counts, and #ELSEIF, #ELSE and #ENDIF mark the whole
                    // section as not judged.
                    switch (line.ToUpperInvariant())
                    {
                        case "#IF":
                            FinishScriptTrade(sectionIssues, trade);
                            trade = new ScriptTrade();
                            part = ScriptPart.Conditions;
                            continue;
                        // A second #ACT under the same #IF falls through to the next case and
                        // drops the trade.
                        case "#ACT" when trade != null && !trade.HasAct:
                            trade.HasAct = true;
                            part = ScriptPart.Actions;
                            continue;
                        case "#ACT":
                            trade = null;
                            part = ScriptPart.Actions;
                            continue;
                        case "#SAY":
                        case "#ELSESAY":
                            part = ScriptPart.Dialogue;
                            continue;
                        // The trade ends before the else branch, so else actions are never read as
                        // deductions.
                        case "#ELSEACT":
                            FinishScriptTrade(sectionIssues, trade);
                            trade = null;
                            part = ScriptPart.ElseActions;
                            continue;
                        case "#ELSEIF":
                        case "#ELSE":
                        case "#ENDIF":
                            skip = true;
                            trade = null;
                            part = ScriptPart.Other;
                            continue;
                        case "#OR":
                            // #OR 进入第二条件组后将二者的扣款规则混在一起, 只能判定为特殊分支
                            trade = null;
                            continue;
                    }

                    // Lines are only read while a trade is open, and dialogue lines never affect
                    // it.
                    if (trade == null || part == ScriptPart.Dialogue)
                        continue;

                    // 其它逻辑标签不能结束当前判定: 它可能和前条件是同一分支.
                    // 仍然不知道的 #指令 才说明已经离开这个句式.
                    if (line[0] == '#') { trade = null; continue; }
                    // 条件中的未知语句不借用其它判定细节
                    if (part == ScriptPart.Conditions) { if (!ReadTradeCondition(trade, line, number)) trade = null; continue; }
                    // Only action lines reach here; any action that cannot be read abandons the
                    // trade, so no issue is reported for it.
                    if (!ReadTradeAction(trade, line, number)) trade = null;
                }
            }

            FinishScriptTrade(sectionIssues, trade);
            if (!skip) issues.AddRange(sectionIssues);
            breakCheck.FinishSection();
            foreach (var item in gotos)
            {
                token.ThrowIfCancellationRequested();
                if (!versionLabels.Contains(item.Key))
                    issues.Add(new ScriptIssue("错误", item.Value, "在已扫描的版本脚本中未找到 GOTO 目标：" + item.Key, 0, item.Key));
            }
            issues.Sort((a, b) => a.Line.CompareTo(b.Line));
            return issues;
        }

        // 交易判定: 只收集可推出的扣款规则, 不按顺序推断执行流程.
        private static bool ReadTradeCondition(ScriptTrade trade, string row, int line)
        {
            // Reads one condition line. A balance check fills the trade; any other line that
            // matches the simple-condition pattern keeps it open, and anything else abandons it.
            var balance = BalanceCheck.Match(row);
            if (!balance.Success) return SimpleTradeCondition.IsMatch(row);
            string currency = balance.Groups[1].Value.ToUpperInvariant(), operation = balance.Groups[2].Value;
            int amount;
            // Only one balance check per trade; an empty operator is accepted only for GOLD. A ">"
            // with int.MaxValue is refused because the guaranteed amount, one higher, would
            // overflow.
            if (trade.CheckLine != 0 || (operation.Length == 0 && currency != "GOLD") ||
                !int.TryParse(balance.Groups[3].Value, out amount) || (operation == ">" && amount == int.MaxValue)) return false;
            // ">" means the balance is strictly greater, so the check guarantees one more than the
            // number written.
            trade.CheckLine = line; trade.Currency = currency; trade.CheckAmount = amount; trade.Strict = operation == ">";
            return true;
        }

        /// <summary>
        /// Reads one action line. BREAK, SENDMSG, a single non-zero deduction and non-zero item
        /// gives are accepted, and the first non-gold give line is remembered. Anything else, or
        /// any action after BREAK, returns false and the trade is abandoned.
        /// </summary>
        private static bool ReadTradeAction(ScriptTrade trade, string row, int line)
        {
            if (trade.Stopped) return false;
            if (string.Equals(row, "BREAK", StringComparison.OrdinalIgnoreCase)) { trade.Stopped = true; return true; }
            if (Regex.IsMatch(row, @"^SENDMSG\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
            var debit = CurrencyDebit.Match(row); int amount;
            if (debit.Success)
            {
                // A second deduction in the same branch makes the rule ambiguous, so the trade is
                // abandoned.
                if (trade.DebitLine != 0 || !int.TryParse(debit.Groups[2].Value, out amount) || amount == 0) return false;
                // A deduction without a currency group counts as GOLD.
                trade.DebitCurrency = debit.Groups[1].Success ? debit.Groups[1].Value.ToUpperInvariant() : "GOLD";
                trade.DebitAmount = amount; trade.DebitLine = line; return true;
            }
            var give = ItemGive.Match(row);
            if (!give.Success || !int.TryParse(give.Groups[3].Value, out amount) || amount == 0) return false;
            string name = give.Groups[1].Success ? give.Groups[1].Value : give.Groups[2].Value;
            // Giving gold is not an item give and is never reported as unpaid.
            if (name != "金币" && !string.Equals(name, "GOLD", StringComparison.OrdinalIgnoreCase) && trade.GiveLine == 0)
                trade.GiveLine = line;
            return true;
        }

        /// <summary>
        /// Judges a finished trade that has #ACT and a balance check. With no deduction, an item
        /// give is flagged as possibly free. Otherwise the deduction must use the checked currency
        /// and equal the checked amount or the guaranteed amount.
        /// </summary>
        private static void FinishScriptTrade(List<ScriptIssue> issues, ScriptTrade trade)
        {
            if (trade == null || !trade.HasAct || trade.CheckLine == 0) return;
            if (trade.DebitLine == 0)
            {
                if (trade.GiveLine != 0) issues.Add(new ScriptIssue("疑点", trade.GiveLine, "疑似未扣费：检测 " + trade.Currency + " 后发放物品，未找到固定扣款", trade.CheckLine, null)); return;
            }
            // For GOLD > 999, safe is 1000, so deductions of 999 or 1000 pass, 1001 exceeds it and
            // 500 is a mismatch; for a non-strict check of 1000, only 1000 passes.
            int safe = trade.CheckAmount + (trade.Strict ? 1 : 0); string problem;
            if (trade.Currency != trade.DebitCurrency) problem = "币种不一致：检测 " + trade.Currency + "，扣除 " + trade.DebitCurrency;
            else if (trade.DebitAmount > safe) problem = "扣款 " + trade.DebitAmount + " 超过检测能保证的金额 " + safe;
            else if (trade.DebitAmount != trade.CheckAmount && trade.DebitAmount != safe) problem = "金额不一致：检测值 " + trade.CheckAmount + "，扣款 " + trade.DebitAmount;
            else return;
            issues.Add(new ScriptIssue("疑点", trade.DebitLine, problem, trade.CheckLine, null));
        }

        /// <summary>
        /// Builds the hidden status bar shown during a version check: message, marquee progress and
        /// cancel button in one centred row.
        /// </summary>
        private Control BuildVersionCheckBar()
        {
            _versionCheckBar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 38, ColumnCount = 5, RowCount = 1, Visible = false, BackColor = SystemColors.Info, ForeColor = SystemColors.InfoText };
            // The two 50% columns on the outside fill the spare width equally, which centres the
            // three auto-size columns.
            _versionCheckBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (int i = 0; i < 3; i++) _versionCheckBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _versionCheckBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            _versionCheckStatus = new Label { AutoSize = true, Anchor = AnchorStyles.None };
            var progress = new ProgressBar { Width = 85, Height = 13, Anchor = AnchorStyles.None, Style = ProgressBarStyle.Marquee };
            _versionCheckCancel = new Button { Text = "取消", AutoSize = true, Anchor = AnchorStyles.None };
            _versionCheckBar.Controls.Add(_versionCheckStatus, 1, 0); _versionCheckBar.Controls.Add(progress, 2, 0); _versionCheckBar.Controls.Add(_versionCheckCancel, 3, 0);
            // Ticks five times a second so the elapsed time and scanned count stay current while
            // the scan runs elsewhere.
            _versionCheckTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _versionCheckTimer.Tick += (sender, e) => RefreshVersionCheckStatus();
            // The timer lives as long as the bar and is disposed with it.
            _versionCheckBar.Disposed += (sender, e) => _versionCheckTimer.Dispose();
            _versionCheckCancel.Click += (sender, e) =>
            {
                var check = _versionScriptCheck;
                if (check == null || check.IsCancellationRequested) return;
                // The button is disabled and the message is changed before Cancel, and the status
                // is refreshed at once, so the user sees the request before the scan stops.
                _versionCheckCancel.Enabled = false; _versionCheckMessage = "正在取消检查…"; check.Cancel(); RefreshVersionCheckStatus();
            };
            return _versionCheckBar;
        }

        private void RefreshVersionCheckStatus()
        {
            if (_versionCheckProgress == null) return;
            var elapsed = _versionCheckProgress.Clock.Elapsed;
            // Elapsed time is shown as whole minutes and two-digit seconds, so 75 seconds shows as
            // 1:15.
            _versionCheckStatus.Text = _versionCheckMessage + "  ·  " + (int)elapsed.TotalMinutes + ":" +
                elapsed.Seconds.ToString("00") + "  ·  已扫描 " + _versionCheckProgress.Scanned + " 个文件";
        }

        /// <summary>
        /// A null message hides the bar, stops the timer and drops the progress object. Any other
        /// message re-enables cancel (which an earlier cancel may have disabled) and shows the bar.
        /// </summary>
        private void ShowVersionCheckStatus(string message)
        {
            // Status updates can arrive after the form or bar is gone; they are ignored then.
            if (IsDisposed || Disposing || _versionCheckBar.IsDisposed) return;
            _versionCheckMessage = message;
            if (message == null) { _versionCheckTimer.Stop(); _versionCheckBar.Hide(); _versionCheckProgress = null; }
            else { _versionCheckCancel.Enabled = true; RefreshVersionCheckStatus(); _versionCheckBar.Show(); _versionCheckTimer.Start(); }
        }

        internal void CancelVersionScriptCheck()
        {
            // Clears the pending selection, cancels any running check and closes its results
            // window.
            _versionScriptSelection = null;
            // 立即关闭所有权: 可能正在进行的取消会等待界面线程返回，不能继续拥有文件系统结果。
            var check = _versionScriptCheck;
            _versionScriptCheck = null;
            if (check != null)
            {
                check.Cancel();
                ShowVersionCheckStatus(null);
            }
            var results = _versionScriptResults;
            _versionScriptResults = null;
            // The field is cleared before Close, so any close handler sees no current results
            // window.
            if (results != null && !results.IsDisposed) results.Close();
        }

        /// <summary>
        /// A selection is current if it equals the configured server folder, ignoring case, or both
        /// resolve to the same version root. A selection that resolves to no root only matches an
        /// equal string.
        /// </summary>
        private bool IsVersionScriptSelectionCurrent(string selection)
        {
            string current = _cfg.CurServerDir;
            if (string.Equals(selection, current, StringComparison.OrdinalIgnoreCase)) return true;
            string selectionRoot = ResolveSelectedVersionRoot(selection);
            return selectionRoot != null && string.Equals(selectionRoot,
                ResolveSelectedVersionRoot(current), StringComparison.OrdinalIgnoreCase);
        }

        private void CheckVersionScripts()
        {
            StartVersionScriptCheck(false);
        }

        /// <summary>
        /// Walks every file under the resolved version root and counts scanned, skipped and
        /// applicable files. It collects issues for files that look like scripts or, in drop-rate
        /// mode, lie under MonItems. Returns null when no root resolves.
        /// </summary>
        private VersionScriptScan ScanVersionScripts(string selection, bool dropRate, CancellationToken token, VersionCheckProgress progress)
        {
            token.ThrowIfCancellationRequested();
            string scanRoot = ResolveSelectedVersionRoot(selection);
            if (scanRoot == null) return null;
            // Root plus one separator, so Substring below gives a path relative to the root.
            string prefix = scanRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string monItems = Path.DirectorySeparatorChar + "MonItems" + Path.DirectorySeparatorChar;
            var result = new VersionScriptScan(scanRoot);
            // Labels are gathered only in script mode, across every file, to settle GOTO targets
            // after the whole tree has been read.
            var labels = dropRate ? null : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            VisitVersionScripts(scanRoot, token, path =>
            {
                Encoding encoding;
                string text = ReadTextFile(path, out encoding);
                // Text containing a NUL character is treated as binary and counted as skipped, not
                // scanned.
                if (text.IndexOf('\0') >= 0) { result.Skipped++; return; }
                // The shared progress object lets the status bar timer show the running count.
                progress.Scanned = ++result.Scanned;
                string relative = path.Substring(prefix.Length);
                if (!dropRate || (Path.DirectorySeparatorChar + relative)
                    .IndexOf(monItems, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    if (!HasVersionScriptStructure(text, dropRate, token)) return;
                }
                result.Applicable++;
                AddVersionScriptIssues(result, path, relative, text, dropRate, token, labels);
            }, () => result.Skipped++);
            // A GOTO reported as missing while reading an earlier file may have found its label in
            // a later one; such issues are removed once all labels are known.
            if (labels != null) result.Issues.RemoveAll(issue =>
            { token.ThrowIfCancellationRequested(); return issue.GotoTarget != null && labels.Contains(issue.GotoTarget); });
            // Sorted by relative path (ignoring case), then line, then problem text.
            result.Issues.Sort((a, b) =>
            {
                int comparison = StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath);
                if (comparison != 0) return comparison;
                comparison = a.Line.CompareTo(b.Line);
                return comparison != 0 ? comparison : StringComparer.Ordinal.Compare(a.Problem, b.Problem);
            });
            return result;
        }
    }
}
