/*
 * Keeps the explorer pane in step with the disk and runs its file operations. SyncDirectoryWatches
 * puts a FileSystemWatcher on the current folder and on each expanded tree directory. Watcher
 * events, raised on other threads, only set a shared Changed flag. RefreshChangedDirectories reads
 * and clears those flags on the UI side, refreshes the affected tree branches and the file list,
 * then syncs the watch set again. RefreshList rebuilds the list from disk with the current filter
 * and sort, keeping selection, focus and scroll position. Rename and delete check
 * CanModifyResourceFile both before and after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.Threading;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the set of watched directories from the current path plus every expanded tree
        /// directory. Watches whose path is still wanted are kept and only get their tree node
        /// updated. The rest are disposed. Watchers are created only for paths that are new.
        /// </summary>
        private void SyncDirectoryWatches()
        {
            if (IsDisposed || Disposing) return;

            Dictionary<string, TreeNode> expanded = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            // The current path is entered with a null node so it is watched even when no tree node
            // shows it.
            if (!string.IsNullOrEmpty(_curPath)) expanded[_curPath] = null;
            AddExpandedDirectories(_navTree.Nodes, expanded);

            // The keys are copied first because RemoveDirectoryWatch changes the dictionary during
            // the loop.
            foreach (string path in new List<string>(_directoryWatches.Keys))
            {
                TreeNode branch;
                // A matched path is taken out of expanded, so the next loop creates watchers only
                // for paths that have none yet.
                if (expanded.TryGetValue(path, out branch)) { _directoryWatches[path].Branch = branch; expanded.Remove(path); }
                else RemoveDirectoryWatch(path);
            }
            foreach (KeyValuePair<string, TreeNode> entry in expanded)
            {
                DirectoryWatch watch = new DirectoryWatch { Branch = entry.Value };
                try
                {
                    // A watcher is created only when IsPlainDirectory accepts the path. On any listed
                    // failure the half-built watcher is disposed and the path stays unwatched
                    // until a later sync.
                    if (!IsPlainDirectory(entry.Key)) continue;
                    // Subdirectories are excluded because each expanded directory gets its own
                    // watch.
                    watch.Watcher = new FileSystemWatcher(entry.Key)
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
                    };
                    // Events arrive on thread-pool threads. CompareExchange sets 1 only when the
                    // flag is 0, so an Error mark of 2 is never lowered back to 1.
                    watch.Watcher.Created += (s, a) => Interlocked.CompareExchange(ref watch.Changed, 1, 0);
                    watch.Watcher.Deleted += (s, a) => Interlocked.CompareExchange(ref watch.Changed, 1, 0);
                    watch.Watcher.Changed += (s, a) => Interlocked.CompareExchange(ref watch.Changed, 1, 0);
                    watch.Watcher.Renamed += (s, a) => Interlocked.CompareExchange(ref watch.Changed, 1, 0);
                    // Exchange forces 2. RefreshChangedDirectories drops a watch marked this way,
                    // and the next sync may create a fresh one.
                    watch.Watcher.Error += (s, a) => Interlocked.Exchange(ref watch.Changed, 2);
                    watch.Watcher.EnableRaisingEvents = true;
                    // The watch is registered only after raising events succeeded. A failure above
                    // therefore leaves the dictionary unchanged.
                    _directoryWatches.Add(entry.Key, watch);
                }
                catch (IOException) { if (watch.Watcher != null) watch.Watcher.Dispose(); }
                catch (UnauthorizedAccessException) { if (watch.Watcher != null) watch.Watcher.Dispose(); }
                catch (ArgumentException) { if (watch.Watcher != null) watch.Watcher.Dispose(); }
                catch (System.Security.SecurityException) { if (watch.Watcher != null) watch.Watcher.Dispose(); }
            }
            // The refresh object runs only while at least one directory is watched.
            _directoryRefresh.Enabled = _directoryWatches.Count != 0;
        }

        /// <summary>
        /// Indexes the dictionary directly, so the path must be a current key. Both callers pass
        /// keys they took from the dictionary.
        /// </summary>
        private void RemoveDirectoryWatch(string path)
        {
            DirectoryWatch watch = _directoryWatches[path];
            _directoryWatches.Remove(path);
            watch.Watcher.Dispose();
        }

        /// <summary>
        /// Teardown: the refresh is stopped before the watchers are disposed. The refresh object
        /// itself is disposed last.
        /// </summary>
        private void StopDirectoryWatches()
        {
            _directoryRefresh.Stop();
            foreach (DirectoryWatch watch in _directoryWatches.Values) watch.Watcher.Dispose();
            _directoryWatches.Clear();
            _directoryRefresh.Dispose();
        }

        /// <summary>
        /// Skips the pass while a list label is being edited, because RefreshList clears the items
        /// under the edit. The flags stay set, so the next pass picks them up. Example: a flag of 2
        /// on an expanded branch refreshes that branch, removes the watch, and the closing sync
        /// re-creates it if the directory is still expanded and plain.
        /// </summary>
        private void RefreshChangedDirectories()
        {
            if (Disposing || IsDisposed || _editingFileLabel) return;
            bool treeChanged = false, currentListChanged = false;
            foreach (string path in new List<string>(_directoryWatches.Keys))
            {
                DirectoryWatch watch;
                // Guards against the key having left the dictionary since the copy was taken.
                if (!_directoryWatches.TryGetValue(path, out watch)) continue;
                // Reads and clears the flag in one step. An event that arrives after this sets it
                // again for the next pass.
                int changed = Interlocked.Exchange(ref watch.Changed, 0);
                if (changed == 0) continue;
                treeChanged = true;
                // The node is refreshed only if it still belongs to the tree and is expanded.
                // Stale or collapsed nodes are passed over.
                if (watch.Branch != null && watch.Branch.TreeView == _navTree && watch.Branch.IsExpanded)
                    RefreshDirectoryBranch(watch.Branch);
                // The list is rebuilt once after the loop, however many watches report changes.
                if (SamePath(path, _curPath)) currentListChanged = true;
                // A watcher that reported an error, or whose directory is gone, is dropped here.
                if (changed == 2 || !Directory.Exists(path)) RemoveDirectoryWatch(path);
            }
            if (currentListChanged) RefreshList();
            // Refreshing branches can change which nodes are expanded, so the watch set is
            // resynced after any change.
            if (treeChanged) SyncDirectoryWatches();
        }

        /// <summary>
        /// Node tags hold full paths. A file opens in the editor and a directory becomes the
        /// current path. A tag that is not a string matches neither test.
        /// </summary>
        private void NavTree_DoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (File.Exists(e.Node.Tag as string)) { OpenEditor((string)e.Node.Tag, true); return; }
            if (Directory.Exists(e.Node.Tag as string)) Navigate((string)e.Node.Tag);
        }
        private void UpdateNavTree()
        {
            // Walks up from the current path to the nearest directory that already has a node,
            // stacking the missing ancestors. It then pops them top-down, finding or adding each
            // under its parent. Example: with only C:\a in the tree and _curPath C:\a\b\c, b and
            // then c are added beneath a.
            BindResourceRoot(_curPath);
            DirectoryInfo dir = new DirectoryInfo(_curPath); Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>(); TreeNode startNode = null;
            DirectoryInfo d = dir; while (d != null) { startNode = FindTreeNode(_navTree.Nodes, d.FullName); if (startNode != null) break; stack.Push(d); d = d.Parent; }
            // Each parent is expanded before its children are searched. A newly added node gets a
            // "..." child so it shows an expand glyph. When no ancestor has a node, the topmost
            // directory is added at the tree's top level.
            while (stack.Count > 0) { DirectoryInfo next = stack.Pop(); if (startNode != null) startNode.Expand(); TreeNodeCollection parentNodes = startNode == null ? _navTree.Nodes : startNode.Nodes; TreeNode found = null; foreach (TreeNode n in parentNodes) { if (string.Equals(n.Tag as string, next.FullName, StringComparison.OrdinalIgnoreCase)) { found = n; break; } } if (found == null) { found = parentNodes.Add(next.Name); found.Tag = next.FullName; found.Nodes.Add("..."); } startNode = found; }
            if (startNode != null) { startNode.Expand(); _navTree.SelectedNode = startNode; startNode.EnsureVisible(); }
        }

        private TreeNode FindTreeNode(TreeNodeCollection nodes, string path)
        {
            // Depth-first search over the whole tree, collapsed branches included, comparing paths
            // case-insensitively. It returns the first match.
            foreach (TreeNode n in nodes) { if (path.Equals(n.Tag as string, StringComparison.OrdinalIgnoreCase)) return n; TreeNode f = FindTreeNode(n.Nodes, path); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// Captures selected, focused and top items by path before clearing. They are restored
        /// after the rebuild by matching paths, so the user's place survives a refresh.
        /// </summary>
        private void RefreshList()
        {
            HashSet<string> sels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ListViewItem it in _fileList.SelectedItems)
                sels.Add(it.Tag as string);
            string focusTag = _fileList.FocusedItem == null ? null : _fileList.FocusedItem.Tag as string;
            string topTag = null;
            // The top item is captured only in the Details and List views.
            if (_fileList.View == View.Details || _fileList.View == View.List)
            {
                ListViewItem top = _fileList.TopItem;
                if (top != null) topTag = top.Tag as string;
            }
            ListViewItem topItem = null;
            // A filter becomes a wildcard pattern, e.g. "npc" becomes "*npc*", and is applied to
            // both folders and files.
            string scanKeyword = _fileListFilter.Length == 0 ? "*" : "*" + _fileListFilter + "*";
            string scanError = null; _fileList.BeginUpdate();
            try
            {
                // _folderTotalSize sums only the files that pass the filter.
                _fileList.Items.Clear(); _folderTotalSize = 0;
                foreach (string d in Directory.GetDirectories(_curPath, scanKeyword))
                {
                    ListViewItem it = new ListViewItem(Path.GetFileName(d), IconIndex(d, true)) { Tag = d };
                    it.SubItems.Add(""); it.SubItems.Add("文件夹"); it.SubItems.Add("");
                    _fileList.Items.Add(it);
                }
                foreach (string f in Directory.GetFiles(_curPath, scanKeyword))
                {
                    // An unreadable file is skipped alone. A failure listing the folder itself
                    // ends the rebuild with the items added so far.
                    try
                    {
                        FileInfo fi = new FileInfo(f); long sz = fi.Length;
                        ListViewItem it = new ListViewItem(fi.Name, IconIndex(f, false)) { Tag = f };
                        it.SubItems.Add(fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm")); it.SubItems.Add(GetFileType(fi.Extension));
                        it.SubItems.Add(FormatSize(sz));
                        if (IsScriptFile(fi.Name)) it.ForeColor = Color.FromArgb(0, 100, 0);
                        _fileList.Items.Add(it); _folderTotalSize += sz;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Reapplies the last chosen sort, since the disk order is not the sorted order.
                if (_fileListSort != null) Sort(_fileListSort);
                foreach (ListViewItem it in _fileList.Items)
                {
                    string tag = it.Tag as string;
                    if (sels.Contains(tag)) it.Selected = true;
                    if (SamePath(tag, focusTag)) it.Focused = true;
                    if (SamePath(tag, topTag)) topItem = it;
                }
                if (topItem != null) _fileList.TopItem = topItem;
            }
            catch (UnauthorizedAccessException ex) { scanError = ex.Message; }
            catch (IOException ex) { scanError = ex.Message; }
            catch (ArgumentException ex) { scanError = ex.Message; }
            finally { _fileList.EndUpdate(); }
            UpdateStatus();
            // Written after UpdateStatus, so the access error is what stays on the label.
            if (scanError != null) _lblItems.Text = "无法访问: " + scanError;
        }

        /// <summary>
        /// Matches on the lower-cased extension. An unknown one is upper-cased without its dot,
        /// e.g. ".lua" gives "LUA 文件". No extension gives " 文件".
        /// </summary>
        private string GetFileType(string ext)
        {
            switch (ext.ToLower()) {
                case ".txt": return "文本文档";
                case ".ini": return "配置设置";
                case ".map": return "地图文件";
                case ".exe": return "应用程序";
                case ".dll": return "应用程序扩展";
                case ".db": return "数据库";
                case ".jpg": case ".png": case ".bmp": return "图像";
                case ".mp3": case ".wav": return "音频文件";
                case ".zip": case ".rar": return "压缩文件夹";
                default: return ext.ToUpper().TrimStart('.') + " 文件";
            }
        }
        /// <summary>
        /// Uses 1024-based units with one decimal. For example, 1023 gives "1023 B", 1536 gives
        /// "1.5 KB", and 5,000,000 gives "4.8 MB". Anything larger still shows in MB.
        /// </summary>
        private string FormatSize(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("F1") + " KB";
            return (n / 1048576.0).ToString("F1") + " MB";
        }
        /// <summary>
        /// CSV files open in the editor as well as every script type.
        /// </summary>
        private bool IsEditorTextFile(string path)
        {
            return path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || IsScriptFile(path);
        }

        /// <summary>
        /// A case-insensitive suffix test on the whole name, so "a.bak.ini" counts as a script
        /// file.
        /// </summary>
        private bool IsScriptFile(string name)
        {
            string[] s = new string[] { ".txt", ".ini", ".script", ".inc", ".map", ".cfg", ".ecfs" };
            foreach (string x in s) if (name.ToLower().EndsWith(x)) return true;
            return false;
        }

        private void SetView(System.Windows.Forms.View v) { _fileList.View = v; }
        /// <summary>
        /// Records the field so RefreshList can reapply it. The items are then removed and re-added
        /// in ascending order.
        /// </summary>
        private void Sort(string field)
        {
            _fileListSort = field;
            List<ListViewItem> list = new List<ListViewItem>();
            foreach (ListViewItem it in _fileList.Items) { list.Add(it); }
            _fileList.BeginUpdate();
            _fileList.Items.Clear();
            Comparison<ListViewItem> comp = null;
            switch (field)
            {
                case "Date":
                    // Ordinal text order works for dates because the yyyy/MM/dd HH:mm format sorts
                    // in time order. Folders have an empty date and come first.
                    comp = (a, b) => String.Compare(a.SubItems[1].Text, b.SubItems[1].Text, StringComparison.Ordinal);
                    break;
                case "Type":
                    comp = (a, b) => String.Compare(a.SubItems[2].Text, b.SubItems[2].Text, StringComparison.Ordinal);
                    break;
                case "Size":
                    comp = delegate(ListViewItem a, ListViewItem b) {
                        long s1 = ParseSize(a.SubItems[3].Text);
                        long s2 = ParseSize(b.SubItems[3].Text);
                        return s1.CompareTo(s2);
                    };
                    break;
                default:
                    // Name order is ordinal and therefore case-sensitive: "B.txt" sorts before
                    // "a.txt".
                    comp = (a, b) => String.Compare(a.Text, b.Text, StringComparison.Ordinal);
                    break;
            }
            list.Sort(comp);
            foreach (ListViewItem it in list) { _fileList.Items.Add(it); }
            _fileList.EndUpdate();
        }

        /// <summary>
        /// Turns display text back into an approximate byte count, e.g. "1.5 KB" gives 1536. Items
        /// showing the same rounded size compare as equal. MB and KB are tested before plain B
        /// because they also end in B.
        /// </summary>
        private long ParseSize(string s)
        {
            if (String.IsNullOrEmpty(s)) return 0;
            try {
                s = s.Replace(" ", "");
                if (s.EndsWith("MB")) return (long)(Double.Parse(s.TrimEnd('M', 'B')) * 1024 * 1024);
                if (s.EndsWith("KB")) return (long)(Double.Parse(s.TrimEnd('K', 'B')) * 1024);
                if (s.EndsWith("B")) return Int64.Parse(s.TrimEnd('B'));
            } catch { }
            return 0;
        }

        /// <summary>
        /// Chooses what to refresh by focus. A focused list is rebuilt. A focused editor has its
        /// tab checked against disk. Otherwise the tree selection decides.
        /// </summary>
        private void RefreshView()
        {
            if (_fileList.Visible && _fileList.ContainsFocus) { RefreshList(); return; }
            if (CurTextBox != null && CurTextBox.ContainsFocus) { CheckDisk(_centerTabs.SelectedTab, true); return; }
            RefreshOperation();
        }
        private void RefreshOperation()
        {
            TreeNode node = SelectedDiskNode();
            if (node != null)
            {
                // A selected file refreshes its parent's branch, a selected directory its own.
                TreeNode branch = Directory.Exists(node.Tag as string) ? node : node.Parent;
                if (branch != null) RefreshDirectoryBranch(branch);
                RefreshList(); return;
            }
            CheckDisk(_centerTabs.SelectedTab, true);
        }

        /// <summary>
        /// An empty keyword only clears the filter. Otherwise the filtered list is moved into a
        /// modal dialog. Afterwards the filter is cleared and the full list is rebuilt.
        /// </summary>
        private void SearchHere(string kw)
        {
            _leftTabs.SelectedTab = _resourcePage; _fileListFilter = kw ?? ""; RefreshList();
            if (_fileListFilter.Length == 0) return;
            Control original = _fileList.Parent;
            using (Form dialog = new Form()) { dialog.Text = "当前目录搜索：" + kw; dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(680, 420); dialog.ShowInTaskbar = false;
                // Closes the dialog only on a double-clicked file. Double-clicking a folder
                // navigates inside the dialog.
                EventHandler activate = delegate { if (_fileList.SelectedItems.Count > 0 && File.Exists(_fileList.SelectedItems[0].Tag as string)) dialog.Close(); };
                _fileList.DoubleClick += activate;
                // The finally block puts the list back in its old parent before the using block
                // disposes the dialog. That way the dialog never disposes the list, even if
                // ShowDialog throws.
                try { dialog.Controls.Add(_fileList); dialog.ShowDialog(this); } 
                finally { _fileList.DoubleClick -= activate; original.Controls.Add(_fileList); }
            }
            _fileListFilter = ""; RefreshList();
        }

        private void FileList_DoubleClick(object sender, EventArgs e)
        {
            // Acts on the first selected item. Folders navigate, editor text types open in a tab,
            // and other existing files go to OpenWithDefault.
            if (_fileList == null || _fileList.SelectedItems.Count == 0) return;
            ListViewItem item = _fileList.SelectedItems[0];
            string path = item.Tag as string;
            if (Directory.Exists(path)) { Navigate(path); return; }
            if (!File.Exists(path)) return;
            if (IsEditorTextFile(path)) OpenEditor(path, true);
            else OpenWithDefault();
        }
        private void FileList_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // The flag is cleared first so directory refreshes resume even when the new name is
            // rejected. A null label means the edit was cancelled.
            _editingFileLabel = false;
            if (e.Label == null) return;
            string oldPath = _fileList.Items[e.Item].Tag as string;
            if (!CanModifyResourceFile(oldPath)) { e.CancelEdit = true; return; }
            if (!IsResourceFileName(e.Label)) { e.CancelEdit = true; return; }
            // The file keeps its folder; only the name changes.
            string newPath = Path.Combine(Path.GetDirectoryName(oldPath), e.Label);
            // The rebuilt list already shows the new name, so the edit is cancelled: the control
            // would otherwise write the label onto whatever item now sits at the old index.
            try { File.Move(oldPath, newPath); RefreshList(); e.CancelEdit = true; }
            catch (Exception ex) { MessageBox.Show("重命名失败: " + ex.Message); e.CancelEdit = true; }
        }

        private void FileList_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter is handled before NavKey so it always opens the item.
            if (e.KeyCode == Keys.Return) { FileList_DoubleClick(sender, EventArgs.Empty); e.Handled = true; return; }
            if (NavKey(e)) return;
            if (e.KeyCode == Keys.F2) { RenameItem(); return; }
            if (e.KeyCode == Keys.Delete) { DeleteItem(); return; }
            if (e.KeyCode == Keys.Back) { NavUp(); return; }
            if (e.Control && e.KeyCode == Keys.A) { foreach (ListViewItem it in _fileList.Items) it.Selected = true; }
            else if (e.Control && e.KeyCode == Keys.C) { Copy(); }
            else if (e.Control && e.KeyCode == Keys.X) { Cut(); }
            else if (e.Control && e.KeyCode == Keys.V) { Paste(); }
        }

        /// <summary>
        /// Picks the first free folder name: the base name, then "(1)", "(2)" and so on. Only
        /// existing folders are checked. A creation failure is reported and stops here.
        /// </summary>
        private void CreateFolder()
        {
            string name = "新建文件夹";
            int i = 1;
            string path = Path.Combine(_curPath, name);
            while (Directory.Exists(path)) { path = Path.Combine(_curPath, name + " (" + (i++) + ")"); }
            try { Directory.CreateDirectory(path); }
            catch (Exception ex) { MessageBox.Show(this, "新建文件夹失败：" + ex.Message, "新建文件夹"); return; }
            RefreshList();
            SelectAndEdit(path);
        }

        private void SelectAndEdit(string path)
        {
            // The list is shown only in the search dialog; an edit begun while it is hidden never
            // ends and would hold off the folder refresh for good.
            foreach (ListViewItem it in _fileList.Items)
                if (String.Equals(it.Tag as string, path, StringComparison.OrdinalIgnoreCase)) { it.Selected = true; it.Focused = true; if (_fileList.Visible) it.BeginEdit(); break; }
        }

        private void CreateTextFile()
        {
            // Starts an empty document saved as UTF-8 without a byte-order mark.
            CreateDocument(null, "", new UTF8Encoding(false), null, true);
        }

        private TreeNode SelectedDiskNode()
        {
            // Yields the tree selection only while the tree is visible on the resource page and
            // the first root tab is chosen.
            return _navTree == null || !_navTree.Visible || _leftTabs.SelectedTab != _resourcePage || _rootTabs.SelectedIndex != 0 ? null : _navTree.SelectedNode;
        }

        private string SelectedResourcePath()
        {
            // The list is used when it is visible and either focused or hosted in another form,
            // which is the search dialog; it needs exactly one selection. Otherwise the tree node
            // is used. The result is non-null only for a path that exists.
            string path = _fileList != null && _fileList.Visible && (_fileList.ContainsFocus || _fileList.FindForm() != this) ? (_fileList.SelectedItems.Count == 1 ? _fileList.SelectedItems[0].Tag as string : null) : (SelectedDiskNode() == null ? null : SelectedDiskNode().Tag as string);
            return File.Exists(path) || Directory.Exists(path) ? path : null;
        }

        /// <summary>
        /// Allows only existing files that IsPathUnlinked accepts and that no other tab has open.
        /// The given document is excluded so a tab can rename or delete its own file. The open
        /// handle is then checked against the other tabs' identities. Any listed error counts as
        /// not allowed.
        /// </summary>
        private bool CanModifyResourceFile(string path, TabPage document = null)
        {
            if (!File.Exists(path)) return false;
            try
            {
                if (!IsPathUnlinked(path)) return false;
                HashSet<string> tabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<TabPage, string> entry in _tabPath)
                    if (entry.Key != document && entry.Value != null)
                    {
                        if (SamePath(entry.Value, path)) return false;
                        tabs.Add(entry.Value);
                    }
                using (SafeFileHandle handle = OpenDiskReplaceFile(path, 7))
                    return DiskReplaceProtection(ReadDiskReplaceInfo(handle), DiskReplaceTabIdentities(tabs)) == null;
            }
            catch (Win32Exception) { return false; } catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; } catch (System.Security.SecurityException) { return false; }
        }

        private void UpdateResourceTools()
        {
            if (IsDisposed || Disposing) return;
            // Rename and delete share one check, so they are always enabled together.
            _renameResourceTool.Enabled = _deleteResourceTool.Enabled = CanModifyResourceFile(SelectedResourcePath());
        }

        /// <summary>
        /// Refreshes the parent branch and keeps the tree selection sensible. A selected file moves
        /// to its renamed node, or to the parent when it was deleted or cannot be found.
        /// </summary>
        private void RefreshResourceFile(string path, string renamed)
        {
            string directory = Path.GetDirectoryName(path);
            TreeNode parent = FindTreeNode(_navTree.Nodes, directory);
            if (parent != null)
            {
                TreeNode selected = _navTree.SelectedNode; bool selectedFile = selected != null && SamePath(selected.Tag as string, path);
                RefreshDirectoryBranch(parent);
                if (selectedFile) _navTree.SelectedNode = renamed == null ? parent : FindTreeNode(parent.Nodes, renamed) ?? parent;
            }
            if (SamePath(_curPath, directory)) RefreshList();
        }

        private static bool IsResourceFileName(string name)
        {
            // Rejects empty names, a trailing dot or space, invalid characters, and reserved
            // device names. "con.txt" and "COM1 .log" fail, while "console.txt" passes because
            // only spaces may follow the device name.
            return name.Length != 0 && !name.EndsWith(".", StringComparison.Ordinal) && !name.EndsWith(" ", StringComparison.Ordinal) && name.IndexOfAny(InvalidResourceNameChars) < 0 && !System.Text.RegularExpressions.Regex.IsMatch(name, @"^(?:CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³]) *(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        private void RenameItem() { RenameFile(SelectedResourcePath(), null); }

        private void RenameFile(string path, TabPage document)
        {
            // Checked again after the dialog, because the file may move or become open while the
            // user types.
            if (!CanModifyResourceFile(path, document)) return;
            using (Form dialog = new Form())
            using (TextBox box = new TextBox { Text = Path.GetFileName(path), Left = 12, Top = 12, Width = 336 })
            using (Button ok = new Button { Text = "确定", Left = 192, Top = 51, DialogResult = DialogResult.OK })
            using (Button cancel = new Button { Text = "取消", Left = 273, Top = 51, DialogResult = DialogResult.Cancel })
            {
                dialog.Text = "重命名文件"; dialog.StartPosition = FormStartPosition.CenterParent; dialog.ClientSize = new Size(360, 94); dialog.FormBorderStyle = FormBorderStyle.FixedDialog; dialog.ShowInTaskbar = dialog.MinimizeBox = dialog.MaximizeBox = false;
                dialog.Controls.AddRange(new Control[] { box, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // The dialog is owned by the search dialog when the list lives there, so it
                // appears above it.
                if (dialog.ShowDialog(document == null && _fileList.Visible ? _fileList.FindForm() : this) != DialogResult.OK) return;
                // The name is trimmed, and an unchanged name does nothing.
                string name = box.Text.Trim(); if (name == Path.GetFileName(path)) return;
                if (!IsResourceFileName(name)) { MessageBox.Show(this, "请输入有效的文件名。", "重命名"); return; }
                try
                {
                    if (!CanModifyResourceFile(path, document)) throw new IOException("文件已移动或不允许修改。");
                    string result = Path.Combine(Path.GetDirectoryName(path), name); File.Move(path, result);
                    if (document != null)
                    {
                        // A renamed document tab takes the new path in its map and editor, and
                        // keeps its " *" unsaved mark in the title.
                        _tabPath[document] = result; _tabEditor[document].DocumentPath = result;
                        document.Text = DocumentName(result) + (_tabDirty[document] ? " *" : "");
                        UpdateStatus();
                    }
                    RefreshResourceFile(path, result);
                }
                catch (Exception error) { MessageBox.Show(this, "重命名失败：" + error.Message, "重命名"); }
            }
        }

        private void DeleteItem() { DeleteFile(SelectedResourcePath(), null); }

        private void DeleteFile(string path, TabPage document)
        {
            if (!CanModifyResourceFile(path, document)) return;
            // Warns when the tab being deleted still has unsaved changes.
            string unsaved = document != null && _tabDirty[document] ? "\n当前标签有未保存的修改，删除后也会丢弃。" : "";
            // The warning defaults to No, so pressing Enter does not delete.
            if (MessageBox.Show(document == null && _fileList.Visible ? _fileList.FindForm() : this, "确定删除以下文件？此操作无法撤销。\n" + path + unsaved, "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            try
            {
                if (!CanModifyResourceFile(path, document)) throw new IOException("文件已移动或不允许修改。");
                // The tab is removed only after the file is actually deleted.
                File.Delete(path); if (document != null) RemoveDocument(document);
                RefreshResourceFile(path, null);
            }
            catch (Exception error) { MessageBox.Show(this, "删除失败：" + error.Message, "确认删除"); }
        }

        private void ShowProperties() { ShowProperties(SelectedResourcePath()); }

        private void ShowProperties(string path)
        {
            if (path == null) return;
            // Opens the shell properties sheet. When the shell call returns false, a plain box
            // showing the path is used instead.
            try { if (!SHObjectProperties(Handle, 2u, path, null)) MessageBox.Show(path, "属性"); }
            catch (Exception ex) { MessageBox.Show("无法显示属性: " + ex.Message); }
        }
    }
}
