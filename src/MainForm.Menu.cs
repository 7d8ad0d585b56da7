/*
 * Builds the main window's menu bar and toolbar, turning each entry into a menu item or button
 * that runs a lambda on click through MkI or AddTool. BuildMenu creates both strips, fills the
 * menus, hooks the update notifier to relabel the help menu, and ends by calling BuildToolbar.
 * BuildToolbar needs _toolbar to exist already, and adds buttons with icons drawn at runtime by
 * CreateToolbarIcon, the engine and plugin pickers, and the column-numbering step controls. The
 * pickers share _cfg, the _tabEditor map of open editors and the _syncingBasicSelectors guard with
 * the rest of the form.
 */
using System; using System.IO; using System.Reflection; using System.Runtime.InteropServices; using System.Text; using System.Windows.Forms; using System.Drawing;
using System.Collections.Generic;
namespace MirScriptEditor {
 public partial class MainForm {
  void BuildMenu() {
   _menu = new MenuStrip { RenderMode = ToolStripRenderMode.System };
   // The toolbar stays empty until BuildToolbar runs at the end of BuildMenu. With overflow
   // layout, buttons that do not fit move into a dropdown, and the 16-pixel scaling size matches
   // the bitmaps that CreateToolbarIcon draws.
   _toolbar = new ToolStrip {
    RenderMode = ToolStripRenderMode.System,
    GripStyle = ToolStripGripStyle.Hidden,
    LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
    ImageScalingSize = new Size(16, 16),
    ShowItemToolTips = true
   };
   var f=new ToolStripMenuItem("程序");
   f.DropDownItems.Add(MkI("新建 → 文件夹",()=>CreateFolder()));
   f.DropDownItems.Add(MkI("新建 → 文本文档",()=>CreateTextFile()));
   f.DropDownItems.Add(new ToolStripSeparator());
   f.DropDownItems.Add(MkI("打开",()=>OpenDefault()));
   // Only items given a Keys value get a shortcut; MkI defaults to Keys.None, so items such as
   // Open have none.
   f.DropDownItems.Add(MkI("在编辑器中打开",()=>OpenEditor(),Keys.Control|Keys.O));
   f.DropDownItems.Add(MkI("打开方式 → 记事本",()=>OpenWith("notepad.exe")));
   f.DropDownItems.Add(MkI("打开方式 → 默认程序",()=>OpenWithDefault()));
   f.DropDownItems.Add(new ToolStripSeparator());
   f.DropDownItems.Add(MkI("保存",()=>SaveCurrent(),Keys.Control|Keys.S));
   f.DropDownItems.Add(new ToolStripSeparator());
   f.DropDownItems.Add(MkI("关闭窗口",()=>Close(),Keys.Alt|Keys.F4)); _menu.Items.Add(f);
   var e=new ToolStripMenuItem("编辑");
   e.DropDownItems.Add(MkI("撤销",()=>Undo(),Keys.Control|Keys.Z));
   e.DropDownItems.Add(MkI("重做",()=>Redo(),Keys.Control|Keys.Y));
   e.DropDownItems.Add(new ToolStripSeparator());
   e.DropDownItems.Add(MkI("剪切",()=>Cut(),Keys.Control|Keys.X));
   e.DropDownItems.Add(MkI("复制",()=>Copy(),Keys.Control|Keys.C));
   e.DropDownItems.Add(MkI("粘贴",()=>Paste(),Keys.Control|Keys.V));
   e.DropDownItems.Add(new ToolStripSeparator());
   e.DropDownItems.Add(MkI("全选",()=>SelectAllCurrent(),Keys.Control|Keys.A));
   e.DropDownItems.Add(new ToolStripSeparator());
   e.DropDownItems.Add(MkI("查找...",()=>FindEditor(),Keys.Control|Keys.F));
   e.DropDownItems.Add(MkI("替换...",()=>ReplaceEditor(),Keys.Control|Keys.H));
   e.DropDownItems.Add(MkI("转到行...",()=>GotoLineEditor(),Keys.Control|Keys.G));
   // Both items call the same method, and the flag picks the direction: F5 passes true and F6
   // passes false.
   e.DropDownItems.Add(MkI("屏蔽当前行或选中行",()=>CommentSelection(true),Keys.F5));
   e.DropDownItems.Add(MkI("取消屏蔽当前行或选中行",()=>CommentSelection(false),Keys.F6));
   e.DropDownItems.Add(MkI("用变量括号包裹选中文字",()=>WrapVariableSelection(),Keys.F7));
   // The edit menu is passed here, so anything this call appends comes before the item below.
   InstallTextTidy(e);
   e.DropDownItems.Add(MkI("一键刷：文字 \\r → \\n",()=>BrushEscapes(CurTextBox)));
   _menu.Items.Add(e);
   var op=new ToolStripMenuItem("操作");
   // The lambdas read the current document and the selected tab when the item is clicked, not when
   // the menu is built.
   var rename=MkI("重命名",()=>RenameFile(CurrentDocumentFile(),_centerTabs.SelectedTab));
   var delete=MkI("删除",()=>DeleteFile(CurrentDocumentFile(),_centerTabs.SelectedTab));
   var properties=MkI("属性",()=>ShowProperties(CurrentDocumentFile()));
   // CurrentDocumentFile returns null when nothing is open, and the check skips the copy then,
   // because Clipboard.SetText throws on a null string.
   var copyPath=MkI("复制路径",()=>{string file=CurrentDocumentFile(); if(file!=null)Clipboard.SetText(file);});
   op.DropDownItems.AddRange(new ToolStripItem[]{rename,delete,properties,new ToolStripSeparator(),copyPath});
   var reload=MkI("刷新",()=>CheckDisk(_centerTabs.SelectedTab,true));
   // Enabled states are recomputed each time the menu opens rather than kept in sync. Rename and
   // delete also need CanModifyResourceFile to agree, while properties, copy path and refresh only
   // need a file. The refresh item is captured here before it is added to the menu.
   op.DropDownOpening+=delegate{string file=CurrentDocumentFile();rename.Enabled=delete.Enabled=CanModifyResourceFile(file,_centerTabs.SelectedTab);properties.Enabled=copyPath.Enabled=reload.Enabled=file!=null;};
   op.DropDownItems.Add(reload);
   op.DropDownItems.Add(new ToolStripSeparator());
   op.DropDownItems.Add(MkI(VersionDropRateTitle, () => StartDropRateCheck(true)));
   op.DropDownItems.Add(MkI(ScriptCheckTitle, () => CheckVersionScripts()));
   _menu.Items.Add(op);
   var ins=new ToolStripMenuItem("插入");
   // The shortcuts in these labels are text only; no ShortcutKeys are set, so these items do not
   // bind Ctrl+E or F2 themselves.
   ins.DropDownItems.Add(MkI("插入标签（Ctrl+E）",()=>ShowQuickTags()));
   ins.DropDownItems.Add(MkI("插入片段（F2）",()=>ShowQuickSnippets()));
   ins.DropDownItems.Add(MkI("片段录入与管理…",()=>ShowQuickListManager(false)));
   ins.DropDownItems.Add(MkI("标签录入与管理…",()=>ShowQuickListManager(true)));
   ins.DropDownItems.Add(MkI("命令录入与管理…",()=>ShowUserCommands()));
   _menu.Items.Add(ins);
   var integration=new ToolStripMenuItem("集成功能");
   integration.DropDownItems.Add(MkI("可视刷怪",()=>OpenVisualSpawn()));
   integration.DropDownItems.Add(MkI("AI 写脚本",()=>ShowAiScriptAssistant()));
   _menu.Items.Add(integration);
   var settings=new ToolStripMenuItem("设置");
   settings.DropDownItems.Add(MkI("系统配置…",()=>ShowSystemSettings()));
   // Checked is set in the initializer before the handler is attached, so loading the saved value
   // does not fire CheckedChanged.
   var wrap=new ToolStripMenuItem("自动换行显示"){CheckOnClick=true,Checked=_cfg.WordWrap};
   // A toggle saves the choice to the config and applies it to every open editor's text box at
   // once.
   wrap.CheckedChanged+=delegate{_cfg.WordWrap=wrap.Checked;foreach(EditorBox eb in _tabEditor.Values)eb.TextBox.WordWrap=wrap.Checked;};
   settings.DropDownItems.Add(wrap);
   settings.DropDownItems.Add(MkI("服务端设置...",()=>ShowServerDialog()));
   var viewMenu=new ToolStripMenuItem("查看");
   viewMenu.DropDownItems.Add(MkI("大图标",()=>SetView(View.LargeIcon)));
   viewMenu.DropDownItems.Add(MkI("中等图标",()=>SetView(View.Tile)));
   viewMenu.DropDownItems.Add(MkI("小图标",()=>SetView(View.SmallIcon)));
   viewMenu.DropDownItems.Add(MkI("列表",()=>SetView(View.List)));
   viewMenu.DropDownItems.Add(MkI("详细信息",()=>SetView(View.Details)));
   viewMenu.DropDownItems.Add(new ToolStripSeparator());
   // Sort receives one of four fixed keys: Name, Date, Type or Size.
   viewMenu.DropDownItems.Add(MkI("排序方式 → 名称",()=>Sort("Name")));
   viewMenu.DropDownItems.Add(MkI("排序方式 → 修改日期",()=>Sort("Date")));
   viewMenu.DropDownItems.Add(MkI("排序方式 → 类型",()=>Sort("Type")));
   viewMenu.DropDownItems.Add(MkI("排序方式 → 大小",()=>Sort("Size")));
   viewMenu.DropDownItems.Add(new ToolStripSeparator());
   viewMenu.DropDownItems.Add(MkI("代码大纲",()=>ToggleOutline()));
   settings.DropDownItems.Add(viewMenu);
   _menu.Items.Add(settings);
   _helpMenu = new ToolStripMenuItem("帮助");
   _checkUpdateMenu = MkI("检查更新",()=>ShowUpdateDialog(true));
   _helpMenu.DropDownItems.Add(MkI("快捷键说明", () => ShowKeyboardShortcuts()));
   _helpMenu.DropDownItems.Add(_checkUpdateMenu);
   _helpMenu.DropDownItems.Add(MkI("关于 渣渣辉编辑器 V2.7.10 AI版",()=>ShowAbout()));
   // The handler can run after the form is closing, so it returns early on a disposed form.
   // Otherwise it rebuilds both labels from their base text, which also clears the suffix once no
   // update is pending.
   _updates.Changed += delegate {
    if (IsDisposed || Disposing) return;
    string suffix = _updates.HasUpdate ? "（有更新）" : "";
    _helpMenu.Text = "帮助" + suffix;
    _checkUpdateMenu.Text = "检查更新" + suffix;
   };
   _menu.Items.Add(_helpMenu);
   // A top-level item with no dropdown, so a click runs its action directly.
   _menu.Items.Add(MkI("赞助作者",()=>ShowSponsor()));
   BuildToolbar();
  }
  /// <summary>
  /// Creates a labelled item whose Click runs the action, with an optional shortcut; Keys.None
  /// leaves it without one.
  /// </summary>
  ToolStripMenuItem MkI(string t,Action a,Keys k=Keys.None) {
   ToolStripMenuItem i=new ToolStripMenuItem(t);
   i.ShortcutKeys=k;i.Click+=delegate{a();};return i;
  }
  void BuildToolbar() {
   AddTool("新建文本文档",'\uE7C3',()=>CreateTextFile());
   AddTool("在编辑器中打开 (Ctrl+O)",'\uE8E5',()=>OpenEditor());
   AddTool("保存 (Ctrl+S)",'\uE74E',()=>SaveCurrent());
   _toolbar.Items.Add(new ToolStripSeparator());
   AddTool("撤销 (Ctrl+Z)",'\uE7A7',()=>Undo());
   AddTool("重做 (Ctrl+Y)",'\uE7A6',()=>Redo());
   _toolbar.Items.Add(new ToolStripSeparator());
   AddTool("剪切 (Ctrl+X)",'\uE8C6',()=>Cut());
   AddTool("复制 (Ctrl+C)",'\uE8C8',()=>Copy());
   AddTool("粘贴 (Ctrl+V)",'\uE77F',()=>Paste());
   AddTool("GameOfMir 颜色盘（Ctrl+W）",'\uE790',()=>InsertEngineColor());
   _toolbar.Items.Add(new ToolStripSeparator());
   AddTool("查找 (Ctrl+F)",'\uE721',()=>FindEditor());
   AddTool("转到行 (Ctrl+G)",'\uE751',()=>GotoLineEditor());
   _toolbar.Items.Add(new ToolStripSeparator());
   AddTool("新建文件夹",'\uE8F4',()=>CreateFolder());
   // The rename and delete buttons are kept in fields.
   _renameResourceTool=AddTool("重命名 (F2)",'\uE8AC',()=>RenameItem());
   _deleteResourceTool=AddTool("删除",'\uE74D',()=>DeleteItem());
   AddTool("刷新",'\uE72C',()=>RefreshView());
   _toolbar.Items.Add(new ToolStripSeparator());
   _toolbar.Items.Add(new ToolStripLabel("当前引擎"));
   ToolStripComboBox engine=new ToolStripComboBox {
    DropDownStyle=ComboBoxStyle.DropDownList,
    AccessibleName="当前引擎",
    AutoSize=false,
    Width=100
   };
   engine.Items.AddRange(new object[]{"老GOM","新GOM","翎风","996M2 PC"});
   // Saved value "GOM" is shown as the first item, and any other saved value is selected by its
   // own text. This runs before the change handler is attached, so it does not save or reload
   // anything.
   engine.SelectedItem=_cfg.Engine=="GOM"?"老GOM":_cfg.Engine; _toolbar.Items.Add(engine);
   _toolbar.Items.Add(new ToolStripLabel("插件"));
   ToolStripComboBox plugin=new ToolStripComboBox {
    DropDownStyle=ComboBoxStyle.DropDownList,
    AccessibleName="插件",
    AutoSize=false,
    Width=65
   };
   // The plugin shows the first item when the fourth engine is active or ESP is off, and ESP
   // otherwise; for example the third engine with EspEnabled true selects index 1.
   plugin.Items.AddRange(new object[]{"无","ESP"});plugin.SelectedIndex=_cfg.Engine=="996M2 PC"||!_cfg.EspEnabled?0:1;
   plugin.Enabled=_cfg.Engine!="996M2 PC";_toolbar.Items.Add(plugin);
   _toolbar.Items.Add(new ToolStripSeparator());
   ToolStripLabel stepLabel = new ToolStripLabel("选取步长");
   // Adds 10 pixels to the default left margin to set the step label apart from the separator.
   stepLabel.Margin = new Padding(stepLabel.Margin.Left + 10,
    stepLabel.Margin.Top,
    stepLabel.Margin.Right,
    stepLabel.Margin.Bottom);
   _toolbar.Items.Add(stepLabel);
   ToolStripTextBox stepBox = new ToolStripTextBox {
    Text = "1",
    AutoSize = false,
    Width = 42,
    ToolTipText = "矩形选区数字的递增或递减步长"
   };
   _toolbar.Items.Add(stepBox);
   // Both buttons share one handler and differ only in sign: a step of 2 on the decrement button
   // passes -2 to ApplyColumnNumberSeries.
   foreach (int direction in new int[] { 1, -1 }) {
    ToolStripButton but = new ToolStripButton(direction > 0 ? "递增" : "递减");
    but.Click += delegate {
     EditorBox editor = CurEditor;
     // Numbering works only on a column (rectangular) selection; without one the user is told to
     // Alt-drag first.
     if (editor == null || !editor.HasColumnSelection) {
      MessageBox.Show(this, "先按住 Alt 拖选要排号的数字列。");
      return;
     }
     int step;
     // Text that does not parse, zero and negative numbers are rejected, and focus returns to the
     // box for correction.
     if (!int.TryParse(stepBox.Text, out step) || step <= 0) {
      MessageBox.Show(this, "步长请输入正整数。");
      stepBox.Focus();
      return;
     }
     editor.ApplyColumnNumberSeries(direction * step);
     editor.TextBox.Focus();
    };
    _toolbar.Items.Add(but);
   }
   _basicEngineSelector=engine;_basicPluginSelector=plugin;
   EventHandler basicSelectionChanged=delegate{
    // Setting plugin.SelectedIndex below raises SelectedIndexChanged again; the flag makes that
    // nested call return at once instead of re-running the whole update.
    if(_syncingBasicSelectors)return;
    string previousEngine=_cfg.Engine;
    // The first engine item shows as "老GOM" but is stored as "GOM"; the other items are stored as
    // their display text. The picker's initial selection maps "GOM" back to "老GOM" when loading, so both directions must
    // change together.
    _cfg.Engine=engine.SelectedIndex==0?"GOM":(string)engine.SelectedItem;
    if(_cfg.Engine!=previousEngine && _variableStatus!=null) ResetVariableQuery("引擎已更改，请重新查询。");
    // The plugin picker is read as the user's choice only when the engine did not change. On an
    // engine change EspEnabled keeps its old value, so switching from ESP on to the fourth engine
    // shows the first plugin item, disabled, and switching back shows ESP again.
    if(_cfg.Engine==previousEngine)_cfg.EspEnabled=plugin.SelectedIndex==1;
    bool selectable=_cfg.Engine!="996M2 PC";
    _syncingBasicSelectors=true;
    // The finally block clears the guard even if setting the picker throws, so later changes are
    // not ignored.
    try{plugin.Enabled=selectable;plugin.SelectedIndex=selectable&&_cfg.EspEnabled?1:0;}
    finally{_syncingBasicSelectors=false;}
    // A failed save only warns; the new selection still applies for this session through the steps
    // below.
    try{_cfg.SaveEngineSelection();}
    catch(Exception saveEx){MessageBox.Show(this,"无法记住引擎和插件选择："+saveEx.Message,"保存设置",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
    CommandLibrary.SelectEngine(_cfg.Engine,_cfg.EspEnabled);
    // Parameter headers are rebuilt only on an engine change, but every editor is re-highlighted,
    // since a plugin change also alters the command set selected above.
    foreach(EditorBox eb in _tabEditor.Values){if(_cfg.Engine!=previousEngine)eb.RefreshParameterHeader();eb.HighlightNow();}
    // Each tab's function panel reloads its command tree so it lists the newly selected command
    // set.
    foreach(TabPage page in _tabEditor.Keys)foreach(Control c in page.Controls)if(c is FuncPanel)((FuncPanel)c).LoadCommandTree();
    if(CurTextBox!=null)CurTextBox.Focus();
   };
   engine.SelectedIndexChanged+=basicSelectionChanged;plugin.SelectedIndexChanged+=basicSelectionChanged;
  }
  /// <summary>
  /// Draws a 16×16 outline icon in the system text colour for a known glyph code; an unknown code
  /// returns a transparent, empty bitmap.
  /// </summary>
  static Bitmap CreateToolbarIcon(char glyph) {
   Bitmap icon = new Bitmap(16, 16);
   using (Graphics g = Graphics.FromImage(icon))
   using (Pen pen = new Pen(SystemColors.ControlText, 1.25F)) {
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    // Takes flat x,y pairs: {9,2,9,6,13,6} becomes the points (9,2), (9,6) and (13,6), drawn as
    // one connected line.
    Action<int[]> lines = delegate(int[] coordinates) {
     Point[] points = new Point[coordinates.Length / 2];
     for (int i = 0; i < points.Length; i++)
      points[i] = new Point(coordinates[2 * i], coordinates[2 * i + 1]);
     g.DrawLines(pen, points);
    };
    switch (glyph) {
     case '\uE7C3': // New text document.
      lines(new int[] { 3, 14, 3, 2, 9, 2, 13, 6, 13, 14, 3, 14 });
      lines(new int[] { 9, 2, 9, 6, 13, 6 });
      g.DrawLine(pen, 5, 9, 11, 9);
      g.DrawLine(pen, 5, 11, 11, 11);
      break;
     case '\uE74E': // Save.
      lines(new int[] { 2, 2, 11, 2, 14, 5, 14, 14, 2, 14, 2, 2 });
      g.DrawRectangle(pen, 5, 2, 5, 4);
      g.DrawRectangle(pen, 5, 9, 6, 5);
      break;
     case '\uE7A7':
     case '\uE7A6': // Undo and Redo.
      // For redo, translating by 16 and flipping x maps each x to 16−x, so the same undo arrow is
      // drawn mirrored.
      if (glyph == '\uE7A6') { g.TranslateTransform(16, 0); g.ScaleTransform(-1, 1); }
      lines(new int[] { 5, 2, 2, 5, 5, 8 });
      g.DrawLine(pen, 2, 5, 9, 5);
      g.DrawBezier(pen, 9, 5, 16, 5, 16, 13, 8, 13);
      break;
     case '\uE8C6': // Cut.
      g.DrawEllipse(pen, 2, 10, 4, 4);
      g.DrawEllipse(pen, 10, 10, 4, 4);
      g.DrawLine(pen, 5, 10, 12, 2);
      g.DrawLine(pen, 11, 10, 4, 2);
      break;
     case '\uE8C8': // Copy.
      lines(new int[] { 3, 11, 2, 11, 2, 2, 9, 2, 9, 4 });
      g.DrawRectangle(pen, 5, 5, 8, 9);
      break;
     case '\uE77F': // Paste.
      lines(new int[] { 5, 4, 3, 4, 3, 14, 13, 14, 13, 4, 11, 4 });
      g.DrawRectangle(pen, 5, 2, 6, 4);
      g.DrawLine(pen, 5, 9, 11, 9);
      g.DrawLine(pen, 5, 11, 11, 11);
      break;
     case '\uE790': // Colour palette.
      g.DrawEllipse(pen, 1, 2, 14, 12);
      g.FillEllipse(Brushes.IndianRed, 4, 5, 3, 3);
      g.FillEllipse(Brushes.RoyalBlue, 8, 4, 3, 3);
      g.FillEllipse(Brushes.SeaGreen, 8, 9, 3, 3);
      break;
     case '\uE721': // Find.
      g.DrawEllipse(pen, 2, 2, 8, 8);
      g.DrawLine(pen, 9, 9, 14, 14);
      break;
     case '\uE751': // Go to line.
      g.DrawLine(pen, 2, 3, 13, 3);
      g.DrawLine(pen, 2, 12, 13, 12);
      lines(new int[] { 4, 5, 7, 7, 4, 9 });
      g.DrawLine(pen, 7, 7, 13, 7);
      break;
     case '\uE8F4': // New folder.
      lines(new int[] { 1, 13, 1, 4, 6, 4, 8, 6, 14, 6, 14, 13, 1, 13 });
      g.DrawLine(pen, 8, 7, 8, 12);
      g.DrawLine(pen, 5, 9, 11, 9);
      break;
     case '\uE8AC': // Rename.
      g.DrawRectangle(pen, 2, 5, 12, 6);
      g.DrawLine(pen, 8, 2, 8, 14);
      g.DrawLine(pen, 6, 2, 10, 2);
      g.DrawLine(pen, 6, 14, 10, 14);
      break;
     case '\uE74D': // Delete.
      lines(new int[] { 4, 5, 5, 14, 11, 14, 12, 5 });
      lines(new int[] { 6, 4, 6, 2, 10, 2, 10, 4 });
      g.DrawLine(pen, 2, 5, 14, 5);
      g.DrawLine(pen, 8, 7, 8, 12);
      break;
     case '\uE72C': // Refresh.
      // The arc starts at 35° and sweeps 295°, leaving a 65° gap on the right where the arrowhead
      // lines sit.
      g.DrawArc(pen, 2, 2, 12, 12, 35, 295);
      lines(new int[] { 10, 6, 14, 6, 14, 2 });
      break;
     case '\uE8E5': // Open in editor.
      lines(new int[] { 2, 13, 2, 4, 6, 4, 8, 6, 13, 6, 13, 8 });
      lines(new int[] { 2, 13, 5, 8, 15, 8, 12, 13, 2, 13 });
      break;
    }
   }
   return icon;
  }
  /// <summary>
  /// Creates an image-only button whose label serves as both tooltip and accessible name, adds it
  /// to the toolbar and returns it.
  /// </summary>
  ToolStripButton AddTool(string label,char glyph,Action handler) {
   Bitmap icon = CreateToolbarIcon(glyph);
   ToolStripButton b = new ToolStripButton(label, icon, delegate { handler(); }) {
    DisplayStyle = ToolStripItemDisplayStyle.Image,
    ToolTipText = label,
    AccessibleName = label
   };
   // Ties the runtime-drawn bitmap's lifetime to its button, so the icon is released when the
   // button is disposed.
   b.Disposed += delegate { icon.Dispose(); };
   _toolbar.Items.Add(b);
   return b;
  }
 }
}
