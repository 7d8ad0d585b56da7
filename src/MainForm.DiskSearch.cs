/*
 * Finds and jumps to script section headers, and builds a disk file search tab and a
 * find-and-replace dialog for script files on disk. A GOTO jump first scans the source editor's
 * text line by line with FindScriptHeaders. If nothing is found there, it runs a cancellable
 * background scan of the selected version root, which also sees the current text of other open
 * tabs under that root. The search tab and the replace dialog both read their controls on the UI
 * thread, do the file work in Task.Run, and drop results once the inputs, tab or dialog no longer
 * match. Replace works in two steps: apply is enabled only after a preview whose query is still
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Only one jump search runs at a time. CancelGotoSearch ends any earlier search, and
        /// _gotoSearch marks the current one so that the finally block clears the status only for
        /// its own search.
        /// </summary>
        private async void GotoScript(TabPage source, string section)
        {
            CancelGotoSearch();
            var header = ScriptJumpHeader(section);
            var sourceText = _tabEditor[source].TextBox.Text;
            // The first matching header line in the source text wins. hit.Item1 is its character
            // offset, and the header length sets how much text is selected.
            foreach (var hit in FindScriptHeaders(sourceText, header, CancellationToken.None)) { FocusScriptJump(source, hit.Item1, header.Length); return; }
            // A null root means no version is selected, so the user is sent to pick one instead of
            // the disk scan running.
            var root = ResolveSelectedVersionRoot(_cfg.CurServerDir);
            if (root == null)
            {
                ShowVersionSelection();
                MessageBox.Show(this, "本脚本没有 " + header + "。请先选用版本，再按 F4 检索其他脚本。", "GOTO 跳转");
                return;
            }
            var sourcePath = _tabPath[source];
            // One trailing separator makes the prefix test match only paths inside the root. For
            // root "D:\Srv" or "D:\Srv\" the prefix is "D:\Srv\", so "D:\Srv2\a.txt" is left out.
            var rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The text of other open tabs under the root is copied here on the UI thread, keyed by
            // path without regard to case, so the worker searches what the editors hold rather
            // than what is saved.
            var buffers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var open in _tabPath)
                if (open.Key != source && open.Value != null && open.Value.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    buffers[open.Value] = _tabEditor[open.Key].TextBox.Text;
            var search = _gotoSearch = new CancellationTokenSource();
            // Run after the await and again after the user confirms. It checks that the form is
            // alive, that the source tab is still open with the same path and document name, that
            // its GOTO section still maps to the same header, and that the selected root has not
            // changed.
            Func<bool> canNavigate = () => !IsDisposed && TabLookup.FindTab(source) >= 0 && _centerTabs.TabPages.Contains(source) && source.Text.TrimEnd(' ', '*') == DocumentName(sourcePath) && _tabPath.GetValueOrDefault(source) == sourcePath &&
                _tabEditor.ContainsKey(source) && ScriptJumpHeader(GotoRequests.GetGotoSection(source.Name, source.Text)?.Section) == header && ResolveSelectedVersionRoot(_cfg.CurServerDir) == root;
            try
            {
                ShowGotoSearchStatus(header);
                // The token is also passed to Task.Run, so a cancel before the worker starts
                // raises OperationCanceledException, which the catch below swallows.
                var matches = await Task.Run(() => FindScriptJumpMatches(root, header, buffers, search.Token), search.Token);
                // A result that arrives after a cancel, or after the source tab or version changed,
                // is dropped without a message.
                if (search.IsCancellationRequested || !canNavigate()) return;
                ShowGotoSearchStatus(null);
                if (matches.Count == 0) { MessageBox.Show(this, "本脚本和当前版本的其他脚本中未找到 " + header + "。", "GOTO 跳转"); return; }
                // ConfirmGotoMatch may return null, which ends the jump with nothing opened.
                var target = ConfirmGotoMatch(header, matches);
                if (target != null && canNavigate()) OpenGotoMatch(target, header);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // A newer GotoScript call may already have replaced _gotoSearch. Only the search
                // that still owns the field resets it and the status line.
                if (ReferenceEquals(_gotoSearch, search)) { _gotoSearch = null; ShowGotoSearchStatus(null); }
                search.Dispose();
            }
        }

        /// <summary>
        /// Lazily yields (offset, line number) for every line whose text, after leading spaces and
        /// tabs, starts with header, compared without regard to case. For "a\r\n  [X]" and header
        /// "[x]" it yields (5, 2). Empty text yields nothing, and an empty header matches every
        /// line. The token is checked once per line, so a caller that stops at the first hit scans
        /// no further.
        /// </summary>
        internal static IEnumerable<Tuple<int, int>> FindScriptHeaders(string text, string header, CancellationToken token)
        {
            int lineNo = 1, cursor = 0;
            while (cursor < text.Length)
            {
                token.ThrowIfCancellationRequested();
                while (cursor < text.Length && (text[cursor] == ' ' || text[cursor] == '\t')) cursor++;
                // The length check keeps Compare from reading past the end of the text on a short
                // last line.
                if (text.Length - cursor >= header.Length && string.Compare(text, cursor, header, 0, header.Length, StringComparison.OrdinalIgnoreCase) == 0) yield return Tuple.Create(cursor, lineNo);
                while (cursor < text.Length && text[cursor] != '\n' && text[cursor] != '\r') cursor++;
                // A "\r\n" pair is consumed as one break, so lineNo advances once for it, just as
                // for a lone "\r" or "\n".
                if (cursor < text.Length && text[cursor] == '\r') { cursor++; if (cursor < text.Length && text[cursor] == '\n') cursor++; }
                else if (cursor < text.Length) cursor++;
                lineNo++;
            }
        }

        /// <summary>
        /// Shows the single search tab, reselecting it if it is already open. All wiring happens
        /// inside the try. If any step throws, the catch disposes the menu, removes and disposes
        /// the page, clears _diskSearchTab and rethrows, so no half-built tab stays in the tab
        /// control.
        /// </summary>
        private void ShowDiskSearch()
        {
            if (_diskSearchTab != null && _centerTabs.TabPages.Contains(_diskSearchTab)) { _centerTabs.SelectedTab = _diskSearchTab; return; }
            // Starts from _curPath, or from the default server folder when _curPath is null.
            var initialFolder = _curPath ?? ServerFolders.GetDefaultServerFolder();
            var page = _diskSearchTab = new TabPage("搜索");
            var label = new Label { Text = "目录", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Top = 8, Left = 12 };
            // The default follows the actively selected folder, but the user may
            // retarget the search before running.
            var folder = new TextBox { Text = initialFolder, Left = 56, Top = 5, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Width = 170 };
            var browse = new Button { Text = "...", Width = 30, Height = 22, Left = 230, Top = 5, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var keywordLabel = new Label { Text = "关键字", AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Left = 268, Top = 8 };
            var keyword = new TextBox { Left = 324, Top = 5, Width = 170, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            var byName = new CheckBox { Text = "文件名", Checked = true, Left = 500, Top = 7, Width = 62, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var byText = new CheckBox { Text = "文件内容", Left = 567, Top = 7, Width = 82, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var replace = new Button { Text = "替换...", Width = 62, Height = 22, Left = 654, Top = 5, Anchor = AnchorStyles.Right | AnchorStyles.Top };
            var search = new Button { Text = "搜索", Width = 54, Height = 22, Left = 500, Top = 31, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            // In VirtualMode, rows are built on demand from paths by RetrieveVirtualItem, so
            // VirtualListSize must stay in step with paths.Count.
            var results = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Left = 0, Top = 60, Width = 100, Height = 80, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom, VirtualMode = true };
            results.Columns.Add("文件名 (0)", 180); results.Columns.Add("完整路径", 320);
            // Both variables are captured by the handlers below. paths is replaced wholesale by
            // each search result, so every handler reads the current list through the closure.
            var defaultFolder = initialFolder; var paths = new List<string>();
            var resultMenu = new ContextMenuStrip();
            var copyPath = resultMenu.Items.Add("复制文件路径");
            // Disposes the context menu. It is handed to PageLifetime.TrackPage along with
            // stopSearch, and is also called directly if building the tab fails.
            EventHandler disposer = delegate { resultMenu.Dispose(); };
            try {
                replace.Click += delegate { ShowDiskReplace(folder.Text, keyword.Text); };
                // This panel intentionally follows newly opened/activated folders until
                // the user edits it. A manual edit makes it a deliberate search root.
                folder.TextChanged += delegate { if (folder.Text == defaultFolder || folder.Text.Length == 0) folder.Text = _curPath; defaultFolder = _curPath; };
                // The folder dialog opens at the typed folder, and cancelling it leaves the text
                // unchanged.
                browse.Click += delegate {
                    using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text, ShowNewFolderButton = false })
                        if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
                };
                // Copies the full path only when exactly one row is selected and its index lies
                // inside paths.
                Action copySelectedRowPath = delegate {
                    if (results.SelectedIndices.Count != 1) return;
                    int index = results.SelectedIndices[0];
                    if (index >= 0 && index < paths.Count) Clipboard.SetText(paths[index]);
                };
                results.ContextMenuStrip = resultMenu;
                results.KeyDown += delegate(object sender, KeyEventArgs e) {
                    // Ctrl+C copies the path, and SuppressKeyPress keeps the key from the list's
                    // default handling.
                    if (e.Control && e.KeyCode == Keys.C) { copySelectedRowPath(); e.Handled = e.SuppressKeyPress = true; }
                };
                // Recompute on every request.
                resultMenu.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e) { copyPath.Enabled = results.SelectedIndices.Count == 1; };
                copyPath.Click += delegate { copySelectedRowPath(); };
                results.RetrieveVirtualItem += delegate(object s, System.Windows.Forms.RetrieveVirtualItemEventArgs e) {
                    string path = paths[e.ItemIndex];
                    e.Item = new ListViewItem(new[] { Path.GetFileName(path), path });
                };
                // GetItemAt returns null for a click on empty space, and such a click is ignored.
                results.MouseDoubleClick += delegate(object s, MouseEventArgs e) { var it = results.GetItemAt(e.X, e.Y); if (it != null) OpenEditor(paths[it.Index], true); };
                // active is non-null only while a search runs. It serves both as the guard against
                // a second click and as the source that stopSearch cancels.
                CancellationTokenSource active = null;
                EventHandler stopSearch = delegate { if (active != null) active.Cancel(); };
                label.Parent = folder.Parent = browse.Parent = keywordLabel.Parent = keyword.Parent = byName.Parent = byText.Parent = replace.Parent = search.Parent = results.Parent = page;
                search.Click += async delegate {
                    if (active != null) return;
                    // The Click handler is async. Take the busy guard and read every
                    // control before the first await, never from the worker or later.
                    string rootText = folder.Text.Trim(), term = keyword.Text.Trim();
                    bool name = byName.Checked, content = byText.Checked;
                    // Both texts must be non-empty after trimming, and at least one search mode
                    // must be checked.
                    if (rootText.Length == 0 || term.Length == 0 || (!name && !content)) { MessageBox.Show(this, "请输入目录和关键字，并至少选择一种搜索方式。", "磁盘搜索"); return; }
                    active = new CancellationTokenSource(); var token = active.Token;
                    // Setting the list size to zero before clearing paths keeps the virtual list
                    // from asking for rows that are gone.
                    search.Enabled = false; search.Text = "搜索中"; results.VirtualListSize = 0; paths.Clear();
                    try {
                        // No token is passed to Task.Run here, so a search is cancelled only when
                        // SearchDiskFiles observes the token.
                        var result = await Task.Run(() => SearchDiskFiles(rootText, term, name, content, token));
                        // A cancelled search leaves the list empty, because its size was already
                        // set to zero above.
                        if (!token.IsCancellationRequested) { paths = result; results.VirtualListSize = paths.Count; results.Columns[0].Text = "文件名 (" + paths.Count + ")"; }
                    } catch (OperationCanceledException) {
                    } catch (Exception ex) { if (!token.IsCancellationRequested) MessageBox.Show(this, ex.Message, "磁盘搜索"); }
                    finally {
                        active.Dispose(); active = null;
                        // The page may have been disposed during the await, so the button is
                        // touched only while the page is alive.
                        if (!page.IsDisposed) { search.Enabled = true; search.Text = "搜索"; }
                    }
                };
                _centerTabs.TabPages.Add(page); _centerTabs.SelectedTab = page;
                _pageLifetimes[page] = PageLifetime.TrackPage(page, disposer, stopSearch);
            } catch {
                disposer(page, EventArgs.Empty);
                if (_centerTabs.TabPages.Contains(page)) _centerTabs.TabPages.Remove(page);
                if (ReferenceEquals(_diskSearchTab, page)) _diskSearchTab = null;
                page.Dispose();
                throw;
            }
        }

        // Preview and apply deliberately take an immutable input snapshot. If the
        // query or any result state changes while a background scan is running, the
        // result is discarded rather than applied against different conditions.
        private void ShowDiskReplace(string rootPath, string findText)
        {
            // The using block disposes the modal dialog once ShowDialog returns, and all the state
            // below belongs to this one dialog.
            using (var dialog = new Form { Text = "磁盘替换", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(900, 560), ShowInTaskbar = false })
            {
                new Label { Text = "目录", AutoSize = true, Left = 12, Top = 15, Parent = dialog };
                var root = new TextBox { Text = rootPath, Left = 96, Top = 12, Width = 640, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Parent = dialog };
                new Label { Text = "查找", AutoSize = true, Left = 12, Top = 49, Parent = dialog };
                var find = new TextBox { Text = findText, Left = 96, Top = 46, Width = 640, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Parent = dialog };
                new Label { Text = "替换为", AutoSize = true, Left = 12, Top = 83, Parent = dialog };
                var replacement = new TextBox { Text = "", Left = 96, Top = 80, Width = 640, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Parent = dialog };
                int top = 114;
                new Label { Text = "扩展名", AutoSize = true, Left = 154, Top = top + 3, Parent = dialog };
                var extensions = new TextBox { Text = "txt", Left = 210, Top = top, Width = 130, Anchor = AnchorStyles.Left | AnchorStyles.Top, Parent = dialog };
                var browse = new Button { Text = "...", Width = 30, Left = 746, Top = 12, Anchor = AnchorStyles.Right | AnchorStyles.Top, Parent = dialog };
                var backup = new CheckBox { Text = "写入时保留 .bak", Left = 12, Top = top, Width = 132, Checked = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Parent = dialog };
                var summary = new Label { Left = 356, Top = top + 3, Width = 520, Text = "先预览替换结果。", Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top, Parent = dialog };
                var list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Left = 12, Top = top + 34, Width = 876, Height = 366, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom, VirtualMode = true, Parent = dialog };
                list.Columns.Add("文件", 440); list.Columns.Add("命中", 70); list.Columns.Add("状态", 110); list.Columns.Add("说明", 220);
                var rows = new List<DiskReplaceRow>();
                list.RetrieveVirtualItem += delegate(object s, RetrieveVirtualItemEventArgs e) {
                    DiskReplaceRow row = rows[e.ItemIndex];
                    e.Item = new ListViewItem(new[] { row.Path, row.Hits == 0 ? "" : row.Hits.ToString(), row.State, row.Detail });
                };
                // Setting VirtualListSize to zero before swapping rows keeps the list from asking
                // for an index that the new list lacks.
                Action<List<DiskReplaceRow>> display = result => {
                    list.VirtualListSize = 0;
                    rows = result;
                    list.VirtualListSize = rows.Count;
                };
                var preview = new Button { Text = "预览", Width = 72, Left = 626, Top = 525, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Parent = dialog };
                var apply = new Button { Text = "应用替换", Width = 86, Left = 704, Top = 525, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Enabled = false, Parent = dialog };
                var close = new Button { Text = "关闭", Width = 72, Left = 790, Top = 525, Anchor = AnchorStyles.Right | AnchorStyles.Bottom, DialogResult = DialogResult.Cancel, Parent = dialog };
                // Editing any of these inputs, or toggling backup, throws away a finished preview.
                var inputs = new[] { root, find, replacement, extensions };
                browse.Click += delegate {
                    using (var folder = new FolderBrowserDialog { SelectedPath = root.Text, ShowNewFolderButton = false })
                        if (folder.ShowDialog(dialog) == DialogResult.OK) root.Text = folder.SelectedPath;
                };
                // pending holds the query of the last preview that was kept, and apply is allowed
                // only while it is set. busy blocks closing while a scan or commit runs.
                DiskReplaceQuery pending = null; bool busy = false;
                dialog.FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
                // Returns early when no preview is pending, so repeated edits clear the list only
                // once.
                EventHandler invalidate = delegate {
                    if (pending == null) return;
                    pending = null; apply.Enabled = false; display(new List<DiskReplaceRow>()); summary.Text = "条件已修改，请重新预览。";
                };
                foreach (TextBox input in inputs) input.TextChanged += invalidate;
                backup.CheckedChanged += invalidate;
                Action<bool> setBusy = delegate(bool value) {
                    busy = value;
                    foreach (TextBox input in inputs) input.Enabled = !value;
                    browse.Enabled = backup.Enabled = preview.Enabled = close.Enabled = !value;
                    // Apply stays off unless a preview is pending and at least one row is waiting
                    // to be replaced.
                    apply.Enabled = !value && pending != null && rows.Exists(delegate(DiskReplaceRow row) { return row.State == "待替换"; });
                };
                preview.Click += async delegate {
                    // pending is cleared first, so an earlier preview cannot be applied while this
                    // one runs.
                    setBusy(true); pending = null;
                    try {
                    // The query validates its inputs, so a bad one is reported by the catch below.
                    var query = new DiskReplaceQuery(root.Text.Trim(), find.Text.Trim(), replacement.Text, extensions.Text.Trim());
                    // The paths of tabs with unsaved edits are gathered on the UI thread and
                    // handed to the scan.
                    var open = new HashSet<string>(UnsavedTabPaths(), StringComparer.OrdinalIgnoreCase);
                        var result = await Task.Run(() => ScanDiskReplace(query, open));
                        // The result is kept only if both forms are alive, pending is still null,
                        // and the current inputs equal the query's snapshot under
                        // DiskReplaceQuery's equality. Otherwise the rows are dropped without a
                        // message.
                        if (IsDisposed || dialog.IsDisposed || pending != null || !object.Equals(query.Snapshot(), new DiskReplaceQuery(root.Text.Trim(), find.Text.Trim(), replacement.Text, extensions.Text.Trim()))) return;
                        display(result); pending = query;
                        int changed = result.Count(delegate(DiskReplaceRow row) { return row.State == "待替换"; });
                        summary.Text = "扫描 " + result.Count + " 个脚本文件，" + changed + " 个可替换。";
                        apply.Enabled = changed != 0;
                    } catch (OperationCanceledException) { summary.Text = "预览已取消。"; }
                    catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "磁盘替换"); }
                    finally { if (!dialog.IsDisposed) setBusy(false); }
                };
                apply.Click += async delegate {
                    if (pending == null || MessageBox.Show(dialog, "将修改预览中的 " + rows.Count(delegate(DiskReplaceRow row) { return row.State == "待替换"; }) + " 个磁盘脚本文件。继续？", "磁盘替换", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                    // The plan is copied and the backup choice read before setBusy and the await,
                    // so the commit works from what the user confirmed.
                    var query = pending; var plan = rows.ToList(); bool keepBackup = backup.Checked; setBusy(true);
                    // The unsaved tab paths are gathered again just before the commit. The same
                    // set is passed to CommitDiskReplace and then to ReloadDiskFileTabs.
                    var open = new HashSet<string>(UnsavedTabPaths(), StringComparer.OrdinalIgnoreCase);
                    try {
                        var result = await Task.Run(() => CommitDiskReplace(query, plan, open, keepBackup));
                        // If pending changed during the commit, the result is not shown and the
                        // tabs are not reloaded.
                        if (IsDisposed || dialog.IsDisposed || !object.Equals(pending, query)) return;
                        display(result);
                        ReloadDiskFileTabs(open);
                        int done = result.Count(delegate(DiskReplaceRow row) { return row.State == "已替换"; });
                        // Skipped rows are counted from the plan, meaning rows that were never
                        // waiting, while the waiting rows the commit skipped or failed come from
                        // its result.
                        int skipped = plan.Count(delegate(DiskReplaceRow row) { return row.State != "待替换"; });
                        // Example: a plan of 5 rows has 3 waiting and 2 not, so skipped is 2. If
                        // the result has 2 replaced rows and 3 others, failed is 3 - 2 = 1, and
                        // the summary reports 2 done and 3 skipped or failed.
                        int failed = result.Count(delegate(DiskReplaceRow row) { return row.State != "已替换"; }) - skipped;
                        summary.Text = "已完成 " + done + " 个；跳过/失败 " + (skipped + failed) + " 个。";
                        // Clearing pending after a commit means another apply needs a fresh
                        // preview.
                        pending = null; apply.Enabled = false;
                    } catch (OperationCanceledException) { summary.Text = "应用已取消。"; }
                    catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "磁盘替换"); }
                    finally { if (!dialog.IsDisposed) setBusy(false); }
                };
                // Blocks until the dialog closes, which busy prevents while work is running.
                dialog.ShowDialog(this);
            }
        }
    }
}
