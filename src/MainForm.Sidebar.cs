/*
 * Builds the main form's left sidebar: a resource explorer with a drive picker and navigation
 * tree, a version picker that scans a whole drive for server version folders, a disk search tab,
 * and the often-used and variable-usage tabs, which open only once a version is chosen. Version
 * discovery and disk search run on thread-pool tasks, and each owns a CancellationTokenSource that
 * the UI thread checks after the await so that stale results are dropped. The chosen version is
 * kept in _cfg.CurServerDir and always read back through ResolveSelectedVersionRoot, which accepts
 * the version folder itself or its Mir200 or Envir subfolders. Drive changes coming from
 * BindResourceRoot either trigger a rescan or clear the cached version list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

[assembly: AssemblyVersion("2.7.10.0")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MirScriptEditor.Tests")]

namespace MirScriptEditor {
    public partial class MainForm {
        /// <summary>
        /// Result of one drive scan: each pair's Key is a version's full path and its Value is the
        /// display name; Skipped counts directories that could not be checked.
        /// </summary>
        public class VersionDiscoveryResult {
            public readonly List<KeyValuePair<string, string>> Versions = new List<KeyValuePair<string, string>>();
            public int Skipped;
        }

        void BuildLeftSidebar() {
            _leftTabs = new TabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Bottom };
            _mainSplit.Panel1.Controls.Add(_leftTabs);
            _resourcePage = new TabPage("资源管理器");
            var searchTab = new TabPage("磁盘搜索");
            var oftenTab = new TabPage("常用");
            var variableTab = new TabPage("变量占用");
            _leftTabs.TabPages.AddRange(new[] { _resourcePage, searchTab, oftenTab, variableTab });

            // Panel2 starts collapsed, so the file list is hidden and the root tabs fill the whole
            // resource page.
            var resourceSplit = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = new Size(280, 400), SplitterDistance = 190,
                Panel2Collapsed = true
            };
            _resourcePage.Controls.Add(resourceSplit);
            _rootTabs = new TabControl { Dock = DockStyle.Fill };
            resourceSplit.Panel1.Controls.Add(_rootTabs);
            BuildFileList();
            resourceSplit.Panel2.Controls.Add(_fileList);
            _rootTabs.TabPages.Add(new TabPage("选择磁盘"));
            _rootTabs.TabPages.Add(new TabPage("选择版本"));
            // The tree starts hidden behind the choose-disk button; BindResourceRoot hides the
            // button and shows the tree once a root is bound.
            _navTree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, FullRowSelect = true,
                HideSelection = false, ShowLines = false, ItemHeight = 20, Visible = false };
            _rootTabs.TabPages[0].Controls.Add(_navTree);
            _chooseResourceDisk = new Button { Text = "选择磁盘", Dock = DockStyle.Top, Height = 30 };
            _chooseResourceDisk.Click += (s, e) => ChooseResourceDisk();
            _rootTabs.TabPages[0].Controls.Add(_chooseResourceDisk);
            _navTree.BeforeExpand += NavTree_BeforeExpand;
            _navTree.NodeMouseDoubleClick += NavTree_DoubleClick;
            // Two KeyDown handlers run in the order they were subscribed: F2 renames and
            // suppresses the key press, but NavKey still receives every key, F2 included.
            _navTree.KeyDown += (s, e) => { if (e.KeyData == Keys.F2) { RenameItem(); e.SuppressKeyPress = true; } };
            _navTree.KeyDown += (s, e) => NavKey(e);
            var treeMenu = new ContextMenuStrip();
            treeMenu.Items.Add("定位文件", null, (s, e) => RevealInExplorer(_navTree.SelectedNode.Tag as string));
            // The menu opens only for nodes whose Tag is a string path, and that node is selected
            // first, so the menu handler above reads the right-clicked node rather than the one
            // selected before.
            _navTree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right && e.Node.Tag is string) {
                _navTree.SelectedNode = e.Node; treeMenu.Show(_navTree, e.Location); } };
            _navTree.AfterSelect += (s, e) => UpdateResourceTools();
            _navTree.VisibleChanged += (s, e) => UpdateResourceTools();
            _leftTabs.SelectedIndexChanged += (s, e) => UpdateResourceTools();
            _rootTabs.SelectedIndexChanged += (s, e) => UpdateResourceTools();
            UpdateResourceTools();
            _navTree.Disposed += (s, e) => treeMenu.Dispose();
            // While no path is chosen, a single click on the first tab opens the picker. Once a
            // path exists, a double click is required, so an ordinary click just switches tabs.
            _rootTabs.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left && _curPath.Length == 0 &&
                _rootTabs.GetTabRect(0).Contains(e.Location)) ChooseResourceDisk(); };
            _rootTabs.MouseDoubleClick += (s, e) => { if (e.Button == MouseButtons.Left && _curPath.Length != 0 &&
                _rootTabs.GetTabRect(0).Contains(e.Location)) ChooseResourceDisk(); };

            BuildVersionPage(_rootTabs.TabPages[1]);
            BuildDiskSearch(searchTab);
            BuildOftenPage(oftenTab);
            BuildVariableQuery(variableTab);
            // The often-used and variable tabs need a resolvable version root. Without one, the
            // switch is cancelled and the prompt is posted with BeginInvoke so it runs after the
            // Selecting event has returned; the posted code re-checks disposal and the root
            // because either may change in between.
            _leftTabs.Selecting += (s, e) => {
                if (!ReferenceEquals(e.TabPage, oftenTab) && !ReferenceEquals(e.TabPage, variableTab)) return;
                var root = ResolveSelectedVersionRoot(_cfg.CurServerDir);
                if (root == null) {
                    e.Cancel = true;
                    if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => {
                        if (!IsDisposed && !Disposing && ResolveSelectedVersionRoot(_cfg.CurServerDir) == null)
                            PromptForVersion();
                    }));
                } else {
                    // On success, both tabs' directory boxes are synced to the resolved root, not
                    // to the raw configured path.
                    _oftenVersionDirectory.Text = root;
                    _variableDirectory.Text = root;
                }
            };
        }

        void ShowVersionSelection() {
            _leftTabs.SelectedTab = _resourcePage;
            _rootTabs.SelectedIndex = 1;
            // Focus goes to the list so the user can pick a version with the keyboard right away.
            _versionList.Focus();
        }

        void PromptForVersion() {
            ShowVersionSelection();
            MessageBox.Show(this, "请在「选择版本」中双击版本或点击「选用」，再使用常用文件或变量查询。",
                "请先选择版本", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// The saved value is _curPath as read after Navigate, not dlg.SelectedPath. A failed save
        /// only warns; the navigation already done is kept.
        /// </summary>
        void ChooseResourceDisk() {
            using (var dlg = new FolderBrowserDialog { Description = "选择磁盘或资源目录", SelectedPath = _curPath }) {
                if (dlg.ShowDialog(this) != DialogResult.OK || !Directory.Exists(dlg.SelectedPath)) return;
                Navigate(dlg.SelectedPath);
                _cfg.ResourceDirectory = _curPath;
                try { _cfg.SaveResourceDirectory(); }
                catch (Exception ex) { MessageBox.Show(this, "无法记住所选磁盘或目录：" + ex.Message, "保存设置",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Shows the drive root of path as the first tab's title and as the tree's single root
        /// node. For example, "D:\Games\Mir" binds "D:\". If the version tab is open and the drive
        /// differs from _versionDisk, it rescans. Otherwise a cached list from another drive is
        /// cancelled and cleared, so versions from the wrong drive are never offered. The tree is
        /// rebuilt only when its root node's Tag is a different path.
        /// </summary>
        void BindResourceRoot(string path) {
            var page = _rootTabs.TabPages[0];
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            page.Text = root;
            _chooseResourceDisk.Hide(); _navTree.Show();
            if (_rootTabs.SelectedIndex == 1 && !SamePath(root, _versionDisk)) LoadVersionDisk(false);
            else if (_versionDisk != null && !SamePath(root, _versionDisk)) {
                CancelVersionDiscovery();
                _versionDisk = null; _versionList.Items.Clear();
            }
            if (_navTree.Nodes.Count != 0 && SamePath(_navTree.Nodes[0].Tag as string, root)) return;
            _navTree.ImageList = _fileList.SmallImageList;
            // The tree's default image is the icon looked up for a folder path under the root; the
            // root node then gets its own drive icon.
            _navTree.ImageIndex = _navTree.SelectedImageIndex = IconIndex(Path.Combine(root, "Folder"), true);
            _navTree.Nodes.Clear();
            var n = _navTree.Nodes.Add(root);
            n.ImageIndex = n.SelectedImageIndex = IconIndex(root, true);
            n.Tag = root;
            // A placeholder child makes the root show an expand box before its contents are
            // listed; NavTree_BeforeExpand is hooked to the expansion.
            n.Nodes.Add("...");
        }

        /// <summary>
        /// Version picker: a details list whose item Tag holds the full path. "选用" is enabled only
        /// while exactly one row is selected. Entering the page calls LoadVersionDisk(false), which
        /// skips the scan when the drive is unchanged, while the rescan button forces one.
        /// </summary>
        void BuildVersionPage(TabPage page) {
            _versionList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                HideSelection = true, MultiSelect = false, ShowItemToolTips = true };
            _versionList.Columns.Add("版本", 128);
            _versionList.Columns.Add("完整路径", 440);
            var location = new TextBox { Dock = DockStyle.Bottom, ReadOnly = true, AccessibleName = "所选版本完整路径" };
            _versionStatus = new Label { Dock = DockStyle.Bottom, Height = 36, AutoEllipsis = true };
            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30, WrapContents = false };
            var choose = new Button { Text = "选用", Enabled = false };
            var scan = new Button { Text = "重新扫描" };
            tools.Controls.Add(choose); tools.Controls.Add(scan);
            page.Controls.Add(_versionList); page.Controls.Add(location);
            page.Controls.Add(_versionStatus); page.Controls.Add(tools);
            choose.Click += (s, e) => ChooseDiscoveredVersion();
            _versionList.ItemActivate += (s, e) => ChooseDiscoveredVersion();
            _versionList.SelectedIndexChanged += (s, e) => {
                choose.Enabled = _versionList.SelectedItems.Count == 1;
                location.Text = choose.Enabled ? _versionList.SelectedItems[0].Tag as string : "";
            };
            scan.Click += (s, e) => LoadVersionDisk(true);
            _rootTabs.SelectedIndexChanged += (s, e) => { if (ReferenceEquals(_rootTabs.SelectedTab, page)) LoadVersionDisk(false); };
        }

        /// <summary>
        /// Re-resolves the row's path because the folder may have changed since the scan, and
        /// reports failure in the status label. A version on another drive than _curPath triggers a
        /// forced rescan instead of a selection. Only a real change of version cancels the script
        /// check and goto search tied to the old one. The method then saves the choice, syncs both
        /// tabs, marks the row, returns to the explorer tab, navigates to the root and starts the
        /// drop rate check.
        /// </summary>
        void ChooseDiscoveredVersion() {
            if (_versionList.SelectedItems.Count != 1 || String.IsNullOrEmpty(_curPath)) return;
            string root = ResolveSelectedVersionRoot(_versionList.SelectedItems[0].Tag as string);
            if (root == null) { _versionStatus.Text = "版本目录不可用，请重新扫描。"; return; }
            string rootDrive = Path.GetPathRoot(Path.GetFullPath(_curPath));
            if (!SamePath(Path.GetPathRoot(root), rootDrive)) { LoadVersionDisk(true); return; }
            bool changed = !SamePath(root, ResolveSelectedVersionRoot(_cfg.CurServerDir));
            if (changed) { CancelVersionScriptCheck(); CancelGotoSearch(); }
            _cfg.CurServerDir = root;
            RememberVersionSelection();
            _oftenVersionDirectory.Text = root; _variableDirectory.Text = root;
            MarkCurrentVersion();
            _rootTabs.SelectedIndex = 0;
            Navigate(root);
            StartDropRateCheck(false);
        }

        /// <summary>
        /// Saving failures only warn; the in-memory selection in _cfg stays in effect.
        /// </summary>
        void RememberVersionSelection() {
            try { _cfg.SaveVersionSelection(); }
            catch (Exception ex) { MessageBox.Show(this, "无法记住所选版本：" + ex.Message,
                "保存设置", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Marks the current version with a check-mark prefix and green colours. Text is rebuilt
        /// from item.Name, which holds the plain name, so repeated calls never stack marks. In
        /// high-contrast mode the default system colours are kept.
        /// </summary>
        void MarkCurrentVersion() {
            string current = ResolveSelectedVersionRoot(_cfg.CurServerDir);
            foreach (ListViewItem item in _versionList.Items) {
                bool sel = SamePath(current, item.Tag as string);
                item.Text = (sel ? "✓ " : "") + item.Name;
                bool hc = SystemInformation.HighContrast;
                item.ForeColor = sel && !hc ? Color.FromArgb(0, 82, 54) : Color.Empty;
                item.BackColor = sel && !hc ? Color.FromArgb(217, 247, 230) : Color.Empty;
            }
        }

        /// <summary>
        /// A folder counts as a version if IsServerRoot accepts it. Otherwise it must be a plain
        /// directory not itself named Mir200, with a plain Envir subfolder that contains a plain
        /// directory from VersionScriptDirectories or a MapQuest.txt that is neither a directory
        /// nor a reparse point. IO and permission errors make it false rather than throw.
        /// </summary>
        static bool IsVersionRoot(string path) {
            try {
                if (IsServerRoot(path)) return true;
                if (SamePath(Path.GetFileName(path), "Mir200") || !IsPlainDirectory(path)) return false;
                string envir = Path.Combine(path, "Envir");
                if (!IsPlainDirectory(envir)) return false;
                foreach (string directory in VersionScriptDirectories)
                    if (IsPlainDirectory(Path.Combine(envir, directory))) return true;
                // SyncAttributes returns nullable attributes; null is treated as the file being
                // absent.
                var quest = SyncAttributes(Path.Combine(envir, "MapQuest.txt"));
                return quest != null && (quest.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0;
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
              catch (System.Security.SecurityException) { return false; }
        }

        /// <summary>
        /// Normalizes to a full path without a trailing separator, except for a bare drive root:
        /// "D:\S\Envir\" becomes "D:\S\Envir", while "D:\" stays. It then walks up at most one
        /// Envir step and then one Mir200 step, so "D:\S\Mir200\Envir" tries "D:\S\Mir200" and then
        /// "D:\S". It returns null for blank or invalid paths, for any listed exception, and when
        /// IsPathUnlinked rejects the path.
        /// </summary>
        static string ResolveSelectedVersionRoot(string path) {
            if (String.IsNullOrWhiteSpace(path)) return null;
            try {
                var full = Path.GetFullPath(path);
                if (full.Length > Path.GetPathRoot(full).Length) full = full.TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var d = new DirectoryInfo(full);
                if (!IsPathUnlinked(d.FullName)) return null;
                if (IsVersionRoot(d.FullName)) return d.FullName;
                if (SamePath(d.Name, "Envir")) d = d.Parent;
                if (d != null && SamePath(d.Name, "Mir200")) d = d.Parent;
                return d != null && IsVersionRoot(d.FullName) ? d.FullName : null;
            } catch (IOException) { return null; }
              catch (UnauthorizedAccessException) { return null; }
              catch (System.Security.SecurityException) { return null; }
              catch (ArgumentException) { return null; }
              catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Walks the whole tree under root depth-first with an explicit stack, so deep folders
        /// cannot overflow the call stack, and checks the token between steps because it runs on a
        /// worker thread. IsVersionRoot is only tried on folders that have a child named Mir200 or
        /// Envir, or whose listing failed.
        /// </summary>
        VersionDiscoveryResult DiscoverVersions(string root, CancellationToken token) {
            var result = new VersionDiscoveryResult();
            var pending = new Stack<string>(); pending.Push(root);
            while (pending.Count != 0) {
                token.ThrowIfCancellationRequested();
                string path = pending.Pop();
                try {
                    // IsPlainDirectory is false for anything that is not a plain directory, so such
                    // entries are counted as skipped and never descended into.
                    if (!IsPlainDirectory(path)) { result.Skipped++; continue; }
                    // A failed listing still sets maybeVersion, so a folder whose children could
                    // not be read is still tested directly.
                    bool maybeVersion = false;
                    try {
                        foreach (string child in Directory.EnumerateDirectories(path)) {
                            token.ThrowIfCancellationRequested();
                            pending.Push(child);
                            // Only the first matching child name matters, but every child is still
                            // pushed for later visits.
                            if (!maybeVersion) { string n = Path.GetFileName(child);
                                maybeVersion = SamePath(n, "Mir200") || SamePath(n, "Envir"); }
                        }
                    }
                    catch (IOException) { result.Skipped++; maybeVersion = true; }
                    catch (UnauthorizedAccessException) { result.Skipped++; maybeVersion = true; }
                    catch (System.Security.SecurityException) { result.Skipped++; maybeVersion = true; }
                    token.ThrowIfCancellationRequested();
                    if (maybeVersion && IsVersionRoot(path)) {
                        string mir200 = Path.Combine(path, "Mir200");
                        var dir = new DirectoryInfo(path);
                        // A folder named MirServer takes its parent's name, so
                        // "E:\Games\Alpha\MirServer" is listed as "Alpha". That name is replaced
                        // by SyncZoneName when Mir200\!Setup.txt is a regular file; errors there
                        // keep the folder-based name.
                        string name = SamePath(dir.Name, "MirServer") && dir.Parent != null ? dir.Parent.Name : dir.Name;
                        try { var setup = IsPlainDirectory(mir200) ? SyncAttributes(Path.Combine(mir200, "!Setup.txt")) : null;
                            if (setup != null && (setup.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0)
                                name = SyncZoneName(path);
                        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
                        result.Versions.Add(new KeyValuePair<string, string>(path, name));
                    }
                } catch (IOException) { result.Skipped++; }
                catch (UnauthorizedAccessException) { result.Skipped++; }
                catch (System.Security.SecurityException) { result.Skipped++; }
            }
            // Sorts by display name with the current culture, ignoring case, then by path
            // ordinally, so two versions with the same name have a stable order.
            result.Versions.Sort((a, b) => {
                int c = StringComparer.CurrentCultureIgnoreCase.Compare(a.Value, b.Value);
                return c != 0 ? c : StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key);
            });
            return result;
        }

        void CancelVersionDiscovery() {
            var cts = _versionDiscovery; _versionDiscovery = null;
            if (cts != null) cts.Cancel();
        }

        /// <summary>
        /// Scans the drive of _curPath and fills the list. Without force, the same drive is not
        /// scanned again. Goto search is cancelled only when the drive actually changes, while any
        /// running discovery and script check are always cancelled first.
        /// </summary>
        async void LoadVersionDisk(bool force) {
            if (String.IsNullOrEmpty(_curPath)) { _versionStatus.Text = "请先选择磁盘，再扫描版本。"; return; }
            string disk = Path.GetPathRoot(Path.GetFullPath(_curPath)), old = _versionDisk;
            if (!force && SamePath(disk, _versionDisk)) return;
            CancelVersionDiscovery(); CancelVersionScriptCheck();
            _versionDisk = disk; _versionList.Items.Clear();
            if (!SamePath(disk, old)) CancelGotoSearch();
            _versionStatus.Text = String.Format("正在搜索 {0} 中的版本…", disk);
            var cts = new CancellationTokenSource(); _versionDiscovery = cts;
            try {
                // The drive root already ends with a separator ("D:\", "/"), so the scan starts
                // there and not at the current directory of drive "D:".
                var r = await Task.Run(() => DiscoverVersions(disk, cts.Token), cts.Token);
                // After the await the code is back on the UI thread. Results are dropped if a
                // newer scan replaced this one, the list was reset by BindResourceRoot, or
                // _curPath has moved to another drive during the scan.
                if (!ReferenceEquals(cts, _versionDiscovery) || _versionDisk == null || !SamePath(disk, Path.GetPathRoot(Path.GetFullPath(_curPath)))) return;
                _versionList.BeginUpdate();
                foreach (var v in r.Versions) {
                    // Name keeps the plain display name for MarkCurrentVersion, and Tag and the
                    // second column hold the full path.
                    var item = new ListViewItem(v.Value); item.Name = v.Value; item.Tag = v.Key;
                    item.SubItems.Add(v.Key); _versionList.Items.Add(item);
                }
                _versionList.EndUpdate();
                // Picks singular or plural text and adds the skipped count only when it is
                // non-zero; for example, 3 versions with 2 skipped gives "已发现 3 个版本；2 个目录无法检查。".
                _versionStatus.Text = r.Versions.Count == 0
                    ? String.Format(r.Skipped != 0 ? "未发现有效版本；{0} 个目录无法检查。" : "未发现有效版本。", r.Skipped)
                    : String.Format(r.Skipped != 0
                        ? (r.Versions.Count == 1 ? "已发现 1 个版本；{1} 个目录无法检查。" : "已发现 {0} 个版本；{1} 个目录无法检查。")
                        : (r.Versions.Count == 1 ? "已发现 1 个版本。" : "已发现 {0} 个版本。"),
                        r.Versions.Count, r.Skipped);
                MarkCurrentVersion();
            }
            catch (Exception) {
                // Cancellation stays silent. Other failures clear _versionDisk so the next
                // LoadVersionDisk(false) scans again instead of being skipped. The finally block
                // disposes this source and clears the field only if it is still this source,
                // leaving a newer scan untouched.
                if (!cts.IsCancellationRequested && ReferenceEquals(cts, _versionDiscovery) && _versionDisk != null)
                { _versionStatus.Text = "版本搜索失败。"; _versionDisk = null; }
            }
            finally { cts.Dispose(); if (ReferenceEquals(cts, _versionDiscovery)) _versionDiscovery = null; }
        }

        /* Disk search works directly with the selected resource folder and pages
         * results through a virtual ListView. This keeps the search independent
         * of version validity and avoids queuing one UI item per matched file. */
        void BuildDiskSearch(TabPage page) {
            // Three columns (label, stretching field, button) and four rows: three auto-sized rows
            // of inputs and a last row where the results take the remaining height.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 3; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var folder = new TextBox { Text = _curPath, Dock = DockStyle.Fill };
            var browse = new Button { Text = "浏览", AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var keyword = new TextBox { Dock = DockStyle.Fill };
            var byName = new CheckBox { Text = "文件名", AutoSize = true, Checked = true };
            var byText = new CheckBox { Text = "内容", AutoSize = true };
            var options = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
            var search = new Button { Text = "搜索", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var replace = new Button { Text = "全局替换", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            options.Controls.AddRange(new Control[] { byName, byText, search, replace });
            replace.Click += (s, e) => ShowDiskReplace(folder.Text.Trim(), keyword.Text.Trim());
            var results = new ListView { Dock = DockStyle.Fill, View = View.Details,
                VirtualMode = true, FullRowSelect = true, MultiSelect = false };
            results.Columns.Add("文件名", 110); results.Columns.Add("完整路径", 320);
            panel.Controls.Add(new Label { Text = "目录", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            panel.Controls.Add(folder, 1, 0); panel.Controls.Add(browse, 2, 0);
            panel.Controls.Add(new Label { Text = "关键字", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            panel.Controls.Add(keyword, 1, 1); panel.SetColumnSpan(keyword, 2);
            panel.Controls.Add(options, 0, 2); panel.SetColumnSpan(options, 3);
            panel.Controls.Add(results, 0, 3); panel.SetColumnSpan(results, 3);
            page.Controls.Add(panel);
            // The path captured here is used on Enter only when both the folder box and the
            // current _curPath are empty.
            string defaultFolder = _curPath;
            page.Enter += (s, e) => { if (String.IsNullOrEmpty(folder.Text))
                folder.Text = String.IsNullOrEmpty(_curPath) ? defaultFolder : _curPath; };
            browse.Click += (s, e) => { using (var d = new FolderBrowserDialog()) {
                if (folder.Text.Length != 0 && Directory.Exists(folder.Text)) d.SelectedPath = folder.Text;
                else if (_curPath.Length != 0 && Directory.Exists(_curPath)) d.SelectedPath = _curPath;
                if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath; } };

            // Each search assigns a new list to paths. Because the lambdas below capture the
            // variable, not a list, they always read the latest results.
            var paths = new List<string>();
            _diskSearchResults = results;
            _copyDiskSearchPath = () => {
                if (results.SelectedIndices.Count == 1 && results.SelectedIndices[0] < paths.Count)
                    Clipboard.SetText(paths[results.SelectedIndices[0]]);
            };
            var resultMenu = new ContextMenuStrip();
            var copyPath = resultMenu.Items.Add("复制路径", null, (s, e) => _copyDiskSearchPath());
            resultMenu.Opening += (s, e) => copyPath.Enabled = results.SelectedIndices.Count == 1;
            results.ContextMenuStrip = resultMenu;
            results.Disposed += (s, e) => resultMenu.Dispose();
            // In virtual mode, rows are built on demand. An index outside paths, possible while
            // VirtualListSize and the list are briefly out of step, yields a blank row instead of
            // an exception.
            results.RetrieveVirtualItem += (s, e) => {
                if (e.ItemIndex < 0 || e.ItemIndex >= paths.Count) {
                    e.Item = new ListViewItem(new[] { "", "" });
                    return;
                }
                string path = paths[e.ItemIndex];
                var item = new ListViewItem(new[] { Path.GetFileName(path), path });
                item.Tag = path; item.ImageIndex = IconIndex(path, false); e.Item = item;
            };
            // When the double click hits no item, the single selected row is opened instead.
            results.MouseDoubleClick += (s, e) => { if (e.Button != MouseButtons.Left) return;
                var hit = results.HitTest(e.Location);
                int i = hit.Item != null ? hit.Item.Index : -1;
                if (i < 0 && results.SelectedIndices.Count == 1) i = results.SelectedIndices[0];
                if (i >= 0 && i < paths.Count) OpenSearchResult(paths[i]); };

            // Holds the source of the running search; a new search or disposal of the page cancels
            // it.
            CancellationTokenSource active = null;
            page.Disposed += (s, e) => { if (active != null) active.Cancel(); };
            search.Click += async (s, e) => {
                string root = folder.Text.Trim();
                if (root.Length == 0 || String.IsNullOrEmpty(keyword.Text.Trim()) ||
                    (!byName.Checked && !byText.Checked)) return;
                if (active != null) active.Cancel();
                var cts = new CancellationTokenSource(); active = cts;
                replace.Enabled = false;
                // Old results are cleared before the await, so the list never shows matches from a
                // previous keyword.
                results.VirtualListSize = 0; paths = new List<string>();
                try {
                    string term = keyword.Text.Trim();
                    bool name = byName.Checked, content = byText.Checked;
                    // The list returned by the task replaces paths; VirtualListSize is set only
                    // after that, so every shown index is valid.
                    paths = await Task.Run(() => SearchDiskFiles(root, term, name, content, cts.Token), cts.Token);
                    results.VirtualListSize = paths.Count;
                    _lblItems.Text = paths.Count == 1
                        ? "找到 1 个文件"
                        : String.Format("找到 {0} 个文件", paths.Count);
                } catch (DirectoryNotFoundException) {
                    _lblItems.Text = "目录不存在或无法访问。";
                } catch (Exception) {
                    if (!cts.IsCancellationRequested) _lblItems.Text = "磁盘搜索失败。";
                } finally {
                    // Only the latest search re-enables the buttons and clears active. An older,
                    // cancelled search's finally block only disposes its own source.
                    if (ReferenceEquals(active, cts)) search.Enabled = replace.Enabled = true;
                    cts.Dispose();
                    if (ReferenceEquals(active, cts)) active = null;
                }
            };
        }

        /// <summary>
        /// Walks root depth-first with a stack and returns the full paths of matching files. A
        /// missing root throws DirectoryNotFoundException, which the caller shows as a message.
        /// Reparse-point directories, the root included, are skipped when popped. A name match is a
        /// case-insensitive substring test, so "npc" matches "MyNPC.txt". File contents are read
        /// only for IsScriptFile names that did not already match by name. Unreadable entries and
        /// directories are skipped silently.
        /// </summary>
        List<string> SearchDiskFiles(string root, string term,
                                     bool name, bool content, CancellationToken token) {
            var results = new List<string>();
            var pending = new Stack<DirectoryInfo>();
            var start = new DirectoryInfo(root);
            if (!start.Exists) throw new DirectoryNotFoundException("目录不存在或无法访问。");
            pending.Push(start);
            while (pending.Count != 0) {
                token.ThrowIfCancellationRequested();
                DirectoryInfo directory = pending.Pop();
                try {
                    if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos()) {
                        token.ThrowIfCancellationRequested();
                        try {
                            var sub = entry as DirectoryInfo;
                            if (sub != null) { pending.Push(sub); continue; }
                            bool match = name && entry.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                            if (!match && content && IsScriptFile(entry.Name)) {
                                // The detected encoding is not needed; only the decoded text is
                                // searched.
                                System.Text.Encoding ignored;
                                match = ReadTextFile(entry.FullName, out ignored)
                                    .IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                            }
                            if (match) results.Add(entry.FullName);
                        } catch (UnauthorizedAccessException) {
                        } catch (IOException) {
                        } catch (System.Security.SecurityException) { }
                    }
                } catch (UnauthorizedAccessException) {
                } catch (IOException) {
                } catch (System.Security.SecurityException) { }
            }
            return results;
        }
    }
}
