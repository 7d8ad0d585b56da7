/*
 * Runs the editor's slow work off the UI thread: a disk-wide find/replace preview and commit,
 * variable-usage scans, drop-rate and version-script checks, and AI script requests. Each async
 * void starter checks its inputs on the UI thread, hands the scan to Task.Run, and after the await
 * checks that its own CancellationTokenSource is still the one stored in the shared field before
 * it touches any control. A run that was superseded, cancelled or outlived the form therefore
 * changes nothing. A replace can only commit the query saved by the last successful preview. The
 * command metadata classes sort each command into flow control, check or exec when it is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MirScriptEditor
{
public partial class MainForm : Form
{
    private sealed partial class DiskReplaceScope
    {
        /// <summary>
        /// Clears pending and shows an empty list before scanning, so a failed or running preview
        /// never leaves an older query that can still be committed; pending is set again only after
        /// Scan returns.
        /// </summary>
        internal async void RunPreview()
        {
            this.pending = null;
            this.display(new List<DiskReplaceRow>());
            this.setBusy(true);
            try
            {
                try
                {
                    DiskReplacePreviewJob job = new DiskReplacePreviewJob();
                    job.scope = this;
                    job.window = this.window;
                    // The query copies the text fields as they are at click time, so edits made
                    // during the scan don't change what is previewed.
                    job.query = new DiskReplaceQuery(this.root.Text, this.find.Text, this.replacement.Text, this.extensions.Text);
                    // Open editor tabs are snapshotted on the UI thread before Task.Run, because
                    // the background scan must not read controls.
                    job.open = this.owner.SnapshotDiskReplaceTabs();
                    this.summary.Text = "正在预览…";
                    List<DiskReplaceRow> result = await Task.Run(job.Scan);
                    this.pending = job.query;
                    this.display(result);
                    int ready = 0;
                    int skipped = 0;
                    int failed = 0;
                    long hits = 0L;
                    // Tallies this.rows after display; any state other than 待替换 or 跳过 counts as
                    // failed. Example: ready(3 hits), ready(2 hits), skipped, error gives 2 files,
                    // 5 hits, 1 skipped, 1 failed.
                    foreach (DiskReplaceRow row in this.rows)
                    {
                        if (row.State == "待替换")
                        {
                            ready++;
                            hits += row.Hits;
                        }
                        else if (row.State == "跳过")
                        {
                            skipped++;
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    this.summary.Text = string.Format("可替换：{0} 个文件，{1} 处命中；跳过 {2} 项，失败 {3} 项。", ready, hits, skipped, failed);
                }
                catch (Exception ex)
                {
                    this.summary.Text = "预览失败：" + ex.Message;
                }
            }
            finally
            {
                this.setBusy(false);
            }
        }

        /// <summary>
        /// Commits only what the last preview produced: the plan takes the saved query and the
        /// current rows, not the live text fields.
        /// </summary>
        internal async void RunReplace()
        {
            DiskReplacePlan plan = new DiskReplacePlan();
            if (this.pending == null)
                return;
            plan.query = this.pending;
            plan.rows = this.rows;
            int files = 0;
            long hits = 0L;
            foreach (DiskReplaceRow row in plan.rows)
            {
                if (row.State == "待替换")
                {
                    files++;
                    hits += row.Hits;
                }
            }
            // With no row in the ready state it returns without showing a dialog.
            if (files == 0)
                return;
            plan.keepBackup = this.backup.Checked;
            string note = plan.keepBackup ? "原文件将备份到同目录。" : "未启用备份，此操作无法撤销。";
            string message = string.Format("仅对预览中的 {0} 个文件执行替换（{1} 处命中）。\n{2}\n是否继续？", files, hits, note);
            // Button2 (Cancel) is the default, so pressing Enter does not confirm an operation
            // that may not be undoable.
            if (MessageBox.Show(this.window.dialog, message, "确认全局替换", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            // Pending is cleared before the commit starts, so even if it fails a second replace
            // needs a fresh preview.
            this.pending = null;
            this.setBusy(true);
            this.summary.Text = "正在替换…";
            try
            {
                try
                {
                    DiskReplaceCommitJob job = new DiskReplaceCommitJob();
                    job.plan = plan;
                    job.scope = this;
                    job.window = this.window;
                    job.open = this.owner.SnapshotDiskReplaceTabs();
                    List<DiskReplaceRow> result = await Task.Run(job.Commit);
                    this.display(result);
                    int done = 0;
                    int skipped = 0;
                    int failed = 0;
                    // After commit, 成功 counts as done and 跳过 as skipped; every other state counts
                    // as failed.
                    foreach (DiskReplaceRow row in this.rows)
                    {
                        if (row.State == "成功")
                        {
                            done++;
                        }
                        else if (row.State == "跳过")
                        {
                            skipped++;
                        }
                        else
                        {
                            failed++;
                        }
                    }
                    this.summary.Text = string.Format("替换完成：成功 {0} 个文件，跳过 {1} 项，失败 {2} 项。", done, skipped, failed);
                }
                catch (Exception ex)
                {
                    this.summary.Text = "替换未完成：" + ex.Message;
                }
            }
            finally
            {
                this.setBusy(false);
            }
        }
    }

    private async void StartVariableQuery()
    {
        // A null root means no usable version folder, so the user is asked to pick one and no scan
        // starts.
        string path = MainForm.ResolveSelectedVersionRoot(this._cfg.CurServerDir);
        if (path == null)
        {
            this.PromptForVersion();
            return;
        }
        this._variableDirectory.Text = path;
        this.ResetVariableQuery("正在扫描 Envir…");
        // This source identifies the run; later checks compare _variableJob with it to tell
        // whether a newer query has replaced this one.
        CancellationTokenSource job = new CancellationTokenSource();
        this._variableJob = job;
        this._variableStart.Enabled = false;
        this._variableCancel.Enabled = true;
        // Engine is read on the UI thread so the background lambda does not read _cfg.
        string engine = this._cfg.Engine;
        try
        {
            VariableScan scan = await Task.Run(() => this.ScanVariableUsage(path, engine, job.Token), job.Token);
            // A closed form or a newer query makes this result stale, so it is dropped.
            if (this.IsDisposed || this._variableJob != job)
                return;
            this._variableScan = scan;
            // The suffix is chosen in order: any skipped items give an incomplete-result note;
            // otherwise zero files gives a no-text note; otherwise the verified-range note.
            this._variableStatus.Text = engine + "：已扫 " + scan.Files + " 个文件，发现 " + scan.Hits.Count + " 种变量。" + (scan.Skipped != 0 ? "跳过 " + scan.Skipped + " 项，结果不完整。" : scan.Files == 0 ? "未找到可扫描的脚本文本。" : "未发现仅列已核实范围。");
            this.ShowVariableLists();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!this.IsDisposed && this._variableJob == job)
                this._variableStatus.Text = "无法查询：" + ex.Message;
        }
        finally
        {
            // Only the run that still owns _variableJob restores the buttons; a superseded run
            // just disposes its own source.
            if (this._variableJob == job)
            {
                this._variableJob = null;
                if (!this.IsDisposed)
                {
                    this._variableStart.Enabled = true;
                    this._variableCancel.Enabled = false;
                }
            }
            job.Dispose();
        }
    }

    /// <summary>
    /// Holds the state that the shortcut-tree event handlers share, so they can be attached as
    /// named methods; removeNode is set on right-click and read later by RemoveShortcut.
    /// </summary>
    private sealed class OftenTreeHandlers
    {
        public TreeView tree;
        public Font treeFont;
        public TreeNode custom;
        public string userConfig;
        public ContextMenuStrip addMenu;
        public ContextMenuStrip removeMenu;
        public TreeNode removeNode;
        public MainForm owner;
        public void DisposeFont(object sender, EventArgs e)
        {
            this.treeFont.Dispose();
        }
        public void AddShortcut(object s, EventArgs e)
        {
            this.owner.AddUserOftenShortcut(this.custom, this.userConfig, false);
        }
        public void AddShortcutAlternate(object s, EventArgs e)
        {
            this.owner.AddUserOftenShortcut(this.custom, this.userConfig, true);
        }
        public void RemoveShortcut(object s, EventArgs e)
        {
            this.owner.DeleteUserOftenShortcut(this.removeNode, this.userConfig);
        }
        public void TreeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only right-clicks on nodes tagged with a string pair open the remove menu; other
            // nodes are ignored.
            if (e.Button != MouseButtons.Right || !(e.Node.Tag is Tuple<string, string>))
                return;
            // The node is remembered because the menu item's click handler receives no node.
            this.tree.SelectedNode = this.removeNode = e.Node;
            this.removeMenu.Show(this.tree, e.Location);
        }
        public void DisposeMenus(object sender, EventArgs e)
        {
            this.addMenu.Dispose();
            this.removeMenu.Dispose();
        }
        public void AddFromMenu(object sender, EventArgs e)
        {
            this.owner.AddUserOftenShortcut(this.custom, this.userConfig, false);
        }
        public void TreeKeyDown(object sender, KeyEventArgs e)
        {
            // SuppressKeyPress stops the Enter key press from reaching the tree after the entry
            // has been opened.
            if (e.KeyCode == Keys.Return && this.tree.SelectedNode != null)
            {
                this.owner.OpenOftenEntry(this.tree.SelectedNode);
                e.SuppressKeyPress = true;
            }
        }
    }

    /// <summary>
    /// An automatic check scans drop rates quietly and shows results only when issues exist; a
    /// manual check cancels it and runs the full version-script check in drop-rate mode instead.
    /// </summary>
    private async void StartDropRateCheck(bool manual)
    {
        if (this.Disposing || this.IsDisposed)
            return;
        if (manual)
        {
            this.CancelDropRateCheck();
            this.StartVersionScriptCheck(true);
            return;
        }
        string server = this._cfg.CurServerDir;
        // A version-script check that belongs to a different server selection is cancelled before
        // the new scan starts.
        if (this._versionScriptSelection != null && !this.IsVersionScriptSelectionCurrent(this._versionScriptSelection))
            this.CancelVersionScriptCheck();
        this.CancelDropRateCheck();
        if (string.IsNullOrWhiteSpace(server))
            return;
        CancellationTokenSource check = new CancellationTokenSource();
        this._dropRateCheck = check;
        CancellationToken token = check.Token;
        try
        {
            List<DropRateIssue> issues = await Task.Run(() => this.ScanDropRates(server, token), token);
            // Results are dropped if another check replaced this one, the form is closing, or the
            // server path changed (compared case-insensitively).
            if (this._dropRateCheck != check || this.Disposing || this.IsDisposed || !string.Equals(server, this._cfg.CurServerDir, StringComparison.OrdinalIgnoreCase))
                return;
            if (issues.Count != 0)
                this.ShowDropRateResults(issues);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (this._dropRateCheck == check)
                this._dropRateCheck = null;
            check.Dispose();
        }
    }

    private async void StartVersionScriptCheck(bool dropRate)
    {
        if (this.Disposing || this.IsDisposed)
            return;
        this.CancelVersionScriptCheck();
        string title = dropRate ? VersionDropRateTitle : ScriptCheckTitle;
        string selection = this._cfg.CurServerDir;
        if (string.IsNullOrWhiteSpace(selection))
        {
            MessageBox.Show(this, "请先选择服务端版本。", title);
            return;
        }
        CancellationTokenSource check = new CancellationTokenSource();
        CancellationToken token = check.Token;
        this._versionScriptCheck = check;
        this._versionScriptSelection = selection;
        // The progress object is both stored in a field and passed to the scan, so the background
        // work and the form share one instance.
        VersionCheckProgress progress = this._versionCheckProgress = new VersionCheckProgress();
        try
        {
            this.ShowVersionCheckStatus(dropRate ? "正在检查爆率…" : "正在检查脚本 Bug…");
            VersionScriptScan scan = await Task.Run(() => this.ScanVersionScripts(selection, dropRate, token, progress), token);
            // Cancellation and a changed selection are checked again after the await, because the
            // scan may finish without throwing after Cancel.
            if (token.IsCancellationRequested || this._versionScriptCheck != check || this.Disposing || this.IsDisposed || !this.IsVersionScriptSelectionCurrent(selection))
                return;
            this.ShowVersionCheckStatus(null);
            // A null scan means no checkable version was found or the path could not be accessed.
            if (scan == null)
            {
                MessageBox.Show(this, "找不到可检查的服务端版本，或所选路径不可访问。请重新选择实际版本目录。", title);
            }
            else
            {
                this.ShowVersionScriptResults(scan, title, selection);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested && this._versionScriptCheck == check && !this.Disposing && !this.IsDisposed)
            {
                this.ShowVersionCheckStatus(null);
                MessageBox.Show(this, "无法完成检查：" + ex.Message, title);
            }
        }
        finally
        {
            if (this._versionScriptCheck == check)
            {
                this._versionScriptCheck = null;
                this.ShowVersionCheckStatus(null);
                // The selection is kept only while result data exists, so _versionScriptSelection
                // and _versionScriptResults stay paired.
                if (this._versionScriptResults == null)
                    this._versionScriptSelection = null;
            }
            check.Dispose();
        }
    }

    /// <summary>
    /// A linked source adds a timeout (default 120000 ms, two minutes) to the caller's token;
    /// either one cancels the request.
    /// </summary>
    private static async Task<string> RequestAiScriptAsync(Uri endpoint, string apiKey, string model, string prompt, CancellationToken token, int timeoutMs = 120000)
    {
        using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            deadline.CancelAfter(timeoutMs);
            try
            {
                // ConfigureAwait(false) lets the result come back on a pool thread, so callers
                // must return to the UI thread themselves before touching controls.
                return await Task.Run(() => MainForm.RequestAiScript(endpoint, apiKey, model, prompt, deadline.Token), deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // If the caller cancelled, OperationCanceledException is rethrown; otherwise the
                // cancellation came from the deadline and becomes a TimeoutException.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("AI 接口请求超时。");
            }
        }
    }

    /// <summary>
    /// Other is the zero value, so a default ScriptPart means no known section.
    /// </summary>
    private enum ScriptPart
    {
        Other,
        Conditions,
        Actions,
        Dialogue,
        ElseActions
    }
}
public class CommandInfo
{
    public string Name;
    public string Category;
    public string Syntax;
    public string Description;
    public string Source;
    public string Engine;
    internal bool IsBuiltIn;
    public bool IsFlowControl;
    public bool IsCheckCmd;
    public bool IsExecCmd;

    /// <summary>
    /// Classification runs once here: flow control comes first, exec is whatever is neither flow
    /// nor check. Example: "IF" is flow and not exec; "CHECKLEVEL" is a check unless its category
    /// contains the second marker string.
    /// </summary>
    public CommandInfo(string name, string cat, string syntax, string desc)
    {
        Name = name;
        Category = cat;
        Syntax = syntax;
        Description = desc;
        IsFlowControl = IsFlow(name);
        // A name counts as a check if the category contains the first marker string, or if it
        // lacks the second marker and the name starts with CHECK or IS (ignoring case).
        IsCheckCmd = cat.Contains("�������") || (!cat.Contains("����") && (name.StartsWith("CHECK", StringComparison.OrdinalIgnoreCase) || name.StartsWith("IS", StringComparison.OrdinalIgnoreCase)));
        IsExecCmd = !IsFlowControl && !IsCheckCmd;
    }
    private static bool IsFlow(string n)
    {
        // Whole-name match that ignores case: "endif" matches, "ENDIFX" does not.
        string[] flows = { "IF", "ELSE", "ELSEIF", "ENDIF", "WHILE", "BREAK", "CONTINUE", "FOR", "TO", "DO", "CASE", "END" };
        foreach (string f in flows) if (n.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
/// <summary>
/// Commands starts as an empty list, so callers can add to it without a null check.
/// </summary>
public class CommandCategory
{
    public string Name;
    public List<CommandInfo> Commands = new List<CommandInfo>();
}
}
