/*
 * Provides a form for editing monster spawn rows grouped by map, with a searchable map list, an
 * editable grid of rows and a zoomable collision preview where existing spawn points can be
 * dragged. Groups are built once from the data's map entries and rows. Picking a map in the list
 * (or a search change) runs ChangeMap, which loads the map's grid through the supplied callback,
 * refills the table and hands the same Row objects to the preview. Edits in either the table or
 * the preview write straight into those shared Row objects. Unsaved changes are detected by
 * comparing a fresh render of the whole data with the last saved render.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MirScriptEditor {
    internal sealed class MapSpawnEditor : Form {
        /// <summary>
        /// One map's bucket: Entry is null for map codes that appear only in spawn rows, and Count
        /// is the running sum of the rows' Count values, kept as long so that many large per-row
        /// counts cannot overflow.
        /// </summary>
        private sealed class MapGroup {
            internal readonly string Id;
            internal MapSpawnData.MapEntry Entry;
            internal long Count;
            internal readonly List<MapSpawnData.Row> Rows = new List<MapSpawnData.Row>();
            internal MapGroup(string id) { Id = id; }
            internal string Title { get { return Entry == null ? "未在 MapInfo.txt 定义" : Entry.Title; } }
        }
        private readonly MapSpawnData _data;
        private readonly Func<MapSpawnData.MapEntry, MapSpawnData.Grid> _loadGrid;
        private readonly Func<MapSpawnData, string> _save;
        private readonly string _path;
        private readonly List<MapGroup> _groups = new List<MapGroup>();
        private readonly ListView _maps = new ListView();
        private readonly TextBox _search = new TextBox();
        private readonly Label _mapStatus = new Label();
        private readonly Label _position = new Label();
        private readonly Label _status = new Label();
        private readonly DataGridView _table = new DataGridView();
        private readonly MapPreview _preview = new MapPreview();
        /// <summary>
        /// Text snapshot of the data as last saved (or as loaded); HasChanges compares against it.
        /// </summary>
        private string _saved;
        /// <summary>
        /// Status text for the current map; it stays null until the first ChangeMap call, which
        /// ChangeMap's early return relies on.
        /// </summary>
        private string _mapMessage;
        private MapGroup _group;
        private MapSpawnData.Grid _grid;
        /// <summary>
        /// _filtering suppresses the list's selection handler while the list is rebuilt or
        /// reselected in code; _switching suppresses the table's cell handlers while its rows are
        /// replaced.
        /// </summary>
        private bool _filtering, _switching;
        /// <summary>
        /// Column 0 holds the source line number and is read-only, so handlers ignore it through
        /// their ColumnIndex &lt;= 0 checks.
        /// </summary>
        private const int NameColumn = 1, XColumn = 2, YColumn = 3, RangeColumn = 4, CountColumn = 5, TimeColumn = 6, ColorColumn = 7;
        internal MapSpawnEditor(string path, MapSpawnData data, Func<MapSpawnData.MapEntry, MapSpawnData.Grid> loadGrid, Func<MapSpawnData, string> save) {
            _path = path; _data = data; _loadGrid = loadGrid; _save = save;
            // The render taken before any edit is the baseline, so opening and closing without
            // edits reports no changes.
            _saved = data.Render();
            Text = "可视刷怪 — MonGen.txt";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1080, 720); MinimumSize = new Size(820, 565);
            // Order matters: FilterMaps reads both _groups and the controls, and it selects and
            // loads the first visible map.
            BuildGroups(); BuildControls(); FilterMaps();
        }
        /// <summary>
        /// Merges map entries and spawn rows by case-insensitive map code, so a row for "ab" lands
        /// in the group for "AB"; codes seen only in rows get a group with no Entry, then every
        /// group is sorted by code.
        /// </summary>
        private void BuildGroups() {
            var byId = new Dictionary<string, MapGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (MapSpawnData.MapEntry map in _data.Maps) { byId.Add(map.Id, new MapGroup(map.Id) { Entry = map }); }
            foreach (MapSpawnData.Row row in _data.Rows) {
                MapGroup group;
                if (!byId.TryGetValue(row.Map, out group)) { group = new MapGroup(row.Map); byId.Add(group.Id, group); }
                group.Rows.Add(row); group.Count += row.Count;
            }
            _groups.AddRange(byId.Values);
            _groups.Sort(delegate(MapGroup a, MapGroup b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Id, b.Id); });
        }
        private void BuildControls() {
            TableLayoutPanel root = new TableLayoutPanel {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(root);
            root.Controls.Add(new TextBox { Text = _path, ReadOnly = true, TabStop = false, Dock = DockStyle.Fill }, 0, 0);
            root.Controls.Add(new Label { Text = "静态碰撞预览（深色为阻挡）不代表引擎实际可刷；范围不绘为刷怪边界，时间单位按当前引擎解释。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 0, 1);
            SplitContainer body = new SplitContainer {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, Size = new Size(950, 530), SplitterDistance = 325, Panel1MinSize = 285
            };
            root.Controls.Add(body, 0, 2);
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.Panel1.Controls.Add(left);
            left.Controls.Add(new Label { Text = "搜索地图（代码 / 名称 / 底图）", Dock = DockStyle.Fill }, 0, 0);
            // Every keystroke in the search box rebuilds the list and may switch the current map.
            _search.Dock = DockStyle.Fill; _search.TextChanged += delegate { FilterMaps(); }; left.Controls.Add(_search, 0, 1);
            _maps.Dock = DockStyle.Fill; _maps.View = View.Details; _maps.FullRowSelect = true; _maps.MultiSelect = false; _maps.HideSelection = false;
            _maps.Columns.Add("地图", 150); _maps.Columns.Add("记录", 46, HorizontalAlignment.Right); _maps.Columns.Add("总数量", 115, HorizontalAlignment.Right);
            // Ignored while the list is rebuilt in code, because FilterMaps calls ChangeMap itself
            // after the rebuild.
            _maps.SelectedIndexChanged += delegate { if (!_filtering && _maps.SelectedItems.Count != 0) { ChangeMap((MapGroup)_maps.SelectedItems[0].Tag); } };
            left.Controls.Add(_maps, 0, 2);

            SplitContainer right = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel2, Size = new Size(650, 520), SplitterDistance = 345, Panel1MinSize = 115, Panel2MinSize = 105
            };
            body.Panel2.Controls.Add(right);
            TableLayoutPanel mapPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            mapPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            mapPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mapPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            right.Panel1.Controls.Add(mapPanel);
            FlowLayoutPanel mapActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            mapPanel.Controls.Add(mapActions, 0, 0);
            AddButton(mapActions, "适应窗口", 80, delegate { _preview.Fit(); });
            // 1.5 / 2.25 equals 1 / 1.5, so one press of minus exactly undoes one press of plus
            // unless the zoom limits clipped either step.
            AddButton(mapActions, "−", 34, delegate { _preview.ZoomAtCenter(1.5 / 2.25); });
            AddButton(mapActions, "+", 34, delegate { _preview.ZoomAtCenter(1.5); });
            _position.AutoSize = true; _position.Margin = new Padding(8, 7, 0, 0); mapActions.Controls.Add(_position);
            _preview.Dock = DockStyle.Fill;
            // The preview reports hover coordinates, point clicks and finished drags back through
            // these delegates, which keeps table and preview selection in step.
            _preview.Hover = UpdateMapStatus;
            _preview.SelectPoint = SelectPoint;
            _preview.MovePoint = MovePoint;
            mapPanel.Controls.Add(_preview, 0, 1);
            _mapStatus.Dock = DockStyle.Fill; mapPanel.Controls.Add(_mapStatus, 0, 2);
            _table.Dock = DockStyle.Fill; _table.AllowUserToAddRows = false; _table.AllowUserToDeleteRows = false; _table.AllowUserToResizeRows = false;
            _table.MultiSelect = false; _table.RowHeadersVisible = false; _table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            AddColumn("行号", 54, true); AddColumn("怪名", 160, false); AddColumn("X", 65, false); AddColumn("Y", 65, false);
            AddColumn("范围", 68, false); AddColumn("数量", 78, false); AddColumn("时间", 84, false); AddColumn("怪物颜色", 90, false);
            _table.Columns[ColorColumn].ToolTipText = "MonGen 第 9 列，输入 0–255 的颜色编号。";
            _table.Columns[NameColumn].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _table.Columns[NameColumn].MinimumWidth = 105;
            _table.CellValidating += ValidateCell; _table.CellEndEdit += EndCellEdit;
            // Keeps the preview's highlighted point on the table's current row; suppressed while
            // ChangeMap repopulates the table, which sets the selection itself afterwards.
            _table.CurrentCellChanged += delegate { if (!_switching) { _preview.SetSelected(_table.CurrentRow == null ? null : (MapSpawnData.Row)_table.CurrentRow.Tag); } };
            right.Panel2.Controls.Add(_table);

            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            _status.Dock = DockStyle.Fill; _status.TextAlign = ContentAlignment.MiddleLeft; _status.AutoEllipsis = true;
            bottom.Controls.Add(_status, 0, 0);
            // CausesValidation is off so Save and Close still react while a cell holds invalid
            // text; SaveChanges and OnFormClosing then deal with the pending edit themselves.
            Button save = new Button { Text = "保存到 MonGen.txt", Dock = DockStyle.Fill, CausesValidation = false };
            save.Click += delegate { SaveChanges(); }; bottom.Controls.Add(save, 1, 0);
            Button close = new Button { Text = "关闭", Dock = DockStyle.Fill, CausesValidation = false };
            close.Click += delegate { Close(); }; bottom.Controls.Add(close, 2, 0);
            root.Controls.Add(bottom, 0, 3);
        }
        private static void AddButton(Control parent, string text, int width, EventHandler click) {
            Button b = new Button { Text = text, Width = width, Height = 25, CausesValidation = false }; b.Click += click; parent.Controls.Add(b);
        }
        private void AddColumn(string title, int width, bool readOnly) {
            _table.Columns.Add(new DataGridViewTextBoxColumn {
                HeaderText = title, Width = width, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        /// <summary>
        /// Case-insensitive substring test; a null text never matches, while an empty query matches
        /// any non-null text.
        /// </summary>
        private static bool Matches(string text, string query) {
            return text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Rebuilds the list from groups whose code, title or base map name contains the query. The
        /// current map stays selected if it still matches, otherwise the first match is chosen;
        /// with no match, ChangeMap receives null and clears the table.
        /// </summary>
        private void FilterMaps() {
            string query = _search.Text.Trim();
            MapGroup first = null;
            _filtering = true; _maps.BeginUpdate();
            try {
                _maps.Items.Clear();
                foreach (MapGroup group in _groups) {
                    if (!Matches(group.Id, query) && !Matches(group.Title, query) && !(group.Entry != null && Matches(group.Entry.BaseName, query))) continue;
                    ListViewItem item = new ListViewItem(new string[] { group.Id + "  " + group.Title, group.Rows.Count.ToString(CultureInfo.InvariantCulture), group.Count.ToString(CultureInfo.InvariantCulture) });
                    item.Tag = group; _maps.Items.Add(item);
                    // first is set by the first match and then replaced only if the current group
                    // also matches.
                    if (first == null || group == _group) first = group;
                }
                SelectMapItem(first);
            } finally { _maps.EndUpdate(); _filtering = false; }
            // Called outside the _filtering block so the map switch runs even though the list
            // selection changed silently.
            ChangeMap(first);
        }
        /// <summary>
        /// Selects the item tagged with the group, or clears the selection when no item has it, for
        /// example when the group was filtered out or is null.
        /// </summary>
        private void SelectMapItem(MapGroup group) {
            foreach (ListViewItem item in _maps.Items) {
                if (item.Tag == group) { item.Selected = true; item.EnsureVisible(); return; }
            }
            _maps.SelectedItems.Clear();
        }
        /// <summary>
        /// Switches the table and preview to a group. If the pending cell edit cannot be committed
        /// the switch is refused and the list selection is put back on the old group. A missing
        /// entry, a conflicting entry or a grid load failure leaves _grid null, which disables
        /// coordinate editing and dragging.
        /// </summary>
        private void ChangeMap(MapGroup group) {
            // Reselecting the already shown group does nothing; _mapMessage is null only before
            // the first switch, so the initial call always runs.
            if (_group == group && _mapMessage != null) return;
            if (!FinishEdit()) { _filtering = true; try { SelectMapItem(_group); } finally { _filtering = false; } return; }
            _group = group; _grid = null;
            _mapMessage = "没有匹配的地图。";
            if (group != null) {
                if (group.Entry == null) _mapMessage = "地图未在 MapInfo.txt 中定义。";
                else if (group.Entry.Conflict) _mapMessage = "MapInfo.txt 中的重复地图定义指向不同底图。";
                else {
                    // The message is preset to the unknown-format text so that a callback
                    // returning null instead of throwing leaves that reason; a non-null grid
                    // replaces it below.
                    try { _grid = _loadGrid(group.Entry); _mapMessage = "底图格式未知或无效。"; }
                    catch (Exception ex) { _mapMessage = "底图加载失败：" + ex.Message; }
                }
                if (_grid == null) _mapMessage += " 坐标及拖动已禁用，仍可编辑其他字段。";
                else _mapMessage = group.Title + " | 底图 " + group.Entry.BaseName + " | " + _grid.Width + " × " + _grid.Height + " | 滚轮缩放，右键平移，左键拖动已有点。缩小时为抽样显示。";
            }
            _switching = true; _table.SuspendLayout();
            try {
                _table.Rows.Clear();
                // Without a grid there are no bounds to validate X and Y against, so both columns
                // become read-only.
                _table.Columns[XColumn].ReadOnly = _table.Columns[YColumn].ReadOnly = _grid == null;
                if (group != null) foreach (MapSpawnData.Row row in group.Rows) {
                        int i = _table.Rows.Add(new object[] { row.Line, row.Name, row.X, row.Y, row.Range, row.Count, row.Time, row.ColorCode });
                        // The Tag links each table row to its shared data Row; the validation,
                        // edit and preview callbacks all go through it.
                        _table.Rows[i].Tag = row;
                        ApplySpawnColor(_table.Rows[i], row);
                    }
            } finally { _table.ResumeLayout(); _switching = false; }
            // The preview receives the group's own row list, so row indexes in the preview equal
            // table row indexes.
            _preview.SetMap(_grid, group == null ? null : group.Rows);
            _preview.SetSelected(_table.CurrentRow == null ? null : (MapSpawnData.Row)_table.CurrentRow.Tag);
            UpdateMapStatus(null); UpdateStatus();
        }
        private void UpdateMapStatus(string coordinates) {
            // The position label is blank while there is no grid; otherwise it shows the zoom and
            // either the hovered coordinates or a dash.
            _position.Text = _grid == null ? "" : _preview.ZoomText + "    " + (coordinates == null ? "坐标：—" : coordinates);
            _mapStatus.Text = _mapMessage;
        }
        /// <summary>
        /// Only a code made of digits (no sign, space or separators) that the palette defines
        /// yields a color; otherwise color stays Empty and the result is false.
        /// </summary>
        private static bool TrySpawnColor(MapSpawnData.Row row, out Color color) {
            color = Color.Empty;
            int code;
            return int.TryParse(row.ColorCode, NumberStyles.None, CultureInfo.InvariantCulture, out code) && EnginePalette.TryGetColor(code, out color);
        }
        /// <summary>
        /// Tints the whole row with a light version of the spawn color and paints the color cell in
        /// the full color. Rows without a valid code keep their current style.
        /// </summary>
        private static void ApplySpawnColor(DataGridViewRow line, MapSpawnData.Row row) {
            Color color;
            if (!TrySpawnColor(row, out color)) return;
            DataGridViewCellStyle rowStyle = line.DefaultCellStyle;
            // Blends one part color with two parts white: a channel of 0 becomes 170, and 255
            // stays 255.
            rowStyle.BackColor = Color.FromArgb((color.R + 510) / 3, (color.G + 510) / 3, (color.B + 510) / 3);
            // The selected row uses a half blend, darker than the normal tint: a channel of 0
            // becomes 127.
            rowStyle.SelectionBackColor = Color.FromArgb((color.R + 255) / 2, (color.G + 255) / 2, (color.B + 255) / 2);
            rowStyle.ForeColor = rowStyle.SelectionForeColor = Color.Black;
            DataGridViewCellStyle colorStyle = line.Cells[ColorColumn].Style;
            colorStyle.BackColor = colorStyle.SelectionBackColor = color;
            // Picks white text on dark colors and black on light ones so the code stays readable.
            colorStyle.ForeColor = colorStyle.SelectionForeColor = color.GetBrightness() < 0.5f ? Color.White : Color.Black;
        }

        /// <summary>
        /// Checks a cell's new text before it is committed and cancels the edit on failure, which
        /// keeps the cell in edit mode and shows the reason in the status bar.
        /// </summary>
        private void ValidateCell(object sender, DataGridViewCellValidatingEventArgs e) {
            // Only real user edits are checked; row repopulation and the read-only line column are
            // skipped.
            if (_switching || e.RowIndex < 0 || e.ColumnIndex <= 0 || !_table.IsCurrentCellInEditMode) return;
            DataGridViewRow line = _table.Rows[e.RowIndex];
            MapSpawnData.Row row = (MapSpawnData.Row)line.Tag;
            string text = Convert.ToString(e.FormattedValue, CultureInfo.InvariantCulture);
            string error = null;
            if (e.ColumnIndex == NameColumn) {
                // Names are rejected when empty, when they hold ';', a NUL character or '//', or
                // when they contain any whitespace.
                if (text.Length == 0 || text.IndexOfAny(new char[] { ';', '\0' }) >= 0 || text.Contains("//")) error = "怪名不能为空，不能包含注释符号。";
                else foreach (char ch in text) if (char.IsWhiteSpace(ch)) { error = "怪名不能含空白字符。"; break; }
            } else if (e.ColumnIndex == ColorColumn) {
                int code;
                Color color;
                // An unchanged value always passes, even if it is not a valid code; a changed
                // value must be digits only, at most 255 and defined in the palette.
                if (text != (row.ColorCode ?? "") && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out code) || code > 255 || !EnginePalette.TryGetColor(code, out color))) error = "请输入已定义的颜色编号（0–255）。";
            } else {
                int value;
                // NumberStyles.None admits only plain digits, so signs, spaces and values beyond
                // int range fail to parse.
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 0) error = "请输入 0 至 2147483647 的整数。";
                else if (e.ColumnIndex == XColumn && value != row.X && (_grid == null || value >= _grid.Width)) error = _grid == null ? "没有可验证的底图。" : "X 须在 0 至 " + (_grid.Width - 1) + "。";
                else if (e.ColumnIndex == YColumn && value != row.Y && (_grid == null || value >= _grid.Height)) error = _grid == null ? "没有可验证的底图。" : "Y 须在 0 至 " + (_grid.Height - 1) + "。";
            }
            // Errors are set on both the row and the cell, and cleared again by a passing edit.
            line.ErrorText = error ?? ""; _table[e.ColumnIndex, e.RowIndex].ErrorText = error ?? "";
            if (error != null) { _status.Text = "第 " + row.Line + " 行：" + error + "（Esc 取消本格编辑）"; e.Cancel = true; }
        }
        /// <summary>
        /// Copies a committed cell value into the shared Row. Because ValidateCell already rejected
        /// bad text, a failed parse here simply leaves the Row unchanged.
        /// </summary>
        private void EndCellEdit(object sender, DataGridViewCellEventArgs e) {
            if (_switching || e.RowIndex < 0 || e.ColumnIndex <= 0) return;
            DataGridViewRow line = _table.Rows[e.RowIndex];
            MapSpawnData.Row row = (MapSpawnData.Row)line.Tag;
            DataGridViewCell cell = _table[e.ColumnIndex, e.RowIndex];
            string text = Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
            if (e.ColumnIndex == NameColumn) row.Name = text;
            else if (e.ColumnIndex == ColorColumn) {
                // An empty color cell passes validation only when the stored code was already
                // empty, so ColorCode is left as it was.
                if (text.Length != 0) row.ColorCode = text;
                ApplySpawnColor(line, row);
            } else {
                int value;
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) {
                    if (e.ColumnIndex == XColumn) row.X = value;
                    else if (e.ColumnIndex == YColumn) row.Y = value;
                    else if (e.ColumnIndex == RangeColumn) row.Range = value;
                    else if (e.ColumnIndex == CountColumn) { _group.Count += (long)value - row.Count; row.Count = value; }
                    else if (e.ColumnIndex == TimeColumn) row.Time = value;
                }
            }
            // Refreshes the total column for the current group in the map list, if that group is
            // listed.
            line.ErrorText = ""; cell.ErrorText = ""; foreach (ListViewItem item in _maps.Items) if (item.Tag == _group) { item.SubItems[2].Text = _group.Count.ToString(CultureInfo.InvariantCulture); break; }
            _preview.Invalidate(); UpdateStatus();
        }
        private bool FinishEdit() {
            // True when nothing is being edited or the edit committed; false when validation
            // cancelled the commit.
            return !_table.IsCurrentCellInEditMode || _table.EndEdit();
        }
        /// <summary>
        /// Called by the preview on a left click over a point. Returning false refuses the
        /// selection, and with it the drag, while the current cell edit cannot be committed.
        /// </summary>
        private bool SelectPoint(int index) {
            if (!FinishEdit()) return false;
            // Moving the current cell to the name column also moves the table to that row.
            _table.CurrentCell = _table[NameColumn, index];
            _preview.SetSelected((MapSpawnData.Row)_table.Rows[index].Tag);
            return true;
        }
        /// <summary>
        /// Applies a finished drag: points off the grid or equal to the current position are
        /// ignored. Row and cells are written directly, so no cell validation runs here.
        /// </summary>
        private void MovePoint(int index, Point point) {
            if (_grid == null || point.X < 0 || point.Y < 0 || point.X >= _grid.Width || point.Y >= _grid.Height) return;
            MapSpawnData.Row row = (MapSpawnData.Row)_table.Rows[index].Tag;
            if (row.X == point.X && row.Y == point.Y) return;
            row.X = point.X; row.Y = point.Y;
            _table[XColumn, index].Value = row.X; _table[YColumn, index].Value = row.Y;
            _preview.Invalidate(); UpdateStatus();
        }
        /// <summary>
        /// Detects changes by rendering the whole data and comparing it ordinally with the saved
        /// snapshot, so edits that restore the original text count as unchanged.
        /// </summary>
        private bool HasChanges() { return !string.Equals(_saved, _data.Render(), StringComparison.Ordinal); }
        private void UpdateStatus() {
            // Also shows the count of lines the data reports as unrecognized.
            _status.Text = (HasChanges() ? "有未保存的更改" : "没有未保存的更改") + " | 未识别行：" + _data.Unrecognized + "（原样保留）";
        }
        /// <summary>
        /// Commits any open edit, skips when nothing changed, and asks for confirmation with No as
        /// the default button. The save callback's returned string, when not empty, is shown as the
        /// backup location.
        /// </summary>
        private void SaveChanges() {
            if (!FinishEdit()) return;
            if (!HasChanges()) { MessageBox.Show(this, "没有需要保存的更改。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show(this, "将修改写入以下文件，并保留原文件备份？\n\n" + _path, "确认保存", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The snapshot is refreshed only after the callback returns, so a failed save keeps
            // reporting unsaved changes.
            try { string backup = _save(_data); _saved = _data.Render(); UpdateStatus(); MessageBox.Show(this, string.IsNullOrEmpty(backup) ? "已保存。" : "已保存。备份：\n" + backup, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show(this, "无法保存：\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            // A cell edited but not yet committed counts as a change too, because the render does
            // not include it yet.
            if (e.Cancel || (!HasChanges() && !_table.IsCurrentCellDirty)) return;
            e.Cancel = MessageBox.Show(this, "有未保存的更改。是否放弃更改并关闭？选择“否”返回编辑。", "放弃更改？", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes;
        }

        /// <summary>
        /// Draws the map's collision grid scaled into the control with spawn markers on top, and
        /// handles wheel zoom, right-button panning and left-button dragging of existing points.
        /// The grid image is cached in _raster and rebuilt only after zoom, pan or resize; markers
        /// are drawn fresh on every paint.
        /// </summary>
        private sealed class MapPreview : Control {
            /// <summary>
            /// Stored as ARGB ints so raster rows can be filled as int arrays and copied straight
            /// into 32bpp bitmap memory.
            /// </summary>
            private static readonly int OpenColor = Color.FromArgb(210, 221, 215).ToArgb();
            private static readonly int BlockedColor = Color.FromArgb(63, 72, 79).ToArgb();
            private MapSpawnData.Grid _grid;
            private List<MapSpawnData.Row> _rows;
            private MapSpawnData.Row _selected;
            private Bitmap _raster;
            /// <summary>
            /// _scale is screen pixels per grid cell; _left and _top are the screen position of the
            /// grid's top-left corner.
            /// </summary>
            private double _scale;
            private double _left;
            private double _top;
            /// <summary>
            /// True while the view tracks the window size; any zoom or pan clears it so that
            /// resizing keeps the user's view.
            /// </summary>
            private bool _fitted;
            private bool _panning;
            private Point _lastMouse;
            private int _dragIndex = -1;
            /// <summary>
            /// Mouse-down location of the current drag; a release exactly there counts as a click
            /// and moves nothing.
            /// </summary>
            private Point _dragOrigin;
            private Point? _dragTarget;
            internal Action<string> Hover;
            internal Func<int, bool> SelectPoint;
            internal Action<int, Point> MovePoint;
            internal string ZoomText { get { return _scale.ToString("0.##%", System.Globalization.CultureInfo.InvariantCulture); } }

            internal MapPreview() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.FromArgb(31, 36, 43); TabStop = true;
            }
            internal void SetMap(MapSpawnData.Grid grid, List<MapSpawnData.Row> rows) { ResetGesture(); _grid = grid; _rows = rows; _selected = null; Fit(); }
            internal void SetSelected(MapSpawnData.Row row) { _selected = row; Invalidate(); }
            /// <summary>
            /// Scale that fits the whole grid with an 8-pixel margin on each side; Max(1, …) stops
            /// tiny windows from giving zero or negative sizes. An 816 × 616 client and a 400 × 300
            /// grid give min(800/400, 600/300) = 2.
            /// </summary>
            private double FitScale() {
                return Math.Min(Math.Max(1, ClientSize.Width - 16) / (double)_grid.Width, Math.Max(1, ClientSize.Height - 16) / (double)_grid.Height);
            }
            internal void Fit() {
                _fitted = true;
                // Fitting is capped at 32 pixels per cell and centers the grid in both directions.
                if (_grid != null) { _scale = Math.Min(32, FitScale()); _left = (ClientSize.Width - _grid.Width * _scale) / 2; _top = (ClientSize.Height - _grid.Height * _scale) / 2; }
                InvalidateRaster();
                if (Hover != null) Hover(null);
            }
            internal void ZoomAtCenter(double factor) {
                Zoom(factor, new Point(ClientSize.Width / 2, ClientSize.Height / 2));
                if (Hover != null) Hover(null);
            }
            /// <summary>
            /// Zooms about an anchor so the grid cell under it stays put. The scale is clamped
            /// between min(FitScale, 1) and 32, so a large map can shrink to fit while a small one
            /// cannot go below 1:1; nothing happens during a drag or pan.
            /// </summary>
            private void Zoom(double factor, Point anchor) {
                if (_grid == null || _dragIndex >= 0 || _panning) return;
                double previous = _scale;
                double next = Math.Max(Math.Min(FitScale(), 1), Math.Min(32, _scale * factor));
                if (next == previous) return;
                // With _left 100, anchor 400 and the scale going from 1 to 2, _left becomes 400 −
                // 300 × 2 = −200, leaving the anchor over the same cell.
                _left = anchor.X - (anchor.X - _left) * next / previous;
                _top = anchor.Y - (anchor.Y - _top) * next / previous;
                _scale = next; _fitted = false; ClampOrigin(); InvalidateRaster();
            }
            /// <summary>
            /// When the grid is larger than the client, it may not uncover a gap at either edge;
            /// when smaller, it must stay fully inside. A 1200-wide grid in an 800-wide client
            /// allows _left from −400 to 0.
            /// </summary>
            private void ClampOrigin() {
                double width = _grid.Width * _scale, height = _grid.Height * _scale;
                _left = Math.Max(Math.Min(0, ClientSize.Width - width), Math.Min(Math.Max(0, ClientSize.Width - width), _left));
                _top = Math.Max(Math.Min(0, ClientSize.Height - height), Math.Min(Math.Max(0, ClientSize.Height - height), _top));
            }
            protected override void OnResize(EventArgs e) { base.OnResize(e); if (_fitted) Fit(); else { if (_grid != null) ClampOrigin(); InvalidateRaster(); } }
            private void InvalidateRaster() { if (_raster != null) { _raster.Dispose(); _raster = null; } Invalidate(); }
            /// <summary>
            /// Samples the grid at each pixel center, precomputing the grid column of every screen
            /// column once; pixels outside the grid get the control background. Each finished row
            /// is copied to the bitmap at y times the stride.
            /// </summary>
            private Bitmap BuildRaster() {
                int width = ClientSize.Width, height = ClientSize.Height;
                Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try {
                    int[] mapX = new int[width];
                    for (int x = 0; x < width; x++) mapX[x] = (int)Math.Floor(((x + .5) - _left) / _scale);
                    int[] row = new int[width]; int background = BackColor.ToArgb();
                    for (int y = 0; y < height; y++) {
                        int mapY = (int)Math.Floor(((y + .5) - _top) / _scale);
                        for (int x = 0; x < width; x++) row[x] = mapY < 0 || mapY >= _grid.Height || mapX[x] < 0 || mapX[x] >= _grid.Width ? background : (_grid.IsBlocked(mapX[x], mapY) ? BlockedColor : OpenColor);
                        Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), width);
                    }
                } finally { bitmap.UnlockBits(data); }
                return bitmap;
            }
            /// <summary>
            /// A missing grid or empty client draws only the background; the selected marker and
            /// any drag target are painted last so they sit on top of the other markers.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                if (_grid == null || ClientSize.Width < 1 || ClientSize.Height < 1) return;
                if (_raster == null) _raster = BuildRaster();
                e.Graphics.DrawImageUnscaled(_raster, 0, 0);
                if (_rows != null) foreach (MapSpawnData.Row row in _rows) if (row != _selected && InBounds(row.X, row.Y)) DrawPoint(e.Graphics, row.X, row.Y, false);
                if (_selected != null && InBounds(_selected.X, _selected.Y)) DrawPoint(e.Graphics, _selected.X, _selected.Y, true);
                if (_dragTarget.HasValue) DrawPoint(e.Graphics, _dragTarget.Value.X, _dragTarget.Value.Y, true);
            }
            /// <summary>
            /// Screen position of a cell's center, the inverse of the pixel-center sampling used by
            /// BuildRaster and GridPoint.
            /// </summary>
            private PointF ScreenPoint(int x, int y) { return new PointF((float)(_left + (x + .5) * _scale), (float)(_top + (y + .5) * _scale)); }
            private void DrawPoint(Graphics graphics, int x, int y, bool selected) {
                PointF p = ScreenPoint(x, y); float r = selected ? 6 : 4;
                // Markers lying fully outside the control are skipped.
                if (p.X < -r || p.Y < -r || p.X > Width + r || p.Y > Height + r) return;
                graphics.FillEllipse(selected ? Brushes.Gold : Brushes.OrangeRed, p.X - r, p.Y - r, r * 2, r * 2);
                graphics.DrawEllipse(Pens.Black, p.X - r, p.Y - r, r * 2, r * 2);
            }
            private bool InBounds(int x, int y) { return x >= 0 && y >= 0 && x < _grid.Width && y < _grid.Height; }
            /// <summary>
            /// Converts a client point to a grid cell, or null when it lies outside the control or
            /// the grid.
            /// </summary>
            private Point? GridPoint(Point client) {
                if (_grid == null || !ClientRectangle.Contains(client)) return null;
                int x = (int)Math.Floor((client.X + .5 - _left) / _scale), y = (int)Math.Floor((client.Y + .5 - _top) / _scale);
                return InBounds(x, y) ? new Point(x, y) : (Point?)null;
            }
            /// <summary>
            /// Returns the index of the nearest in-bounds marker whose squared screen distance is
            /// below 64, which means within 8 pixels, or -1. On an exact tie the selected row wins.
            /// </summary>
            private int HitPoint(Point p) {
                double best = 64; int bestIndex = -1;
                if (_rows == null) return bestIndex;
                for (int i = 0; i < _rows.Count; i++) {
                    MapSpawnData.Row row = _rows[i];
                    if (!InBounds(row.X, row.Y)) continue;
                    PointF screen = ScreenPoint(row.X, row.Y); double dx = screen.X - p.X, dy = screen.Y - p.Y, d = dx * dx + dy * dy;
                    if (d < best || (d == best && row == _selected)) { best = d; bestIndex = i; }
                }
                return bestIndex;
            }
            private void ShowCoordinates(Point? point)
            {
                if (Hover == null) return;
                if (!point.HasValue) { Hover(null); return; }
                Point p = point.Value;
                Hover("坐标：" + p.X + ", " + p.Y + (_grid.IsBlocked(p.X, p.Y) ? "（静态阻挡）" : "（无静态阻挡）"));
            }
            /// <summary>
            /// Only one gesture runs at a time: a right press starts panning, and a left press on a
            /// marker asks the owner to select it before a drag starts with mouse capture. A left
            /// press on empty space only takes focus.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e) {
                base.OnMouseDown(e);
                if (_grid == null || _dragIndex >= 0 || _panning) return;
                if (e.Button == MouseButtons.Right) {
                    if (!Focus()) return;
                    _panning = true; _lastMouse = e.Location; Capture = true; Cursor = Cursors.Hand;
                } else if (e.Button == MouseButtons.Left) {
                    int index = HitPoint(e.Location);
                    if (index < 0) { Focus(); return; }
                    // Dragging starts only when the owner accepted the selection and the control
                    // got focus.
                    if (!SelectPoint(index) || !Focus()) return;
                    _dragIndex = index; _dragOrigin = e.Location; Capture = true;
                }
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (_panning && _grid != null) {
                    // Panning moves the origin by the mouse delta and rebuilds the raster for the
                    // new position.
                    _left += e.X - _lastMouse.X; _top += e.Y - _lastMouse.Y; _lastMouse = e.Location;
                    _fitted = false; ClampOrigin(); InvalidateRaster();
                }
                Point? point = GridPoint(e.Location);
                // While dragging, the target is the hovered cell, or none when off the grid or
                // still on the start point; the cursor shows whether a drop would move the point.
                if (_dragIndex >= 0) { _dragTarget = e.Location == _dragOrigin ? (Point?)null : point; Cursor = _dragTarget.HasValue ? Cursors.Cross : Cursors.No; Invalidate(); }
                ShowCoordinates(point);
            }
            protected override void OnMouseUp(MouseEventArgs e) {
                base.OnMouseUp(e);
                if (_dragIndex >= 0 && e.Button == MouseButtons.Left) {
                    // The index is copied before ResetGesture clears _dragIndex, and the move is
                    // applied only after the gesture state is reset.
                    int index = _dragIndex; Point? point = e.Location == _dragOrigin ? (Point?)null : GridPoint(e.Location);
                    ResetGesture();
                    if (point.HasValue) MovePoint(index, point.Value);
                }
                else if (_panning && e.Button == MouseButtons.Right) ResetGesture();
            }
            protected override void OnMouseCaptureChanged(EventArgs e) {
                base.OnMouseCaptureChanged(e);
                // Losing capture by any means, including ResetGesture itself, ends the current pan
                // or drag without moving anything.
                if (!Capture) ResetGesture();
            }
            private void ResetGesture()
            {
                _dragIndex = -1;
                _dragTarget = null;
                _panning = false;
                if (Capture) Capture = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); ShowCoordinates(null); }
            /// <summary>
            /// One wheel notch (Delta 120) zooms by 1.25 and one notch back by 0.8, anchored at the
            /// cursor; the coordinate readout is then refreshed for the new mapping.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Zoom(Math.Pow(1.25, e.Delta / 120.0), e.Location); ShowCoordinates(GridPoint(e.Location)); }
            protected override void Dispose(bool disposing) { if (disposing && _raster != null) { _raster.Dispose(); _raster = null; } base.Dispose(disposing); }
        }
    }
}
