/*
 * Implements a modeless find-and-replace tool window for the main form's active editor, plus small
 * nested data holders the main form uses for decoding, disk tracking, directory pinning, sync
 * rows, table tidying, snippets and the AI script assistant. The search window builds one shared
 * panel of controls and moves it between a find tab and a replace tab. Each button becomes an
 * action code passed to Run. Run compiles the query into a Regex with a timeout and finds or
 * replaces matches in the current editor's RichTextBox through Locate and NormalizeReplacement. It
 * also remembers where a zero-length match was last selected, so the next step moves past it
 * instead of finding it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        private sealed partial class DocumentSearchWindow : Form
        {
            /// <summary>
            /// Every control is placed on the single body panel, which starts on the first tab and
            /// is re-parented by LayoutPage; the buttons map to Run codes -1 (previous), 1 (next),
            /// 2 (replace current) and 3 (replace all).
            /// </summary>
            public DocumentSearchWindow(MainForm owner)
            {
                this.owner = owner;
                FormBorderStyle = FormBorderStyle.FixedToolWindow;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                // KeyPreview lets the KeyDown handler below see Escape even while a text box has
                // focus.
                KeyPreview = true;
                Text = "内容查找替换";
                Font = new Font("Microsoft YaHei UI", 9F);
                AutoScaleMode = AutoScaleMode.Dpi;
                ClientSize = new Size(460, 223);
                Padding = new Padding(8);

                tabs.Dock = DockStyle.Fill;
                tabs.Padding = new Point(18, 5);
                tabs.TabPages.Add("查找");
                tabs.TabPages.Add("替换");
                Controls.Add(tabs);

                body.Dock = DockStyle.Fill;
                body.BackColor = SystemColors.Control;
                body.ForeColor = SystemColors.ControlText;
                Place(new Label(), "查找内容", 12, 16, 70, 22);
                Place(query, "", 88, 11, 332, 24);
                Place(replaceLabel, "替换为：", 12, 47, 58, 22);
                Place(replacement, "", 88, 43, 332, 24);
                Place(regex, "正则表达式", 88, 71, 105, 24);
                Place(wrap, "循环查找", 203, 71, 100, 24);
                wrap.Checked = true;
                status.ForeColor = SystemColors.ControlText;
                Place(prev, "上一个", 12, 102, 93, 30);
                Place(next, "下一个", 114, 102, 93, 30);
                Place(current, "替换当前", 216, 102, 93, 30);
                Place(all, "全部替换", 318, 102, 102, 30);
                Place(status, "", 12, 153, 408, 21);
                replacementHint.ForeColor = status.ForeColor;
                Place(replacementHint, "替换：$1 或 \\1 引用分组，\\n 换行，\\t 制表", 12, 134, 408, 20);
                tabs.TabPages[0].Controls.Add(body);
                // Switching tabs moves the shared panel onto the newly selected page and refocuses
                // the query.
                tabs.SelectedIndexChanged += delegate { LayoutPage(); FocusQuery(); };
                LayoutPage();

                prev.Click += delegate { Run(-1); };
                next.Click += delegate { Run(1); };
                current.Click += delegate { Run(2); };
                all.Click += delegate { Run(3); };
                // Editing the query or toggling regex mode clears the remembered zero-length
                // match, because it was found with the old pattern.
                query.TextChanged += delegate { Forget(); status.Text = ""; };
                regex.CheckedChanged += delegate { Forget(); status.Text = ""; UpdateReplacementHint(); };
                KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // SuppressKeyPress keeps Escape from reaching the focused control before the
                    // window closes.
                    if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
                };
            }

            /// <summary>
            /// Centers the window on the part of the owner inside its screen's working area, or on
            /// the whole working area when the owner lies outside it, then clamps. Example: working
            /// area 0..1920, owner at x=1800 and 400 wide, window 476 wide: anchor is 1800..1920, x
            /// = 1800 + (120-476)/2 = 1622, clamped to 1920-476 = 1444. Math.Max is applied last,
            /// so the left and top edges win when the window is larger than the area.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                Rectangle area = Screen.FromControl(owner).WorkingArea, anchor = Rectangle.Intersect(owner.Bounds, area);
                if (anchor.IsEmpty) anchor = area;
                int x = anchor.Left + (anchor.Width - Width) / 2, y = anchor.Top + (anchor.Height - Height) / 2;
                Location = new Point(
                    Math.Max(area.Left, Math.Min(x, area.Right - Width)),
                    Math.Max(area.Top, Math.Min(y, area.Bottom - Height)));
            }

            /// <summary>
            /// Bounds are in body's coordinates, and every control ends up on body rather than
            /// directly on a tab page.
            /// </summary>
            private void Place(Control c, string caption, int x, int y, int w, int h)
            {
                c.Text = caption;
                c.SetBounds(x, y, w, h);
                body.Controls.Add(c);
            }

            /// <summary>
            /// Ctrl+F and Ctrl+H switch to the find or replace tab while this window has focus, and
            /// the key is consumed so the focused control never gets it.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                if (keyData == (Keys.F | Keys.Control) || keyData == (Keys.H | Keys.Control))
                {
                    SetMode(keyData == (Keys.H | Keys.Control));
                    FocusQuery();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            public void SetMode(bool replace)
            {
                tabs.SelectedIndex = replace ? 1 : 0;
                LayoutPage();
            }

            /// <summary>
            /// Adding body to the selected page takes it off the other page, since a control has
            /// one parent. In find mode the replacement row and the two replace buttons are hidden,
            /// and the option and navigation rows move up 32 pixels. Enter triggers next in find
            /// mode and replace-current in replace mode.
            /// </summary>
            private void LayoutPage()
            {
                if (tabs.SelectedTab == null) return;
                bool replaceMode = tabs.SelectedIndex == 1;
                tabs.SelectedTab.Controls.Add(body);
                current.Visible = all.Visible = replacement.Visible = replaceLabel.Visible = replaceMode;
                int up = replaceMode ? 0 : 32;
                regex.Top = wrap.Top = 71 - up;
                prev.Top = next.Top = 102 - up;
                UpdateReplacementHint();
                AcceptButton = replaceMode ? current : next;
                status.Text = "";
            }

            public void FocusQuery()
            {
                query.Focus();
                query.SelectAll();
            }

            /// <summary>
            /// After this, tryCurrent in Run stays false until RememberZero records a new empty
            /// match.
            /// </summary>
            private void Forget()
            {
                lastBox = null;
                lastText = null;
            }

            /// <summary>
            /// Scans every match from the start of the text and picks one relative to the selection
            /// [start, start+length). Exact mode returns only a match covering exactly that range
            /// and stops once matches begin past start. Forward mode returns the first match at or
            /// after the selection end. Backward mode keeps the last match ending at or before
            /// start. skipZero ignores an empty match at start, so repeated steps advance.
            /// </summary>
            private static Match Locate(Regex pattern, string text, int start, int length,
                bool backwards, bool cycle, bool skipZero, bool exact)
            {
                Match previous = null, furthest = null;
                for (Match hit = pattern.Match(text); hit.Success; hit = hit.NextMatch())
                {
                    if (exact)
                    {
                        if (hit.Index == start && hit.Length == length) return hit;
                        if (hit.Index > start) break;
                        continue;
                    }
                    if (skipZero && hit.Index == start && hit.Length == 0) continue;
                    if (backwards)
                    {
                        // Example: pattern abc in abcabc with the second abc selected (start 3):
                        // the match at 0 ends at 3 and becomes previous, the match at 3 ends past
                        // start and breaks the loop, so 0 is returned; with cycle and nothing
                        // before start, the scan runs on and furthest ends as the last match.
                        if (hit.Index + hit.Length <= start) previous = hit;
                        else if (previous != null || !cycle) break;
                        furthest = hit;
                    }
                    else
                    {
                        // Same selection going forward: neither 0 nor 3 is at or past 6, so with
                        // cycle the first match in the text, at 0, is the wrap-around result.
                        if (hit.Index >= start + length) return hit;
                        if (furthest == null) furthest = hit;
                    }
                }
                // Forward mode never sets previous, so only the wrap-around match or null can come
                // back.
                return previous ?? (cycle ? furthest : null);
            }

            /// <summary>
            /// The regex hint shows only in replace mode with regex on, and the status label moves
            /// to sit below whichever rows are visible.
            /// </summary>
            private void UpdateReplacementHint()
            {
                bool visible = tabs.SelectedIndex == 1 && regex.Checked;
                replacementHint.Visible = visible;
                status.Top = visible ? 153 : tabs.SelectedIndex == 1 ? 141 : 109;
            }

            /// <summary>
            /// Turns the user's replacement syntax into a .NET substitution string and throws
            /// ArgumentException, whose message Run shows as-is, for references to groups the
            /// pattern lacks. $ references are checked but copied unchanged, while backslash
            /// escapes are rewritten. Example: \1-\t becomes ${1}- followed by a tab character,
            /// provided group 1 exists.
            /// </summary>
            private static string NormalizeReplacement(Regex pattern, string template)
            {
                StringBuilder sb = new StringBuilder(template.Length);
                for (int i = 0; i < template.Length; i++)
                {
                    char c = template[i];
                    if (c == '$' && i + 1 < template.Length)
                    {
                        // $$ already means a literal dollar in .NET, so both characters are copied
                        // and skipped.
                        if (template[i + 1] == '$') { sb.Append("$$"); i++; continue; }
                        // A dollar before a backslash becomes an escaped literal dollar; i is not
                        // advanced, so the backslash is handled as an escape on the next pass.
                        if (template[i + 1] == '\\') { sb.Append("$$"); continue; }
                        int end = i + 1;
                        while (end < template.Length && template[end] >= '0' && template[end] <= '9') end++;
                        if (end > i + 1)
                        {
                            string digits = template.Substring(i + 1, end - i - 1);
                            int group;
                            // A digit run too long for int fails TryParse and is reported like a
                            // missing group; GroupNameFromNumber returns an empty string for a
                            // number with no group.
                            if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out group)
                                || pattern.GroupNameFromNumber(group).Length == 0)
                                throw new ArgumentException("查找表达式中没有捕获组 " + digits + "。");
                        }
                        else if (template[i + 1] == '{')
                        {
                            int close = template.IndexOf('}', i + 2);
                            // Without a closing brace, or with an empty name, nothing is checked
                            // and the text is copied as typed.
                            if (close >= 0)
                            {
                                string name = template.Substring(i + 2, close - i - 2);
                                if (name.Length != 0 && pattern.GroupNumberFromName(name) < 0)
                                    throw new ArgumentException("查找表达式中没有捕获组 " + name + "。");
                            }
                        }
                    }
                    // Reached by every non-backslash character, including a $ just checked, and by
                    // a backslash that ends the template, which is kept literally.
                    if (c != '\\' || i + 1 == template.Length) { sb.Append(c); continue; }
                    char e = template[i + 1];
                    // A doubled backslash yields one backslash, which .NET replacement strings
                    // treat as literal text.
                    if (e == '\\') { sb.Append('\\'); i++; continue; }
                    if (e == 'n') { sb.Append('\n'); i++; continue; }
                    if (e == 'r') { sb.Append('\r'); i++; continue; }
                    if (e == 't') { sb.Append('\t'); i++; continue; }
                    int tail = i + 1;
                    while (tail < template.Length && template[tail] >= '0' && template[tail] <= '9') tail++;
                    // A backslash before any other non-digit is kept as typed, and the next
                    // character is processed normally.
                    if (tail == i + 1) { sb.Append(c); continue; }
                    string text = template.Substring(i + 1, tail - i - 1);
                    int whole;
                    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out whole)
                        || pattern.GroupNameFromNumber(whole).Length == 0)
                        throw new ArgumentException("查找表达式中没有捕获组 " + text + "。");
                    // Braces keep the whole digit run as one group number, so \12 means group 12
                    // rather than group 1 followed by 2; i then moves to the last digit.
                    sb.Append("${")
                      .Append(whole.ToString(CultureInfo.InvariantCulture))
                      .Append('}');
                    i = tail - 1;
                }
                return sb.ToString();
            }

            /// <summary>
            /// Runs one button action on the current editor and reports every outcome, including
            /// errors, through the status label instead of throwing.
            /// </summary>
            private void Run(int action)
            {
                EditorBox box = owner._centerTabs.SelectedTab == null ? null : owner.CurEditor;
                if (box == null) { status.Text = "当前没有可搜索的文档。"; return; }
                RichTextBox rich = box.TextBox;
                if (query.TextLength == 0) { status.Text = "请输入查找内容。"; return; }
                if (action >= 2 && rich.ReadOnly) { status.Text = "当前文档只读。"; return; }
                try
                {
                    // Plain text is escaped and matched case-insensitively, while regex mode keeps
                    // the user's pattern case-sensitive. The 250 ms timeout bounds matching so
                    // that a runaway pattern ends in RegexMatchTimeoutException.
                    Regex pattern = new Regex(
                        regex.Checked ? query.Text : Regex.Escape(query.Text),
                        regex.Checked ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(250));
                    bool useRegex = regex.Checked;
                    string template = replacement.Text;
                    // Normalization errors are caught here so the message naming the missing group
                    // is shown instead of the generic one below.
                    if (action >= 2 && useRegex)
                    {
                        try { template = NormalizeReplacement(pattern, template); }
                        catch (ArgumentException e) { status.Text = e.Message; return; }
                    }

                    string text = rich.Text;
                    int start = rich.SelectionStart, length = rich.SelectionLength;
                    // True when the caret sits where the last zero-length match was selected, in
                    // the same text box with unchanged text; that empty match is then skipped when
                    // searching, or treated as the current match when replacing.
                    bool tryCurrent = length == 0 && lastBox != null && lastBox.Target == rich
                        && zeroIndex == start && lastText == text;
                    if (action == 3)
                    {
                        int count = 0;
                        // In plain mode the evaluator returns the template unchanged, so $ and
                        // backslashes are inserted literally; only regex mode expands
                        // substitutions through Match.Result.
                        string result = pattern.Replace(text, delegate(Match hit) {
                            count++;
                            return useRegex ? hit.Result(template) : template;
                        });
                        // The whole text is replaced through the selection only when something
                        // changed, so an unchanged document is not touched.
                        if (result != text) { rich.Select(0, rich.TextLength); rich.SelectedText = result; }
                        Forget();
                        status.Text = "替换了 " + count + " 处。";
                        return;
                    }

                    Match found = null;
                    if (action == 2)
                    {
                        // A selection, or a remembered empty match, is replaced only if it is
                        // exactly a match; otherwise the next match after it is found and
                        // replaced.
                        if (length != 0 || tryCurrent)
                            found = Locate(pattern, text, start, length, false, false, false, true);
                        if (found == null)
                            found = Locate(pattern, text, start, length, false, wrap.Checked, tryCurrent, false);
                        if (found == null) { status.Text = "没有更多匹配。"; return; }
                    }

                    if (found != null)
                    {
                        string replaced = useRegex ? found.Result(template) : template;
                        rich.Select(found.Index, found.Length);
                        // When the replacement equals the match, the text is left alone and the
                        // caret just moves past it.
                        if (found.Value != replaced) rich.SelectedText = replaced;
                        else rich.Select(found.Index + found.Length, 0);
                        Forget();
                        // A replaced empty match has its new position remembered, so the lookup
                        // below skips it rather than landing on the same spot again.
                        if (found.Length == 0) RememberZero(rich, rich.Text);
                        status.Text = "已替换当前匹配。";
                        start = rich.SelectionStart;
                        length = rich.SelectionLength;
                        // lastBox is non-null here only when RememberZero just ran, which turns on
                        // skipZero for this lookup.
                        found = Locate(pattern, rich.Text, start, length, false, wrap.Checked, lastBox != null, false);
                        // With no further match the caret stays after the replacement, and the
                        // replaced message remains.
                        if (found == null) { Forget(); return; }
                        // Refreshes text so that RememberZero below records the content after the
                        // replacement.
                        text = rich.Text;
                    }
                    else
                    {
                        found = Locate(pattern, text, start, length, action < 0, wrap.Checked, tryCurrent, false);
                        if (found == null) { status.Text = "没有更多匹配。"; return; }
                        status.Text = "已找到匹配。";
                    }

                    rich.Select(found.Index, found.Length);
                    box.ScrollToSearchMatch(found.Index);
                    Forget();
                    // An empty match is recorded so the next step from this caret skips past it.
                    if (found.Length == 0) RememberZero(rich, text);
                }
                catch (RegexMatchTimeoutException)
                {
                    status.Text = "匹配超时，请简化正则表达式。";
                }
                catch (ArgumentException)
                {
                    // Reached for an invalid pattern from the Regex constructor or an invalid
                    // substitution in Match.Result.
                    status.Text = "正则表达式或替换表达式无效。";
                }
            }

            /// <summary>
            /// The WeakReference does not keep the text box alive after its document closes;
            /// zeroIndex is the caret right after the empty match was selected.
            /// </summary>
            private void RememberZero(RichTextBox box, string text)
            {
                lastBox = new WeakReference(box);
                lastText = text;
                zeroIndex = box.SelectionStart;
            }
        }
        /// <summary>
        /// Holds a decoding result: the text, the Encoding, a Source description and whether the
        /// choice needs confirmation.
        /// </summary>
        private sealed class TextDecoding
        {
            internal string Text;
            internal string Source;
            internal Encoding Encoding;
            internal bool NeedsConfirmation;
        }
        private sealed class DocumentDiskState
        {
            internal DocumentDiskState(string baseline)
            {
                Baseline = baseline;
            }

            internal string EncodingSource;
            internal bool EncodingNeedsConfirmation;
            internal string Baseline;
            internal string Declined;
            internal DateTime NextCheck;
            internal DateTime NextFullCheck;
            /// <summary>
            /// Stays -1 until a length is recorded, a value no real file length can take.
            /// </summary>
            internal long Length = -1;
            internal DateTime LastWrite;

            /// <summary>
            /// Copies only the source and the confirmation flag; the decoded text and the Encoding
            /// object are not kept.
            /// </summary>
            internal void SetDecoding(TextDecoding value)
            {
                EncodingSource = value.Source;
                EncodingNeedsConfirmation = value.NeedsConfirmation;
            }
        }
        internal sealed class SyncLocks : IDisposable
        {
            private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();

            /// <summary>
            /// Walks from the root down to path, optionally creating missing directories, opening a
            /// handle on each level and checking that each is a plain directory. The stack reverses
            /// the parent chain so ancestors come first; for C:\a\b the order is C:\, C:\a, C:\a\b.
            /// If any level throws, handles already taken stay in the list for Dispose.
            /// </summary>
            public void Pin(string path, bool create)
            {
                Stack<string> chain = new Stack<string>();
                for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent) chain.Push(d.FullName);
                foreach (string current in chain)
                {
                    // Create only the absent suffix before taking the handle.
                    if (create && !SyncAttributes(current).HasValue) Directory.CreateDirectory(current);
                    SafeFileHandle h = UpdatePackage.CreateFileW(current, 0x80U, 3U, IntPtr.Zero,
                        3U, 0x02200000U, IntPtr.Zero);
                    if (h.IsInvalid)
                    {
                        // The Win32 error is read before Dispose, so closing the handle cannot
                        // overwrite it.
                        int error = Marshal.GetLastWin32Error();
                        h.Dispose();
                        throw new System.ComponentModel.Win32Exception(error);
                    }
                    handles.Add(h);
                    // The handle is stored before this check, so Dispose still releases it if the
                    // check throws.
                    if (!IsPlainDirectory(current)) throw new IOException("不是普通目录或为目录链接：" + current);
                }
            }

            public void Dispose()
            {
                foreach (SafeFileHandle h in handles) h.Dispose();
            }
        }
        private sealed class SyncRow
        {
            public string Root, Zone, Path, State, Digest, Error;
            /// <summary>
            /// Only the two listed state strings make a row writable; any other State, including
            /// null, gives false.
            /// </summary>
            public bool Writable
            {
                get { return State == "不同" || State == "缺失"; }
            }
        }
        private sealed class TidyRow
        {
            internal string Indent, Ending;
            internal List<string> Cells = new List<string>();
            internal readonly StringBuilder Aligned = new StringBuilder();
            internal int Width;
        }
        private sealed class QuickSnippet
        {
            internal readonly string Name;
            internal readonly string Content;

            internal QuickSnippet(string name, string content)
            {
                Name = name;
                Content = content;
            }

            /// <summary>
            /// List and combo controls show an item's ToString, so snippets appear by Name.
            /// </summary>
            public override string ToString()
            {
                return Name;
            }
        }
        private sealed partial class AiScriptAssistantForm : Form
        {
            private const int MaxTargets = 5;
            private const int MaxScriptChars = 60000;
            private const int MaxRequirementChars = 8000;
            /// <summary>
            /// Works out to 524288 bytes.
            /// </summary>
            private const int MaxDiskBytes = 512 * 1024;
            private readonly MainForm _editor;
            private readonly TextBox _endpoint, _model, _key, _requirement;
            private readonly ListView _targetList;
            private readonly ListBox _changes;
            private readonly TextBox _before;
            private readonly TextBox _after;
            private readonly Label _status;
            private readonly Button _addCurrent, _addFile, _remove, _send, _cancel, _jump, _apply;
            private CancellationTokenSource _active;
            private bool _preparing;
        }
    }
}
