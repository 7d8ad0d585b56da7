/*
 * Part of the main editor window. It loads user-defined commands and turns expected read failures
 * into an error message. It matches commands against a search keyword and runs a modal dialog that
 * adds a user command or overrides a built-in one. The constructor loads the configuration and
 * selects the command library's engine before it builds the UI and applies colours. Startup also
 * runs an update check, and the settings dialog edits a draft copy that is rolled back if saving
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true with the loaded list. Recognised load or access failures return false, with
        /// an empty list and the exception message.
        /// </summary>
        private static bool TryReadUserCommands(string path, out List<UserCommand> entries, out string error)
        {
            try
            {
                entries = CommandLibrary.LoadUserCommands(path);
                error = null;
                return true;
            }
            catch (Exception exception)
            {
                // Only XML, data, IO, access and security failures are handled here. Any other
                // exception is rethrown unchanged by the bare throw.
                if (!(exception is XmlException || exception is InvalidDataException || exception is IOException
                    || exception is UnauthorizedAccessException || exception is System.Security.SecurityException))
                    throw;
                // The list is empty rather than null, so callers can iterate it without a check.
                entries = new List<UserCommand>();
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test across six fields; for example, keyword "give"
        /// matches a Name of "GiveItem". An empty keyword matches every command because IndexOf("")
        /// returns 0. All six fields must be non-null, since IndexOf is called on each.
        /// </summary>
        private static bool MatchesUserCommand(CommandInfo command, string keyword)
        {
            return command.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || command.Syntax.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || command.Description.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || command.Category.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || command.Source.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0
                || command.Engine.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A null row means a new command, and a row with BuiltIn set means overriding that
        /// built-in. Returns the validated command, or null if the dialog is cancelled.
        /// </summary>
        private static UserCommand EditUserCommand(Form owner, UserCommandRow row, string engine, bool esp)
        {
            CommandInfo source = row == null ? null : row.Command;
            using (Form dialog = new Form
            {
                Text = source == null ? "新增指令" : "修改指令",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(570, 315),
                MinimumSize = new Size(460, 270),
                ShowInTaskbar = false,
                Padding = new Padding(8)
            })
            {
                // Three auto-sized rows hold the single-line fields, and the remaining height is
                // split 40/60 between the multiline syntax and description boxes.
                TableLayoutPanel table = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 5
                };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                for (int index = 0; index < 3; index++)
                    table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
                ComboBox scope = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                // An override keeps the built-in's engine, so the scope is fixed to that one value
                // and disabled.
                if (source != null && row.BuiltIn != null)
                {
                    scope.Items.Add(source.Engine);
                    scope.Enabled = false;
                }
                else
                {
                    scope.Items.Add(engine);
                    // ESP is offered as a second scope only when the caller enables it.
                    if (esp) scope.Items.Add("ESP");
                }
                // A new command defaults to the current engine, and an edited one shows its own
                // engine.
                scope.SelectedItem = source == null ? engine : source.Engine;
                TextBox name = new TextBox { Dock = DockStyle.Fill, Text = source == null ? "" : source.Name };
                TextBox category = new TextBox { Dock = DockStyle.Fill, Text = source == null ? "自定义" : source.Category };
                TextBox syntax = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = source == null ? "" : source.Syntax };
                TextBox description = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Text = source == null ? "" : source.Description };
                // The controls and labels arrays are parallel: entry i becomes table row i, with
                // the label in column 0 and the control in column 1.
                Control[] controls = { scope, name, category, syntax, description };
                string[] labels = { "引擎", "名称", "分类", "语法", "说明" };
                for (int index = 0; index < labels.Length; index++)
                {
                    controls[index].AccessibleName = labels[index];
                    table.Controls.Add(new Label { Text = labels[index], AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Margin = new Padding(3, 6, 8, 3) }, 0, index);
                    table.Controls.Add(controls[index], 1, index);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
                dialog.Controls.Add(table);
                dialog.Controls.Add(buttons);
                Button ok = QuickButton(buttons, "确定");
                // Cancelling closes the dialog without setting result, so the method returns null.
                dialog.CancelButton = QuickButton(buttons, "取消");
                UserCommand result = null;
                // The command is validated before the dialog closes. On failure the message is
                // shown, the dialog stays open and result stays null.
                ok.Click += delegate
                {
                    // The choice between override and add follows the same rule as the scope box:
                    // a built-in row always produces an override.
                    UserCommand candidate = row != null && row.BuiltIn != null
                        ? UserCommand.Override(row.BuiltIn, name.Text, category.Text, syntax.Text, description.Text)
                        : UserCommand.Add((string)scope.SelectedItem, name.Text, category.Text, syntax.Text, description.Text);
                    try
                    {
                        CommandLibrary.ValidateUserCommands(new[] { candidate });
                    }
                    catch (InvalidDataException exception)
                    {
                        MessageBox.Show(dialog, exception.Message, dialog.Text);
                        return;
                    }
                    result = candidate;
                    // Setting DialogResult closes the modal dialog, after which ShowDialog returns
                    // and result is handed back.
                    dialog.DialogResult = DialogResult.OK;
                };
                dialog.ActiveControl = name;
                dialog.ShowDialog(owner);
                return result;
            }
        }

        /// <summary>
        /// Stops the outline timer and clears the pending page and editor.
        /// </summary>
        private void CancelPendingOutline()
        {
            if (_outlineTimer != null) _outlineTimer.Stop();
            _outlinePendingPage = null;
            _outlinePendingEditor = null;
        }

        public MainForm()
        {
            // The configuration must load first, because the engine and ESP flag from it drive the
            // command library selection.
            _cfg.Load();
            _updates = new UpdateDialog.UpdateState();
            CommandLibrary.Init();
            CommandLibrary.SelectEngine(_cfg.Engine, _cfg.EspEnabled);
            // The UI is built before the sidebar tab colours are installed on _leftTabs and
            // _rootTabs.
            BuildUI();
            InstallSidebarTabColors(_leftTabs);
            InstallSidebarTabColors(_rootTabs);
            ApplyColorSettings();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 820);
            WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            // Double buffering is enabled through reflection, and any failure is ignored so
            // construction continues.
            try
            {
                PropertyInfo property = typeof(Form).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance);
                property.SetValue(this, true, null);
            }
            catch { }
            FormClosing += MainForm_FormClosing;
            // On dispose, directory watches and all background checks and queries are cancelled.
            Disposed += delegate
            {
                StopDirectoryWatches();
                CancelVersionDiscovery();
                CancelVersionScriptCheck();
                CancelDropRateCheck();
                CancelVariableQuery();
                CancelGotoSearch();
            };
            Load += MainForm_Load;
        }

        private void MainForm_Load(object s, EventArgs e)
        {
            // A null resolved root becomes an empty string, and both directory boxes show the same
            // value.
            string selectedVersionRoot = ResolveSelectedVersionRoot(_cfg.CurServerDir) ?? "";
            _oftenVersionDirectory.Text = _variableDirectory.Text = selectedVersionRoot;
            // The resource directory is preferred; if it does not exist, the current server
            // directory is used, and navigation only happens when the chosen path exists.
            string dir = Directory.Exists(_cfg.ResourceDirectory) ? _cfg.ResourceDirectory : _cfg.CurServerDir;
            if (Directory.Exists(dir)) Navigate(dir);
            // At least one editor tab is guaranteed after loading.
            if (_centerTabs.TabCount == 0) CreateTextFile();
        }

        private void BuildUI()
        {
            Text = "渣渣辉编辑器 V2.7.10 AI版";
            BackColor = Color.FromArgb(243, 243, 243);
            MinimumSize = new Size(900, 600);
            BuildMenu();
            BuildMainArea();
            BuildStatusBar();

            // A single-column grid: the menu and toolbar rows size to content, the main split
            // takes the remaining height and the status bar gets a fixed 22 pixels.
            _root = new TableLayoutPanel();
            _root.Dock = DockStyle.Fill;
            _root.ColumnCount = 1;
            _root.RowCount = 4;
            _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            _root.Padding = new Padding(0);

            _menu.Dock = DockStyle.Fill; _toolbar.Dock = DockStyle.Fill; _mainSplit.Dock = DockStyle.Fill;
            _status.Dock = DockStyle.Fill;
            _root.Controls.Add(_menu, 0, 0);
            _root.Controls.Add(_toolbar, 0, 1);
            _root.Controls.Add(_mainSplit, 0, 2);
            // The status bar sits inside a filling panel that takes over its margin, and the bar
            // itself gets none.
            Panel statusFill = new Panel { Dock = DockStyle.Fill, Margin = _status.Margin };
            _status.Margin = Padding.Empty;
            statusFill.Controls.Add(_status);
            _root.Controls.Add(statusFill, 0, 3);

            MainMenuStrip = _menu;
            Controls.Add(_root);
            ApplyColorSettings();

            // Splitter limits are applied once the form is shown and has its real width. The try
            // blocks absorb the exception thrown when a distance falls outside the minimum sizes.
            Shown += delegate
            {
                // For example, a width of 1000 gives Math.Min(380, 484), which is 380.
                try { _mainSplit.Panel1MinSize = 240; _mainSplit.Panel2MinSize = 510; _mainSplit.SplitterDistance = Math.Min(380, _mainSplit.Width - 516); } catch { }
                // Applied only when the right panel is visible; for example, a width of 900 gives
                // Math.Max(320, 560), which is 560.
                try { _rightSplit.Panel1MinSize = 300; _rightSplit.Panel2MinSize = 200; if (!_rightSplit.Panel2Collapsed) _rightSplit.SplitterDistance = Math.Max(320, _rightSplit.Width - 340); } catch { }
                if (CurTextBox != null) CurTextBox.Focus();
                CheckStartupUpdate();
            };
        }

        /// <summary>
        /// Async void with a catch-all, so a failed check at startup never reaches the user.
        /// </summary>
        private async void CheckStartupUpdate()
        {
            try
            {
                // The shared UpdateState does the check; the dialog opens only for a newer version.
                await _updates.CheckAsync();
                if (_updates.HasUpdate) ShowUpdateDialog(false);
            }
            catch { }
        }

        /// <summary>
        /// When check is true, a fresh check starts as soon as the dialog is shown. Otherwise the
        /// dialog displays the state already gathered.
        /// </summary>
        private void ShowUpdateDialog(bool check)
        {
            UpdatePackage prepared = null;
            using (UpdateDialog dialog = new UpdateDialog(_updates))
            {
                // _updateDialog refers to the open dialog only while it is shown, and the finally
                // block always clears it.
                _updateDialog = dialog;
                // The dialog renders the shared state through its Changed event.
                if (check) dialog.Shown += async delegate { await _updates.CheckAsync(); };
                try
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK) prepared = dialog.TakePreparedUpdate();
                }
                finally { _updateDialog = null; }
            }
            // Only an accepted dialog that yields a prepared package leads to closing the form.
            if (prepared == null) return;
            _preparedUpdate = prepared;
            // _preparedUpdate holds the package only while Close() runs. Afterwards it is cleared
            // and disposed whether Close() throws or not.
            try { Close(); }
            finally { UpdatePackage disposable = _preparedUpdate; _preparedUpdate = null; if (disposable != null) disposable.Dispose(); }
        }

        private void ShowSystemSettings()
        {
            // The dialog edits a draft, so _cfg stays unchanged until Save is clicked.
            ConfigManager draft = _cfg.CreateSettingsDraft();
            using (Form dlg = new Form { Text = "系统配置", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(690, 530), MinimumSize = new Size(580, 450), ShowInTaskbar = false })
            {
                TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                TabPage basicPage = new TabPage("基本设置");
                basicPage.Controls.Add(BuildBasicSettings(draft));
                TabPage colorsPage = new TabPage("配色方案");
                tabs.TabPages.AddRange(new[] { basicPage, colorsPage });
                // The colour page is built on its first selection only; the Controls.Count check
                // prevents building it twice.
                tabs.SelectedIndexChanged += delegate
                {
                    if (tabs.SelectedTab == colorsPage && colorsPage.Controls.Count == 0)
                        colorsPage.Controls.Add(BuildColorSettings(draft));
                };

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
                Button save = new Button { Text = "保存设置" };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(save);
                dlg.Controls.Add(tabs); dlg.Controls.Add(buttons);
                dlg.CancelButton = cancel; dlg.AcceptButton = save;
                save.Click += delegate
                {
                    // A snapshot of the current settings is taken before applying the draft, so a
                    // failed save can be rolled back.
                    ConfigManager previous = _cfg.CreateSettingsDraft();
                    _cfg.ApplySettingsDraft(draft);
                    try { _cfg.Save(Width, Height, (int)WindowState); }
                    catch (Exception exception)
                    {
                        // On failure the previous settings are restored and the dialog stays open
                        // for another try.
                        _cfg.ApplySettingsDraft(previous);
                        MessageBox.Show(dlg, "保存失败：" + exception.Message);
                        return;
                    }
                    // A change of engine invalidates earlier variable query results.
                    if (_cfg.Engine != previous.Engine)
                        ResetVariableQuery("引擎已更改，请重新查询。");
                    ApplyBasicSettings(); ApplyColorSettings();
                    dlg.DialogResult = DialogResult.OK;
                };
                dlg.ShowDialog(this);
            }
        }
    }
}
