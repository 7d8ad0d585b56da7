/*
 * UI and library tests for settings and command data. Each UI test runs inside Ui.WithMainForm and
 * drives modal dialogs through a Ui.Dialogs handler, which returns a DialogResult to close the
 * form it is given or null to leave it open. Some handlers see the same dialog several times, so
 * they track their progress with a stage counter or flags. Controls are found by type, caption or
 * AccessibleName with the recursive Find, and private members are reached through Ui.Get and
 * Ui.Call. The library tests need no form: they cover the embedded command tables, user command
 * validation and storage, and the quick snippet file format, each using its own temporary folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using MirScriptEditor;
using Xunit;

/// <summary>
/// Settings, command dictionaries, the command manager, the function panel, quick tags and
/// snippets, the colour palette and column numbering.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Engine names in the same order as the _basicEngineSelector items: the engine loop sets
    /// SelectedIndex i and expects Engines[i] back, and the dictionary test pairs each entry by
    /// index with its resource file.
    /// </summary>
    static readonly string[] Engines = { "GOM", "新GOM", "翎风", "996M2 PC" };

    /// <summary>
    /// Depth-first search that returns the first control of type T accepted by match, or any T when
    /// match is null. A child is tested before its own descendants, and null comes back when the
    /// whole tree has no match.
    /// </summary>
    static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
    {
        foreach (Control child in root.Controls)
        {
            T hit = child as T;
            if (hit != null && (match == null || match(hit))) return hit;
            hit = Find(child, match);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Matches the full caption exactly, so a partial or differently spaced label finds nothing.
    /// </summary>
    static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text == text); }

    /// <summary>Clicks once the dialog's timer tick is over, so a dialog it opens gets answered too.</summary>
    static void Click(Form form, string text) { form.BeginInvoke((Action)(() => Button(form, text).PerformClick())); }

    /// <summary>
    /// A MessageBox shows up as a form whose type is declared inside MessageBox, which is how the
    /// handlers tell it apart from the application's own dialogs.
    /// </summary>
    static bool IsMessageBox(Form form) { return form.GetType().DeclaringType == typeof(MessageBox); }

    /// <summary>The message of a MessageBox; Mono draws it rather than showing it in a control.</summary>
    static string MessageText(Form box)
    {
        // Reads the private msgbox_text field by reflection. Where the field does not exist the
        // message is treated as empty, so the comparisons still run instead of throwing.
        FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        return text == null ? "" : (string)text.GetValue(box);
    }

    static string Write(string dir, string name, string text)
    {
        string path = Path.Combine(dir, name);
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    static List<string> Names(object quickList)
    {
        // Each item is a private QuickSnippet, so its Name is read by reflection; the list keeps
        // the original order, so tests can compare whole sequences.
        return ((IList)quickList).Cast<object>().Select(item => Ui.Get<string>(item, "Name")).ToList();
    }

    static object QuickList(params string[] nameThenContent)
    {
        // Builds a List<QuickSnippet> from alternating name and content arguments through the
        // type's non-public two-string constructor; the arguments are expected in pairs.
        Type type = typeof(MainForm).GetNestedType("QuickSnippet", BindingFlags.NonPublic);
        IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
        for (int i = 0; i < nameThenContent.Length; i += 2)
            list.Add(Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { nameThenContent[i], nameThenContent[i + 1] }, null));
        return list;
    }

    /// <summary>
    /// Each editor tab holds exactly one FuncPanel; Single throws if there are none or several.
    /// </summary>
    static FuncPanel Panel(TabPage page) { return page.Controls.OfType<FuncPanel>().Single(); }

    static List<string> TreeNames(FuncPanel panel)
    {
        // Flattens the command tree two levels deep, category nodes at the root and the command
        // names under them, and returns only the command names.
        return Ui.Get<TreeView>(panel, "_cmdTree").Nodes.Cast<TreeNode>().SelectMany(c => c.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
    }

    // === Jobs ===

    [Fact]
    public void SystemSettingsSaveWritesConfAndAppliesEverywhere()
    {
        Ui.WithMainForm((form, home) =>
        {
            ConfigManager cfg = Ui.Get<ConfigManager>(form, "_cfg");
            // Set directly on the config before the dialog opens, so the later back colour check
            // shows that choosing 自定义配色 and saving applies the scheme held in the config.
            cfg.Scheme.EditorBackColor = Color.FromArgb(255, 255, 200);
            // An open script tab gives the saved settings something to reach: the font, the
            // colours and the tab's function panel.
            form.OpenFileExternal(Write(home, "npc.txt", "[@main]\r\n#IF\r\nCHECKLEVEL 10\r\n"));
            TabPage page = Ui.Get<TabControl>(form, "_centerTabs").SelectedTab;
            bool pluginBack = false, answered = false;
            using (new Ui.Dialogs(f =>
            {
                // Dialogs other than the settings dialog are passed through untouched.
                if (f.Text != "系统配置") return null;
                // A second visit means saving did not close the dialog; cancelling then ends the
                // test instead of letting it hang.
                if (answered) return DialogResult.Cancel;
                answered = true;
                ComboBox engine = Find<ComboBox>(f, c => c.AccessibleName == "当前引擎");
                // Moving to index 3 first and then back to 1 makes the 插件 picker recover after the
                // detour; pluginBack records whether it is enabled again.
                engine.SelectedIndex = 3;
                engine.SelectedIndex = 1;
                pluginBack = Find<ComboBox>(f, c => c.AccessibleName == "插件").Enabled;
                Find<CheckBox>(f, c => c.Text == "粗体").Checked = true;
                // Switches to the second tab before ticking 自定义配色, where that option is expected.
                Find<TabControl>(f).SelectedIndex = 1;
                Find<RadioButton>(f, r => r.Text == "自定义配色").Checked = true;
                Button(f, "保存设置").PerformClick();
                return null;
            }))
                Ui.Call(form, "ShowSystemSettings");

            // Saving wrote the INI file at ConfigManager.ConfigPath; each setting is checked as
            // its own key=value line.
            string ini = File.ReadAllText(ConfigManager.ConfigPath);
            Assert.Contains("粗体=1", ini); Assert.Contains("当前引擎=新GOM", ini); Assert.Contains("配色=1", ini);
            Assert.True(pluginBack, "the page's plugin picker comes back with an engine that has plugins");
            // The main toolbar's engine picker follows the engine saved in the dialog.
            Assert.Equal("新GOM", Ui.Get<ToolStripComboBox>(form, "_basicEngineSelector").SelectedItem);
            EditorBox editor = Ui.Get<EditorBox>(form, "CurEditor");
            Assert.True(editor.TextBox.Font.Bold);
            Assert.Equal(Color.FromArgb(255, 255, 200).ToArgb(), editor.TextBox.BackColor.ToArgb());
            // SENDCENTERMSG appears in the function panel only under the newly chosen engine; the
            // function panel test shows it is absent under the default one.
            Assert.Contains("SENDCENTERMSG", TreeNames(Panel(page)));

            ToolStripMenuItem settings = Ui.Get<MenuStrip>(form, "_menu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "设置");
            // Toggling 自动换行显示 from the 设置 menu has to reach every editor in _tabEditor, not only
            // the current one.
            settings.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "自动换行显示").PerformClick();
            Assert.All(Ui.Get<Dictionary<TabPage, EditorBox>>(form, "_tabEditor").Values, e => Assert.True(e.TextBox.WordWrap));
        });
    }

    [Fact]
    public void EveryEngineGivesCompletionHelpAndColoursAndMapInfoHelp()
    {
        Ui.WithMainForm((form, home) =>
        {
            form.OpenFileExternal(Write(home, "npc.txt", "[@main]\r\n#IF\r\nCHECKLEVEL 10\r\n"));
            EditorBox editor = Ui.Get<EditorBox>(form, "CurEditor");
            RichTextBox box = editor.TextBox;
            // Offset of the command in the text, reused after each engine switch for the hover and
            // colour checks.
            int at = box.Text.IndexOf("CHECKLEVEL");
            ToolStripComboBox selector = Ui.Get<ToolStripComboBox>(form, "_basicEngineSelector");
            for (int i = 0; i < Engines.Length; i++)
            {
                selector.SelectedIndex = i;
                // Processes pending UI messages for a while, so that the work queued by the engine
                // switch finishes before the queries.
                Ui.Pump(500);
                // The top-ranked completion for the prefix has to be CHECKLEVEL, taken from the
                // engine just selected.
                CommandInfo hint = ((IEnumerable<CommandInfo>)Ui.Call(editor, "RankedHintMatches", "CHECKLEV", true)).First();
                Assert.Equal("CHECKLEVEL " + Engines[i], hint.Name + " " + hint.Engine);
                // A point two characters into the word, moved 2 px right and down, lies inside a
                // glyph, so CommandAtPoint resolves the word under it.
                CommandInfo help = (CommandInfo)Ui.Call(editor, "CommandAtPoint", box.GetPositionFromCharIndex(at + 2) + new Size(2, 2));
                Assert.Equal("CHECKLEVEL 条件检测 " + Engines[i], help.Name + " " + help.Category + " " + help.Engine);
                // Selecting one character lets SelectionColor report the highlight applied to the
                // check command.
                box.Select(at, 1);
                Assert.Equal(ColorScheme.Active(Ui.Get<ConfigManager>(form, "_cfg")).CheckCmdColor.ToArgb(), box.SelectionColor.ToArgb());
            }

            // The selector was left at the last engine by the loop; in MapInfo.txt a word after a
            // map header resolves to a 地图属性 entry from that engine.
            form.OpenFileExternal(Write(home, "MapInfo.txt", "[0 比奇省] SAFE\r\n"));
            box = Ui.Get<RichTextBox>(form, "CurTextBox");
            CommandInfo map = (CommandInfo)Ui.Call(Ui.Get<EditorBox>(form, "CurEditor"), "CommandAtPoint", box.GetPositionFromCharIndex(box.Text.IndexOf("SAFE") + 1) + new Size(2, 2));
            Assert.Equal("SAFE 地图属性 996M2 PC", map.Name + " " + map.Category + " " + map.Engine);
        });
    }

    [Fact]
    public void CommandManagerRefusesEmptyNameAddsOverridesAndDeletes()
    {
        Ui.WithMainForm((form, home) =>
        {
            // Stages run in order: 0 opens 新增, 1 confirms the blank form, 2 fills in MYCMD and
            // saves, 3 edits CHECKLEVEL through 修改/覆盖, 4 changes its 说明, 5 records whether the
            // edit button is enabled and deletes MYCMD, and 6 closes the manager once MYCMD is
            // gone.
            int stage = 0;
            bool staleEdit = false;
            List<string> messages = new List<string>();
            // Selects the list row with exactly this text; First throws if the row is missing.
            Action<Form, string> pick = (f, name) => Find<ListView>(f).Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true;
            using (new Ui.Dialogs(f =>
            {
                // Every message box is recorded and dismissed with OK.
                if (IsMessageBox(f)) { messages.Add(MessageText(f)); return DialogResult.OK; }
                if (!f.Enabled) return null; // Mono disables a dialog while its own dialog is open
                if (f.Text.StartsWith("命令录入与管理"))
                {
                    if (stage == 0) { stage = 1; Click(f, "新增"); }
                    else if (stage == 3) { stage = 4; pick(f, "CHECKLEVEL"); Click(f, "修改/覆盖"); }
                    else if (stage == 5) { stage = 6; staleEdit = Button(f, "修改/覆盖").Enabled; pick(f, "MYCMD"); Click(f, "删除自定义"); }
                    else if (stage == 6 && Find<ListView>(f).Items.Cast<ListViewItem>().All(i => i.Text != "MYCMD")) return DialogResult.Cancel;
                    return null;
                }
                // Confirming the blank form raises the validation message and leaves the form
                // open, so stage 2 sees the same 新增指令 form again and fills it in.
                if (f.Text == "新增指令" && stage == 1) { stage = 2; Click(f, "确定"); }
                else if (f.Text == "新增指令" && stage == 2)
                {
                    stage = 3;
                    Find<TextBox>(f, t => t.AccessibleName == "名称").Text = "MYCMD";
                    Find<TextBox>(f, t => t.AccessibleName == "语法").Text = "MYCMD 值";
                    Find<TextBox>(f, t => t.AccessibleName == "说明").Text = "自己的命令";
                    Click(f, "确定");
                }
                else if (f.Text == "修改指令" && stage == 4)
                {
                    stage = 5;
                    Find<TextBox>(f, t => t.AccessibleName == "说明").Text = "改过的说明";
                    Click(f, "确定");
                }
                return null;
            }))
                Ui.Call(form, "ShowUserCommands");
            // Exactly one message: the blank entry was refused, and no other step produced a
            // message.
            Assert.Equal(new[] { "用户指令的引擎或必填字段无效。" }, messages);
            // Stage 6 means the delete ran and the manager was closed with Cancel once MYCMD had
            // left the list.
            Assert.Equal(6, stage);
            Assert.False(staleEdit, "after a save nothing is selected, so 修改/覆盖 is off");
            // Only the CHECKLEVEL override remains on disk, because MYCMD was added and then
            // deleted.
            List<UserCommand> saved = CommandLibrary.LoadUserCommands(CommandLibrary.UserCommandsPath);
            Assert.Equal("CHECKLEVEL 改过的说明", string.Join("|", saved.Select(c => c.Name + " " + c.Description)));
            Assert.True(saved[0].IsOverride);
            // The override is live in the command library, and the deleted command no longer
            // resolves.
            Assert.Equal("改过的说明", CommandLibrary.Find("CHECKLEVEL").Description);
            Assert.Null(CommandLibrary.Find("MYCMD"));
        });
    }

    [Fact]
    public void FunctionPanelFollowsSettingsInsertsCommandsAndOpensFiles()
    {
        Ui.WithMainForm((form, home) =>
        {
            ConfigManager cfg = Ui.Get<ConfigManager>(form, "_cfg");
            // A sample server with an extra StartPoint.txt, which the first entry of _oftenList is
            // expected to open.
            SampleServer server = new SampleServer(home);
            string start = server.Write("Mir200/Envir/StartPoint.txt", "0 330 330\r\n");
            // Width 300 and tab 0 are read back from the panel below, which shows the panel takes
            // these settings when the file opens.
            cfg.CurServerDir = server.Root; cfg.FuncPanelWidth = 300; cfg.CurFuncPanelTab = 0;
            form.OpenFileExternal(Path.Combine(server.Envir, "QuestDiary", "Common.txt"));
            TabControl center = Ui.Get<TabControl>(form, "_centerTabs");
            FuncPanel panel = Panel(center.SelectedTab);
            Assert.Equal(DockStyle.Right + " 300 0", panel.Dock + " " + panel.Width + " " + Ui.Get<TabControl>(panel, "_tab").SelectedIndex);

            TreeView tree = Ui.Get<TreeView>(panel, "_cmdTree");
            // First command under 地图传送; its insert text is MAPMOVE followed by parameter
            // placeholders.
            TreeNode move = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "地图传送").Nodes[0];
            RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
            // The caret is placed at the very start, so the insert lands before the file's [@done]
            // line.
            box.Select(0, 0);
            // Calls the double-click handler directly, with a left-button event that has a click
            // count of two.
            Ui.Call(panel, "CmdTree_NodeMouseDoubleClick", tree, new TreeNodeMouseClickEventArgs(move, MouseButtons.Left, 2, 0, 0));
            // The inserted text has no line break after it, so it runs straight into the file's
            // first line.
            Assert.StartsWith("MAPMOVE 地图号 X Y[@done]", box.Text);
            Assert.DoesNotContain("SENDCENTERMSG", TreeNames(panel));
            Ui.Get<ToolStripComboBox>(form, "_basicEngineSelector").SelectedIndex = 1;
            Assert.Contains("SENDCENTERMSG", TreeNames(panel));

            ListBox often = Ui.Get<ListBox>(panel, "_oftenList");
            often.SelectedIndex = 0;
            Ui.Call(panel, "OftenList_DoubleClick", often, EventArgs.Empty);
            // _tabPath maps each tab to its full file path; the current tab must now be
            // StartPoint.txt.
            Assert.Equal(Path.GetFullPath(start), Ui.Get<Dictionary<TabPage, string>>(form, "_tabPath")[center.SelectedTab]);

            TreeView files = Ui.Get<TreeView>(panel, "_resTree");
            TreeNode node = files.Nodes[0];
            // Each folder is expanded before its children are searched, walking down Mir200, Envir
            // and then MapInfo.txt.
            foreach (string name in new[] { "Mir200", "Envir", "MapInfo.txt" })
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
            }
            Ui.Call(panel, "ResTree_NodeMouseDoubleClick", files, new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0));
            // Opening a file from the resource tree creates a tab titled with the file name.
            Assert.Equal("MapInfo.txt", center.SelectedTab.Text);
        });
    }

    [Fact]
    public void TagsAndSnippetsInsertAtTheCaretAndTheManagerSaves()
    {
        Ui.WithMainForm((form, home) =>
        {
            RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
            box.Text = "x";
            // Caret after the x, so the test shows the insert happens at the caret and not at the
            // start of the text.
            box.Select(1, 0);
            using (new Ui.Dialogs(f => f.Text == "插入片段" ? DialogResult.OK : (DialogResult?)null))
                Ui.Call(box, "PreProcessMessage", Message.Create(box.Handle, 0x0100, (IntPtr)Keys.F2, IntPtr.Zero));
            Assert.StartsWith("x[@main]\n#IF\nCHECKLEVEL 1\n", box.Text);

            box.Select(0, 0);
            ToolStripMenuItem insert = Ui.Get<MenuStrip>(form, "_menu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "插入");
            using (new Ui.Dialogs(f =>
            {
                if (f.Text != "插入标签") return null;
                ListBox list = Find<ListBox>(f);
                // Picks 脚本头 by its exact list text; its tag is inserted at the caret, which was
                // moved to 0.
                list.SelectedIndex = list.FindStringExact("脚本头");
                return DialogResult.OK;
            }))
                insert.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "插入标签（Ctrl+E）").PerformClick();
            Assert.StartsWith("<1/@>x[@main]", box.Text);

            bool managed = false;
            using (new Ui.Dialogs(f =>
            {
                // The managed flag stops the add, delete and confirm steps from running twice if
                // the manager is seen again.
                if (f.Text != "片段录入与管理" || managed) return null;
                managed = true;
                Find<TextBox>(f, t => t.AccessibleName == "名称").Text = "我的片段";
                // Entered with \r\n; the last assertion shows the saved content comes back with
                // \n.
                Find<TextBox>(f, t => t.AccessibleName == "内容").Text = "SENDMSG 6 你好\r\n";
                Button(f, "新增").PerformClick();
                ListBox list = Find<ListBox>(f);
                // Deletes the 离开段 built-in so that the saved list can be checked for its absence.
                list.SelectedIndex = list.FindStringExact("离开段");
                Button(f, "删除").PerformClick();
                Button(f, "确定").PerformClick();
                return null;
            }))
                insert.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == "片段录入与管理…").PerformClick();
            // Reads the saved store back through the private static LoadQuickList and
            // QuickListPath; false selects snippets rather than tags, as in
            // QuickListsSeedOnceAndSaveAndLoad.
            object saved = Ui.Call(typeof(MainForm), "LoadQuickList", Ui.Call(typeof(MainForm), "QuickListPath", false), false);
            Assert.Contains("我的片段", Names(saved));
            Assert.DoesNotContain("离开段", Names(saved));
            // The new snippet is appended last, and its \r\n became \n.
            Assert.Equal("SENDMSG 6 你好\n", Ui.Get<string>(((IList)saved).Cast<object>().Last(), "Content"));
        });
    }

    [Fact]
    public void PaletteInsertsTheCodeAndStepRenumbersTheColumn()
    {
        Ui.WithMainForm((form, home) =>
        {
            EditorBox editor = Ui.Get<EditorBox>(form, "CurEditor");
            RichTextBox box = editor.TextBox;
            // Three lines, each with 1 as its second token; the palette insert below shifts them,
            // so the line starts become 0, 9 and 15.
            box.Text = "a 1 x\nb 1 y\nc 1 z\n";
            box.Select(0, 0);
            using (new Ui.Dialogs(f =>
            {
                if (!(f is EnginePalette)) return null;
                // Clicks the palette button whose Tag is the boxed int 249; its code goes in at
                // the caret, which is at 0.
                Find<Button>(f, b => 249.Equals(b.Tag)).PerformClick();
                return null;
            }))
                Ui.Call(box, "ProcessCmdKey", Message.Create(box.Handle, 0x0100, (IntPtr)Keys.W, IntPtr.Zero), Keys.Control | Keys.W);
            Assert.Equal("249a 1 x\nb 1 y\nc 1 z\n", box.Text);

            // A column over the numbers, as an Alt+drag leaves it.
            IList rows = Ui.Get<IList>(editor, "_rows");
            Type row = rows.GetType().GetGenericArguments()[0];
            // Each row gets the line's start offset plus the start and end offsets of its 1, found
            // by IndexOf from that start: 5, 11 and 17, each spanning one character.
            foreach (int line in new[] { 0, 9, 15 })
            {
                int number = box.Text.IndexOf('1', line);
                rows.Add(Activator.CreateInstance(row, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { line, number, number + 1 }, null));
            }
            ToolStrip toolbar = Ui.Get<ToolStrip>(form, "_toolbar");
            // Step of 5, typed into the toolbar's only text box.
            toolbar.Items.OfType<ToolStripTextBox>().Single().Text = "5";
            using (Ui.Dialogs dialogs = new Ui.Dialogs(f => DialogResult.OK))
            {
                // 递减 keeps the first row's value and counts down from it: 1, 1-5=-4, 1-10=-9.
                toolbar.Items.Cast<ToolStripItem>().Single(i => i.Text == "递减").PerformClick();
                Assert.Equal("249a 1 x\nb -4 y\nc -9 z\n", box.Text);
                // 递增 counts up from the same first value, 1, 6 and 11, and replaces the negative
                // numbers entirely.
                toolbar.Items.Cast<ToolStripItem>().Single(i => i.Text == "递增").PerformClick();
                Assert.Equal("249a 1 x\nb 6 y\nc 11 z\n", box.Text);
                // Neither renumbering raised a dialog.
                Assert.Empty(dialogs.Seen);
            }
        });
    }

    // === Rules ===

    [Fact]
    public void ShippedDictionariesLoadEveryLineForTheirEngine()
    {
        // Counts the non-blank lines of an embedded Commands.* resource; the test expects one
        // command per line.
        Func<string, int> lines = file =>
        {
            using (Stream stream = typeof(CommandLibrary).Assembly.GetManifestResourceStream("Commands." + file))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd().Split('\n').Count(l => l.Trim().Length != 0);
        };
        // Resource files in the same order as Engines.
        string[] files = { "GOM.tsv", "NewGOM.tsv", "LF.tsv", "996M2PC.tsv" };
        for (int i = 0; i < Engines.Length; i++)
        {
            List<CommandInfo> plain = CommandLibrary.GetBuiltInCommands(Engines[i], false);
            Assert.Equal(lines(files[i]), plain.Count);
            // Every built-in entry carries its own engine, the built-in flag and a non-empty
            // Source.
            Assert.All(plain, c => Assert.True(c.Engine == Engines[i] && c.IsBuiltIn && c.Source.Length != 0));
            List<CommandInfo> esp = CommandLibrary.GetBuiltInCommands(Engines[i], true);
            // With the flag set, the ESP.tsv entries are added for each engine except the last
            // one, which gets none.
            Assert.Equal(i == 3 ? 0 : lines("ESP.tsv"), esp.Count(c => c.Engine == "ESP"));
        }
        // An engine name outside the list is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => CommandLibrary.GetBuiltInCommands("GEE", false));

        foreach (string engine in Engines)
        {
            // Offset 20 falls inside NORECONNECT, which starts at 13, so the token resolves even
            // with its parenthesised argument.
            Assert.Equal("NORECONNECT", CommandLibrary.MapParameterAt("[0 比奇省] SAFE NORECONNECT(3)", 20, engine).Name);
            // Any text after the closing parenthesis means no parameter is reported.
            Assert.Null(CommandLibrary.MapParameterAt("[0 比奇省] SAFE NORECONNECT(3)x", 20, engine));
            // Offset 3 falls inside the map header, not on a parameter.
            Assert.Null(CommandLibrary.MapParameterAt("[0 比奇省] SAFE", 3, engine));
        }
    }

    [Fact]
    public void UserCommandValidationNamesTheFault()
    {
        CommandInfo level = CommandLibrary.GetBuiltInCommands("GOM", false).First(c => c.Name == "CHECKLEVEL");
        // Returns the message of the InvalidDataException that validation has to throw.
        Func<UserCommand[], string> fault = entries =>
            Assert.Throws<InvalidDataException>(() => CommandLibrary.ValidateUserCommands(entries)).Message;
        // A blank name, an unknown engine and an empty description all give the same general
        // message.
        Assert.Equal("用户指令的引擎或必填字段无效。", fault(new[] { UserCommand.Add("GOM", "  ", "自定义", "X", "x") }));
        Assert.Equal("用户指令的引擎或必填字段无效。", fault(new[] { UserCommand.Add("GEE", "X", "自定义", "X", "x") }));
        Assert.Equal("用户指令的引擎或必填字段无效。", fault(new[] { UserCommand.Add("GOM", "X", "自定义", "X", "") }));
        // A space inside the name gets its own message.
        Assert.Equal("指令名称不能包含空白或控制字符。", fault(new[] { UserCommand.Add("GOM", "MY CMD", "自定义", "X", "x") }));
        // Two overrides of the same built-in command are rejected as duplicates.
        Assert.Equal("内置指令的覆盖目标无效或重复。", fault(new[] { UserCommand.Override(level, "A", "c", "A", "a"), UserCommand.Override(level, "B", "c", "B", "b") }));
        // A valid pair, an ESP add and a CHECKLEVEL override that keeps its name, must pass
        // without throwing.
        CommandLibrary.ValidateUserCommands(new[] { UserCommand.Add("ESP", "ESPMINE", "ESP插件", "ESPMINE", "x"), UserCommand.Override(level, "CHECKLEVEL", "条件检测", "CHECKLEVEL 等级", "新说明") });
    }

    [Fact]
    public void UserCommandsSaveLoadAndMergeIntoTheEngine()
    {
        // The store path is in a sub folder that does not exist yet, so saving has to create it.
        string dir = Ui.TempDir(), path = Path.Combine(dir, "sub", "UserCommands.xml");
        try
        {
            // A missing file loads as an empty list.
            Assert.Empty(CommandLibrary.LoadUserCommands(path));
            CommandInfo level = CommandLibrary.GetBuiltInCommands("GOM", false).First(c => c.Name == "CHECKLEVEL");
            CommandInfo pc = CommandLibrary.GetBuiltInCommands("996M2 PC", false).First(c => c.Name == "CHECKGOLD");
            CommandLibrary.SaveUserCommands(path, new[]
            {
                UserCommand.Override(level, "CHECKLEVEL", "条件检测", "CHECKLEVEL 等级", "新说明"),
                UserCommand.Override(pc, "CHECKGOLD", "条件检测", "CHECKGOLD 数量", "996 的说明"),
                UserCommand.Add("GOM", "MYCMD", "自定义", "MYCMD 值", "自己的"),
                UserCommand.Add("ESP", "ESPMINE", "ESP插件", "ESPMINE", "插件的")
            });
            Assert.Equal(4, CommandLibrary.LoadUserCommands(path).Count);

            // SelectEngine merges the store into one engine's commands; with true the ESP entries
            // come in as well.
            CommandLibrary.SelectEngine("GOM", true, path);
            CommandCategory checks = CommandLibrary.Categories.Single(c => c.Name == "条件检测");
            // The override replaces CHECKLEVEL's description at the head of 条件检测. The fallback
            // CommandInfo turns a missing MYCMD into an empty category, so the assertion fails on
            // the text instead of throwing.
            Assert.Equal("新说明 自定义", checks.Commands[0].Description + " " + (CommandLibrary.Find("MYCMD") ?? new CommandInfo("", "", "", "")).Category);
            // An override made for a different engine does not carry over to this one.
            Assert.NotEqual("996 的说明", CommandLibrary.Find("CHECKGOLD").Description);
            Assert.Equal("ESP", CommandLibrary.Find("ESPMINE").Engine);
            CommandLibrary.SelectEngine("GOM", false, path);
            Assert.Null(CommandLibrary.Find("ESPMINE"));
            // Under that engine only its own override applies: the GOM add is absent, and the ESP
            // add does not come in even with true.
            CommandLibrary.SelectEngine("996M2 PC", true, path);
            Assert.Equal("996 的说明", CommandLibrary.Find("CHECKGOLD").Description);
            Assert.Null(CommandLibrary.Find("MYCMD"));
            Assert.Null(CommandLibrary.Find("ESPMINE"));

            // A store that no longer validates is neither loaded nor overwritten.
            string broken = File.ReadAllText(path).Replace("<add ", "<add extra=\"1\" ");
            // Adding an unknown attribute to each add element makes the store fail validation.
            File.WriteAllText(path, broken);
            Assert.Throws<InvalidDataException>(() => CommandLibrary.LoadUserCommands(path));
            // Saving over an invalid store is refused, and the file keeps its broken text.
            Assert.Throws<InvalidDataException>(() => CommandLibrary.SaveUserCommands(path, new UserCommand[0]));
            Assert.Equal(broken, File.ReadAllText(path));
            // With the broken store, selecting an engine falls back to the plain built-in
            // description instead of failing.
            CommandLibrary.SelectEngine("GOM", false, path);
            Assert.Equal(level.Description, CommandLibrary.Find("CHECKLEVEL").Description);
        }
        finally { CommandLibrary.SelectEngine("GOM", true, Path.Combine(dir, "none.xml")); Directory.Delete(dir, true); }
    }

    [Fact]
    public void QuickListsSeedOnceAndSaveAndLoad()
    {
        string dir = Ui.TempDir(), path = Path.Combine(dir, "QuickSnippets.xml");
        try
        {
            // Loads the file and returns only the names; the bool chooses tags (true) or snippets
            // (false).
            Func<string, bool, List<string>> load = (file, tags) => Names(Ui.Call(typeof(MainForm), "LoadQuickList", file, tags));
            // A missing file gives the eight built-in snippets, in this order.
            List<string> seeds = load(path, false);
            Assert.Equal(new[] { "NPC对话段", "等级检测传送", "金币购买物品", "按钮列表", "定时器段", "标志任务", "读写配置", "离开段" }, seeds);
            // With the tags flag, the same missing path gives nine built-ins.
            Assert.Equal(9, load(path, true).Count);

            // An older file without seedVersion gains the built-ins once and drops copies of tags.
            File.WriteAllText(path, "<snippets><snippet name=\"我的\">GOTO @main</snippet><snippet name=\"竖线\">|</snippet></snippets>");
            // The user's 我的 stays first and the seeds follow; 竖线 is dropped from the snippets,
            // while reading the file as tags gives exactly its two entries.
            Assert.Equal(new[] { "我的" }.Concat(seeds), load(path, false));
            Assert.Equal(new[] { "我的", "竖线" }, load(path, true));

            // Once saved, a deleted built-in stays deleted.
            Ui.Call(typeof(MainForm), "SaveQuickList", path, QuickList("我的", "GOTO @main", "定时器段", "[@OnTimer1]\n"));
            // The next load returns exactly the saved pair, with no seeds added back.
            Assert.Equal(new[] { "我的", "定时器段" }, load(path, false));

            // A wrong root element, an empty snippet body or a missing name each make loading
            // throw InvalidDataException.
            foreach (string bad in new[] { "<tags/>", "<snippets><snippet name=\"空\"></snippet></snippets>", "<snippets><snippet>x</snippet></snippets>" })
            {
                File.WriteAllText(path, bad);
                Assert.Throws<InvalidDataException>(() => load(path, false));
            }
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MalformedSnippetFileIsReportedAndNothingIsInserted()
    {
        Ui.WithMainForm((form, home) =>
        {
            // The snippet store location that ShowQuickInsert reads when passed false.
            string path = (string)Ui.Call(typeof(MainForm), "QuickListPath", false);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Truncated XML, so the file cannot be parsed.
            File.WriteAllText(path, "<snippets><snippet name=\"半截\">");
            RichTextBox box = Ui.Get<RichTextBox>(form, "CurTextBox");
            box.Text = "x";
            List<string> seen = new List<string>();
            // Every dialog is recorded by title and message text and answered with OK.
            using (new Ui.Dialogs(f => { seen.Add(f.Text + " " + MessageText(f)); return DialogResult.OK; }))
                Ui.Call(form, "ShowQuickInsert", false);
            // Only one dialog: the error box titled 插入片段, and no snippet picker.
            Assert.Equal(1, seen.Count);
            Assert.StartsWith("插入片段 无法读取片段：", seen[0]);
            // The text is unchanged.
            Assert.Equal("x", box.Text);
        });
    }
}
