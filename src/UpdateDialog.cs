/*
 * Runs the editor's online update check and the dialog that shows its result. UpdateState fetches
 * a JSON manifest on a worker thread, stores the latest outcome and raises Changed both when a
 * check starts and when it ends. The dialog subscribes and rebuilds its text and button states
 * from that shared state. ParseManifest and UpdateAddress validate the manifest and the addresses
 * before use, and FetchManifest caps the body at ManifestLimit bytes, with timeouts and no
 * redirects. A manifest whose signature is verified lets the dialog build an UpdatePackage, which
 * TakePreparedUpdate hands out after the dialog sets DialogResult to OK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MirScriptEditor
{
    sealed class UpdateDialog : Form
    {
        /// <summary>
        /// Comes in from outside through the dialog constructor, so one state can outlive a dialog.
        /// Latest, Trusted and Message are written only by CheckCoreAsync, and Checking is true
        /// exactly while a task is stored in _pending.
        /// </summary>
        internal sealed class UpdateState
        {
            internal Manifest Latest { get; private set; }
            /// <summary>
            /// True only when the fetched manifest is newer than CurrentVersion and
            /// UpdatePackage.IsTrusted accepted it. It is reset to false after any failed check.
            /// </summary>
            internal bool Trusted { get; private set; }
            internal string Message { get; private set; }
            internal bool Checking { get { return _pending != null; } }
            internal bool HasUpdate { get { return Latest != null && Latest.Version > CurrentVersion; } }
            readonly Func<Uri, Manifest> _fetch;
            Task _pending;
            internal event EventHandler Changed;

            /// <summary>
            /// Uses the real network fetch. The other overload accepts any function with the same
            /// shape.
            /// </summary>
            internal UpdateState() : this(FetchManifest) { }

            internal UpdateState(Func<Uri, Manifest> fetch)
            {
                _fetch = fetch;
            }

            void NotifyChanged()
            {
                if (Changed != null)
                    Changed(this, EventArgs.Empty);
            }

            /// <summary>
            /// Coalesces requests, so while a check runs every caller gets the same task and
            /// repeated clicks cannot start a second fetch. The notification lets listeners show
            /// the checking state at once.
            /// </summary>
            internal Task CheckAsync()
            {
                if (_pending != null)
                    return _pending;
                _pending = CheckCoreAsync();
                NotifyChanged();
                return _pending;
            }

            async Task CheckCoreAsync()
            {
                // Yielding first makes CheckCoreAsync hand its task back to CheckAsync before any
                // work runs, so the finally block that clears _pending always runs after CheckAsync
                // has stored it.
                await Task.Yield();
                try
                {
                    string address = ManifestAddress;
                    Tuple<Manifest, bool> result = await Task.Run(delegate
                    {
                        // Address validation happens inside the try, so a malformed configured
                        // address surfaces as a failure message instead of escaping CheckAsync.
                        // The && short-circuits, so IsTrusted is never called for a manifest that
                        // is not newer.
                        Manifest manifest = _fetch(UpdateAddress(address));
                        return Tuple.Create(manifest,
                            manifest.Version > UpdateDialog.CurrentVersion && UpdatePackage.IsTrusted(manifest));
                    });
                    // Runs after the await on the caller's synchronization context when there is
                    // one, so the property writes and the Changed event happen there and not on
                    // the pool thread.
                    Manifest latest = result.Item1;
                    Latest = latest;
                    Trusted = result.Item2;
                    Message = HasUpdate
                        ? "发现新版本：" + latest.Version
                        : "没有可用更新。当前版本：" + CurrentVersion + "，服务器版本：" + latest.Version;
                }
                catch (Exception ex)
                {
                    // Any failure clears the earlier result, so stale Latest or Trusted values
                    // cannot keep the download buttons enabled. Failures include a bad address, an
                    // HTTP error, an oversize body and a validation error.
                    Latest = null;
                    Trusted = false;
                    Message = "检查失败：" + ex.Message;
                }
                finally
                {
                    // Cleared before notifying, so listeners see Checking as false.
                    _pending = null;
                    NotifyChanged();
                }
            }
        }


        /// <summary>
        /// 32 KB is 32768. The same limit caps the HTTP body in bytes and the serializer's
        /// MaxJsonLength.
        /// </summary>
        internal const int ManifestLimit = 32 * 1024;
        internal static readonly Version CurrentVersion = typeof(UpdateDialog).Assembly.GetName().Version;
        // MIRSCRIPTEDITOR_UPDATE_URL points the check at another server, such as a local stand-in.
        static readonly string ManifestAddress = Environment.GetEnvironmentVariable("MIRSCRIPTEDITOR_UPDATE_URL") ?? "http://203.0.113.10:28888/editor/latest.json";
        readonly UpdateState _state;
        readonly TextBox _result;
        readonly Button _check, _download, _prepare, _close;
        /// <summary>
        /// Set only by RenderUpdate, when an update exists and no check is running. While it is
        /// null, both the browser button and its click handler do nothing.
        /// </summary>
        Uri _downloadUri;
        /// <summary>
        /// True while PrepareUpdateAsync awaits the download. It blocks re-entry, closing and every
        /// button.
        /// </summary>
        bool _downloading;
        /// <summary>
        /// Owned by the dialog until TakePreparedUpdate takes it. If it is never taken, it is
        /// disposed with the form.
        /// </summary>
        UpdatePackage _prepared;

        /// <summary>
        /// Keeps the parsed values beside the raw text they came from, including the whole JSON in
        /// RawJson. Sha256 is stored in upper case.
        /// </summary>
        internal sealed class Manifest
        {
            internal Version Version { get; private set; }
            internal Uri Url { get; private set; }
            internal string VersionText { get; private set; }
            internal string UrlText { get; private set; }
            internal string Notes { get; private set; }
            internal string Sha256 { get; private set; }
            internal string Signature { get; private set; }
            internal string RawJson { get; private set; }

            internal Manifest(Version version, Uri url, string versionText, string urlText,
                string notes, string sha256, string signature, string rawJson)
            {
                Version = version; Url = url; VersionText = versionText; UrlText = urlText;
                Notes = notes; Sha256 = sha256; Signature = signature; RawJson = rawJson;
            }
        }

        public UpdateDialog(UpdateState state)
        {
            _state = state;
            Text = "在线更新";
            ClientSize = new Size(584, 280);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            AssemblyInformationalVersionAttribute version = (AssemblyInformationalVersionAttribute)
                Attribute.GetCustomAttribute(typeof(UpdateDialog).Assembly,
                    typeof(AssemblyInformationalVersionAttribute));
            Controls.Add(new Label { Left = 14, Top = 13, AutoSize = true,
                Text = "当前版本：" + (version == null ? CurrentVersion.ToString()
                    : version.InformationalVersion) + "（" + CurrentVersion + "）" });
            _result = new TextBox { Left = 14, Top = 42, Width = 556, Height = 184, Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            _check = new Button { Left = 14, Top = 239, Width = 96, Text = "检查更新" };
            _download = new Button { Left = 120, Top = 239, Width = 130, Text = "在浏览器中下载", Enabled = false };
            _prepare = new Button { Left = 260, Top = 239, Width = 112, Text = "下载并更新", Enabled = false };
            _close = new Button { Left = 488, Top = 239, Width = 82, Text = "关闭", DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { _result, _check, _download, _prepare, _close });
            CancelButton = _close;
            // The Disposed handler removes this subscription, so a state that outlives the dialog
            // never calls into a disposed form.
            _state.Changed += RenderUpdate;
            Disposed += delegate
            {
                _state.Changed -= RenderUpdate;
                if (_prepared != null)
                    _prepared.Dispose();
                _prepared = null;
            };
            _check.Click += async delegate { await _state.CheckAsync(); };
            // The first render shows any result already stored in the shared state.
            RenderUpdate();
            _download.Click += delegate
            {
                if (_downloadUri == null)
                    return;
                try
                {
                    // Shell execution opens the URL in the default handler. Only http or https
                    // URIs reach this line, because ParseManifest passed the URL through
                    // UpdateAddress.
                    Process.Start(new ProcessStartInfo(_downloadUri.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "无法打开浏览器：" + ex.Message);
                }
            };
            _prepare.Click += async delegate { await PrepareUpdateAsync(); };
        }

        async Task PrepareUpdateAsync()
        {
            if (_downloading || !_prepare.Enabled)
                return;
            // The manifest is read once, so a later change to the state does not change which
            // package is downloaded.
            Manifest manifest = _state.Latest;
            _downloading = true;
            RenderUpdate();
            // Created on the UI thread, so reports from the worker are posted back here. Reports
            // that arrive after the download ends or the form is gone are dropped.
            Progress<string> progress = new Progress<string>(delegate (string message)
            {
                if (_downloading && !IsDisposed && !Disposing)
                    _result.Text = message;
            });
            try
            {
                UpdatePackage prepared = await Task.Run(delegate
                {
                    return UpdatePackage.Download(manifest, ((IProgress<string>)progress).Report);
                });
                // Cleared before closing, because OnFormClosing cancels every close while the flag
                // is set.
                _downloading = false;
                if (IsDisposed || Disposing)
                {
                    // No one can take the package once the form is gone, so it is released here.
                    prepared.Dispose();
                    return;
                }
                _prepared = prepared;
                // For a modal dialog this closes the form, and the caller can then call
                // TakePreparedUpdate.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                _downloading = false;
                // Restores the normal text and buttons first, so the failure line is appended
                // after the restored text and not replaced.
                RenderUpdate();
                if (!IsDisposed && !Disposing)
                    _result.AppendText("\r\n\r\n自动下载失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Cancels every close while a download runs, whether from the Close button, Esc or the
        /// title bar. Resetting DialogResult to None keeps ShowDialog from returning.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (_downloading)
            {
                e.Cancel = true;
                DialogResult = DialogResult.None;
            }
        }

        /// <summary>
        /// Transfers ownership to the caller, who must dispose the package. A second call returns
        /// null.
        /// </summary>
        internal UpdatePackage TakePreparedUpdate()
        {
            UpdatePackage result = _prepared;
            _prepared = null;
            return result;
        }

        /// <summary>
        /// The default parameters let it serve both as the Changed handler and as a direct call.
        /// </summary>
        void RenderUpdate(object sender = null, EventArgs e = null)
        {
            if (IsDisposed || Disposing)
                return;
            _close.Enabled = !_downloading;
            if (_downloading)
            {
                _check.Enabled = _download.Enabled = _prepare.Enabled = false;
                _result.Text = "正在准备签名更新…";
                return;
            }
            _check.Enabled = !_state.Checking;
            _downloadUri = !_state.Checking && _state.HasUpdate ? _state.Latest.Url : null;
            _download.Enabled = _downloadUri != null;
            // Automatic download needs a verified manifest as well. Without one, only the browser
            // link is offered.
            _prepare.Enabled = _download.Enabled && _state.Trusted;
            _result.Text = _state.Checking ? "正在检查更新…"
                : _state.Message ?? "启动时会检查一次更新，也可以在这里手动检查。";
            if (_downloadUri != null)
            {
                Manifest latest = _state.Latest;
                // Warns when either the package URL or the manifest address is plain HTTP.
                // UpdateAddress cannot throw here, because a bad ManifestAddress makes every check
                // fail before Latest is set.
                string securityNotice = _downloadUri.Scheme == Uri.UriSchemeHttp
                    || UpdateAddress(ManifestAddress).Scheme == Uri.UriSchemeHttp
                    ? "\r\n\r\n此次更新使用 HTTP，清单或安装包可能被篡改。请从可信渠道确认文件及摘要后再安装。"
                    : "";
                _result.AppendText("\r\n" + latest.Notes + "\r\n\r\nZIP 的 SHA-256（请在下载后核对）：\r\n"
                    + latest.Sha256 + securityNotice + (_state.Trusted
                        ? "\r\n\r\n清单签名已验证。请先保存文档，再选择‘下载并更新’。"
                        : "\r\n\r\n没有可验证的清单签名，仅可使用浏览器下载。")
                    + "\r\n\r\n浏览器下载不会自动校验。安装前请保存文档、退出编辑器，仅替换 EXE，"
                    + "保留 conf.ini。");
            }
        }

        static Uri UpdateAddress(string value)
        {
            Uri uri;
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0
                || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || uri.Host.Length == 0 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
                throw new FormatException("请输入不含账号和片段的完整 HTTP 或 HTTPS 地址。");
            return uri;
        }

        /// <summary>
        /// A top-level value that is not an object leaves data null, and a field that is not a
        /// string becomes null through as. Either case ends at the version check. RecursionLimit 8
        /// limits nesting depth.
        /// </summary>
        internal static Manifest ParseManifest(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = ManifestLimit;
            serializer.RecursionLimit = 8;
            Dictionary<string, object> data = serializer.DeserializeObject(json) as Dictionary<string, object>;
            object value;
            string versionText = data != null && data.TryGetValue("version", out value)
                ? value as string : null;
            string urlText = data != null && data.TryGetValue("url", out value)
                ? value as string : null;
            string sha256 = data != null && data.TryGetValue("sha256", out value)
                ? value as string : null;
            string notes = data != null && data.TryGetValue("notes", out value)
                ? value as string : null;
            string signature = data != null && data.TryGetValue("signature", out value)
                ? value as string : null;
            Version version;
            // Requires exactly four numeric parts: "2.7.0" fails the pattern and \z rejects a
            // trailing newline. TryParse still rejects parts too large for an int.
            if (versionText == null || !Regex.IsMatch(versionText, @"\A[0-9]+(?:\.[0-9]+){3}\z")
                || !Version.TryParse(versionText, out version))
                throw new FormatException("更新清单中的 version 应为四段数字，例如 2.7.0.0。");
            Uri packageUri = UpdateAddress(urlText);
            if (!packageUri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("更新包地址必须指向 ZIP 文件。");
            if (sha256 == null || !Regex.IsMatch(sha256, @"\A[0-9a-fA-F]{64}\z"))
                throw new FormatException("更新清单中的 sha256 必须是 ZIP 的 64 位十六进制摘要。");
            if (notes == null || notes.Length > 4000)
                throw new FormatException("更新清单中的 notes 必须是最多 4000 字符的文本。");
            // The signature is not validated here and may be null.
            return new Manifest(version, packageUri, versionText, urlText, notes,
                sha256.ToUpperInvariant(), signature, json);
        }

        /// <summary>
        /// Validates the URI again before use. Timeout bounds GetResponse, ReadWriteTimeout bounds
        /// each read, and the watchdog aborts the whole request after 10 seconds.
        /// </summary>
        static Manifest FetchManifest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UpdateAddress(uri.AbsoluteUri));
            request.Method = "GET";
            request.Accept = "application/json";
            // With redirects off, a 3xx reply is rejected by the status check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (System.Threading.Timer watchdog = new System.Threading.Timer(delegate { request.Abort(); }, null, 10000, Timeout.Infinite))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                            throw new IOException("服务器未返回清单（HTTP " + (int)response.StatusCode + "，不接受重定向）。");
                        if (response.ContentType.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new IOException("更新地址返回了网页。请让服务器在请求 application/json 时直接返回更新清单。");
                        // ContentLength is -1 when the server omits it, so the read loop's check
                        // is the binding cap.
                        if (response.ContentLength > ManifestLimit)
                            throw new IOException("更新清单超过 32 KB。");
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream body = new MemoryStream())
                        {
                            byte[] buffer = new byte[4096];
                            int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                // For example, 30720 bytes stored plus a 4096-byte read gives
                                // 34816, which exceeds 32768 and throws before the write.
                                if (body.Length + count > ManifestLimit)
                                    throw new IOException("更新清单超过 32 KB。");
                                body.Write(buffer, 0, count);
                            }
                            // The strict decoder throws on invalid UTF-8. A leading byte-order
                            // mark survives GetString, so it is trimmed.
                            return ParseManifest(new UTF8Encoding(false, true).GetString(body.ToArray()).TrimStart('\uFEFF'));
                        }
                    }
                }
                catch (WebException ex)
                {
                    // An error reply still holds a connection, so it is disposed before the
                    // exception is mapped.
                    if (ex.Response != null)
                        ex.Response.Dispose();
                    // The watchdog's Abort appears as RequestCanceled, so it gets the same timeout
                    // message.
                    if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.RequestCanceled)
                        throw new IOException("请求更新清单超时。", ex);
                    throw;
                }
            }
        }

    }
}
