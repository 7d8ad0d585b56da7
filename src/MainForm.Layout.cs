/*
 * Builds the explorer side of the main form and moves it between folders. It creates the address
 * bar, the owner-drawn document tabs with their close boxes, the outline pane with its delayed
 * refresh, the file list and its context menu, and the status bar. Navigate is the single entry
 * point that changes `_curPath`. NavBack, NavFwd and NavUp feed it, and it keeps the `_back` and
 * `_fwd` history lists in step. Folder tree branches fill in when they expand: each child folder
 * gets a "..." placeholder, and RefreshDirectoryBranch later reconciles the children against the
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Makes a flat 30×26 button with a light-blue hover tint and its own tooltip, and runs the
        /// given action on click.
        /// </summary>
        private Button AddrBtn(string text, string tip, Action a)
        {
            Button b = new Button
            {
                Text = text,
                Width = 30,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 10f),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 2, 0)
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 238, 250);
            b.BackColor = Color.Transparent;
            new ToolTip().SetToolTip(b, tip);
            b.Click += delegate { a(); };
            return b;
        }

        private void BuildAddrBar()
        {
            // The row has three columns. The first is a fixed 104 px for the nav buttons: three 30
            // px buttons with 2 px right margins take 96 px, and nav's own 4 px margin brings it
            // to 100. The second stretches to fill whatever is left for the path label, and the
            // third is a fixed 226 px for the search box.
            _addrBar = new Panel { BackColor = Color.FromArgb(243, 243, 243), Padding = new Padding(4, 4, 6, 4) };
            TableLayoutPanel h = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            h.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            h.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            h.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 226f));
            h.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            h.AutoSize = false;

            FlowLayoutPanel nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 4, 0)
            };
            nav.Controls.Add(AddrBtn("←", "后退 (Alt+←)", NavBack));
            nav.Controls.Add(AddrBtn("→", "前进 (Alt+→)", NavFwd));
            nav.Controls.Add(AddrBtn("↑", "向上一级 (Alt+↑)", NavUp));
            h.Controls.Add(nav, 0, 0);

            Panel box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 1, 4, 1), BackColor = Color.Transparent, Margin = new Padding(0) };
            _addrLabel = new Label
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 4, 0),
                AutoEllipsis = true,
                Font = new Font("微软雅黑", 9f),
                Cursor = Cursors.IBeam
            };
            // The path label is read-only; double-clicking it is the way to type a path, through
            // ShowGotoDialog.
            _addrLabel.DoubleClick += delegate { ShowGotoDialog(); };
            new ToolTip().SetToolTip(_addrLabel, "双击输入路径");
            box.Controls.Add(_addrLabel);
            h.Controls.Add(box, 1, 0);

            Panel searchBox = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 1, 0, 1), Margin = new Padding(0) };
            TextBox search = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("微软雅黑", 9f) };
            // The message is sent from HandleCreated because it needs the native window handle,
            // which does not exist before this point.
            search.HandleCreated += delegate { SendMessage(search.Handle, 0x1501, (IntPtr)1, "搜索此电脑"); };
            // Enter starts a search with the trimmed text. SuppressKeyPress keeps that Enter from
            // reaching the text box as a key press.
            search.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    SearchHere(search.Text.Trim());
                    e.SuppressKeyPress = true;
                }
            };
            searchBox.Controls.Add(search);
            h.Controls.Add(searchBox, 2, 0);
            _addrBar.Controls.Add(h);
        }

        /// <summary>
        /// Shows a modal dialog prefilled with the current folder; Enter presses OK through
        /// AcceptButton. Only an existing directory is navigated to. Any other text, including a
        /// file path, gets a warning, even though Navigate itself could open files.
        /// </summary>
        private void ShowGotoDialog()
        {
            using (Form d = new Form
            {
                Text = "转到文件夹",
                Size = new Size(520, 130),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                TextBox tb = new TextBox { Location = new Point(12, 14), Width = 480, Text = _curPath };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(420, 50), Width = 72 };
                d.Controls.Add(tb);
                d.Controls.Add(ok);
                d.AcceptButton = ok;
                if (d.ShowDialog() == DialogResult.OK)
                {
                    string p = tb.Text.Trim();
                    if (Directory.Exists(p)) Navigate(p);
                    else MessageBox.Show("路径不存在: " + p, "转到", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// `_resourcePage`, `_navTree` and `_directoryRefresh` must already exist when this runs,
        /// because their events are hooked directly here. BuildLeftSidebar runs first, and the
        /// address bar is docked on top of the resource page.
        /// </summary>
        private void BuildMainArea()
        {
            _mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1, SplitterWidth = 5 };

            BuildLeftSidebar();
            BuildAddrBar();
            _addrBar.Dock = DockStyle.Top; _addrBar.Height = 34;
            _resourcePage.Controls.Add(_addrBar);
            _navTree.AfterExpand += (s, e) => SyncDirectoryWatches();
            _navTree.AfterCollapse += (s, e) => SyncDirectoryWatches();
            _directoryRefresh.Tick += (s, e) => RefreshChangedDirectories();

            SplitContainer mid = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };

            _centerTabs = new TabControl
            {
                Dock = DockStyle.Fill,
                SizeMode = TabSizeMode.Normal,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                Padding = new Point(14, 5)
            };
            // `hotClose` is the tab whose close box is under the mouse. updateHot repaints only
            // the previous and the new hot tab when it changes. MouseLeave passes (-1,-1), which
            // lies in no tab and so clears it. ControlRemoved rechecks from the cursor, because
            // tabs shift left after a close.
            TabPage hotClose = null;
            Action<Point> updateHot = pt =>
            {
                TabPage next = null;
                for (int i = 0; i < _centerTabs.TabCount; i++)
                    if (TabCloseBounds(_centerTabs.GetTabRect(i)).Contains(pt))
                    {
                        next = _centerTabs.TabPages[i];
                        break;
                    }
                if (hotClose == next) return;
                TabPage old = hotClose;
                hotClose = next;
                foreach (TabPage p in new[] { old, next })
                {
                    if (p == null) continue;
                    // A page that was just removed has index -1, so there is no rectangle to
                    // invalidate for it.
                    int i = _centerTabs.TabPages.IndexOf(p);
                    if (i >= 0) _centerTabs.Invalidate(_centerTabs.GetTabRect(i));
                }
            };
            _centerTabs.MouseMove += (s, e) => updateHot(e.Location);
            _centerTabs.MouseLeave += (s, e) => updateHot(new Point(-1, -1));
            _centerTabs.ControlRemoved += (s, e) => updateHot(_centerTabs.PointToClient(Cursor.Position));
            // Fills the whole tab rectangle with the strip colour, then fills a rectangle inset by
            // 1 px with the normal or selected colour, leaving a border. The active tab also gets
            // a 3 px highlight bar along its top. The close box turns red when hot, and the title
            // is centred in the width left after removing the close box. NoPrefix makes an '&' in
            // a file name show as-is.
            _centerTabs.DrawItem += (sender, e) =>
            {
                Rectangle r = _centerTabs.GetTabRect(e.Index);
                bool active = e.Index == _centerTabs.SelectedIndex;
                ColorScheme scheme = ColorScheme.Active(_cfg);
                Color fg = active ? scheme.TabSelectedForeColor : scheme.TabNormalForeColor;
                using (SolidBrush bg = new SolidBrush(scheme.TabBackColor))
                    e.Graphics.FillRectangle(bg, r);
                using (SolidBrush tb = new SolidBrush(active ? scheme.TabSelectedBackColor : scheme.TabNormalBackColor))
                    e.Graphics.FillRectangle(tb, Rectangle.Inflate(r, -1, -1));
                if (active)
                    using (SolidBrush ind = new SolidBrush(scheme.TabSelectedHighlightColor))
                        e.Graphics.FillRectangle(ind, r.X, r.Y, r.Width, 3);
                Rectangle xr = TabCloseBounds(r);
                bool hovered = hotClose == _centerTabs.TabPages[e.Index];
                if (hovered) e.Graphics.FillRectangle(Brushes.Firebrick, xr);
                TextRenderer.DrawText(e.Graphics, "×", _centerTabs.Font, xr, hovered ? Color.White : fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                r.Width -= xr.Width;
                TextRenderer.DrawText(e.Graphics, _centerTabs.TabPages[e.Index].Text, _centerTabs.Font, r, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            };
            InstallDocumentTabActions();
            // A left click inside any tab's close box closes that tab; other clicks change nothing
            // here and selection works normally.
            _centerTabs.MouseClick += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                for (int i = 0; i < _centerTabs.TabCount; i++)
                    if (TabCloseBounds(_centerTabs.GetTabRect(i)).Contains(e.Location))
                    {
                        CloseDocument(_centerTabs.TabPages[i]);
                        return;
                    }
            };
            // Switching tabs drops any pending outline refresh and points the outline at the new
            // tab's editor, or at null when no tab remains. `_lblSize` is checked because the
            // status bar may not be built yet.
            _centerTabs.SelectedIndexChanged += delegate
            {
                CancelPendingOutline();
                if (_outline != null)
                    _outline.SetEditor(_centerTabs.SelectedTab == null ? null : CurEditor);
                if (_lblSize != null) UpdateStatus();
            };

            mid.Panel1.Controls.Add(_centerTabs);
            mid.Panel1.Controls.Add(BuildVersionCheckBar());

            _rightSplit = mid;
            _outline = new OutlinePanel(_cfg, null);
            mid.Panel2.Controls.Add(_outline);
            // Delays the outline refresh by 400 ms. A tick refreshes only if the pending page is
            // still selected and its editor is alive and current. While that editor is composing
            // with the IME, the tick returns without cancelling, so a later tick tries again. In
            // every other case the pending state is cancelled first.
            _outlineTimer = new Timer { Interval = 400 };
            _outlineTimer.Tick += delegate
            {
                TabPage page = _outlinePendingPage;
                EditorBox editor = _outlinePendingEditor;
                bool current = page != null && page == _centerTabs.SelectedTab && editor != null && !editor.IsDisposed && editor == CurEditor;
                if (current && editor.IsImeActive) return;
                CancelPendingOutline();
                if (current) _outline.RefreshOutline();
            };
            // The timer lives exactly as long as the outline panel. Setting it to null after
            // disposal marks it as gone for any other code that checks it.
            _outline.Disposed += delegate { CancelPendingOutline(); _outlineTimer.Dispose(); _outlineTimer = null; };
            // The outline pane starts hidden; the splitter only shows the tabs until Panel2 is
            // expanded.
            mid.Panel2Collapsed = true;

            _mainSplit.Panel2.Controls.Add(mid);
        }

        private void BuildFileList()
        {
            // The small image list starts empty and grows through IconIndex, one image per
            // distinct icon key.
            _fileList = new ListView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                FullRowSelect = true,
                LabelEdit = true,
                GridLines = false,
                ShowItemToolTips = true,
                View = View.Details,
                HideSelection = false,
                SmallImageList = new ImageList { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit }
            };
            _fileList.Columns.Add("名称", 320);
            _fileList.Columns.Add("修改日期", 160);
            _fileList.Columns.Add("类型", 140);
            _fileList.Columns.Add("大小", 100);
            _fileList.DoubleClick += FileList_DoubleClick;
            _fileList.ItemSelectionChanged += (s, e) => UpdateStatus();
            // Records whether a rename really began; an earlier handler may already have set
            // CancelEdit.
            _fileList.BeforeLabelEdit += (sender, e) => { _editingFileLabel = !e.CancelEdit; };
            _fileList.AfterLabelEdit += FileList_AfterLabelEdit;
            _fileList.KeyDown += FileList_KeyDown;
            // Marks Alt+Left, Alt+Right and Alt+Up as input keys, so the list's KeyDown handler
            // receives them instead of the default handling taking them.
            _fileList.PreviewKeyDown += (s, e) => { if (e.Alt && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up)) e.IsInputKey = true; };
            _fileList.ContextMenuStrip = BuildFileContextMenu();
        }

        /// <summary>
        /// Caches one image index per key: "&lt;drive&gt;" for a root path, "&lt;dir&gt;" for any
        /// other folder, or the lower-cased extension for a file. For example, "C:\" equals its own
        /// root and is a drive, while "C:\Temp" is "&lt;dir&gt;". "A.TXT" and "b.txt" share the
        /// ".txt" entry. A failed shell lookup is cached as -1, so it is not retried, and callers
        /// get -1 for no icon.
        /// </summary>
        private int IconIndex(string path, bool folder)
        {
            bool drive = folder && string.Equals(path, Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase);
            string key = drive ? "<drive>" : folder ? "<dir>" : (Path.GetExtension(path) ?? "").ToLowerInvariant();
            int existing;
            if (_iconIndex.TryGetValue(key, out existing)) return existing;
            Image bmp = ShellIcons.GetIcon(drive ? path : folder ? "Folder" : key, folder);
            if (bmp == null) { _iconIndex[key] = -1; return -1; }
            _fileList.SmallImageList.Images.Add(bmp);
            int i = _fileList.SmallImageList.Images.Count - 1;
            _iconIndex[key] = i;
            return i;
        }

        /// <summary>
        /// Open in editor and Properties get real shortcut keys (Ctrl+O, Alt+Enter). Rename and
        /// delete only display "F2" and "Delete" as text and register no shortcut on the item.
        /// </summary>
        private ContextMenuStrip BuildFileContextMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(new ToolStripMenuItem("打开", null, (s, e) => OpenDefault()));
            m.Items.Add(new ToolStripMenuItem("在编辑器中打开", null, (s, e) => OpenEditor(), Keys.Control | Keys.O));
            m.Items.Add(new ToolStripMenuItem("打开方式...", null, (s, e) => OpenWithDefault()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("剪切", null, (s, e) => Cut()));
            m.Items.Add(new ToolStripMenuItem("复制", null, (s, e) => Copy()));
            m.Items.Add(new ToolStripMenuItem("粘贴", null, (s, e) => Paste()));
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem rename = new ToolStripMenuItem("重命名", null, (s, e) => RenameItem());
            rename.ShortcutKeyDisplayString = "F2";
            ToolStripMenuItem delete = new ToolStripMenuItem("删除", null, (s, e) => DeleteItem());
            delete.ShortcutKeyDisplayString = "Delete";
            m.Items.Add(rename);
            m.Items.Add(delete);
            // Whether rename and delete are enabled is rechecked each time the menu opens, for
            // whatever path is selected at that moment.
            m.Opening += delegate { rename.Enabled = delete.Enabled = CanModifyResourceFile(SelectedResourcePath(), null); };
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("发送到 → 桌面快捷方式", null, (s, e) => SendToDesktop()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(new ToolStripMenuItem("属性", null, (s, e) => ShowProperties(), Keys.Alt | Keys.Enter));
            return m;
        }

        /// <summary>
        /// The items label springs to take the spare width, pushing the other labels to the right.
        /// The encoding label, search status and marquee progress bar stay hidden until they are
        /// needed. Clicking the encoding label reopens the selected tab.
        /// </summary>
        private void BuildStatusBar()
        {
            _status = new StatusStrip { BackColor = Color.FromArgb(240, 240, 240), ForeColor = Color.FromArgb(40, 40, 40), SizingGrip = true };
            _lblItems = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = "就绪" };
            _lblSel = new ToolStripStatusLabel();
            _lblSize = new ToolStripStatusLabel();
            _status.Items.Add(_lblItems);
            _status.Items.Add(_lblSel);
            _status.Items.Add(_lblSize);
            _lblEncoding = new ToolStripStatusLabel { Visible = false, ToolTipText = "点击按指定编码重新打开（不会写入磁盘）" };
            _lblEncoding.Click += delegate { ReopenWithEncoding(_centerTabs.SelectedTab); };
            _status.ShowItemToolTips = true;
            _status.Items.Add(_lblEncoding);
            _gotoSearchStatus = new ToolStripStatusLabel { Visible = false };
            _gotoSearchProgress = new ToolStripProgressBar { Visible = false, AutoSize = false, Width = 72, Style = ProgressBarStyle.Marquee };
            _status.Items.Add(_gotoSearchStatus);
            _status.Items.Add(_gotoSearchProgress);
        }

        /// <summary>
        /// A file path opens in the editor with no history change, and a path that does not exist
        /// is ignored. The current folder is pushed onto `_back` unless it already sits on top, so
        /// reopening the same folder does not stack duplicates. Past 100 entries the oldest is
        /// dropped. `_curPath` stores the full path while the label shows the path as it was
        /// passed. The list filter is reset on every navigation.
        /// </summary>
        private void Navigate(string path, bool keepForward = false)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (File.Exists(path))
            {
                OpenEditor(path, true);
                return;
            }
            if (!Directory.Exists(path)) return;
            if (!string.IsNullOrEmpty(_curPath) && (_back.Count == 0 || _back[_back.Count - 1] != _curPath))
            {
                _back.Add(_curPath);
                if (_back.Count > 100) _back.RemoveAt(0);
            }

            // Any new navigation invalidates the forward history; stepping back or forward keeps it.
            if (!keepForward) _fwd.Clear();
            _curPath = Path.GetFullPath(path);
            _fileListFilter = "";
            if (_addrLabel != null)
                _addrLabel.Text = path;
            RefreshList();
            UpdateStatus();
            UpdateNavTree();
            SyncDirectoryWatches();
        }

        /// <summary>
        /// Pops the newest back entry and pushes the current folder onto forward. For example, with
        /// back [A,B], current C: back becomes [A], forward [C], and current B.
        /// </summary>
        private void NavBack()
        {
            if (_back.Count == 0) return;
            string p = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            if (!string.IsNullOrEmpty(_curPath)) _fwd.Add(_curPath);
            // Clearing the current path before Navigate means the folder being left was already
            // pushed to forward and is not compared against again. A folder gone since leaves the
            // current one in place.
            string left = _curPath;
            _curPath = "";
            Navigate(p, true);
            if (_curPath.Length == 0) _curPath = left;
        }

        /// <summary>
        /// Navigate pushes the current folder onto back, so the two lists mirror each other. For
        /// example, with back [A], forward [C], current B: forward becomes [], back [A,B], and
        /// current C.
        /// </summary>
        private void NavFwd()
        {
            if (_fwd.Count == 0) return;
            string p = _fwd[_fwd.Count - 1];
            _fwd.RemoveAt(_fwd.Count - 1);
            Navigate(p, true);
        }

        /// <summary>Alt+←, Alt+→ and Alt+↑ in the explorer run the address bar's buttons.</summary>
        private bool NavKey(KeyEventArgs e)
        {
            // The cast on NavUp gives the conditional chain a common delegate type. Returns true
            // only when one of the three chords matched and ran.
            Action nav = e.KeyData == (Keys.Alt | Keys.Left) ? NavBack : e.KeyData == (Keys.Alt | Keys.Right) ? NavFwd
                : e.KeyData == (Keys.Alt | Keys.Up) ? (Action)NavUp : null;
            if (nav != null) { nav(); e.Handled = true; }
            return nav != null;
        }

        /// <summary>
        /// At a drive root GetParent returns null, and an empty `_curPath` makes it throw. Both
        /// exceptions are swallowed, so going up does nothing there.
        /// </summary>
        private void NavUp()
        {
            try { Navigate(Directory.GetParent(_curPath).FullName); } catch { }
        }

        /// <summary>
        /// A branch is re-read from disk every time it expands, so it picks up changes made while
        /// it was collapsed.
        /// </summary>
        private void NavTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            RefreshDirectoryBranch(e.Node);
        }

        /// <summary>
        /// Matches the node's current children to the disk listing by path, ignoring case. A reused
        /// node keeps its own children and expanded state. A new folder gets a "..." placeholder
        /// child so it shows an expander. Files appear only when IsEditorTextFile accepts them. Any
        /// child not matched, including an untagged placeholder, is removed. If the folder cannot
        /// be read, the branch is left as it was.
        /// </summary>
        private void RefreshDirectoryBranch(TreeNode node)
        {
            string path = node.Tag as string;
            if (path == null) return;
            string[] dirs;
            string[] files;
            try
            {
                dirs = Directory.GetDirectories(path);
                files = Directory.GetFiles(path);
            }
            catch (UnauthorizedAccessException) { return; }
            catch (IOException) { return; }

            Dictionary<string, TreeNode> oldNodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            HashSet<TreeNode> keep = new HashSet<TreeNode>();
            foreach (TreeNode child in node.Nodes)
            {
                string old = child.Tag as string;
                if (old != null) oldNodes[old] = child;
            }

            _navTree.BeginUpdate();
            try
            {
                foreach (string d in dirs)
                {
                    TreeNode child;
                    if (!oldNodes.TryGetValue(d, out child))
                    {
                        // New nodes are appended after the existing ones, so the sibling order is
                        // not re-sorted on refresh.
                        child = node.Nodes.Add(Path.GetFileName(d));
                        child.Nodes.Add("...");
                    }
                    else child.Text = Path.GetFileName(d);
                    child.Tag = d;
                    keep.Add(child);
                }
                foreach (string f in files)
                {
                    if (!IsEditorTextFile(f)) continue;
                    TreeNode child;
                    if (!oldNodes.TryGetValue(f, out child))
                    {
                        int icon = IconIndex(f, false);
                        child = new TreeNode(Path.GetFileName(f), icon, icon);
                        node.Nodes.Add(child);
                    }
                    else child.Text = Path.GetFileName(f);
                    child.Tag = f;
                    keep.Add(child);
                }
                // Walks backwards so that RemoveAt does not shift the indexes still to be visited.
                for (int i = node.Nodes.Count - 1; i >= 0; i--)
                    if (!keep.Contains(node.Nodes[i])) node.Nodes.RemoveAt(i);
            }
            finally { _navTree.EndUpdate(); }
        }

        /// <summary>
        /// Collects path-to-node pairs for every expanded, tagged node, descending only through
        /// expanded nodes. A collapsed node and its whole subtree are skipped, even if deeper nodes
        /// are still marked expanded. A path seen twice keeps the last node found.
        /// </summary>
        private void AddExpandedDirectories(TreeNodeCollection nodes, Dictionary<string, TreeNode> wanted)
        {
            foreach (TreeNode node in nodes)
            {
                string path = node.Tag as string;
                if (node.IsExpanded && path != null)
                {
                    wanted[path] = node;
                    AddExpandedDirectories(node.Nodes, wanted);
                }
            }
        }
    }
}
