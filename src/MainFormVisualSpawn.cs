/*
 * Drives four features of the main form: jumping to a recorded variable use, the "often used" tree
 * of built-in and per-user shortcuts, the visual monster-spawn editor for MonGen.txt, and
 * cancelling a drop-rate check. The shortcut code shares one per-user list file: the tree page
 * reads it, and the add and delete actions rewrite it whole through a temporary file before they
 * change the tree. The spawn editor reads MonGen.txt into a snapshot holding file identity and
 * bytes. It refuses text that does not re-encode to the same bytes. On save it checks the file
 * against that snapshot, swaps in a temporary copy with File.Replace and updates the snapshot so
 * the next save compares against what was written. The open text tabs in _tabPath are consulted
 * both when jumping to a hit and when saving spawns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The method only moves the caret when the path has no link and the recorded line still
        /// matches the current text. Every other outcome, including read failures, ends in the
        /// information box at the bottom. The only way to skip that box is the early return after
        /// the line is selected.
        /// </summary>
        private void JumpToVariableHit(MainForm.VariableHit hit)
        {
            if (hit == null)
                return;
            try
            {
                if (IsPathUnlinked(hit.Path))
                {
                    TabPage existing = null;
                    // Open tabs are searched case-insensitively, and the first tab whose path
                    // equals the hit's path is used.
                    foreach (KeyValuePair<TabPage, string> tab in _tabPath)
                    {
                        if (string.Equals(tab.Value, hit.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            existing = tab.Key;
                            break;
                        }
                    }
                    if (existing != null)
                    {
                        // For a file that is already open, the editor's in-memory text is checked,
                        // so unsaved edits count. The tab is brought forward only if the line
                        // still matches.
                        if (VariableHitLineMatches(_tabEditor[existing].TextBox.Text, hit))
                            _centerTabs.SelectedTab = existing;
                    }
                    else
                    {
                        Encoding ignored;
                        // For a file that is not open, the text is read from disk, and a new tab
                        // is opened only if the line matches there. The detected encoding is not
                        // needed.
                        if (VariableHitLineMatches(ReadTextFile(hit.Path, out ignored), hit))
                            OpenEditor(hit.Path, false);
                    }
                    string currentPath;
                    // The selected tab may not be the hit's file even after the steps above, for
                    // example when the line did not match. So the path is checked again, and the
                    // line is verified once more against the live box text before it is selected.
                    if (_centerTabs.SelectedTab != null
                        && _tabPath.TryGetValue(_centerTabs.SelectedTab, out currentPath)
                        && string.Equals(currentPath, hit.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        RichTextBox box = CurTextBox;
                        string text = box.Text;
                        if (VariableHitLineMatches(text, hit))
                        {
                            SelectLogicalLine(box, text, hit.Line);
                            return;
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            // Reached for a linked path, a changed line, a tab that did not become current, or an
            // I/O, permission or security failure.
            MessageBox.Show(this, "出处已变化或无法读取，请重新查询。", "变量占用", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BuildOftenPage(TabPage page)
        {
            // The header grid stretches column 0 and sizes column 1 to its button. Row 0 holds the
            // label across both columns, row 1 the read-only directory box and the version button,
            // and row 2 the add-shortcut button.
            _oftenVersionDirectory = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            var choose = new Button { Text = "选择版本", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label directoryLabel = new Label { Text = "服务端目录", AutoSize = true };
            header.Controls.Add(directoryLabel, 0, 0);
            header.SetColumnSpan(directoryLabel, 2);
            header.Controls.Add(_oftenVersionDirectory, 0, 1);
            header.Controls.Add(choose, 1, 1);
            choose.Click += delegate { ShowVersionSelection(); };

            var tree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false };
            // The tree font is one point larger than the page font. ItemHeight is raised to at
            // least the font height plus 4 so rows are not clipped. The font belongs to this tree
            // and is released with it.
            var treeFont = new Font(page.Font.FontFamily, page.Font.SizeInPoints + 1f, page.Font.Style);
            tree.Font = treeFont;
            tree.ItemHeight = Math.Max(tree.ItemHeight, treeFont.Height + 4);
            tree.Disposed += delegate { treeFont.Dispose(); };

            TreeNode common = tree.Nodes.Add("常用文件");
            TreeNode custom = tree.Nodes.Add("用户自定义");
            // Each entry is "display name|path relative to the server version root";
            // ResolveOftenPath turns the path into a full path when the entry is opened. The last
            // two entries are folders and open in the navigator instead of an editor.
            foreach (string entry in new[] {
                "QM 登录脚本|Mir200\\Envir\\MapQuest_def\\QManage.txt",
                "QF 功能脚本|Mir200\\Envir\\Market_Def\\QFunction-0.txt",
                "机器人控制|Mir200\\Envir\\Robot_def\\AutoRunRobot.txt",
                "机器人脚本|Mir200\\Envir\\Robot_def\\RobotManage.txt",
                "NPC 列表|Mir200\\Envir\\MerChant.txt",
                "地图参数|Mir200\\Envir\\MapInfo.txt",
                "刷怪配置|Mir200\\Envir\\MonGen.txt",
                "安全区坐标|Mir200\\Envir\\StartPoint.txt",
                "地图任务配置|Mir200\\Envir\\MapQuest.txt",
                "沙巴克配置|Mir200\\Castle\\0\\SabukW.txt",
                "物品解绑列表|Mir200\\Envir\\UnbindList.txt",
                "物品备注|Mir200\\Envir\\ItemDescList.txt",
                "用户命令|Mir200\\Envir\\UserCmd.txt",
                "资源目录|Mir200\\Envir\\EffectImageList.txt",
                "假人名字|Mir200\\Envir\\DummyNameList.txt",
                "消息过滤|Mir200\\Envir\\FilterMsgList.txt",
                "怪物爆率目录|Mir200\\Envir\\MonItems",
                "游戏公告目录|Mir200\\Notice"
            })
            {
                AddOftenEntry(common, entry);
            }

            // The application-level list is read with the system default code page. Its nodes get
            // plain string tags, so they cannot be deleted from the context menu. A read error
            // becomes an untagged node, which OpenOftenEntry ignores.
            string configured = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "int", "oftenlist.txt");
            if (File.Exists(configured))
            {
                try
                {
                    foreach (string line in File.ReadAllLines(configured, Encoding.Default))
                    {
                        AddOftenEntry(custom, line.Trim());
                    }
                }
                catch (IOException ex) { custom.Nodes.Add(ex.Message); }
                catch (UnauthorizedAccessException ex) { custom.Nodes.Add(ex.Message); }
            }

            // Per-user shortcuts live under LocalApplicationData. Each node keeps the raw,
            // untrimmed line as the second tuple item, because RemoveUserOftenEntry deletes by
            // exact line match.
            string userConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MirScriptEditor", "UserOftenList.txt");
            try
            {
                foreach (string line in ReadUserOftenEntries(userConfig))
                {
                    AddOftenEntry(custom, line.Trim(), line);
                }
            }
            catch (IOException ex) { custom.Nodes.Add("无法读取快捷方式：" + ex.Message); }
            catch (UnauthorizedAccessException ex) { custom.Nodes.Add("无法读取快捷方式：" + ex.Message); }
            catch (DecoderFallbackException ex) { custom.Nodes.Add("无法读取快捷方式：" + ex.Message); }

            var addMenu = new ContextMenuStrip();
            addMenu.Items.Add("添加文件…", null, delegate { AddUserOftenShortcut(custom, userConfig, false); });
            addMenu.Items.Add("添加文件夹…", null, delegate { AddUserOftenShortcut(custom, userConfig, true); });
            custom.ContextMenuStrip = addMenu;

            var removeMenu = new ContextMenuStrip();
            // removeNode is captured by both handlers. The right-click handler sets it before
            // showing the menu, so "delete" acts on the node that was clicked.
            TreeNode removeNode = null;
            removeMenu.Items.Add("删除快捷方式…", null, delegate { DeleteUserOftenShortcut(removeNode, userConfig); });
            tree.NodeMouseClick += delegate(object sender, TreeNodeMouseClickEventArgs e)
            {
                // Only user shortcuts carry a Tuple tag. Group nodes, built-in entries and
                // application-list entries get no delete menu.
                if (e.Button != MouseButtons.Right || e.Node == null || !(e.Node.Tag is Tuple<string, string>))
                    return;
                removeNode = e.Node;
                tree.SelectedNode = e.Node;
                removeMenu.Show(tree, e.Location);
            };
            // Both context menus are created here and have no other owner, so they are released
            // together with the tree.
            tree.Disposed += delegate { removeMenu.Dispose(); addMenu.Dispose(); };

            Button add = new Button { Text = "添加自定义…", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.Right };
            header.Controls.Add(add, 1, 2);
            add.Click += delegate { AddUserOftenShortcut(custom, userConfig, false); };

            tree.ExpandAll();
            tree.NodeMouseDoubleClick += delegate(object sender, TreeNodeMouseClickEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                    OpenOftenEntry(e.Node);
            };
            tree.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                TreeNode selected = tree.SelectedNode;
                if (e.KeyCode == Keys.Enter && selected != null && selected.Tag is string)
                {
                    OpenOftenEntry(selected);
                    e.Handled = true;
                }
            };
            // The Fill tree is added before the Top header. WinForms docks the control added last
            // first, so the header takes the top and the tree fills what remains.
            page.Controls.Add(tree);
            page.Controls.Add(header);
        }

        /// <summary>
        /// The path is opened once, and the file-type check, the identity and the bytes all come
        /// from that single handle. A directory or reparse point is rejected before any byte is
        /// read.
        /// </summary>
        private static SpawnFileSnapshot ReadSpawnSnapshot(string path)
        {
            if (!IsPathUnlinked(path))
                throw new IOException("路径包含链接：" + path);
            using (SafeFileHandle handle = MainForm.OpenDiskReplaceFile(path, 1u))
            {
                DiskReplaceFileInfo info = MainForm.ReadDiskReplaceInfo(handle);
                if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("不是普通文件：" + path);
                using (FileStream stream = new FileStream(handle, FileAccess.Read))
                {
                    return new SpawnFileSnapshot
                    {
                        Identity = info.Identity,
                        Bytes = MainForm.ReadDiskReplaceBytes(stream)
                    };
                }
            }
        }

        private void OpenVisualSpawn()
        {
            try
            {
                // Without a selected version root that has an Envir folder, nothing is opened.
                string version = ResolveSelectedVersionRoot(_cfg.CurServerDir);
                if (version == null)
                    throw new IOException("请先选用有 Envir 的服务端版本。");
                string envir = EnvirDirectory(version);
                string path = Path.Combine(envir, "MonGen.txt");
                SpawnFileSnapshot original = ReadSpawnSnapshot(path);
                Encoding encoding;
                string text = DecodeTextFile(original.Bytes, out encoding);
                // Encodings returned by the library can be read-only, and setting a fallback on
                // them throws, so a writable clone is used. The exception fallback makes
                // unencodable characters throw instead of being silently replaced.
                encoding = (Encoding)encoding.Clone();
                encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
                // The decoded text must contain no NUL and must re-encode to exactly the original
                // bytes. Saving then changes only what the editor changed. For example, a byte
                // sequence that is invalid in the detected encoding decodes to a replacement
                // character, re-encodes differently, and opening is refused.
                if (text.IndexOf('\0') >= 0 || !DiskReplaceBytesEqual(original.Bytes, EncodeDiskReplacement(encoding, text)))
                    throw new IOException("MonGen.txt 不能按原编码无损处理。");
                // MapInfo.txt is optional and only read, so when it is missing an empty string is
                // parsed, and no round-trip check is made.
                string configure = Path.Combine(envir, "MapInfo.txt");
                string mapInfo = "";
                if (File.Exists(configure))
                {
                    Encoding mapInfoEncoding;
                    mapInfo = DecodeTextFile(ReadSpawnSnapshot(configure).Bytes, out mapInfoEncoding);
                }
                MapSpawnData data = MapSpawnData.Parse(text, mapInfo);
                // Map files are looked up in the "Map" folder beside the Envir folder.
                string mapDirectory = Path.Combine(Path.GetDirectoryName(envir), "Map");
                // The first callback loads a map grid on demand. It rejects map numbers with
                // conflicting definitions, entries without a usable map name, missing files and
                // linked files.
                var editor = new MapSpawnEditor(path, data, delegate(MapSpawnData.MapEntry entry)
                {
                    string name = MapSpawnData.MapFileName(entry);
                    if (entry.Conflict)
                        throw new IOException("MapInfo 中该地图编号有不同的底图定义。");
                    if (name == null)
                        throw new IOException("MapInfo 未提供可识别的底图名称。");
                    string mapPath = Path.Combine(mapDirectory, name);
                    if (!File.Exists(mapPath))
                        throw new FileNotFoundException("缺少底图：" + name);
                    if (!IsPathUnlinked(mapPath))
                        throw new IOException("不读取链接底图：" + name);
                    return MapSpawnData.ReadGrid(mapPath);
                }, delegate(MapSpawnData draft)
                {
                    // A save is refused if another version was selected since the editor opened,
                    // because path and the snapshot belong to the old version.
                    if (!SamePath(version, ResolveSelectedVersionRoot(_cfg.CurServerDir)))
                        throw new IOException("当前版本已切换，未保存。");
                    var openTabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string value in _tabPath.Values)
                        if (value != null)
                            openTabs.Add(value);
                    // A save is refused while MonGen.txt is open in a text tab, since that tab
                    // would hold stale text. The identities of every open tab file are passed on
                    // for the protection check.
                    if (openTabs.Contains(path))
                        throw new IOException("MonGen.txt 已在文本编辑器打开，请关闭对应标签后再保存。");
                    // draft.Render() is encoded with the exception-fallback encoding, so
                    // characters the original encoding cannot hold throw instead of being written
                    // as substitutes.
                    return SaveVisualSpawn(path, original, EncodeDiskReplacement(encoding, draft.Render()), DiskReplaceTabIdentities(openTabs));
                });
                using (editor)
                {
                    editor.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening the spawn editor, or one raised out of it, is shown as
                // a warning message.
                MessageBox.Show(this, ex.Message, "可视刷怪", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns null when the encoded draft equals the snapshot bytes and nothing is written.
        /// Otherwise it returns the path of the backup left by File.Replace.
        /// </summary>
        private static string SaveVisualSpawn(string path, SpawnFileSnapshot original, byte[] updated, HashSet<DiskReplaceIdentity> openTabs)
        {
            if (DiskReplaceBytesEqual(original.Bytes, updated))
                return null;
            string directory = Path.GetDirectoryName(path);
            // One GUID names both the temporary file and the backup. Both sit in the target's
            // directory, which keeps File.Replace on a single volume.
            string uniqueName = Guid.NewGuid().ToString("N");
            string temporary = Path.Combine(directory, uniqueName + ".tmp");
            string backup = Path.Combine(directory, "MonGen." + uniqueName + ".bak");
            bool needsDelete = false;
            // The pin on the directory stays in place until the confirmed snapshot has been read
            // at the end.
            using (var keep = new SyncLocks())
            {
                keep.Pin(directory, false);
                using (SafeFileHandle target = MainForm.OpenDiskReplaceFile(path, 5u))
                {
                    DiskReplaceFileInfo check = MainForm.ReadDiskReplaceInfo(target);
                    // A non-null message from the protection check (given the open-tab identities)
                    // aborts the save before anything is written.
                    string block = DiskReplaceProtection(check, openTabs);
                    if (block != null)
                        throw new IOException(block);
                    using (FileStream inputStream = new FileStream(target, FileAccess.Read))
                    {
                        byte[] current = MainForm.ReadDiskReplaceBytes(inputStream);
                        DiskReplaceIdentity before = check.Identity;
                        // Identity and content digest must both match the snapshot taken at open.
                        // Any outside edit since then stops the save, and the original file is
                        // left unchanged.
                        if (!before.Equals(original.Identity) || MainForm.DiskDigest(current) != MainForm.DiskDigest(original.Bytes))
                        {
                            throw new IOException("MonGen.txt 在打开后已变化，请重新打开可视刷怪，不会覆盖原文件。");
                        }
                        try
                        {
                            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                // Set only after CreateNew succeeds, so a pre-existing file with
                                // that name is never deleted by the cleanup below.
                                needsDelete = true;
                                stream.Write(updated, 0, updated.Length);
                                // Flush(true) forces the new content to disk before the swap.
                                stream.Flush(true);
                            }
                            // The target is opened again right before the swap. Its identity must
                            // still equal the first check, which narrows the window in which
                            // another writer could slip in.
                            using (SafeFileHandle confirmation = MainForm.OpenDiskReplaceFile(path, 5u))
                            {
                                DiskReplaceFileInfo after = MainForm.ReadDiskReplaceInfo(confirmation);
                                block = DiskReplaceProtection(after, openTabs);
                                if (block != null || !check.Identity.Equals(after.Identity))
                                    throw new IOException(block ?? "目标文件已变化。");
                                // File.Replace moves the temporary file onto MonGen.txt and keeps
                                // the previous content as the backup. The temporary file is then
                                // gone, so it must not be deleted.
                                File.Replace(temporary, path, backup);
                                needsDelete = false;
                            }
                        }
                        finally
                        {
                            // If anything fails after the temporary file exists, it is removed and
                            // the exception continues to the caller.
                            if (needsDelete)
                                File.Delete(temporary);
                        }
                    }
                }
                // The snapshot object is shared with the editor's save callback. Its identity is
                // re-read from disk, and its bytes become the saved content, so a second save
                // compares against the new file.
                SpawnFileSnapshot confirmed = ReadSpawnSnapshot(path);
                original.Identity = confirmed.Identity;
                original.Bytes = updated;
            }
            return backup;
        }

        private static string[] ReadUserOftenEntries(string config)
        {
            // A missing file or folder means no user shortcuts yet. Other read errors reach the
            // catches in BuildOftenPage.
            try { return File.ReadAllLines(config, UserOftenEncoding); }
            catch (FileNotFoundException) { return new string[0]; }
            catch (DirectoryNotFoundException) { return new string[0]; }
        }

        /// <summary>
        /// The entry is appended after the existing lines. The exists flag decides whether the
        /// rewrite replaces the file or creates it.
        /// </summary>
        private static void SaveUserOftenEntry(string config, string entry)
        {
            string directory = Path.GetDirectoryName(config);
            Directory.CreateDirectory(directory);
            string[] lines;
            bool exists = true;
            try { lines = File.ReadAllLines(config, UserOftenEncoding); }
            catch (FileNotFoundException) { lines = new string[0]; exists = false; }
            Array.Resize(ref lines, lines.Length + 1);
            lines[lines.Length - 1] = entry;
            WriteUserOftenEntries(config, lines, exists);
        }

        private static void RemoveUserOftenEntry(string config, string entry)
        {
            var lines = new List<string>(File.ReadAllLines(config, UserOftenEncoding));
            // List.Remove drops only the first exact, case-sensitive match of the raw line. No
            // match means the tree no longer agrees with the file. A missing file throws
            // FileNotFoundException, which callers treat as an IOException.
            if (!lines.Remove(entry))
                throw new IOException("此快捷方式已不在配置中，请重新打开编辑器刷新列表。");
            WriteUserOftenEntries(config, lines, true);
        }

        private static void WriteUserOftenEntries(string config, IEnumerable<string> entries, bool exists)
        {
            string directory = Path.GetDirectoryName(config);
            // The temporary file is created in the list's own folder, and CreateNew guarantees it
            // is a fresh file.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream, UserOftenEncoding))
                {
                    foreach (string entry in entries)
                        writer.WriteLine(entry);
                    // writer.Flush pushes the encoder's buffered text into the stream before
                    // stream.Flush(true) writes it to disk.
                    writer.Flush();
                    stream.Flush(true);
                }
                // File.Move fails if the list file was created in the meantime, so it never
                // overwrites a file this method did not read.
                if (exists)
                    File.Replace(temporary, config, null);
                else
                    File.Move(temporary, config);
            }
            finally
            {
                // After a successful replace or move the temporary file no longer exists. This
                // only cleans up after a failure.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }

        /// <summary>
        /// Returns "." for the root itself, a path relative to the root, or a path prefixed with
        /// OftenEnvirPath for anything inside Envir. For example, root "D:\Server" and a pick of
        /// "D:\Server\Mir200\Notice" give "Mir200\Notice", when that folder lies outside Envir.
        /// </summary>
        private static string MakeOftenVersionPath(string version, string path)
        {
            string root = version.TrimEnd('\\', '/');
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            if (SamePath(full, root))
                return ".";
            // Paths outside the version root, or through a link, yield null. Checking root plus
            // a separator avoids matching a sibling such as "Server2" against root "Server".
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !IsPathUnlinked(full))
                return null;
            // Envir paths are stored under the OftenEnvirPath prefix. ResolveOftenPath maps them
            // through EnvirDirectory of whatever version is selected when the shortcut is opened.
            string envir = EnvirDirectory(version).TrimEnd('\\', '/');
            if (SamePath(full, envir))
                return OftenEnvirPath;
            if (full.StartsWith(envir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return OftenEnvirPath + full.Substring(envir.Length);
            // The extra 1 skips the separator after the root, which the StartsWith check above
            // guarantees is present.
            return full.Substring(root.Length + 1);
        }

        private void AddUserOftenShortcut(TreeNode custom, string config, bool folder)
        {
            string version = ResolveSelectedVersionRoot(_cfg.CurServerDir);
            if (version == null)
            {
                PromptForVersion();
                return;
            }
            string selected;
            if (folder)
            {
                using (var picker = new FolderBrowserDialog { Description = "选择当前版本内的文件夹", SelectedPath = version, ShowNewFolderButton = false })
                {
                    if (picker.ShowDialog(this) != DialogResult.OK)
                        return;
                    selected = picker.SelectedPath;
                }
            }
            else
            {
                // DereferenceLinks is off, so a picked shortcut file stays the picked path.
                // MakeOftenVersionPath then rejects any path that goes through a link.
                using (var picker = new OpenFileDialog { Title = "选择当前版本内的文件", InitialDirectory = version, RestoreDirectory = true, DereferenceLinks = false })
                {
                    if (picker.ShowDialog(this) != DialogResult.OK)
                        return;
                    selected = picker.FileName;
                }
            }
            string relative;
            try
            {
                relative = MakeOftenVersionPath(version, selected);
            }
            catch (IOException ex)
            {
                MessageBox.Show(this, ex.Message, "用户自定义");
                return;
            }
            if (relative == null)
            {
                MessageBox.Show(this, "请选择当前版本目录内的文件或文件夹。", "用户自定义");
                return;
            }

            // The suggested display name is the last path segment, for example "Notice" for
            // "D:\Server\Mir200\Notice". A drive root has no segment, so the whole path is used.
            string suggested = Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(suggested) || selected == Path.GetPathRoot(selected))
                suggested = selected;
            using (var dialog = new Form { Text = "添加自定义快捷方式", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Font, ClientSize = new System.Drawing.Size(350, 108) })
            {
                var label = new Label { Text = "显示名称", AutoSize = true, Location = new System.Drawing.Point(12, 10) };
                var name = new TextBox { Text = suggested, Location = new System.Drawing.Point(12, 31), Width = 326 };
                var save = new Button { Text = "添加", Location = new System.Drawing.Point(182, 67), Size = new System.Drawing.Size(75, 27) };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(263, 67), Size = new System.Drawing.Size(75, 27) };
                dialog.Controls.AddRange(new Control[] { label, name, save, cancel });
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                dialog.Shown += delegate { name.Focus(); name.SelectAll(); };
                save.Click += delegate
                {
                    string display = name.Text.Trim();
                    // The name is rejected if it starts with ";", which AddOftenEntry skips as a
                    // comment. It is also rejected if it contains "|", the name/path separator, or
                    // a line break, which would split the stored line.
                    if (display.Length == 0 || display.StartsWith(";", StringComparison.Ordinal) || display.IndexOfAny(new[] { '|', '\r', '\n' }) >= 0)
                    {
                        MessageBox.Show(dialog, "请输入有效的名称：不能以分号开头，也不能包含竖线或换行。", "用户自定义", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    string stored = display + "|" + relative;
                    // Only I/O, permission and decoding failures become a message that keeps the
                    // dialog open. Any other exception is rethrown.
                    try { SaveUserOftenEntry(config, stored); }
                    catch (Exception ex)
                    {
                        if (!(ex is IOException || ex is UnauthorizedAccessException || ex is DecoderFallbackException))
                            throw;
                        MessageBox.Show(dialog, "无法保存快捷方式：\n" + ex.Message, "用户自定义", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The node is added only after the file has been saved, with the exact stored
                    // line as its key for later deletion. Setting DialogResult closes the dialog;
                    // the add button has no DialogResult of its own, so invalid input leaves the
                    // dialog open.
                    AddOftenEntry(custom, stored, stored);
                    custom.Expand();
                    custom.TreeView.SelectedNode = custom.LastNode;
                    custom.LastNode.EnsureVisible();
                    dialog.DialogResult = DialogResult.OK;
                };
                dialog.ShowDialog(this);
            }
        }

        private void DeleteUserOftenShortcut(TreeNode node, string config)
        {
            Tuple<string, string> tag = node == null ? null : node.Tag as Tuple<string, string>;
            // A node with no TreeView has already been removed from the tree, so there is nothing
            // to delete.
            if (tag == null || node.TreeView == null)
                return;
            // The default button is No, so pressing Enter does not delete the shortcut.
            if (MessageBox.Show(this, "删除快捷方式「" + node.Text + "」？不会删除原文件或文件夹。", "用户自定义", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            try { RemoveUserOftenEntry(config, tag.Item2); }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is DecoderFallbackException))
                    throw;
                MessageBox.Show(this, "无法删除快捷方式：\n" + ex.Message, "用户自定义", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The node is removed only after the list file has been rewritten without its line.
            node.Remove();
        }

        /// <summary>
        /// Splits at the first "|". For example, "Notes|Mir200\Notice" gives the node "Notes" with
        /// the path "Mir200\Notice". A missing "|", a line starting with "|" or ";", or an empty
        /// name or path adds nothing.
        /// </summary>
        private static void AddOftenEntry(TreeNode group, string line, string userEntry = null)
        {
            int index = line.IndexOf('|');
            if (index <= 0 || line.StartsWith(";"))
                return;
            string name = line.Substring(0, index).Trim();
            string path = line.Substring(index + 1).Trim();
            if (name.Length == 0 || path.Length == 0)
                return;
            var node = group.Nodes.Add(name);
            // Built-in and application-list entries are tagged with the path string. User entries
            // are tagged with (path, raw line) so they can be deleted.
            node.Tag = userEntry == null ? (object)path : Tuple.Create(path, userEntry);
        }

        private static string ResolveOftenPath(string version, string path)
        {
            // Rooted paths, such as absolute paths from the application list, are used as they
            // are.
            if (Path.IsPathRooted(path))
                return path;
            if (path == ".")
                return version;
            if (SamePath(path, OftenEnvirPath))
                return EnvirDirectory(version);
            // Everything after the OftenEnvirPath prefix and its separator is joined to the
            // selected version's Envir directory.
            if (path.StartsWith(OftenEnvirPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Path.Combine(EnvirDirectory(version), path.Substring(OftenEnvirPath.Length + 1));
            return Path.Combine(version, path);
        }

        private void OpenOftenEntry(TreeNode node)
        {
            Tuple<string, string> userEntry = node.Tag as Tuple<string, string>;
            string path = userEntry == null ? node.Tag as string : userEntry.Item1;
            if (path == null)
                return;
            string version = ResolveSelectedVersionRoot(_cfg.CurServerDir);
            if (version == null)
            {
                PromptForVersion();
                return;
            }
            try
            {
                // ResolveOftenPath can throw for malformed paths. An ArgumentException reports the
                // unresolved path text.
                path = ResolveOftenPath(version, path);
            }
            catch (IOException ex)
            {
                MessageBox.Show(this, ex.Message, "常用文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (ArgumentException)
            {
                MessageBox.Show(this, "路径无效：\n" + path, "常用文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (File.Exists(path))
            {
                OpenEditor(path, true);
            }
            else if (Directory.Exists(path))
            {
                // A folder is shown in the navigator. The first left tab is selected and the
                // navigation tree is focused.
                Navigate(path);
                _leftTabs.SelectedIndex = 0;
                _navTree.Focus();
            }
            else
            {
                MessageBox.Show(this, "路径不存在：\n" + path, "常用文件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void CancelDropRateCheck()
        {
            // Each field is copied and cleared before it is used. Anything triggered by Cancel or
            // Close then sees no active check, and a second call does nothing.
            CancellationTokenSource cancellation = _dropRateCheck;
            _dropRateCheck = null;
            if (cancellation != null)
                cancellation.Cancel();
            Form results = _dropRateResults;
            _dropRateResults = null;
            // Only a results window that still exists is closed.
            if (results != null && !results.IsDisposed)
                results.Close();
        }
    }
}
