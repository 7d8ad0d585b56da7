using System.Collections.Generic;
using System.IO;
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
            form.OpenFileExternal(path);
            Assert.Equal(tabs, center.TabCount);

            box.Select(box.TextLength, 0);
            box.SelectedText = "再见\n";
            Assert.EndsWith(" *", center.SelectedTab.Text);
            Ui.Call(form, "SaveCurrent");
            Assert.Equal("npc.txt", center.SelectedTab.Text);
            Assert.Contains("再见", gbk.GetString(File.ReadAllBytes(path)));
        });
    }
}
