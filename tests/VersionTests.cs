/*
 * Drives the main form against sample server folders that SampleServer builds under each test's
 * temporary home: discovering and choosing versions, the 常用 shortcut tab, the variable query, the
 * server list dialog and F3/F4 jumps, plus direct calls to the static helpers behind them. Window
 * tests go through Ui.WithMainForm, so they run on the shared STA thread with conf.ini and the
 * data folder redirected into that home. Helper tests use Ui.Run or call the methods directly.
 * Private controls and methods are reached by name through Ui.Get and Ui.Call, and modal windows
 * are answered by Ui.Dialogs, whose Seen texts the tests check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

/// <summary>
/// Server versions, 常用, 变量占用, 服务端设置 and the F3/F4 jumps, on the sample server folder.
/// </summary>
public class VersionTests
{
    static readonly char Sep = Path.DirectorySeparatorChar;

    /// <summary>
    /// Depth-first over Controls in order, testing each child before searching inside it; returns
    /// the first control of type T that passes match, or null when there is none.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            T hit = child as T;
            if (hit != null && (match == null || match(hit))) return hit;
            hit = Find(child, match);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// These read the private members again on every call; CurTextBox and CurEditor belong to the
    /// selected tab, so the helpers stay right after a jump opens another tab.
    /// </summary>
    static ConfigManager Config(MainForm form) { return Ui.Get<ConfigManager>(form, "_cfg"); }
    static TabPage Current(MainForm form) { return Ui.Get<TabControl>(form, "_centerTabs").SelectedTab; }
    static RichTextBox Box(MainForm form) { return Ui.Get<RichTextBox>(form, "CurTextBox"); }
    static EditorBox Editor(MainForm form) { return Ui.Get<EditorBox>(form, "CurEditor"); }

    // As F3 (labelJump false) or F4 (true) with the caret before the given text.
    static void Jump(MainForm form, string before, bool labelJump)
    {
        // The caret offset is the first ordinal occurrence of before in the current text; Ui.Call
        // picks RequestJump because it is called with two arguments.
        Ui.Call(Editor(form), "RequestJump", Box(form).Text.IndexOf(before, StringComparison.Ordinal), labelJump);
    }

    [Fact]
    public void VersionListFindsTheSampleAndChoosingOneMarksAndRemembersIt()
    {
        Ui.WithMainForm((form, home) =>
        {
            var sample = new SampleServer(home);
            TabControl roots = Ui.Get<TabControl>(form, "_rootTabs");
            ListView list = Ui.Get<ListView>(form, "_versionList");
            Label status = Ui.Get<Label>(form, "_versionStatus");
            // Root tab 1 holds the version list; with no drive chosen yet, its status asks for
            // one.
            roots.SelectedIndex = 1;
            Assert.Equal("请先选择磁盘，再扫描版本。", status.Text);

            // Choosing a folder on the version tab scans its whole drive ("/" under Mono).
            Ui.Call(form, "Navigate", home, false);
            // The scan covers the whole drive, so it may take long; the status text is passed as
            // the failure message.
            Assert.True(Ui.Pump(60000, () => status.Text.StartsWith("已发现")), status.Text);
            // Each item's Tag holds a version root, and Single fails if the sample is listed twice
            // or not at all.
            ListViewItem item = list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == sample.Root);
            Assert.Equal("测试一区", item.Text);
            item.Selected = true;
            // Activating the item makes it the current server, saves it to conf.ini, prefixes its
            // name with a check mark and switches back to root tab 0.
            Ui.Call(list, "OnItemActivate", EventArgs.Empty);
            Assert.Equal(sample.Root, Config(form).CurServerDir);
            Assert.Contains("当前服务端=" + sample.Root, File.ReadAllText(Path.Combine(home, "conf.ini")));
            Assert.Equal("✓ 测试一区", item.Text);
            Assert.Equal(0, roots.SelectedIndex);
        });
    }

    [Fact]
    public void OftenTabAsksForAVersionThenAddsOpensAndDeletesAUserShortcut()
    {
        Ui.WithMainForm((form, home) =>
        {
            var sample = new SampleServer(home);
            TabControl left = Ui.Get<TabControl>(form, "_leftTabs");
            using (var d = new Ui.Dialogs(f => DialogResult.OK))
            {
                // Left tab 2 with no version chosen shows a message, which is answered OK, and the
                // selection goes back to tab 0.
                left.SelectedIndex = 2;
                Ui.Pump(1000, () => d.Seen.Count != 0);
                Assert.StartsWith("请先选择版本", d.Seen.Single());
                Assert.Equal(0, left.SelectedIndex);
            }

            Config(form).CurServerDir = sample.Root;
            left.SelectedIndex = 2;
            // Once a version is chosen, the tab shows its root folder.
            Assert.Equal(sample.Root, Ui.Get<TextBox>(form, "_oftenVersionDirectory").Text);
            TreeView tree = Find<TreeView>(left.TabPages[2]);
            // Nodes[1] is the user's own group; Nodes[0] holds the built-in entries opened below.
            TreeNode custom = tree.Nodes[1];
            string shop = Path.Combine(sample.Envir, "Market_Def", "Shop-0.txt");
            var answered = new HashSet<Form>();
            using (var d = new Ui.Dialogs(f =>
            {
                // The timer ticks every 50 ms while a window stays open, so the answered set makes
                // each window handled once; returning null leaves the clicked button to close it.
                if (!answered.Add(f)) return null;
                // The file picker gets a typed name and Open; the name dialog keeps its suggestion.
                ComboBox name = Find<ComboBox>(f, c => c.DropDownStyle != ComboBoxStyle.DropDownList);
                if (name != null) name.Text = shop;
                Find<Button>(f, b => b.Text == "Open" || b.Text == "添加").PerformClick();
                return null;
            }))
            {
                // The click opens the file picker and then the name dialog as modal windows, and
                // it returns only after both have closed.
                Find<Button>(left.TabPages[2], b => b.Text == "添加自定义…").PerformClick();
            }
            string config = Path.Combine(home, "data", "MirScriptEditor", "UserOftenList.txt");
            // Entries are stored one per line as name|path, with the path relative to the version
            // through the %Envir% token.
            string entry = "Shop-0.txt|" + Path.Combine("%Envir%", "Market_Def", "Shop-0.txt");
            Assert.Equal(new[] { entry }, File.ReadAllLines(config));
            TreeNode node = custom.Nodes.Cast<TreeNode>().Single();
            Assert.Equal("Shop-0.txt", node.Text);

            Ui.Call(form, "OpenOftenEntry", node);
            // _tabPath maps each tab to the file it shows.
            Assert.Equal(shop, Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[Current(form)]);
            // Yes answers the delete confirmation; the entry is removed from both the file and the
            // tree.
            using (new Ui.Dialogs(f => DialogResult.Yes)) Ui.Call(form, "DeleteUserOftenShortcut", node, config);
            Assert.Empty(File.ReadAllLines(config));
            Assert.Equal(0, custom.Nodes.Count);
            // A built-in folder entry opens in the resource explorer.
            Ui.Call(form, "OpenOftenEntry", tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "怪物爆率目录"));
            // The folder entry moves the resource explorer to the sample's MonItems folder instead
            // of opening a tab, and the left tabs go back to tab 0.
            Assert.Equal(Path.Combine(sample.Envir, "MonItems"), Ui.Get<string>(form, "_curPath"));
            Assert.Equal(0, left.SelectedIndex);
        });
    }

    [Fact]
    public void VariableQueryListsUsedAndMissingNumbersJumpsToAHitAndCancels()
    {
        Ui.WithMainForm((form, home) =>
        {
            var sample = new SampleServer(home);
            Config(form).CurServerDir = sample.Root;
            // Left tab 3 holds the variable query.
            Ui.Get<TabControl>(form, "_leftTabs").SelectedIndex = 3;
            Button start = Ui.Get<Button>(form, "_variableStart"), cancel = Ui.Get<Button>(form, "_variableCancel");
            ListBox found = Ui.Get<ListBox>(form, "_variableFound"), missing = Ui.Get<ListBox>(form, "_variableMissing");
            ListView hits = Ui.Get<ListView>(form, "_variableOccurrences");
            start.PerformClick();
            // The start button is disabled while a query runs, so waiting for it to come back
            // waits up to 10 seconds for the query to finish.
            Assert.True(Ui.Pump(10000, () => start.Enabled));
            // The sample script uses only P1 and flag 100; unused numbers such as P0 and flag 0 go
            // to the missing list.
            Assert.Equal(new[] { "P1", "标志位 100" }, found.Items.Cast<string>());
            var free = missing.Items.Cast<string>().ToList();
            Assert.Contains("P0", free);
            Assert.Contains("标志位 0", free);
            Assert.DoesNotContain("P1", free);
            Assert.DoesNotContain("标志位 100", free);

            // Selecting a used key fills the virtual hit list, here with a single occurrence.
            found.SelectedItem = "P1";
            Assert.Equal(1, hits.VirtualListSize);
            hits.SelectedIndices.Add(0);
            // The preview shows the path relative to Envir with its line number, then that line's
            // text.
            Assert.Equal("MapQuest_Def" + Sep + "QManage.txt（第 4 行）\r\nMOV P1 5", Ui.Get<TextBox>(form, "_variablePreview").Text);
            // Activating a hit opens its file in a tab and selects the line.
            Ui.Call(hits, "OnItemActivate", EventArgs.Empty);
            Assert.Equal("QManage.txt", Current(form).Text);
            Assert.Equal("MOV P1 5", Box(form).SelectedText.TrimEnd());

            // Enough files that the scan is still running when 取消 is pressed.
            for (int i = 0; i < 500; i++) sample.Write("Mir200/Envir/Market_Def/Many/" + i + ".txt", "MOV P2 1\r\n");
            // With 500 extra files, cancelling right after starting stops the query while it is
            // still running; the status then shows the cancel message, the found list is empty and
            // start is enabled again.
            start.PerformClick();
            cancel.PerformClick();
            Ui.Pump(500);
            Assert.Equal("查询已取消。", Ui.Get<Label>(form, "_variableStatus").Text);
            Assert.Equal(0, found.Items.Count);
            Assert.True(start.Enabled);
        });
    }

    [Fact]
    public void ServerDialogKeepsAListAndAChosenServerBecomesCurrent()
    {
        Ui.WithMainForm((form, home) =>
        {
            var first = new SampleServer(home);
            var second = new SampleServer(home, "Zone2", "测试二区");
            // The list starts with both roots, first then second.
            Config(form).ServerList.AddRange(new[] { first.Root, second.Root });
            var answered = new HashSet<Form>();
            using (new Ui.Dialogs(f =>
            {
                // Only the 服务端设置 window is handled, and only once: it deletes the first entry,
                // then double-clicks the entry that has moved into first place, which is
                // second.Root.
                if (f.Text != "服务端设置" || !answered.Add(f)) return null;
                ListBox servers = Find<ListBox>(f);
                servers.SelectedIndex = 0;
                Find<Button>(f, b => b.Text == "删除").PerformClick();
                servers.SelectedIndex = 0;
                Ui.Call(servers, "OnDoubleClick", EventArgs.Empty);
                return null;
            }))
                Ui.Call(form, "ShowServerDialog");
            Assert.Equal(new[] { second.Root }, Config(form).ServerList);
            Assert.Equal(second.Root, Config(form).CurServerDir);
            Assert.Contains("当前服务端=" + second.Root, File.ReadAllText(Path.Combine(home, "conf.ini")));
            // The 常用 tab's version folder follows the newly chosen server.
            Assert.Equal(second.Root, Ui.Get<TextBox>(form, "_oftenVersionDirectory").Text);
        });
    }

    [Fact]
    public void F3OpensTheListedScriptAndCreatesAMissingCallTarget()
    {
        Ui.WithMainForm((form, home) =>
        {
            var sample = new SampleServer(home);
            // The first CALL points at the sample's existing Common.txt; the second points at
            // New.txt, which does not exist yet.
            sample.Write("Mir200/Envir/Market_Def/Calls-0.txt", "[@main]\r\n#ACT\r\nCALL [\\Common.txt] @done\r\nCALL [\\New.txt] @start\r\n");
            form.OpenFileExternal(Path.Combine(sample.Envir, "Merchant.txt"));
            // F3 on the Shop row of Merchant.txt opens that merchant's list file.
            Jump(form, "Shop", false);
            Assert.Equal("Shop-0.txt", Current(form).Text);

            form.OpenFileExternal(Path.Combine(sample.Envir, "Market_Def", "Calls-0.txt"));
            // F3 on a CALL opens the target script and selects its [@done] header.
            Jump(form, "CALL [\\Common", false);
            Assert.Equal("Common.txt", Current(form).Text);
            Assert.Equal("[@done]", Box(form).SelectedText);

            // Opening Calls-0.txt again brings its tab back to the front before the next jump.
            form.OpenFileExternal(Path.Combine(sample.Envir, "Market_Def", "Calls-0.txt"));
            using (var d = new Ui.Dialogs(f => DialogResult.Yes))
            {
                // The missing target brings up a question, answered Yes, which creates the file
                // under QuestDiary.
                Jump(form, "CALL [\\New", false);
                Assert.StartsWith("F3 跳转", d.Seen.Single());
            }
            string created = Path.Combine(sample.Envir, "QuestDiary", "New.txt");
            // Reading raw bytes checks the exact content: only the header line with CRLF, so a
            // byte order mark or other leading bytes would fail the compare.
            Assert.Equal("[@start]\r\n", Encoding.ASCII.GetString(File.ReadAllBytes(created)));
            Assert.Equal("New.txt", Current(form).Text);
            Assert.Equal("[@start]", Box(form).SelectedText);
        });
    }

    [Fact]
    public void F4JumpsInTheScriptElseSearchesTheVersionWithCancelAndAsksForAVersion()
    {
        Ui.WithMainForm((form, home) =>
        {
            var sample = new SampleServer(home);
            string shop = Path.Combine(sample.Envir, "Market_Def", "Shop-0.txt");
            form.OpenFileExternal(shop);
            // F4 on a label in the same script selects its header there.
            Jump(form, "/@go", true);
            Assert.Equal("[@go]", Box(form).SelectedText);
            using (var d = new Ui.Dialogs(f => DialogResult.OK))
            {
                // The target is not in this script and no version is chosen, so a message is shown
                // and answered OK, and the root tabs switch to the version list (tab 1).
                Jump(form, "GOTO", true);
                Assert.StartsWith("GOTO 跳转", d.Seen.Single());
            }
            Assert.Equal(1, Ui.Get<TabControl>(form, "_rootTabs").SelectedIndex);

            Config(form).CurServerDir = sample.Root;
            // A long script without [@done] keeps the search running when F4 returns.
            sample.Write("Mir200/Envir/QuestDiary/Long.txt", string.Concat(Enumerable.Repeat("#SAY\r\n", 400000)));
            // An unsaved tab searches like a saved one.
            Box(form).Select(Box(form).TextLength, 0);
            // Adding a line break marks the tab unsaved, so its text must be searched from the
            // editor rather than from disk.
            Box(form).SelectedText = "\r\n";
            ToolStripStatusLabel status = Ui.Get<ToolStripStatusLabel>(form, "_gotoSearchStatus");
            using (var d = new Ui.Dialogs(f => DialogResult.OK))
            {
                Jump(form, "GOTO", true);
                Assert.Equal("正在其他脚本中查找 [@done]…（点此取消）", status.Text);
                // The worker finishes first; cancelling must still drop its result.
                Thread.Sleep(300);
                // Clicking the status label cancels; its text clears at once, and no dialog may
                // appear during the next 500 ms.
                Ui.Call(status, "OnClick", EventArgs.Empty);
                Assert.Equal("", status.Text);
                Ui.Pump(500);
                Assert.Empty(d.Seen);

                // Left to finish, the search finds [@done] once in Common.txt, opens it, and
                // reports the result in a dialog.
                Jump(form, "GOTO", true);
                Assert.True(Ui.Pump(5000, () => Current(form).Text == "Common.txt"));
                Assert.StartsWith("GOTO 跳转：[@done]: ", d.Seen.Single());
                Assert.Contains("在其他脚本中找到 1 处", d.Seen.Single());
            }
            Assert.Equal("[@done]", Box(form).SelectedText);
        });
    }

    [Fact]
    public void VersionRootsResolveFromInsideAndOnlyForVersionLayouts()
    {
        Ui.Run(home =>
        {
            var sample = new SampleServer(home);
            // Srv2 has Envir with QuestDiary but no Mir200; Bare has only an empty Envir.
            string envirOnly = Path.Combine(home, "Srv2"), bare = Path.Combine(home, "Bare");
            Directory.CreateDirectory(Path.Combine(envirOnly, "Envir", "QuestDiary"));
            Directory.CreateDirectory(Path.Combine(bare, "Envir"));
            Func<string, string> resolve = path => (string)Ui.Call(typeof(MainForm), "ResolveSelectedVersionRoot", path);
            // A trailing separator, the Mir200 folder or the Envir folder all resolve up to the
            // same version root.
            Assert.Equal(sample.Root, resolve(sample.Root + Sep));
            Assert.Equal(sample.Root, resolve(Path.Combine(sample.Root, "Mir200")));
            Assert.Equal(sample.Root, resolve(sample.Envir));
            // An Envir folder with QuestDiary counts as a version even without Mir200.
            Assert.Equal(envirOnly, resolve(Path.Combine(envirOnly, "Envir")));
            // A bare Envir folder, a missing path and an empty string all give null.
            Assert.Null(resolve(bare));
            Assert.Null(resolve(Path.Combine(home, "missing")));
            Assert.Null(resolve(""));
        });
    }

    [Fact]
    public void DiscoveryNamesVersionsByZoneOrFolderAndSkipsOtherFolders()
    {
        Ui.Run(home =>
        {
            new SampleServer(home);
            var named = new SampleServer(Path.Combine(home, "老区"), "MirServer");
            // Without !Setup.txt the second version is expected to be named 老区 in the list; the
            // Bare/Envir folder written next to it must not be listed.
            File.Delete(Path.Combine(named.Root, "Mir200", "!Setup.txt"));
            named.Write("Bare/Envir/Notes.txt", "");
            using (var form = new MainForm())
            {
                // Called with a separator-ended scan root and no cancellation; the result's
                // Versions member holds pairs of root path and display name, in the order asserted
                // below.
                object result = Ui.Call(form, "DiscoverVersions", home + Sep, CancellationToken.None);
                var versions = Ui.Get<List<KeyValuePair<string, string>>>(result, "Versions");
                Assert.Equal(new[] { "测试一区", "老区" }, versions.Select(v => v.Value));
                Assert.Equal(named.Root, versions[1].Key);
            }
        });
    }

    /// <summary>
    /// Calls the static VariablesOnLine with the line, the engine name and the dialogue flag; a
    /// null result becomes "", otherwise keys are sorted ordinally and joined with commas so the
    /// compare is stable.
    /// </summary>
    static string Keys(string line, string engine, bool dialogue = false)
    {
        object[] args = { line, engine, dialogue };
        var keys = (HashSet<string>)Ui.Call(typeof(MainForm), "VariablesOnLine", args);
        return keys == null ? "" : string.Join(",", keys.OrderBy(k => k, StringComparer.Ordinal));
    }

    [Fact]
    public void VariableKeysFollowTheEngine()
    {
        // P01 is counted as P1, while nothing after the semicolon is, so P2 is not listed.
        Assert.Equal("P1", Keys("MOV P01 5 ; MOV P2 1", "GOM"));
        // In dialogue mode the <$STR(S3)> tag is counted and the MOV in the text is not.
        Assert.Equal("S3", Keys("欢迎 <$STR(S3)> MOV P1 5", "GOM", true));
        Assert.Equal("标志位 0", Keys("SET [0] 1", "GOM"));
        // Bracketed flags count for GOM but not for 翎风.
        Assert.Equal("", Keys("SET [0] 1", "翎风"));
        // Ranges and lists expand: [1-3, 7] gives flags 1, 2, 3 and 7.
        Assert.Equal("标志位 1,标志位 2,标志位 3,标志位 7", Keys("CHECK [1-3, 7] 1", "翎风"));
        // For RESET the number after the bracket is a count: [10] 3 gives flags 10, 11 and 12.
        Assert.Equal("标志位 10,标志位 11,标志位 12", Keys("RESET [10] 3", "GOM"));
        Assert.Equal("标志位 9", Keys("SENDMSG 6 <$FLAG(9)>", "翎风"));
        Assert.Equal("G5", Keys("SENDMSG 6 <$$G5>", "新GOM"));
        Assert.Equal("按钮 5", Keys("[@ButtonClick5]", "GOM"));
        Assert.Equal("按钮 7", Keys("ADDBUTTON 1 7 @x", "GOM"));
        Assert.Equal("计时器 5", Keys("SETONTIMER 5 10", "GOM"));
        // SETONTIMEREX and [@OnTimerEx] add no key for GOM, while 翎风 counts SETONTIMEREX.
        Assert.Equal("", Keys("SETONTIMEREX 5 10", "GOM"));
        Assert.Equal("计时器EX 5", Keys("SETONTIMEREX 5 10", "翎风"));
        Assert.Equal("", Keys("[@OnTimerEx3]", "GOM"));
        Assert.Equal("物品触发 3", Keys("[@StdModeFunc3]", "GOM"));
    }

    [Fact]
    public void OftenPathsAreStoredRelativeToTheVersionAndResolvedAgainstIt()
    {
        Ui.Run(home =>
        {
            var sample = new SampleServer(home);
            new SampleServer(home, "Zone1x");
            Func<string, string> make = path => (string)Ui.Call(typeof(MainForm), "MakeOftenVersionPath", sample.Root, path);
            Func<string, string> resolve = path => (string)Ui.Call(typeof(MainForm), "ResolveOftenPath", sample.Root, path);
            string shop = Path.Combine(sample.Envir, "Market_Def", "Shop-0.txt"), setup = Path.Combine(sample.Root, "Mir200", "!Setup.txt");
            // Paths inside Envir get the %Envir% token, other paths in the version are relative to
            // its root, the root itself is "." and Envir itself is "%Envir%".
            Assert.Equal(Path.Combine("%Envir%", "Market_Def", "Shop-0.txt"), make(shop));
            Assert.Equal("%Envir%", make(sample.Envir));
            Assert.Equal(Path.Combine("Mir200", "!Setup.txt"), make(setup));
            Assert.Equal(".", make(sample.Root));
            // Zone1x shares the Zone1 prefix but is a different folder, so it gives null instead
            // of a relative path.
            Assert.Null(make(Path.Combine(home, "Zone1x", "Mir200")));
            // Resolving a stored path gives back the absolute path it was made from.
            Assert.Equal(shop, resolve(make(shop)));
            Assert.Equal(sample.Envir, resolve("%Envir%"));
            Assert.Equal(setup, resolve(make(setup)));
            Assert.Equal(sample.Root, resolve("."));
        });
    }

    /// <summary>
    /// Resolves F3 for line with offset 0, a null argument, engine "GOM" and flag false; the
    /// creation kind is discarded.
    /// </summary>
    static bool F3(string source, string line, out string file, out string section, out string reason, out string creationRoot)
    {
        F3Target.CreationKind kind;
        return F3Target.TryResolve(source, line, 0, null, "GOM", false, out file, out section, out reason, out creationRoot, out kind);
    }

    [Fact]
    public void F3ResolvesListRowsAndCallsInsideEnvir()
    {
        Ui.Run(home =>
        {
            var sample = new SampleServer(home);
            string file, section, reason, creationRoot, monGen = Path.Combine(sample.Envir, "MonGen.txt"), shop = Path.Combine(sample.Envir, "Market_Def", "Shop-0.txt");
            // In a MonGen row the fourth field names the monster, whose drop file is
            // MonItems/鸡.txt.
            Assert.True(F3(monGen, "0 100 120 鸡 10 5 1", out file, out section, out reason, out creationRoot));
            Assert.Equal(Path.Combine(sample.Envir, "MonItems", "鸡.txt"), file);
            // An unknown monster fails with a reason, and a null creationRoot means no file is
            // offered for creation.
            Assert.False(F3(monGen, "0 100 120 无名 10 5 1", out file, out section, out reason, out creationRoot));
            Assert.StartsWith("找不到目标文件", reason);
            Assert.Null(creationRoot);
            Assert.True(F3(Path.Combine(sample.Envir, "Merchant.txt"), "Shop 0 100 100 商人 0 1 0", out file, out section, out reason, out creationRoot));
            Assert.Equal(shop, file);

            // A CALL path starting with a backslash resolves under QuestDiary; the file exists, so
            // creationRoot stays null.
            Assert.True(F3(shop, "CALL [\\Common.txt] @done", out file, out section, out reason, out creationRoot));
            Assert.Equal(Path.Combine(sample.Envir, "QuestDiary", "Common.txt"), file);
            Assert.Equal("@done", section);
            Assert.Null(creationRoot);
            // A missing file inside Envir still resolves, with Envir as creationRoot so that F3
            // can create it.
            Assert.True(F3(shop, "CALL [Sub\\New.txt] @start", out file, out section, out reason, out creationRoot));
            Assert.Equal(Path.Combine(sample.Envir, "QuestDiary", "Sub", "New.txt"), file);
            Assert.Equal(sample.Envir, creationRoot);
            // A path climbing out with .. and a path holding a %variable% both fail; the second
            // gives a reason.
            Assert.False(F3(shop, "CALL [..\\..\\Out.txt] @x", out file, out section, out reason, out creationRoot));
            Assert.False(F3(shop, "CALL [%Name%.txt] @x", out file, out section, out reason, out creationRoot));
            Assert.StartsWith("CALL 路径含有变量", reason);
        });
    }

    [Fact]
    public void GotoHeadersAreFoundPerLineAndInOpenBuffersFirst()
    {
        var hits = MainForm.FindScriptHeaders("[@a]\r\n  [@A] x\rb\n[@a", "[@a]", CancellationToken.None).ToList();
        Assert.Equal(new[] { Tuple.Create(0, 1), Tuple.Create(8, 2) }, hits);

        Ui.Run(home =>
        {
            var sample = new SampleServer(home);
            // MapInfo.txt also holds [@done] but must not be reported.
            sample.Write("Mir200/Envir/MapInfo.txt", "[@done]\r\n");
            string common = Path.Combine(sample.Envir, "QuestDiary", "Common.txt");
            using (var form = new MainForm())
            {
                var buffers = new Dictionary<string, string> { { common, "x\r\n[@done]\r\n" } };
                var matches = (System.Collections.IList)Ui.Call(form, "FindScriptJumpMatches", sample.Root, "[@done]", buffers, CancellationToken.None);
                Assert.Equal(new[] { "Mir200" + Sep + "Envir" + Sep + "QuestDiary" + Sep + "Common.txt（第 2 行）" }, matches.Cast<object>().Select(m => m.ToString()));
            }
        });
    }
}
