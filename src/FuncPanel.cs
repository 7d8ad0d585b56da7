/*
 * Builds a three-tab panel: a searchable command tree whose double-clicked entries are typed into
 * the editor, a lazily expanded file tree of ready drives plus the current server directory, and a
 * list of frequently used server files. Colors come from _cfg.Scheme when the controls are built,
 * and again whenever ApplyColors runs. Files picked in either the file tree or the list open
 * through MainForm.OpenFile on the hosting form, while directories open in Explorer. BuildUI
 * leaves the command tree empty, and it is filled only when LoadCommandTree runs or a key is
 * released in the search box.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;

namespace MirScriptEditor
{
    public class FuncPanel : UserControl
    {
        /// <summary>
        /// Shared settings source: its Scheme supplies every color, and CurServerDir roots both the
        /// file tree's first node and the often-used list.
        /// </summary>
        private ConfigManager _cfg;
        /// <summary>
        /// Target for InsertAtCursor, which touches only its TextBox.
        /// </summary>
        private EditorBox _editor;
        private TabControl _tab;

        private TreeView _cmdTree;
        private TextBox _cmdSearch;
        /// <summary>
        /// Created on the first click on a command node rather than in BuildUI, and disposed
        /// together with _cmdTree.
        /// </summary>
        private ToolTip _cmdTip;

        private TreeView _resTree;
        private ListBox _oftenList;

        public event EventHandler InsertCommand;

        /// <summary>
        /// cfg is read during construction by BuildUI, so it must already carry a Scheme.
        /// </summary>
        public FuncPanel(ConfigManager cfg, EditorBox editor)
        {
            _cfg = cfg;
            _editor = editor;
            BuildUI();
        }

        private void BuildUI()
        {
            Dock = DockStyle.Fill;
            BackColor = _cfg.Scheme.FuncPanelBackColor;

            _tab = new TabControl();
            _tab.Dock = DockStyle.Fill;
            // Fixed size mode makes every tab header 60x24 pixels regardless of its text.
            _tab.SizeMode = TabSizeMode.Fixed;
            _tab.ItemSize = new Size(60, 24);
            // Clamped to 2 because the panel has three tabs, indices 0 to 2.
            _tab.SelectedIndex = Math.Min(_cfg.CurFuncPanelTab, 2);

            var pageCmds = new TabPage("命令库");
            pageCmds.BackColor = _cfg.Scheme.FuncPanelBackColor;

            _cmdSearch = new TextBox();
            _cmdSearch.Dock = DockStyle.Top;
            _cmdSearch.Height = 24;
            _cmdSearch.KeyUp += CmdSearch_KeyUp;

            _cmdTree = new TreeView();
            _cmdTree.Dock = DockStyle.Fill;
            _cmdTree.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _cmdTree.ForeColor = _cfg.Scheme.FuncPanelForeColor;
            _cmdTree.BorderStyle = BorderStyle.None;
            // Keeps the selected command highlighted while focus is in the search box or the
            // editor.
            _cmdTree.HideSelection = false;
            _cmdTree.NodeMouseDoubleClick += CmdTree_NodeMouseDoubleClick;
            _cmdTree.NodeMouseClick += CmdTree_NodeMouseClick;

            // The search box is added after the Fill-docked tree, so docking gives the box the top
            // strip first and the tree fills the rest. Swapping these two Add calls would let the
            // box cover the tree's top rows.
            pageCmds.Controls.Add(_cmdTree);
            pageCmds.Controls.Add(_cmdSearch);
            _tab.TabPages.Add(pageCmds);

            var pageRes = new TabPage("资源管理器");
            pageRes.BackColor = _cfg.Scheme.FuncPanelBackColor;

            _resTree = new TreeView();
            _resTree.Dock = DockStyle.Fill;
            _resTree.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _resTree.BorderStyle = BorderStyle.None;
            _resTree.BeforeExpand += ResTree_BeforeExpand;
            _resTree.NodeMouseDoubleClick += ResTree_NodeMouseDoubleClick;

            // Only drives reporting IsReady get a node. Each node carries its root path in Tag and
            // a "..." placeholder child, so the expand arrow appears before any directory is read.
            foreach (var d in System.IO.DriveInfo.GetDrives())
            {
                if (d.IsReady)
                {
                    var node = new TreeNode(d.Name);
                    node.Tag = d.RootDirectory.FullName;
                    node.Nodes.Add(new TreeNode("..."));
                    _resTree.Nodes.Add(node);
                }
            }

            // The server directory, when set and present on disk, is inserted at index 0 so it
            // sits above the drives. It uses the same Tag and placeholder scheme as they do.
            if (!string.IsNullOrEmpty(_cfg.CurServerDir) && System.IO.Directory.Exists(_cfg.CurServerDir))
            {
                var node = new TreeNode("📁 当前服务端: " + Path.GetFileName(_cfg.CurServerDir));
                node.Tag = _cfg.CurServerDir;
                node.Nodes.Add(new TreeNode("..."));
                _resTree.Nodes.Insert(0, node);
            }

            pageRes.Controls.Add(_resTree);
            _tab.TabPages.Add(pageRes);

            var pageOften = new TabPage("常用文件");
            pageOften.BackColor = _cfg.Scheme.FuncPanelBackColor;

            _oftenList = new ListBox();
            _oftenList.Dock = DockStyle.Fill;
            _oftenList.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _oftenList.ForeColor = _cfg.Scheme.FuncPanelForeColor;
            _oftenList.DoubleClick += OftenList_DoubleClick;
            // Runs after _oftenList is created because it writes straight into its Items.
            LoadOftenList();

            pageOften.Controls.Add(_oftenList);
            _tab.TabPages.Add(pageOften);

            Controls.Add(_tab);
        }

        /// <summary>
        /// Re-reads scheme colors onto the existing controls; as in BuildUI, _resTree only gets a
        /// background. Node colors set by LoadCommandTree are not refreshed here.
        /// </summary>
        public void ApplyColors()
        {
            BackColor = _cfg.Scheme.FuncPanelBackColor;
            _cmdTree.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _cmdTree.ForeColor = _cfg.Scheme.FuncPanelForeColor;
            _resTree.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _oftenList.BackColor = _cfg.Scheme.FuncPanelBackColor;
            _oftenList.ForeColor = _cfg.Scheme.FuncPanelForeColor;
        }

        // ---------------------------------------------------------------
        // Often-used file list
        // ---------------------------------------------------------------

        private void LoadOftenList()
        {
            // Each item is one string, "label | full path". OftenList_DoubleClick recovers the
            // path by splitting at the first '|', so both methods must agree on this format.
            string listPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "int", "oftenlist.txt");
            _oftenList.Items.Clear();

            string serverDir = _cfg.CurServerDir;
            // With no server directory configured, a literal folder name stands in as the root.
            // The items then hold relative paths built on that name.
            if (string.IsNullOrEmpty(serverDir)) serverDir = "服务端根目录";

            // Common default items
            _oftenList.Items.Add("安全区登录点 | " + Path.Combine(serverDir, "Mir200", "Envir", "StartPoint.txt"));
            _oftenList.Items.Add("地图触发配置 | " + Path.Combine(serverDir, "Mir200", "Envir", "MapQuest.txt"));
            _oftenList.Items.Add("沙巴克配置 | " + Path.Combine(serverDir, "Mir200", "Castle", "0", "SabukW.txt"));
            _oftenList.Items.Add("物品解包配置 | " + Path.Combine(serverDir, "Mir200", "Envir", "UnbindList.txt"));
            _oftenList.Items.Add("物品备注 | " + Path.Combine(serverDir, "Mir200", "Envir", "ItemDescList.txt"));
            _oftenList.Items.Add("管理命令 | " + Path.Combine(serverDir, "Mir200", "Envir", "UserCmd.txt"));
            _oftenList.Items.Add("资源目录 | " + Path.Combine(serverDir, "Mir200", "Envir", "EffectImageList.txt"));
            _oftenList.Items.Add("假人名字 | " + Path.Combine(serverDir, "Mir200", "Envir", "DummyNameList.txt"));
            _oftenList.Items.Add("消息过滤 | " + Path.Combine(serverDir, "Mir200", "Envir", "FilterMsgList.txt"));
            // A trailing separator marks a folder; Directory.Exists accepts it, so double-clicking
            // opens Explorer.
            _oftenList.Items.Add("怪物爆率目录 | " + Path.Combine(serverDir, "Mir200", "Envir", "MonItems\\"));
            _oftenList.Items.Add("游戏公告目录 | " + Path.Combine(serverDir, "Mir200", "Notice\\"));

            // Extra entries come from int\oftenlist.txt beside the executable, one "label|relative
            // path" per line, and are appended after the defaults.
            if (File.Exists(listPath))
            {
                // Decoded with Encoding.Default rather than a fixed encoding, so the file must be
                // saved in that encoding for non-ASCII labels to read correctly.
                string[] lines = File.ReadAllLines(listPath, Encoding.Default);
                foreach (var line in lines)
                {
                    // Blank lines and lines starting with ';' are skipped as comments.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";")) continue;
                    int sep = line.IndexOf('|');
                    // sep > 0 skips lines with no '|' and lines whose label would be empty, such
                    // as "|Mir200\x.txt".
                    if (sep > 0)
                    {
                        string desc = line.Substring(0, sep);
                        // The path part is not trimmed. If it is already rooted, Path.Combine
                        // returns it unchanged, so absolute paths in the list ignore serverDir.
                        string relPath = line.Substring(sep + 1);
                        _oftenList.Items.Add(desc + " | " + Path.Combine(serverDir, relPath));
                    }
                }
            }
        }

        private void OftenList_DoubleClick(object sender, EventArgs e)
        {
            if (_oftenList.SelectedItem == null) return;
            string item = _oftenList.SelectedItem.ToString();
            int sep = item.IndexOf('|');
            if (sep < 0) return;

            // Trim drops the space left by the " | " separator; for example, "Cmds |
            // C:\srv\Mir200\Envir\UserCmd.txt" yields "C:\srv\Mir200\Envir\UserCmd.txt".
            string path = item.Substring(sep + 1).Trim();
            if (Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            else if (File.Exists(path))
            {
                // The file opens only when the panel is hosted in a MainForm; otherwise the
                // double-click does nothing.
                MainForm form = this.FindForm() as MainForm;
                if (form != null) form.OpenFile(path);
            }
            else
            {
                MessageBox.Show("路径不存在:\n" + path, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---------------------------------------------------------------
        // Command library
        // ---------------------------------------------------------------

        public void LoadCommandTree()
        {
            // Rebuilds from scratch inside BeginUpdate/EndUpdate so the tree repaints once. Each
            // category is expanded as it is added.
            _cmdTree.BeginUpdate();
            _cmdTree.Nodes.Clear();
            foreach (var cat in CommandLibrary.Categories)
            {
                var catNode = _cmdTree.Nodes.Add(cat.Name);
                catNode.ForeColor = _cfg.Scheme.FuncPanelForeColor;

                foreach (var cmd in cat.Commands)
                {
                    var cmdNode = catNode.Nodes.Add(cmd.Name);
                    cmdNode.Tag = cmd;
                    // Flow control is checked before check commands, so a command flagged as both
                    // gets FlowControlColor. Everything else is colored as an executed command.
                    if (cmd.IsFlowControl)
                    {
                        cmdNode.ForeColor = _cfg.Scheme.FlowControlColor;
                    }
                    else if (cmd.IsCheckCmd)
                    {
                        cmdNode.ForeColor = _cfg.Scheme.CheckCmdColor;
                    }
                    else
                    {
                        cmdNode.ForeColor = _cfg.Scheme.ExecCmdColor;
                    }
                }

                catNode.Expand();
            }
            _cmdTree.EndUpdate();
        }

        /// <summary>
        /// Runs on every key release, arrows included, and rebuilds the whole tree each time. An
        /// empty or all-space query restores the full category view.
        /// </summary>
        private void CmdSearch_KeyUp(object sender, KeyEventArgs e)
        {
            string query = _cmdSearch.Text.Trim();
            if (string.IsNullOrEmpty(query))
            {
                LoadCommandTree();
                return;
            }

            var matched = CommandLibrary.Search(query);
            _cmdTree.BeginUpdate();
            _cmdTree.Nodes.Clear();

            // Results go under one root whose text shows the match count. Each node adds " - " and
            // the description, unlike the full tree, which shows names only. Tag still holds the
            // CommandInfo, so clicks behave the same.
            var catNode = _cmdTree.Nodes.Add($"搜索结果 ({matched.Count})");
            foreach (var cmd in matched)
            {
                var cmdNode = catNode.Nodes.Add(cmd.Name + " - " + cmd.Description);
                cmdNode.Tag = cmd;
                if (cmd.IsFlowControl)
                {
                    cmdNode.ForeColor = _cfg.Scheme.FlowControlColor;
                }
                else if (cmd.IsCheckCmd)
                {
                    cmdNode.ForeColor = _cfg.Scheme.CheckCmdColor;
                }
                else
                {
                    cmdNode.ForeColor = _cfg.Scheme.ExecCmdColor;
                }
            }
            catNode.Expand();
            _cmdTree.EndUpdate();
        }

        private void CmdTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only command nodes carry a CommandInfo Tag, so category and search-root nodes are
            // ignored.
            if (e.Node.Tag is CommandInfo cmd)
            {
                // One ToolTip serves every click and is released with the tree.
                if (_cmdTip == null) { _cmdTip = new ToolTip(); _cmdTip.ShowAlways = true; _cmdTree.Disposed += (s, a) => _cmdTip.Dispose(); }
                string msg = $"{cmd.Name}\n分类: {cmd.Category}\n语法: {cmd.Syntax}\n说明: {cmd.Description}";
                // The tooltip is bound to the whole tree, not a node, so it shows the last clicked
                // command wherever the mouse hovers over the tree.
                _cmdTip.SetToolTip(_cmdTree, msg);
            }
        }

        private void CmdTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Tag is CommandInfo cmd)
            {
                // Falls back to the bare name when the command has no Syntax.
                InsertAtCursor(cmd.Syntax ?? cmd.Name);
            }
        }

        /// <summary>
        /// Inserts at SelectionStart without removing any selected text, reassigns the whole Text,
        /// then puts the caret just past the insertion. For example, pos 10 and "GOTO" (4
        /// characters) leave the caret at 14.
        /// </summary>
        public void InsertAtCursor(string text)
        {
            RichTextBox tb = _editor.TextBox;
            int pos = tb.SelectionStart;
            tb.Text = tb.Text.Insert(pos, text);
            tb.SelectionStart = pos + text.Length;
            tb.SelectionLength = 0;
            tb.Focus();
            tb.ScrollToCaret();
        }

        // ---------------------------------------------------------------
        // Resource tree
        // ---------------------------------------------------------------

        private void ResTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            // Children are loaded only while the node still holds just the "..." placeholder.
            // Clearing it first means later expands keep the loaded children and never reread the
            // disk.
            if (node.Nodes.Count == 1 && node.Nodes[0].Text == "...")
            {
                node.Nodes.Clear();
                string path = node.Tag as string;
                if (string.IsNullOrEmpty(path)) return;

                try
                {
                    // Subfolders come first, each with its own placeholder, followed by .txt, .ini
                    // and .map files as separate groups in that order. Other file types are not
                    // listed.
                    foreach (var dir in Directory.GetDirectories(path))
                    {
                        var childNode = new TreeNode(Path.GetFileName(dir));
                        childNode.Tag = dir;
                        childNode.Nodes.Add(new TreeNode("..."));
                        node.Nodes.Add(childNode);
                    }
                    // txt = steel blue, ini = violet, map = dark gray
                    foreach (var file in Directory.GetFiles(path, "*.txt"))
                    {
                        var fileNode = new TreeNode(Path.GetFileName(file));
                        fileNode.Tag = file;
                        fileNode.ForeColor = System.Drawing.Color.SteelBlue;
                        node.Nodes.Add(fileNode);
                    }
                    foreach (var file in Directory.GetFiles(path, "*.ini"))
                    {
                        var fileNode = new TreeNode(Path.GetFileName(file));
                        fileNode.Tag = file;
                        fileNode.ForeColor = System.Drawing.Color.DarkViolet;
                        node.Nodes.Add(fileNode);
                    }
                    foreach (var file in Directory.GetFiles(path, "*.map"))
                    {
                        var fileNode = new TreeNode(Path.GetFileName(file));
                        fileNode.Tag = file;
                        fileNode.ForeColor = System.Drawing.Color.DarkGray;
                        node.Nodes.Add(fileNode);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Tag holds a full path for drives, folders and files, so the same directory-then-file
        /// check as the often-used list chooses Explorer or the editor. A missing path is ignored
        /// without a message.
        /// </summary>
        private void ResTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            string path = e.Node.Tag as string;
            if (string.IsNullOrEmpty(path)) return;

            if (Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            else if (File.Exists(path))
            {
                MainForm form = this.FindForm() as MainForm;
                if (form != null)
                {
                    form.OpenFile(path);
                }
            }
        }
    }
}
