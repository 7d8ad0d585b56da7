/*
 * Drives the editor's main form headlessly through the Ui helpers, which reach its private fields
 * and methods by name. Each test writes files under the home folder that Ui.WithMainForm supplies.
 * It then calls a form handler or clicks a menu, toolbar or context item, and checks the disk, the
 * tree, the file list or the tabs. Modal forms are answered by Ui.Dialogs callbacks scoped with
 * using; Answer fills a rename or go-to box, or says Yes to a message and records its text. The
 * libc imports make symbolic and hard links, so the link test needs a platform that has libc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

/// <summary>
/// The 资源管理器 sidebar and the file commands of the menus, toolbar and context menus.
/// </summary>
public class ExplorerTests
{
    /// <summary>
    /// Returns 0 on success; the refusal test asserts that before relying on the link.
    /// </summary>
    [DllImport("libc")] static extern int symlink(string target, string link);
    /// <summary>
    /// A hard link gives target's data a second name, so hard.txt and target.txt are one file on
    /// disk.
    /// </summary>
    [DllImport("libc")] static extern int link(string target, string name);

    /// <summary>Writes a file under dir, creating its folders; the path uses '/'.</summary>
    static string Write(string dir, string relative, string text = "x")
    {
        // The relative path is written with '/' and converted, so callers spell it one way on
        // every platform: "Envir/npc.txt" under res becomes res, Envir and npc.txt joined by the
        // platform separator.
        string path = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
        // CreateDirectory does nothing when the folder already exists, so several files can be
        // written into one folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Opens each menu level as a click would (its opening handler runs), then clicks the last item.</summary>
    static ToolStripMenuItem Menu(MainForm form, params string[] path)
    {
        ToolStripItemCollection items = Ui.Get<MenuStrip>(form, "_menu").Items;
        ToolStripMenuItem item = null;
        foreach (string text in path)
        {
            // The opening handler fills or enables a submenu, so each drop-down is shown before
            // its children are searched. The first level comes straight from the menu strip and
            // needs no opening.
            if (item != null) { Ui.Call(item, "OnDropDownShow", EventArgs.Empty); items = item.DropDownItems; }
            item = null;
            // When two items share a text, the last one wins; a missing text fails the Assert
            // below.
            foreach (ToolStripItem candidate in items) if (candidate.Text == text) item = (ToolStripMenuItem)candidate;
            Assert.NotNull(item);
        }
        // A disabled item is returned without a click, so a test can still check its state.
        if (item.Enabled) item.PerformClick();
        return item;
    }

    /// <summary>
    /// Finds a toolbar button by its tooltip rather than by its position; an unknown tip throws.
    /// </summary>
    static ToolStripButton Tool(MainForm form, string tip)
    {
        foreach (ToolStripItem item in Ui.Get<ToolStrip>(form, "_toolbar").Items)
            if (item.ToolTipText == tip) return (ToolStripButton)item;
        throw new ArgumentException(tip);
    }

    static TreeNode Node(MainForm form, string path)
    {
        // FindTreeNode is searched from the tree's root nodes; the tests read a null result as the
        // path having no node.
        return (TreeNode)Ui.Call(form, "FindTreeNode", Ui.Get<TreeView>(form, "_navTree").Nodes, path);
    }

    static void Select(MainForm form, string path)
    {
        // Tree commands such as F2 and the toolbar's delete act on this selection.
        Ui.Get<TreeView>(form, "_navTree").SelectedNode = Node(form, path);
    }

    static T Find<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            // Depth-first: a matching child wins before its own children, and an earlier sibling's
            // subtree is searched before a later sibling.
            T found = child as T ?? Find<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>The caption and text of a message box (Mono paints the text, so it is read from the form's fields).</summary>
    static string Message(Form f)
    {
        string text = f.Text;
        // Only the message form's own string fields are appended, in reflection order, so
        // assertions use Contains rather than equality.
        foreach (System.Reflection.FieldInfo field in f.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            if (field.FieldType == typeof(string)) text += " " + field.GetValue(f);
        return text;
    }

    /// <summary>Answers a rename dialog with the given name and a message with Yes; the messages go to said.</summary>
    static Ui.Dialogs Answer(string name, List<string> said = null)
    {
        return new Ui.Dialogs(f =>
        {
            // A text box marks a rename or go-to prompt; any other form is treated as a message.
            TextBox box = Find<TextBox>(f);
            if (box != null) box.Text = name;
            else if (said != null) said.Add(Message(f));
            // OK accepts a prompt and Yes confirms a question such as the delete confirmation, so
            // Answer(null) only confirms.
            return box != null ? DialogResult.OK : DialogResult.Yes;
        });
    }

    [Fact]
    public void ChosenFolderShowsLazyTreeOpensFilesAndIsRestoredAtNextStart()
    {
        Ui.WithMainForm((form, home) =>
        {
            // The script sits in res/Envir, so envir is the folder node checked below.
            string res = Path.Combine(home, "res"), script = Write(res, "Envir/npc.txt", "[@main]"), envir = Path.GetDirectoryName(script);
            Write(res, "Envir/pic.png");
            // Mono's folder browser is a form that knows its dialog.
            using (new Ui.Dialogs(f => { Ui.Get<FolderBrowserDialog>(f, "owner").SelectedPath = res; return DialogResult.OK; }))
                Ui.Call(form, "ChooseResourceDisk");
            // Once the folder is chosen it becomes the current path.
            Assert.Equal(res, Ui.Get<string>(form, "_curPath"));
            // The first root tab is labelled with the drive root of the chosen folder, which is
            // "/" on Unix.
            Assert.Equal(Path.GetPathRoot(res), Ui.Get<TabControl>(form, "_rootTabs").TabPages[0].Text);
            // The choice is saved in conf.ini under the home folder, which the second form below
            // reads.
            Assert.Contains("资源目录=" + res, File.ReadAllText(Path.Combine(home, "conf.ini")));

            TreeNode folder = Node(form, envir);
            // A folder starts with a single "..." placeholder child, so its contents are read only
            // when it is expanded.
            Assert.Equal(new[] { "..." }, new[] { folder.Nodes[0].Text });
            folder.Expand();
            // After expanding, only npc.txt is listed and pic.png is left out, so the node has one
            // child.
            Assert.Equal(new[] { "npc.txt" }, new[] { folder.Nodes[0].Text });
            Assert.Equal(1, folder.Nodes.Count);

            // Double-clicking a file node opens it, and the selected tab's entry in _tabPath is
            // the script.
            Ui.Call(form, "NavTree_DoubleClick", form, new TreeNodeMouseClickEventArgs(folder.Nodes[0], MouseButtons.Left, 2, 0, 0));
            Assert.Equal(script, Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[Ui.Get<TabControl>(form, "_centerTabs").SelectedTab]);
            // Double-clicking a folder node navigates to it instead of opening a tab.
            Ui.Call(form, "NavTree_DoubleClick", form, new TreeNodeMouseClickEventArgs(folder, MouseButtons.Left, 2, 0, 0));
            Assert.Equal(envir, Ui.Get<string>(form, "_curPath"));

            // A fresh form, made after the first one saved conf.ini, restores the folder once
            // shown; the pump gives its start-up handlers time to run.
            using (MainForm again = new MainForm())
            {
                again.Show();
                Ui.Pump(200);
                Assert.Equal(res, Ui.Get<string>(again, "_curPath"));
            }
        });
    }

    [Fact]
    public void AddressBarStepsThroughHistoryGoesToAFolderAndSearchesHere()
    {
        Ui.WithMainForm((form, home) =>
        {
            // c is A/C, which is created by writing npc1.txt into it.
            string a = Path.Combine(home, "A"), b = Path.Combine(a, "B"), c = Path.GetDirectoryName(Write(a, "C/npc1.txt"));
            Write(a, "C/npc2.txt"); Write(a, "C/other.txt"); Directory.CreateDirectory(b);
            Panel bar = Ui.Get<Panel>(form, "_addrBar");
            Func<string, Button> button = text => { foreach (Button x in bar.Controls[0].Controls[0].Controls) if (x.Text == text) return x; return null; };
            Func<string> at = () => Ui.Get<string>(form, "_curPath");
            // Three visits build the history a, b, c, with c current.
            Ui.Call(form, "Navigate", a, false); Ui.Call(form, "Navigate", b, false); Ui.Call(form, "Navigate", c, false);
            var steps = new List<string>();
            // From c: back to b, back to a, forward to b, forward to c, up to a (C's parent), then
            // back to c. Going up is recorded as a new step after c, so back returns there.
            foreach (string step in new[] { "←", "←", "→", "→", "↑", "←" }) { button(step).PerformClick(); steps.Add(at()); }
            Assert.Equal(new[] { b, a, b, c, a, c }, steps.ToArray());
            // The address label shows the full current path.
            Assert.Equal(c, Ui.Get<Label>(form, "_addrLabel").Text);
            // The same through Alt+←, Alt+→ and Alt+↑, in the tree and in the file list.
            Control tree = Ui.Get<TreeView>(form, "_navTree"), files = Ui.Get<ListView>(form, "_fileList");
            steps.Clear();
            // Starting at c: Alt+Left in the tree goes back to b, Alt+Right in the list goes
            // forward to c, and Alt+Up goes to a.
            foreach (var key in new[] { Tuple.Create(tree, Keys.Left), Tuple.Create(files, Keys.Right), Tuple.Create(tree, Keys.Up) })
            {
                // Mono raises the file list's KeyDown for Alt+arrows only when PreviewKeyDown marks them as input keys.
                if (key.Item1 == files) { var preview = new PreviewKeyDownEventArgs(Keys.Alt | key.Item2); Ui.Call(files, "OnPreviewKeyDown", preview); Assert.True(preview.IsInputKey); }
                Ui.Call(key.Item1, "OnKeyDown", new KeyEventArgs(Keys.Alt | key.Item2)); steps.Add(at());
            }
            Assert.Equal(new[] { b, c, a }, steps.ToArray());
            // Back to a folder deleted since keeps the current folder.
            string gone = Path.Combine(home, "gone"); Directory.CreateDirectory(gone);
            // The history ends gone, a; gone is deleted after the visit, so the back step targets
            // a missing folder.
            Ui.Call(form, "Navigate", gone, false); Ui.Call(form, "Navigate", a, false); Directory.Delete(gone);
            button("←").PerformClick();
            // The back step is refused and a stays current.
            Assert.Equal(a, at());

            // 转到文件夹: a double-click on the address.
            using (Ui.Dialogs d = new Ui.Dialogs(f => { TextBox box = Find<TextBox>(f); if (box != null) box.Text = b; return DialogResult.OK; }))
                Ui.Call(Ui.Get<Label>(form, "_addrLabel"), "OnDoubleClick", EventArgs.Empty);
            // The go-to prompt is filled with b, and accepting it navigates there.
            Assert.Equal(b, at());
            var said = new List<string>();
            // A path that does not exist shows a 路径不存在 message and leaves b current.
            using (Answer(Path.Combine(a, "nope"), said)) Ui.Call(Ui.Get<Label>(form, "_addrLabel"), "OnDoubleClick", EventArgs.Empty);
            Assert.Contains("路径不存在", said[0]);
            Assert.Equal(b, at());

            // The search box lists the current folder's matches in a dialog that holds the list.
            Ui.Call(form, "Navigate", c, false);
            ListView list = Ui.Get<ListView>(form, "_fileList");
            // The list's parent is kept because the search dialog takes the list over and must
            // hand it back.
            Control home_ = list.Parent;
            var shown = new List<string>();
            TextBox search = Find<TextBox>(bar);
            search.Text = "npc";
            // The callback reads the list while the dialog is shown. It cancels only the form that
            // holds the list and returns null for any other form.
            using (new Ui.Dialogs(f => { foreach (ListViewItem it in list.Items) shown.Add(it.Text); return list.FindForm() == f ? DialogResult.Cancel : (DialogResult?)null; }))
                Ui.Call(search, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            shown.Sort();
            Assert.Equal(new[] { "npc1.txt", "npc2.txt" }, shown.ToArray());
            // Afterwards the list is back in its old parent and shows all three files of c again,
            // not just the two matches.
            Assert.Same(home_, list.Parent);
            Assert.Equal(3, list.Items.Count);
        });
    }

    [Fact]
    public void NewFolderAndDocumentThenRenameAndDeleteWithTheOpenTabFollowing()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "res"), file = Write(dir, "a.txt"), other = Write(dir, "b.txt");
            Ui.Call(form, "Navigate", dir, false);
            TabControl tabs = Ui.Get<TabControl>(form, "_centerTabs");
            // The count is taken before the new document is made, so the assert below sees exactly
            // one more tab.
            int count = tabs.TabCount;
            Tool(form, "新建文件夹").PerformClick();
            // The toolbar command creates a folder named 新建文件夹 in the current folder.
            Assert.True(Directory.Exists(Path.Combine(dir, "新建文件夹")), "folder");
            // The folder refresh is not held off by an edit the hidden list can never finish.
            Assert.False(Ui.Get<bool>(form, "_editingFileLabel"));
            // An inline rename moves the file and cancels the edit, as the rebuilt list shows the name.
            ListView files = Ui.Get<ListView>(form, "_fileList");
            // RefreshList rebuilds the list so the new file has a row; rows are matched by their
            // Tag, which holds the full path.
            string inline = Write(dir, "e.txt"); Ui.Call(form, "RefreshList");
            int row = 0; while ((string)files.Items[row].Tag != inline) row++;
            // The event names the row index and the new label.
            var edit = new LabelEditEventArgs(row, "f.txt");
            Ui.Call(form, "FileList_AfterLabelEdit", files, edit);
            // CancelEdit is set even though the rename succeeded.
            Assert.True(File.Exists(Path.Combine(dir, "f.txt")) && edit.CancelEdit, "inline rename");
            Menu(form, "程序", "新建 → 文本文档");
            Assert.Equal(count + 1, tabs.TabCount);
            // A new document has a null path in _tabPath until it is saved.
            Assert.Null(Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[tabs.SelectedTab]);

            // 操作 → 重命名 and 删除 act on the current tab's file; the tab follows, then closes.
            // Opened without focus: Mono fails to remove a page that holds the focused control while it is selected.
            Ui.Call(form, "OpenEditor", file, false, false);
            TabPage page = tabs.SelectedTab;
            string renamed = Path.Combine(dir, "c.txt");
            // The rename prompt is answered with c.txt; the tab's text and its _tabPath entry
            // follow the file.
            using (Answer("c.txt")) Menu(form, "操作", "重命名");
            Assert.True(File.Exists(renamed) && !File.Exists(file), "renamed");
            Assert.Equal("c.txt", page.Text);
            Assert.Equal(renamed, Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[page]);
            var said = new List<string>();
            // Answer(null) confirms the delete question, whose text holds 确认删除; the file goes
            // first, then the page.
            using (Answer(null, said)) Menu(form, "操作", "删除");
            Assert.Contains("确认删除", said[0]);
            Assert.False(File.Exists(renamed));
            Assert.False(tabs.TabPages.Contains(page));

            // F2 in the tree and the toolbar's delete act on the selected tree file.
            Select(form, other);
            // F2 on the tree renames the file of the selected node.
            using (Answer("d.txt")) Ui.Call(Ui.Get<TreeView>(form, "_navTree"), "OnKeyDown", new KeyEventArgs(Keys.F2));
            string moved = Path.Combine(dir, "d.txt");
            Assert.True(File.Exists(moved), "moved");
            // The renamed file has a new node, so it is selected again before the delete.
            Select(form, moved);
            using (Answer(null)) Tool(form, "删除").PerformClick();
            Assert.False(File.Exists(moved));
        });
    }

    [Fact]
    public void RenameAndDeleteRefuseFilesInUseLinkedReadOnlyAndNamesWindowsForbids()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "res"), open = Write(dir, "open.txt"), plain = Write(dir, "plain.txt");
            string readOnly = Write(dir, "ro.txt"), target = Write(dir, "target.txt");
            string symbolic = Path.Combine(dir, "sym.txt"), hard = Path.Combine(dir, "hard.txt");
            Assert.Equal(0, symlink(target, symbolic));
            Assert.Equal(0, link(target, hard));
            // The read-only attribute makes ro.txt one of the files the rename and delete must
            // refuse.
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            Ui.Call(form, "Navigate", dir, false);
            // Opening open.txt in the editor makes it a file in use.
            form.OpenFileExternal(open);
            foreach (string path in new[] { open, symbolic, hard, readOnly })
                using (Ui.Dialogs d = Answer("new.txt"))
                {
                    // Each refusal happens before any prompt, so Seen stays empty and the file
                    // stays where it is.
                    Ui.Call(form, "RenameFile", path, null);
                    Ui.Call(form, "DeleteFile", path, null);
                    Assert.Empty(d.Seen);
                    Assert.True(File.Exists(path), path);
                }

            // Each name is one Windows forbids: a reserved character, a device name with or
            // without an extension, or a trailing dot. All are refused on this platform too.
            foreach (string name in new[] { "a:b", "a*b", "a\\b", "con.txt", "LPT1", "trailing." })
            {
                var said = new List<string>();
                using (Answer(name, said)) Ui.Call(form, "RenameFile", plain, null);
                Assert.Contains("请输入有效的文件名", string.Join("|", said));
                // The folder listing is unchanged after each refusal, so nothing was moved.
                Assert.Equal(new[] { "hard.txt", "open.txt", "plain.txt", "ro.txt", "sym.txt", "target.txt" }, Names(dir));
            }
        });
    }

    static string[] Names(string dir)
    {
        List<string> names = new List<string>();
        foreach (string path in Directory.GetFileSystemEntries(dir)) names.Add(Path.GetFileName(path));
        // An ordinal sort keeps the expected order independent of culture.
        names.Sort(StringComparer.Ordinal);
        return names.ToArray();
    }

    [Fact]
    public void ShellCommandsCopyPathSendToDesktopOrShowTheirOwnErrors()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "res"), file = Write(dir, "a.txt"), desktop = Path.Combine(home, "desk");
            Directory.CreateDirectory(desktop);
            Ui.Call(form, "Navigate", dir, false);
            form.OpenFileExternal(file);
            // 复制路径 copies the path of the current tab's file.
            Menu(form, "操作", "复制路径");
            Assert.Equal(file, Clipboard.GetText());

            Select(form, file);
            string old = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
            // XDG_DESKTOP_DIR is pointed at a test folder and restored in finally, so later code
            // sees the old value.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            try
            {
                foreach (ToolStripItem item in Ui.Get<ListView>(form, "_fileList").ContextMenuStrip.Items)
                    if (item.Text == "发送到 → 桌面快捷方式") item.PerformClick();
            }
            finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", old); }
            // The shortcut is named after the file plus .url, and its URL line is the file's URI.
            Assert.Contains("URL=" + new Uri(file).AbsoluteUri, File.ReadAllText(Path.Combine(desktop, "a.txt.url")));

            // Windows programs and shell32 are not here: each command shows its own message.
            var said = new List<string>();
            // Every message is recorded and closed with OK.
            using (new Ui.Dialogs(f => { said.Add(Message(f)); return DialogResult.OK; }))
            {
                Menu(form, "程序", "打开方式 → 记事本");
                Menu(form, "程序", "打开方式 → 默认程序");
                Ui.Call(form, "RevealInExplorer", file);
                Menu(form, "操作", "属性");
            }
            // Four commands give four messages, in call order.
            Assert.Equal(4, said.Count);
            Assert.Contains("无法用 notepad.exe 打开", said[0]);
            Assert.Contains("无法显示打开方式", said[1]);
            Assert.Contains("无法定位文件", said[2]);
            Assert.Contains("属性", said[3]);
        });
    }

    [Fact]
    public void ExpandedFolderShowsFilesCreatedAndDeletedOnDisk()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.GetDirectoryName(Write(home, "res/a.txt"));
            Ui.Call(form, "Navigate", dir, false);
            TreeNode node = Node(form, dir);
            // Navigating to the folder also expands its tree node.
            Assert.True(node.IsExpanded);
            string added = Write(dir, "new.txt");
            // The update for a file created on disk arrives on its own, so the test pumps up to 5
            // s for the node, then up to 1 s for the list to reach two rows.
            Assert.True(Ui.Pump(5000, () => Node(form, added) != null));
            Assert.True(Ui.Pump(1000, () => Ui.Get<ListView>(form, "_fileList").Items.Count == 2));
            File.Delete(added);
            Assert.True(Ui.Pump(5000, () => Node(form, added) == null));
        });
    }

    [Fact]
    public void ViewModeAndSortOrderReachTheSearchListAndRefreshReadsTheDisk()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "res");
            // Sizes 40, 10, 50, 30 and 20 give f20, f50, f10, f30 and f40. Names run opposite to
            // size, so sorting by ascending size gives f50 down to f10, an order that name sorting
            // would not give.
            foreach (int size in new[] { 40, 10, 50, 30, 20 }) Write(dir, "f" + (60 - size) + ".txt", new string('x', size));
            Ui.Call(form, "Navigate", dir, false);
            Menu(form, "设置", "查看", "列表");
            Menu(form, "设置", "查看", "排序方式 → 大小");
            ListView list = Ui.Get<ListView>(form, "_fileList");
            var shown = new List<string>();
            View view = View.Details;
            using (new Ui.Dialogs(f => { view = list.View; foreach (ListViewItem it in list.Items) shown.Add(it.Text); return DialogResult.Cancel; }))
                Ui.Call(form, "SearchHere", "f");
            // The search dialog's list uses the List view that was chosen in the menu.
            Assert.Equal(View.List, view);
            Assert.Equal(new[] { "f50.txt", "f40.txt", "f30.txt", "f20.txt", "f10.txt" }, shown.ToArray());

            // 刷新 with a tree folder selected reads it again at once; 操作 → 刷新 reloads the tab.
            Select(form, dir);
            // g.txt is written after the tree was filled, so its node appears at once only through
            // the refresh, without pumping.
            string added = Write(dir, "g.txt");
            Tool(form, "刷新").PerformClick();
            Assert.NotNull(Node(form, added));
            form.OpenFileExternal(added);
            File.WriteAllText(added, "changed");
            // 操作 → 刷新 reloads the open tab from disk; CurTextBox is the current editor.
            Menu(form, "操作", "刷新");
            Assert.Equal("changed", Ui.Get<RichTextBox>(form, "CurTextBox").Text);
        });
    }
}
