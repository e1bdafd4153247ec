/*
 * Checks a remote JSON manifest for a newer Windows installer, downloads it into a new folder
 * while checking its size and SHA-256 digest, and drives these steps from a small right-to-left
 * dialog; it also validates label-printing requests and tracks a single label-preview navigation.
 * UpdateDialog.Check calls UpdateClient.CheckAsync, which reads the manifest, decodes it with
 * DecodeManifest and turns it into an UpdateRelease with Parse. UpdateDialog.RunAction then calls
 * DownloadAsync, which lets StoreAsync own the files, streams the body through CopyVerifiedAsync
 * and re-reads the result with Verify. Only after that does the dialog hand the installer path to
 * its install delegate. The dialog fields release, installer, working and cancellation carry state
 * between these calls, and LabelPreviewNavigation expects Start before Complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace PelvoTor
{
    /// <summary>
    /// Describes one installer release as built by UpdateClient.Parse; UpdateClient.Validate
    /// re-checks every field before any download or file check uses it.
    /// </summary>
    internal sealed class UpdateRelease
    {
        public Version Version { get; private set; }
        public string VersionText { get; private set; }
        public string FileName { get; private set; }
        public Uri DownloadUrl { get; private set; }
        public string Sha256 { get; private set; }
        public long Bytes { get; private set; }
        public int SyncProtocol { get; private set; }
        internal UpdateRelease(Version version, string text, string file,
            Uri url, string sha, long bytes, int protocol)
        {
            Version = version;
            VersionText = text;
            FileName = file;
            DownloadUrl = url;
            Sha256 = sha;
            Bytes = bytes;
            SyncProtocol = protocol;
        }
        public bool IsNewerThan(Version installed)
        {
            if (installed == null) throw new ArgumentNullException("installed");
            return Version.CompareTo(new Version(
                installed.Major, installed.Minor, Math.Max(0, installed.Build))) > 0;
        }
    }

    internal sealed class UpdateClient
    {
        /// <summary>
        /// Caps the manifest size at 64 KiB. The same value also sets the copy buffer size and the
        /// file-stream buffer size.
        /// </summary>
        internal const int ManifestLimit = 64 * 1024;
        /// <summary>
        /// Upper bound of 500 MiB on the declared installer size that Parse accepts.
        /// </summary>
        internal const long MaximumInstallerBytes = 500L * 1024L * 1024L;
        /// <summary>
        /// An environment variable can override this base address. The manifest address and every
        /// download address are resolved against it.
        /// </summary>
        private static readonly Uri Origin = new Uri(Environment.GetEnvironmentVariable("PELVOTOR_UPDATE_ORIGIN") ?? "https://accounting.panel-dortavio.example/");
        private static readonly Uri ManifestUri = new Uri(
            Origin, "downloads/latest.json");
        /// <summary>
        /// Accepts exactly three dot-separated decimal parts without leading zeros. Example:
        /// "2.10.0" matches, but "2.01.0" and "2.1" do not.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(
            @"\A(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits, the hex length of a SHA-256 digest.
        /// </summary>
        private static readonly Regex HashPattern = new Regex(
            @"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A missing key, a null value and a non-string value all lead to the same manifest error.
        /// </summary>
        private static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || !(value is string))
                throw InvalidManifest();
            return (string)value;
        }
        /// <summary>
        /// Accepts only a boxed int or long. Any other type, or a missing key, is rejected.
        /// </summary>
        private static long Integer(Dictionary<string, object> values, string name)
        {
            object value;
            if (!values.TryGetValue(name, out value)) throw InvalidManifest();
            if (value is int) return (int)value;
            if (value is long) return (long)value;
            throw InvalidManifest();
        }
        /// <summary>
        /// Every manifest failure produces this one exception, so callers see the same message
        /// whichever field failed.
        /// </summary>
        private static InvalidDataException InvalidManifest()
        {
            return new InvalidDataException(
                "اطلاعات نسخهٔ جدید معتبر نیست. دوباره بررسی کنید.");
        }
        /// <summary>
        /// Accepts a manifest only when each dependent field equals what the version implies.
        /// Example: version "3.2.1" requires the file name built from "3.2.1" with the fixed prefix
        /// and "-x64.exe", and a url of "/downloads/" plus that name. The download address is
        /// always resolved against Origin rather than taken from the manifest as a whole.
        /// </summary>
        public static UpdateRelease Parse(Dictionary<string, object> values)
        {
            if (values == null) throw InvalidManifest();
            string text = Text(values, "version");
            Version version;
            // The length cap is checked before the regex runs; Version.TryParse then produces the
            // typed value.
            if (text.Length > 32 || !VersionPattern.IsMatch(text)
                || !Version.TryParse(text, out version))
                throw InvalidManifest();
            if (Text(values, "platform") != "windows-x64") throw InvalidManifest();
            string file = "PelvoTor-Setup-" + text + "-x64.exe";
            if (Text(values, "file") != file) throw InvalidManifest();
            string url = "/downloads/" + file;
            if (Text(values, "url") != url) throw InvalidManifest();
            string hash = Text(values, "sha256");
            if (!HashPattern.IsMatch(hash)) throw InvalidManifest();
            long bytes = Integer(values, "bytes");
            long protocol = Integer(values, "syncProtocol");
            // Protocol is read as a long, so a value above int.MaxValue is rejected here instead
            // of being wrapped by the cast below.
            if (bytes < 1 || bytes > MaximumInstallerBytes
                || protocol < 1 || protocol > int.MaxValue) throw InvalidManifest();
            // The hash is lowercased so it compares equal to the lowercase output of Hex.
            return new UpdateRelease(version, text, file, new Uri(Origin, url),
                hash.ToLowerInvariant(), bytes, (int)protocol);
        }
        private static void Validate(UpdateRelease release)
        {
            if (release == null) throw new ArgumentNullException("release");
            UpdateRelease validated = Parse(new Dictionary<string, object> {
                { "version", release.VersionText },
                { "platform", "windows-x64" },
                { "file", release.FileName },
                { "url", release.DownloadUrl == null ? null : release.DownloadUrl.PathAndQuery },
                { "sha256", release.Sha256 },
                { "bytes", release.Bytes },
                { "syncProtocol", release.SyncProtocol } });
            if (release.DownloadUrl == null
                || release.DownloadUrl.AbsoluteUri != validated.DownloadUrl.AbsoluteUri
                || release.Version == null || release.Version != validated.Version)
                throw InvalidManifest();
        }
        /// <summary>
        /// Builds a GET request with no redirects, no decompression and no credentials. The Accept
        /// header depends on whether the address is the manifest address.
        /// </summary>
        private static HttpWebRequest Request(Uri address)
        {
            // Lets the operating system pick the TLS versions. This is a process-wide setting and
            // is re-applied on each call.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "GET";
            // With redirects off, the response must come from the requested address;
            // ValidateResponse then requires status 200 and an unchanged ResponseUri.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.UseDefaultCredentials = false;
            request.Credentials = null;
            request.PreAuthenticate = false;
            // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each stream
            // operation. The cancellation tokens in the callers add outer deadlines on top.
            request.Timeout = 45_000;
            request.ReadWriteTimeout = 60_000;
            request.UserAgent = "PelvoTor-Updater/1";
            request.Accept = address == ManifestUri
                ? "application/json" : "application/octet-stream";
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request;
        }
        /// <summary>
        /// Requires status 200, a final URI equal to the expected one, and no content encoding
        /// other than identity. ContentLength is -1 when the server sends none, so the size check
        /// applies only when a length is declared. The byte count is enforced again while
        /// streaming.
        /// </summary>
        private static void ValidateResponse(HttpWebResponse response, Uri expected,
            long? exactBytes)
        {
            if (response.StatusCode != HttpStatusCode.OK
                || response.ResponseUri.AbsoluteUri != expected.AbsoluteUri
                || (!string.IsNullOrEmpty(response.ContentEncoding)
                    && response.ContentEncoding != "identity"))
                throw new InvalidDataException(
                    "پاسخ سرور به‌روزرسانی معتبر نیست.");
            if (exactBytes.HasValue && response.ContentLength >= 0
                && response.ContentLength != exactBytes.Value)
                throw new InvalidDataException(
                    "اندازهٔ فایل به‌روزرسانی با نسخهٔ اعلام‌شده متفاوت است.");
        }
        /// <summary>
        /// With throwOnInvalid set, malformed UTF-8 throws instead of being replaced. JSON that is
        /// not an object, such as an array, comes back as null through "as", and Parse then rejects
        /// that null.
        /// </summary>
        internal static Dictionary<string, object> DecodeManifest(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > ManifestLimit)
                throw InvalidManifest();
            string text = new UTF8Encoding(false, true).GetString(bytes);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = ManifestLimit;
            serializer.RecursionLimit = 16;
            return serializer.DeserializeObject(text) as Dictionary<string, object>;
        }
        /// <summary>
        /// Downloads and parses the manifest under a 45-second deadline that is linked to the
        /// caller's token.
        /// </summary>
        public async Task<UpdateRelease> CheckAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HttpWebRequest request = Request(ManifestUri);
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken))
            using (deadline.Token.Register(request.Abort))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(45));
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)(await request.GetResponseAsync().ConfigureAwait(false)))
                    {
                        ValidateResponse(response, ManifestUri, null);
                        // Rejects a declared oversize body early. The loop below still enforces
                        // the limit when no length is sent.
                        if (response.ContentLength > ManifestLimit)
                            throw InvalidManifest();
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192];
                            int read;
                            // Each read asks for at most the limit plus one minus the bytes
                            // already held. Example: with 65,536 bytes stored, the next read asks
                            // for 1 byte; if that byte arrives, the length becomes 65,537 and the
                            // check below throws. The count never reaches 0 because exceeding the
                            // limit always throws first.
                            while ((read = await stream.ReadAsync(buffer, 0,
                                Math.Min(buffer.Length,
                                    ManifestLimit + 1 - (int)memory.Length), deadline.Token)
                                .ConfigureAwait(false)) > 0)
                            {
                                memory.Write(buffer, 0, read);
                                if (memory.Length > ManifestLimit) throw InvalidManifest();
                            }
                            // Prevents a body whose read ended after the deadline fired from being
                            // parsed.
                            deadline.Token.ThrowIfCancellationRequested();
                            return Parse(DecodeManifest(memory.ToArray()));
                        }
                    }
                }
                catch (Exception exception) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("بررسی نسخه لغو شد.",
                        exception, cancellationToken);
                }
                catch (Exception exception) when (deadline.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "زمان دریافت اطلاعات نسخه به پایان رسید. دوباره تلاش کنید.",
                        exception);
                }
            }
        }
        /// <summary>
        /// Validates the release, then lets StoreAsync handle the file placement and passes in the
        /// network copy as a callback.
        /// </summary>
        public async Task<string> DownloadAsync(UpdateRelease release, string folder,
            IProgress<int> progress, CancellationToken cancellationToken)
        {
            Validate(release);
            return await StoreAsync(release, folder, async (output, token) =>
            {
                HttpWebRequest request = Request(release.DownloadUrl);
                // The total source caps the whole download at 30 minutes. The idle source is
                // linked to it and is the one that aborts the request, so either deadline firing
                // aborts it.
                using (CancellationTokenSource totalDeadline = CancellationTokenSource
                    .CreateLinkedTokenSource(token))
                using (CancellationTokenSource idleDeadline = CancellationTokenSource
                    .CreateLinkedTokenSource(totalDeadline.Token))
                using (idleDeadline.Token.Register(request.Abort))
                {
                    totalDeadline.CancelAfter(TimeSpan.FromMinutes(30));
                    // Allows 45 seconds to receive the response. After that, beforeRead resets the
                    // idle deadline to 60 seconds before each read, so it fires only when a single
                    // read stalls. CancelAfter replaces any earlier timer.
                    idleDeadline.CancelAfter(TimeSpan.FromSeconds(45));
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)(await request
                            .GetResponseAsync().ConfigureAwait(false)))
                        {
                            ValidateResponse(response, release.DownloadUrl, release.Bytes);
                            using (Stream input = response.GetResponseStream())
                                await CopyVerifiedAsync(release, input, output,
                                    progress, idleDeadline.Token, () => idleDeadline
                                        .CancelAfter(TimeSpan.FromSeconds(60)))
                                    .ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception) when (token.IsCancellationRequested)
                    {
                        throw new OperationCanceledException("دریافت نسخه لغو شد.",
                            exception, token);
                    }
                    catch (Exception exception) when (idleDeadline.IsCancellationRequested
                        || totalDeadline.IsCancellationRequested)
                    {
                        throw new TimeoutException(
                            "دریافت نسخه متوقف شد. اتصال اینترنت را بررسی و دوباره تلاش کنید.",
                            exception);
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Copies input to output until a read returns 0, counting and hashing each block. The
        /// final length and the digest must both match the release.
        /// </summary>
        internal static async Task CopyVerifiedAsync(UpdateRelease release, Stream input,
            Stream output, IProgress<int> progress, CancellationToken token,
            Action beforeRead = null)
        {
            Validate(release);
            // One 64 KiB buffer is used for both hashing and writing.
            byte[] buffer = new byte[ManifestLimit];
            long bytes = 0;
            int lastProgress = -1;
            using (SHA256 hash = SHA256.Create())
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (beforeRead != null) beforeRead();
                    int read = await input.ReadAsync(buffer, 0, buffer.Length,
                        token).ConfigureAwait(false);
                    if (read == 0) break;
                    bytes += read;
                    // The overrun check runs before hashing or writing, so no byte past the
                    // declared size reaches the output.
                    if (bytes > release.Bytes)
                        throw new InvalidDataException(
                            "اندازهٔ فایل دریافتی بیشتر از مقدار اعلام‌شده است.");
                    // Passing the same array as the output buffer leaves its content unchanged;
                    // only the hash state is updated.
                    hash.TransformBlock(buffer, 0, read, buffer, 0);
                    await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                    // Example: 5,000,000 of 20,000,000 bytes gives 25. Validate guarantees that
                    // Bytes is at least 1, and progress is reported only when the integer percent
                    // changes.
                    int percent = (int)(bytes * 100 / release.Bytes);
                    if (percent != lastProgress)
                    {
                        lastProgress = percent;
                        if (progress != null) progress.Report(percent);
                    }
                }
                token.ThrowIfCancellationRequested();
                // An empty final block closes the hash. The total length and the lowercase hex
                // digest must then both equal the release values.
                hash.TransformFinalBlock(new byte[0], 0, 0);
                if (bytes != release.Bytes || Hex(hash.Hash) != release.Sha256)
                    throw new InvalidDataException(
                        "فایل به‌روزرسانی کامل یا معتبر نیست. دوباره دریافت کنید.");
            }
        }
        /// <summary>
        /// Writes into a new randomly named subfolder of folder and returns the final path only
        /// after the file has been re-read from disk and verified. On any failure it removes the
        /// partial file, the moved file and the empty subfolder, then rethrows the original
        /// exception.
        /// </summary>
        internal static async Task<string> StoreAsync(UpdateRelease release, string folder,
            Func<Stream, CancellationToken, Task> copy, CancellationToken token)
        {
            Validate(release);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("پوشهٔ دریافت مشخص نشده است.", "folder");
            string root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
            // Rejects a download root that is itself a reparse point, such as a symbolic link or a
            // junction.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("پوشهٔ دریافت نباید پیوند باشد.");
            // The GUID in "N" format is 32 hex digits without dashes, giving a fresh folder name
            // on each call.
            string directory = Path.Combine(root,
                "dortavio-update-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(directory))
                throw new IOException("پوشهٔ دریافت از قبل وجود دارد.");
            Directory.CreateDirectory(directory);
            // The partial file has its own random name, so incomplete data never appears under the
            // installer's file name.
            string temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
            string final = Path.Combine(directory, release.FileName);
            bool moved = false;
            try
            {
                // CreateNew fails if the file already exists, and FileShare.None blocks other
                // openers while writing. The last argument enables asynchronous I/O for the
                // WriteAsync calls.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, ManifestLimit, true))
                {
                    await copy(output, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Flush(true) forces the written data to disk before the move and the re-read.
                    output.Flush(true);
                }
                token.ThrowIfCancellationRequested();
                File.Move(temporary, final);
                // Set only after the move, so the cleanup deletes the final file only when this
                // call created it.
                moved = true;
                // Re-reads the moved file, so the returned path refers to bytes whose length and
                // hash match on disk.
                Verify(release, final);
                token.ThrowIfCancellationRequested();
                return final;
            }
            catch
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                try { if (moved && File.Exists(final)) File.Delete(final); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // A non-recursive delete succeeds only if the folder is empty. Cleanup errors are
                // swallowed so that the rethrow below surfaces the original exception.
                try { Directory.Delete(directory, false); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
        }
        /// <summary>
        /// Turns BitConverter output such as "AB-CD" into "abcd".
        /// </summary>
        private static string Hex(byte[] value)
        {
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The file name must equal FileName exactly, and the path must not be a reparse point. The
        /// size and SHA-256 digest must then match the release. GetAttributes throws if the file is
        /// missing.
        /// </summary>
        public static void Verify(UpdateRelease release, string path)
        {
            Validate(release);
            if (string.IsNullOrWhiteSpace(path)
                || Path.GetFileName(path) != release.FileName
                || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("مسیر فایل به‌روزرسانی معتبر نیست.");
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            using (SHA256 hash = SHA256.Create())
            {
                if (stream.Length != release.Bytes
                    || Hex(hash.ComputeHash(stream)) != release.Sha256)
                    throw new InvalidDataException(
                        "فایل به‌روزرسانی تغییر کرده یا ناقص است. دوباره دریافت کنید.");
            }
        }
    }

    /// <summary>
    /// The dialog has three phases chosen by its fields. With no release, the action button checks
    /// for updates; with a release but no installer, it downloads; with an installer path, it calls
    /// the install delegate. The working flag covers a check or download, and the installing flag
    /// covers the install call.
    /// </summary>
    internal sealed class UpdateDialog : Form
    {
        private readonly string folder;
        /// <summary>
        /// Receives the release and the verified installer path, and returns true when the
        /// installer launched; the dialog then closes.
        /// </summary>
        private readonly Func<UpdateRelease, string, Task<bool>> install;
        private readonly Label description = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button action = new Button();
        private readonly Button cancel = new Button();
        private readonly UpdateClient client = new UpdateClient();
        /// <summary>
        /// Exists only while a check or download runs. The cancel button and FormClosing both
        /// cancel it.
        /// </summary>
        private CancellationTokenSource cancellation;
        private UpdateRelease release;
        private string installer;
        private bool working;
        private bool installing;
        /// <summary>
        /// Records a close requested during work. The finally blocks call Close once the work ends.
        /// </summary>
        private bool closeRequested;
        internal UpdateDialog(string folder,
            Func<UpdateRelease, string, Task<bool>> install)
        {
            this.folder = folder;
            this.install = install;
            Text = "به‌روزرسانی حسابداری norvolix";
            Size = new Size(560, 330);
            MinimumSize = new Size(480, 300);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            description.Dock = DockStyle.Fill;
            description.Padding = new Padding(22);
            description.TextAlign = ContentAlignment.MiddleRight;
            progress.Dock = DockStyle.Bottom;
            progress.Height = 20;
            progress.Visible = false;
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Bottom;
            actions.Height = 65;
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.Padding = new Padding(12);
            action.AutoSize = cancel.AutoSize = true;
            cancel.Text = "بستن";
            // While working, the button requests cancellation instead of closing the form.
            cancel.Click += (sender, e) =>
            {
                if (working) { if (cancellation != null) cancellation.Cancel(); }
                else Close();
            };
            action.Click += async (sender, e) => await RunAction();
            actions.Controls.Add(action);
            actions.Controls.Add(cancel);
            Controls.Add(description);
            Controls.Add(progress);
            Controls.Add(actions);
            Shown += async (sender, e) => await Check();
            // During an install, closing is refused. During a check or download, the work is
            // cancelled and the close is recorded so the finishing code can close the form.
            FormClosing += (sender, e) =>
            {
                if (installing) e.Cancel = true;
                else if (working)
                {
                    e.Cancel = true;
                    closeRequested = true;
                    if (cancellation != null) cancellation.Cancel();
                }
            };
        }
        /// <summary>
        /// The cancel button stays enabled while working so it can cancel, but is disabled during
        /// an install.
        /// </summary>
        private void Busy(bool value)
        {
            working = value;
            action.Enabled = !value;
            cancel.Enabled = !installing;
            cancel.Text = value ? "لغو" : "بستن";
        }
        private async Task Check()
        {
            // Ignores repeated triggers while work is running.
            if (working) return;
            cancellation = new CancellationTokenSource();
            Busy(true);
            action.Text = "بررسی دوباره";
            progress.Visible = false;
            // ToString(3) shows major.minor.build.
            description.Text = "نسخهٔ فعلی: " +
                Assembly.GetExecutingAssembly().GetName().Version.ToString(3) +
                "\n\nدر حال بررسی نسخهٔ جدید…";
            try
            {
                release = await client.CheckAsync(cancellation.Token);
                // A release that is not newer is cleared, so the action button runs a check again.
                if (!release.IsNewerThan(Assembly.GetExecutingAssembly().GetName().Version))
                {
                    release = null;
                    description.Text = "آخرین نسخهٔ برنامه روی این رایانه نصب است.";
                    return;
                }
                // Shows the size in whole MiB, rounded up. Example: 52,428,801 bytes gives
                // 50.0000009, shown as 51.
                description.Text = "نسخهٔ " + release.VersionText + " آماده است." +
                    "\nحجم دانلود: " + Math.Ceiling(release.Bytes / 1048576.0)
                        .ToString(CultureInfo.InvariantCulture) +
                    " مگابایت" +
                    "\n\nفایل از سایت حسابداری norvolix دریافت و پیش از اجرا بررسی می‌شود. دانلود، اطلاعات حسابداری را تغییر نمی‌دهد.";
                action.Text = "دریافت نسخهٔ جدید";
            }
            catch (OperationCanceledException)
            {
                description.Text = "بررسی لغو شد؛ می‌توانی دوباره تلاش کنی.";
            }
            catch (Exception)
            {
                description.Text = "بررسی نسخه انجام نشد. اتصال اینترنت را بررسی کن و دوباره تلاش کن.\nنسخهٔ فعلی قابل استفاده است.";
                release = null;
            }
            finally
            {
                Busy(false);
                cancellation.Dispose();
                cancellation = null;
                if (closeRequested) Close();
            }
        }
        private async Task RunAction()
        {
            if (working) return;
            if (release == null) { await Check(); return; }
            if (installer != null)
            {
                // Set before Busy so that Busy disables the cancel button for the whole install.
                installing = true;
                Busy(true);
                description.Text = "در حال بررسی فرم‌های باز، بستن امن حسابداری و تهیهٔ پشتیبان…";
                bool launched = false;
                try
                {
                    launched = await install(release, installer);
                }
                catch (Exception)
                {
                    MessageBox.Show(this,
                        "نصب شروع نشد؛ اطلاعات حسابداری حفظ شده است. دوباره تلاش کن.",
                        Text);
                }
                finally
                {
                    // Cleared before the Close below; otherwise FormClosing would cancel that
                    // close.
                    installing = false;
                    Busy(false);
                }
                // If the installer did not launch, the installer path is kept, so the next click
                // retries the install without downloading again.
                if (launched) Close();
                else description.Text =
                    "فایل نسخهٔ جدید آماده است. پس از برطرف‌کردن پیام نمایش‌داده‌شده، نصب را دوباره شروع کن.";
                return;
            }
            cancellation = new CancellationTokenSource();
            Busy(true);
            progress.Visible = true;
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = 0;
            try
            {
                // Captures the release so the progress text always names the version this download
                // started with.
                UpdateRelease current = release;
                // Progress created on the UI thread delivers its callbacks there. The IsDisposed
                // check ignores reports that arrive after the form is gone, and the value is
                // clamped to the bar's 0 to 100 range.
                installer = await client.DownloadAsync(current, folder,
                    new Progress<int>(percent =>
                    {
                        if (IsDisposed) return;
                        progress.Value = Math.Max(0, Math.Min(100, percent));
                        description.Text = "دریافت نسخهٔ " + current.VersionText + " · " +
                            percent.ToString(CultureInfo.InvariantCulture) +
                            "٪\n\nمی‌توانی دانلود را لغو کنی؛ نسخهٔ فعلی تغییر نمی‌کند.";
                    }), cancellation.Token);
                progress.Value = 100;
                action.Text = "شروع نصب نسخهٔ جدید";
                description.Text = "دانلود کامل شد و سلامت فایل تأیید شد." +
                    "\n\nپیش از نصب، فرم‌های باز و فاکتور ناتمام را تکمیل یا به پیش‌فاکتور تبدیل کن. برنامه پس از تهیهٔ پشتیبان بسته می‌شود و نصب‌کننده باز می‌شود." +
                    "\nحساب کاربری، اطلاعات و اتصال قبلی حفظ می‌شوند.";
            }
            catch (OperationCanceledException)
            {
                description.Text = "دانلود لغو شد. برای دریافت دوباره، دکمه را بزن.";
            }
            catch (Exception)
            {
                description.Text = "دانلود یا بررسی فایل کامل نشد. اینترنت و فضای خالی رایانه را بررسی کن و دوباره تلاش کن.\nهیچ فایل ناقصی اجرا نشد.";
            }
            finally
            {
                Busy(false);
                cancellation.Dispose();
                cancellation = null;
                if (closeRequested) Close();
            }
        }
    }

    /// <summary>
    /// Holds a validated label print request. The 25.4 conversions show that Width (the paper
    /// width), Height and LabelWidth are in millimetres.
    /// </summary>
    internal sealed class LabelPrintJob
    {
        public string Id; public string Html;
        public double Width, Height, LabelWidth, Gap, Left, Right;
        public int Columns, Rows, Copies;
        /// <summary>
        /// Divides by 25.4 millimetres per inch. Example: 101.6 becomes 4.
        /// </summary>
        public double WidthInches { get { return Width / 25.4; } }
        public double HeightInches { get { return Height / 25.4; } }
        /// <summary>
        /// Accepts any boxed numeric type a JSON decoder may produce, then rejects NaN and
        /// infinity.
        /// </summary>
        private static double Number(IDictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item)
                || !(item is int || item is long || item is double || item is decimal))
                throw new ArgumentException("Invalid label geometry");
            double result = Convert.ToDouble(item, CultureInfo.InvariantCulture);
            if (double.IsNaN(result) || double.IsInfinity(result)) throw new ArgumentException("Invalid label geometry");
            return result;
        }
        /// <summary>
        /// Allows 0.001 of rounding error in floating-point sums.
        /// </summary>
        private static bool Near(double a, double b) { return Math.Abs(a - b) < 1e-3; }
        /// <summary>
        /// Returns the id only when it is exactly 32 lowercase hex digits; otherwise it returns
        /// null instead of throwing.
        /// </summary>
        public static string RequestId(IDictionary<string, object> value)
        {
            object item;
            if (value == null || !value.TryGetValue("id", out item) || !(item is string)
                || !Regex.IsMatch((string)item, @"\A[0-9a-f]{32}\z")) return null;
            return (string)item;
        }
        public static LabelPrintJob Parse(IDictionary<string, object> value)
        {
            string id = RequestId(value);
            // Exactly 12 keys are required: id, action, html and the nine numeric fields read
            // below. Any extra key therefore fails the count.
            if (id == null || value.Count != 12 || !object.Equals(value["action"], "print-labels"))
                throw new ArgumentException("Invalid label request");
            LabelPrintJob result = new LabelPrintJob { Id = id, Html = value["html"] as string,
                Width = Number(value, "paperWidth"), Height = Number(value, "height"),
                LabelWidth = Number(value, "width"), Gap = Number(value, "gapX"),
                Left = Number(value, "marginLeft"), Right = Number(value, "marginRight") };
            // Read as doubles and checked to be whole numbers before the int casts below.
            double columns = Number(value, "columns"), rows = Number(value, "rows"), copies = Number(value, "copies");
            // The paper width must equal the labels, the gaps and both margins combined. Example:
            // 2 columns of 40 with a gap of 3 and margins of 2 and 2 give 80 + 3 + 4 = 87. Copies
            // must lie in ((rows-2)*columns, rows*columns]; for example, 5 copies on 2 columns
            // accept 3 or 4 rows.
            if (columns != Math.Floor(columns) || columns < 1 || columns > 6
                || rows != Math.Floor(rows) || rows < 1 || rows > 100
                || copies != Math.Floor(copies) || copies < 1 || copies > 100
                || result.Width < 30 || result.Width > 320 || result.Height < 20 || result.Height > 100
                || result.LabelWidth < 30 || result.LabelWidth > 120 || result.Gap < 0 || result.Gap > 20
                || result.Left < 0 || result.Right < 0
                || !Near(result.Width, columns * result.LabelWidth + (columns - 1) * result.Gap + result.Left + result.Right)
                || copies > rows * columns || copies <= (rows - 2) * columns)
                throw new ArgumentException("Invalid label geometry");
            result.Columns = (int)columns; result.Rows = (int)rows; result.Copies = (int)copies;
            // The HTML must be non-empty, at most 1,600,000 UTF-8 bytes, start with the doctype,
            // and contain no opening script, iframe, object, embed or base tag.
            if (string.IsNullOrEmpty(result.Html) || Encoding.UTF8.GetByteCount(result.Html) > 1600000
                || !result.Html.StartsWith("<!doctype html>", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(result.Html, @"<(script|iframe|object|embed|base)\b", RegexOptions.IgnoreCase))
                throw new ArgumentException("Invalid label document");
            return result;
        }
    }
    /// <summary>
    /// Accepts one navigation to a fixed preview address and reports its outcome once.
    /// </summary>
    internal sealed class LabelPreviewNavigation
    {
        public readonly string Address; private ulong? navigation; private bool finished;
        public LabelPreviewNavigation(string id)
        {
            // Uses the same 32-lowercase-hex rule as RequestId, and builds the address from the
            // id.
            if (id == null || !Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new ArgumentException("Invalid preview identity");
            Address = "https://label-preview.invalid/" + id + "/index.html";
        }
        /// <summary>
        /// Returns true only for the first navigation that is not redirected and whose address
        /// equals Address ordinally, and records its id. Every later call returns false, including
        /// calls after completion.
        /// </summary>
        public bool Start(string address, ulong id, bool redirected)
        {
            if (finished || navigation.HasValue || redirected || !string.Equals(address, Address, StringComparison.Ordinal)) return false;
            navigation = id; return true;
        }
        /// <summary>
        /// Returns 0 for an id other than the recorded one, before any Start, or after finishing.
        /// Otherwise it marks the navigation finished and returns 1 for success or -1 for failure,
        /// so a repeated call with the same id returns 0.
        /// </summary>
        public int Complete(ulong id, bool success)
        {
            if (finished || !navigation.HasValue || navigation.Value != id) return 0;
            finished = true; return success ? 1 : -1;
        }
    }
}
