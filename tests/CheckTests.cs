/*
 * Tests the version-wide script check and the monster drop-rate check, both through the main
 * window and directly against the static checkers. The window tests point the configuration at a
 * sample version and start a check, either by choosing the version or from a menu item. They then
 * find the results form, read its single ListView as space-joined rows, and jump to a selected row
 * to inspect the editor selection. The rule tests write text with \n line ends, which Script and
 * Drop turn into \r\n before calling CheckScriptText or CheckDropRateText. Each issue comes back
 * as its line number followed by its problem text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

public class CheckTests
{
    // === Jobs through the main window ===

    [Fact]
    public void DropRateCheckRunsWhenAVersionIsChosenAndJumpsToTheLine()
    {
        Ui.WithMainForm((form, home) =>
        {
            // A clean version gives no window.
            ChooseVersion(form, new SampleServer(home, "Clean").Root);
            // Once a clean version is chosen, the check's cancellation source is expected to
            // return to null when it ends, and no results window may have been made.
            Assert.True(Ui.Pump(10000, () => Ui.Get<CancellationTokenSource>(form, "_dropRateCheck") == null));
            Assert.Null(Ui.Get<Form>(form, "_dropRateResults"));

            SampleServer server = new SampleServer(home);
            // The second line has numerator 2 over denominator 1, a rate above 1, so it is the
            // only row expected; 1/10 on the first line is fine.
            string path = server.Write("Mir200/Envir/MonItems/半兽人.txt", "1/10 金币\r\n2/1 屠龙\r\n");
            ChooseVersion(form, server.Root);
            Assert.True(Ui.Pump(10000, () => Ui.Get<Form>(form, "_dropRateResults") != null));
            Form results = Ui.Get<Form>(form, "_dropRateResults");
            // Rows of the check run on choosing a version show the full path and no severity
            // column. The menu-run check below shows the path relative to the version root and a
            // 错误 column.
            Assert.Equal(new[] { path + " 2 爆率大于 1" }, Rows(results));
            Click(results, "跳转到选中行");
            RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
            Assert.Equal("2/1 屠龙", box.SelectedText);
            // An unsaved edit moves the line; the jump follows it.
            box.Select(0, 0);
            box.SelectedText = "1/5 木剑\n";
            Click(results, "跳转到选中行");
            Assert.Equal("2/1 屠龙", box.SelectedText);
            Assert.Equal(new[] { path + " 3 爆率大于 1" }, Rows(results));

            // 操作 → 怪物爆率检查 runs the same check on demand.
            MenuItem(form, "怪物爆率检查").PerformClick();
            Assert.True(Ui.Pump(10000, () => Ui.Get<Form>(form, "_versionScriptResults") != null));
            Assert.Equal(new[] { Path.Combine("Mir200", "Envir", "MonItems", "半兽人.txt") + " 2 错误 爆率大于 1" },
                Rows(Ui.Get<Form>(form, "_versionScriptResults")));
        });
    }

    [Fact]
    public void ScriptCheckListsTheVersionsFaultsAndJumpsToTheLine()
    {
        Ui.WithMainForm((form, home) =>
        {
            SampleServer server = new SampleServer(home);
            // @done is defined in QuestDiary/Common.txt, which is read after this file.
            string path = server.Write("Mir200/Envir/Market_Def/Bad.txt", "[@a]\r\n#ACT\r\nGOTO @done\r\nGOTO @nowhere\r\n[@a]\r\n[@b\r\n");
            Ui.Get<ConfigManager>(form, "_cfg").CurServerDir = server.Root;
            MenuItem(form, "脚本检查").PerformClick();
            Assert.True(Ui.Pump(10000, () => Ui.Get<Form>(form, "_versionScriptResults") != null));
            Form results = Ui.Get<Form>(form, "_versionScriptResults");
            string relative = Path.Combine("Mir200", "Envir", "Market_Def", "Bad.txt");
            Assert.Equal(new[]
            {
                relative + " 4 错误 在已扫描的版本脚本中未找到 GOTO 目标：@nowhere",
                relative + " 5 错误 重复脚本头：@a（相关行 1）",
                relative + " 6 错误 脚本头缺少右方括号 ]",
            }, Rows(results));

            ListView list = Find<ListView>(results).Single();
            Select(list, 1);
            Click(results, "跳转到选中行");
            Assert.Equal("[@a]", Ui.Get<RichTextBox>(form, "CurTextBox").SelectedText);
            Assert.Equal(path, Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[Ui.Get<TabControl>(form, "_centerTabs").SelectedTab]);

            // A file changed since the check asks before jumping.
            File.AppendAllText(path, "\r\n");
            Select(list, 2);
            // Every form is answered No, so the jump is refused and the editor keeps the selection
            // from the previous jump; the prompt's title must start with 脚本检查 - .
            using (Ui.Dialogs dialogs = new Ui.Dialogs(f => DialogResult.No))
            {
                Click(results, "跳转到选中行");
                Assert.StartsWith("脚本检查 - ", dialogs.Seen.Single());
            }
            Assert.Equal("[@a]", Ui.Get<RichTextBox>(form, "CurTextBox").SelectedText);
        });
    }

    [Fact]
    public void CheckBarShowsProgressAndCancels()
    {
        Ui.WithMainForm((form, home) =>
        {
            Ui.Get<ConfigManager>(form, "_cfg").CurServerDir = new SampleServer(home).Root;
            // Every form is answered OK, so any prompt raised by cancelling would be recorded and
            // would fail the empty check below.
            using (Ui.Dialogs dialogs = new Ui.Dialogs(f => DialogResult.OK))
            {
                MenuItem(form, "脚本检查").PerformClick();
                Control bar = Ui.Get<Control>(form, "_versionCheckBar");
                Label status = Ui.Get<Label>(form, "_versionCheckStatus");
                Assert.True(bar.Visible);
                // Right after the click, the status shows zero elapsed time and zero scanned
                // files.
                Assert.Equal("正在检查脚本 Bug…  ·  0:00  ·  已扫描 0 个文件", status.Text);
                Button cancel = Ui.Get<Button>(form, "_versionCheckCancel");
                Assert.Equal("取消", cancel.Text);
                cancel.PerformClick();
                // Cancelling disables the button at once and changes the status before the bar
                // hides.
                Assert.False(cancel.Enabled);
                Assert.StartsWith("正在取消检查…", status.Text);
                Assert.True(Ui.Pump(10000, () => !bar.Visible));
                // The short extra pump lets any late dialog or results window appear before the
                // test asserts that neither did.
                Ui.Pump(300);
                Assert.Empty(dialogs.Seen);
                Assert.Null(Ui.Get<Form>(form, "_versionScriptResults"));
            }
        });
    }

    // === Rules of the script check ===

    [Fact]
    public void DuplicateAndUnclosedHeaders()
    {
        // Header names compare without regard to case, so [@A] duplicates [@a]; a ; comment after
        // a closed header is allowed.
        Assert.Equal(new[] { "2 重复脚本头：@A", "3 脚本头缺少右方括号 ]" }, Script("[@a]\n[@A]\n[@b\n"));
        Assert.Empty(Script("[@a]\n[@b]\n[@c] ; 注释\n"));
    }

    [Fact]
    public void GotoTargetsMustExistInTheVersion()
    {
        // The ; comment after the label is not taken as part of the GOTO target.
        Assert.Equal(new[] { "3 在已扫描的版本脚本中未找到 GOTO 目标：@x" }, Script("[@a]\n#ACT\nGOTO @x ; 注释\n"));
        // Labels of other files, later labels, @exit and dialogue text are no faults.
        Assert.Empty(Script("[@a]\n#SAY\nGOTO @y\n#ACT\nGOTO @exit\nGOTO @b\nGOTO @other\n[@b]\n", "@other"));
    }

    [Fact]
    public void TradeDebitsMustMatchTheBalanceCheck()
    {
        Assert.Equal(new[] { "5 扣款 200 超过检测能保证的金额 100" }, Script("[@a]\n#IF\nCHECKGOLD >= 100\n#ACT\nGOLD - 200\nGIVE 屠龙 1\n"));
        Assert.Equal(new[] { "5 币种不一致：检测 GAMEGOLD，扣除 GOLD" }, Script("[@a]\n#IF\nCHECKGAMEGOLD >= 100\n#ACT\nTAKE 金币 100\n"));
        Assert.Equal(new[] { "5 金额不一致：检测值 100，扣款 50" }, Script("[@a]\n#IF\nCHECKGOLD 100\n#ACT\nGOLD - 50\n"));
        Assert.Equal(new[] { "5 疑似未扣费：检测 GOLD 后发放物品，未找到固定扣款" }, Script("[@a]\n#IF\nCHECKGOLD >= 100\n#ACT\nGIVE 屠龙 1\n"));
        // The usual shop shape: the #ACT branch is judged when #ELSEACT begins.
        Assert.Equal(new[] { "5 扣款 200 超过检测能保证的金额 100" }, Script("[@a]\n#IF\nCHECKGOLD 100\n#ACT\nTAKE 金币 200\nGIVE 屠龙 1\n#ELSEACT\nSENDMSG 6 金币不足\n"));

        // An equal amount passes, and > 99 is taken as guaranteeing 100, so GOLD - 100 passes as
        // well.
        Assert.Empty(Script("[@a]\n#IF\nCHECKGOLD 100\n#ACT\nTAKE 金币 100\nGIVE 屠龙 1\n#ELSEACT\nSENDMSG 6 金币不足\n"));
        Assert.Empty(Script("[@a]\n#IF\nCHECKGOLD > 99\n#ACT\nGOLD - 100\n"));
        // Branching the check does not follow drops the section's trade findings.
        Assert.Empty(Script("[@a]\n#IF\nCHECKGOLD >= 100\n#ACT\nGOLD - 200\n#ELSE\nSENDMSG 6 x\n"));
    }

    [Fact]
    public void ActionsAfterBreak()
    {
        // An action after BREAK in the same section is flagged; a new header starts a fresh
        // section, so SENDMSG 6 y is fine.
        Assert.Equal(new[] { "5 此动作位于 BREAK 之后，不会执行" }, Script("[@a]\n#IF\n#ACT\nBREAK\nSENDMSG 6 x\n"));
        Assert.Empty(Script("[@a]\n#IF\n#ACT\nSENDMSG 6 x\nBREAK\n[@b]\n#ACT\nSENDMSG 6 y\n"));
    }

    [Fact]
    public void LowBalancePopupMustStop()
    {
        // Under CHECKGOLD < 100 the #ACT branch runs only with less than 100 gold, so a debit of
        // 100 after the popup is flagged on its own line. A popup with no debit and no BREAK gets
        // the softer warning on the popup's line.
        Assert.Equal(new[] { "6 余额不足弹窗后仍执行 GOLD 固定扣款，且扣款金额不低于检测门槛" }, Script("[@a]\n#IF\nCHECKGOLD < 100\n#ACT\nMESSAGEBOX 金币不足\nGOLD - 100\n"));
        Assert.Equal(new[] { "5 余额不足弹窗后未见明确终止，请确认是否需要 BREAK" }, Script("[@a]\n#IF\nCHECKGOLD < 100\n#ACT\nMESSAGEBOX 金币不足\n"));
        Assert.Empty(Script("[@a]\n#IF\nCHECKGOLD < 100\n#ACT\nMESSAGEBOX 金币不足\nBREAK\n"));
    }

    [Fact]
    public void ComparisonsNeedTheirArguments()
    {
        // A comparison operator with no value and a NOT before a check with no argument are both
        // flagged. CHECKBAGSIZE 5 is accepted, and a check name inside SENDMSG text is not treated
        // as a check.
        Assert.Equal(new[] { "3 CHECKGOLD 缺少比较参数", "4 CHECKLEVEL 缺少比较参数" }, Script("[@a]\n#IF\nCHECKGOLD >\nNOT CHECKLEVEL\n#ACT\n"));
        Assert.Empty(Script("[@a]\n#IF\nCHECKLEVEL >= 5\nCHECKBAGSIZE 5\n#ACT\nSENDMSG 6 CHECKLEVEL\n"));
    }

    // === Rules of the drop-rate check ===

    [Fact]
    public void DropEntriesNeedAValidRateAndAnItem()
    {
        // One fault per line: no slash, full-width slash, doubled slash, negative numerator, empty
        // numerator, zero denominator, the rate 2/1 above 1, and no item name. The second call
        // shows that a further value after the item name is accepted.
        Assert.Equal(new[] { "1 缺少 /", "2 使用了全角 ／", "3 重复的 /", "4 爆率分子不是正整数", "5 爆率分子不是正整数",
            "6 爆率分母不是正整数", "7 爆率大于 1", "8 缺少物品名" },
            Drop("1 10 金币\n1／10 金币\n1//10 金币\n-1/10 金币\n/10 金币\n1/0 金币\n2/1 金币\n1/10\n"));
        Assert.Empty(Drop("1/10 金币\n1/1 金币 100\n"));
    }

    [Fact]
    public void DropGroupsNeedBrackets()
    {
        Assert.Equal(new[] { "1 缺少 (", "1 缺少 )", "4 缺少 )", "7 缺少 (" },
            Drop("#CHILD 1/5 RANDOM\n1/2 甲\n#CHILD 1/5 RANDOM\n(\n1/2 乙\n#CHILD 1/5 RANDOM\n)\n"));
        Assert.Empty(Drop("#CHILD 1/5 RANDOM\n(\n1/2 甲\n)\n1/2 乙\n"));
    }

    // === Helpers ===

    /// <summary>
    /// Ui.WithMainForm where the checks' awaits come back through the form: Mono's
    /// WindowsFormsSynchronizationContext posts through one hidden control made on the first
    /// thread that built a control, and when that was another thread the awaits never return.
    /// Exceptions of window messages are kept as Program.Main keeps them (logged, the window
    /// stays); only the Win32 calls Mono lacks (stubs/ not yet there) may raise them.
    /// </summary>
    static List<string> Script(string text, params string[] otherLabels)
    {
        // otherLabels go into a case-insensitive set passed to the checker as known labels;
        // GotoTargetsMustExistInTheVersion uses it so that GOTO @other is not reported.
        HashSet<string> labels = new HashSet<string>(otherLabels, StringComparer.OrdinalIgnoreCase);
        IEnumerable issues = (IEnumerable)Ui.Call(typeof(MainForm), "CheckScriptText", text.Replace("\n", "\r\n"), CancellationToken.None, labels);
        return issues.Cast<object>().Select(i => Ui.Get<int>(i, "Line") + " " + Ui.Get<string>(i, "Problem")).ToList();
    }

    static List<string> Drop(string text)
    {
        // No file is written at this path; the text itself is checked, with the path passed
        // alongside it under Envir/MonItems.
        string path = Path.Combine(Path.GetTempPath(), "Envir", "MonItems", "a.txt");
        IEnumerable issues = (IEnumerable)Ui.Call(typeof(MainForm), "CheckDropRateText", path, text.Replace("\n", "\r\n"), CancellationToken.None);
        return issues.Cast<object>().Select(i => Ui.Get<int>(i, "Line") + " " + Ui.Get<string>(i, "Problem")).ToList();
    }

    /// <summary>Picks the version through 设置 → 服务端设置….</summary>
    static void ChooseVersion(MainForm form, string root)
    {
        // Single() fails the test if the settings dialog has more or fewer than one text box; the
        // root is typed into it and the dialog answered OK.
        using (new Ui.Dialogs(f => { f.Controls.OfType<TextBox>().Single().Text = root; return DialogResult.OK; }))
            MenuItem(form, "服务端设置...").PerformClick();
    }

    static ToolStripMenuItem MenuItem(MainForm form, string text)
    {
        // Only the top menu items and one level of their drop-downs are searched; an unknown text
        // throws ArgumentException.
        foreach (ToolStripMenuItem top in Ui.Get<MenuStrip>(form, "_menu").Items)
            foreach (ToolStripItem item in top.DropDownItems)
                if (item.Text == text) return (ToolStripMenuItem)item;
        throw new ArgumentException(text);
    }

    /// <summary>
    /// Depth-first: a matching control is yielded before any of its descendants.
    /// </summary>
    static IEnumerable<T> Find<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T) yield return (T)child;
            foreach (T inner in Find<T>(child)) yield return inner;
        }
    }

    static void Select(ListView list, int index)
    {
        // Every row's selection is set, so only the row at the given index stays selected.
        foreach (ListViewItem row in list.Items) row.Selected = row.Index == index;
    }

    static void Click(Form dialog, string text)
    {
        // Single() requires exactly one button with that caption anywhere in the dialog.
        Find<Button>(dialog).Single(b => b.Text == text).PerformClick();
    }

    static List<string> Rows(Form dialog)
    {
        // Each row becomes its subitem texts joined by single spaces, the form in which the
        // expected rows above are written.
        return Find<ListView>(dialog).Single().Items.Cast<ListViewItem>()
            .Select(row => string.Join(" ", row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
    }
}
