/*
 * Replaces the running editor's EXE with a staged payload by handing the work to a copy of the
 * editor that runs from the staging folder. The editor copies itself there as helper.exe and
 * starts it with its process ID and start time. The two processes then handshake through session
 * events named from the GUID in the staging folder's name: the helper sets "accepted" after
 * checking the target, and the editor answers with "commit". Once the editor has exited, the
 * helper swaps in the payload and launches the new version with the token in an environment
 * variable. If the new version dies before setting "ready" from its shown form, the helper
 * restores the backup; otherwise the new version deletes the helper and the staging folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MirScriptEditor
{
    internal static class UpdateInstaller
    {
        /// <summary>
        /// StartHelper passes this first, ahead of the process ID and start time that RunHelper
        /// parses.
        /// </summary>
        internal const string HelperArgument = "--install-mir-update";
        /// <summary>
        /// Carries the token from the helper to the new editor so it can open the "ready" event.
        /// </summary>
        private const string ReadyVariable = "MIRSCRIPTEDITOR_UPDATE_READY";
        /// <summary>
        /// Staging folders are named with this prefix followed by a GUID in N form, which GetToken
        /// turns into the event token.
        /// </summary>
        private const string StagePrefix = ".mir-update-";
        private const string HelperName = "helper.exe";
        /// <summary>
        /// The old EXE is kept under this name in the staging folder until the new version signals
        /// ready.
        /// </summary>
        private const string BackupName = "previous.exe";
        /// <summary>
        /// Expands 8.3 short names; it returns the length without terminator, the needed size if
        /// the buffer is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathNameW(string path, StringBuilder output, uint capacity);
        /// <summary>
        /// For example, phase "commit" yields Local\MirScriptEditor.Update.&lt;token&gt;.commit,
        /// visible to both processes in the same session.
        /// </summary>
        private static string EventName(string token, string phase) { return @"Local\MirScriptEditor.Update." + token + "." + phase; }
        internal static void Start(UpdatePackage package)
        {
            using (var locks = new MainForm.SyncLocks())
            {
                locks.Pin(package.DirectoryPath, false);
                StartHelper(package.DirectoryPath);
            }
        }
        private static void StartHelper(string stage)
        {
            // GetToken throws on a badly named folder before anything is copied.
            string token = GetToken(stage), helper = Path.Combine(stage, HelperName);
            UpdatePackage.EnsurePrivateDirectory(stage);
            // Overwrite is false, so a helper.exe already in the folder makes this throw.
            File.Copy(Application.ExecutablePath, helper, false);
            // Both events are created before the helper starts, so its OpenExisting calls can find
            // them.
            using (var current = Process.GetCurrentProcess())
            using (var accepted = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token, "accepted")))
            using (var commit = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token, "commit")))
            using (var process = Process.Start(new ProcessStartInfo(helper)
            {
                Arguments = HelperArgument + " " + current.Id.ToString(CultureInfo.InvariantCulture) + " " + current.StartTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture),
                WorkingDirectory = stage,
                UseShellExecute = false
            }))
            {
                // The helper has 5 seconds to verify the target and set "accepted"; otherwise the
                // exception reaches the caller.
                if (process == null || !accepted.WaitOne(5000) || process.HasExited) throw new IOException("无法启动更新助手，编辑器未退出。");
                // The helper waits only 6 seconds for this signal before giving up.
                commit.Set();
            }
        }
        internal static void RunHelper(string[] args)
        {
            // The stage is the helper's own folder, so the token and backup path follow from where
            // helper.exe actually runs.
            string stage = LongPath(Path.GetDirectoryName(Application.ExecutablePath)), backup = Path.Combine(stage, BackupName); bool showErrors = false;
            try
            {
                string token = GetToken(stage);
                // Any other file name, argument count or non-digit number ends silently;
                // NumberStyles.None rejects signs and spaces.
                if (!string.Equals(Path.GetFileName(Application.ExecutablePath), HelperName, StringComparison.OrdinalIgnoreCase)
                    || args.Length != 3 || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out int processId) || !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out long started)) return;
                UpdatePackage.EnsureOrdinaryPath(Application.ExecutablePath);
                // OpenExisting throws if the editor's events are gone, and because showErrors is
                // still false no message appears.
                using (var process = Process.GetProcessById(processId))
                using (var locks = new MainForm.SyncLocks())
                using (var accepted = EventWaitHandle.OpenExisting(EventName(token, "accepted")))
                using (var commit = EventWaitHandle.OpenExisting(EventName(token, "commit")))
                {
                    locks.Pin(stage, false);
                    UpdatePackage.EnsurePrivateDirectory(stage);
                    IntPtr owned = process.Handle; // A handle cannot be replaced if it names a different process.
                    // Matching the start time the editor passed rejects a process ID that has been
                    // reused.
                    if (process.StartTime.ToFileTimeUtc() != started) return;
                    string target = LongPath(process.MainModule.FileName), parent = Path.GetDirectoryName(stage);
                    // The target must be an .exe in the folder that contains the staging folder,
                    // compared after short names are expanded.
                    if (!string.Equals(parent, Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
                    UpdatePackage.EnsureOrdinaryPath(target);
                    string original = Digest(target);
                    // The helper is a copy of the editor, so equal hashes show the target is the
                    // binary that launched it.
                    if (original != Digest(Application.ExecutablePath)) return;
                    using (var mutex = new Mutex(false, @"Global\MirScriptEditor.Install." + MutexKey(target)))
                    {
                        bool owns;
                        // A zero timeout tries once without waiting; an abandoned mutex is still
                        // acquired, so it counts as owned.
                        try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                        if (!owns) return;
                        try
                        {
                            accepted.Set();
                            // Failures before commit stay silent; from here on they are shown to
                            // the user.
                            if (!commit.WaitOne(6000)) return;
                            showErrors = true;
                            try
                            {
                                // Install starts only after the editor process has exited,
                                // allowing it up to 60 seconds.
                                if (!process.WaitForExit(60000)) throw new IOException("原编辑器未退出，更新已取消。");
                                Install(stage, target, backup, token, original);
                            }
                            finally
                            {
                                // Staged package files are removed whether or not the install
                                // succeeded; the backup stays for the message below.
                                TryDelete(Path.Combine(stage, "package.zip"));
                                TryDelete(Path.Combine(stage, "manifest.json"));
                                TryDelete(Path.Combine(stage, "payload.exe"));
                            }
                        }
                        finally { mutex.ReleaseMutex(); }
                    }
                }
            }
            catch (Exception ex)
            {
                if (showErrors)
                {
                    // Naming the backup lets the user restore the old EXE by hand.
                    string recovery = File.Exists(backup) ? Environment.NewLine + "原 EXE 的备份：" + backup : "";
                    MessageBox.Show("更新未完成：" + ex.Message + recovery, "在线更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        private static void Install(string stage, string target, string backup, string token, string originalHash)
        {
            string payload = Path.Combine(stage, "payload.exe");
            UpdatePackage.EnsureOrdinaryPath(target); UpdatePackage.EnsureOrdinaryPath(stage);
            UpdatePackage.ValidateStaged(stage, UpdateDialog.CurrentVersion);
            // An existing backup path, or a target that no longer matches the hash taken before
            // accepting, stops the install.
            if (File.Exists(backup) || Directory.Exists(backup) || Digest(target) != originalHash) throw new IOException("原程序已改变或备份路径已存在，请重新检查更新。");
            // FileShare.None fails while another handle is open on the EXE, and rehashing through
            // this handle confirms the content once more.
            using (var exclusive = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                if (Digest(exclusive) != originalHash) throw new IOException("原程序在更新期间已改变。");
            // Created before the launch so the new version's AttachReadySignal can open it.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token, "ready")))
            {
                // The payload takes the target's place and the old target becomes previous.exe.
                File.Replace(payload, target, backup);
                Process started = null;
                try
                {
                    var launch = EditorLaunch(target); launch.EnvironmentVariables[ReadyVariable] = token;
                    started = Process.Start(launch);
                    if (started == null) throw new IOException("未能启动新版本。");
                    var timer = Stopwatch.StartNew();
                    // Polls in 150 ms steps for up to 30 seconds, stopping early if the new
                    // process exits.
                    while (timer.ElapsedMilliseconds < 30000)
                    {
                        if (started.HasExited) break;
                        if (ready.WaitOne(150) && !started.HasExited) { TryDelete(backup); return; }
                    }
                    // Caught just below, so a timeout goes through the same rollback decision as
                    // an early exit.
                    throw new IOException("新版本未能启动到主窗口。");
                }
                catch (Exception ex)
                {
                    // A running new version cannot be swapped back, so the backup is left in
                    // place.
                    if (started != null && !started.HasExited) throw new IOException("新版本仍在运行，未自动回退。请关闭它并使用备份恢复。", ex);
                    UpdatePackage.EnsureOrdinaryPath(backup); UpdatePackage.EnsureOrdinaryPath(target);
                    // Restores the old EXE without a further backup and starts it without the
                    // ready token.
                    File.Replace(backup, target, null);
                    using (Process.Start(EditorLaunch(target))) { }
                    throw new IOException("新版本未能启动，已恢复原版本。", ex);
                }
                finally { if (started != null) started.Dispose(); }
            }
        }
        /// <summary>
        /// Started processes inherit this environment, so the ready token is stripped unless set
        /// explicitly afterwards.
        /// </summary>
        private static ProcessStartInfo EditorLaunch(string target) { var launch = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) }; launch.EnvironmentVariables.Remove(ReadyVariable); return launch; }
        internal static void AttachReadySignal(Form form)
        {
            string token = Environment.GetEnvironmentVariable(ReadyVariable);
            if (token == null) return;
            Environment.SetEnvironmentVariable(ReadyVariable, null); // Do not let editor children inherit the signal.
            // Only a GUID in N form is accepted, since it becomes part of an event name and a
            // folder name.
            if (!Guid.TryParseExact(token, "N", out _)) return;
            form.Shown += delegate
            {
                // BeginInvoke defers the signal until the Shown handlers have finished.
                form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // If the event cannot be opened, nothing is cleaned up.
                        using (var ready = EventWaitHandle.OpenExisting(EventName(token, "ready"))) ready.Set();
                    } catch (WaitHandleCannotBeOpenedException) { return; } catch (UnauthorizedAccessException) { return; }
                    string stage = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), StagePrefix + token);
                    // Runs off the UI thread because cleanup can sleep for about 10 seconds.
                    System.Threading.Tasks.Task.Run(() => RemoveHelperAfterExit(stage));
                }));
            };
        }
        private static void RemoveHelperAfterExit(string stage)
        {
            string helper = Path.Combine(stage, HelperName);
            try
            {
                using (var locks = new MainForm.SyncLocks())
                {
                    locks.Pin(stage, false); UpdatePackage.EnsurePrivateDirectory(stage); UpdatePackage.EnsureOrdinaryPath(helper);
                    // 40 attempts 250 ms apart give the helper about 10 seconds to exit and
                    // release its EXE.
                    for (int attempt = 0; attempt < 40; attempt++)
                    {
                        if (TryDelete(helper)) break;
                        Thread.Sleep(250);
                    }
                }
                // A non-recursive delete throws if anything remains, such as an undeleted
                // helper.exe, and the folder is left.
                UpdatePackage.EnsurePrivateDirectory(stage); Directory.Delete(stage, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }
        /// <summary>
        /// File.Delete does not throw for a missing file, so that case also returns true.
        /// </summary>
        private static bool TryDelete(string path) { try { File.Delete(path); return true; } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } }
        internal static string LongPath(string path)
        {
            var output = new StringBuilder(32768);
            // A result at or above the capacity means the buffer was too small.
            uint length = GetLongPathNameW(Path.GetFullPath(path), output, (uint)output.Capacity);
            if (length == 0 || length >= output.Capacity) throw new IOException("无法确认编辑器的实际安装路径。");
            return output.ToString();
        }
        private static string GetToken(string stage)
        {
            string token = Path.GetFileName(stage);
            // Only the prefix followed by 32 hex digits passes; braces, hyphens or another prefix
            // throw.
            if (!token.StartsWith(StagePrefix, StringComparison.Ordinal) || !Guid.TryParseExact(token.Substring(StagePrefix.Length), "N", out Guid guid)) throw new IOException("更新暂存路径不正确。");
            return guid.ToString("N");
        }
        private static string Digest(string path) { using (var stream = File.OpenRead(path)) return Digest(stream); }
        private static string Digest(Stream stream) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(stream)); }
        /// <summary>
        /// Upper-casing gives paths that differ only in case one mutex, and the hex hash keeps
        /// backslashes out of the name.
        /// </summary>
        private static string MutexKey(string path) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-", ""); }
    }
}
