/*
 * Finds other server installations on a drive and copies the open script file into each at the
 * same path relative to its server root, then aligns or trims plain-text lines and loads and saves
 * the quick-snippet XML list. SyncDocument locates the source's root and opens SyncDialog.
 * SyncDialog runs SyncScan on a background worker and calls SyncApply for checked rows on the UI
 * thread. SyncApply re-inspects each target and refuses to write if it no longer matches the state
 * and digest recorded by SyncInspect during the scan. ApplyTextTidy passes the line-expanded
 * selection to TidyLines, which measures column widths with a hidden RichTextBox.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace MirScriptEditor
{
  public partial class MainForm : Form
  {
    /// <summary>
    /// Returns null only when the file or a directory on the path is missing, so callers can treat
    /// null as absent; access errors still propagate.
    /// </summary>
    static FileAttributes? SyncAttributes(string path)
    {
      try { return File.GetAttributes(path); }
      catch (FileNotFoundException) { return null; }
      catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// The mask keeps both bits: a plain folder gives exactly Directory, a junction gives
    /// Directory|ReparsePoint and fails, and a file gives 0 and fails. A missing path also gives
    /// false.
    /// </summary>
    static bool IsPlainDirectory(string path)
    {
      FileAttributes? a = SyncAttributes(path);
      return a.HasValue
          && (a.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory;
    }

    // Server root: the path, Mir200 and Mir200\Envir are all ordinary directories, not links.
    static bool IsServerRoot(string path)
    {
      // A missing component returns false through SyncAttributes' null instead of throwing, and
      // the left-to-right order stops at the first failure.
      string mir200 = Path.Combine(path, "Mir200"); return IsPlainDirectory(path) && IsPlainDirectory(mir200)
          && IsPlainDirectory(Path.Combine(mir200, "Envir"));
    }

    /// <summary>
    /// Normalises to exactly one trailing separator, so "D:\Srv" and "D:\Srv\" both become
    /// "D:\Srv\", and the prefix test cannot match a sibling such as "D:\Srv2\x". A drive root
    /// "C:\" stays "C:\".
    /// </summary>
    static string SyncPrefix(string dir) { return dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }

    // Classifies the target as missing, identical or different; a different file gets a digest for later comparison.
    void SyncInspect(SyncRow row, string text, out Encoding encoding)
    {
      // Clears results from any earlier inspection so a reused row keeps no stale error or digest.
      encoding = null; row.Error = ""; row.Digest = null;
      FileAttributes? attr = SyncAttributes(row.Path);
      // A missing target leaves encoding null, and SyncApply then falls back to the source
      // encoding.
      if (!attr.HasValue) { row.State = "缺失"; return; }
      // Directories and links become an exception, which SyncScan records on the row as a failure.
      if ((attr.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        throw new IOException("目标不是普通文件");
      // While this read-shared stream is open, no other process can open the file for writing, so
      // the text comparison and the digest below are taken from the same content.
      using (FileStream stream = new FileStream(row.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        string old = ReadTextFile(row.Path, out encoding);
        // Identical targets return before hashing, so their Digest stays null.
        if (text == old) { row.State = "相同"; return; }
        // The digest covers the raw bytes, so an encoding change also counts. SyncApply compares
        // it to detect edits made between the preview and the write.
        using (SHA256 sha = SHA256.Create()) row.Digest = Convert.ToBase64String(sha.ComputeHash(stream));
        row.State = "不同";
      }
    }

    // Lexical descendant check plus an ordinary-directory check for every existing parent.
    static void SyncCheckParents(string root, string target)
    {
      // Lexical, case-insensitive test. Root "D:\Srv" accepts "D:\Srv\Mir200\Envir\a.txt" but
      // rejects a target that GetFullPath resolved outside through "..".
      if (!target.StartsWith(SyncPrefix(root), StringComparison.OrdinalIgnoreCase))
        throw new IOException("目标路径超出服务端目录");
      // Walks upward from the target's folder until it reaches the root. Missing folders are
      // passed over, but any existing one that is a link or not a directory aborts.
      for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(target)); d != null && !SamePath(d.FullName, root); d = d.Parent)
        if (SyncAttributes(d.FullName).HasValue && !IsPlainDirectory(d.FullName))
          throw new IOException("路径包含链接或非目录：" + d.FullName);
    }

    /// <summary>
    /// A stricter test than IsServerRoot. Mir200 must also hold both named entries as regular
    /// files. Scanning uses this test, while locating the source uses only IsServerRoot.
    /// </summary>
    static bool IsServerVersion(string root)
    {
      if (!IsServerRoot(root)) return false;
      string mir200 = Path.Combine(root, "Mir200");
      foreach (string name in new string[] { "!Setup.txt", "M2Server.exe" })
      {
        FileAttributes? a = SyncAttributes(Path.Combine(mir200, name));
        if (!a.HasValue || (a.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;
      }
      return true;
    }

    /// <summary>
    /// The zone label comes from the first ServerName line in !Setup.txt that has a non-empty
    /// value. Otherwise it is the folder name, or the parent's name when the folder is called
    /// MirServer, so "E:\Zone1\MirServer" yields "Zone1".
    /// </summary>
    string SyncZoneName(string root)
    {
      try
      {
        Encoding unused;
        string text = ReadTextFile(Path.Combine(root, "Mir200", "!Setup.txt"), out unused);
        using (StringReader reader = new StringReader(text))
        {
          string line;
          while ((line = reader.ReadLine()) != null)
          {
            // split > 0 skips lines with no '=' or a leading '='. "ServerName = Alpha" yields
            // "Alpha", while an empty value lets later lines be tried.
            int split = line.IndexOf('=');
            if (split > 0 && SamePath(line.Substring(0, split).Trim(), "ServerName"))
            {
              string value = line.Substring(split + 1).Trim();
              if (value.Length != 0) return value;
            }
          }
        }
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      catch (SecurityException) { }
      // Reached when the file is unreadable or has no usable ServerName entry. A drive root has no
      // parent and keeps its own name.
      DirectoryInfo dir = new DirectoryInfo(root);
      return !SamePath(dir.Name, "MirServer") || dir.Parent == null ? dir.Name : dir.Parent.Name;
    }

    // Depth-first walk of the drive; every server root found yields one row
    // and is not descended into.
    List<SyncRow> SyncScan(string drive, string sourceRoot, string relative,
        string text, BackgroundWorker worker)
    {
      // Normalised so that SamePath matches the popped directories and the source's own server is
      // never listed.
      sourceRoot = Path.GetFullPath(sourceRoot);
      List<SyncRow> rows = new List<SyncRow>();
      // An explicit stack instead of recursion. LIFO popping gives the depth-first order, and deep
      // trees cannot overflow the call stack.
      Stack<string> pending = new Stack<string>(); pending.Push(Path.GetFullPath(drive));
      // Cancellation is checked per directory and per child, and any rows found so far are still
      // returned.
      while (pending.Count != 0 && !worker.CancellationPending)
      {
        string directory = pending.Pop();
        try
        {
          // Skipping non-plain directories means junctions and symbolic links are never followed,
          // and the same skip applies to excluded names and the source root.
          if (SamePath(directory, sourceRoot) || SyncExcludedDirectories.Contains(Path.GetFileName(directory))
              || !IsPlainDirectory(directory)) continue;
          if (IsServerVersion(directory))
          {
            // The source's relative path is applied to this root, and GetFullPath collapses any
            // ".." so SyncCheckParents can test containment.
            SyncRow row = new SyncRow { Root = directory, Zone = SyncZoneName(directory), Path = Path.GetFullPath(Path.Combine(directory, relative)) };
            // A per-target error becomes a failure row with its message instead of ending the
            // scan.
            try { SyncCheckParents(directory, row.Path); Encoding unused; SyncInspect(row, text, out unused); }
            catch (Exception error) { row.State = "失败"; row.Error = error.Message; }
            rows.Add(row); continue;               // do not enter Mir200/Envir
          }
          // An unreadable directory throws here and is skipped whole by the catches below.
          foreach (string child in Directory.EnumerateDirectories(directory))
          {
            if (worker.CancellationPending) break;
            // A child named Mir200 is never queued, so no server is looked for inside a Mir200
            // tree.
            if (!SamePath(Path.GetFileName(child), "Mir200")) pending.Push(child);
          }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        catch (SecurityException) { }
      }
      return rows;
    }

    // Re-probe under the final directory handle, create a temporary file in it, then
    // publish with rename atomicity (no pre-delete), with an optional distinct backup.
    void SyncApply(SyncRow row, string source, string text, Encoding sourceEncoding, bool backup)
    {
      // Writing onto the source would replace the file the dialog is reading from.
      if (SamePath(source, row.Path)) throw new IOException("不能同步到源文件");
      using (SyncLocks locks = new SyncLocks())
      {
        // The Envir folder and then the target folder are pinned, with the parent checks in
        // between. The re-inspection and the write all happen while both pins are held.
        locks.Pin(Path.Combine(row.Root, "Mir200", "Envir"), false);
        SyncCheckParents(row.Root, row.Path);
        locks.Pin(Path.GetDirectoryName(row.Path), true);
        // Re-inspects into a fresh row so the scanned State and Digest remain available for the
        // comparison.
        SyncRow current = new SyncRow { Path = row.Path }; Encoding encoding;
        SyncInspect(current, text, out encoding);
        // Already identical: the row is marked done with no write and no backup.
        if (current.State == "相同") { row.State = current.State; return; }
        // For example, a row scanned as different with digest X that now hashes to Y, or that was
        // created or deleted since the scan, throws and must be rescanned.
        if (current.State != row.State || current.Digest != row.Digest)
          throw new IOException("预览后目标已变化，请重新扫描");
        // Keeps the target's encoding, or the source's when the target is missing. Cloning gives a
        // writable instance, since built-in encodings are read-only. With ExceptionFallback, an
        // unencodable character throws instead of silently becoming '?'.
        encoding = (Encoding)(encoding ?? sourceEncoding).Clone();
        encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
        // The temporary file sits beside the target so that Move and Replace stay on one volume.
        string tempPath = Path.Combine(Path.GetDirectoryName(row.Path), Guid.NewGuid().ToString("N") + ".tmp");
        // The flag is set only after CreateNew succeeds, so the cleanup never deletes a file this
        // call did not create.
        bool tempPending = false;
        try
        {
          using (FileStream temp = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
          using (StreamWriter writer = new StreamWriter(temp, encoding))
          {
            tempPending = true;
            writer.Write(text);
          }
          // Replace needs an existing destination, so a missing target is published with Move,
          // which also fails if a file appeared meanwhile. The backup name carries a GUID, so
          // earlier backups are never overwritten.
          if (current.State == "缺失") File.Move(tempPath, row.Path);
          else File.Replace(tempPath, row.Path, backup ? (row.Path + "." + Guid.NewGuid().ToString("N") + ".bak") : null);
          // After publishing, the temporary name no longer exists and must not be cleaned up.
          tempPending = false;
          row.State = "相同";
        }
        finally { if (tempPending && File.Exists(tempPath)) File.Delete(tempPath); }
      }
    }

    // Saves pending edits if confirmed, locates the source's server root, then opens the sync dialog.
    void SyncDocument(TabPage page)
    {
      string source;
      // Tabs without a saved path do nothing.
      if (page == null || !_tabPath.TryGetValue(page, out source) || String.IsNullOrEmpty(source)) return;
      try
      {
        source = Path.GetFullPath(source);
        using (SyncLocks sourceLock = new SyncLocks())
        {
          sourceLock.Pin(Path.GetDirectoryName(source), false);
          // A missing source throws here and is reported by the catch below.
          FileAttributes attr = File.GetAttributes(source);
          if ((attr & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("源文件不是普通文件");
          string root = null;
          // Walks upward from the source's folder, and the innermost server root wins.
          for (DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(source)); d != null; d = d.Parent)
            if (IsServerRoot(d.FullName)) { root = d.FullName; break; }
          if (root == null) throw new IOException("源文件不在含 Mir200\\Envir 的服务端内");
          // The default button is Cancel, so pressing Enter does not save.
          if (_tabDirty[page] && MessageBox.Show(this, "有未保存的编辑。先保存源文件并继续同步？", "同步文档",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            return;
          // SaveCurrent acts on the selected tab, so the page is selected first. If it is still
          // dirty afterwards, the save did not happen and sync stops.
          if (_tabDirty[page]) { _centerTabs.SelectedTab = page; SaveCurrent(); if (_tabDirty[page]) return; }
          // The dialog runs inside this using, so the source stays open for reading and closed to
          // writers while copies are made.
          using (FileStream sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            Encoding enc; string text = ReadTextFile(source, out enc);
            // With root "D:\Srv" and source "D:\Srv\Mir200\Envir\a.txt", the relative path is
            // "Mir200\Envir\a.txt".
            SyncDialog(source, root, source.Substring(SyncPrefix(root).Length), text, enc);
          }
        }
      }
      catch (Exception error)
      {
        // Every failure, from path checks to dialog errors, ends here as a warning box.
        MessageBox.Show(this, error.Message, "无法同步文档", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    void SyncDialog(string source, string root, string relative, string text, Encoding enc)
    {
      using (Form form = new Form { Text = "同步文档到其他服务端", StartPosition = FormStartPosition.CenterParent,
        ClientSize = new Size(850, 460), MinimumSize = new Size(680, 350) })
      {
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        ComboBox drives = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        // Current source drive first, then the other drives.
        string sourceDrive = Path.GetPathRoot(source); drives.Items.Add(sourceDrive);
        foreach (DriveInfo d in DriveInfo.GetDrives()) if (!SamePath(d.Name, sourceDrive)) drives.Items.Add(d.Name);
        drives.SelectedIndex = 0;
        Button refresh = new Button { Text = "重新扫描" };
        top.Controls.AddRange(new Control[] { new Label { Text = "扫描盘符：", AutoSize = true,
            Margin = new Padding(6, 7, 0, 0) }, drives, refresh });
        Label info = new Label { Dock = DockStyle.Top, Text = "源文件：" + source + "\r\n匹配路径：" + relative,
            Height = 40, AutoEllipsis = true };
        ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true,
            FullRowSelect = true, ShowItemToolTips = true };
        list.Columns.Add("区名", 160); list.Columns.Add("服务端目录", 410); list.Columns.Add("状态", 65); list.Columns.Add("说明", 180);
        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 37 };
        CheckBox all = new CheckBox { Text = "全选", AutoSize = true }, backup = new CheckBox
        { Text = "覆盖前备份", AutoSize = true, Checked = true };
        Button apply = new Button { Text = "同步勾选项", Width = 95, Enabled = false }, close = new Button { Text = "关闭", DialogResult = DialogResult.Cancel };
        Label status = new Label { AutoSize = true, Margin = new Padding(8, 7, 0, 0) };
        bottom.Controls.AddRange(new Control[] { all, backup, apply, close, status });
        form.Controls.AddRange(new Control[] { list, top, info, bottom });
        form.CancelButton = close;
        // Holds the latest scan worker. Closures compare against it so results from superseded
        // scans are dropped.
        BackgroundWorker active = null;
        // Rows that are not Writable cannot be checked by clicking.
        list.ItemCheck += delegate(object s, ItemCheckEventArgs e)
        { if (!((SyncRow)list.Items[e.Index].Tag).Writable) e.NewValue = CheckState.Unchecked; };
        all.CheckedChanged += delegate
        {
          // Select-all checks only writable rows and unchecks all rows when cleared.
          foreach (ListViewItem item in list.Items) item.Checked = all.Checked && ((SyncRow)item.Tag).Writable;
        };
        // One handler serves the Shown, refresh and drive-change events. A running scan is
        // cancelled and its late result is ignored.
        EventHandler scan = delegate
        {
          if (active != null) active.CancelAsync();
          BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
          // The drive is read on the UI thread before the work starts, because DoWork runs on
          // another thread.
          active = worker; string selected = (string)drives.SelectedItem;
          // Apply and select-all stay disabled until a writable row arrives.
          list.Items.Clear(); all.Checked = false; apply.Enabled = all.Enabled = false; status.Text = "正在扫描…";
          worker.DoWork += delegate(object s, DoWorkEventArgs e) { e.Result = SyncScan(selected, root, relative, text, worker); };
          worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
          {
            worker.Dispose();
            // Results from a superseded worker or a closed form are discarded.
            if (!ReferenceEquals(active, worker) || form.IsDisposed) return;
            active = null;
            if (e.Error != null) { status.Text = "扫描失败：" + e.Error.Message; return; }
            foreach (SyncRow row in (List<SyncRow>)e.Result)
            {
              ListViewItem item = new ListViewItem(new string[] { row.Zone, row.Root, row.State, row.Error });
              item.Tag = row; item.ToolTipText = row.Path + "\r\n" + row.Error; list.Items.Add(item);
              // Apply is enabled only when at least one row is writable.
              if (row.Writable) apply.Enabled = all.Enabled = true;
            }
            status.Text = "找到 " + list.Items.Count + " 个其他服务端";
          };
          worker.RunWorkerAsync();
        };
        // The drive handler is attached after SelectedIndex is set, so the first scan starts from
        // Shown and not from the initial selection.
        form.Shown += scan; refresh.Click += scan; drives.SelectedIndexChanged += scan;
        form.FormClosed += delegate { if (active != null) active.CancelAsync(); active = null; };
        apply.Click += delegate
        {
          // Re-filters by Writable in case the check state and the row disagree.
          List<ListViewItem> selected = new List<ListViewItem>();
          foreach (ListViewItem item in list.CheckedItems) if (((SyncRow)item.Tag).Writable) selected.Add(item);
          if (selected.Count == 0) { status.Text = "请先勾选目标"; return; }
          if (MessageBox.Show(form, "确认同步到勾选的 " + selected.Count + " 个目标？\r\n" +
                (backup.Checked ? "覆盖前会保留 .bak 备份。" : "本次不会备份。"), "确认同步",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
          int failures = 0;
          // Targets are processed one by one on the UI thread, and a failure is counted without
          // stopping the rest.
          foreach (ListViewItem item in selected)
          {
            SyncRow row = (SyncRow)item.Tag;
            try { SyncApply(row, source, text, enc, backup.Checked); }
            catch (Exception error) { row.State = "失败"; row.Error = error.Message; failures++; }
            // Each handled item is unchecked, and its state and note columns are refreshed from
            // the row.
            item.Checked = false; item.SubItems[2].Text = row.State; item.SubItems[3].Text = row.Error; item.ToolTipText = row.Path + "\r\n" + row.Error;
          }
          all.Checked = false;
          status.Text = "处理 " + selected.Count + " 项，失败 " + failures + " 项";
        };
        // ShowDialog blocks until closed, and the using then disposes the form and its controls.
        form.ShowDialog(this);
      }
    }

    // Adds the plain-text tidy commands to the edit menu.
    void InstallTextTidy(ToolStripMenuItem editMenu)
    {
      // The first command aligns columns and the second only trims trailing whitespace. Both act
      // on the current text box.
      editMenu.DropDownItems.Add("普通文本整理", null, delegate { ApplyTextTidy(CurTextBox, true);
      }).ToolTipText = "用于普通表格文本：保留缩进和引号内的空白，用空格对齐各列；不是脚本格式化。";
      editMenu.DropDownItems.Add("清除尾部空格", null, delegate { ApplyTextTidy(CurTextBox, false); });
    }

    static bool TidyBreak(char c) { return c == '\r' || c == '\n'; }
    /// <summary>
    /// Tabs and every Unicode space separator count, including no-break and ideographic spaces.
    /// Line breaks never do.
    /// </summary>
    static bool TidySpace(char c) { return c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator; }

    // Expand a selection to whole logical lines. No selection tidies the entire document.
    internal static void ApplyTextTidy(RichTextBox box, bool align)
    {
      // Null or read-only boxes are left untouched.
      if (box == null || box.ReadOnly) return;
      // With no selection, the range covers the whole text.
      string text = box.Text; int caret = box.SelectionStart, start = 0, end = text.Length, old = box.SelectionLength;
      bool partial = old != 0;
      if (partial)
      {
        // Clamps the selection into the text.
        start = Math.Min(caret, end); end = Math.Min(end, start + old);
        // A start on the '\n' of a "\r\n" pair steps back so the pair is not split.
        if (start > 0 && start < text.Length && text[start] == '\n' && text[start - 1] == '\r') start--;
        while (start > 0 && !TidyBreak(text[start - 1])) start--;
        // For "ab\r\ncd" with only "b" selected, start moves to 0 and end stops at the '\r', so
        // the range is "ab".
        if (end > 0 && !TidyBreak(text[end - 1]))
          while (end < text.Length && !TidyBreak(text[end])) end++;
        // When the range ends just after a '\r' that begins "\r\n", the '\n' is included too.
        if (end > 0 && end < text.Length && text[end - 1] == '\r' && text[end] == '\n') end++;
      }
      string oldText = text.Substring(start, end - start), newText;
      if (align)
      {
        // The measuring box needs its window: without one Mono measures every width as 0.
        using (RichTextBox measure = new RichTextBox { Font = box.Font, WordWrap = false, ZoomFactor = box.ZoomFactor })
        { measure.CreateControl(); newText = TidyLines(oldText, true, measure); }
      }
      else newText = TidyLines(oldText, false, null);
      // Unchanged text leaves the box and the selection as they were.
      if (oldText == newText) return;
      box.Select(start, end - start); box.SelectedText = newText;
      // A partial tidy reselects the rewritten block. A whole-document tidy puts the caret back,
      // clamped to the new length.
      box.Select(partial ? start : Math.Min(caret, box.TextLength), partial ? newText.Length : 0);
    }

    static int MeasureTidyWidth(RichTextBox measure, string text)
    {
      // The '|' gives a character at index text.Length whose position can be read. The width is
      // its X minus the X of index 0, so "ab" measures to the left edge of the marker.
      measure.Text = text + "|"; Point marker = measure.GetPositionFromCharIndex(text.Length);
      return marker.X - measure.GetPositionFromCharIndex(0).X;
    }

    // Splits each line into whitespace-separated cells, keeping quoted text whole, and aligns
    // the columns by measured width; without alignment only trailing whitespace is removed.
    internal static string TidyLines(string text, bool align, RichTextBox measure)
    {
      StringBuilder builder = new StringBuilder(text.Length);
      List<TidyRow> rows = new List<TidyRow>(); int cellCount = 0;
      for (int i = 0; i < text.Length; )
      {
        // Finds the end of the line content, and contentEnd marks where the line ending begins.
        int lineStart = i; while (i < text.Length && !TidyBreak(text[i])) i++;
        int contentEnd = i;
        // Consumes "\r\n", a lone '\r' or a lone '\n' as one ending, because i++ runs whenever a
        // break is present.
        if (i < text.Length && text[i++] == '\r' && i < text.Length && text[i] == '\n') i++;
        if (!align)
        {
          // Trim mode drops trailing spaces and tabs but keeps the original line ending.
          int end = contentEnd; while (end > lineStart && TidySpace(text[end - 1])) end--;
          builder.Append(text, lineStart, end - lineStart).Append(text, contentEnd, i - contentEnd); continue;
        }
        // Leading whitespace is kept verbatim as the indent.
        int p = lineStart; while (p < contentEnd && TidySpace(text[p])) p++;
        TidyRow row = new TidyRow { Indent = text.Substring(lineStart, p - lineStart), Ending = text.Substring(contentEnd, i - contentEnd) };
        rows.Add(row);
        while (p < contentEnd)
        {
          int begin = p; char quote = '\0';
          for (; p < contentEnd; p++)
          {
            char c = text[p];
            if (quote != 0)
            {
              // Inside quotes, a backslash escapes the quote or another backslash, a doubled quote
              // is literal, and only a lone quote closes. Spaces therefore never split a quoted
              // cell.
              if (c == '\\' && p + 1 < contentEnd && (text[p + 1] == quote || text[p + 1] == '\\')) p++;
              else if (c == quote && p + 1 < contentEnd && text[p + 1] == quote) p++;
              else if (c == quote) quote = '\0';
            }
            else
            {
              if (TidySpace(c)) break;
              // A double quote always opens a quote. A single quote opens one only at the cell's
              // start or after a non-alphanumeric character, so "it's" stays a plain word.
              if (c == '"' || (c == '\'' && (p == begin || !char.IsLetterOrDigit(text[p - 1])))) quote = c;
            }
          }
          // An unclosed quote extends the cell to the end of the line.
          row.Cells.Add(text.Substring(begin, p - begin));
          while (p < contentEnd && TidySpace(text[p])) p++;
        }
        cellCount = Math.Max(cellCount, row.Cells.Count);
      }
      if (!align) return builder.ToString();
      // The average width of a space comes from 32 spaces, floored at 1 so the division cannot be
      // by zero. For example, 128 pixels gives 4.0.
      double space = Math.Max(1, MeasureTidyWidth(measure, new string(' ', 32)) / 32.0);
      foreach (TidyRow row in rows) row.Aligned.Append(row.Indent);
      for (int c = 0; c < cellCount; c++)
      {
        int width = 0;
        // row.Width holds the measured end of the previous cell, including the indent. The column
        // starts after the rightmost such end, and column 0 gets no padding.
        if (c > 0) foreach (TidyRow row in rows) if (c < row.Cells.Count) width = Math.Max(width, row.Width);
        foreach (TidyRow row in rows)
        {
          if (c >= row.Cells.Count) continue;
          // For example, width 120, row 100 and space 4 give 1 + 5 = 6 spaces.
          if (c > 0) row.Aligned.Append(' ', 1 + (int)Math.Round((width - row.Width) / space));
          row.Aligned.Append(row.Cells[c]);
          // A row's last cell is never measured, because no later column depends on it.
          if (c + 1 < row.Cells.Count) row.Width = MeasureTidyWidth(measure, row.Aligned.ToString());
        }
      }
      // Rows without cells come out as just their indent and ending.
      foreach (TidyRow row in rows) builder.Append(row.Aligned).Append(row.Ending);
      return builder.ToString();
    }

    /// <summary>
    /// A missing file falls back to the built-in list. DTDs are rejected and no external resources
    /// are resolved.
    /// </summary>
    static List<QuickSnippet> LoadQuickList(string path, bool tags = false)
    {
      List<QuickSnippet> list = new List<QuickSnippet>(); XmlDocument document = new XmlDocument
      { PreserveWhitespace = true, XmlResolver = null };
      try { using (FileStream stream = File.OpenRead(path)) using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings
      { DtdProcessing = DtdProcessing.Prohibit })) document.Load(reader); }
      catch (FileNotFoundException)
      { return tags ? QuickTags() : OriginalSnippets(); }
      catch (DirectoryNotFoundException)
      { return tags ? QuickTags() : OriginalSnippets(); }
      if (document.DocumentElement == null || document.DocumentElement.Name != "snippets")
        throw new InvalidDataException("片段配置缺少 snippets 根节点。");
      foreach (XmlNode node in document.DocumentElement.ChildNodes)
      {
        // Whitespace and comments are skipped. Any other node must be a snippet with a non-blank
        // name, text only and non-empty content, or the whole file is rejected.
        if (node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.Comment) continue;
        XmlElement item = node as XmlElement;
        if (item == null || item.Name != "snippet" || String.IsNullOrWhiteSpace(item.GetAttribute("name"))
            || item.SelectSingleNode("*") != null || item.InnerText.Length == 0)
          throw new InvalidDataException("片段配置包含无效条目。");
        list.Add(new QuickSnippet(item.GetAttribute("name"), item.InnerText));
      }
      // Tag lists skip seeding and filtering. Seeding runs only when seedVersion is absent, and
      // SaveQuickList always writes it, so a saved list never regains deleted built-ins.
      if (tags) return list;
      // Existing configuration gains newly added built-ins exactly once; later user deletion stays deleted.
      if (!document.DocumentElement.HasAttribute("seedVersion"))
        foreach (QuickSnippet entry in OriginalSnippets())
          if (!list.Exists(delegate(QuickSnippet x) { return x.Name == entry.Name && x.Content == entry.Content; })) list.Add(entry);
      // Legacy or user-copied tags must not seed this second list as duplicate fragments.
      List<QuickSnippet> builtInTags = QuickTags();
      // An entry is removed only when its name and content both match a tag. A same-named snippet
      // with different content stays.
      list.RemoveAll(delegate(QuickSnippet item)
      {
        return builtInTags.Exists(delegate(QuickSnippet tag) { return tag.Name == item.Name && tag.Content == item.Content; });
      }); return list;
    }

    /// <summary>
    /// Builds a new list on each call, so callers can change it freely.
    /// </summary>
    static List<QuickSnippet> QuickTags()
    {
      return new List<QuickSnippet> { new QuickSnippet("文字变色标签", "<文字/AutoColor=0>"),
        new QuickSnippet("文字颜色", "/SCOLOR=253"), new QuickSnippet("大于号", ">"),
        new QuickSnippet("小于号", "<"), new QuickSnippet("脚本头标签", "[@]"),
        new QuickSnippet("脚本头", "<1/@>"), new QuickSnippet("竖线", "|"),
        new QuickSnippet("双括号", "<>"), new QuickSnippet("美元符号", "$") };
    }

    // Fixed built-ins from the embedded QuickSnippets.seed.xml resource.
    static List<QuickSnippet> OriginalSnippets()
    {
      // Reads the embedded resource on every call and returns a new list.
      List<QuickSnippet> result = new List<QuickSnippet>(); XmlDocument seed = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
      using (Stream stream = typeof(MainForm).Assembly.GetManifestResourceStream("QuickSnippets.seed.xml"))
        seed.Load(stream);
      // Only snippet elements directly under the snippets root are taken.
      foreach (XmlElement element in seed.SelectNodes("/snippets/snippet"))
        result.Add(new QuickSnippet(element.GetAttribute("name"), element.InnerText));
      return result;
    }

    static void SaveQuickList(string path, List<QuickSnippet> items)
    {
      string folder = Path.GetDirectoryName(path); Directory.CreateDirectory(folder);
      // The temporary file is created in the target's folder so that Replace and Move stay on one
      // volume.
      string tempPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
      try
      {
        using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
          using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings
          { Encoding = new UTF8Encoding(false, true), Indent = true, NewLineHandling = NewLineHandling.Entitize }))
          {
            // The seedVersion attribute stops LoadQuickList from adding the built-ins again.
            writer.WriteStartElement("snippets"); writer.WriteAttributeString("seedVersion", "1");
            foreach (QuickSnippet item in items)
            {
              writer.WriteStartElement("snippet"); writer.WriteAttributeString("name", item.Name);
              writer.WriteString(item.Content); writer.WriteEndElement();
            }
            writer.WriteEndElement();
          }
          // Flushes through to disk before the temporary file replaces the real one.
          stream.Flush(true);
        }
        // An existing file is replaced without a backup, and a new one is moved into place. On
        // success the temporary file is gone, so the cleanup in finally does nothing.
        if (File.Exists(path)) File.Replace(tempPath, path, null); else File.Move(tempPath, path);
      }
      finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
  }
}
