/*
 * Lists every [@Label] header in the editor's text as a flat tree, keeps the selection on the
 * header containing the caret, and moves the editor to a header when its node is clicked or
 * reached by keyboard. RefreshOutline reparses only when the text differs from the cached
 * _outlineText, and rebuilds nodes only when labels or duplicate flags change. When rebuilding or
 * resolving a clicked node, it maps old entries to new ones through the unchanged prefix and
 * suffix of old and new text. Labels repeated regardless of case are flagged and drawn in a
 * separate color.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MirScriptEditor
{
    public class OutlinePanel : UserControl
    {
        /// <summary>
        /// Text the current _entries were parsed from. Null forces a rebuild and a viewport reset
        /// on the next refresh.
        /// </summary>
        private string _outlineText;
        private ConfigManager _cfg;
        private Font _outlineFont;
        private EditorBox _editor;
        /// <summary>
        /// True while RefreshOutline changes nodes and selection, so the events it raises neither
        /// navigate the editor nor re-highlight.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set by InvalidateOutline. While it is true, HighlightCurrent does nothing; any
        /// RefreshOutline clears it.
        /// </summary>
        private bool _outlineInvalid;
        private readonly TreeView _tree = new TreeView();

        public OutlinePanel(ConfigManager cfg, EditorBox editor)
        {
            _cfg = cfg;
            Dock = DockStyle.Fill;
            _tree.Dock = DockStyle.Fill;
            ApplyBasicSettings(cfg);
            _tree.BorderStyle = BorderStyle.None;
            _tree.HideSelection = false;
            _tree.ShowLines = false;
            _tree.FullRowSelect = true;
            // Owner-drawn text lets selected and duplicate rows use the scheme's outline colors
            // instead of system highlight colors.
            _tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
            _tree.DrawNode += delegate(object sender, DrawTreeNodeEventArgs e) {
                ColorScheme scheme = ColorScheme.Active(_cfg);
                bool selected = e.Node == _tree.SelectedNode;
                bool dup = e.Node.Tag is bool && (bool)e.Node.Tag;
                // Selected rows get OutlineDupColor as background for duplicates, or
                // OutlineHotColor otherwise. Unselected duplicates use OutlineDupColor as their
                // text color.
                Color back = selected ? (dup ? scheme.OutlineDupColor : scheme.OutlineHotColor) : scheme.OutlineBackColor;
                Color fore = selected
                    ? (back.GetBrightness() > 0.55f ? Color.Black : Color.White)
                    : (dup ? scheme.OutlineDupColor : scheme.OutlineForeColor);
                // The background spans the full client width rather than just the text bounds,
                // matching FullRowSelect.
                Rectangle bounds = new Rectangle(0, e.Bounds.Top, _tree.ClientSize.Width, e.Bounds.Height);
                using (SolidBrush brush = new SolidBrush(back))
                    e.Graphics.FillRectangle(brush, bounds);
                TextRenderer.DrawText(e.Graphics, e.Node.Text, _tree.Font,
                    e.Bounds, fore, TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.NoPadding);
            };
            _tree.NodeMouseClick += delegate(object s, TreeNodeMouseClickEventArgs e) {
                if (e.Button == MouseButtons.Left) Navigate(e.Node);
            };
            _tree.AfterSelect += delegate(object s, TreeViewEventArgs e) {
                // Only keyboard selection navigates here; mouse selection is handled by
                // NodeMouseClick, and SelectEntry's programmatic selection reports another action,
                // so following the caret never moves the editor.
                if (e.Action == TreeViewAction.ByKeyboard) Navigate(e.Node);
            };
            Controls.Add(_tree);

            // Added after the Fill-docked tree, so docking gives it the top strip and the tree
            // fills the rest. Its height is at least 24 pixels and grows with the panel font.
            Label header = new Label {
                Text = "大纲",
                Dock = DockStyle.Top,
                Height = Math.Max(24, Font.Height + 8),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0),
                BackColor = SystemColors.Control,
                ForeColor = SystemColors.ControlText
            };
            Controls.Add(header);

            ApplyColors();
            // Hooks CursorChanged and builds the first outline, so it comes last, once the tree is
            // configured.
            SetEditor(editor);
        }

        /// <summary>
        /// Clamps the font size to 6–15 and extra row spacing to 0–20; size 20 with spacing -3
        /// gives a 15-point font and an ItemHeight equal to its Height. The old font is disposed
        /// only after the tree switches to the new one.
        /// </summary>
        internal void ApplyBasicSettings(ConfigManager cfg)
        {
            _cfg = cfg;
            Font oldFont = _outlineFont;
            _outlineFont = new Font(cfg.FontName,
                Math.Max(6, Math.Min(15, cfg.OutlineFontSize)));
            _tree.Font = _outlineFont;
            _tree.ItemHeight = _outlineFont.Height +
                Math.Max(0, Math.Min(20, cfg.OutlineLineHeight));
            if (oldFont != null) oldFont.Dispose();
        }

        public void ApplyColors()
        {
            _tree.BackColor = ColorScheme.Active(_cfg).OutlineBackColor;
            _tree.ForeColor = ColorScheme.Active(_cfg).OutlineForeColor;
            _tree.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && _outlineFont != null)
            {
                _outlineFont.Dispose();
                _outlineFont = null;
            }
        }

        public void SetEditor(EditorBox editor)
        {
            // Passing the same editor again is a no-op, so nothing is rebuilt.
            if (_editor == editor) return;
            if (_editor != null) _editor.CursorChanged -= CursorMoved;
            // Clearing _outlineText makes the following refresh rebuild and show the top of the
            // outline for the new editor.
            _editor = editor; _outlineText = null;
            if (editor != null) editor.CursorChanged += CursorMoved;
            RefreshOutline();
        }

        internal void InvalidateOutline() { _outlineInvalid = true; }

        private void CursorMoved(object sender, EventArgs e) { HighlightCurrent(); }

        private void Navigate(TreeNode node)
        {
            if (_syncing || _editor == null || node == null || node.TreeView != _tree)
                return;
            // The node index refers to the last parse. Refreshing with it as the requested index
            // maps it to the matching entry in the current text, and -1 (removed or ambiguous)
            // cancels the jump.
            int index = RefreshOutline(node.Index);
            if (index < 0) return;
            // Jumps to the entry's line start, which includes any indentation before the label.
            _editor.NavigateToOutline(_entries[index].Start);
        }

        private static readonly Regex Header =
            new Regex(@"^[\t ]*(\[@[^\]\r\n]+\])", RegexOptions.Multiline);

        private sealed class OutlineEntry
        {
            public string Label;
            public int Start;
            public int LabelStart;
            public bool Duplicate;
        }

        private List<OutlineEntry> _entries = new List<OutlineEntry>();

        private static List<OutlineEntry> ParseOutline(string text)
        {
            List<OutlineEntry> entries = new List<OutlineEntry>();
            Dictionary<string, OutlineEntry> first = new Dictionary<string, OutlineEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Header.Matches(text))
            {
                Group g = m.Groups[1];
                OutlineEntry e = new OutlineEntry {
                    Label = g.Value, Start = m.Index, LabelStart = g.Index
                };
                OutlineEntry previous;
                if (first.TryGetValue(e.Label, out previous))
                    previous.Duplicate = e.Duplicate = true;
                else first.Add(e.Label, e);
                entries.Add(e);
            }
            return entries;
        }

        /// <summary>
        /// Positions are ignored, so edits that only shift headers keep the existing nodes. Labels
        /// compare ordinally here.
        /// </summary>
        private bool HasSameDisplay(List<OutlineEntry> entries)
        {
            if (entries.Count != _entries.Count) return false;
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].Label != _entries[i].Label ||
                    entries[i].Duplicate != _entries[i].Duplicate) return false;
            return true;
        }

        /// <summary>
        /// True when the labels match and the entry either lies wholly before the first changed
        /// character at the same offset, or starts inside the old unchanged suffix and moved by
        /// delta. For example, with old length 100, new length 103, prefix 40 and suffix start 60,
        /// a label at 70 must now be at 73.
        /// </summary>
        private static bool SameOccurrence(OutlineEntry old, OutlineEntry entry,
            int prefix, int suffix, int delta)
        {
            return old.Label == entry.Label &&
                ((old.LabelStart + old.Label.Length <= prefix &&
                  entry.LabelStart == old.LabelStart) ||
                 (old.LabelStart >= suffix && entry.LabelStart == old.LabelStart + delta));
        }

        private int MapEntry(int index, List<OutlineEntry> entries,
            int prefix, int suffix, int delta)
        {
            if (index < 0) return -1;
            OutlineEntry old = _entries[index];
            int found = -1;
            for (int i = 0; i < entries.Count; i++)
            {
                OutlineEntry entry = entries[i];
                if (entry.Label != old.Label) continue;
                // A label that is unique in both parses matches by text alone, however far it
                // moved.
                if (!old.Duplicate && !entry.Duplicate) return i;
                if (!SameOccurrence(old, entry, prefix, suffix, delta)) continue;
                // Two candidates for one old entry make the mapping ambiguous.
                if (found >= 0) return -1;
                found = i;
            }
            // For duplicates, the match is also rejected when another old entry maps to the same
            // new one.
            if (found >= 0 && old.Duplicate)
                for (int i = 0; i < _entries.Count; i++)
                    if (i != index && SameOccurrence(_entries[i], entries[found], prefix, suffix, delta))
                        return -1;
            return found;
        }

        public void RefreshOutline() { RefreshOutline(-1); }

        /// <summary>
        /// Returns the new index of the requested old entry, or -1 when it cannot be mapped or none
        /// was requested. With unchanged text, the request is returned as is.
        /// </summary>
        private int RefreshOutline(int requested)
        {
            string text = _editor == null ? "" : _editor.TextBox.Text;
            if (text == _outlineText)
            {
                _outlineInvalid = false;
                // A plain refresh still re-syncs the highlight to the caret; a navigation request
                // skips that step.
                if (requested < 0) HighlightCurrent();
                return requested;
            }
            List<OutlineEntry> entries = ParseOutline(text);
            bool displayChanged = !HasSameDisplay(entries);
            // A first build has no old text to compare and no viewport to keep.
            bool forceViewport = _outlineText == null;
            TreeNode topNode = forceViewport ? null : _tree.TopNode;
            int topIndex = topNode == null ? -1 : topNode.Index;
            int mapped = -1;
            // Mapping is needed only to resolve a navigation request or to keep the top visible
            // entry across a rebuild.
            if (!forceViewport && (requested >= 0 || (displayChanged && topIndex >= 0)))
            {
                int prefix = 0, maximum = Math.Min(_outlineText.Length, text.Length);
                while (prefix < maximum && _outlineText[prefix] == text[prefix]) prefix++;
                int suffix = 0;
                // Capped at maximum - prefix so the two spans never overlap. For "abcXdef"
                // becoming "abcYYdef": prefix 3, suffix 3, old suffix start 4, delta 1.
                while (suffix < maximum - prefix &&
                    _outlineText[_outlineText.Length - 1 - suffix] ==
                    text[text.Length - 1 - suffix]) suffix++;
                int oldSuffix = _outlineText.Length - suffix, delta = text.Length - _outlineText.Length;
                mapped = MapEntry(requested, entries, prefix, oldSuffix, delta);
                if (displayChanged && topIndex >= 0)
                {
                    int mappedTop = MapEntry(topIndex, entries, prefix, oldSuffix, delta);
                    // An unmappable top entry keeps its old index, clamped to the new count. With
                    // no entries it becomes -1, and no top row is restored.
                    topIndex = mappedTop < 0 ? Math.Min(topIndex, entries.Count - 1) : mappedTop;
                }
            }
            _entries = entries;
            // _syncing is raised before nodes change so the selection events skip Navigate. The
            // finally block always clears it and balances BeginUpdate.
            _outlineText = text; _outlineInvalid = false; _syncing = true;
            if (displayChanged) _tree.BeginUpdate();
            try
            {
                if (displayChanged)
                {
                    _tree.Nodes.Clear();
                    foreach (OutlineEntry entry in entries)
                    {
                        TreeNode node = _tree.Nodes.Add(entry.Label);
                        if (entry.Duplicate) node.Tag = true;
                    }
                }
                int current = mapped >= 0 ? mapped : CurrentEntryIndex();
                // Scrolls to the selection only when there is no earlier top row to keep, or when
                // the requested entry was mapped.
                SelectEntry(current, topIndex < 0 || mapped >= 0);
                // Restores the earlier top row after a rebuild or request unless a mapped entry
                // already set the scroll; a first build starts at the first node.
                if (topIndex >= 0 && (displayChanged || requested >= 0) && mapped < 0)
                    _tree.TopNode = _tree.Nodes[topIndex];
                else if (forceViewport && entries.Count > 0) _tree.TopNode = _tree.Nodes[0];
                if (mapped >= 0 || (forceViewport && current >= 0)) _tree.Nodes[current].EnsureVisible();
            }
            finally { if (displayChanged) _tree.EndUpdate(); _syncing = false; }
            return mapped;
        }

        // Last outline entry starting at or before the caret (-1 if it precedes
        // the first [@Label])
        private int CurrentEntryIndex()
        {
            if (_editor == null) return -1;
            // Binary search for the first entry starting after the caret. With starts 0, 50 and
            // 120 and the caret at 60, low ends at 2, giving entry 1.
            int pos = _editor.TextBox.SelectionStart, low = 0, high = _entries.Count;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (_entries[middle].Start <= pos) low = middle + 1;
                else high = middle;
            }
            return low - 1;
        }

        private void SelectEntry(int index, bool ensureVisible)
        {
            TreeNode node = index < 0 ? null : _tree.Nodes[index];
            // Skipping an unchanged selection avoids scrolling on every caret move within one
            // section.
            if (node == _tree.SelectedNode) return;
            _tree.SelectedNode = node;
            if (ensureVisible && node != null) node.EnsureVisible();
        }

        public void HighlightCurrent()
        {
            // Keeps caret moves from selecting nodes while a refresh is running or while _entries
            // may not match the text.
            if (_syncing || _outlineInvalid || _editor == null) return;
            SelectEntry(CurrentEntryIndex(), true);
        }
    }
}
