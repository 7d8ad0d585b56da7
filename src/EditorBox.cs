/*
 * Hosts a script editor built on a RichTextBox subclass, with a line-number and outline margin, a
 * file-specific column header, a completion list, hover help and jump requests. The editor keeps
 * its own undo and redo history. HistoryBox brackets each native edit with a depth counter and
 * records the selection before it. Rtb_TextChanged then calls RecordChange, which compares the
 * control text with a StringBuilder shadow, pushes a Change and updates the shadow and
 * section-head index through UpdateShadow. Syntax colouring runs from debounce timers and covers
 * only the viewport on large texts. Rectangular (Alt+drag) selection, IME composition and the
 * configured input conversion hook into the same message path. The first Text assignment must go
 * through the HistoryBox setter, which calls ResetHistory, before edits are recorded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MirScriptEditor
{
    /// <summary>
    /// Owns all editor state. The shadow text, the section heads, the history stacks and
    /// _lastStart/_lastLength must stay in step with the control text, so every write that bypasses
    /// RecordChange must call UpdateShadow itself, as Replay does.
    /// </summary>
    public class EditorBox : UserControl
    {
        private RichTextBox _rtb;
        private Panel _lineNumPanel;
        private ConfigManager _cfg;
        private Timer _hlTimer;
        /// <summary>
        /// Short debounce after wheel or scroll activity. Its tick re-colours the viewport, or runs
        /// a deferred full pass, once scrolling settles.
        /// </summary>
        private readonly Timer _viewportHighlightTimer = new Timer { Interval = 85 };
        /// <summary>
        /// Ends the margin highlight that NavigateToOutline starts.
        /// </summary>
        private readonly Timer _outlineFlashTimer = new Timer { Interval = 650 };
        /// <summary>
        /// Character offset of the outline target that is flashing in the margin. -1 means no
        /// flash.
        /// </summary>
        private int _outlineFlashOffset = -1;

        /// <summary>
        /// RichTextBox that reports when it is inside an edit and which selection the edit started
        /// from. RecordChange reads depth, start, length and typed to build one Change per
        /// outermost edit.
        /// </summary>
        private sealed class HistoryBox : RichTextBox
        {
            private const int GCS_RESULTSTR = 0x0800;
            private readonly EditorBox owner;
            /// <summary>
            /// Nesting count of open edit brackets. Only the step from 0 to 1 captures start,
            /// length and typed, so nested SelectedText or Text writes join the outer edit.
            /// </summary>
            internal int depth;
            internal int start;
            /// <summary>
            /// Selection start and length when the outermost bracket opened. RecordChange uses them
            /// as the Change's Before selection and as the deletion anchor.
            /// </summary>
            internal int length;
            /// <summary>
            /// Character code from WM_CHAR, -1 for a Delete key-down, 0 otherwise. RecordChange
            /// uses it to take the compact insert or delete path instead of diffing the whole text.
            /// </summary>
            internal int typed;
            /// <summary>
            /// True only while the first document load is assigned through Text, so RecordChange
            /// skips that load and ResetHistory seeds the shadow instead.
            /// </summary>
            internal bool loading;
            /// <summary>
            /// Set by Rtb_SelectionChanged when the caret moves inside a bracket, so CursorChanged
            /// fires once when the bracket closes rather than for each step of the edit.
            /// </summary>
            internal bool SelectionPending;

            [DllImport("imm32.dll", EntryPoint = "ImmGetContext")]
            private static extern IntPtr ImmGetContext(IntPtr window);

            [DllImport("imm32.dll", EntryPoint = "ImmReleaseContext")]
            private static extern bool ImmReleaseContext(IntPtr window, IntPtr context);

            [DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW")]
            private static extern int ImmGetCompositionStringW(
                IntPtr context, int index, byte[] buffer, int bytes);

            [DllImport("user32.dll", EntryPoint = "GetUpdateRect")]
            private static extern bool GetUpdateRect(IntPtr hwnd, out RECT rect, bool erase);

            private struct RECT
            {
                internal int Left;
                internal int Top;
                internal int Right;
                internal int Bottom;
            }

            /// <summary>
            /// Closes one bracket level. Only the outermost close delivers a deferred cursor
            /// notification. Every BeginEdit or manual depth++ must be paired with exactly one
            /// EndEdit.
            /// </summary>
            internal void EndEdit()
            {
                if (--depth != 0 || !SelectionPending) return;
                SelectionPending = false;
                owner.NotifyCursorChanged();
            }

            internal HistoryBox(EditorBox editor) { owner = editor; }

            // Reads the committed IME result so it can be converted and
            // replaced as one undo record.
            private string CommittedImeText()
            {
                IntPtr context = ImmGetContext(Handle);
                if (context == IntPtr.Zero) return null;
                try
                {
                    // The first call passes a null buffer to get the result size in bytes. UTF-16
                    // text needs an even count, so an odd or non-positive size is treated as no
                    // result.
                    int bytes = ImmGetCompositionStringW(context, GCS_RESULTSTR, null, 0);
                    if (bytes <= 0 || (bytes & 1) != 0) return null;
                    var data = new byte[bytes];
                    // The second call must return the same byte count; a short read yields null,
                    // and the caller then lets the message pass through normally.
                    return ImmGetCompositionStringW(context, GCS_RESULTSTR, data, bytes) == bytes
                        ? Encoding.Unicode.GetString(data) : null;
                }
                finally { ImmReleaseContext(Handle, context); }
            }

            /// <summary>
            /// Handles a finished IME composition when input conversion would change the text. It
            /// lets the native control insert the committed text, swaps that span for the converted
            /// text, and records both steps as one undo Change. It returns false, leaving the
            /// message to the normal WM_IME_COMPOSITION bracket, when conversion is off, read-only,
            /// nested, in column mode, when no result is available, or when conversion changes
            /// nothing.
            /// </summary>
            private bool ConvertImeResult(ref Message message)
            {
                if (!owner._cfg.InputConversionEnabled || ReadOnly || owner._suppressText
                    || depth != 0 || owner.HasColumnSelection)
                    return false;
                string committed = CommittedImeText();
                if (committed == null) return false;
                string converted = owner._cfg.ConvertInputText(committed);
                if (converted == committed) return false;

                // The selection from before composition (_lastStart, _lastLength) is where the
                // committed text lands. If it does not fit inside the shadow, the splice check
                // below cannot be trusted, so the message is left unhandled.
                int at = owner._lastStart, removed = owner._lastLength;
                string before = owner._shadow.ToString();
                if (at < 0 || removed < 0 || at > before.Length - removed)
                    return false;

                // Opens the bracket by hand instead of calling BeginEdit. This way start and
                // length come from the pre-composition selection, and typed = 0 sends RecordChange
                // down the diff path.
                depth = 1;
                start = at;
                length = removed;
                typed = 0;
                // Suppresses Rtb_TextChanged during the native insert and the replacement, so only
                // the single explicit call below records a change.
                owner._suppressText = true;
                try
                {
                    base.WndProc(ref message);
                    string after = Text;
                    int suffix = before.Length - at - removed;
                    // Replaces the text only if the result is exactly the old text with the
                    // committed text spliced in at `at` over `removed` characters. For example,
                    // before "abcd", at 2, removed 0 and committed "x" give "abxcd": length 5 = 2
                    // + 1 + 2, with a matching prefix, middle and suffix.
                    if (after.Length == at + committed.Length + suffix
                        && string.CompareOrdinal(after, 0, before, 0, at) == 0
                        && string.CompareOrdinal(after, at, committed, 0, committed.Length) == 0
                        && string.CompareOrdinal(after, at + committed.Length, before, at + removed, suffix) == 0)
                    {
                        Select(at, committed.Length);
                        base.SelectedText = converted;
                        Select(at + converted.Length, 0);
                    }
                    // Cleared before the explicit call, because Rtb_TextChanged returns at once
                    // while _suppressText is set. The depth of 1 makes RecordChange use the saved
                    // start and length.
                    owner._suppressText = false;
                    if (Text != before) owner.Rtb_TextChanged(this, EventArgs.Empty);
                }
                finally
                {
                    owner._suppressText = false;
                    EndEdit();
                }
                return true;
            }

            public override string Text
            {
                get { return base.Text; }
                set
                {
                    // The first assignment loads the document and stays
                    // outside the undo history.
                    loading = owner != null && !owner._initialized;
                    // The assignment is one bracket, so a Text write after loading becomes a
                    // single diffed Change.
                    BeginEdit();
                    try { base.Text = value; }
                    finally
                    {
                        // During the load RecordChange returned early, so ResetHistory rebuilds
                        // the shadow and section heads from the new text and marks the editor as
                        // initialized.
                        if (loading) owner.ResetHistory();
                        loading = false;
                        EndEdit();
                    }
                }
            }

            /// <summary>
            /// Opens an edit bracket. Only the outermost call snapshots the current selection, and
            /// typed stays 0 so the change is diffed.
            /// </summary>
            private void BeginEdit()
            {
                if (depth++ == 0)
                {
                    start = SelectionStart;
                    length = SelectionLength;
                    typed = 0;
                }
            }

            public override string SelectedText
            {
                get { return base.SelectedText; }
                set
                {
                    // Programmatic replacements, including ReplaceHint, DuplicateCurrentLine and
                    // Replay, go through this bracket. The recorded Before selection is therefore
                    // the selection at the time of the call.
                    BeginEdit();
                    try { base.SelectedText = value; } finally { EndEdit(); }
                }
            }

            // The editor keeps its own history: native undo is switched off,
            // and so is automatic word selection.
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                const int EM_SETUNDOLIMIT = 0x0400 + 82, EM_SETOPTIONS = 0x0400 + 77;
                const int ECOOP_AND = 3, ECO_AUTOWORDSELECTION = 1;
                // An undo limit of 0 turns off the control's own undo buffer, so EM_UNDO and
                // Ctrl+Z act only on the editor's history stacks.
                EditorBox.SendMessage(Handle, EM_SETUNDOLIMIT, 0, 0);
                // ECOOP_AND with the inverted flag clears automatic word selection and keeps the
                // other options.
                EditorBox.SendMessage(Handle, EM_SETOPTIONS, ECOOP_AND, ~ECO_AUTOWORDSELECTION);
            }

            /// <summary>
            /// Runs before key dispatch. While an IME composition or candidate list is open,
            /// returning false for these keys leaves them to the IME. Otherwise the order is: the
            /// quick-insert shortcuts, then completion-list keys, then Enter with auto-indent. Each
            /// returns true once it handles the key.
            /// </summary>
            public override bool PreProcessMessage(ref Message msg)
            {
                // With an active IME, navigation and confirmation keys belong
                // to the composition.
                if (msg.Msg == 0x0100
                    && (owner._composing || owner._candidates != 0))
                {
                    var key = (Keys)msg.WParam.ToInt32();
                    if (key == Keys.ProcessKey
                        || key == Keys.Return || key == Keys.Tab || key == Keys.Escape
                        || key == Keys.Up || key == Keys.Down
                        || key == Keys.Left || key == Keys.Right || key == Keys.Space)
                        return false;
                }
                if (msg.Msg == 0x0100 && !owner._composing && owner._candidates == 0)
                {
                    // Combines the key code with the modifiers held now, so Ctrl+E can be told
                    // apart from F2. ShowQuickInsert gets true for Ctrl+E and false for F2.
                    var shortcut = (Keys)(msg.WParam.ToInt32() | (int)Control.ModifierKeys);
                    if (shortcut == (Keys.E | Keys.Control) || shortcut == Keys.F2)
                    {
                        var main = FindForm() as MainForm;
                        if (main != null) { owner.HideHints(); main.ShowQuickInsert(shortcut != Keys.F2); return true; }
                    }
                }
                if (msg.Msg == 0x0100 && owner.HandleHintKey(
                    (Keys)(msg.WParam.ToInt32() | (int)Control.ModifierKeys))) return true;
                // Plain Enter keeps the current indentation.
                if (msg.Msg == 0x0100 && (int)msg.WParam == (int)Keys.Return
                    && Control.ModifierKeys == Keys.None && owner.TryIndentNewLine()) return true;
                return base.PreProcessMessage(ref msg);
            }

            /// <summary>
            /// Editor shortcuts that the native control would otherwise handle. Column-selection
            /// keys are checked before Ctrl+D, Ctrl+W and the history keys, and Ctrl+Z, Ctrl+Y and
            /// Ctrl+Shift+Z go to the editor's own stacks. During IME input everything goes to the
            /// base handler.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message msg, Keys keys)
            {
                if (owner._composing || owner._candidates != 0)
                    return base.ProcessCmdKey(ref msg, keys);
                if (keys == (Keys.OemPipe | Keys.Control)
                    || keys == (Keys.OemBackslash | Keys.Control))
                {
                    // Ctrl+| or Ctrl+\ switches the input conversion that WndProc and
                    // ColumnMessage apply to typed characters.
                    owner._cfg.InputConversionEnabled = !owner._cfg.InputConversionEnabled;
                    return true;
                }
                if (owner.ColumnKey(keys)) return true;
                if (keys == (Keys.D | Keys.Control)) { owner.DuplicateCurrentLine(); return true; }
                if (keys == (Keys.W | Keys.Control))
                {
                    var main = FindForm() as MainForm;
                    if (main != null)
                    {
                        owner.HideHints();
                        owner.HideHelp();
                        main.InsertEngineColor();
                    }
                    return true;
                }
                if (keys == (Keys.Z | Keys.Control)) { owner.UndoEdit(); return true; }
                if (keys == (Keys.Y | Keys.Control)
                    || keys == (Keys.Z | Keys.Shift | Keys.Control)) { owner.RedoEdit(); return true; }
                return base.ProcessCmdKey(ref msg, keys);
            }

            /// <summary>
            /// Message hub. Scroll messages steer the viewport highlighter, ColumnMessage gets the
            /// next chance, then come double-click selection, IME result conversion, character
            /// conversion, IME state tracking, history messages and the edit bracket. Each branch
            /// that returns has already passed the message to the base handler itself or has fully
            /// replaced it.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x020A /*WM_MOUSEWHEEL*/ || m.Msg == 0x020E /*WM_MOUSEHWHEEL*/)
                    owner.ResumeViewportHighlight();
                else if (m.Msg == 0x0114 || m.Msg == 0x0115)
                {
                    // For WM_HSCROLL and WM_VSCROLL the low word is the scroll code. Thumb
                    // tracking pauses viewport colouring. SB_ENDSCROLL (8) or SB_THUMBPOSITION (4)
                    // ends it and lets ViewportChanged restart the timer.
                    int code = (int)((long)m.WParam & 0xffff);
                    if (code == 5) // SB_THUMBTRACK
                    { owner._trackingScrollThumb = true;
                        owner._viewportHighlightTimer.Stop(); }
                    else if (code == 8 || code == 4) owner.EndScrollTracking();
                }
                else if (m.Msg == 0x0215 || m.Msg == 0x1f) // capture/focus loss missed mouse-up
                    owner.EndScrollTracking();

                // Column mode gets mouse, clipboard, paint and character messages before any
                // normal handling.
                if (ColumnMessage(ref m)) return;

                // Double-click selects a whole script name or path segment.
                if (m.Msg == 0x0203 && Control.ModifierKeys == Keys.None
                    && !owner._composing && owner._candidates == 0
                    && !owner.HasColumnSelection && !owner._suppressCursor && Visible)
                {
                    // lParam packs the client coordinates as signed 16-bit values, so the casts
                    // keep negative positions.
                    int packed = (int)m.LParam.ToInt64();
                    var clicked = new Point((short)packed, (short)(packed >> 16));
                    // The native double-click makes its own word selection. Redraw is off and
                    // selection events are muted until SelectScriptFeature replaces it, and one
                    // SelectionChanged is then raised by hand for the final selection.
                    owner._suppressCursor = true;
                    EditorBox.SendMessage(Handle, WM_SETREDRAW, 0, 0); // hide the native word selection
                    try { base.WndProc(ref m); owner.SelectScriptFeature(clicked); }
                    finally { owner._suppressCursor = false; owner.EndEditorRedraw(); }
                    owner.Rtb_SelectionChanged(this, EventArgs.Empty);
                    return;
                }

                // 0x010F with GCS_RESULTSTR means the composition has produced final
                // text.
                if (m.Msg == 0x010F && (m.LParam.ToInt64() & GCS_RESULTSTR) != 0
                    && ConvertImeResult(ref m)) return;

                // Typed characters pass through the configured input conversion.
                if (owner._columnImeText == null && !owner._suppressText
                    && (m.Msg == 0x0286 || (m.Msg == 0x0102 && !owner._composing && owner._candidates == 0)))
                    m.WParam = (IntPtr)owner._cfg.ConvertInputCharacter((char)m.WParam.ToInt32());

                switch (m.Msg)
                {
                    // Stopping the highlight timer keeps colouring, which reselects text, from
                    // disturbing the composition string.
                    case 0x010D: // WM_IME_STARTCOMPOSITION
                        owner._composing = true;
                        owner.HideHints();
                        owner._hlTimer.Stop();
                        break;
                    case 0x010E: // WM_IME_ENDCOMPOSITION
                        // The base handler runs first so the composition result is in the text
                        // before the flags clear. A TextChangedEx held back during composition is
                        // raised once here, and SelectionChanged is replayed because it was
                        // ignored while composing.
                        base.WndProc(ref m);
                        owner._composing = false;
                        owner._candidates = 0;
                        owner.ScheduleHighlight();
                        if (owner._imeChanged && owner.TextChangedEx != null)
                            owner.TextChangedEx(owner, EventArgs.Empty);
                        owner._imeChanged = false;
                        owner.Rtb_SelectionChanged(this, EventArgs.Empty);
                        return;
                    case 0x0282: // WM_IME_NOTIFY
                        if ((int)m.WParam == 5) // IMN_OPENCANDIDATE
                        {
                            // lParam is a bit mask of candidate lists. Opening ORs bits in,
                            // closing clears them, and the IME counts as idle only when every bit
                            // is clear.
                            owner._candidates |= (int)m.LParam;
                            owner.HideHints();
                        }
                        else if ((int)m.WParam == 4) // IMN_CLOSECANDIDATE
                        {
                            owner._candidates &= ~(int)m.LParam;
                            owner.ScheduleHints();
                            if (owner._candidates == 0) owner.ScheduleHighlight();
                        }
                        break;
                    // Native undo messages, whether from menus or other senders, are answered from
                    // the editor's own stacks.
                    case 0x00C7: // EM_UNDO
                    case 0x0304: // WM_UNDO
                        owner.UndoEdit();
                        m.Result = (IntPtr)1;
                        return;
                    case 0x00C6: // EM_CANUNDO
                        m.Result = (IntPtr)(owner._undo.Count == 0 ? 0 : 1);
                        return;
                    case 0x0454: // EM_REDO
                        owner.RedoEdit();
                        m.Result = (IntPtr)1;
                        return;
                    case 0x0455: // EM_CANREDO
                        m.Result = (IntPtr)(owner._redo.Count == 0 ? 0 : 1);
                        return;
                    case 0x000C: // WM_SETTEXT
                    case 0x00C2: // EM_REPLACESEL
                    case 0x0100: case 0x0102: // WM_KEYDOWN/WM_CHAR
                    case 0x010F: // WM_IME_COMPOSITION
                    case 0x0300: case 0x0302: case 0x0303: // WM_CUT/WM_PASTE/WM_CLEAR
                    {
                        // Opens the edit bracket for every message that can change text. start and
                        // length come from the last selection seen in Rtb_SelectionChanged, which
                        // is the selection before this message acts. Typing 'a' stores 97 in
                        // typed, which selects RecordChange's one-character path.
                        if (depth++ == 0)
                        {
                            start = owner._lastStart;
                            length = owner._lastLength;
                            typed = m.Msg == 0x0102 ? (int)m.WParam
                                : m.Msg == 0x0100 && (int)m.WParam == (int)Keys.Delete ? -1 : 0;
                        }
                        // EndEdit in finally keeps depth balanced when the native handler throws.
                        try { base.WndProc(ref m); } finally { EndEdit(); }
                        return;
                    }
                }
                base.WndProc(ref m);
            }

            /// <summary>
            /// Returns true when it fully handled the message. An Alt+left-click starts a rectangle
            /// and a plain left-click ends one. While dragging, mouse moves and releases extend it
            /// and mouse capture is held. Clipboard messages may become column operations. With a
            /// rectangle or column composition active, paint, IME and typed characters are
            /// redirected to the rows.
            /// </summary>
            private bool ColumnMessage(ref Message m)
            {
                if (owner == null || owner._rtb == null) return false;
                if (m.Msg == 0x0201 /*WM_LBUTTONDOWN*/ || (owner._columnDragging && (m.Msg == 0x0200 || m.Msg == 0x0202)))
                {
                    if (owner._composing || owner._candidates != 0) return false;
                    bool begin = m.Msg == 0x0201;
                    if (begin && (Control.ModifierKeys & Keys.Alt) == 0)
                    {
                        // A plain click drops any rectangle and returns false, so the native
                        // control still places the caret.
                        owner.EndColumn(); return false;
                    }
                    int pt = (int)m.LParam.ToInt64();
                    owner.SelectColumn(new Point((short)pt, (short)(pt >> 16)), begin);
                    owner._columnDragging = m.Msg != 0x0202;
                    // Capture keeps move and release messages coming while the pointer is outside
                    // the control. It is released on button up, because _columnDragging is then
                    // false.
                    Capture = owner._columnDragging;
                    return true;
                }
                if (m.Msg == 0x0215 /*WM_CAPTURECHANGED*/)
                    owner._columnDragging = false;
                // WM_CUT, WM_COPY and WM_PASTE map to X, C and V. TryColumnClipboard returns false
                // when no column handling applies, which leaves the native command in place.
                if (m.Msg == 0x0300 || m.Msg == 0x0301 || m.Msg == 0x0302)
                    return owner.TryColumnClipboard(m.Msg == 0x0300 ? Keys.X
                        : (m.Msg == 0x0301 ? Keys.C : Keys.V));
                if (!owner.HasColumnSelection && owner._columnImeText == null) return false;
                if (m.Msg == 0x000F /*WM_PAINT*/ && m.WParam == IntPtr.Zero
                    && owner.HasColumnSelection && owner._columnImeText == null)
                {
                    RECT update;
                    // The update region is read before the base paint validates it. The rectangles
                    // are then overlaid only inside the area just repainted, so they survive
                    // native drawing without repainting the whole control.
                    bool refresh = GetUpdateRect(Handle, out update, false);
                    base.WndProc(ref m);
                    if (refresh && update.Right > update.Left && update.Bottom > update.Top)
                        using (Graphics g = CreateGraphics())
                        {
                            g.SetClip(Rectangle.FromLTRB(update.Left, update.Top,
                                update.Right, update.Bottom));
                            owner.PaintColumn(g);
                        }
                    return true;
                }
                if (m.Msg == 0x010d /*WM_IME_STARTCOMPOSITION*/ && owner._columnImeText == null)
                { owner._columnImeText = Text; owner._imeAt = SelectionStart; }
                if (m.Msg == 0x010e /*WM_IME_ENDCOMPOSITION*/
                    && owner._columnImeText != null)
                {
                    base.WndProc(ref m);
                    string before = owner._columnImeText, after = Text;
                    // The committed text is found by length difference and matching prefix and
                    // suffix. For example, before "ab" with _imeAt 1 and after "aXYb" give
                    // insertedLength 2, prefix "a" and suffix "b", so committed is true and the
                    // inserted text is "XY".
                    int insertAt = owner._imeAt, insertedLength = after.Length - before.Length;
                    bool committed = insertedLength > 0
                        && string.CompareOrdinal(after, 0, before, 0, insertAt) == 0
                        && string.CompareOrdinal(after, insertAt + insertedLength,
                            before, insertAt, before.Length - insertAt) == 0;
                    if (committed)
                    {
                        Select(insertAt, insertedLength);
                        // The native insert is removed first, so EditRows can write the converted
                        // text into every row of the rectangle as one change.
                        SelectedText = "";
                    }
                    owner._columnImeText = null;
                    // The composition ends here, before the rows are edited.
                    owner._composing = false; owner._candidates = 0;
                    if (committed)
                        owner.EditRows(new string[] { owner._cfg.ConvertInputText(
                            after.Substring(insertAt, insertedLength)) }, Keys.None);
                    else if (after != before) owner.Rtb_TextChanged(this, EventArgs.Empty);
                    owner.ScheduleHighlight(); Invalidate();
                    return true;
                }
                if (owner._composing || owner._candidates != 0) return false;
                if (m.Msg == 0x0102 /*WM_CHAR*/)
                {
                    // Converted before the test, so a conversion that yields a control character
                    // is handled as that control character.
                    char converted = owner._cfg.ConvertInputCharacter((char)m.WParam.ToInt32());
                    // Backspace erases in every row; Tab and printable
                    // characters are written into every row.
                    if (converted == '\b')
                    { owner.EditRows(null, Keys.Back); return true; }
                    if (converted == '\t' || !Char.IsControl(converted))
                    { owner.EditRows(new string[] { converted.ToString() }, Keys.None); return true; }
                }
                if (m.Msg == 0x0100 /*WM_KEYDOWN*/ && (int)m.WParam == (int)Keys.Delete)
                    return owner.ColumnKey(Keys.Delete | Control.ModifierKeys);
                return false;
            }
        }

        /// <summary>
        /// One reversible edit. At is where Removed was replaced by Added in the shadow.
        /// Before/BeforeLength is the selection to restore on undo, and After/AfterLength the
        /// selection to restore on redo.
        /// </summary>
        private sealed class Change
        {
            public int At, Before, BeforeLength, After, AfterLength;
            public string Removed, Added;
        }
        /// <summary>
        /// Each new recorded change clears the redo stack. Replay moves a Change between the two
        /// stacks.
        /// </summary>
        private readonly Stack<Change> _undo = new Stack<Change>();
        private readonly Stack<Change> _redo = new Stack<Change>();
        /// <summary>
        /// The text as of the last recorded change. RecordChange diffs the control against it, and
        /// hints, hit tests and jumps read it instead of the control.
        /// </summary>
        private StringBuilder _shadow = new StringBuilder();
        /// <summary>
        /// Sorted offsets of line starts whose first non-blank text is an "[@...]" label. The
        /// margin outline uses them, and UpdateShadow keeps them current.
        /// </summary>
        private readonly List<int> _sectionHeads = new List<int>();
        private readonly HintList _hints = new HintList
        {
            Visible = false, TabStop = false, IntegralHeight = false
        };
        private readonly ToolTip _help = new ToolTip { UseAnimation = false, UseFading = false };
        /// <summary>
        /// Debounce between an edit or caret move and rebuilding the completion list.
        /// </summary>
        private readonly Timer _hintTimer = new Timer { Interval = 75 };
        /// <summary>
        /// Every library command sorted case-insensitively by name, for the binary search in
        /// NameMatches. It is rebuilt when the CommandLibrary.Categories reference changes.
        /// </summary>
        private readonly List<CommandInfo> _index = new List<CommandInfo>();
        private bool _composing;
        private bool _imeChanged;
        private int _candidates;
        /// <summary>
        /// [_hintStart, _hintEnd) is the text a chosen completion replaces. _hintCaret is the caret
        /// the list was built for, and a different caret makes HandleHintKey close the list.
        /// </summary>
        private int _hintStart;
        private int _hintEnd;
        private int _hintCaret;
        private object _hintLibrary;
        private object _indexLibrary;
        /// <summary>
        /// Cache keys for the list contents. The items are rebuilt only when the query, library,
        /// engine or usage version differs from the last build.
        /// </summary>
        private string _hintQuery;
        private string _hintEngine;
        private int _hintUsageVersion;
        /// <summary>
        /// RefreshParameterHeader makes the last RobotTimingLink.Length characters of the
        /// AutoRunRobot header text the link, so that header text must end with this string.
        /// </summary>
        private const string RobotTimingLink = "点击插入说明";
        /// <summary>
        /// A flow directive at the start of a line, captured as "header" and followed by whitespace
        /// or line end. It is shared by TokenRe and PreviousHeader.
        /// </summary>
        private const string Header = @"^[ \t]*(?<header>\#(?:IF|OR|ACT|ELSEACT|SAY|ELSESAY|ELSEIF|ELSE|ENDIF|CALL|INCLUDE))(?=\s|$)";
        /// <summary>
        /// Matches "/FCOLOR=", "/SCOLOR=" or "/AUTOCOLOR=", with optional spaces around the equals
        /// sign.
        /// </summary>
        private const string NpcColorCode = @"/(?:[FS]COLOR|AUTOCOLOR)\s*=\s*";
        /// <summary>
        /// Marker data format placed beside the plain text on column copies, so a later paste knows
        /// to lay the lines out as a rectangle.
        /// </summary>
        private const string ColumnClipboardFormat = "MirScriptEditor.ColumnSelection.v1";
        /// <summary>
        /// The text after a line's indentation opens a block when it starts with one of these
        /// keywords followed by whitespace, ';' or line end. "#IF" matches; "IFX" does not.
        /// </summary>
        private static readonly Regex IndentHeader = new Regex(
            @"^(?:#(?:IF|OR|ELSEIF|ACT|ELSEACT|SAY|ELSESAY)|IF|ELSEIF|ELSE|FOR|WHILE|CASE|DO)(?:\s|;|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Splits the argument part of a syntax string into tokens: quoted text, "&lt;$...&gt;",
        /// "[...]", or a run of non-space characters that may contain parenthesised parts. For
        /// example, "[\a.txt] name(desc)" yields "[\a.txt]" and "name(desc)".
        /// </summary>
        private static readonly Regex CompletionArgument = new Regex(
            @"""[^""\r\n]*""|'[^'\r\n]*'|<\$[^<>\r\n]*>|\[[^\]\r\n]*\]|(?:\([^()\r\n]*\)|（[^（）\r\n]*）|[^\s(（])+",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Each entry is a timing keyword, a full-width colon, then its description.
        /// ShowRobotTiming splits at that colon.
        /// </summary>
        private static readonly string[] RobotTimingLines = new string[] {
            "SEC：按秒运行", "MIN：按分运行", "HOUR：按小时运行",
            "DAY：按天运行", "RunOnDay：按每天什么时候运行",
            "RUNONWEEK：按星期几及时间运行"
        };
        /// <summary>
        /// Whitespace- or semicolon-separated fields of a parameter-file line.
        /// </summary>
        private static readonly Regex ParameterToken = new Regex(@"[^\s;]+", RegexOptions.CultureInvariant);
        /// <summary>
        /// H:MM with hours 0 to 23. "9:05" and "23:59" match; "24:00" does not.
        /// </summary>
        private static readonly Regex DailyTime = new Regex(@"\A(?:[01]?[0-9]|2[0-3]):[0-5][0-9]\z");
        /// <summary>
        /// A day number of one or more digits followed by H:MM, such as "1:08:30".
        /// </summary>
        private static readonly Regex WeeklyTime = new Regex(@"\A[0-9]+:(?:[01]?[0-9]|2[0-3]):[0-5][0-9]\z");
        /// <summary>
        /// The first word on a line, after an optional NOT. It may start with '#' and may carry one
        /// dotted part, such as "A.B".
        /// </summary>
        private static readonly Regex HelpLineCommand = new Regex(
            @"^[ \t]*(?:NOT[ \t]+)?(?<name>#?[A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)?)(?=\s|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex HelpVariable = new Regex(@"<\$[A-Za-z_][A-Za-z0-9_]*>");
        /// <summary>
        /// Variant for the "996M2 PC" engine. It also accepts dots in the name and a parenthesised
        /// argument, such as "&lt;$A.B(x)&gt;".
        /// </summary>
        private static readonly Regex HelpVariable996 = new Regex(
            @"<\$[A-Za-z_][A-Za-z0-9_.]*(?:\([^<>\r\n]*?\))?>");
        private static readonly Regex HelpTrigger = new Regex(@"^[ \t]*(\[@[^\]\r\n]+\])");
        /// <summary>
        /// Scans right to left for the nearest header or "[@" label at or before a position.
        /// HighlightSyntax uses it to find which block a partial highlight starts in.
        /// </summary>
        private static readonly Regex PreviousHeader = new Regex(
            Header + @"|^[ \t]*\[@",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.RightToLeft | RegexOptions.CultureInvariant);
        /// <summary>
        /// Alternatives are tried in order: whole comment lines, quoted strings, headers, labels,
        /// the first word of a line (with optional NOT), then any other word. So a command word
        /// inside a string or comment is never coloured as a command.
        /// </summary>
        private static readonly Regex TokenRe = new Regex(
            @"(?<comment>^[ \t]*;.*$)|(?<str>" + "\"" + @"[^" + "\"" + @"\r\n]*" + "\"" + @"|'[^'\r\n]*')"
            + "|" + Header
            + @"|^[ \t]*(?<label>\[@)|^[ \t]*(?:(?<neg>NOT)[ \t]+)?(?<cmd>[A-Za-z_][A-Za-z0-9_]*)"
            + @"|(?<word>[A-Za-z_][A-Za-z0-9_]*)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A run of letters, marks, digits and underscores, with single hyphens allowed between
        /// runs, such as "npc-01".
        /// </summary>
        private static readonly Regex ScriptName = new Regex(
            @"[\p{L}\p{M}\p{N}_]+(?:-[\p{L}\p{M}\p{N}_]+)*", RegexOptions.CultureInvariant);
        /// <summary>
        /// Three path forms: quoted text containing a slash or backslash; unquoted text with at
        /// least one separator; or a bare file name with one of the listed extensions, followed by
        /// the line end or a delimiter.
        /// </summary>
        private static readonly Regex ScriptPath = new Regex(
            "\"[^\"\\r\\n]*[\\\\/][^\"\\r\\n]*\"|'[^'\\r\\n]*[\\\\/][^'\\r\\n]*'|[^\\s<>\"'\\[\\]();=@,|*{}〈〉＜＞《》【】（）｛｝｜，；]*(?:[\\\\/][^\\s<>\"'\\[\\]();=@,|*{}〈〉＜＞《》【】（）｛｝｜，；]*)+|[\\p{L}\\p{M}\\p{N}_-]+\\.(?:txt|ini|csv|cfg|tsv|script|inc|map|xml|json|wav|mp3|ecfs)(?=$|[\\s\"'\\];,)|}>〉＞》】）｝｜，；])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ScriptPathSegment = new Regex("[^\\\\/\"']+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the end of the slice it is given: a colour code, its digits (group 1), then
        /// the closing '&gt;' or '}'.
        /// </summary>
        private static readonly Regex NpcColorSuffix = new Regex(
            NpcColorCode + @"([0-9]+)\s*[>}]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Markup inside a coloured range that keeps its own colour: "/@...&gt;" links, nested
        /// colour suffixes and bare bracket characters.
        /// </summary>
        private static readonly Regex NpcColorMarkup = new Regex(
            @"/@[^<>]*>|" + NpcColorCode + @"[0-9]+\s*[>}]|[<>{}]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Hover delay before parameter help appears. MouseMove restarts it.
        /// </summary>
        private readonly Timer _parameterHover = new Timer { Interval = 450 };

        /// <summary>
        /// ASCII letters, digits and underscore only, so full-width and CJK characters end a
        /// command name.
        /// </summary>
        private static bool NameChar(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9') || c == '_';
        }

        /// <summary>
        /// ListBox that handles its own left-button-down. It passes the clicked index to Pick and
        /// swallows the message, so the list box never acts on the click itself. Clicks outside the
        /// item's rectangle are ignored.
        /// </summary>
        private sealed class HintList : ListBox
        {
            internal Action<int> Pick;
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == 0x0201)
                {
                    int packed = (int)m.LParam.ToInt64();
                    Point point = new Point((short)packed, (short)(packed >> 16));
                    int index = IndexFromPoint(point);
                    if (index >= 0 && GetItemRectangle(index).Contains(point) && Pick != null)
                        Pick(index);
                    return;
                }
                base.WndProc(ref m);
            }
        }
        private sealed class HintItem
        {
            internal readonly CommandInfo Command;
            private readonly bool correction;
            internal HintItem(CommandInfo c, bool correction = false)
            { Command = c; this.correction = correction; }
            /// <summary>
            /// ListBox shows this text: the name, a marker for spelling corrections, then the
            /// description.
            /// </summary>
            public override string ToString()
            { return Command.Name + (correction ? "（拼写纠正）" : "") + "   " + Command.Description; }
        }
        private void HideHints() { _hintTimer.Stop(); _hints.Visible = false; }
        private void ScheduleHints()
        {
            _hintTimer.Stop();
            // Any state in which the list could not be used hides it at once instead of starting
            // the timer.
            if (HasColumnSelection || _composing || _candidates != 0
                || _replaying || !_rtb.Focused || _rtb.ReadOnly
                || _rtb.SelectionLength != 0) { HideHints(); return; }
            _hintTimer.Start();
        }

        /// <summary>
        /// Lazy sequence. Names that start with the query come first and names that contain it
        /// later in the name come after. The first group is contiguous in the sorted index,
        /// starting at the lower bound that the binary search finds.
        /// </summary>
        private IEnumerable<CommandInfo> NameMatches(string query)
        {
            if (_indexLibrary != CommandLibrary.Categories)
            {
                _index.Clear();
                foreach (CommandCategory category in CommandLibrary.Categories)
                    _index.AddRange(category.Commands);
                _index.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
                _indexLibrary = CommandLibrary.Categories;
            }
            int index = 0, end = _index.Count;
            while (index < end)
            {
                // Lower-bound search: index ends at the first name not less than the query. For
                // example, with names A, GIVE, GIVEX, TAKE and query "give", it stops at GIVE.
                int middle = index + ((end - index) / 2);
                if (StringComparer.OrdinalIgnoreCase.Compare(_index[middle].Name, query) < 0) index = middle + 1;
                else end = middle;
            }
            while (index < _index.Count && _index[index].Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                yield return _index[index++];
            // IndexOf > 0 excludes names that match at position 0, so prefix matches are not
            // yielded twice.
            foreach (CommandInfo candidate in _index)
                if (candidate.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) > 0) yield return candidate;
        }

        private int HintUsageRank(CommandInfo command)
        {
            // A count below 2 ranks as 0, so a command used once does not move ahead of others.
            int uses = _cfg.CompletionCount(command.Name);
            return uses >= 2 ? uses : 0;
        }

        private IEnumerable<CommandInfo> RankedHintMatches(string query, bool english)
        {
            // Non-English queries go through CommandLibrary.Search and are ordered by usage.
            // English queries put prefix matches first, then usage. Both sorts are stable, so ties
            // keep their input order.
            if (!english)
                return CommandLibrary.Search(query).OrderByDescending(HintUsageRank);
            return NameMatches(query)
                .OrderByDescending(candidate => candidate.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(HintUsageRank);
        }

        private static bool QueryChar(char c, bool english)
        {
            // Chinese mode takes letters that are not command-name characters;
            // English mode takes command-name characters only.
            return english ? NameChar(c) : !NameChar(c) && char.IsLetter(c);
        }

        /// <summary>
        /// Walks back from end over name characters, then also takes a preceding "&lt;$", "[@" or
        /// single "#". For "x &lt;$VAR" with end after R, it returns the index of '&lt;'.
        /// </summary>
        private int CommandStart(int end)
        {
            while (end > 0 && NameChar(_shadow[end - 1])) end--;
            if (end >= 2 && ((_shadow[end - 1] == '$' && _shadow[end - 2] == '<')
                || (_shadow[end - 1] == '@' && _shadow[end - 2] == '[')))
                return end - 2;
            return end > 0 && _shadow[end - 1] == '#' ? end - 1 : end;
        }

        /// <summary>
        /// Rebuilds and positions the completion list for the word before the caret. English mode
        /// starts at a name character, '#', "&lt;$" or "[@" and uses CommandStart. Otherwise it
        /// walks back over non-ASCII letters. Queries that start with a digit, or whose '#' follows
        /// another '#', close the list.
        /// </summary>
        private void RefreshHints()
        {
            if (HasColumnSelection || _composing || _candidates != 0 || !_rtb.Focused
                || _rtb.ReadOnly || _rtb.SelectionLength != 0) { HideHints(); return; }
            int caret = _rtb.SelectionStart, start = caret;
            if (caret == 0 || caret > _shadow.Length) { HideHints(); return; }
            bool english = NameChar(_shadow[caret - 1]) || _shadow[caret - 1] == '#'
                || (caret >= 2 && ((_shadow[caret - 1] == '$' && _shadow[caret - 2] == '<')
                    || (_shadow[caret - 1] == '@' && _shadow[caret - 2] == '[')));
            if (english) start = CommandStart(caret);
            else while (start > 0 && QueryChar(_shadow[start - 1], false)) start--;
            // "12" before the caret starts with a digit, and "##" starts a comment, so neither
            // opens a list.
            if (start == caret || (english && (char.IsDigit(_shadow[start])
                || (_shadow[start] == '#' && start > 0 && _shadow[start - 1] == '#'))))
            { HideHints(); return; }

            string query = _shadow.ToString(start, caret - start);
            if (_hintQuery != query || _hintLibrary != CommandLibrary.Categories
                || _hintEngine != _cfg.Engine || _hintUsageVersion != _cfg.CompletionUsageVersion)
            {
                var items = new List<HintItem>();
                // A common misspelling of BREAK.
                if (query.Equals("braak", StringComparison.OrdinalIgnoreCase))
                {
                    CommandInfo repair = CommandLibrary.Find("BREAK");
                    if (repair != null) items.Add(new HintItem(repair, true));
                }
                // At most 100 entries, counting the spelling correction.
                foreach (CommandInfo command in RankedHintMatches(query, english)
                    .Take(100 - items.Count))
                    items.Add(new HintItem(command));
                if (items.Count == 0)
                {
                    HideHints();
                }
                // Reuse existing entries instead of clearing the list on every keypress.
                int common = Math.Min(_hints.Items.Count, items.Count);
                for (int i = 0; i < common; i++) _hints.Items[i] = items[i];
                for (int i = _hints.Items.Count - 1; i >= items.Count; i--)
                    _hints.Items.RemoveAt(i);
                for (int i = common; i < items.Count; i++) _hints.Items.Add(items[i]);
                if (_hints.Items.Count > 0) _hints.SelectedIndex = 0;
                _hintQuery = query; _hintLibrary = CommandLibrary.Categories;
                _hintEngine = _cfg.Engine; _hintUsageVersion = _cfg.CompletionUsageVersion;
            }
            if (_hints.Items.Count == 0) { HideHints(); return; }
            _hintStart = start; _hintCaret = _hintEnd = caret;
            while (_hintEnd < _shadow.Length && QueryChar(_shadow[_hintEnd], english)) _hintEnd++;
            if (query.StartsWith("<$", StringComparison.Ordinal) && _hintEnd < _shadow.Length
                && _shadow[_hintEnd] == '>') _hintEnd++;
            if (query.StartsWith("[@", StringComparison.Ordinal) && _hintEnd < _shadow.Length
                && _shadow[_hintEnd] == ']') _hintEnd++;
            Point point = _rtb.GetPositionFromCharIndex(caret);
            Point begin = _rtb.GetPositionFromCharIndex(start);
            // Uses the X of the query start when it is on the caret's display row and inside the
            // view, so the list lines up with the start of the word.
            if (begin.Y == point.Y && begin.X >= 0 && begin.X < _rtb.ClientSize.Width)
                point.X = begin.X;
            point.Offset(_rtb.Left, _rtb.Top);
            IntPtr handle = _hints.Handle;
            // At most 8 rows plus a 4-pixel border, and never taller than the control.
            int height = Math.Min(ClientSize.Height, Math.Min(8, _hints.Items.Count) * _hints.ItemHeight + 4);
            int width = Math.Min(_rtb.Width, 480);
            int below = point.Y + _rtb.Font.Height + 3;
            // Shown below the caret line when it fits; otherwise above the line, clamped to 0.
            // Horizontally it stays within the control.
            _hints.SetBounds(Math.Max(_rtb.Left, Math.Min(point.X, ClientSize.Width - width)),
                below + height <= ClientSize.Height ? below : Math.Max(0, point.Y - height), width, height);
            if (!_hints.Visible) { _hints.BringToFront(); _hints.Visible = true; }
        }

        /// <summary>
        /// Enter handling. Inserts a line break plus the current line's leading spaces and tabs (up
        /// to the caret), and one more tab when the text between the indent and the caret opens a
        /// block. For "  #IF" with the caret at its end, it inserts "\n  \t". An empty indent
        /// returns false, so the native Enter runs.
        /// </summary>
        private bool TryIndentNewLine()
        {
            if (!_cfg.AutoIndent || !_rtb.Focused || _rtb.ReadOnly
                || HasColumnSelection || _composing || _candidates != 0)
                return false;
            int caret = _rtb.SelectionStart, lineStart = caret;
            while (lineStart > 0 && _shadow[lineStart - 1] != '\n' && _shadow[lineStart - 1] != '\r') lineStart--;
            int indentEnd = lineStart;
            while (indentEnd < caret && (_shadow[indentEnd] == ' ' || _shadow[indentEnd] == '\t')) indentEnd++;
            string indent = _shadow.ToString(lineStart, indentEnd - lineStart);
            if (IndentHeader.IsMatch(_shadow.ToString(indentEnd, caret - indentEnd))) indent += "\t";
            if (indent.Length == 0) return false;
            // Goes through the SelectedText bracket, so it becomes one recorded change.
            _rtb.SelectedText = "\n" + indent;
            return true;
        }

        /// <summary>
        /// Client point where the current tooltip was shown. MouseMove hides the tooltip when the
        /// pointer leaves it, and a non-null value blocks the hover help.
        /// </summary>
        private Point? _helpAnchor;
        private void HideHelp()
        {
            _parameterHover.Stop();
            if (!_helpAnchor.HasValue) return;
            _helpAnchor = null;
            _help.Hide(_rtb);
        }

        /// <summary>
        /// Keys for help, jumps and the completion list. F3 or F4 request a jump from the caret,
        /// and F1 shows help for the command under the mouse. Up and Down move in the list; Tab or
        /// Enter insert. Returning false passes the key on.
        /// </summary>
        private bool HandleHintKey(Keys key)
        {
            if (HasColumnSelection || _composing || _candidates != 0 || !_rtb.Focused) return false;
            if (key == Keys.F3 || key == Keys.F4)
            {
                HideHints();
                HideHelp();
                RequestJump(_rtb.SelectionStart, key == Keys.F4);
                return true;
            }
            if (key == Keys.F1)
            {
                Point mouse = _rtb.PointToClient(Control.MousePosition);
                CommandInfo command = CommandAtPoint(mouse);
                HideHints();
                HideHelp();
                if (command != null)
                {
                    _helpAnchor = mouse;
                    _help.Show("引擎：" + command.Engine + "\n名称：" + command.Name
                        + "\n类型：" + command.Category + "\n语法：" + command.Syntax
                        + "\n中文说明：" + command.Description,
                        _rtb, mouse.X, mouse.Y + _rtb.Font.Height, 20000);
                }
                return true;
            }
            if (key != Keys.Return && key != Keys.Tab && key != Keys.Up && key != Keys.Down
                && key != Keys.Escape) return false;
            if (key == Keys.Escape && _hints.Visible) { HideHints(); return true; }
            // With a rebuild pending, Tab or Enter refresh the list now, so the choice matches the
            // text actually typed.
            if (_hintTimer.Enabled && (key == Keys.Return || key == Keys.Tab))
            {
                if (_hints.Visible)
                {
                    _hintTimer.Stop();
                    RefreshHints();
                }
            }
            if (!_hints.Visible) return false;
            // A list built for another library, caret or selection, or still waiting for a
            // rebuild, is closed and the key passes through.
            if (_hintLibrary != CommandLibrary.Categories || _rtb.ReadOnly || _rtb.SelectionLength != 0
                || _rtb.SelectionStart != _hintCaret || _hintTimer.Enabled)
            { HideHints(); return false; }
            switch (key)
            {
                case Keys.Up: _hints.SelectedIndex = Math.Max(0, _hints.SelectedIndex - 1); break;
                case Keys.Down: _hints.SelectedIndex = Math.Min(_hints.Items.Count - 1, _hints.SelectedIndex + 1); break;
                case Keys.Tab: case Keys.Return:
                    // Inserts the command name. When nothing but spaces follows the query on the
                    // line, it also inserts the syntax arguments, with sample paths filled in. For
                    // a syntax "GIVE name count" with name GIVE, the arguments are "name count".
                    CommandInfo chosen = ((HintItem)_hints.SelectedItem).Command;
                    string insertion = chosen.Name;
                    int argumentStart = _hintEnd;
                    while (argumentStart < _shadow.Length
                        && (_shadow[argumentStart] == ' ' || _shadow[argumentStart] == '\t'))
                        argumentStart++;
                    string suggestedArguments = (chosen.Syntax ?? "").Trim();
                    // Only complete arguments at the end of a line, not over
                    // existing arguments.
                    if ((argumentStart == _shadow.Length || _shadow[argumentStart] == '\r' || _shadow[argumentStart] == '\n')
                        && suggestedArguments.Length > chosen.Name.Length
                        && suggestedArguments.StartsWith(chosen.Name, StringComparison.OrdinalIgnoreCase)
                        && char.IsWhiteSpace(suggestedArguments[chosen.Name.Length]))
                    {
                        insertion += " " + CompletePathArguments(chosen,
                            suggestedArguments.Substring(chosen.Name.Length).TrimStart(),
                            _cfg.Engine, _cfg.EspEnabled);
                    }
                    HideHints();
                    ReplaceHint(insertion);
                    // Usage counts feed HintUsageRank, so commands picked more often rise in later
                    // lists.
                    _cfg.RecordCompletion(chosen.Name);
                    HideHints();
                    break;
                default: return false; // Right keeps normal caret movement
            }
            return true;
        }

        /// <summary>
        /// Replaces the hint range with the insertion, with redraw and events suppressed, then
        /// raises the text and selection handlers once. _lastStart/_lastLength are set to the caret
        /// first, because RecordChange runs at depth 0 and takes them as the Before selection. Undo
        /// therefore restores the caret where the user was typing.
        /// </summary>
        private void ReplaceHint(string insertion)
        {
            var box = (HistoryBox)_rtb;
            _lastStart = box.SelectionStart;
            _lastLength = 0;
            Point scroll = GetEditorScrollPosition();
            _suppressCursor = _suppressText = true;
            SendMessage(box.Handle, WM_SETREDRAW, 0, 0);
            try
            {
                box.Select(_hintStart, _hintEnd - _hintStart);
                box.SelectedText = insertion;
                Point current = GetEditorScrollPosition();
                Point caret = Position(box.SelectionStart);
                // Converts the caret position to what it would be at the old scroll offset. The
                // old viewport is kept when the caret would still be fully visible; otherwise the
                // view scrolls to the caret.
                caret.Offset(current.X - scroll.X, current.Y - scroll.Y);
                int textHeight = Math.Max(1, (int)Math.Round(box.Font.Height * box.ZoomFactor));
                // Keep the viewport when the caret is still visible in it.
                if (box.ClientRectangle.Contains(caret) && caret.Y + textHeight <= box.ClientSize.Height)
                    RestoreEditorScrollPositionCore(scroll, current);
                else
                    SendMessage(box.Handle, 0x00B7 /*EM_SCROLLCARET*/, 0, 0);
            }
            finally
            {
                _suppressCursor = _suppressText = false;
                EndEditorRedraw();
            }
            Rtb_TextChanged(box, EventArgs.Empty);
            Rtb_SelectionChanged(box, EventArgs.Empty);
        }

        /// <summary>
        /// For built-in commands, replaces placeholder arguments with sample paths.
        /// F3Target.PathArguments gives 1-based argument positions, and the switch overrides the
        /// main position for specific commands. A command tied to a single engine uses that engine;
        /// "ESP" commands use the current engine.
        /// </summary>
        private static string CompletePathArguments(CommandInfo cmd, string arguments,
            string engine, bool esp)
        {
            if (!cmd.IsBuiltIn) return arguments;
            string command = cmd.Name.ToUpperInvariant();
            if (cmd.Engine != "ESP") engine = cmd.Engine;
            int relative;
            bool external;
            int suggested = F3Target.PathArguments(command, engine, esp,
                out relative, out external);
            switch (command)
            {
                case "#CALL": case "#CALLEX": case "#INCLUDE": case "FORCEDIRECTORIES":
                case "PLAYSOUND": case "PLAYSOUNDEXT": case "PLAYMP3":
                case "PLAYMUSIC": case "PLAYMUSICEX":
                    suggested = 1;
                    break;
                case "CREATENPC":
                    suggested = 6;
                    break;
                case "READEXCEL":
                    suggested = engine == "996M2 PC" ? 1 : 0;
                    break;
                case "SETWEATHEREFFECT":
                    suggested = engine == "翎风" ? 5 : 0;
                    break;
                case "LOADMONITEMS":
                    suggested = engine == "翎风" ? 2 : 0;
                    break;
            }
            // 0 means no path argument, so the syntax text is kept as is.
            if (suggested == 0) return arguments;
            var values = CompletionArgument.Matches(arguments);
            if (relative > 0 && relative <= values.Count)
                arguments = ReplacePathExample(arguments, values[relative - 1], command);
            if (suggested <= values.Count)
                arguments = ReplacePathExample(arguments, values[suggested - 1], command);
            return arguments;
        }

        /// <summary>
        /// Replaces one argument token only when its whole text, or the part before its first
        /// bracket, is the expected placeholder for the command. The switch is on the command first
        /// and on the placeholder name in the default branch. When nothing matches, the arguments
        /// are returned unchanged.
        /// </summary>
        private static string ReplacePathExample(string arguments, Match token, string command)
        {
            string value = token.Value, replacement = null;
            int bracket = value.IndexOfAny(new[] { '(', '（' });
            string placeholder = bracket < 0 ? value : value.Substring(0, bracket);
            switch (command)
            {
                case "#CALL":
                    if (value == "[\\文件夹\\文本.txt]") replacement = "[\\公共\\入口.txt]";
                    break;
                case "#CALLEX":
                    if (value == "[\\脚本.txt]") replacement = "[\\公共\\入口.txt]";
                    break;
                case "#INCLUDE":
                    if (value == "配置文件.ini") replacement = "常量配置.ini";
                    break;
                case "FORCEDIRECTORIES":
                    if (value == "目录") replacement = "..\\QuestDiary\\数据目录";
                    break;
                case "ADDTEXTLIST": case "DELTEXTLIST":
                    if (value == "文件位置") replacement = "..\\QuestDiary\\数据列表.txt";
                    break;
                case "PLAYSOUND": case "PLAYSOUNDEXT":
                    if (value == "文件位置") replacement = "wav\\提示.wav";
                    break;
                case "PLAYMUSIC": case "PLAYMUSICEX":
                    if (value == "文件位置" || value == "文件") replacement = "背景音乐.mp3";
                    break;
                case "CREATENPC":
                    if (value == "脚本文件") replacement = "传送员";
                    break;
                case "SETWEATHEREFFECT":
                    if (placeholder == "wav\\音乐文件.后缀") replacement = "wav\\天气.wav";
                    break;
                case "PLAYMP3":
                    if (value == "网络地址或本地文件名") replacement = "背景音乐.mp3";
                    break;
                case "READEXCEL":
                    if (value == "表格路径") replacement = "..\\QuestDiary\\数据表.xls";
                    break;
                case "LOADMONITEMS":
                    if (value == "配置文件名") replacement = "爆率配置.txt";
                    break;
                case "GETGJCSV":
                    if (value == "参数1") replacement = "..\\QuestDiary\\数据表.csv";
                    break;
                case "ESPFILEEXISTS": case "ESPDELTEXTLISTLINE":
                case "ESPGETTEXTLINECOUNT":
                    if (value == "参数1") replacement = "..\\QuestDiary\\数据列表.txt";
                    break;
                case "ESPHEAVYLOADTEXTLIST": case "ESPSAVETEXTLIST":
                    // Only the main text-list parameter, 参数一 followed by
                    // (文件名, gets a path.
                    if (bracket >= 0 && placeholder == "参数一"
                        && value.Substring(bracket).StartsWith("(文件名", StringComparison.Ordinal))
                        replacement = "..\\QuestDiary\\数据列表.txt";
                    break;
                default:
                    // Generic file placeholders get a path whose extension follows the command
                    // family: commands containing CONFIGFILE get an .ini, CSV commands a .csv, and
                    // the rest a .txt list.
                    switch (placeholder)
                    {
                        case "路径": case "文件路径": case "文本路径": case "文件名":
                        case "文件名称": case "文件":
                            if (command.IndexOf("CONFIGFILE", StringComparison.Ordinal) >= 0)
                                replacement = "..\\QuestDiary\\配置.ini";
                            else if (command.StartsWith("CSV", StringComparison.Ordinal)
                                || command == "NEWREADCSV" || command == "NEWDQCSV" || command == "GETHLCSV")
                                replacement = "..\\QuestDiary\\数据表.csv";
                            else replacement = "..\\QuestDiary\\数据列表.txt";
                            break;
                        case "源文件": case "路径一": replacement = "..\\QuestDiary\\源文件.txt"; break;
                        case "目标文件": case "路径二": replacement = "..\\QuestDiary\\目标文件.txt"; break;
                        case "变量路径": case "自定义变量文件路径": replacement = "..\\QuestDiary\\变量数据.txt"; break;
                        case "保存路径": case "排序后列表的保存路径": replacement = "..\\QuestDiary\\排行结果.txt"; break;
                        case "名字路径": replacement = "..\\QuestDiary\\名字列表.txt"; break;
                        case "导出文本路径": replacement = "..\\QuestDiary\\行会列表.txt"; break;
                        case "捡取列表文件名": replacement = "..\\QuestDiary\\拾取列表.txt"; break;
                    }
                    break;
            }
            // The token's Index is only valid for the string it was matched in.
            return replacement == null ? arguments
                : arguments.Remove(token.Index, token.Length).Insert(token.Index, replacement);
        }

        /// <summary>
        /// Pops up a menu of timing lines for AutoRunRobot files. The menu is built once. Each item
        /// inserts a "#AutoRun NPC" line with its timing keyword, an example value (a time for the
        /// daily and weekly modes, "1" otherwise) and the description as the label, at the caret.
        /// </summary>
        private void ShowRobotTiming(Control anchor, Point location)
        {
            if (_parameterFile != ParameterFile.AutoRunRobot || !Visible
                || _composing || _candidates != 0) return;
            if (_robotTimingMenu == null)
            {
                _robotTimingMenu = new ContextMenuStrip { ShowImageMargin = false };
                _robotTimingMenu.Items.Add(new ToolStripLabel("点击一行插入到光标处"));
                _robotTimingMenu.Items.Add(new ToolStripSeparator());
                foreach (string line in RobotTimingLines)
                {
                    int separator = line.IndexOf('：');
                    string timing = line.Substring(0, separator);
                    string example = timing == "RunOnDay" ? "00:00"
                        : (timing == "RUNONWEEK" ? "1:00:00" : "1");
                    // Declared inside the loop, so each item's handler captures its own command
                    // line.
                    string command = "#AutoRun NPC " + timing + " " + example + " @" + line.Substring(separator + 1);
                    _robotTimingMenu.Items.Add(line, null, (object s, EventArgs e) => {
                        if (_rtb.ReadOnly) return;
                        _rtb.SelectedText = command;
                        _rtb.Focus();
                    });
                }
            }
            if (!_robotTimingMenu.Visible) _robotTimingMenu.Show(anchor, location);
        }

        private enum ParameterFile { None, MonGen, Merchant, Npcs, Robot, AutoRunRobot }
        private ParameterFile _parameterFile;
        private string _documentPath;
        private LinkLabel _parameterHeader;
        private ContextMenuStrip _robotTimingMenu;

        /// <summary>
        /// Setting the same path again does nothing. A new path refreshes the header, because the
        /// header depends on the file name.
        /// </summary>
        internal string DocumentPath
        {
            get { return _documentPath; }
            set
            {
                if (string.Equals(_documentPath, value, StringComparison.Ordinal)) return;
                _documentPath = value;
                RefreshParameterHeader();
            }
        }

        /// <summary>
        /// Picks the header text, link and tooltip from the file name, compared case-insensitively,
        /// and sets _parameterFile, which drives hover help and the timing menu. Other names hide
        /// the header.
        /// </summary>
        internal void RefreshParameterHeader()
        {
            HideHelp();
            if (_robotTimingMenu != null) _robotTimingMenu.Close();
            string text = "";
            string help = "";
            _parameterFile = ParameterFile.None;
            switch ((Path.GetFileName(DocumentPath) ?? "").ToLowerInvariant())
            {
                case "mongen.txt":
                    _parameterFile = ParameterFile.MonGen;
                    text = "地图代码     坐标 X     坐标 Y     怪物名称     范围     数量     刷新间隔";
                    help = "前七列依次对应上方字段；第 7 列为刷新间隔，单位以当前引擎说明为准。";
                    break;
                case "merchant.txt":
                    _parameterFile = ParameterFile.Merchant;
                    text = "第 1 列：脚本名     第 2 列：地图编号     第 5 列：NPC 名称";
                    help = "F3 使用第 1、2 列定位 NPC 脚本；第 5 列是游戏内显示的 NPC 名称。";
                    break;
                case "npcs.txt":
                    _parameterFile = ParameterFile.Npcs;
                    text = "第 1 列：脚本名     第 3 列：地图编号";
                    help = "F3 使用第 1、3 列定位 NPC 脚本。";
                    break;
                case "robot.txt":
                    _parameterFile = ParameterFile.Robot;
                    text = "机器人名称     脚本名称";
                    help = "第 1 列为机器人名称，第 2 列为脚本名称。";
                    break;
                case "autorunrobot.txt":
                    _parameterFile = ParameterFile.AutoRunRobot;
                    text = "#AutoRun NPC     运行模式     时间参数     @触发标签     ▾ 点击插入说明";
                    // The help text lives in the dropdown itself.
                    break;
            }
            _parameterHeader.Text = text;
            _parameterHeader.LinkArea = _parameterFile == ParameterFile.AutoRunRobot
                ? new LinkArea(text.Length - RobotTimingLink.Length, RobotTimingLink.Length)
                : new LinkArea(0, 0);
            // Empty text hides the header. AutoRunRobot gets a link but no tooltip.
            _parameterHeader.Visible = text.Length != 0;
            _help.SetToolTip(_parameterHeader, text.Length == 0
                || _parameterFile == ParameterFile.AutoRunRobot ? null
                : text + "\n" + help);
        }

        private string TimeParameterHelp(string line, int column)
        {
            if (_parameterFile != ParameterFile.MonGen && (_parameterFile != ParameterFile.AutoRunRobot || _cfg.Engine != "新GOM")) return null;
            int comment = line.IndexOf(';');
            if (comment >= 0) line = line.Substring(0, comment);
            var tokens = ParameterToken.Matches(line);
            foreach (Match token in tokens)
                if (token.Index <= column && token.Value.StartsWith("//", StringComparison.Ordinal)) return null;
            if (_parameterFile == ParameterFile.MonGen)
            {
                if (tokens.Count < 7 || !OverParameter(tokens[6], column) || !PositiveOrZero(tokens[6].Value)) return null;
                return "第 7 列：刷新间隔。单位以当前引擎说明为准。";
            }

            if (tokens.Count < 5 || !tokens[0].Value.Equals("#AutoRun", StringComparison.OrdinalIgnoreCase)
                || !tokens[1].Value.Equals("NPC", StringComparison.OrdinalIgnoreCase)
                || !tokens[4].Value.StartsWith("@", StringComparison.Ordinal) || tokens[4].Length < 2
                || (!OverParameter(tokens[2], column) && !OverParameter(tokens[3], column))) return null;
            string value = tokens[3].Value, unit;
            switch (tokens[2].Value.ToUpperInvariant())
            {
                case "DAY": unit = "天"; break;
                case "HOUR": unit = "小时"; break;
                case "MIN": unit = "分钟"; break;
                case "SEC": unit = "秒"; break;
                case "RUNONDAY":
                    // Daily and weekly modes give help only when the value has the right time
                    // format.
                    return DailyTime.IsMatch(value) ? "RUNONDAY：每天在指定时刻执行，格式 H:MM。" : null;
                case "RUNONWEEK":
                    return WeeklyTime.IsMatch(value) ? "RUNONWEEK：每周在指定时刻执行，格式 W:H:MM（星期:小时:分钟）。" : null;
                default: return null;
            }
            return PositiveOrZero(value) ? "每隔 " + value + " " + unit + "执行一次。" : null;
        }

        /// <summary>
        /// NumberStyles.None accepts digits only: no sign, spaces or separators. Values beyond int
        /// range also fail.
        /// </summary>
        private static bool PositiveOrZero(string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Half-open test: column is inside [Index, Index + Length).
        /// </summary>
        private static bool OverParameter(Capture token, int column)
        {
            return column >= token.Index && column < token.Index + token.Length;
        }

        /// <summary>
        /// Hit-tests the character under the point, or the one before it, against its drawn cell.
        /// The width comes from the next character's position or from measuring the glyph, and the
        /// height from the zoomed font. Points over the completion list are ignored. The line and
        /// column are then passed to TimeParameterHelp.
        /// </summary>
        private string TimeParameterAtPoint(Point p)
        {
            Rectangle box = _rtb.ClientRectangle;
            if (box.Contains(p) && (!_hints.Visible
                || !_hints.Bounds.Contains(PointToClient(_rtb.PointToScreen(p)))))
            {
                int hit = _rtb.GetCharIndexFromPosition(p);
                for (int index = hit; index >= Math.Max(0, hit - 1); index--)
                {
                    if (index >= _shadow.Length || Char.IsWhiteSpace(_shadow[index])) continue;
                    Point begin = Position(index), end = Position(index + 1);
                    int width = end.Y == begin.Y && end.X > begin.X ? end.X - begin.X
                        : TextRenderer.MeasureText(_shadow[index].ToString(), _rtb.Font,
                            Size.Empty, TextFormatFlags.NoPadding).Width;
                    int lineHeight = Math.Max(1,
                        (int)Math.Round(_rtb.Font.Height * _rtb.ZoomFactor));
                    var cell = new Rectangle(begin.X, begin.Y, width, lineHeight);
                    if (!cell.Contains(p)) continue;
                    int lineStart = index, lineEnd = index;
                    while (lineStart > 0 && _shadow[lineStart - 1] != '\n' && _shadow[lineStart - 1] != '\r') lineStart--;
                    while (lineEnd < _shadow.Length && _shadow[lineEnd] != '\n' && _shadow[lineEnd] != '\r') lineEnd++;
                    return TimeParameterHelp(_shadow.ToString(lineStart, lineEnd - lineStart), index - lineStart);
                }
            }
            return null;
        }

        private void ShowTimeParameter()
        {
            _parameterHover.Stop();
            // No hover help during IME input, while a button is held, or while another tooltip is
            // shown.
            if (!Visible || _composing || _candidates != 0 || Control.MouseButtons != MouseButtons.None || _helpAnchor.HasValue) return;
            Point p = _rtb.PointToClient(Control.MousePosition);
            string help = TimeParameterAtPoint(p);
            if (help == null) return;
            _helpAnchor = p;
            _help.Show(help, _rtb, p.X, p.Y + _rtb.Font.Height, 8000);
        }

        /// <summary>
        /// Finds the library entry under the mouse for F1 help. For MapInfo.txt it asks for a map
        /// parameter. Otherwise it tries, in order: the leading "[@...]" label, comment lines
        /// (none), a variable, the first command on the line (including its part after a dot), then
        /// the word under the point.
        /// </summary>
        private CommandInfo CommandAtPoint(Point p)
        {
            Rectangle box = _rtb.ClientRectangle;
            if (!box.Contains(p) || (_hints.Visible && _hints.Bounds.Contains(PointToClient(_rtb.PointToScreen(p)))))
                return null;
            int hit = _rtb.GetCharIndexFromPosition(p);
            bool map = string.Equals(Path.GetFileName(DocumentPath), "MapInfo.txt",
                StringComparison.OrdinalIgnoreCase);
            for (int index = hit; index >= Math.Max(0, hit - 1); index--)
            {
                if (index >= _shadow.Length || Char.IsWhiteSpace(_shadow[index])) continue;
                Point begin = _rtb.GetPositionFromCharIndex(index);
                Point end = _rtb.GetPositionFromCharIndex(index + 1);
                int width = end.Y == begin.Y && end.X > begin.X ? end.X - begin.X
                    : TextRenderer.MeasureText(_shadow[index].ToString(), _rtb.Font,
                        Size.Empty, TextFormatFlags.NoPadding).Width;
                // Uses the unzoomed font height, unlike the other hit tests here.
                if (!new Rectangle(begin.X, begin.Y, width, _rtb.Font.Height + 1).Contains(p)) continue;
                int line = index, endLine = index;
                while (line > 0 && _shadow[line - 1] != '\n' && _shadow[line - 1] != '\r') line--;
                while (endLine < _shadow.Length && _shadow[endLine] != '\n' && _shadow[endLine] != '\r') endLine++;
                string lineText = _shadow.ToString(line, endLine - line);
                int column = index - line;
                if (map) return CommandLibrary.MapParameterAt(lineText, column, _cfg.Engine);
                bool fixedTriggerCode = _cfg.Engine == "996M2 PC";
                Group trigger = HelpTrigger.Match(lineText).Groups[1];
                if (trigger.Success && column >= trigger.Index && column < trigger.Index + trigger.Length)
                    return CommandLibrary.Find(trigger.Value) ?? (fixedTriggerCode
                        ? CommandLibrary.Find(Regex.Replace(
                            trigger.Value, @"[0-9]+(?=\]$)", "X"))
                        : null);
                string triggerText = lineText.TrimStart();
                if (triggerText.StartsWith(";", StringComparison.Ordinal)
                    || triggerText.StartsWith("//", StringComparison.Ordinal)) return null;
                foreach (Match variable in (fixedTriggerCode ? HelpVariable996 : HelpVariable).Matches(lineText))
                    if (column >= variable.Index && column < variable.Index + variable.Length)
                    {
                        CommandInfo info = CommandLibrary.Find(variable.Value);
                        if (info == null && fixedTriggerCode
                            && variable.Value.StartsWith("<$STR(", StringComparison.OrdinalIgnoreCase))
                            info = CommandLibrary.Find("<$STR(变量)>");
                        if (info != null) return info;
                        break;
                    }
                Group lineCommand = HelpLineCommand.Match(lineText).Groups["name"];
                if (lineCommand.Success)
                {
                    CommandInfo info = CommandLibrary.Find(lineCommand.Value);
                    int dot = lineCommand.Value.IndexOf('.');
                    if (info == null && dot >= 0)
                        info = CommandLibrary.Find(lineCommand.Value.Substring(dot + 1));
                    if (info != null) return info;
                }
                // Only name characters or '#' can start the fallback word lookup.
                if (!NameChar(_shadow[index]) && _shadow[index] != '#') return null;
                int start = CommandStart(index + 1), endCommand = index + 1;
                if (_shadow[start] == '#' && start > 0 && _shadow[start - 1] == '#') return null; // line comment
                while (endCommand < _shadow.Length && NameChar(_shadow[endCommand])) endCommand++;
                return CommandLibrary.Find(_shadow.ToString(start, endCommand - start));
            }
            return null;
        }

        public RichTextBox TextBox { get { return _rtb; } }

        /// <summary>
        /// F4 tries F3Target.GotoSection on the caret line, then F3Target.NpcSection, and raises
        /// the matching event with the name found. F3 hands the raw line and column to
        /// JumpRequested. Nothing is raised when no handler is attached.
        /// </summary>
        private void RequestJump(int index, bool labelJump)
        {
            if (index > _shadow.Length) return;
            int start = index, end = index;
            while (start > 0 && _shadow[start - 1] != '\n' && _shadow[start - 1] != '\r') start--;
            while (end < _shadow.Length && _shadow[end] != '\n' && _shadow[end] != '\r') end++;
            string line = _shadow.ToString(start, end - start);
            int column = index - start;
            if (labelJump)
            {
                string target = F3Target.GotoSection(line, column);
                if (target != null) { if (GotoJumpRequested != null) GotoJumpRequested(target); }
                else
                {
                    target = F3Target.NpcSection(line, column);
                    if (target != null && NpcJumpRequested != null) NpcJumpRequested(target);
                }
            }
            else if (JumpRequested != null) JumpRequested(line, column);
        }
        internal event Action<string, int> JumpRequested;
        internal event Action<string> GotoJumpRequested;
        internal event Action<string> NpcJumpRequested;

        /// <summary>
        /// Raised after an edit is recorded. During IME composition it is held back and raised once
        /// when the composition ends.
        /// </summary>
        public event EventHandler TextChangedEx;
        /// <summary>
        /// Raised for caret moves outside edit brackets and composition. Inside a bracket it waits
        /// for EndEdit.
        /// </summary>
        public event EventHandler CursorChanged;

        /// <summary>
        /// Drops both history stacks and reseeds the shadow, the section heads and the highlight
        /// cache from the control text. It must run whenever the text is replaced outside the
        /// history, or later diffs will be made against stale text.
        /// </summary>
        public void ResetHistory()
        {
            _undo.Clear(); _redo.Clear();
            string text = _highlightText = _rtb.Text;
            _shadow = new StringBuilder(text);
            _sectionHeads.Clear();
            IndexSectionLines(text, 0, 0);
            _lineNumPanel.Invalidate();
            _initialized = true;
            _lastStart = _rtb.SelectionStart;
            _lastLength = _rtb.SelectionLength;
        }

        /// <summary>
        /// Turns the last native edit into one Change and updates the shadow to match. It does
        /// nothing during Replay or the initial load. A recorded change also clears redo and sets
        /// _initialized.
        /// </summary>
        private void RecordChange()
        {
            var box = (HistoryBox)_rtb;
            if (_replaying || box.loading) return;

            // Inside a bracket, the selection captured when it opened; at depth 0, the last known
            // selection.
            int before = box.depth > 0 ? box.start : _lastStart;
            int beforeLength = box.depth > 0 ? box.length : _lastLength;
            int after = box.SelectionStart, afterLength = box.SelectionLength;
            int at = before, removed = beforeLength;
            // Positive when the text got shorter, negative when it grew.
            int shrink = _shadow.Length - box.TextLength;

            // A typed character or a single deletion has a compact delta;
            // anything else is diffed against the shadow text.
            string replacement;
            // One typed character replacing the prior selection: the caret moved to at+1 and the
            // length changed by 1 - removed. For example, 3 selected characters at 10 overtyped by
            // 'x' give after 11 and shrink 2. Enter is stored as "\n" in the shadow.
            if (box.depth > 0 && (box.typed >= 32 || box.typed == '\r' || box.typed == '\t')
                && afterLength == 0 && after == at + 1 && at + removed <= _shadow.Length
                && shrink == removed - 1)
            {
                replacement = box.typed == '\r' ? "\n" : ((char)box.typed).ToString();
            }
            else if (box.depth > 0 && (box.typed == '\b' || box.typed == -1)
                && afterLength == 0 && after <= before && shrink > 0
                && (shrink == before + beforeLength - after
                    || (box.typed == -1 && beforeLength == 0 && after == before)))
            {
                removed = shrink;
                at = after;
                replacement = "";
            }
            else
            {
                // General case: trims the common prefix and suffix. "abcd" to "abXd" gives at 2,
                // removed "c", added "X".
                string now = box.Text, text = _shadow.ToString();
                int commonStart = 0;
                int oldEnd = text.Length, newEnd = now.Length;
                while (commonStart < oldEnd && commonStart < newEnd
                    && text[commonStart] == now[commonStart]) commonStart++;
                while (oldEnd > commonStart && newEnd > commonStart
                    && text[oldEnd - 1] == now[newEnd - 1]) { oldEnd--; newEnd--; }
                removed = oldEnd - commonStart;
                at = commonStart;
                replacement = now.Substring(commonStart, newEnd - commonStart);
            }

            string supplied = _shadow.ToString(at, removed);
            // A TextChanged with identical text, such as one from formatting, records nothing.
            if (supplied == replacement) return;
            _initialized = true;
            _undo.Push(new Change { At = at, Removed = supplied, Added = replacement,
                Before = before, BeforeLength = beforeLength,
                After = after, AfterLength = afterLength });
            _redo.Clear();
            UpdateShadow(at, removed, replacement);
        }

        private void IndexSectionLines(string text, int offset, int slot)
        {
            var heads = new List<int>();
            int start = 0;
            while (start < text.Length)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0) end = text.Length;
                int first = start;
                while (first < end && Char.IsWhiteSpace(text[first])) first++;
                if (first + 3 < end && text[first] == '[' && text[first + 1] == '@'
                    && text.IndexOf(']', first + 2, end - first - 2) > first + 2) heads.Add(offset + start);
                start = end + 1;
            }
            _sectionHeads.InsertRange(slot, heads);
        }

        /// <summary>
        /// Index of offset when present; otherwise the insertion point that keeps the list sorted.
        /// </summary>
        private int SectionSlot(int offset)
        {
            int found = _sectionHeads.BinarySearch(offset);
            return found >= 0 ? found : ~found;
        }

        /// <summary>
        /// Applies one edit to the shadow and keeps _sectionHeads in step. It widens the edit to
        /// whole lines, drops the heads inside them, shifts later heads by the length change and
        /// re-indexes only the rewritten lines. Heads at end + 1, the next line, are outside the
        /// removed range and are only shifted.
        /// </summary>
        private void UpdateShadow(int at, int removed, string added)
        {
            int start = at;
            while (start > 0 && _shadow[start - 1] != '\n') start--;
            int end = at + removed;
            while (end < _shadow.Length && _shadow[end] != '\n') end++;

            int first = SectionSlot(start), after = SectionSlot(end + 1);
            _sectionHeads.RemoveRange(first, after - first);
            int delta = added.Length - removed;
            if (delta != 0)
                for (int i = first; i < _sectionHeads.Count; i++) _sectionHeads[i] += delta;
            _shadow.Remove(at, removed).Insert(at, added);
            IndexSectionLines(_shadow.ToString(start, end + delta - start), start, first);
        }

        /// <summary>
        /// Ctrl+D. Inserts a copy of the caret line after it, using that line's own break (\r\n, \r
        /// or \n), or \n on the last line. The caret moves to the same column in the copy. Any
        /// rectangle ends first, and the scroll position is restored afterwards.
        /// </summary>
        private void DuplicateCurrentLine()
        {
            if (_rtb.ReadOnly) return;
            Point scroll = GetEditorScrollPosition();
            EndColumn();

            int caret = _rtb.SelectionStart;
            int start = caret, end = caret;
            while (start > 0 && _shadow[start - 1] != '\n' && _shadow[start - 1] != '\r') start--;
            while (end < _shadow.Length && _shadow[end] != '\n' && _shadow[end] != '\r') end++;
            string line = _shadow.ToString(start, end - start);
            string lineBreak = end < _shadow.Length ? _shadow[end].ToString() : "\n";
            if (lineBreak == "\r" && end + 1 < _shadow.Length && _shadow[end + 1] == '\n') lineBreak = "\r\n";

            var box = (HistoryBox)_rtb;
            int beforeStart = _rtb.SelectionStart, beforeLength = _rtb.SelectionLength;
            // Manual bracket, so the recorded Before is the caret, not the empty selection at the
            // line end.
            box.depth++;
            box.start = beforeStart; box.length = beforeLength; box.typed = 0;
            try
            {
                box.Select(end, 0);
                box.SelectedText = lineBreak + line;
                box.Select(end + lineBreak.Length + caret - start, 0);
            }
            finally { box.EndEdit(); }
            // The Change was recorded during SelectedText, before the caret moved into the copy,
            // so its After is corrected here for redo.
            if (_undo.Count != 0)
            {
                _undo.Peek().After = box.SelectionStart;
                _undo.Peek().AfterLength = 0;
            }
            RestoreEditorScrollPosition(scroll);
        }

        public void UndoEdit() { Replay(false); }
        public void RedoEdit() { Replay(true); }

        /// <summary>
        /// Moves the top Change of one stack to the other: it replaces the text at At, updates the
        /// shadow directly and restores the Before or After selection. _replaying makes
        /// RecordChange ignore the resulting TextChanged.
        /// </summary>
        private void Replay(bool forward)
        {
            var from = forward ? _redo : _undo;
            if (_composing || _candidates != 0
                || from.Count == 0 || _replaying || _rtb.ReadOnly) return;
            Change change = from.Peek();
            string remove = forward ? change.Removed : change.Added;
            string add = forward ? change.Added : change.Removed;
            Point scroll = Point.Empty;
            bool keepViewport = false;
            int textHeight = 0;
            if (!forward)
            {
                scroll = GetEditorScrollPosition();
                textHeight = Math.Max(1,
                    (int)Math.Round(_rtb.Font.Height * _rtb.ZoomFactor));
                Point restored = Position(change.At);
                // Undo keeps the current view when the change start is fully visible in it.
                keepViewport = restored.X >= 0 && restored.X < _rtb.ClientSize.Width
                    && restored.Y >= 0 && restored.Y + textHeight <= _rtb.ClientSize.Height;
            }

            var box = (HistoryBox)_rtb;
            _replaying = true;
            // Holds cursor notifications until EndEdit, so one CursorChanged follows the whole
            // replay.
            box.depth++;
            try
            {
                _rtb.Select(change.At, remove.Length);
                _rtb.SelectedText = add;
                UpdateShadow(change.At, remove.Length, add);
                from.Pop(); (forward ? _undo : _redo).Push(change);
                _rtb.Select(forward ? change.After : change.Before,
                    forward ? change.AfterLength : change.BeforeLength);
                if (keepViewport) RestoreEditorScrollPosition(scroll);
                else
                {
                    _rtb.ScrollToCaret();
                    if (!forward)
                    {
                        // Keep a little context above the restored caret.
                        int margin = Math.Min(2 * textHeight, _rtb.ClientSize.Height / 4);
                        int caret = Position(_rtb.SelectionStart).Y;
                        if (caret >= 0 && caret < margin)
                        {
                            int lines = (margin - caret + textHeight - 1) / textHeight;
                            SendMessage(_rtb.Handle, 0x00B6 /*EM_LINESCROLL*/, 0, -lines);
                        }
                    }
                }
            }
            finally { _replaying = false; box.EndEdit(); }
        }

        internal bool IsImeActive { get { return _composing || _candidates != 0; } }

        // ---- Column selection ----
        private struct ColumnRow
        {
            /// <summary>
            /// Start is the logical line start. Left and Right bound the row's part of the
            /// rectangle, and Left == Right makes the row a caret.
            /// </summary>
            internal int Start, Left, Right;
            internal ColumnRow(int start, int left, int right) { Start = start; Left = left; Right = right; }
        }
        private readonly List<ColumnRow> _rows = new List<ColumnRow>();
        public EditorBox(ConfigManager cfg) { _cfg = cfg; BuildUI(); }

        /// <summary>
        /// Builds the child controls and wires their events. Docking is laid out from the
        /// last-added control: the header spans the top, the line-number panel takes the left edge
        /// below it, and the RichTextBox fills the rest. The hint list, added first, is positioned
        /// by hand above them.
        /// </summary>
        private void BuildUI()
        {
            Dock = DockStyle.Fill;
            DoubleBuffered = true;

            _lineNumPanel = new Panel { Dock = DockStyle.Left, Width = 66,
                BackColor = ColorScheme.Active(_cfg).LineNumBackColor };
            _lineNumPanel.Paint += LineNumPanel_Paint;
            try
            {
                // DoubleBuffered is protected on Panel, so it is set through reflection. A failure
                // leaves the panel unbuffered.
                typeof(Panel).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(_lineNumPanel, true, null);
            }
            catch { }

            _rtb = new HistoryBox(this)
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = ColorScheme.Active(_cfg).EditorBackColor,
                ForeColor = ColorScheme.Active(_cfg).EditorForeColor,
                Font = _cfg.GetFont(),
                WordWrap = _cfg.WordWrap,
                ImeMode = ImeMode.NoControl,
            };
            _hintTimer.Tick += (s, e) => { _hintTimer.Stop(); RefreshHints(); };
            _rtb.AcceptsTab = true;
            _rtb.DetectUrls = false;
            _rtb.HideSelection = false;
            _rtb.ContextMenuStrip = BuildContextMenu();
            _rtb.TextChanged += Rtb_TextChanged;
            _rtb.TextChanged += (s, e) => ClearOutlineFlash();
            _outlineFlashTimer.Tick += (s, e) => ClearOutlineFlash();
            _rtb.SelectionChanged += Rtb_SelectionChanged;
            // Scrolling hides tooltips, repaints the margin and may queue viewport colouring.
            _rtb.VScroll += (s, e) => { HideHelp(); _lineNumPanel.Invalidate(); ViewportChanged(); };
            _rtb.SizeChanged += (s, e) => { _lineNumPanel.Invalidate(); ViewportChanged(); };
            _rtb.FontChanged += (s, e) => _lineNumPanel.Invalidate();
            _rtb.HScroll += (s, e) => { HideHelp(); _lineNumPanel.Invalidate(); };
            _rtb.MouseWheel += (s, e) => HideHelp();
            _rtb.MouseLeave += (s, e) => HideHelp();
            _rtb.MouseMove += (s, e) =>
            {
                // Any movement away from the point where help appeared hides it.
                if (_helpAnchor.HasValue && e.Location != _helpAnchor.Value) HideHelp();
                if (!_helpAnchor.HasValue && e.Button == MouseButtons.None)
                {
                    // Hover help exists only for MonGen files and for AutoRunRobot files under
                    // that engine.
                    if (_parameterFile == ParameterFile.MonGen
                        || (_parameterFile == ParameterFile.AutoRunRobot && _cfg.Engine == "新GOM"))
                    {
                        // Restart the hover delay.
                        _parameterHover.Stop(); _parameterHover.Start();
                    }
                }
            };
            _parameterHover.Tick += (s, e) => ShowTimeParameter();
            _hlTimer = new Timer();
            _hlTimer.Interval = 200;
            // Full colouring 200 ms after the last change.
            _hlTimer.Tick += (s, e) => {
                _hlTimer.Stop();
                HighlightSyntax();
            };
            _viewportHighlightTimer.Tick += (s, e) => {
                _viewportHighlightTimer.Stop();
                // Skips while the scroll thumb is dragged or the control is gone. A deferred full
                // pass runs first. Otherwise a viewport-only pass runs only when the visible lines
                // leave the range the last partial pass covered.
                if (_trackingScrollThumb || IsDisposed || Disposing || !_rtb.Visible) return;
                if (_highlightAfterScroll) { HighlightSyntax(); return; }
                if (!_partialHighlight) return; // a full-document pass resumed first
                int first, last; GetVisibleHighlightRange(out first, out last);
                if (first < _highlightFrom || last > _highlightTo)
                    HighlightSyntax(true);
            };
            _hints.Pick = index => {
                // Mouse selection does not pass through RichTextBox key handling,
                // so it must re-check composition before replacing the query.
                if (!_rtb.Focused || _composing || _candidates != 0 || _hintTimer.Enabled) return;
                _hints.SelectedIndex = index;
                HandleHintKey(Keys.Tab);
            };
            Controls.Add(_hints);
            _rtb.LostFocus += (s, e) => { HideHints(); HideHelp(); };
            _rtb.MouseDown += (s, e) => { HideHints(); HideHelp(); };
            Controls.Add(_rtb);
            Controls.Add(_lineNumPanel);
            _parameterHeader = new LinkLabel { Dock = DockStyle.Top, Height = 24,
                Visible = false, TabStop = false, LinkArea = new LinkArea(0, 0),
                AutoEllipsis = true, Padding = new Padding(_lineNumPanel.Width + 3, 0, 4, 0),
                TextAlign = ContentAlignment.MiddleLeft, AccessibleName = "文件参数说明" };
            Controls.Add(_parameterHeader);
            // Only a left click opens the timing menu, just below the header and right of the
            // margin.
            _parameterHeader.LinkClicked += (object sender, LinkLabelLinkClickedEventArgs e) => {
                if (e.Button == MouseButtons.Left)
                    ShowRobotTiming(_parameterHeader, new Point(_lineNumPanel.Width, _parameterHeader.Height));
            };
            VisibleChanged += (s, e) => {
                if (!Visible && !IsDisposed)
                {
                    HideHelp();
                    _help.Hide(_parameterHeader);
                    if (_robotTimingMenu != null) _robotTimingMenu.Close();
                }
            };
            Disposed += (s, e) => {
                _parameterHover.Dispose(); _help.Dispose(); _outlineFlashTimer.Dispose();
                if (_robotTimingMenu != null) _robotTimingMenu.Dispose();
            };
            ApplyColors();
        }

        /// <summary>
        /// Segment of a path under column. Pure number pairs such as "3/4" are not paths. Segments
        /// made only of dots, and drive-like segments ending in ':', are skipped. In
        /// "..\QuestDiary\a.txt", a click on "a.txt" returns that segment and a click on ".."
        /// returns null.
        /// </summary>
        private static Capture ScriptPathSelectionAt(string line, int column)
        {
            foreach (Match path in ScriptPath.Matches(line))
            {
                if (!OverParameter(path, column) || Regex.IsMatch(path.Value, @"\A[0-9]+/[0-9]+\z")) continue;
                for (Match segment = ScriptPathSegment.Match(line, path.Index, path.Length);
                    segment.Success; segment = segment.NextMatch())
                {
                    string value = segment.Value;
                    if (value.Trim('.').Length != 0 && !value.EndsWith(":", StringComparison.Ordinal)
                        && OverParameter(segment, column))
                        return segment;
                }
            }
            return null;
        }

        private static Capture ScriptSelectionAt(string line, int column)
        {
            Capture path = ScriptPathSelectionAt(line, column);
            if (path != null) return path;
            const string opening = "[@$<({（【《“‘〈＜‹«｛［「『";
            const string closing = "]>)}）】》”’〉＞›»｝］」』";
            char hit = line[column];
            int index = column;
            // Step off surrounding brackets and sigils onto the name itself.
            if (opening.IndexOf(hit) >= 0)
                while (index < line.Length && opening.IndexOf(line[index]) >= 0) index++;
            else if (closing.IndexOf(hit) >= 0)
                while (index >= 0 && closing.IndexOf(line[index]) >= 0) index--;
            if (index != column && index >= 0 && index < line.Length)
            {
                path = ScriptPathSelectionAt(line, index);
                if (path != null) return path;
            }
            foreach (Match name in ScriptName.Matches(line))
                if (OverParameter(name, index)) return name;
            return null;
        }

        /// <summary>
        /// True when point lies inside the drawn cell of the character at index, with zoom applied.
        /// Line breaks and out-of-range indexes never contain the point.
        /// </summary>
        private bool ScriptCharacterContains(int index, Point point)
        {
            if (index < 0 || index >= _shadow.Length || _shadow[index] == '\r' || _shadow[index] == '\n')
                return false;
            Point begin = Position(index), end = Position(index + 1);
            int width = end.Y == begin.Y && end.X > begin.X ? end.X - begin.X
                : Math.Max(1, (int)Math.Round(
                    TextRenderer.MeasureText(_shadow[index].ToString(), _rtb.Font,
                        Size.Empty, TextFormatFlags.NoPadding).Width * _rtb.ZoomFactor));
            int height = Math.Max(1, (int)Math.Round(_rtb.Font.Height * _rtb.ZoomFactor));
            return new Rectangle(begin.X, begin.Y, width, height).Contains(point);
        }

        private void SelectScriptFeature(Point point)
        {
            if (_composing || _candidates != 0 || HasColumnSelection) return;
            int index = _rtb.GetCharIndexFromPosition(point);
            // A point past the end of a line can resolve to the next character, so the one before
            // is tried too.
            if (!ScriptCharacterContains(index, point)) index--;
            if (!ScriptCharacterContains(index, point)) return;
            int start = index, end = index;
            while (start > 0 && _shadow[start - 1] != '\r' && _shadow[start - 1] != '\n') start--;
            while (end < _shadow.Length && _shadow[end] != '\r' && _shadow[end] != '\n') end++;
            Capture selection = ScriptSelectionAt(_shadow.ToString(start, end - start), index - start);
            if (selection != null) _rtb.Select(start + selection.Index, selection.Length);
        }

        // Colours NPC text wrapped in <...> or {...} markup that ends with a
        // /FCOLOR, /SCOLOR or /AUTOCOLOR palette index.
        private void PaintNpcColors(string text, int from, int to)
        {
            // Most ranges have no colour codes, so the per-character scan is skipped for them.
            if (text.IndexOf("/FCOLOR", from, to - from, StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("/SCOLOR", from, to - from, StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("/AUTOCOLOR", from, to - from, StringComparison.OrdinalIgnoreCase) < 0)
                return;

            var starts = new Stack<int>();
            var complete = new List<Tuple<int, int, Color, int>>();
            int lineStart = from;
            while (lineStart < to)
            {
                int lineEnd = text.IndexOf('\n', lineStart, to - lineStart);
                if (lineEnd < 0) lineEnd = to;
                int first = lineStart;
                while (first < lineEnd && char.IsWhiteSpace(text[first])) first++;
                // Blank lines and lines starting with ';' or "//" are skipped.
                if (first >= lineEnd || text[first] == ';' || (first + 1 < lineEnd
                    && text[first] == '/' && text[first + 1] == '/')) { lineStart = lineEnd + 1; continue; }

                starts.Clear(); complete.Clear();
                int suffix = -1;
                for (int i = first; i < lineEnd; i++)
                {
                    // A stack of open '<' or '{' positions. suffix tracks the latest '/' after the
                    // newest opening, and a new opening resets it.
                    if (text[i] == '<' || text[i] == '{') { starts.Push(i); suffix = -1; }
                    else if (text[i] == '/') suffix = i;
                    else if (text[i] == '>' || text[i] == '}')
                    {
                        if (starts.Count != 0 && text[starts.Peek()] == (text[i] == '>' ? '<' : '{'))
                        {
                            int open = starts.Pop();
                            if (suffix > open)
                            {
                                Match colour = NpcColorSuffix.Match(text, suffix, i - suffix + 1);
                                int index;
                                Color value;
                                // Tuple: content start, suffix start, colour, position after the
                                // close. "<Hello/FCOLOR=5>" gives (1, 6, colour, 16). Indexes
                                // without a palette colour are skipped.
                                if (colour.Success && int.TryParse(colour.Groups[1].Value, out index)
                                    && EnginePalette.TryGetColor(index, out value))
                                    complete.Add(Tuple.Create(open + 1, suffix, value, i + 1));
                            }
                        }
                    }
                }

                // Enclosing pairs are painted first so nested ranges win;
                // markup inside a range keeps its own colour.
                foreach (Tuple<int, int, Color, int> range in Enumerable.Reverse(complete))
                {
                    int position = range.Item1;
                    for (Match marker = NpcColorMarkup.Match(text, position, range.Item2 - position);
                        marker.Success; marker = marker.NextMatch())
                    {
                        if (position < marker.Index)
                        {
                            _rtb.Select(position, marker.Index - position);
                            _rtb.SelectionColor = range.Item3;
                        }
                        position = marker.Index + marker.Length;
                    }
                    if (position < range.Item2)
                    {
                        _rtb.Select(position, range.Item2 - position);
                        _rtb.SelectionColor = range.Item3;
                    }
                    _rtb.Select(range.Item2, range.Item4 - range.Item2);
                    _rtb.SelectionColor = range.Item3;
                }
                lineStart = lineEnd + 1;
            }
        }

        /// <summary>
        /// Index of the topmost visible line, counted in display lines when word wrap is on.
        /// </summary>
        private int GetFirstVisibleDisplayLine()
        {
            const int EM_GETFIRSTVISIBLELINE = 0x00CE;
            return SendMessage(_rtb.Handle, EM_GETFIRSTVISIBLELINE, 0, 0);
        }

        internal void NavigateToOutline(int index)
        {
            _rtb.Select(index, 0);
            _rtb.ScrollToCaret();
            int first, last;
            GetVisibleHighlightRange(out first, out last);
            int context = Math.Min(3, Math.Max(0, (last - first) / 4));
            int line = _rtb.GetLineFromCharIndex(index);
            int topLine = Math.Max(0, line - context);
            int displayFirst = GetFirstVisibleDisplayLine();
            if (displayFirst > topLine)
                EditorBox.SendMessage(_rtb.Handle, 182 /*EM_LINESCROLL*/, 0, topLine - displayFirst);
            _outlineFlashOffset = index;
            _outlineFlashTimer.Stop();
            _outlineFlashTimer.Start();
            _lineNumPanel.Invalidate();
        }

        private void ClearOutlineFlash()
        {
            if (_outlineFlashOffset < 0) return;
            _outlineFlashOffset = -1;
            _outlineFlashTimer.Stop();
            _lineNumPanel.Invalidate();
        }

        /// <summary>
        /// Scrolls so the match's line sits about two-thirds down the view. With 30 lines visible,
        /// the top line becomes the match line minus 20. The scroll may go up or down.
        /// </summary>
        internal void ScrollToSearchMatch(int index)
        {
            _rtb.ScrollToCaret();
            int first, last;
            GetVisibleHighlightRange(out first, out last);
            int line = _rtb.GetLineFromCharIndex(index);
            int target = Math.Max(0, line - ((last - first) * 2 / 3));
            int delta = target - GetFirstVisibleDisplayLine();
            if (delta != 0) SendMessage(_rtb.Handle, 0x00B6 /*EM_LINESCROLL*/, 0, delta);
        }

        internal Point GetEditorScrollPosition()
        {
            const int EM_GETSCROLLPOS = 0x0400 + 221;
            Point p = Point.Empty;
            // Fills p with the pixel scroll offsets of the text.
            SendMessage(_rtb.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref p);
            return p;
        }

        internal void RestoreEditorScrollPosition(Point scroll)
        {
            RestoreEditorScrollPositionCore(scroll, GetEditorScrollPosition());
            _lineNumPanel.Invalidate();
        }

        private void RestoreEditorScrollPositionCore(Point scroll, Point current)
        {
            const int EM_SETSCROLLPOS = 0x0400 + 222;
            // Only sends the message when the position differs, avoiding a needless scroll.
            if (scroll != current)
                SendMessage(_rtb.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref scroll);
        }

        /// <summary>
        /// Re-enabling redraw does not repaint by itself, so the editor and margin are invalidated
        /// explicitly. Every WM_SETREDRAW 0 in this class is paired with this call.
        /// </summary>
        private void EndEditorRedraw()
        {
            SendMessage(_rtb.Handle, WM_SETREDRAW, 1, 0);
            _rtb.Invalidate(); _lineNumPanel.Invalidate();
        }

        private void ViewportChanged()
        {
            // A partial highlight must follow the viewport after scrolling.
            if ((_partialHighlight || _highlightAfterScroll) && !_suppressCursor)
                ResumeViewportHighlight();
        }

        private void ResumeViewportHighlight()
        {
            // Each call restarts the short timer, so a run of scroll events leads to a single
            // pass.
            if (_trackingScrollThumb || _rtb == null || IsDisposed || Disposing || !_rtb.Visible) return;
            _viewportHighlightTimer.Stop(); _viewportHighlightTimer.Start();
        }

        private void EndScrollTracking()
        {
            if (!_trackingScrollThumb) return;
            _trackingScrollThumb = false;
            ViewportChanged();
        }

        /// <summary>
        /// Entry point after any text change. Suppressed writes (formatting, ReplaceHint, IME
        /// swaps) and column compositions are ignored. Otherwise it drops the colour cache, ends a
        /// rectangle unless column code is writing, records the change, and then schedules
        /// colouring. TextChangedEx is held back while composing.
        /// </summary>
        private void Rtb_TextChanged(object sender, EventArgs e)
        {
            if (_suppressText || _columnImeText != null) return;
            HideHelp(); _highlightText = null; _coloredFrom = _coloredTo = 0;
            if (!_columnWriting) EndColumn();
            ScheduleHints();
            RecordChange();
            _lineNumPanel.Invalidate();
            ScheduleHighlight();
            if (_composing) { _imeChanged = true; return; }
            if (TextChangedEx != null) TextChangedEx(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keeps _lastStart/_lastLength current; they become the Before selection of the next edit.
        /// Notification waits while composing or inside an edit bracket.
        /// </summary>
        private void Rtb_SelectionChanged(object sender, EventArgs e)
        {
            if (_suppressCursor) return;
            ScheduleHints();
            _lastStart = _rtb.SelectionStart; _lastLength = _rtb.SelectionLength;
            _lineNumPanel.Invalidate();
            if (_composing) return;
            var box = (HistoryBox)_rtb;
            if (box.depth != 0) { box.SelectionPending = true; return; }
            NotifyCursorChanged();
        }

        private void NotifyCursorChanged()
        {
            if (!_suppressCursor && !_composing && CursorChanged != null)
                CursorChanged(this, EventArgs.Empty);
        }

        public void ScheduleHighlight()
        { if (_hlTimer == null || _composing) return; _hlTimer.Stop(); _hlTimer.Start(); }

        /// <summary>
        /// Lines of the character at the top-left and of the one 4 pixels inside the bottom-right
        /// corner. last is never below first.
        /// </summary>
        private void GetVisibleHighlightRange(out int first, out int last)
        {
            Rectangle box = _rtb.ClientRectangle;
            first = _rtb.GetLineFromCharIndex(_rtb.GetCharIndexFromPosition(Point.Empty));
            last = Math.Max(first, _rtb.GetLineFromCharIndex(_rtb.GetCharIndexFromPosition(
                new Point(Math.Max(0, box.Width - 4), Math.Max(0, box.Height - 4)))));
        }

        public string CopyColumnText()
        {
            string text = _rtb.Text;
            string[] rows = new string[_rows.Count];
            for (int i = 0; i < rows.Length; ++i) rows[i] = text.Substring(_rows[i].Left, _rows[i].Right - _rows[i].Left);
            // Rows are joined with the platform line break; caret rows contribute empty lines.
            return string.Join(Environment.NewLine, rows);
        }
        /// <summary>
        /// Replaces only the differing middle of the two texts, through one SelectedText write. The
        /// history therefore gets a single Change, and _columnWriting keeps the rectangle alive
        /// through Rtb_TextChanged.
        /// </summary>
        void ReplaceColumnDiff(string before, string after)
        {
            int start = 0; int oldEnd = before.Length, newEnd = after.Length;
            while (start < oldEnd && start < newEnd && before[start] == after[start]) ++start;
            while (oldEnd > start && newEnd > start && before[oldEnd - 1] == after[newEnd - 1]) { --oldEnd; --newEnd; }
            if (start == oldEnd && start == newEnd) return;
            _columnWriting = true;
            try { _rtb.Select(start, oldEnd - start); _rtb.SelectedText = after.Substring(start, newEnd - start); }
            finally { _columnWriting = false; }
        }
        /// <summary>
        /// Rewrites every row at once. Each row copies the text up to Left, writes a part (one part
        /// repeats in every row; otherwise row i takes parts[i], or "" past the end), and skips to
        /// Right. Start offsets shift by the length change so far. Rows become carets after the
        /// insert, or keep the inserted span when keepSelection is set. Two caret rows at column 2
        /// with ["x"] end as carets at column 3.
        /// </summary>
        void EditRows(string[] parts, Keys deletion, bool keepSelection = false)
        {
            if (_rtb.ReadOnly || !HasColumnSelection) return;
            string text = _rtb.Text;
            var result = new StringBuilder(text.Length);
            int readAt = 0; var next = new List<ColumnRow>();
            for (int i = 0; i < _rows.Count; ++i)
            {
                ColumnRow row = _rows[i];
                int left = row.Left, right = row.Right, offsetShift = result.Length - readAt;
                // An empty rectangle is a caret, so Backspace and Delete
                // erase one character in each row.
                if (left == right && deletion == Keys.Back && left > row.Start) --left;
                if (left == right && deletion == Keys.Delete && right < text.Length && text[right] != '\n') ++right;
                result.Append(text, readAt, left - readAt);
                int replacement = result.Length;
                if (parts != null) result.Append(parts.Length == 1 ? parts[0]
                    : (i < parts.Length ? parts[i] : ""));
                readAt = right;
                next.Add(new ColumnRow(row.Start + offsetShift,
                    keepSelection ? replacement : result.Length, result.Length));
            }
            result.Append(text, readAt, text.Length - readAt);
            _rows.Clear(); _rows.AddRange(next);
            ReplaceColumnDiff(text, result.ToString());
            _rtb.Select(next[0].Left, 0); _rtb.Invalidate();
        }
        /// <summary>
        /// Pastes a copied column block one line per text line, starting at the caret's column or
        /// the rectangle's column. Lines shorter than that column are padded with spaces. Existing
        /// rows have their [Left, Right) replaced, and lines past the end of the text are appended
        /// as new padded lines. The resulting undo record gets the original selection and the caret
        /// after the first pasted line.
        /// </summary>
        void PasteColumnText(string[] parts)
        {
            string text = _rtb.Text;
            bool kept = HasColumnSelection;
            int oldAt = _rtb.SelectionStart, oldLength = _rtb.SelectionLength;
            int lineStart = kept ? _rows[0].Start : (oldAt == 0 ? 0 : text.LastIndexOf('\n', oldAt - 1) + 1);
            int gap = (kept ? _rows[0].Left : oldAt) - lineStart;
            // When the rectangle sits at a line end, align to the first row
            // that still has text after the rectangle.
            if (kept && (lineStart + gap == text.Length || text[lineStart + gap] == '\n'))
                foreach (ColumnRow row in _rows)
                {
                    int rowGap = row.Left - row.Start;
                    if (row.Left < text.Length && text[row.Left] != '\n') { gap = rowGap; break; }
                    gap = Math.Max(gap, rowGap);
                }
            var result = new StringBuilder(text.Length); result.Append(text, 0, lineStart);
            var next = kept ? new List<ColumnRow>() : null;
            int readAt = lineStart, caret = oldAt;
            for (int i = 0; i < parts.Length; ++i)
            {
                if (i != 0) result.Append('\n');
                int at = result.Length;
                readAt = text.IndexOf('\n', lineStart); if (readAt < 0) readAt = text.Length;
                int column = lineStart + Math.Min(gap, readAt - lineStart), oldEnd = column;
                if (i < _rows.Count) { column = _rows[i].Left; oldEnd = _rows[i].Right; }
                result.Append(text, lineStart, column - lineStart);
                if (parts[i].Length != 0)
                {
                    // Pad shorter rows so every pasted line starts at the same column.
                    if (column == readAt && column - lineStart < gap) result.Append(' ', gap - (column - lineStart));
                    result.Append(parts[i]);
                }
                if (i == 0) caret = result.Length;
                if (kept) next.Add(new ColumnRow(at, result.Length, result.Length));
                result.Append(text, oldEnd, readAt - oldEnd);
                lineStart = readAt < text.Length ? readAt + 1 : readAt;
            }
            result.Append(text, readAt, text.Length - readAt);
            if (kept) { _rows.Clear(); _rows.AddRange(next); }
            int undoCount = _undo.Count;
            ReplaceColumnDiff(text, result.ToString());
            // Adjusts the Change only when this paste pushed exactly one.
            if (_undo.Count == undoCount + 1)
            {
                Change change = _undo.Peek();
                change.Before = oldAt; change.BeforeLength = oldLength;
                change.After = caret; change.AfterLength = 0;
            }
            _rtb.Select(caret, 0); if (kept) _rtb.Invalidate();
        }
        /// <summary>
        /// Column clipboard operations. Returning false leaves the native command in place. Paste
        /// is taken over only for a rectangle or column data. Copy and cut need a rectangle with at
        /// least one non-empty row; the copy stores the text plus a marker format. An
        /// ExternalException is shown only in column mode.
        /// </summary>
        public bool TryColumnClipboard(Keys key)
        {
            if (_composing || _candidates != 0) return false;
            if ((key & Keys.Modifiers) == Keys.Control) key &= Keys.KeyCode;
            bool kept = HasColumnSelection;
            if (key != Keys.V && (!kept || (key != Keys.C && key != Keys.X))) return false;
            try
            {
                if (key == Keys.V)
                {
                    IDataObject data = Clipboard.GetDataObject();
                    bool columnData = data != null
                        && data.GetDataPresent(ColumnClipboardFormat, false);
                    // Ordinary Ctrl+V remains RichTextBox's native insertion.
                    if (!kept && !columnData) return false;
                    if (!_rtb.ReadOnly && data != null)
                    {
                        string paste = data.GetData(DataFormats.UnicodeText) as string;
                        if (!string.IsNullOrEmpty(paste))
                        {
                            string[] parts = paste.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                            if (columnData) PasteColumnText(parts);
                            else EditRows(parts, Keys.None);
                        }
                    }
                }
                else if (_rows.Exists(row => row.Left != row.Right))
                {
                    // Empty rectangles are carets and copy nothing.
                    using (var rectangle = new MemoryStream(new byte[] { 1 }))
                    {
                        var data = new DataObject();
                        data.SetText(CopyColumnText(), TextDataFormat.UnicodeText);
                        data.SetData(ColumnClipboardFormat, false, rectangle);
                        // true keeps the data on the clipboard after the application exits.
                        Clipboard.SetDataObject(data, true);
                    }
                    if (key == Keys.X) EditRows(null, Keys.None);
                }
            }
            catch (ExternalException error)
            {
                if (!kept) return false;
                MessageBox.Show(this, error.Message);
            }
            return true;
        }
        /// <summary>
        /// Fills the rectangle with a number series. Caret rows take the range
        /// ColumnSeries.TryLocate finds on their line, or stay empty. ColumnSeries.TryBuild then
        /// produces the new cells, or an error message that is shown.
        /// </summary>
        public void ApplyColumnNumberSeries(int step)
        {
            if (!HasColumnSelection || _rtb.ReadOnly || _composing || _candidates != 0) return;
            string text = _rtb.Text, error;
            // A caret row takes the number found at its column; rows without
            // one stay unchanged.
            ColumnRow[] adjusted = _rows.ToArray();
            var cells = new string[adjusted.Length];
            for (int i = 0; i < adjusted.Length; ++i)
            {
                ColumnRow row = adjusted[i];
                int from = row.Left, to = row.Right;
                if (from == to)
                {
                    int lineEnd = text.IndexOf('\n', row.Start);
                    if (lineEnd < 0) lineEnd = text.Length;
                    if (!ColumnSeries.TryLocate(text, row.Start, lineEnd, from - row.Start, out from, out to))
                        to = from;
                }
                cells[i] = to > from ? text.Substring(from, to - from) : "";
                adjusted[i] = new ColumnRow(row.Start, from, to);
            }
            string[] parts;
            if (!ColumnSeries.TryBuild(cells, step, out parts, out error))
            { MessageBox.Show(this, error); return; }
            _rows.Clear(); _rows.AddRange(adjusted);
            // EditRows does one undo record and keeps the rectangle selected.
            EditRows(parts, Keys.None, true);
        }
        /// <summary>
        /// Key handling in column mode. Clipboard shortcuts are tried even without a rectangle, so
        /// column data can be pasted. Delete and Backspace edit every row and Escape ends the
        /// rectangle. Navigation keys and Ctrl+A end it but return false, so the key still does its
        /// normal job.
        /// </summary>
        bool ColumnKey(Keys key)
        {
            if (_composing || _candidates != 0) return false;
            if ((key & Keys.Modifiers) == Keys.Control && TryColumnClipboard(key)) return true;
            // Shift+Insert pastes, Ctrl+Insert copies and Shift+Delete cuts.
            if (key == (Keys.Insert | Keys.Shift)
                && TryColumnClipboard(Keys.V)) return true;
            if (key == (Keys.Insert | Keys.Control)
                && TryColumnClipboard(Keys.C)) return true;
            if (key == (Keys.Delete | Keys.Shift)
                && TryColumnClipboard(Keys.X)) return true;
            if (!HasColumnSelection) return false;
            if (key == Keys.Delete || key == Keys.Back) { EditRows(null, key); return true; }
            if (key == Keys.Escape) { EndColumn(); return true; }
            switch (key & Keys.KeyCode)
            {
                case Keys.Return:
                case Keys.Prior: case Keys.Next:
                case Keys.End: case Keys.Home: case Keys.Left: case Keys.Up:
                case Keys.Right: case Keys.Down: EndColumn(); break;
            }
            if (key == (Keys.A | Keys.Control)) EndColumn();
            return false;
        }
        /// <summary>
        /// Draws a translucent band for each non-empty row and a bar at least 2 pixels wide in the
        /// text colour for each caret row. Rows outside the clip are skipped.
        /// </summary>
        void PaintColumn(Graphics g)
        {
            using (SolidBrush background = new SolidBrush(Color.FromArgb(100, SystemColors.Highlight)))
            using (SolidBrush foreground = new SolidBrush(_rtb.ForeColor))
                foreach (ColumnRow r in _rows)
                {
                    Point start = Position(r.Left), end = Position(r.Right);
                    if (start.Y + _rtb.Font.Height >= g.ClipBounds.Top && start.Y <= g.ClipBounds.Bottom)
                        g.FillRectangle(r.Left == r.Right ? foreground : background,
                            start.X, start.Y, Math.Max(2, end.X - start.X), _rtb.Font.Height);
                }
        }
        /// <summary>
        /// Client position of the character at index, filled into point by the control.
        /// </summary>
        private Point Position(int index)
        {
            Point point = Point.Empty;
            PositionMessage(_rtb.Handle, 0x0400 + 38, ref point, (IntPtr)index);
            return point;
        }
        /// <summary>
        /// Binary search for the first index in [start, end] whose X is not left of x, then picks
        /// whichever of it and the one before is nearer. With X values 0, 8, 16 and x = 11 it
        /// returns the index at 8; with x = 13, the one at 16. It assumes X rises across the range,
        /// so the range must be a single display row.
        /// </summary>
        int ScreenColumn(int start, int end, int x)
        {
            int lo = start, hi = end;
            while (lo < hi) { int mid = lo + (hi - lo) / 2; if (Position(mid).X < x) lo = mid + 1; else hi = mid; }
            return lo > start && x - Position(lo - 1).X < Position(lo).X - x ? lo - 1 : lo;
        }
        /// <summary>
        /// Rebuilds the rectangle between the anchor and the pointer. Every logical line between
        /// them becomes a row. For wrapped lines, only the display row holding the pointer, the
        /// anchor, or the line start is used. Left and Right are the characters nearest the two X
        /// edges. begin sets the anchor and takes focus.
        /// </summary>
        void SelectColumn(Point mouse, bool begin)
        {
            string text = _rtb.Text; int mouseIndex = _rtb.GetCharIndexFromPosition(mouse);
            // A pointer below the last line of a text ending in a newline
            // reaches the empty final line.
            if (mouse.Y >= Position(text.Length).Y && text.EndsWith("\n", StringComparison.Ordinal))
                mouseIndex = text.Length;
            if (begin) { _anchorIndex = mouseIndex; _anchorX = mouse.X; _rtb.Focus(); HideHints(); HideHelp(); }
            int lo = Math.Min(mouseIndex, _anchorIndex), hi = Math.Max(mouseIndex, _anchorIndex);
            int line = lo == 0 ? 0 : text.LastIndexOf('\n', lo - 1) + 1;
            _rows.Clear();
            while (line <= hi)
            {
                int nextLine = text.IndexOf('\n', line); if (nextLine < 0) nextLine = text.Length;
                int identity = mouseIndex >= line && mouseIndex <= nextLine ? mouseIndex
                    : (_anchorIndex >= line && _anchorIndex <= nextLine ? _anchorIndex : line);
                int rowLine = _rtb.GetLineFromCharIndex(identity);
                int wrappedStart = Math.Max(line, _rtb.GetFirstCharIndexFromLine(rowLine));
                int nextWrappedStart = _rtb.GetFirstCharIndexFromLine(rowLine + 1);
                int rowEnd = nextWrappedStart > wrappedStart && nextWrappedStart <= nextLine
                    ? nextWrappedStart - 1 : nextLine;
                _rows.Add(new ColumnRow(line, ScreenColumn(wrappedStart, rowEnd, Math.Min(mouse.X, _anchorX)),
                    ScreenColumn(wrappedStart, rowEnd, Math.Max(mouse.X, _anchorX))));
                line = nextLine + 1;
            }
            // Put the caret on the dragged corner of the rectangle.
            ColumnRow active = mouseIndex >= _anchorIndex ? _rows[_rows.Count - 1] : _rows[0];
            int selectionEdge = mouse.X < _anchorX ? active.Left : active.Right;
            if (_rtb.SelectionStart != selectionEdge || _rtb.SelectionLength != 0)
                _rtb.Select(selectionEdge, 0);
            _rtb.Invalidate(false);
        }
        private void EndColumn()
        {
            if (!HasColumnSelection) return;
            _rows.Clear(); if (_columnDragging) { _columnDragging = false; _rtb.Capture = false; }
            _rtb.Invalidate();
        }
        public bool HasColumnSelection { get { return _rows.Count != 0; } }
        bool _columnDragging, _columnWriting;
        int _anchorIndex, _anchorX;
        /// <summary>
        /// Caret at the start of a column-mode composition; used with _columnImeText to find the
        /// committed text.
        /// </summary>
        int _imeAt;
        /// <summary>
        /// Text at the start of a column-mode composition. Non-null means that composition is in
        /// progress.
        /// </summary>
        string _columnImeText;

        private ContextMenuStrip BuildContextMenu()
        {
            var cm = new ContextMenuStrip();
            var undo = cm.Items.Add("撤销", null, (s, e) => UndoEdit());
            cm.Items.Add("重做", null, (s, e) => RedoEdit());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("剪切", null, (s, e) => _rtb.Cut());
            cm.Items.Add("复制", null, (s, e) => _rtb.Copy());
            var paste = cm.Items.Add("粘贴", null, (s, e) => _rtb.Paste());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("全选", null, (s, e) => _rtb.SelectAll());
            // Enable states are computed as the menu opens. Undo checks the editor's own stack,
            // and paste asks the control whether the clipboard content can be pasted.
            cm.Opening += (s, e) => {
                undo.Enabled = !_rtb.ReadOnly && !_composing && _candidates == 0
                    && !_replaying && _undo.Count != 0;
                paste.Enabled = !_rtb.ReadOnly && EditorBox.SendMessage(_rtb.Handle, 0x0432, 0, 0) != 0;
            };
            return cm;
        }

        #region Theme
        /// <summary>
        /// Reapplies the active colour scheme to the editor, margin and header, and recolours the
        /// syntax on the next timer tick.
        /// </summary>
        public void ApplyColors()
        {
            _rtb.BackColor = ColorScheme.Active(_cfg).EditorBackColor;
            _rtb.ForeColor = ColorScheme.Active(_cfg).EditorForeColor;
            ScheduleHighlight();
            _lineNumPanel.BackColor = ColorScheme.Active(_cfg).LineNumBackColor;
            _parameterHeader.BackColor = _lineNumPanel.BackColor;
            _parameterHeader.ForeColor = ColorScheme.Active(_cfg).LineNumForeColor;
            _parameterHeader.LinkColor = _parameterHeader.ActiveLinkColor = _parameterHeader.ForeColor;
            _lineNumPanel.Invalidate();
        }

        internal void ApplyBasicSettings(ConfigManager config)
        {
            // Replaces the configuration, then reapplies the font, header and colouring from it.
            _cfg = config;
            HideHints(); ApplyFont(); RefreshParameterHeader(); HighlightNow();
        }

        #endregion

        public void ApplyFont()
        {
            _rtb.Font = _cfg.GetFont();
            _lineNumPanel.Invalidate();
        }

        /// <summary>
        /// Paints the margin for the visible lines plus one. It draws the caret-line highlight, the
        /// outline flash and the right-aligned line number, then an outline glyph. A label head
        /// gets a box with a minus sign and a line down unless the section ends there. Other lines
        /// get a vertical line, and the last line of a section ends in a short tick. Lines before
        /// the first head get no glyph.
        /// </summary>
        private void LineNumPanel_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(ColorScheme.Active(_cfg).LineNumBackColor);
            int right = _lineNumPanel.Width - 16, marginX = right + 8;
            using (var marginBrush = new SolidBrush(Color.FromArgb(
                25, ColorScheme.Active(_cfg).LineNumForeColor))) e.Graphics.FillRectangle(
                marginBrush, right, 0, 16, _lineNumPanel.Height);
            if (_rtb.TextLength == 0) return;
            using (var outlinePen = new Pen(ColorScheme.Active(_cfg).LineUnderColor))
            {
                using (var zoomedFont = new Font(_rtb.Font.FontFamily,
                    _rtb.Font.Size * _rtb.ZoomFactor))
                {
                using (var textBrush = new SolidBrush(ColorScheme.Active(_cfg).LineNumForeColor))
                {
                    int firstVisibleLine, lastVisibleLine;
                    GetVisibleHighlightRange(out firstVisibleLine, out lastVisibleLine);
                    int caret = _rtb.SelectionStart;
                    for (int first = _rtb.GetFirstCharIndexFromLine(firstVisibleLine),
                            line = firstVisibleLine; line <= lastVisibleLine + 1 && first >= 0; ++line)
                    {
                        int next = _rtb.GetFirstCharIndexFromLine(line + 1);
                        Point p = Position(first);
                        if (caret >= first && (next < 0 || caret < next))
                            using (var caretBrush = new SolidBrush(
                                ColorScheme.Active(_cfg).CursorLineColor))
                                e.Graphics.FillRectangle(caretBrush, 0, p.Y, right, zoomedFont.Height);
                        bool flashing = _outlineFlashOffset >= first
                            && (next < 0 || _outlineFlashOffset < next);
                        if (flashing)
                            e.Graphics.FillRectangle(SystemBrushes.Highlight,
                                0, p.Y, right, zoomedFont.Height);
                        TextRenderer.DrawText(e.Graphics, (line + 1).ToString(),
                            zoomedFont, new Rectangle(0, p.Y + 2, right - 4, zoomedFont.Height),
                            flashing ? SystemColors.HighlightText : textBrush.Color,
                            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                        int here = SectionSlot(first);
                        bool head = here < _sectionHeads.Count && _sectionHeads[here] == first;
                        first = next;
                        if (!head && here == 0) continue;
                        int end = next >= 0 ? Position(next).Y : p.Y + zoomedFont.Height;
                        int middle = (p.Y + end) / 2, section = head ? here + 1 : here;
                        // filled means the next line starts another section, or this is the last
                        // line, so the section's line stops here.
                        bool filled = next < 0 || section < _sectionHeads.Count && _sectionHeads[section] == next;
                        if (head)
                        {
                            e.Graphics.DrawRectangle(outlinePen, marginX - 4, middle - 4, 8, 8);
                            e.Graphics.DrawLine(outlinePen, marginX - 2, middle, marginX + 2, middle);
                            if (!filled) e.Graphics.DrawLine(outlinePen, marginX, middle + 4, marginX, end);
                        }
                        else
                        {
                            e.Graphics.DrawLine(outlinePen, marginX, p.Y, marginX, filled ? middle : end);
                            if (filled) e.Graphics.DrawLine(outlinePen, marginX, middle, marginX + 4, middle);
                        }
                    }
                }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the timers and the tooltip. The other timers are disposed in the Disposed
            // handler set up in BuildUI.
            if (disposing) { _hintTimer.Dispose(); _help.Dispose(); _viewportHighlightTimer.Dispose(); }
            if (disposing && _hlTimer != null) { _hlTimer.Dispose(); _hlTimer = null; }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _lineNumPanel.Invalidate();
        }

        const int WM_SETREDRAW = 11;
        /// <summary>
        /// _suppressCursor and _suppressText mute the selection and text handlers during internal
        /// writes. _partialHighlight means the last pass coloured only part of the text.
        /// _trackingScrollThumb is set while the thumb is dragged. _highlightAfterScroll marks a
        /// full pass deferred until scrolling stops.
        /// </summary>
        private bool _suppressCursor, _suppressText, _partialHighlight, _trackingScrollThumb, _highlightAfterScroll;
        private string _highlightText;
        /// <summary>
        /// _highlightFrom/_highlightTo are the line range of the last partial pass, and
        /// _coloredFrom/_coloredTo its character range. A text change resets the colored range to
        /// 0.
        /// </summary>
        private int _highlightFrom, _highlightTo, _coloredFrom, _coloredTo;
        private bool _replaying;
        private bool _initialized;
        /// <summary>
        /// Selection as of the last SelectionChanged, used as the pre-edit selection by the edit
        /// brackets and RecordChange.
        /// </summary>
        private int _lastStart, _lastLength;
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Point lParam);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr PositionMessage(IntPtr hwnd, int msg, ref Point point, IntPtr index);

        public void HighlightSyntax()
        {
            HighlightSyntax(false);
        }

        /// <summary>
        /// Colours the text. While the thumb is dragged, the scroll timer is pending, or the left
        /// button holds capture, a full pass is deferred instead. Texts over 1024 characters get
        /// only the visible lines plus a margin. Each pass resets the range to the plain colour,
        /// then colours comments, strings, headers, commands and NPC colour markup. The selection,
        /// scroll offset and top line are restored afterwards.
        /// </summary>
        private void HighlightSyntax(bool viewportOnly)
        {
            if (_trackingScrollThumb || _viewportHighlightTimer.Enabled)
            {
                if (!viewportOnly) _highlightAfterScroll = true;
                return;
            }
            if (_composing || _candidates != 0 || _rtb == null) return; // Do not repaint the IME composition
            if (_rtb.Capture && (Control.MouseButtons & MouseButtons.Left) != 0)
            { if (!viewportOnly) _highlightAfterScroll = true; ResumeViewportHighlight(); return; }
            _highlightAfterScroll = false;
            if (_rtb.TextLength == 0) return;
            string text = _highlightText ?? (_highlightText = _rtb.Text);
            int caret = _rtb.SelectionStart, selection = _rtb.SelectionLength;

            // Large documents are highlighted around the viewport only.
            int first = 0, end = text.Length;
            _partialHighlight = false;
            if (text.Length > 1024)
            {
                int firstLine, lastLine; GetVisibleHighlightRange(out firstLine, out lastLine);
                int margin = Math.Min(40, Math.Max(4, (lastLine - firstLine + 1) / 2));
                _highlightFrom = Math.Max(0, firstLine - margin);
                _highlightTo = lastLine + margin;
                first = Math.Max(0, _rtb.GetFirstCharIndexFromLine(_highlightFrom));
                int beyond = _rtb.GetFirstCharIndexFromLine(_highlightTo + 1);
                end = beyond < 0 ? text.Length : beyond;
                // With word wrap, display lines can split a logical line, so the range widens to
                // whole logical lines for the line-based patterns.
                if (_rtb.WordWrap && first > 0) first = text.LastIndexOf('\n', first - 1) + 1;
                if (_rtb.WordWrap && end > 0 && end < text.Length && text[end - 1] != '\n')
                { int b = text.IndexOf('\n', end); end = b < 0 ? text.Length : b + 1; }
                _partialHighlight = first > 0 || end < text.Length;
            }
            int requestedFirst = first, requestedEnd = end;
            // Skip the part the previous pass already coloured.
            if (viewportOnly && first < _coloredTo && end > _coloredFrom)
            {
                // Viewport passes skip what the last pass coloured. With 100 to 500 coloured, a
                // request for 300 to 800 becomes 500 to 800, 0 to 400 becomes 0 to 100, and 200 to
                // 300 does nothing. A request that encloses the old range is coloured in full.
                if (first >= _coloredFrom) first = _coloredTo; else if (end <= _coloredTo) end = _coloredFrom;
                if (first >= end) return;
            }

            bool light = ColorScheme.Active(_cfg).EditorBackColor.GetBrightness() > 0.5f;
            Color strColor = light ? Color.FromArgb(163, 21, 21) : Color.Chocolate;
            Point scroll = GetEditorScrollPosition(); int firstDisplay = GetFirstVisibleDisplayLine();
            bool suppressCursor = _suppressCursor, suppressText = _suppressText;
            // Selecting ranges to colour them must not count as edits or caret moves.
            _suppressCursor = true; _suppressText = true; // formatting writes are not edits
            SendMessage(_rtb.Handle, WM_SETREDRAW, 0, 0); // no per-keystroke RichTextBox flicker
            try
            {
            _rtb.Select(first, end - first);
            _rtb.SelectionColor = ColorScheme.Active(_cfg).EditorForeColor;
            // The block in force at first comes from the nearest header before it; a label, or the
            // document start, means none.
            Match h = first == 0 ? Match.Empty : PreviousHeader.Match(text, first);
            string block = h.Groups["header"].Value.ToUpperInvariant();
            for (Match m = TokenRe.Match(text, first, end - first); m.Success; m = m.NextMatch())
            {
                Color? color = null;
                if (m.Groups["comment"].Success) color = ColorScheme.Active(_cfg).CommentColor;
                else if (m.Groups["str"].Success) color = strColor;
                else if (m.Groups["label"].Success) block = "";
                else if (m.Groups["header"].Success)
                {
                    Group head = m.Groups["header"];
                    block = head.Value.ToUpperInvariant();
                    _rtb.Select(head.Index, head.Length); _rtb.SelectionColor = ColorScheme.Active(_cfg).FlowControlColor;
                }
                else if (m.Groups["cmd"].Success)
                {
                    Group cmd = m.Groups["cmd"], neg = m.Groups["neg"];
                    // NOT is coloured as a check.
                    if (neg.Success) { _rtb.Select(neg.Index, neg.Length); _rtb.SelectionColor = ColorScheme.Active(_cfg).CheckCmdColor; }

                    CommandInfo info = CommandLibrary.Find(cmd.Value);
                    // Flow-control commands keep their own colour. Otherwise the enclosing block
                    // decides: condition blocks colour as checks and action blocks as executions.
                    // Outside those, the library flag decides.
                    if (info != null)
                        color = info.IsFlowControl ? ColorScheme.Active(_cfg).FlowControlColor
                            : (block == "#IF" || block == "#OR" || block == "#ELSEIF" ? ColorScheme.Active(_cfg).CheckCmdColor
                                : (block == "#ACT" || block == "#ELSEACT" ? ColorScheme.Active(_cfg).ExecCmdColor
                                : (info.IsCheckCmd ? ColorScheme.Active(_cfg).CheckCmdColor : ColorScheme.Active(_cfg).ExecCmdColor)));
                    else if (IsBuiltin(cmd.Value)) color = Color.Teal;
                    if (color == null) continue;
                    _rtb.Select(cmd.Index, cmd.Length); _rtb.SelectionColor = color.Value;
                    continue;
                }
                else if (m.Groups["word"].Success && IsBuiltin(m.Value)) color = Color.Teal;

                if (color != null) { _rtb.Select(m.Index, m.Length); _rtb.SelectionColor = color.Value; }
            }
            PaintNpcColors(text, first, end);
            // Stores the requested range rather than the trimmed one, so the next viewport pass
            // sees everything now coloured.
            _coloredFrom = requestedFirst; _coloredTo = requestedEnd;
            }
            finally
            {
            try
            {
                int textLengthAfter = _rtb.TextLength;
                // The selection is clamped in case the text length changed during the pass.
                int restoreStart = Math.Min(caret, textLengthAfter);
                _rtb.Select(restoreStart, Math.Min(selection, textLengthAfter - restoreStart));
                RestoreEditorScrollPositionCore(scroll, GetEditorScrollPosition());
                // Restoring the pixel offset may not land on the same top line, so up to two line
                // scrolls correct it.
                for (int attempt = 0; attempt < 2; ++attempt)
                {
                    int now = GetFirstVisibleDisplayLine();
                    if (now == firstDisplay) break;
                    EditorBox.SendMessage(_rtb.Handle, 0x00B6 /*EM_LINESCROLL*/, 0, firstDisplay - now);
                }
            }
            finally
            {
            _suppressCursor = suppressCursor; _suppressText = suppressText;
            EndEditorRedraw();
            }
            }
        }

        /// <summary>
        /// Colours at once, cancelling any pending timer pass and closing the popups.
        /// </summary>
        public void HighlightNow()
        {
            HideHints(); HideHelp();
            if (_hlTimer != null) _hlTimer.Stop();
            HighlightSyntax();
        }

        internal void RefreshCommandLibrary() { HighlightNow(); }

        /// <summary>
        /// Scope words coloured teal wherever they appear as words.
        /// </summary>
        private static bool IsBuiltin(string w)
        {
            switch (w.ToUpperInvariant())
            {
                case "MAP": case "GLOBAL": case "G": case "M": case "GMEXECUTE":
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// 1-based index of the caret's line, counted in display lines when wrapping.
        /// </summary>
        public int CurrentLine { get { return _rtb.GetLineFromCharIndex(_rtb.SelectionStart) + 1; } }
        public int CurrentCol
        {
            get
            {
                int pos = _rtb.SelectionStart;
                int line = _rtb.GetLineFromCharIndex(pos);
                int lineStart = _rtb.GetFirstCharIndexFromLine(line);
                // 1-based column from the start of the caret's line.
                return pos - lineStart + 1;
            }
        }

        public string CurrentLineText
        {
            get
            {
                // Text of the caret's line without trailing line breaks; "" when the line cannot
                // be resolved.
                int line = _rtb.GetLineFromCharIndex(_rtb.SelectionStart), first = _rtb.GetFirstCharIndexFromLine(line);
                if (first < 0) return "";
                int next = _rtb.GetFirstCharIndexFromLine(line + 1);
                int length = (next < 0 ? _rtb.TextLength : next) - first;
                return _rtb.Text.Substring(first, Math.Max(0, length)).TrimEnd('\r', '\n');
            }
        }
    }
}
