/*
 * Tests the disk search panel and the global replace that previews matching files and then
 * rewrites them on disk. Files are written as raw GBK or BOM-less UTF-8 bytes, and links are made
 * with ln -s, so these tests need a system with that command. The scan takes a DiskReplaceQuery,
 * built by reflection, and a snapshot of the open tabs, and gives rows with State, Hits, Path and
 * Detail. The commit takes the same query, that plan and a fresh snapshot. The tests expect it to
 * skip files that changed after the scan or that are open in the editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

public class DiskReplaceTests
{
    /// <summary>
    /// Code page 936 is GBK; UTF8Encoding(false) writes no BOM, so the UTF-8 files hold only the
    /// text bytes.
    /// </summary>
    static readonly Encoding Gbk = Encoding.GetEncoding(936), Utf8 = new UTF8Encoding(false);

    static string Write(string dir, string relative, string text, Encoding encoding)
    {
        string path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Raw bytes are written so each file's encoding is exactly the one chosen.
        File.WriteAllBytes(path, encoding.GetBytes(text));
        return path;
    }

    static void Link(string target, string link)
    {
        // Both paths are quoted; ln -s does not need the target to exist, which the dangling-link
        // cases rely on.
        using (Process ln = Process.Start(new ProcessStartInfo("ln", "-s \"" + target + "\" \"" + link + "\"") { UseShellExecute = false })) ln.WaitForExit();
    }

    static T Find<T>(Control root, Func<T, bool> match) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            // The first match is returned in depth-first order, checking each control before its
            // children; null when nothing matches.
            T found = child as T;
            if (found != null && match(found)) return found;
            found = Find(child, match);
            if (found != null) return found;
        }
        return null;
    }

    static object Query(string root, string find, string replacement, string extensions)
    {
        // DiskReplaceQuery is a non-public nested type of MainForm, so Activator builds it from
        // root, find, replacement and extensions, in that order.
        return Activator.CreateInstance(typeof(MainForm).GetNestedType("DiskReplaceQuery", BindingFlags.NonPublic), root, find, replacement, extensions);
    }

    // File name -> "state detail" (hits first when there are any); a failure's detail is the
    // system's message, so only the state is kept.
    static Dictionary<string, string> States(object rows)
    {
        Dictionary<string, string> states = new Dictionary<string, string>();
        foreach (object row in (IEnumerable)rows)
        {
            string state = Ui.Get<string>(row, "State");
            int hits = Ui.Get<int>(row, "Hits");
            // Example: a hit row gives "2 待替换 GBK" and a miss gives "跳过 未找到". The key is the file
            // name alone, so a later row with the same name in another folder replaces an earlier
            // one.
            states[Path.GetFileName(Ui.Get<string>(row, "Path"))] = state == "失败" ? state : (hits == 0 ? "" : hits + " ") + state + " " + Ui.Get<string>(row, "Detail");
        }
        return states;
    }

    static void MakeDirty(MainForm form, string path)
    {
        // The file is opened and "edit " inserted at its start, leaving its tab edited but
        // unsaved.
        form.OpenFileExternal(path);
        RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
        box.Select(0, 0);
        box.SelectedText = "edit ";
    }

    [Fact]
    public void DiskSearchFindsOpensCopiesAndRestarts()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "scripts"), slow = Path.Combine(home, "slow");
            string gbk = Write(dir, "gbk.txt", "[@main]\r\n欢迎来到比奇城\r\n", Gbk);
            string utf8 = Write(dir, "sub/utf8.txt", "比奇 UTF-8", Utf8);
            Write(dir, "other.txt", "盟重", Gbk);
            // 3000 files in a second folder make the first search last long enough to still be
            // running when the second one starts.
            for (int i = 0; i < 3000; i++) Write(slow, i + ".txt", "盟重", Gbk);
            TabPage page = Ui.Get<TabControl>(form, "_leftTabs").TabPages[1];
            Ui.Get<TabControl>(form, "_leftTabs").SelectedTab = page;
            TableLayoutPanel panel = Find<TableLayoutPanel>(page, p => true);
            // The folder and keyword boxes are taken from column 1, rows 0 and 1, of the first
            // TableLayoutPanel in the tab.
            TextBox folder = (TextBox)panel.GetControlFromPosition(1, 0), keyword = (TextBox)panel.GetControlFromPosition(1, 1);
            Button search = Find<Button>(page, b => b.Text == "搜索"), replace = Find<Button>(page, b => b.Text == "全局替换");
            ListView results = Ui.Get<ListView>(form, "_diskSearchResults");
            keyword.Text = "比奇";
            // The 内容 box is checked so files are matched by their contents; other.txt holds no
            // keyword and must not be listed.
            Find<CheckBox>(page, c => c.Text == "内容").Checked = true;

            // A second 搜索 while the first runs cancels it; only the second one's files show.
            folder.Text = slow;
            search.PerformClick();
            folder.Text = dir;
            search.PerformClick();
            // The 全局替换 button becoming enabled is taken as the sign that the search has finished.
            Assert.True(Ui.Pump(20000, () => replace.Enabled));
            Ui.Pump(300);
            List<string> shown = new List<string>();
            // The list is virtual, so rows are read by index up to VirtualListSize; column 1 holds
            // the full path, and the ordinal sort removes any dependence on scan order.
            for (int i = 0; i < results.VirtualListSize; i++) shown.Add(results.Items[i].SubItems[1].Text);
            shown.Sort(StringComparer.Ordinal);
            Assert.Equal(new[] { gbk, utf8 }, shown.ToArray());

            // Results can arrive in either order, so the row holding the UTF-8 file is picked by
            // its path.
            int row = results.Items[0].SubItems[1].Text == utf8 ? 0 : 1;
            results.SelectedIndices.Add(row);
            Ui.Get<Action>(form, "_copyDiskSearchPath")();
            Assert.Equal(utf8, Clipboard.GetText());
            Rectangle bounds = results.Items[row].Bounds;
            // A double click inside the row's bounds must open that file in a center tab with its
            // UTF-8 text decoded.
            Ui.Call(results, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, bounds.X + 4, bounds.Y + 4, 0));
            TabControl center = Ui.Get<TabControl>(form, "_centerTabs");
            Assert.Equal(utf8, Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[center.SelectedTab]);
            Assert.Contains("比奇 UTF-8", Ui.Get<RichTextBox>(form, "CurTextBox").Text);
        });
    }

    [Fact]
    public void GlobalReplacePreviewsAsksAndRewritesOnlyWhatWasPreviewed()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "scripts");
            string gbk = Write(dir, "gbk.txt", "[@main]\r\n欢迎来到比奇城\r\n", Gbk);
            string utf8 = Write(dir, "sub/utf8.txt", "比奇 UTF-8 比奇", Utf8);
            string ini = Write(dir, "other.ini", "比奇", Gbk);
            string none = Write(dir, "none.txt", "盟重", Gbk);
            string dirty = Write(dir, "dirty.txt", "比奇 dirty", Gbk);
            string clean = Write(dir, "clean.txt", "比奇 clean 城", Gbk);
            Link(Path.Combine(dir, "missing"), Path.Combine(dir, "gone.txt"));
            // dirty.txt is left edited but unsaved, and clean.txt is open but unedited; the checks
            // below expect the first untouched on disk and the second rewritten along with its
            // tab.
            MakeDirty(form, dirty);
            form.OpenFileExternal(clean);
            TabPage searchPage = Ui.Get<TabControl>(form, "_leftTabs").TabPages[1];
            Ui.Get<TabControl>(form, "_leftTabs").SelectedTab = searchPage;
            TableLayoutPanel panel = Find<TableLayoutPanel>(searchPage, p => true);
            ((TextBox)panel.GetControlFromPosition(1, 0)).Text = dir;
            ((TextBox)panel.GetControlFromPosition(1, 1)).Text = "比奇";

            int step = 0, ticks = 0;
            string afterEdit = null, done = null;
            bool applyAfterEdit = true;
            // step records how far the replace dialog has got, and after more than 600 calls the
            // handler answers Cancel. Forms without a ListView are answered OK.
            using (Ui.Dialogs dialogs = new Ui.Dialogs(f =>
            {
                if (Find<ListView>(f, l => true) == null) return DialogResult.OK;
                if (++ticks > 600) return DialogResult.Cancel;
                // Controls are found by position: the replacement box at Top 80, the extensions
                // box at Left 210 and the summary label at Left 356. Moving any of them in the
                // dialog breaks this test.
                TextBox replacement = Find<TextBox>(f, t => t.Top == 80), extensions = Find<TextBox>(f, t => t.Left == 210);
                Button preview = Find<Button>(f, b => b.Text == "预览"), apply = Find<Button>(f, b => b.Text == "应用替换");
                Label summary = Find<Label>(f, l => l.Left == 356);
                switch (step)
                {
                    // Clicks are posted with BeginInvoke, so they run on the dialog's message loop
                    // after the handler returns.
                    case 0: replacement.Text = "BiQi"; step = 1; f.BeginInvoke((MethodInvoker)preview.PerformClick); break;
                    case 1:
                        // Waits until the first preview has enabled 应用替换, then edits the
                        // extensions and records the summary and button state at once.
                        if (!apply.Enabled) break;
                        extensions.Text = "txt ini";
                        afterEdit = summary.Text; applyAfterEdit = apply.Enabled;
                        step = 2; f.BeginInvoke((MethodInvoker)preview.PerformClick); break;
                    case 2: if (apply.Enabled) { step = 3; f.BeginInvoke((MethodInvoker)apply.PerformClick); } break;
                    // Cancel closes the dialog once the summary starts with 已完成.
                    case 3: if (summary.Text.StartsWith("已完成")) { done = summary.Text; return DialogResult.Cancel; } break;
                }
                return null;
            }))
            {
                Find<Button>(searchPage, b => b.Text == "全局替换").PerformClick();
                Assert.Equal(2, dialogs.Seen.Count);
            }
            // Editing the conditions after a preview must invalidate it and disable 应用替换 until the
            // next preview.
            Assert.Equal("条件已修改，请重新预览。", afterEdit);
            Assert.False(applyAfterEdit);
            // With extensions txt and ini, gbk.txt, sub/utf8.txt, other.ini and clean.txt are
            // rewritten (4), while none.txt, dirty.txt and the dangling gone.txt are skipped or
            // fail (3).
            Assert.Equal("已完成 4 个；跳过/失败 3 个。", done);
            Assert.Equal(Gbk.GetBytes("[@main]\r\n欢迎来到BiQi城\r\n"), File.ReadAllBytes(gbk));
            // gbk.txt gets a .bak holding its original bytes; none.txt had no hit and dirty.txt
            // was skipped, so neither gets one.
            Assert.Equal(Gbk.GetBytes("[@main]\r\n欢迎来到比奇城\r\n"), File.ReadAllBytes(gbk + ".bak"));
            // Each file keeps its own encoding: the UTF-8 file stays without a BOM and the GBK
            // files stay GBK.
            Assert.Equal(Utf8.GetBytes("BiQi UTF-8 BiQi"), File.ReadAllBytes(utf8));
            Assert.Equal(Gbk.GetBytes("BiQi"), File.ReadAllBytes(ini));
            Assert.Equal(Gbk.GetBytes("BiQi clean 城"), File.ReadAllBytes(clean));
            Assert.False(File.Exists(none + ".bak"));
            Assert.Equal(Gbk.GetBytes("比奇 dirty"), File.ReadAllBytes(dirty));
            Assert.False(File.Exists(dirty + ".bak"));
            Dictionary<TabPage, string> paths = Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath");
            Dictionary<TabPage, EditorBox> editors = Ui.Get<Dictionary<TabPage, EditorBox>>(form, "_tabEditor");
            Dictionary<TabPage, bool> dirtyTabs = Ui.Get<Dictionary<TabPage, bool>>(form, "_tabDirty");
            // The clean tab must show the rewritten text, and the dirty tab must keep both its
            // unsaved edit and its dirty flag.
            foreach (KeyValuePair<TabPage, string> tab in paths)
            {
                if (tab.Value == clean) Assert.Equal("BiQi clean 城", editors[tab.Key].TextBox.Text);
                if (tab.Value == dirty) { Assert.True(dirtyTabs[tab.Key]); Assert.Equal("edit 比奇 dirty", editors[tab.Key].TextBox.Text); }
            }
        });
    }

    [Fact]
    public void PreviewSkipsOrFailsFilesItMustNotRewrite()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "scripts");
            string hit = Write(dir, "hit.txt", "比奇 比奇", Gbk);
            Write(dir, "none.txt", "盟重", Gbk);
            Write(dir, "notes.doc", "比奇", Gbk);
            MakeDirty(form, Write(dir, "open.txt", "比奇", Gbk));
            // The two byte arrays give the binary file and the file whose encoding cannot be
            // confirmed, matched by the states expected below.
            File.WriteAllBytes(Path.Combine(dir, "binary.txt"), new byte[] { 0, 1, 2, 0xB1, 0xC8, 0xC6, 0xE6 });
            File.WriteAllBytes(Path.Combine(dir, "odd.txt"), new byte[] { 0xB1, 0xC8, 0xC6, 0xE6, 0x81 });
            // The read-only flag is set after writing, so the file has a hit but must be skipped.
            File.SetAttributes(Write(dir, "readonly.txt", "比奇", Gbk), FileAttributes.ReadOnly);
            Link(hit, Path.Combine(dir, "link.txt"));
            Link(Path.Combine(dir, "missing"), Path.Combine(dir, "dangling.txt"));

            // notes.doc is missing from the expected states because only the txt extension is
            // queried; open.txt is edited before the snapshot is taken.
            object rows = Ui.Call(form, "ScanDiskReplace", Query(dir, "比奇", "BiQi", "txt"), Ui.Call(form, "SnapshotDiskReplaceTabs"));
            Assert.Equal(new Dictionary<string, string>
            {
                { "hit.txt", "2 待替换 GBK" },
                { "none.txt", "跳过 未找到" },
                { "open.txt", "跳过 文件已在编辑器标签中打开" },
                { "binary.txt", "跳过 不是文本文件" },
                { "odd.txt", "跳过 编码无法确认，不能无损改写" },
                { "readonly.txt", "跳过 只读文件" },
                // A link is opened itself, never followed; Mono cannot open a link, so it fails
                // here where Windows shows 跳过 是链接.
                { "link.txt", "失败" },
                { "dangling.txt", "失败" },
            }, States(rows));
        });
    }

    [Fact]
    public void CommitRewritesOnlyUnchangedPreviewedFilesAndKeepsBackupWhenAsked()
    {
        Ui.WithMainForm((form, home) =>
        {
            string dir = Path.Combine(home, "scripts");
            string a = Write(dir, "a.txt", "比奇 a", Gbk), b = Write(dir, "b.txt", "比奇 b", Gbk), c = Write(dir, "c.txt", "比奇 c", Gbk);
            form.OpenFileExternal(c);
            object query = Query(dir, "比奇", "BiQi", "txt");
            // The plan is made while b.txt is unchanged and c.txt is open but unedited; both
            // change before the commit.
            object plan = Ui.Call(form, "ScanDiskReplace", query, Ui.Call(form, "SnapshotDiskReplaceTabs"));
            Write(dir, "b.txt", "比奇 b changed", Gbk);
            MakeDirty(form, c);

            // The final true asks for backups, so a.txt must get a .bak holding its old bytes.
            object done = Ui.Call(form, "CommitDiskReplace", query, plan, Ui.Call(form, "SnapshotDiskReplaceTabs"), true);
            // Skipped rows still carry their hit count of 1.
            Assert.Equal(new Dictionary<string, string>
            {
                { "a.txt", "1 已替换 原文件已存为 .bak" },
                { "b.txt", "1 跳过 预览后文件已变化，请重新预览" },
                { "c.txt", "1 跳过 文件已在编辑器标签中打开" },
            }, States(done));
            Assert.Equal(Gbk.GetBytes("BiQi a"), File.ReadAllBytes(a));
            Assert.Equal(Gbk.GetBytes("比奇 a"), File.ReadAllBytes(a + ".bak"));
            Assert.Equal(Gbk.GetBytes("比奇 b changed"), File.ReadAllBytes(b));
            Assert.Equal(Gbk.GetBytes("比奇 c"), File.ReadAllBytes(c));

            // A fresh scan picks up b.txt's new text. Committing with false rewrites it without a
            // .bak, and the empty Detail leaves a trailing space after 已替换.
            plan = Ui.Call(form, "ScanDiskReplace", query, Ui.Call(form, "SnapshotDiskReplaceTabs"));
            done = Ui.Call(form, "CommitDiskReplace", query, plan, Ui.Call(form, "SnapshotDiskReplaceTabs"), false);
            Assert.Equal("1 已替换 ", States(done)["b.txt"]);
            Assert.Equal(Gbk.GetBytes("BiQi b changed"), File.ReadAllBytes(b));
            Assert.False(File.Exists(b + ".bak"));
            // Any temporary file used while rewriting must be gone from the folder afterwards.
            Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        });
    }
}
