/*
 * Sends the text of the chosen editor tabs to an AI chat endpoint, turns the reply into per-tab
 * lists of range edits, and lets the user preview, jump to and apply them one tab at a time.
 * SendAsync snapshots each target's buffer, checks it against disk and size limits, asks for
 * confirmation, then awaits the request. The snapshot stays with the target, and the offsets of
 * its edits refer to it. ShowTargetEdits and ShowChange fill the change list and the before/after
 * panes from that snapshot, while JumpToChange and ApplyTarget run CheckPreview again before
 * touching the editor. _active holds the request in flight, and Dispose cancels it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MirScriptEditor
{
    public partial class MainForm : Form
    {
        private sealed partial class AiScriptAssistantForm : Form
        {
            /// <summary>
            /// Per-tab state for one target. Snapshot is the buffer text sent with the request and
            /// the base for all Edits offsets, so the code sets and clears the two together.
            /// Applying is raised only while ApplyTarget replaces text in the box.
            /// </summary>
            private sealed class AiTarget
            {
                internal System.Windows.Forms.TabPage Page; internal EditorBox Editor; internal ListViewItem Row; internal string Path; internal string Version; internal string VersionSelection; internal string RelativePath; internal string Snapshot; internal string DiskHash; internal string Label; internal List<AiScriptEdit> Edits; internal EventHandler Changed; internal bool Invalid, Applying;
            }
            /// <summary>
            /// Turns each edit's line breaks into \n and drops any edit whose text already equals
            /// its snapshot range. For snapshot "abcd", the edit (1, 2, "bc") is dropped and (1, 2,
            /// "x\r\ny") becomes (1, 2, "x\ny"). A range outside the snapshot makes Substring throw
            /// ArgumentOutOfRangeException, which SendAsync catches as an ArgumentException.
            /// </summary>
            private static List<AiScriptEdit> PrepareEdits(string snapshot, List<AiScriptEdit> edits)
            {
                List<AiScriptEdit> result = new List<AiScriptEdit>(edits.Count);
                foreach (AiScriptEdit edit in edits)
                {
                    string text = edit.Text.Replace("\r\n", "\n").Replace('\r', '\n');
                    if (text != snapshot.Substring(edit.Start, edit.Length)) result.Add(new AiScriptEdit(edit.Start, edit.Length, text));
                }
                return result;
            }
            private void ShowTargetEdits()
            {
                _changes.Items.Clear(); var target = SelectedTarget;
                if (target != null && target.Edits != null)
                {
                    int pos = 0, line = 1;
                    foreach (AiScriptEdit edit in target.Edits)
                    { while (pos < edit.Start) { if (target.Snapshot[pos++] == '\n') line++; } _changes.Items.Add("第 " + line + " 行 · 修改 " + (_changes.Items.Count + 1)); }
                    if (_changes.Items.Count > 0) _changes.SelectedIndex = 0;
                }
                ShowChange();
            }
            private void ShowChange()
            {
                var target = SelectedTarget; int i = _changes.SelectedIndex;
                // The before text is cut from the snapshot and the after text comes from the edit,
                // with line breaks shown as \r\n in the text boxes. An index outside the edit list
                // clears both panes.
                if (target == null || target.Edits == null || i < 0 || i >= target.Edits.Count) { _before.Clear(); _after.Clear(); }
                else { AiScriptEdit edit = target.Edits[i]; _before.Text = target.Snapshot.Substring(edit.Start, edit.Length).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n"); _after.Text = edit.Text.Replace("\n", "\r\n"); }
                UpdateActions();
            }
            private bool CheckPreview(AiTarget target)
            {
                // Returns true only when there are edits and ValidateTarget still accepts the
                // target. On failure the target is invalidated and the status asks for a new
                // request.
                if (Busy || target == null || target.Snapshot == null || target.Edits == null || target.Edits.Count == 0) return false;
                string failure; if (ValidateTarget(target, false, out failure)) return true;
                InvalidateTarget(target, failure); _status.Text = "建议已失效：" + failure + "。请重新请求。"; return false;
            }
            private void JumpToChange()
            {
                var target = SelectedTarget; int i = _changes.SelectedIndex;
                if (i < 0 || !CheckPreview(target)) return;
                // The check runs again after the editor is activated, so the jump uses a target
                // that is still valid after activation.
                _editor.Activate(); if (!CheckPreview(target)) return;
                AiScriptEdit edit = target.Edits[i]; _editor.FocusScriptJump(target.Page, edit.Start, edit.Length);
            }
            private void ApplyTarget()
            {
                var target = SelectedTarget; if (!CheckPreview(target)) return;
                // Builds one replacement for the span from the first edit's start to the last
                // edit's end, copying the unchanged snapshot text between edits. Edits must be in
                // ascending, non-overlapping order, or the copied length goes negative. For
                // snapshot "abcdef" with edits (1,1,"X") and (4,1,"Y"), the span is 1..5 ("bcde")
                // and the replacement is "XcdY".
                List<AiScriptEdit> edits = target.Edits; int first = edits[0].Start, last = first;
                StringBuilder builder = new StringBuilder();
                foreach (AiScriptEdit edit in edits) { builder.Append(target.Snapshot, last, edit.Start - last); builder.Append(edit.Text); last = edit.Start + edit.Length; }
                _editor.Activate(); if (!CheckPreview(target)) return;
                RichTextBox box = target.Editor.TextBox; int before = box.TextLength; target.Applying = true;
                try
                {
                    // Offsets are snapshot offsets applied to the live box, which is why
                    // CheckPreview must pass just before. The whole span is replaced through a
                    // single selection.
                    box.Select(first, last - first); box.SelectedText = builder.ToString();
                    // after is the new length of the replaced span: the change in text length plus
                    // the old span length. In the example, 6 - 6 + 4 gives 4, so the jump selects
                    // "XcdY".
                    int after = Math.Max(0, box.TextLength - before + (last - first)); _editor.FocusScriptJump(target.Page, first, after);
                }
                finally { target.Applying = false; }
                // Clearing Snapshot and Edits after applying keeps the same edits from being
                // applied again to the changed text.
                target.Snapshot = null; target.Edits = null; SetTargetState(target, "已应用／未保存"); _status.Text = "已应用到编辑器，未保存到磁盘；在目标标签按 Ctrl+Z 可撤销。"; ShowTargetEdits();
            }
            private async Task SendAsync()
            {
                if (Busy || _targets.Count == 0) return; string requirement = _requirement.Text, model = _model.Text.Trim(), key = _key.Text.Trim();
                // The requirement must be non-blank and within MaxRequirementChars, the model 1 to
                // 256 characters, and neither model nor key may contain CR, LF or NUL.
                if (string.IsNullOrWhiteSpace(requirement) || requirement.Length > MaxRequirementChars || model.Length == 0 || model.Length > 256 || model.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 || key.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) { _status.Text = "请填写有效的模型名、API Key（可留空）和不超过 8000 字符的需求。"; return; }
                Uri endpoint; try { endpoint = ParseAiScriptEndpoint(_endpoint.Text.Trim()); } catch (ArgumentException ex) { _status.Text = ex.Message; return; }
                // request stays null until confirmation passes. The IOException message and the
                // finally block use that to tell "nothing sent" from "request failed".
                _preparing = true; ResetResults(); var buffers = new Dictionary<string, string>(StringComparer.Ordinal); CancellationTokenSource request = null;
                try
                {
                    int total = 0; foreach (AiTarget t in _targets)
                    {
                        string failure; if (!TryGetTarget(t, out failure)) { SetTargetState(t, "不可用：" + failure); _status.Text = "请移除不可用目标后重新选择标签。"; return; }
                        if (t.Version == null && t.Page != _editor._centerTabs.SelectedTab) { _status.Text = "未选择版本时请先切回所选未命名标签。"; return; }
                        // This size check runs before Text is read, so an oversized buffer is
                        // refused without copying it. The total is checked again after the length
                        // is added.
                        if (t.Editor.TextBox.TextLength > MaxScriptChars - total) { _status.Text = "所选脚本全文合计不能超过 60000 字符，不会截断发送。"; return; }
                        string text = t.Editor.TextBox.Text; total += text.Length; if (total > MaxScriptChars) { _status.Text = "所选脚本全文合计不能超过 60000 字符，不会截断发送。"; return; }
                        // A file-backed target must hash the same on disk as the baseline kept by
                        // the editor; an unnamed target skips this.
                        t.DiskHash = t.Path == null ? null : ReadDiskHash(t);
                        if (t.Path != null && _editor._diskState[t.Page].Baseline != t.DiskHash) { _status.Text = "目标 " + t.Row.Text + " 的磁盘内容与编辑器加载时不一致，请先在编辑器处理外部变化。"; return; }
                        // buffers is keyed by row text, and Dictionary.Add throws
                        // ArgumentException on a duplicate key, which ends the send through the
                        // ArgumentException handler.
                        t.Snapshot = text; t.Label = t.Page.Text; buffers.Add(t.Row.Text, text);
                    }
                    string engine = _editor._cfg.Engine; string prompt = BuildAiPrompt(engine, requirement, buffers);
                    // The key may appear only in its own field, not in the requirement, the model,
                    // the raw or unescaped endpoint, the engine name or any script buffer.
                    if (key.Length > 0 && (requirement.IndexOf(key, StringComparison.Ordinal) >= 0 || model.IndexOf(key, StringComparison.Ordinal) >= 0 || Uri.UnescapeDataString(endpoint.AbsoluteUri).IndexOf(key, StringComparison.Ordinal) >= 0 || endpoint.AbsoluteUri.IndexOf(key, StringComparison.Ordinal) >= 0 || (engine ?? "").IndexOf(key, StringComparison.Ordinal) >= 0 || ContainsAiKey(buffers, key))) { _status.Text = "API Key 只能放在遮罩框。请从外发内容、接口地址与模型中移除它。"; return; }
                    if (!ConfirmPrompt(endpoint, model, prompt)) { _status.Text = "已取消发送；未发出请求。"; return; }
                    // Engine and targets are checked again because, as the status messages state,
                    // they can change while the confirmation is open, and the checked text must be
                    // the text sent.
                    if (!string.Equals(engine, _editor._cfg.Engine, StringComparison.Ordinal)) { _status.Text = "确认期间引擎已变化；未发出请求，请重新核对。"; return; }
                    foreach (AiTarget t in _targets) { string failure; if (t.Snapshot == null || !ValidateTarget(t, true, out failure)) { _status.Text = "确认期间目标已变化；未发出请求，请重新核对。"; return; } }
                    // Endpoint and model are saved to the config only after every check has
                    // passed.
                    _editor._cfg.AiScriptEndpoint = endpoint.AbsoluteUri; _editor._cfg.AiScriptModel = model; _active = request = new CancellationTokenSource();
                    _preparing = false;
                    foreach (AiTarget t in _targets) SetTargetState(t, "等待 AI");
                    _status.Text = "等待 AI 返回修改建议，编辑器可继续使用。"; UpdateActions();
                    string rawText = await RequestAiScriptAsync(endpoint, key, model, prompt, request.Token);
                    // If _active no longer refers to this request, as after Dispose cleared it,
                    // the reply is dropped without touching any target.
                    if (!ReferenceEquals(_active, request) || IsDisposed) return;
                    Dictionary<string, List<AiScriptEdit>> suggestions = ParseAiScriptResponse(rawText, buffers);
                    // A key echoed back in any edit text rejects the whole reply through
                    // InvalidDataException.
                    if (key.Length > 0) foreach (var edits in suggestions.Values) foreach (var edit in edits) if (edit.Text.IndexOf(key, StringComparison.Ordinal) >= 0) throw new InvalidDataException();
                    int targetsWithEdits = 0, invalid = 0;
                    foreach (AiTarget t in _targets)
                    {
                        // Each target is validated against its snapshot again before its edits are
                        // kept.
                        string failure; if (!ValidateTarget(t, false, out failure)) { InvalidateTarget(t, failure); invalid++; continue; }
                        // targetsWithEdits counts targets that have edits, not the individual edits.
                        if (suggestions.ContainsKey(t.Row.Text)) { t.Edits = PrepareEdits(t.Snapshot, suggestions[t.Row.Text]); if (t.Edits.Count > 0) { SetTargetState(t, "修改待确认（" + t.Edits.Count + " 项）"); targetsWithEdits++; continue; } }
                        t.Snapshot = null; t.Edits = null; SetTargetState(t, "没有修改建议");
                    }
                    _status.Text = targetsWithEdits == 0 ? "没有可应用的修改建议。" : "请逐文件预览和应用；不会自动保存。"; if (invalid != 0) _status.Text += " " + invalid + " 个目标已失效。";
                }
                catch (TimeoutException) { FailRequest(request, "AI 请求超时，未修改任何编辑缓冲区。"); }
                catch (OperationCanceledException) { FailRequest(request, "请求已取消，未修改任何编辑缓冲区。"); }
                catch (InvalidDataException) { FailRequest(request, "AI 返回了无效或超限的修改建议，未修改任何编辑缓冲区。"); }
                catch (IOException) { FailRequest(request, request == null ? "无法读取目标，或目标文件过大、路径变动。未发送请求。" : "AI 接口请求失败，请检查连接和接口设置。"); }
                catch (Win32Exception) { FailRequest(request, "无法锁定目标路径并确认文件。未修改任何编辑缓冲区。"); }
                catch (UnauthorizedAccessException) { FailRequest(request, "无法访问目标或请求接口，未修改任何编辑缓冲区。"); }
                catch (System.Security.SecurityException) { FailRequest(request, "目标或接口未获访问权限，未修改任何编辑缓冲区。"); }
                catch (ArgumentException) { FailRequest(request, "接口设置、目标或返回内容不合法，未修改任何编辑缓冲区。"); }
                finally
                {
                    if (request != null) request.Dispose();
                    // Only the current request, or a failure before any request existed, resets
                    // shared state. A request that is no longer current leaves the newer state
                    // alone, and a disposed form is not touched.
                    if (!IsDisposed && (request == null || ReferenceEquals(_active, request)))
                    {
                        // With no request created, the snapshots taken during collection are
                        // dropped, so a target that was only partly checked keeps no base text.
                        if (request == null) { _preparing = false; foreach (AiTarget t in _targets) t.Snapshot = null; }
                        if (ReferenceEquals(_active, request)) _active = null; ShowTargetEdits();
                    }
                }
            }
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _editor._centerTabs.ControlRemoved -= TabRemoved; _editor._oftenVersionDirectory.TextChanged -= VersionChanged;
                    foreach (AiTarget t in _targets) DetachTarget(t);
                    // _active is cleared before Cancel, so the pending SendAsync sees that it is
                    // no longer current.
                    CancellationTokenSource s = _active; _active = null; if (s != null) s.Cancel();
                }
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// One suggested change that replaces Length characters at Start of the target's snapshot
        /// with Text. All three fields are readonly.
        /// </summary>
        private sealed class AiScriptEdit
        {
            internal readonly int Start, Length; internal readonly string Text;
            internal AiScriptEdit(int start, int length, string text) { Start = start; Length = length; Text = text; }
        }
    }
}
