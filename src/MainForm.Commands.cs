/*
 * Provides the main form's editing and window commands. Lines can be commented or uncommented with
 * a semicolon, and a tab's text can be saved to disk in a chosen encoding. Small modal dialogs
 * handle find, replace and go-to-line, and the outline panel can be shown or hidden. Status bar
 * updates are batched: QueueEditorStatus sets dirty flags and posts a single BeginInvoke that
 * calls UpdateEditorStatus, while UpdateStatus clears those flags and refreshes at once. When no
 * editor is active, UpdateStatus shows file-list counts and sizes instead. SaveDocument writes the
 * bytes first and only then updates the per-tab dictionaries for path, encoding, disk state and
 * dirty flag.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.IO.Compression;
using Microsoft.Win32;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Widens the selection to whole lines and adds or removes a leading ';' on each line.
        /// Example: in "a\nb" with the caret at 2 (before b) and nothing selected, lineStart stays
        /// 2 and lineEnd moves to 3. The block "b" becomes ";b" and selStart becomes 3, so the
        /// caret stays just before b.
        /// </summary>
        void CommentSelection(bool comment)
        {
            RichTextBox tb = CurTextBox;
            // The command does nothing unless the editor has focus and can be edited.
            if (tb == null || !tb.Focused || tb.ReadOnly) return;
            string text = tb.Text;
            int selStart = tb.SelectionStart;
            int selLen = tb.SelectionLength;
            int lineStart = selStart;
            int lineEnd = selStart + selLen;
            while (lineStart > 0 && text[lineStart - 1] != '\n') lineStart--;
            // A non-empty selection that ends just after a newline keeps lineEnd there, so the
            // following line is left alone. Otherwise lineEnd moves forward to the next '\n' or to
            // the end of the text.
            if (selLen == 0 || text[lineEnd - 1] != '\n')
                while (lineEnd < text.Length && text[lineEnd] != '\n') lineEnd++;
            string oldBlock = text.Substring(lineStart, lineEnd - lineStart);
            // Splitting on '\n' alone keeps any '\r' at the end of each line, and that '\r' is
            // carried back unchanged by the Join below. A selection ending at a newline produces
            // an empty last element, which the loop skips.
            string[] lines = oldBlock.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (ln.Length == 0) continue;
                int ws = 0;
                while (ws < ln.Length && (ln[ws] == ' ' || ln[ws] == '\t')) ws++;
                // After any leading spaces or tabs, both the ASCII semicolon and the full-width
                // semicolon count as a comment marker.
                bool isComment = ws < ln.Length && (ln[ws] == ';' || ln[ws] == '；');
                if (comment && !isComment)
                {
                    // Lines made only of spaces or tabs fail this test, so they are never
                    // commented.
                    if (ws < ln.Length)
                    {
                        // The marker goes at column 0, before the indentation. With no selection
                        // there is only one line, so the caret moves right by exactly one.
                        lines[i] = ";" + ln;
                        if (selLen == 0) selStart++;
                    }
                }
                else if (!comment)
                {
                    if (isComment)
                    {
                        // Only the first marker after the indentation is removed. The caret moves
                        // back only if it was past the removed character.
                        lines[i] = ln.Remove(ws, 1);
                        if (selLen == 0 && selStart > lineStart + ws) selStart--;
                    }
                }
            }
            string newBlock = string.Join("\n", lines);
            // If nothing changed, the method returns early, leaving the text and the selection
            // untouched.
            if (newBlock == oldBlock) return;
            // Only the affected line range is replaced through SelectedText; the whole Text
            // property is not reassigned.
            tb.Select(lineStart, lineEnd - lineStart);
            tb.SelectedText = newBlock;
            // An empty selection gets its adjusted caret back. Otherwise the whole rewritten block
            // is selected, so pressing the command again acts on the same lines.
            if (selLen == 0)
                tb.Select(selStart, 0);
            else
                tb.Select(lineStart, newBlock.Length);
        }

        /// <summary>
        /// Only tabs recorded in _tabPath are saved; other tabs are ignored.
        /// </summary>
        void SaveCurrent()
        {
            TabPage p = _centerTabs.SelectedTab;
            if (p != null && _tabPath.ContainsKey(p)) SaveDocument(p);
        }

        /// <summary>
        /// Returns true only after the bytes are written and the tab state is updated. A refusal, a
        /// cancelled dialog or any exception returns false.
        /// </summary>
        bool SaveDocument(TabPage page)
        {
            string path = _tabPath[page];
            RichTextBox tb = _tabEditor[page].TextBox;
            // Saving is blocked when an existing file's encoding still needs confirmation. The
            // user is told to reopen the file with the correct encoding first.
            if (path != null && _diskState[page].EncodingNeedsConfirmation)
            {
                MessageBox.Show(this, "当前文件编码无法确认或不能无损往返。请先点击底部编码，选择正确编码重新打开后再保存。", "保存保护");
                return false;
            }
            try
            {
                // An untitled tab has a null path and gets a Save dialog. The chosen name is
                // checked case-insensitively against every tab's path. This tab's own entry is
                // still null, so it cannot match itself.
                if (path == null)
                {
                    using (var sfd = new SaveFileDialog { Title = "保存未命名文档", InitialDirectory = _curPath, FileName = "未命名.txt", DefaultExt = "txt", Filter = "文本文档 (*.txt)|*.txt|所有文件 (*.*)|*.*", RestoreDirectory = true })
                    {
                        if (sfd.ShowDialog(this) != DialogResult.OK) return false;
                        path = sfd.FileName;
                    }
                    foreach (string existing in _tabPath.Values)
                        if (string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(this, "该文件已在其他标签中打开，请选择其他文件名。");
                            return false;
                        }
                }
                // EncodingAnsi saves as code page 936, EncodingUtf8 as UTF-8 without a BOM, and any
                // other value keeps the tab's own encoding.
                System.Text.Encoding enc = _cfg.SaveEncoding == ConfigManager.EncodingAnsi ? System.Text.Encoding.GetEncoding(936) : _cfg.SaveEncoding == ConfigManager.EncodingUtf8 ? new System.Text.UTF8Encoding(false) : _tabEncoding[page];
                // Encodings returned by Encoding.GetEncoding are read-only, and setting a fallback
                // on one throws. Cloning gives a writable copy. The exception fallback makes
                // characters the encoding cannot represent raise an error, which the catch turns
                // into a "save failed" message, instead of writing replacement characters.
                enc = (System.Text.Encoding)enc.Clone();
                enc.EncoderFallback = System.Text.EncoderFallback.ExceptionFallback;
                byte[] preamble = enc.GetPreamble();
                string text = tb.Text;
                // The buffer holds the preamble followed by the encoded text. A BOM-less
                // UTF8Encoding has an empty preamble, so the array is just the text bytes.
                byte[] data = new byte[preamble.Length + enc.GetByteCount(text)];
                preamble.CopyTo(data, 0); enc.GetBytes(text, 0, text.Length, data, preamble.Length);
                // The digest is taken from the exact bytes being written and is kept in the tab's
                // new disk state.
                string digest = DiskDigest(data);
                // The file is written before any tab state changes, so a failed write leaves path,
                // encoding and dirty flag as they were. The tab then keeps the cloned encoding,
                // including its exception fallback.
                File.WriteAllBytes(path, data); _tabEncoding[page] = enc;
                _tabPath[page] = path;
                _tabEditor[page].DocumentPath = path;
                _diskState[page] = new DocumentDiskState(digest);
                _tabDirty[page] = false; tb.Modified = false;
                page.Text = Path.GetFileName(path);
                UpdateStatus();
                return true;
            }
            catch (Exception ex) { MessageBox.Show(this, "保存失败: " + ex.Message); return false; }
        }

        /// <summary>
        /// Opens the in-document search panel only when an editor is active; ReplaceEditor does the
        /// same in replace mode.
        /// </summary>
        void FindEditor()
        {
            if (CurEditor != null) ShowDocumentSearch(false);
        }

        void ReplaceEditor()
        {
            if (CurEditor != null) ShowDocumentSearch(true);
        }

        void GotoLineEditor()
        {
            if (CurEditor == null) return;
            GotoDlg();
        }

        /// <summary>
        /// Shows a one-field dialog, prefilled with the current selection, and finds the next match
        /// when OK is pressed.
        /// </summary>
        void FindDlg()
        {
            using (Form dlg = new Form { Text = "查找", Size = new Size(380, 100), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                TextBox txt = new TextBox { Location = new Point(60, 12), Width = 250, Text = CurTextBox.SelectedText };
                Button btn = new Button { Text = "下一个", DialogResult = DialogResult.OK, Location = new Point(305, 10), Width = 65 };
                dlg.Controls.Add(new Label { Text = "查找:", Location = new Point(10, 14), AutoSize = true });
                dlg.Controls.Add(txt);
                dlg.Controls.Add(btn);
                dlg.AcceptButton = btn;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The case-insensitive search starts after the current selection, so repeated
                    // use moves forward. If nothing is found there, it searches again from index
                    // 0, wrapping around the text.
                    int idx = CurTextBox.Text.IndexOf(txt.Text, CurTextBox.SelectionStart + CurTextBox.SelectionLength, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) idx = CurTextBox.Text.IndexOf(txt.Text, 0, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0) { CurTextBox.Select(idx, txt.Text.Length); CurTextBox.ScrollToCaret(); }
                    else MessageBox.Show("未找到");
                }
            }
        }

        /// <summary>
        /// The dialog has no OK button; both buttons act directly on the current text box while the
        /// dialog stays open.
        /// </summary>
        void ReplaceDlg()
        {
            using (Form dlg = new Form { Text = "替换", Size = new Size(380, 170), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                TextBox t1 = new TextBox { Location = new Point(60, 12), Width = 250 };
                TextBox t2 = new TextBox { Location = new Point(60, 42), Width = 250 };
                Button btnR = new Button { Text = "替换下一个", Location = new Point(10, 72), Width = 100 };
                Button btnA = new Button { Text = "全部替换", Location = new Point(120, 72), Width = 100 };
                btnR.Click += (s, e) => {
                    // Replace only when the selection is the current match of a non-empty search.
                    // After the assignment the caret sits at the end of the inserted text, so the
                    // next search starts past it.
                    if (t1.Text.Length > 0 && CurTextBox.SelectedText.Equals(t1.Text, StringComparison.OrdinalIgnoreCase)) CurTextBox.SelectedText = t2.Text;
                    int idx = CurTextBox.Text.IndexOf(t1.Text, CurTextBox.SelectionStart, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0) { CurTextBox.Select(idx, t1.Text.Length); CurTextBox.ScrollToCaret(); }
                };
                // Replace All uses string.Replace, which is ordinal and case-sensitive, unlike the
                // case-insensitive next-match search. It also reassigns the whole Text.
                btnA.Click += (s, e) => { if (t1.Text.Length > 0) CurTextBox.Text = CurTextBox.Text.Replace(t1.Text, t2.Text); };
                dlg.Controls.AddRange(new Control[] {
                    new Label { Text = "查找:", Location = new Point(10, 14), AutoSize = true }, t1,
                    new Label { Text = "替换:", Location = new Point(10, 44), AutoSize = true }, t2,
                    btnR, btnA
                });
                dlg.ShowDialog();
            }
        }

        void GotoDlg()
        {
            using (Form dlg = new Form { Text = "转到行", Size = new Size(220, 90), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                TextBox txt = new TextBox { Location = new Point(50, 10), Width = 140 };
                Button btn = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(120, 40), Width = 70 };
                dlg.Controls.Add(new Label { Text = "行号:", Location = new Point(10, 14), AutoSize = true });
                dlg.Controls.Add(txt);
                dlg.Controls.Add(btn);
                dlg.AcceptButton = btn;
                // Accepts only an integer from 1 up to the box's line count. Anything else closes
                // the dialog without moving the caret.
                if (dlg.ShowDialog() == DialogResult.OK && int.TryParse(txt.Text, out int ln) && ln >= 1 && ln <= CurTextBox.Lines.Length)
                {
                    // The typed line number is 1-based, while GetFirstCharIndexFromLine is
                    // 0-based.
                    int idx = CurTextBox.GetFirstCharIndexFromLine(ln - 1);
                    CurTextBox.Select(idx, 0); CurTextBox.ScrollToCaret();
                }
            }
        }

        /// <summary>
        /// Hiding just collapses panel 2; showing goes through ShowOutline so the width is set.
        /// </summary>
        void ToggleOutline() {
            if (_rightSplit.Panel2Collapsed) ShowOutline();
            else _rightSplit.Panel2Collapsed = true;
        }

        void ShowOutline() {
            if (!_rightSplit.Panel2Collapsed) return;
            _rightSplit.Panel2Collapsed = false;
            try {
                // Aims for an outline panel about 340 pixels wide; for example, a split width of
                // 1000 gives a SplitterDistance of 660. The value is applied only inside both
                // minimum sizes, and any exception is ignored so the panel still appears.
                int width = _rightSplit.Width - 340;
                if (width > _rightSplit.Panel1MinSize && width < _rightSplit.Width - _rightSplit.Panel2MinSize)
                    _rightSplit.SplitterDistance = width;
            } catch { }
        }

        /// <summary>
        /// Merges bursts of calls into one deferred update. For example, ten keystrokes before the
        /// message loop runs produce one UpdateEditorStatus call, with stats true if any of them
        /// changed the text.
        /// </summary>
        void QueueEditorStatus(bool textChanged)
        {
            _editorStatusDirty = true;
            _editorStatsDirty |= textChanged;
            // Without a window handle, or after disposal, nothing is posted, but the flags stay
            // set for a later call.
            if (_editorStatusQueued || !IsHandleCreated || IsDisposed) return;
            _editorStatusQueued = true;
            BeginInvoke((MethodInvoker)(() =>
            {
                // The queued flag is cleared first, so changes made during the update can queue
                // another one.
                _editorStatusQueued = false;
                if (IsDisposed || !_editorStatusDirty || CurEditor == null) return;
                bool stats = _editorStatsDirty;
                _editorStatusDirty = _editorStatsDirty = false;
                UpdateEditorStatus(CurEditor, stats);
            }));
        }

        /// <summary>
        /// Skips the assignment when the text is already the same, so repeated refreshes leave the
        /// label alone.
        /// </summary>
        static void SetStatusText(ToolStripStatusLabel label, string text)
        {
            if (label.Text != text) label.Text = text;
        }

        /// <summary>
        /// With stats false, only line and column are refreshed. With stats true, the path,
        /// encoding, counts and byte size are refreshed as well.
        /// </summary>
        void UpdateEditorStatus(EditorBox editor, bool stats)
        {
            _status.SuspendLayout();
            try
            {
                SetStatusText(_lblSel, "行:" + editor.CurrentLine + " 列:" + editor.CurrentCol);
                // This early return still passes through finally, so ResumeLayout always runs.
                if (!stats) return;
                TabPage p = _centerTabs.SelectedTab;
                SetStatusText(_lblItems, "📝 " + (_tabPath[p] ?? "未命名"));
                string t = editor.TextBox.Text;
                int lineCount = 1;
                for (int i = 0; i < t.Length; i++)
                    if (t[i] == '\n' || t[i] == '\r' && (i + 1 == t.Length || t[i + 1] != '\n')) lineCount++;
                System.Text.Encoding encoding = _tabEncoding[p];
                bool hasDiskState = _diskState.ContainsKey(p);
                SetStatusText(_lblEncoding, EncodingLabel(encoding));
                // The encoding label is clickable only for tabs that have a disk state.
                _lblEncoding.IsLink = hasDiskState;
                _lblEncoding.Visible = true;
                // A fresh encoding for the same code page counts the text bytes, keeping the
                // default fallback rather than the save path's exception fallback. The tab
                // encoding's preamble length is added, which is 0 for a BOM-less tab.
                long bytes = System.Text.Encoding.GetEncoding(encoding.CodePage).GetByteCount(t) + encoding.GetPreamble().Length;
                SetStatusText(_lblSize, "字符:" + t.Length + "  总行数:" + lineCount + "  文本大小:" + FormatSize(bytes));
            }
            finally
            {
                _status.ResumeLayout();
            }
        }

        /// <summary>
        /// Does a full refresh directly, so any pending queued refresh is cleared first.
        /// </summary>
        void UpdateStatus()
        {
            _editorStatusDirty = _editorStatsDirty = false;
            EditorBox editor = CurEditor;
            if (editor != null) { UpdateEditorStatus(editor, true); return; }
            // With no active editor, the status bar describes the file list instead, and the
            // encoding label is hidden.
            _lblEncoding.Visible = false;
            int cnt = _fileList.Items.Count;
            int sel = _fileList.SelectedItems.Count;
            // 文件夹总大小
            long totalSize = _folderTotalSize;
            // 选中文件总大小
            long selSize = 0;
            foreach (ListViewItem item in _fileList.SelectedItems) {
                string path = item.Tag as string;
                // Each item's Tag is read as a path. Folders and non-string tags fail File.Exists
                // and add nothing, and errors reading a file's length are ignored.
                if (File.Exists(path)) { try { selSize += new FileInfo(path).Length; } catch { } }
            }
            _lblItems.Text = cnt + " 个项目";
            _lblSel.Text = sel > 0 ? "选中 " + sel + " 个项目" : "";
            // The selected files' size takes priority over the folder total; if both are zero, the
            // label is blank.
            if (selSize > 0)
                _lblSize.Text = FormatSize(selSize);
            else if (totalSize > 0)
                _lblSize.Text = FormatSize(totalSize);
            else
                _lblSize.Text = "";
        }

        /// <summary>
        /// The add and delete buttons change _cfg.ServerList immediately, even if the dialog is
        /// later cancelled. Only the current-directory text is applied on OK.
        /// </summary>
        void ShowServerDialog()
        {
            using (Form dlg = new Form { Text = "服务端设置", ClientSize = new Size(480, 250), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                TextBox txt = new TextBox { Location = new Point(10, 35), Width = 390, Text = _cfg.CurServerDir };
                Button btnBrowse = new Button { Text = "浏览...", Location = new Point(410, 33), Width = 60 };
                btnBrowse.Click += (s, e) => {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                        if (fbd.ShowDialog() == DialogResult.OK) txt.Text = fbd.SelectedPath;
                    }
                };
                ListBox lb = new ListBox { Location = new Point(10, 75), Width = 460, Height = 130 };
                foreach (string srv in _cfg.ServerList) lb.Items.Add(srv);
                // Double-clicking an entry copies it into the text box and closes the dialog with
                // OK.
                lb.DoubleClick += (s, e) => { if (lb.SelectedIndex >= 0) { txt.Text = (string)lb.SelectedItem; dlg.DialogResult = DialogResult.OK; } };
                Button btnAdd = new Button { Text = "添加", Location = new Point(10, 215), Width = 60 };
                btnAdd.Click += (s, e) => {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog()) {
                        if (fbd.ShowDialog() == DialogResult.OK) {
                            lb.Items.Add(fbd.SelectedPath);
                            _cfg.ServerList.Add(fbd.SelectedPath);
                        }
                    }
                };
                Button btnDel = new Button { Text = "删除", Location = new Point(80, 215), Width = 60 };
                btnDel.Click += (s, e) => {
                    if (lb.SelectedIndex >= 0) {
                        // The config list and the list box are filled in the same order, so the
                        // same index removes the matching entry from both.
                        _cfg.ServerList.RemoveAt(lb.SelectedIndex);
                        lb.Items.RemoveAt(lb.SelectedIndex);
                    }
                };
                Button btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(330, 215), Width = 70 };
                Button btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(410, 215), Width = 60 };
                dlg.Controls.AddRange(new Control[] {
                    new Label { Text = "当前服务端目录:", Location = new Point(10, 15), AutoSize = true },
                    txt, btnBrowse, lb, btnAdd, btnDel, btnOk, btnCancel
                });
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // The version root is resolved before and after the directory changes. A
                    // pending goto search is cancelled only when the roots differ, with null
                    // compared as empty.
                    string oldVersion = ResolveSelectedVersionRoot(_cfg.CurServerDir);
                    _cfg.CurServerDir = txt.Text;
                    RememberVersionSelection();
                    string newVersion = ResolveSelectedVersionRoot(_cfg.CurServerDir) ?? "";
                    if (!SamePath(oldVersion ?? "", newVersion)) CancelGotoSearch();
                    _oftenVersionDirectory.Text = newVersion;
                    _variableDirectory.Text = newVersion;
                    StartDropRateCheck(false);
                    Navigate(_cfg.CurServerDir);
                }
            }
        }

        void OpenServerDir()
        {
            // Navigates only when a server directory is set and exists; otherwise the user is
            // asked to set one first.
            if (!string.IsNullOrEmpty(_cfg.CurServerDir) && Directory.Exists(_cfg.CurServerDir))
            {
                StartDropRateCheck(false);
                Navigate(_cfg.CurServerDir);
            }
            else
                MessageBox.Show("请先设置服务端目录");
        }

        /// <summary>
        /// Replaces the selection with the chosen numeric code, formatted in the invariant culture.
        /// Focus returns to the editor even when the dialog is cancelled.
        /// </summary>
        internal void InsertEngineColor()
        {
            RichTextBox tb = CurTextBox;
            if (tb == null || tb.ReadOnly) return;
            using (EnginePalette dialog = new EnginePalette())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    tb.SelectedText = dialog.SelectedCode.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            tb.Focus();
        }

        void ShowKeyboardShortcuts()
        {
            // The shortcut list is fixed text and is not built from the actual key bindings.
            MessageBox.Show(this,
                "编辑区\nF1　查看命令、变量或触发标签说明\nF2　插入片段\nF3　跳转到文件或脚本段\nF4　跳转 GOTO 标签或 NPC 对话链接\nF5 / F6　屏蔽 / 取消屏蔽（未选中时操作当前行）\nF7　用变量括号包裹选中文字\nCtrl+D　复制当前行到下一行\nCtrl+E　插入标签\nCtrl+W　插入颜色编号\nCtrl+、（反斜杠键）　启用 / 停用输入转换\nAlt+拖动　矩形选择\nCtrl+F / Ctrl+H / Ctrl+G　查找 / 替换 / 转到行\nCtrl+Z / Ctrl+Y　撤销 / 重做\nCtrl+X / Ctrl+C / Ctrl+V　剪切 / 复制 / 粘贴\nCtrl+A　全选\nTab / Enter　接受命令补全\n\n文件操作\nCtrl+O / Ctrl+S　打开 / 保存\nF2（文件列表）　重命名\nAlt+F4　关闭窗口",
                "快捷键说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Both images are disposed by the using blocks after ShowDialog returns, when the picture
        /// boxes no longer need them.
        /// </summary>
        void ShowSponsor()
        {
            using (Form dialog = new Form { Text = "赞助作者", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(428, 298),
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi })
            using (Image wechat = LoadSponsorImage("SponsorWeChat.png"))
            using (Image alipay = LoadSponsorImage("SponsorAlipay.png"))
            {
                TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(14, 12, 14, 8) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            row.Controls.Add(SponsorCard("微信支付", Color.FromArgb(7, 193, 96), wechat), 0, 0);
            row.Controls.Add(SponsorCard("支付宝", Color.FromArgb(22, 119, 255), alipay), 1, 0);
            LinkLabel close = new LinkLabel { Text = "点击这里返回", LinkColor = Color.Red, TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom, Height = 40 };
            close.LinkClicked += (sender, e) => dialog.Close();
            // KeyPreview lets the form see Escape before the focused child control handles it.
            dialog.KeyPreview = true;
            dialog.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Escape) dialog.Close(); };
            Label note = new Label { Text = "转账时请备注你的QQ号，方便记录我发表新工具时私发给你！", ForeColor = Color.Blue,
                TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Bottom, Height = 26 };
            dialog.Controls.Add(row);
            dialog.Controls.Add(close);
            dialog.Controls.Add(note);
            dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Image.FromStream needs its stream to stay open for the image's lifetime. Copying into a
        /// new Bitmap lets the image outlive the resource stream, which is disposed here.
        /// </summary>
        static Image LoadSponsorImage(string name)
        {
            using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream(name))
            using (Image image = Image.FromStream(s))
                return new Bitmap(image);
        }

        /// <summary>
        /// Builds a colored panel with the name label docked at the top and the image filling the
        /// rest, zoomed to keep its aspect ratio.
        /// </summary>
        static Control SponsorCard(string name, Color color, Image image)
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = color, Margin = new Padding(8, 0, 8, 0), Padding = new Padding(8, 0, 8, 8) };
            panel.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = name + "二维码" });
            panel.Controls.Add(new Label { Text = name, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top, Height = 33 });
            return panel;

        }

        static string AboutText()
        {
            string buildDate = "未记录";
            // A missing resource gives a null stream, which using accepts, so the default
            // placeholder text remains.
            using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("BuildDate.txt"))
            if (stream != null) using (StreamReader reader = new StreamReader(stream)) buildDate = reader.ReadToEnd().Trim();
            return "zalderix V2.7.10 AI版\n最后更新日期：" + buildDate +
                "\n\n主要功能\n• 版本选择、目录自动刷新、常用文件与磁盘搜索\n• 多标签编辑、语法高亮、大纲、命令补全与 F1 帮助\n• 查找替换、矩形编辑、中文标点转换、标签／片段／命令录入\n• F3 文件跳转、F4 标签与 NPC 链接跳转、配置文本参数提示\n• 可视刷怪、变量与编号占用查询、整版脚本检查与爆率括号检查";
        }

        void ShowAbout()
        {
            MessageBox.Show(this, AboutText(), "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void MainForm_FormClosing(object s, FormClosingEventArgs e)
        {
            // Every tab with a path must confirm closing; the first refusal cancels the close and
            // stops the loop.
            foreach (TabPage page in _centerTabs.TabPages)
                if (_tabPath.ContainsKey(page) && !ConfirmDocumentClose(page)) { e.Cancel = true; return; }
            // Settings are saved with the current size and window state. A failure only warns and
            // does not stop the close.
            try { _cfg.Save(Width, Height, (int)WindowState); }
            catch (Exception ex) { MessageBox.Show(this, "设置未能保存：" + ex.Message, "保存设置", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // The prepared update is started only when closing goes ahead. If starting it throws,
            // the close is cancelled, and _preparedUpdate stays set because it is cleared only
            // after a successful start.
            if (_preparedUpdate == null || e.Cancel) return;
            try { UpdateInstaller.Start(_preparedUpdate); _preparedUpdate = null; }
            catch (Exception ex) { e.Cancel = true; MessageBox.Show(this, "未能开始更新：" + ex.Message, "在线更新", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
