/*
 * Downloads a signed update, checks it, and stages it in a private folder beside the running
 * program; the staged copy is checked again before use and can be deleted afterwards. IsTrusted
 * checks an RSA signature over the manifest fields against a public key built into the assembly.
 * Download builds the staging folder, streams the ZIP into it, compares the ZIP's SHA-256 with the
 * signed digest, extracts its one entry, writes the raw manifest, and then runs ValidateStaged.
 * ValidateStaged reads every staged file back from disk and repeats all checks. Every path is
 * first run through EnsureOrdinaryPath, and the folders are held open with PinDirectory while the
 * work runs.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace MirScriptEditor {
    /// <summary>
    /// Owns one staging folder; disposing it deletes the three staged files and then the folder,
    /// but only if the folder still passes the privacy checks.
    /// </summary>
    internal sealed class UpdatePackage : IDisposable {
        /// <summary>
        /// Full path of the staging folder, a direct child of the install folder named Prefix
        /// followed by 32 hex digits.
        /// </summary>
        internal readonly string DirectoryPath;
        private const string Prefix = ".mir-update-";
        private const string ZipName = "package.zip";
        private const string PayloadName = "payload.exe";
        private const string ManifestName = "manifest.json";
        private const string ZipEntryName = "渣渣辉编辑器.exe";
        /// <summary>
        /// Size caps: 64 &lt;&lt; 20 is 67,108,864 bytes for the downloaded ZIP, and 128 &lt;&lt;
        /// 20 is 134,217,728 bytes for the extracted payload.
        /// </summary>
        private const int MaxZip = 64 << 20;
        private const int MaxPayload = 128 << 20;
        /// <summary>
        /// Hash algorithm identifier handed to RSACryptoServiceProvider.VerifyData.
        /// </summary>
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
        /// <summary>
        /// Strict UTF-8 with no byte-order mark: invalid text throws instead of being replaced,
        /// which is why IsTrusted catches EncoderFallbackException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private static readonly SecurityIdentifier SystemSid =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        /// <summary>
        /// Read through reflection and may be null; ProcessPayload then treats the attributes as 0.
        /// </summary>
        private static readonly PropertyInfo ExternalAttributesProperty =
            typeof(ZipArchiveEntry).GetProperty("ExternalAttributes");
        // Mono outside Windows has no Windows ACLs (no WindowsIdentity.User, no GetAccessControl):
        // there the stage is made private (mode 0700) by the Win32 stand-in's CreateDirectoryW.
        private static readonly bool WindowsAcls = Environment.OSVersion.Platform != PlatformID.Unix;
        /// <summary>
        /// Set before any cleanup is attempted, so a second Dispose does nothing even if the first
        /// one failed partway.
        /// </summary>
        private bool _disposed;
        
        /// <summary>
        /// Sequential layout passed by reference to CreateDirectoryW; Descriptor points at a pinned
        /// self-relative security descriptor, and a zero InheritHandle keeps the descriptor from
        /// being inherited.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes {
            internal int Length;
            internal IntPtr Descriptor;
            internal int InheritHandle;
        }
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateDirectoryW(string path, ref SecurityAttributes attributes);
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFileAttributesW(string path);
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string path, uint access, uint share, IntPtr attributes, uint disposition, uint flags, IntPtr template);
        
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformationW(
            string root, IntPtr volumeName, uint volumeNameSize, out uint serial, out uint maxComponent, out uint flags,
            IntPtr fileSystemName, uint fileSystemNameSize);
        
        private UpdatePackage(string directory) { DirectoryPath = directory; }
        
        /// <summary>
        /// Returns false rather than throwing for a malformed manifest, key or signature.
        /// </summary>
        internal static bool IsTrusted(UpdateDialog.Manifest manifest) {
            // VersionText must already be the canonical string of Version, because only Version
            // goes into the signed text.
            if (manifest == null || manifest.Version == null || manifest.VersionText != manifest.Version.ToString()
                || string.IsNullOrEmpty(manifest.Signature)) return false;
            try {
                using (Stream keyStream = typeof(UpdatePackage).Assembly.GetManifestResourceStream("UpdatePublicKey.xml")) {
                    if (keyStream == null) return false;
                    // The key XML is parsed with no resolver, DTDs prohibited and a
                    // 16,384-character cap; the root must be RSAKeyValue with exactly Modulus and
                    // Exponent, so the key can only be public.
                    XmlDocument key = new XmlDocument { XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(keyStream, new XmlReaderSettings {
                        DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 16384, IgnoreWhitespace = true })) key.Load(reader);
                    XmlElement root = key.DocumentElement;
                    if (root == null || root.Name != "RSAKeyValue" || root.ChildNodes.Count != 2
                        || root["Modulus"] == null || root["Exponent"] == null) return false;
                    byte[] signature = Convert.FromBase64String(manifest.Signature);
                    // Signed text is a fixed tag followed by version, URL text, SHA-256 and notes,
                    // joined with newlines. Changing any of these fields, even in the notes,
                    // breaks the signature.
                    byte[] payload = Utf8.GetBytes("MirScriptEditor/update/v1\n" + manifest.Version + "\n" + manifest.UrlText
                        + "\n" + manifest.Sha256 + "\n" + manifest.Notes);
                    // The ephemeral, unpersisted container keeps the imported public key from
                    // being stored in a key container.
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24) {
                        Flags = CspProviderFlags.CreateEphemeralKey })) {
                        rsa.PersistKeyInCsp = false;
                        rsa.FromXmlString(root.OuterXml);
                        // The signature length must equal the key size in bytes; for a 2048-bit
                        // key that is 2048 / 8 = 256 bytes.
                        return rsa.PublicOnly && rsa.KeySize >= 2048 && signature.Length == rsa.KeySize / 8
                            && rsa.VerifyData(payload, Sha256Oid, signature);
                    }
                }
            } catch (FormatException) { return false; } catch (EncoderFallbackException) { return false;
            } catch (XmlException) { return false; } catch (CryptographicException) { return false;
            } catch (PlatformNotSupportedException) { return false; }
        }
        
        internal static UpdatePackage Download(UpdateDialog.Manifest manifest) { return Download(manifest, null); }
        
        /// <summary>
        /// The optional progress callback receives status text; it is invoked on the thread that
        /// calls Download.
        /// </summary>
        internal static UpdatePackage Download(UpdateDialog.Manifest manifest, Action<string> progress) {
            // The version must be strictly newer; an equal version is refused as well.
            if (!IsTrusted(manifest) || manifest.Version <= UpdateDialog.CurrentVersion)
                throw new InvalidDataException("更新清单没有可信签名或不是较新版本。");
            string executablePath = UpdateInstaller.LongPath(Application.ExecutablePath);
            string currentDirectory = Path.GetDirectoryName(executablePath);
            EnsureOrdinaryPath(Application.ExecutablePath);
            // The pin handle is opened without delete sharing, so the install folder cannot be
            // renamed or removed while staging runs.
            using (SafeHandle currentPin = PinDirectory(currentDirectory)) {
                // From this point any failure disposes the stage, which removes whatever was
                // already written before the exception propagates.
                UpdatePackage stage = new UpdatePackage(CreateStagingDirectory(currentDirectory));
                try {
                    string stageDirectory = stage.DirectoryPath;
                    using (SafeHandle stagePin = PinDirectory(stageDirectory)) {
                        EnsurePrivateDirectory(stageDirectory);
                        if (progress != null) progress("正在下载签名更新包…");
                        string zipPath = Path.Combine(stageDirectory, ZipName);
                        // CreateNew fails if the file already exists, and FileShare.None keeps
                        // other openers out while it is written and hashed.
                        using (FileStream zip = CreateStagedFile(zipPath)) {
                            DownloadZip(manifest.Url, zip, progress);
                            if (progress != null) progress("正在校验 ZIP 摘要并提取更新程序…");
                            // One stopwatch covers both hashing and extraction, so CheckTime
                            // enforces a single 30-second budget across them.
                            Stopwatch clock = Stopwatch.StartNew();
                            VerifyZip(zip, manifest, clock);
                            // With compare set to false, ProcessPayload writes the extracted entry
                            // into the new payload file.
                            using (FileStream payload = CreateStagedFile(Path.Combine(stageDirectory, PayloadName)))
                                ProcessPayload(zip, payload, false, clock);
                        }
                        // The raw manifest JSON is stored so that ValidateStaged can check its
                        // signature again later without a network request.
                        using (FileStream manifestFile = CreateStagedFile(Path.Combine(stageDirectory, ManifestName))) {
                            byte[] manifestBytes = Utf8.GetBytes(manifest.RawJson);
                            // The ManifestLimit cap matches the one ValidateStaged applies when it
                            // reads the manifest back.
                            if (manifestBytes.Length == 0 || manifestBytes.Length > UpdateDialog.ManifestLimit)
                                throw new InvalidDataException("更新清单超过允许的大小。");
                            manifestFile.Write(manifestBytes, 0, manifestBytes.Length);
                        }
                        if (progress != null) progress("正在复核已暂存的更新程序…");
                        // Verifies what actually landed on disk rather than the in-memory results,
                        // using the same code the helper runs.
                        ValidateStaged(stageDirectory, UpdateDialog.CurrentVersion);
                    }
                    // Nothing is returned to the caller unless every step has passed, so the
                    // caller owns the stage only once it is fully checked.
                    return stage;
                } catch { stage.Dispose(); throw; }
            }
        }
        
        /// <summary>
        /// Throws InvalidDataException, IOException or Win32Exception on the first failed rule;
        /// returning normally means the folder, manifest, ZIP and payload all match.
        /// </summary>
        internal static void ValidateStaged(string directory, Version currentVersion) {
            string stageDirectory = UpdateInstaller.LongPath(directory);
            string helperPath = UpdateInstaller.LongPath(Application.ExecutablePath);
            string currentDirectory = Path.GetDirectoryName(helperPath);
            // When the running program is helper.exe inside a staging folder, that folder must be
            // the one being checked, and the install folder is taken as its parent.
            if (IsStagingName(Path.GetFileName(currentDirectory))
                && string.Equals(Path.GetFileName(helperPath), "helper.exe", StringComparison.OrdinalIgnoreCase)) {
                if (!string.Equals(stageDirectory, currentDirectory, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("更新助手必须从待校验的暂存目录运行。");
                currentDirectory = Path.GetDirectoryName(currentDirectory);
            }
            // The stage must carry a staging-style name and sit directly in the install folder;
            // for example, with install folder C:\App, only C:\App\.mir-update-<32 hex> passes.
            if (!IsStagingName(Path.GetFileName(stageDirectory))
                || !string.Equals(Path.GetDirectoryName(stageDirectory), currentDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("更新暂存目录不在安装目录中。");
            EnsureOrdinaryPath(helperPath);
            using (SafeHandle currentPin = PinDirectory(currentDirectory))
            using (SafeHandle stagePin = PinDirectory(stageDirectory)) {
                EnsurePrivateDirectory(stageDirectory);
                EnsureOrdinaryPath(Path.Combine(stageDirectory, "helper.exe"));
                UpdateDialog.Manifest manifest;
                using (FileStream manifestFile = OpenStagedFile(Path.Combine(stageDirectory, ManifestName))) {
                    // The size check bounds the int cast and the buffer allocation; an empty or
                    // oversized file is refused before any bytes are read.
                    if (manifestFile.Length == 0 || manifestFile.Length > UpdateDialog.ManifestLimit) throw new InvalidDataException("暂存更新清单大小无效。");
                    byte[] manifestBytes = new byte[(int)manifestFile.Length];
                    Fill(manifestFile, manifestBytes, manifestBytes.Length);
                    manifest = UpdateDialog.ParseManifest(Utf8.GetString(manifestBytes));
                }
                // A null currentVersion is refused outright instead of being compared.
                if (currentVersion == null || !IsTrusted(manifest) || manifest.Version <= currentVersion)
                    throw new InvalidDataException("更新清单没有可信签名或不是较新版本。");
                string payloadPath = Path.Combine(stageDirectory, PayloadName);
                // Both files are opened read-only with read sharing, so neither can be rewritten
                // while they are compared.
                using (FileStream zip = OpenStagedFile(Path.Combine(stageDirectory, ZipName)))
                using (FileStream payload = OpenStagedFile(payloadPath)) {
                    Stopwatch clock = Stopwatch.StartNew();
                    VerifyZip(zip, manifest, clock);
                    // With compare set to true, the entry is decompressed again and compared byte
                    // for byte with the staged payload instead of being written.
                    ProcessPayload(zip, payload, true, clock);
                    EnsureOrdinaryPath(payloadPath);
                    // The assembly version inside the payload must equal the signed manifest
                    // version exactly.
                    if (AssemblyName.GetAssemblyName(payloadPath).Version != manifest.Version)
                        throw new InvalidDataException("更新程序的程序集版本与清单不一致。");
                    // A final time check, so a slow GetAssemblyName call also counts against the
                    // 30-second budget.
                    CheckTime(clock);
                }
            }
        }
        
        /// <summary>
        /// Example: ".mir-update-" is 12 characters, so a valid name is 44 characters long, with a
        /// 32-hex-digit GUID in N format after the prefix.
        /// </summary>
        private static bool IsStagingName(string name) {
            Guid guid;
            return name != null && name.Length == Prefix.Length + 32 && name.StartsWith(Prefix, StringComparison.Ordinal)
                   && Guid.TryParseExact(name.Substring(Prefix.Length), "N", out guid);
        }
        
        /// <summary>
        /// Creates the folder with its final ACL already in place through CreateDirectoryW, so
        /// there is never a moment when it exists with inherited permissions.
        /// </summary>
        private static string CreateStagingDirectory(string root) {
            uint flags, serial, maxComponent;
            // The volume flags are read from the drive root of the install folder; the call fails
            // with Win32Exception if that root cannot be queried.
            if (!GetVolumeInformationW(Path.GetPathRoot(root), IntPtr.Zero, 0, out serial, out maxComponent, out flags, IntPtr.Zero, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            const uint persistentAcls = 0x00000008;
            if (WindowsAcls && (flags & persistentAcls) == 0) throw new IOException("安装卷不支持持久 ACL，无法安全暂存更新。");
            SecurityIdentifier currentUser = WindowsAcls ? CurrentUser() : null;
            // Owner set to the current user, inheritance from the parent blocked without copying
            // inherited entries, and full control granted only to the current user and SYSTEM,
            // inherited by subfolders and files.
            DirectorySecurity rules = new DirectorySecurity();
            if (WindowsAcls) rules.SetOwner(currentUser);
            rules.SetAccessRuleProtection(true, false);
            // Without Windows ACLs the empty protected descriptor only asks for a private folder.
            foreach (SecurityIdentifier sid in WindowsAcls ? new SecurityIdentifier[] { currentUser, SystemSid } : new SecurityIdentifier[0]) {
                rules.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
            }
            // The descriptor bytes are pinned so the address stays valid during the native call,
            // and they are freed in finally whether or not creation succeeds.
            GCHandle pinned = GCHandle.Alloc(rules.GetSecurityDescriptorBinaryForm(), GCHandleType.Pinned);
            try {
                SecurityAttributes attributes = new SecurityAttributes {
                    Length = Marshal.SizeOf(typeof(SecurityAttributes)),
                    Descriptor = pinned.AddrOfPinnedObject()
                };
                // A fresh GUID gives a name that IsStagingName accepts; CreateDirectoryW fails
                // rather than reuse an existing folder.
                string directory = Path.Combine(root, Prefix + Guid.NewGuid().ToString("N"));
                // The root is checked immediately before creation so that a reparse point added in
                // the meantime is caught.
                EnsureOrdinaryPath(root);
                if (!CreateDirectoryW(directory, ref attributes)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return directory;
            } finally { pinned.Free(); }
        }
        
        private static SecurityIdentifier CurrentUser() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return identity.User;
        }
        
        /// <summary>
        /// Confirms the exact ACL shape written by CreateStagingDirectory: inheritance protected,
        /// owner is the current user, and only non-inherited allow-FullControl rules with both
        /// inheritance flags, for the user or SYSTEM.
        /// </summary>
        internal static void EnsurePrivateDirectory(string path) {
            EnsureOrdinaryPath(path);
            if (!WindowsAcls) return;
            SecurityIdentifier currentUser = CurrentUser();
            DirectorySecurity security = Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
            IdentityReference owner = security.GetOwner(typeof(SecurityIdentifier));
            // Owner and protection are checked before the rules, so a folder owned by someone else
            // fails even if its rules look correct.
            if (!security.AreAccessRulesProtected || !currentUser.Equals(owner))
                throw new IOException("更新暂存目录不是当前用户的私有目录。");
            bool userRule = false, systemRule = false;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
                IdentityReference identity = rule.IdentityReference;
                if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow
                    || rule.FileSystemRights != FileSystemRights.FullControl
                    || rule.InheritanceFlags != (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit)
                    || rule.PropagationFlags != PropagationFlags.None
                    || (!currentUser.Equals(identity) && !SystemSid.Equals(identity)))
                    throw new IOException("更新暂存目录的 ACL 不符合要求。");
                // Both identities must appear; a folder granting only the user, or only SYSTEM,
                // fails at the next check.
                userRule |= currentUser.Equals(identity);
                systemRule |= SystemSid.Equals(identity);
            }
            if (!userRule || !systemRule) throw new IOException("更新暂存目录缺少必要的 ACL。");
        }
        
        /// <summary>
        /// Rejects empty paths, \\?\ and \\.\ prefixes, alternate data streams and reparse points.
        /// It then walks every component from the drive root down.
        /// </summary>
        internal static void EnsureOrdinaryPath(string path) {
            if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\", StringComparison.Ordinal)
                || path.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new IOException("更新路径无效。");
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // Any colon after the root marks a stream name; for example, C:\App\a.exe:s has a
            // colon at index 12, past the root length of 3.
            if (full.IndexOf(':', root.Length) >= 0) throw new IOException("更新路径不允许备用数据流。");
            EnsureOrdinaryComponent(root, true, false);
            // Example: C:\App\x.exe splits into App and x.exe; App must exist as a directory,
            // while x.exe may be absent, as it is for a file about to be created.
            string[] parts = full.Substring(root.Length)
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) {
                root = Path.Combine(root, parts[i]);
                bool last = i == parts.Length - 1;
                EnsureOrdinaryComponent(root, !last, last);
            }
        }
        
        /// <summary>
        /// When mayBeMissing is true, a not-found error from GetFileAttributesW counts as success;
        /// every other error is thrown.
        /// </summary>
        private static void EnsureOrdinaryComponent(string path, bool directory, bool mayBeMissing) {
            uint attributes = GetFileAttributesW(path);
            if (attributes == uint.MaxValue) {
                int error = Marshal.GetLastWin32Error();
                if (mayBeMissing && error == 2) return;
                throw new Win32Exception(error);
            }
            const uint reparsePoint = 0x00000400;
            const uint directoryFlag = 0x00000010;
            // A reparse point is always refused; when directory is true, the component must also
            // carry the directory attribute.
            if ((attributes & reparsePoint) != 0 || (directory && (attributes & directoryFlag) == 0))
                throw new IOException("更新路径包含重解析点或无效目录。");
        }
        
        /// <summary>
        /// Returns an open handle that the caller must dispose; on any failure the handle is
        /// disposed before the exception is rethrown.
        /// </summary>
        private static Microsoft.Win32.SafeHandles.SafeFileHandle PinDirectory(string path) {
            EnsureOrdinaryPath(path);
            const uint shareRead = 0x00000001, shareWrite = 0x00000002;
            const uint openExisting = 3, backupSemantics = 0x02000000, openReparsePoint = 0x00200000;
            // Backup semantics allow a directory to be opened, and the open-reparse-point flag
            // opens a link itself instead of its target.
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(path, 1, shareRead | shareWrite, IntPtr.Zero,
                openExisting, backupSemantics | openReparsePoint, IntPtr.Zero);
            if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error); }
            // The attribute check runs after the open, so the object now held must still be a
            // plain directory.
            try { EnsureOrdinaryComponent(path, true, false); }
            catch { handle.Dispose(); throw; }
            return handle;
        }
        
        /// <summary>
        /// Staged files are always created fresh; an existing file makes this throw rather than be
        /// reused.
        /// </summary>
        private static FileStream CreateStagedFile(string path) {
            EnsureOrdinaryPath(path);
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        }
        
        private static FileStream OpenStagedFile(string path) {
            EnsureOrdinaryPath(path);
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        
        /// <summary>
        /// Redirects are refused, each operation has a 15-second timeout, and a timer aborts the
        /// whole request after 120 seconds; the same limit is also checked inside the loop.
        /// </summary>
        private static void DownloadZip(Uri uri, Stream output, Action<string> progress) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 15000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            Stopwatch clock = Stopwatch.StartNew();
            using (System.Threading.Timer timer = new System.Threading.Timer(delegate { request.Abort(); }, null, 120000, Timeout.Infinite))
            try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("服务器未返回 ZIP（HTTP " + (int)response.StatusCode + "，不接受重定向）。");
                long length = response.ContentLength;
                // A ContentLength of -1 means the size is unknown and passes here; the running cap
                // and the final check then apply instead.
                if (length == 0 || length > MaxZip) throw new IOException("ZIP 大小无效或超过 64 MiB。");
                using (Stream input = response.GetResponseStream()) {
                    byte[] buffer = new byte[1 << 16];
                    int read;
                    long next = 0;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                        // The cap is checked before each write, so the staged file never grows
                        // beyond 67,108,864 bytes.
                        if (output.Length + read > MaxZip) throw new IOException("ZIP 超过 64 MiB。");
                        if (clock.ElapsedMilliseconds >= 120000) throw new IOException("下载更新包超时。");
                        output.Write(buffer, 0, read);
                        // Progress is reported at most every 200 ms. Example: 33,554,432 of
                        // 67,108,864 bytes shows 50%, while with an unknown length 3,145,728 bytes
                        // shows 3072 KiB.
                        if (progress != null && clock.ElapsedMilliseconds >= next) {
                            long done = output.Length;
                            progress(length > 0 ? "正在下载签名更新包… " + (done * 100 / length) + "%"
                                     : "正在下载签名更新包… " + (done >> 10) + " KiB");
                            next = clock.ElapsedMilliseconds + 200;
                        }
                    }
                    // An empty body always fails; when the length is known, the body size must
                    // match it exactly.
                    if (output.Length == 0 || (length >= 0 && output.Length != length))
                        throw new IOException("ZIP 下载不完整。");
                    if (clock.ElapsedMilliseconds >= 120000) throw new IOException("下载更新包超时。");
                }
            } } catch (WebException ex) {
                // The error response is disposed, and both a timeout and an abort by the timer are
                // reported as a timeout IOException.
                if (ex.Response != null) ex.Response.Dispose();
                if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.RequestCanceled)
                    throw new IOException("下载更新包超时。", ex);
                throw;
            }
        }
        
        /// <summary>
        /// Counts from the stopwatch passed in, so all callers sharing one clock share one
        /// 30-second budget.
        /// </summary>
        private static void CheckTime(Stopwatch clock) { if (clock.ElapsedMilliseconds >= 30000) throw new IOException("校验或提取更新包超时。"); }

        /// <summary>
        /// Hashes the entire stream from position 0 and rewinds it to 0 afterwards so
        /// ProcessPayload can open it as an archive.
        /// </summary>
        private static void VerifyZip(Stream zip, UpdateDialog.Manifest manifest, Stopwatch clock) {
            if (zip.Length == 0 || zip.Length > MaxZip) throw new InvalidDataException("暂存 ZIP 大小无效。");
            zip.Position = 0;
            using (SHA256 sha = SHA256.Create()) {
                byte[] buffer = new byte[1 << 16]; int read;
                // The time budget is checked before each 64 KiB block is hashed.
                while ((read = zip.Read(buffer, 0, buffer.Length)) != 0) { CheckTime(clock); sha.TransformBlock(buffer, 0, read, buffer, 0); }
                sha.TransformFinalBlock(buffer, 0, 0);
                // The digest becomes 64 uppercase hex digits and is compared ordinally, so the
                // signed manifest must hold it in that exact form.
                if (BitConverter.ToString(sha.Hash).Replace("-", "") != manifest.Sha256)
                    throw new InvalidDataException("ZIP 的 SHA-256 与已签名的清单不一致。");
            }
            zip.Position = 0;
        }
        
        /// <summary>
        /// Requires exactly one entry with the fixed name, no directory or reparse attribute, and a
        /// declared size from 1 to 134,217,728 bytes. It then either writes or compares the
        /// decompressed bytes.
        /// </summary>
        private static void ProcessPayload(Stream zip, Stream payload, bool compare, Stopwatch clock) {
            // leaveOpen is true, so the caller's ZIP stream survives the archive and is disposed
            // by the caller.
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read, true)) {
                if (archive.Entries.Count != 1) throw new InvalidDataException("ZIP 必须只含一个 EXE 文件。");
                ZipArchiveEntry entry = archive.Entries[0];
                int attributes = ExternalAttributesProperty == null ? 0 : (int)ExternalAttributesProperty.GetValue(entry, null);
                // The high 16 bits hold a Unix mode; its file-type field must be either 0 (not
                // recorded) or 0x8000 (regular file).
                int typeBits = (attributes >> 16) & 0xF000;
                if (!string.Equals(entry.FullName, ZipEntryName, StringComparison.Ordinal)
                    || (attributes & (int)(FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0
                    || (typeBits != 0 && typeBits != 0x8000) || entry.Length <= 0 || entry.Length > MaxPayload)
                    throw new InvalidDataException("ZIP 必须只含根目录下的普通文件渣渣辉编辑器.exe，且解压后不超过 128 MiB。");
                // Compare mode first requires the staged payload length to equal the declared
                // entry size.
                if (compare && payload.Length != entry.Length) throw new InvalidDataException("暂存程序大小与 ZIP 条目不一致。");
                using (Stream input = entry.Open()) {
                    // old is allocated only in compare mode, to hold the same number of staged
                    // bytes read by Fill for each decompressed block.
                    byte[] buffer = new byte[1 << 16], old = compare ? new byte[buffer.Length] : null;
                    long total = 0; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                        CheckTime(clock); total += read;
                        // Stops as soon as decompression passes the declared size, instead of
                        // reading an oversized stream to the end.
                        if (total > entry.Length) throw new InvalidDataException("ZIP 条目解压后的大小超出声明值。");
                        if (compare) {
                            Fill(payload, old, read);
                            for (int i = 0; i < read; i++)
                                if (old[i] != buffer[i]) throw new InvalidDataException("暂存程序与 ZIP 条目内容不一致。");
                        } else payload.Write(buffer, 0, read);
                    }
                    CheckTime(clock);
                    // A short stream fails here, so the output always matches the declared length.
                    if (total != entry.Length) throw new InvalidDataException("ZIP 条目大小与声明值不一致。");
                }
            }
        }
        
        /// <summary>
        /// Loops because Read may return fewer bytes than requested; a premature end of stream
        /// raises EndOfStreamException.
        /// </summary>
        private static void Fill(Stream input, byte[] bytes, int length) {
            int offset = 0;
            while (offset < length) {
                int read = input.Read(bytes, offset, length - offset);
                if (read == 0) throw new EndOfStreamException("暂存文件不完整。");
                offset += read;
            }
        }
        
        /// <summary>
        /// Best effort: IOException, UnauthorizedAccessException and Win32Exception are swallowed,
        /// so a failed cleanup leaves the folder in place.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            try {
                // Deletes only the three known names while parent and stage are pinned;
                // Directory.Delete is not recursive, so any other file left in the folder makes
                // removal fail quietly.
                using (SafeHandle parentPin = PinDirectory(Path.GetDirectoryName(DirectoryPath))) {
                    using (SafeHandle stagePin = PinDirectory(DirectoryPath)) {
                        EnsurePrivateDirectory(DirectoryPath);
                        foreach (string name in new[] { ManifestName, PayloadName, ZipName }) {
                            string path = Path.Combine(DirectoryPath, name);
                            EnsureOrdinaryPath(path);
                            File.Delete(path);
                        }
                    }
                    // Runs after the stage pin is released, since that open handle would block
                    // removal; the privacy check is repeated just before the delete.
                    EnsurePrivateDirectory(DirectoryPath);
                    Directory.Delete(DirectoryPath);
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            catch (Win32Exception) { }
        }
    }
}
