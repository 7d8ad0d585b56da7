/*
 * Tests documents in the main editor: startup tabs, encoding detection on open and save, save
 * protection, saving an untitled tab, and closing with unsaved edits. It also covers reloading
 * after changes on disk, edit and search commands, the status bar, the outline and the tab context
 * menu. Most tests write GBK files into the temporary home folder, act through the main menu, tab
 * clicks or the form's methods, and compare editor text, tab captions, status labels or file
 * bytes. Menu searches the whole menu tree by caption, ShownMenu takes the visible context menu
 * from ToolStripManager's list, and ClickTab sends a click to a tab's centre or its close box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

public class DocumentTests
{
    [Fact]
    public void StartShowsSidebarAndAnUntitledTab()
    {
        Ui.WithMainForm((form, home) =>
        {
            TabControl left = Ui.Get<TabControl>(form, "_leftTabs");
            Assert.Equal(new[] { "资源管理器", "磁盘搜索", "常用", "变量占用" }, new[] { left.TabPages[0].Text, left.TabPages[1].Text, left.TabPages[2].Text, left.TabPages[3].Text });
            TabControl center = Ui.Get<TabControl>(form, "_centerTabs");
            Assert.Equal(1, center.TabCount);
            // The single untitled tab is mapped to a null path.
            Assert.Null(Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[center.TabPages[0]]);
        });
    }

    [Fact]
    public void GbkFileOpensDecodedAndSavesInItsEncoding()
    {
        Ui.WithMainForm((form, home) =>
        {
            Encoding gbk = Encoding.GetEncoding(936);
            string path = Path.Combine(home, "npc.txt");
            File.WriteAllBytes(path, gbk.GetBytes("[@main]\r\n#SAY\r\n欢迎光临\r\n"));
            form.OpenFileExternal(path);
            RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
            Assert.Contains("欢迎光临", box.Text);
            Assert.Equal("GBK", Ui.Get<ToolStripStatusLabel>(form, "_lblEncoding").Text);
            TabControl center = Ui.Get<TabControl>(form, "_centerTabs");
            int tabs = center.TabCount;
            // Opening the same path again must reuse its tab, so the count stays the same.
            form.OpenFileExternal(path);
            Assert.Equal(tabs, center.TabCount);

            box.Select(box.TextLength, 0);
            box.SelectedText = "再见\n";
            // An edit adds " *" to the caption and saving removes it; the file is read back as GBK
            // to find the new text.
            Assert.EndsWith(" *", center.SelectedTab.Text);
            Ui.Call(form, "SaveCurrent");
            Assert.Equal("npc.txt", center.SelectedTab.Text);
            Assert.Contains("再见", gbk.GetString(File.ReadAllBytes(path)));
        });
    }

    static readonly Encoding Gbk = Encoding.GetEncoding(936);

    static string Write(string home, string name, byte[] bytes)
    {
        string path = Path.Combine(home, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static RichTextBox Box(MainForm form) { return Ui.Get<RichTextBox>(form, "CurTextBox"); }
    static TabControl Tabs(MainForm form) { return Ui.Get<TabControl>(form, "_centerTabs"); }
    static string Label(MainForm form, string name) { return Ui.Get<ToolStripStatusLabel>(form, name).Text; }

    /// <summary>Clicks the main menu item with this text.</summary>
    static void Menu(MainForm form, string text)
    {
        Func<ToolStripItemCollection, ToolStripMenuItem> find = null;
        // find is declared first and assigned afterwards so the lambda can call itself. Each item
        // maps to itself when its caption matches, or to a match in its drop-downs, and the first
        // non-null wins. An unknown caption gives null and the click throws
        // NullReferenceException.
        find = items => items.OfType<ToolStripMenuItem>().Select(i => i.Text == text ? i : find(i.DropDownItems)).FirstOrDefault(i => i != null);
        find(Ui.Get<MenuStrip>(form, "_menu").Items).PerformClick();
        Ui.Pump(50);
    }

    /// <summary>The context menu on screen (under Mono, whose ToolStripManager lists every tool strip).</summary>
    static ContextMenuStrip ShownMenu()
    {
        // toolstrips is a private static list of weak references; Last throws when no context menu
        // in it is visible.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return strips.Select(r => r.Target as ContextMenuStrip).Last(m => m != null && m.Visible);
    }

    static void ClickTab(MainForm form, int index, MouseButtons button, bool closeBox = false)
    {
        Rectangle tab = Tabs(form).GetTabRect(index);
        // With closeBox the point is the centre of the rectangle TabCloseBounds derives from the
        // tab; otherwise the tab's own centre. Both OnMouseClick and OnMouseUp are raised with the
        // same arguments.
        Rectangle at = closeBox ? (Rectangle)Ui.Call(typeof(MainForm), "TabCloseBounds", tab) : tab;
        var e = new MouseEventArgs(button, 1, at.X + at.Width / 2, at.Y + at.Height / 2, 0);
        Ui.Call(Tabs(form), "OnMouseClick", e);
        Ui.Call(Tabs(form), "OnMouseUp", e);
        Ui.Pump(50);
    }

    [Fact]
    public void BomThenStrictUtf8ThenGbkDecideTheEncoding()
    {
        // DecodeText gets null as its second argument; EncodingLabel turns the result's Encoding
        // into the label text compared here.
        Func<byte[], object> decode = bytes => Ui.Call(typeof(MainForm), "DecodeText", bytes, null);
        Func<object, string> label = d => (string)Ui.Call(typeof(MainForm), "EncodingLabel", Ui.Get<Encoding>(d, "Encoding"));
        // The UTF-8 BOM wins and is left out of Text, a UTF-16 LE preamble is recognised, and
        // BOM-less valid UTF-8 reads as UTF-8.
        object bom = decode(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("[@主]")).ToArray());
        Assert.Equal(new[] { "UTF-8 BOM", "[@主]" }, new[] { label(bom), Ui.Get<string>(bom, "Text") });
        Assert.Equal("UTF-16 LE", label(decode(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("文")).ToArray())));
        Assert.Equal("UTF-8", label(decode(Encoding.UTF8.GetBytes("欢迎"))));
        // These GBK bytes are expected to fall through to GBK and to round-trip, so no
        // confirmation is needed.
        object gbk = decode(Gbk.GetBytes("欢迎"));
        Assert.Equal(new[] { "GBK", "欢迎" }, new[] { label(gbk), Ui.Get<string>(gbk, "Text") });
        Assert.False(Ui.Get<bool>(gbk, "NeedsConfirmation"));
        // 0x81 opens a GBK pair that 0x20 cannot close: decoded, but not given back byte for byte.
        object broken = decode(new byte[] { 0x41, 0x81, 0x20 });
        Assert.Equal("GBK", label(broken));
        Assert.True(Ui.Get<bool>(broken, "NeedsConfirmation"));
    }

    [Fact]
    public void TextThatGbkCannotGiveBackIsNotSaved()
    {
        Ui.WithMainForm((form, home) =>
        {
            // The file ends with the same two bytes as the broken case above, so it decodes but
            // cannot be written back unchanged.
            byte[] bytes = { 0x5B, 0x40, 0x61, 0x5D, 0x81, 0x20 };
            string path = Write(home, "odd.txt", bytes);
            form.OpenFileExternal(path);
            Box(form).SelectedText = "x";
            using (var d = new Ui.Dialogs(f => DialogResult.OK))
            {
                // SaveDocument must return false after a single dialog whose text starts with
                // 保存保护, and the file keeps the exact bytes it was written with.
                Assert.False((bool)Ui.Call(form, "SaveDocument", Tabs(form).SelectedTab));
                Assert.StartsWith("保存保护", d.Seen.Single());
            }
            Assert.Equal(bytes, File.ReadAllBytes(path));
        });
    }

    [Fact]
    public void BomFileOpensAndTheEncodingLabelReopensItInAnother()
    {
        Ui.WithMainForm((form, home) =>
        {
            string path = Write(home, "bom.txt", new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("[@main]\r\n你好\r\n")).ToArray());
            Ui.Call(form, "OpenFile", path);
            Assert.Equal("[@main]\n你好\n", Box(form).Text.Replace("\r", ""));
            Assert.Equal("UTF-8 BOM", Label(form, "_lblEncoding"));
            // Clicking the encoding label shows a context menu, and choosing GBK reopens the same
            // bytes. The editor must then equal the whole file decoded as GBK, BOM bytes included.
            Ui.Get<ToolStripStatusLabel>(form, "_lblEncoding").PerformClick();
            ShownMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == "GBK").PerformClick();
            Assert.Equal("GBK", Label(form, "_lblEncoding"));
            Assert.Equal(Gbk.GetString(File.ReadAllBytes(path)).Replace("\r", ""), Box(form).Text.Replace("\r", ""));
        });
    }

    [Fact]
    public void UntitledTabAsksForANameWhenSaved()
    {
        Ui.WithMainForm((form, home) =>
        {
            string target = Path.Combine(home, "new.txt");
            // The dialog starts in the folder the explorer shows.
            Ui.Set(form, "_curPath", home);
            Box(form).SelectedText = "[@main]";
            Assert.Equal("未命名 *", Tabs(form).SelectedTab.Text);
            // Mono's save dialog is a form: type the name and press its Save button.
            using (new Ui.Dialogs(f =>
            {
                // Only the form whose combo box holds the default name 未命名.txt gets the path and a
                // click on Save; every form gets null as the answer.
                ComboBox name = f.Controls.OfType<ComboBox>().FirstOrDefault(c => c.Text == "未命名.txt");
                if (name != null) { name.Text = target; f.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick(); }
                return null;
            }))
                Menu(form, "保存");
            Assert.Equal("new.txt", Tabs(form).SelectedTab.Text);
            Assert.Equal("[@main]", File.ReadAllText(target));
        });
    }

    [Fact]
    public void ClosingATabOrTheWindowAsksAboutUnsavedEdits()
    {
        Ui.WithMainForm((form, home) =>
        {
            string path = Write(home, "a.txt", Gbk.GetBytes("[@甲]\r\n"));
            form.OpenFileExternal(path);
            Box(form).SelectedText = "改";
            // Switching back to the untitled tab and typing there leaves two edited tabs.
            Tabs(form).SelectedIndex = 0;
            Box(form).SelectedText = "x";
            // The handler reads answer when called, so changing it between steps changes the reply
            // to the next prompt.
            DialogResult answer = DialogResult.Cancel;
            using (var d = new Ui.Dialogs(f => answer))
            {
                // Cancel keeps the tab open; Yes then saves a.txt with 改 in front and closes it.
                ClickTab(form, 1, MouseButtons.Left, closeBox: true);
                Assert.Equal(2, Tabs(form).TabCount);
                answer = DialogResult.Yes;
                ClickTab(form, 1, MouseButtons.Left, closeBox: true);
                Assert.Equal(1, Tabs(form).TabCount);
                Assert.StartsWith("改[@甲]", Gbk.GetString(File.ReadAllBytes(path)));
                answer = DialogResult.Cancel;
                // Closing the window asks about the untitled tab's edit, and Cancel keeps the form
                // visible, giving three prompts in all.
                form.Close();
                Ui.Pump(100);
                Assert.True(form.Visible);
                Assert.Equal(3, d.Seen.Count);
            }
        });
    }

    [Fact]
    public void ChangeOnDiskReloadsACleanTabAndAsksOnceForAnEditedOne()
    {
        Ui.WithMainForm((form, home) =>
        {
            string path = Write(home, "a.txt", Gbk.GetBytes("[@a]\r\n"));
            form.OpenFileExternal(path);
            File.WriteAllBytes(path, Gbk.GetBytes("[@b]\r\n"));
            Menu(form, "刷新");
            // A clean tab reloads on 刷新 without a prompt and keeps its caption without " *".
            Assert.Equal("[@b]", Box(form).Text.Trim());
            Assert.Equal("a.txt", Tabs(form).SelectedTab.Text);
            Box(form).SelectedText = "mine";
            File.WriteAllBytes(path, Gbk.GetBytes("[@c]\r\n"));
            using (var d = new Ui.Dialogs(f => DialogResult.No))
            {
                // After No to the first prompt, a second 刷新 must not ask again, and the editor
                // keeps the unsaved text.
                Menu(form, "刷新");
                Menu(form, "刷新");
                Assert.Single(d.Seen);
            }
            Assert.StartsWith("mine", Box(form).Text);
        });
    }

    [Fact]
    public void EditMenuCommandsChangeTheFocusedText()
    {
        Ui.WithMainForm((form, home) =>
        {
            // The text holds a literal backslash followed by r, and three trailing spaces, for the
            // commands below.
            form.OpenFileExternal(Write(home, "a.txt", Gbk.GetBytes("[@a]\r\n#SAY\r\nhi\\rthere   \r\n")));
            RichTextBox box = Box(form);
            box.Focus();
            box.Select(box.Text.IndexOf("#SAY"), 0);
            Menu(form, "屏蔽当前行或选中行");
            Assert.Contains(";#SAY", box.Text);
            Menu(form, "取消屏蔽当前行或选中行");
            box.Select(box.Text.IndexOf("hi"), 2);
            Menu(form, "用变量括号包裹选中文字");
            box.Select(box.TextLength, 0);
            Menu(form, "一键刷：文字 \\r → \\n");
            Menu(form, "清除尾部空格");
            // After these steps the ; before #SAY is removed again, hi is wrapped as <$hi>, the
            // literal \r has become \n, and the trailing spaces are gone.
            Assert.Equal("[@a]\n#SAY\n<$hi>\\nthere\n", box.Text.Replace("\r", ""));
            // Undo reverses only the last command, the trailing-space cleanup, and redo reapplies
            // it.
            Menu(form, "撤销");
            Assert.Contains("there   ", box.Text);
            Menu(form, "重做");
            Assert.DoesNotContain("there   ", box.Text);
            box.Select(0, 4);
            Menu(form, "剪切");
            Assert.Equal("[@a]", Clipboard.GetText());
            Assert.StartsWith("#SAY", box.Text.TrimStart());
            // 全选 then 粘贴 with the caret at the end replaces the whole text.
            box.Select(box.TextLength, 0);
            Clipboard.SetText("a b\ncccc d");
            Menu(form, "全选");
            Menu(form, "粘贴");
            Assert.Equal("a b\ncccc d", box.Text.Replace("\r", ""));
            Menu(form, "普通文本整理");
            // 普通文本整理 must leave the text starting with a followed by two spaces.
            Assert.StartsWith("a  ", box.Text);
            // A sidebar text box keeps its own clipboard.
            Func<Control, IEnumerable<Control>> all = null;
            // all flattens a control tree depth-first; the address bar must hold exactly one text
            // box.
            all = c => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(all(k)));
            TextBox side = all(Ui.Get<Panel>(form, "_addrBar")).OfType<TextBox>().Single();
            side.Text = @"D:\Mir";
            side.Focus();
            // With the sidebar box focused, 全选 and 复制 act on it instead of the editor.
            Menu(form, "全选");
            Menu(form, "复制");
            Assert.Equal(@"D:\Mir", Clipboard.GetText());
        });
    }

    [Fact]
    public void SearchWindowFindsReplacesAndReportsABadPattern()
    {
        Ui.WithMainForm((form, home) =>
        {
            form.OpenFileExternal(Write(home, "a.txt", Gbk.GetBytes("[@main]\r\nGOTO @go\r\n[@go]\r\n")));
            RichTextBox box = Box(form);
            Menu(form, "查找...");
            Form search = Ui.Get<Form>(form, "_documentSearch");
            Func<string, Control> part = name => Ui.Get<Control>(search, name);
            part("query").Text = "@go";
            box.Select(box.TextLength, 0);
            ((Button)part("next")).PerformClick();
            Assert.Equal(box.Text.IndexOf("@go"), box.SelectionStart);
            ((Button)part("prev")).PerformClick();
            Assert.Equal(box.Text.LastIndexOf("@go"), box.SelectionStart);
            ((CheckBox)part("regex")).Checked = true;
            // An unbalanced ( is an invalid pattern and must be reported in the status label.
            part("query").Text = "(";
            ((Button)part("next")).PerformClick();
            Assert.Equal("正则表达式或替换表达式无效。", part("status").Text);
            Menu(form, "替换...");
            box.Select(0, 0);
            part("query").Text = @"@(\w+)";
            part("replacement").Text = "@x_$1";
            ((Button)part("current")).PerformClick();
            Assert.Contains("[@x_main]", box.Text);
            box.Select(box.TextLength, 0);
            ((Button)part("all")).PerformClick();
            Assert.Equal("[@x_x_main]\nGOTO @x_go\n[@x_go]\n", box.Text.Replace("\r", ""));
            Assert.Equal("替换了 3 处。", part("status").Text);
        });
    }

    [Fact]
    public void StatusBarFollowsCaretAndEdits()
    {
        Ui.WithMainForm((form, home) =>
        {
            string path = Write(home, "a.txt", Gbk.GetBytes("[@a]\r\n#SAY\r\n"));
            form.OpenFileExternal(path);
            RichTextBox box = Box(form);
            box.Select(box.Text.IndexOf("SAY"), 0);
            Ui.Pump(1000, () => Label(form, "_lblSel") == "行:2 列:2");
            Assert.Equal("行:2 列:2", Label(form, "_lblSel"));
            Assert.Contains(path, Label(form, "_lblItems"));
            box.SelectedText = "中";
            // The text still has three lines because it ends in a line break, and the size is the
            // UTF-8 byte count of the editor text, not the GBK size on disk.
            string size = "字符:" + box.TextLength + "  总行数:3  文本大小:" + Encoding.UTF8.GetByteCount(box.Text) + " B";
            Ui.Pump(1000, () => Label(form, "_lblSize") == size);
            Assert.Equal(size, Label(form, "_lblSize"));
        });
    }

    [Fact]
    public void OutlineListsLabelsFollowsTheCaretJumpsAndRefreshes()
    {
        Ui.WithMainForm((form, home) =>
        {
            form.OpenFileExternal(Write(home, "a.txt", Gbk.GetBytes("[@main]\r\n#SAY\r\n[@go]\r\n#ACT\r\n")));
            Menu(form, "代码大纲");
            // 代码大纲 must open the right split's second panel with one node per header.
            Assert.False(Ui.Get<SplitContainer>(form, "_rightSplit").Panel2Collapsed);
            OutlinePanel outline = Ui.Get<OutlinePanel>(form, "_outline");
            TreeView tree = Ui.Get<TreeView>(outline, "_tree");
            Assert.Equal(new[] { "[@main]", "[@go]" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            RichTextBox box = Box(form);
            box.Select(box.Text.IndexOf("#ACT"), 0);
            // A caret on #ACT lies under [@go], so the second node must become selected.
            Assert.True(Ui.Pump(1000, () => tree.SelectedNode != null && tree.SelectedNode.Index == 1));
            Ui.Call(outline, "Navigate", tree.Nodes[0]);
            Assert.Equal(0, box.GetLineFromCharIndex(box.SelectionStart));
            box.Select(box.TextLength, 0);
            box.SelectedText = "[@third]\r\n";
            // Appending a header must add a third node once the outline refreshes.
            Assert.True(Ui.Pump(2000, () => tree.Nodes.Count == 3));
        });
    }

    [Fact]
    public void TabMenuActsOnTheTabUnderTheMouse()
    {
        Ui.WithMainForm((form, home) =>
        {
            string path = Write(home, "a.txt", Gbk.GetBytes("[@a]\r\n"));
            form.OpenFileExternal(path);
            Func<int, string, ToolStripItem> item = (tab, text) =>
            {
                // Right-clicks the given tab and returns the named item of the context menu then
                // on screen.
                ClickTab(form, tab, MouseButtons.Right);
                return ShownMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == text);
            };
            // Tab 0 is untitled, so 复制路径 is disabled, and the right click must not change the
            // selected tab.
            Assert.False(item(0, "复制路径").Enabled);
            Assert.Equal(0, Tabs(form).SelectedIndex);
            item(0, "关闭").PerformClick();
            Assert.True(Tabs(form).SelectedTab.Visible);
            form.OpenFileExternal(Write(home, "b.txt", Gbk.GetBytes("[@b]\r\n")));
            // With a.txt at index 0 and b.txt opened after it, 关闭其他标签 keeps only a.txt.
            item(0, "关闭其他标签").PerformClick();
            Assert.Equal(new[] { "a.txt" }, Tabs(form).TabPages.Cast<TabPage>().Select(p => p.Text));
            item(0, "复制路径").PerformClick();
            Assert.Equal(path, Clipboard.GetText());
            // Yes to the prompt lets 删除 remove the file from disk along with its tab, leaving no
            // tabs.
            using (new Ui.Dialogs(f => DialogResult.Yes))
                item(0, "删除").PerformClick();
            Assert.False(File.Exists(path));
            Assert.Equal(0, Tabs(form).TabCount);
        });
    }
}
