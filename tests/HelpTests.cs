/*
 * UI tests for the help menu. The first test clicks the third item under _helpMenu and expects
 * exactly one dialog, titled with "关于"; it then checks that AboutText holds a line with a
 * yyyy-mm-dd date. The second test opens the sponsor dialog, records each picture's AccessibleName
 * and image size, and sends Escape through OnKeyDown.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class HelpTests
{
    [Fact]
    public void AboutShowsTheBuildDate()
    {
        Ui.WithMainForm((form, home) =>
        {
            using (var dialogs = new Ui.Dialogs(f => DialogResult.OK))
            {
                Ui.Get<ToolStripMenuItem>(form, "_helpMenu").DropDownItems[2].PerformClick();
                Assert.StartsWith("关于", Assert.Single(dialogs.Seen));
            }
            Assert.Matches(@"\n最后更新日期：\d{4}-\d{2}-\d{2}\n", (string)Ui.Call(form, "AboutText"));
        });
    }

    /// <summary>
    /// Walks the control tree depth first and yields every PictureBox at any depth, including those
    /// nested inside other containers.
    /// </summary>
    static IEnumerable<PictureBox> Pictures(Control control)
    {
        foreach (Control child in control.Controls)
        {
            if (child is PictureBox) yield return (PictureBox)child;
            foreach (PictureBox inner in Pictures(child)) yield return inner;
        }
    }

    [Fact]
    public void SponsorShowsBothPicturesAndClosesOnEsc()
    {
        Ui.WithMainForm((form, home) =>
        {
            var seen = new List<string>();
            int visits = 0;
            using (new Ui.Dialogs(f =>
            {
                // Still open on a second visit means Esc did not close it.
                if (visits++ > 0) return DialogResult.Cancel;
                foreach (PictureBox picture in Pictures(f)) seen.Add(picture.AccessibleName + " " + picture.Image.Size);
                Ui.Call(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                return null;
            }))
                Ui.Call(form, "ShowSponsor");
            // One visit only: the Escape sent through OnKeyDown closed the dialog before the
            // handler could be called again.
            Assert.Equal(1, visits);
            Assert.Equal(new[] { "微信支付二维码 " + new Size(180, 180), "支付宝二维码 " + new Size(180, 180) }, seen);
        });
    }
}
