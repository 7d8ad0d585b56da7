using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out DiskReplaceFileInfo info);

        // === File identity and protection ===

        /// <summary>
        /// Opens the file for reading with the given share flags (1 read, 2 write, 4 delete). A
        /// link or folder is opened itself, not followed, so its attributes tell what it is. The
        /// handle lives until the caller disposes it.
        /// </summary>
        private static SafeFileHandle OpenDiskReplaceFile(string path, uint share)
        {
            SafeFileHandle handle = UpdatePackage.CreateFileW(path, 0x80000000U, share, IntPtr.Zero, 3U, 0x02200000U, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        private static DiskReplaceFileInfo ReadDiskReplaceInfo(SafeFileHandle handle)
        {
            DiskReplaceFileInfo info;
            if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return info;
        }

        private static byte[] ReadDiskReplaceBytes(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Why the file must not be rewritten, or null: folders, links, read-only files, files
        /// with more than one name, and files that an editor tab holds.
        /// </summary>
        private static string DiskReplaceProtection(DiskReplaceFileInfo info, HashSet<DiskReplaceIdentity> blocked)
        {
            if ((info.Attributes & FileAttributes.Directory) != 0) return "是文件夹";
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return "是链接";
            if ((info.Attributes & FileAttributes.ReadOnly) != 0) return "只读文件";
            if (info.Links > 1) return "文件有多个硬链接";
            if (blocked != null && blocked.Contains(info.Identity)) return "文件已在编辑器标签中打开";
            return null;
        }

        private static HashSet<DiskReplaceIdentity> DiskReplaceTabIdentities(IEnumerable<string> paths)
        {
            HashSet<DiskReplaceIdentity> identities = new HashSet<DiskReplaceIdentity>();
            foreach (string path in paths)
            {
                try { using (SafeFileHandle handle = OpenDiskReplaceFile(path, 7)) identities.Add(ReadDiskReplaceInfo(handle).Identity); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (Win32Exception) { }
            }
            return identities;
        }

        // === Disk replace ===

        // Paths of tabs with unsaved edits: a replace leaves those files alone.
        private IEnumerable<string> UnsavedTabPaths()
        {
            foreach (KeyValuePair<TabPage, string> tab in _tabPath)
                if (tab.Value != null && _tabDirty[tab.Key]) yield return tab.Value;
        }

        private HashSet<string> SnapshotDiskReplaceTabs()
        {
            return new HashSet<string>(UnsavedTabPaths(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reopens every clean tab whose file changed on disk; the paths given are left alone.
        /// </summary>
        private void ReloadDiskFileTabs(HashSet<string> keep)
        {
            foreach (TabPage page in new List<TabPage>(_tabPath.Keys))
                if (_tabPath[page] != null && !keep.Contains(_tabPath[page]) && !_tabDirty[page]) CheckDisk(page, true);
        }

        /// <summary>
        /// Lists every file under the root with one of the query's extensions, with its hit count
        /// and whether it can be replaced. Nothing is written.
        /// </summary>
        private List<DiskReplaceRow> ScanDiskReplace(DiskReplaceQuery query, HashSet<string> open)
        {
            if (!Directory.Exists(query.Root)) throw new DirectoryNotFoundException("目录不存在：" + query.Root);
            HashSet<DiskReplaceIdentity> blocked = DiskReplaceTabIdentities(open);
            List<DiskReplaceRow> rows = new List<DiskReplaceRow>();
            Stack<string> pending = new Stack<string>();
            pending.Push(query.Root);
            while (pending.Count != 0)
            {
                string directory = pending.Pop();
                string[] files, children;
                try
                {
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { rows.Add(new DiskReplaceRow(directory, "跳过", "目录链接")); continue; }
                    files = Directory.GetFiles(directory); children = Directory.GetDirectories(directory);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { rows.Add(new DiskReplaceRow(directory, "失败", ex.Message)); continue; }
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                    if (query.Extensions.Contains(Path.GetExtension(path))) rows.Add(PreviewDiskReplace(query, path, blocked));
                for (int i = children.Length - 1; i >= 0; i--) pending.Push(children[i]);
            }
            return rows;
        }

        private static int CountHits(string text, string find)
        {
            int hits = 0;
            for (int at = text.IndexOf(find, StringComparison.Ordinal); at >= 0; at = text.IndexOf(find, at + find.Length, StringComparison.Ordinal)) hits++;
            return hits;
        }

        private static DiskReplaceRow PreviewDiskReplace(DiskReplaceQuery query, string path, HashSet<DiskReplaceIdentity> blocked)
        {
            try
            {
                using (SafeFileHandle handle = OpenDiskReplaceFile(path, 1))
                {
                    DiskReplaceFileInfo info = ReadDiskReplaceInfo(handle);
                    string reason = DiskReplaceProtection(info, blocked);
                    if (reason != null) return new DiskReplaceRow(path, "跳过", reason);
                    byte[] bytes;
                    using (FileStream stream = new FileStream(handle, FileAccess.Read)) bytes = ReadDiskReplaceBytes(stream);
                    TextDecoding decoding = DecodeText(bytes);
                    if (decoding.Text.IndexOf('\0') >= 0) return new DiskReplaceRow(path, "跳过", "不是文本文件");
                    if (decoding.NeedsConfirmation) return new DiskReplaceRow(path, "跳过", "编码无法确认，不能无损改写");
                    int hits = CountHits(decoding.Text, query.Find);
                    if (hits == 0) return new DiskReplaceRow(path, "跳过", "未找到");
                    return new DiskReplaceRow(path, "待替换", EncodingLabel(decoding.Encoding), hits) { Digest = DiskDigest(bytes), Identity = info.Identity };
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is System.Security.SecurityException)
            {
                return new DiskReplaceRow(path, "失败", ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the rows still waiting, each only if it is the same file with the same bytes
        /// the preview saw. The new text goes to a temporary file beside it, which then replaces
        /// the original, keeping it as .bak when asked.
        /// </summary>
        private List<DiskReplaceRow> CommitDiskReplace(DiskReplaceQuery query, List<DiskReplaceRow> plan, HashSet<string> open, bool keepBackup)
        {
            HashSet<DiskReplaceIdentity> blocked = DiskReplaceTabIdentities(open);
            List<DiskReplaceRow> result = new List<DiskReplaceRow>(plan.Count);
            foreach (DiskReplaceRow row in plan)
            {
                if (row.State != "待替换") { result.Add(row); continue; }
                DiskReplaceRow done = new DiskReplaceRow(row.Path, "失败", "", row.Hits);
                result.Add(done);
                string temporary = null;
                try
                {
                    using (SyncLocks locks = new SyncLocks())
                    {
                        locks.Pin(Path.GetDirectoryName(row.Path), false);
                        using (SafeFileHandle handle = OpenDiskReplaceFile(row.Path, 5))
                        {
                            DiskReplaceFileInfo info = ReadDiskReplaceInfo(handle);
                            string reason = DiskReplaceProtection(info, blocked);
                            if (reason != null) { done.State = "跳过"; done.Detail = reason; continue; }
                            byte[] bytes;
                            using (FileStream stream = new FileStream(handle, FileAccess.Read)) bytes = ReadDiskReplaceBytes(stream);
                            if (!info.Identity.Equals(row.Identity) || DiskDigest(bytes) != row.Digest) { done.State = "跳过"; done.Detail = "预览后文件已变化，请重新预览"; continue; }
                            TextDecoding decoding = DecodeText(bytes);
                            Encoding encoding = (Encoding)decoding.Encoding.Clone();
                            encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
                            byte[] updated = EncodeDiskReplacement(encoding, decoding.Text.Replace(query.Find, query.Replacement));
                            temporary = Path.Combine(Path.GetDirectoryName(row.Path), Guid.NewGuid().ToString("N") + ".tmp");
                            using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                output.Write(updated, 0, updated.Length);
                                output.Flush(true);
                            }
                        }
                        File.Replace(temporary, row.Path, keepBackup ? row.Path + ".bak" : null);
                        temporary = null;
                        done.State = "已替换"; done.Detail = keepBackup ? "原文件已存为 .bak" : "";
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is System.Security.SecurityException || ex is EncoderFallbackException)
                {
                    done.Detail = ex.Message;
                }
                finally { if (temporary != null && File.Exists(temporary)) File.Delete(temporary); }
            }
            return result;
        }

        // The state of the replace dialog that DiskReplaceScope drives.
        private sealed partial class DiskReplaceScope
        {
            internal DiskReplaceQuery pending;
            internal Action<List<DiskReplaceRow>> display;
            internal Action<bool> setBusy;
            internal DiskReplaceWindow window;
            internal MainForm owner;
            internal TextBox root, find, replacement, extensions;
            internal CheckBox backup;
            internal Label summary;
            internal List<DiskReplaceRow> rows = new List<DiskReplaceRow>();
        }

        private sealed class DiskReplaceWindow
        {
            internal Form dialog;
        }

        private sealed class DiskReplacePreviewJob
        {
            internal DiskReplaceScope scope;
            internal DiskReplaceWindow window;
            internal DiskReplaceQuery query;
            internal HashSet<string> open;
            internal List<DiskReplaceRow> Scan() { return scope.owner.ScanDiskReplace(query, open); }
        }

        private sealed class DiskReplacePlan
        {
            internal DiskReplaceQuery query;
            internal List<DiskReplaceRow> rows;
            internal bool keepBackup;
        }

        private sealed class DiskReplaceCommitJob
        {
            internal DiskReplacePlan plan;
            internal DiskReplaceScope scope;
            internal DiskReplaceWindow window;
            internal HashSet<string> open;
            internal List<DiskReplaceRow> Commit() { return scope.owner.CommitDiskReplace(plan.query, plan.rows, open, plan.keepBackup); }
        }

        // === Script checks ===

        /// <summary>
        /// Calls visit for every script file under the version's script folders; links and
        /// unreadable entries are counted through skipped instead.
        /// </summary>
        private void VisitVersionScripts(string root, CancellationToken token, Action<string> visit, Action skipped)
        {
            string envir = EnvirDirectory(root);
            foreach (string folder in VersionScriptDirectories)
            {
                Stack<string> pending = new Stack<string>();
                string start = Path.Combine(envir, folder);
                if (Directory.Exists(start)) pending.Push(start);
                while (pending.Count != 0)
                {
                    token.ThrowIfCancellationRequested();
                    string directory = pending.Pop();
                    string[] entries;
                    try
                    {
                        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { skipped(); continue; }
                        entries = Directory.GetFileSystemEntries(directory);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { skipped(); continue; }
                    Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
                    foreach (string entry in entries)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            FileAttributes attributes = File.GetAttributes(entry);
                            if ((attributes & FileAttributes.Directory) != 0) { pending.Push(entry); continue; }
                            if (!IsScriptFile(entry)) continue;
                            if ((attributes & FileAttributes.ReparsePoint) != 0) { skipped(); continue; }
                            visit(entry);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) { skipped(); }
                    }
                }
            }
        }

        // A script has at least one [@label] line; a drop list has a #CHILD group.
        private static bool HasVersionScriptStructure(string text, bool dropRate, CancellationToken token)
        {
            using (StringReader reader = new StringReader(text))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    token.ThrowIfCancellationRequested();
                    string code = ScriptCode(line.TrimStart('\uFEFF'));
                    if (dropRate ? IsDropRateChild(code) : ScriptHeader.IsMatch(code) || ScriptUnclosedHeader.IsMatch(code)) return true;
                }
            return false;
        }

        private static void AddVersionScriptIssues(VersionScriptScan result, string path, string relative, string text, bool dropRate, CancellationToken token, HashSet<string> labels)
        {
            string digest = null;
            if (dropRate)
            {
                foreach (DropRateIssue issue in CheckDropRateText(path, text, token))
                {
                    if (digest == null) digest = DiskDigest(File.ReadAllBytes(path));
                    result.Issues.Add(new VersionScriptIssue(path, relative, digest, "错误", issue.Line, issue.Problem));
                }
                return;
            }
            foreach (ScriptIssue issue in CheckScriptText(text, token, labels))
            {
                if (digest == null) digest = DiskDigest(File.ReadAllBytes(path));
                result.Issues.Add(new VersionScriptIssue(path, relative, digest, issue.Level, issue.Line, issue.Problem, issue.RelatedLine, issue.GotoTarget));
            }
        }

        /// <summary>
        /// The problem of a drop entry such as "1/100 物品名", or null when it is well formed.
        /// </summary>
        private static string CheckDropEntry(string line)
        {
            System.Text.RegularExpressions.Match rate = DropEntryRate.Match(line);
            if (!rate.Success) return "缺少 /";
            if (rate.Groups[2].Value.IndexOf('／') >= 0) return "使用了全角 ／";
            if (rate.Groups[2].Value.Length != 1) return "重复的 /";
            int numerator, denominator;
            if (!int.TryParse(rate.Groups[1].Value, out numerator) || numerator <= 0) return "爆率分子不是正整数";
            if (!int.TryParse(rate.Groups[3].Value, out denominator) || denominator <= 0) return "爆率分母不是正整数";
            if (numerator > denominator) return "爆率大于 1";
            if (line.Substring(rate.Length).Trim().Length == 0) return "缺少物品名";
            return null;
        }

        private void ShowVersionScriptResults(VersionScriptScan scan, string title, string selection)
        {
            string counts = "扫描 " + scan.Scanned + " 个文件，检查 " + scan.Applicable + " 个" + (scan.Skipped == 0 ? "" : "，跳过 " + scan.Skipped + " 项");
            if (scan.Issues.Count == 0)
            {
                _versionScriptSelection = null;
                MessageBox.Show(this, "未发现问题。\n" + counts + "。", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Form dialog = new Form { Text = title + " - " + scan.Root, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(860, 360), MinimumSize = new Size(520, 240), ShowInTaskbar = false };
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add("文件", 300); list.Columns.Add("行号", 60); list.Columns.Add("级别", 60); list.Columns.Add("问题", 420);
            foreach (VersionScriptIssue issue in scan.Issues)
                list.Items.Add(new ListViewItem(new[] { issue.RelativePath, issue.Line.ToString(), issue.Level, issue.Problem + (issue.RelatedLine == 0 ? "" : "（相关行 " + issue.RelatedLine + "）") }) { Tag = issue });
            Label note = new Label { Dock = DockStyle.Top, Height = 22, Text = counts + "，发现 " + scan.Issues.Count + " 个问题。双击跳转。", TextAlign = ContentAlignment.MiddleLeft };
            Button jump = new Button { Text = "跳转到选中行", AutoSize = true }, close = new Button { Text = "关闭", AutoSize = true };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            buttons.Controls.AddRange(new Control[] { jump, close });
            dialog.Controls.Add(list); dialog.Controls.Add(note); dialog.Controls.Add(buttons);
            dialog.CancelButton = close;
            close.Click += delegate { dialog.Close(); };
            jump.Click += delegate { if (list.SelectedItems.Count == 1) JumpToVersionScriptIssue(dialog, (VersionScriptIssue)list.SelectedItems[0].Tag); };
            list.ItemActivate += delegate { jump.PerformClick(); };
            list.Items[0].Selected = list.Items[0].Focused = true;
            _versionScriptResults = dialog;
            dialog.FormClosed += delegate { if (_versionScriptResults == dialog) { _versionScriptResults = null; _versionScriptSelection = null; } };
            dialog.Show(this);
        }

        private void JumpToVersionScriptIssue(Form dialog, VersionScriptIssue issue)
        {
            try
            {
                if (DiskDigest(File.ReadAllBytes(issue.Path)) != issue.Digest &&
                    MessageBox.Show(dialog, "文件在检查后已修改，行号可能不准。仍要打开？", dialog.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { MessageBox.Show(dialog, "无法读取文件：" + ex.Message, dialog.Text); return; }
            OpenEditor(issue.Path, false);
            string current;
            if (_centerTabs.SelectedTab == null || !_tabPath.TryGetValue(_centerTabs.SelectedTab, out current) || !SamePath(current, issue.Path)) return;
            SelectLogicalLine(CurTextBox, CurTextBox.Text, issue.Line);
        }

        // === 变量占用 ===

        /// <summary>
        /// The numbers a kind can take in the engine. Named kinds (N$, S$) have no range.
        /// </summary>
        private static int QueryNumberLimit(string engine, string type, out int min)
        {
            bool lf = engine == "翎风";
            min = 0;
            switch (type)
            {
                case "P": case "D": case "M": case "I": case "J": case "Z": return 99;
                case "N": case "S": case "G": case "A": return 999;
                case "U": case "T": return lf ? 499 : 254;
                case FlagType: min = lf ? 1 : 0; return lf ? 65535 : 1999;
                case ButtonType: return 999;
                case IconType: return lf ? 99 : 49;
                case TimerType: case TimerExType: min = 1; return 99;
                case ItemType: return 999;
                default: min = 1; return 0;
            }
        }

        // === F4: labels in other scripts ===

        private static string ScriptJumpHeader(string section)
        {
            return section == null ? null : "[" + section + "]";
        }

        private List<GotoMatch> FindScriptJumpMatches(string root, string header, Dictionary<string, string> buffers, CancellationToken token)
        {
            List<GotoMatch> matches = new List<GotoMatch>();
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            VisitVersionScripts(root, token, path =>
            {
                Encoding encoding;
                string text;
                if (!buffers.TryGetValue(path, out text)) text = ReadTextFile(path, out encoding);
                foreach (Tuple<int, int> hit in FindScriptHeaders(text, header, token))
                    matches.Add(new GotoMatch(path, path.Substring(prefix.Length), hit.Item2));
            }, () => { });
            return matches;
        }

        private GotoMatch ConfirmGotoMatch(string header, List<GotoMatch> matches)
        {
            using (Form dialog = new Form { Text = "GOTO 跳转：" + header, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 260), ShowInTaskbar = false, MinimizeBox = false })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                foreach (GotoMatch match in matches) list.Items.Add(match);
                list.SelectedIndex = 0;
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = QuickButton(buttons, "取消"), open = QuickButton(buttons, "打开");
                open.DialogResult = DialogResult.OK;
                dialog.Controls.Add(list);
                dialog.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = "在其他脚本中找到 " + matches.Count + " 处，选择要打开的位置：" });
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = open; dialog.CancelButton = cancel;
                list.DoubleClick += delegate { dialog.DialogResult = DialogResult.OK; };
                return dialog.ShowDialog(this) == DialogResult.OK ? list.SelectedItem as GotoMatch : null;
            }
        }

        private void OpenGotoMatch(GotoMatch match, string header)
        {
            OpenEditor(match.Path, false);
            TabPage page = _centerTabs.SelectedTab;
            string path;
            if (page == null || !_tabPath.TryGetValue(page, out path) || !SamePath(path, match.Path)) return;
            foreach (Tuple<int, int> hit in FindScriptHeaders(_tabEditor[page].TextBox.Text, header, CancellationToken.None))
            { FocusScriptJump(page, hit.Item1, header.Length); return; }
            MessageBox.Show(this, match.RelativePath + " 中已没有 " + header + "。", "GOTO 跳转");
        }

        private void ShowGotoSearchStatus(string header)
        {
            if (IsDisposed || _gotoSearchStatus == null) return;
            if (_gotoSearchStatus.Tag == null)
            {
                _gotoSearchStatus.Tag = header;
                _gotoSearchStatus.Click += delegate { CancelGotoSearch(); };
            }
            _gotoSearchStatus.Text = header == null ? "" : "正在其他脚本中查找 " + header + "…（点此取消）";
            _gotoSearchStatus.IsLink = header != null;
            _gotoSearchStatus.Visible = _gotoSearchProgress.Visible = header != null;
        }

        private void CancelGotoSearch()
        {
            CancellationTokenSource search = _gotoSearch;
            _gotoSearch = null;
            if (search != null) search.Cancel();
            ShowGotoSearchStatus(null);
        }

        // === F3: the file or section a line names ===

        private void JumpToTarget(TabPage page, string line, int column)
        {
            string file, section, reason, creationRoot;
            F3Target.CreationKind kind;
            if (!F3Target.TryResolve(_tabPath[page], line, column, _cfg.CurServerDir, _cfg.Engine, _cfg.EspEnabled, out file, out section, out reason, out creationRoot, out kind))
            {
                if (reason != null) MessageBox.Show(this, reason, "F3 跳转", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (file == null) { StartGotoScript(page, section); return; }
            if (creationRoot != null)
            {
                if (MessageBox.Show(this, "目标文件不存在：\n" + file + "\n\n是否创建？", "F3 跳转", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    string text = kind == F3Target.CreationKind.TextFile || section == null ? "" : "[" + section + "]\r\n";
                    using (FileStream stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
                    {
                        byte[] bytes = (_cfg.SaveEncoding == ConfigManager.EncodingUtf8 ? new UTF8Encoding(false) : Encoding.GetEncoding(936)).GetBytes(text);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { MessageBox.Show(this, "无法创建文件：" + ex.Message, "F3 跳转"); return; }
            }
            OpenEditor(file, true);
            TabPage target = _centerTabs.SelectedTab;
            string opened;
            if (section == null || target == null || !_tabPath.TryGetValue(target, out opened) || !SamePath(opened, Path.GetFullPath(file))) return;
            string header = ScriptJumpHeader(section);
            foreach (Tuple<int, int> hit in FindScriptHeaders(_tabEditor[target].TextBox.Text, header, CancellationToken.None))
            { FocusScriptJump(target, hit.Item1, header.Length); return; }
            _lblItems.Text = Path.GetFileName(file) + " 中没有 " + header + "。";
        }
    }
}
