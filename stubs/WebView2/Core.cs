// Stand-in for the Microsoft.Web.WebView2 package on non-Windows builds (Mono on Debian): the same
// types and members that src/ uses, handing the browser work to Debian's Chromium through PuppeteerSharp.
// It is not a browser of its own, and it is not the maker's WebView2.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
  public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, Other }
  public enum CoreWebView2WebErrorStatus { Unknown, ServerUnreachable, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, UnexpectedError }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, UtilityProcessExited, GpuProcessExited }
  public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
  public enum CoreWebView2DownloadInterruptReason { None, FileFailed, NetworkFailed, UserCanceled, UserShutdown }
  public enum CoreWebView2PrintMediaSize { Default, Custom }
  public enum CoreWebView2PrintOrientation { Portrait, Landscape }
  public enum CoreWebView2PrintDuplex { Default, OneSided, TwoSidedLongEdge, TwoSidedShortEdge }
  public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
  /// <summary>
  /// Holds no settings here, and nothing in these stubs reads it. WebView2's options class carries
  /// settings such as extra browser arguments and the language.
  /// </summary>
  public sealed class CoreWebView2EnvironmentOptions { }

  public sealed class CoreWebView2Environment
  {
    const string Chromium = "/usr/bin/chromium";
    // One Chromium a profile folder, as WebView2 has one browser process a user data folder; it ends
    // when the last page of the environment closes.
    static readonly Dictionary<string, CoreWebView2Environment> running = new Dictionary<string, CoreWebView2Environment>();
    static readonly Dictionary<string, Task> closing = new Dictionary<string, Task>();
    internal IBrowser Browser; internal string Downloads; string profile; int pages;
    public string BrowserVersionString { get; private set; }
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return GetAvailableBrowserVersionString(browserExecutableFolder, null); }
    /// <summary>
    /// Both arguments are ignored here, and the version always comes from the Chromium at the fixed
    /// path. WebView2 looks in the given browser folder instead.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
    {
      try
      {
        using (Process version = Process.Start(new ProcessStartInfo(Chromium, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
          string text = version.StandardOutput.ReadToEnd(); version.WaitForExit();
          string number = text.Split(' ').FirstOrDefault(part => part.Length > 0 && char.IsDigit(part[0]));
          return version.ExitCode == 0 ? number : null;
        }
      }
      catch (Exception) { return null; }
    }
    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
      // With no userDataFolder, the profile goes into a shared folder under the temp path.
      // WebView2 instead defaults to a folder beside the application's executable. The
      // browserExecutableFolder and options arguments are ignored here.
      string profile = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-standin"));
      Task ending;
      lock (running) { CoreWebView2Environment existing; if (running.TryGetValue(profile, out existing) && existing.Browser.IsConnected) return existing; closing.TryGetValue(profile, out ending); }
      if (ending != null) await ending.ContinueWith(t => t.Exception).ConfigureAwait(false);
      Directory.CreateDirectory(profile);
      IBrowser browser = await Puppeteer.LaunchAsync(new LaunchOptions
      {
        ExecutablePath = Chromium, Headless = true, DumpIO = true, // DumpIO drains Chromium's output, which would otherwise fill its pipe and stall it
        UserDataDir = profile, DefaultViewport = null,
        Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--no-first-run", "--disable-sync", "--log-level=3",
          "--use-fake-device-for-media-stream", "--use-fake-ui-for-media-stream" }
      }).ConfigureAwait(false);
      CoreWebView2Environment environment = new CoreWebView2Environment { Browser = browser, Downloads = Path.Combine(profile, "downloads"), profile = profile };
      environment.BrowserVersionString = (await browser.GetVersionAsync().ConfigureAwait(false)).Split('/').Last();
      Process process = browser.Process; AppDomain.CurrentDomain.ProcessExit += delegate { try { if (!process.HasExited) process.Kill(); } catch (Exception) { } };
      lock (running) running[profile] = environment;
      return environment;
    }
    internal void Opened() { Interlocked.Increment(ref pages); }
    internal void Released()
    {
      if (Interlocked.Decrement(ref pages) != 0) return;
      lock (running) { if (running.ContainsKey(profile) && running[profile] == this) running.Remove(profile); closing[profile] = Browser.CloseAsync(); }
    }
    /// <summary>
    /// The reasonPhrase is dropped here and never reaches the page, while WebView2 sends it as the
    /// response's status text.
    /// </summary>
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
      return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
    }
    public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
  }

  public sealed class CoreWebView2Settings
  {
    readonly IPage page; bool scripts = true;
    internal CoreWebView2Settings(IPage owner) { page = owner; }
    public bool IsScriptEnabled { get { return scripts; } set { scripts = value; page.SetJavaScriptEnabledAsync(value); } }
    public bool IsWebMessageEnabled { get; set; } = true;
    /// <summary>
    /// This setting and each one below it is only stored, because nothing in these stubs reads
    /// them. Setting them changes nothing here, while WebView2 applies each of them to the page.
    /// </summary>
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
  }

  public sealed class CoreWebView2PrintSettings
  {
    public string PrinterName { get; set; } public CoreWebView2PrintMediaSize MediaSize { get; set; }
    public double PageWidth { get; set; } = 8.5; public double PageHeight { get; set; } = 11;
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double MarginTop { get; set; } = 0.4; public double MarginBottom { get; set; } = 0.4; public double MarginLeft { get; set; } = 0.4; public double MarginRight { get; set; } = 0.4;
    public double ScaleFactor { get; set; } = 1; public int PagesPerSide { get; set; } = 1; public int Copies { get; set; } = 1;
    public bool ShouldPrintHeaderAndFooter { get; set; } public string HeaderTitle { get; set; } public string FooterUri { get; set; }
    public bool ShouldPrintBackgrounds { get; set; } public bool ShouldPrintSelectionOnly { get; set; }
    public CoreWebView2PrintDuplex Duplex { get; set; }
  }

  public sealed class CoreWebView2WebResourceRequest
  {
    public string Uri { get; private set; } public string Method { get; private set; }
    internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
  }
  public sealed class CoreWebView2WebResourceResponse
  {
    internal readonly Stream Content; internal readonly int StatusCode; internal readonly string Headers;
    internal CoreWebView2WebResourceResponse(Stream content, int status, string reason, string headers) { Content = content; StatusCode = status; Headers = headers; }
  }
  public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
  {
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
  }
  public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
  {
    public ulong NavigationId { get; internal set; } public string Uri { get; internal set; }
    public bool IsRedirected { get; internal set; } public bool IsUserInitiated { get; internal set; }
    public bool Cancel { get; set; }
  }
  public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
  {
    public ulong NavigationId { get; internal set; } public bool IsSuccess { get; internal set; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
  }
  public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
  {
    public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; }
  }
  public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; } public bool IsUserInitiated { get; internal set; } public bool Handled { get; set; }
  }
  public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
  {
    public string Uri { get; internal set; } public CoreWebView2PermissionKind PermissionKind { get; internal set; }
    public bool IsUserInitiated { get; internal set; } public CoreWebView2PermissionState State { get; set; }
    public bool Handled { get; set; } public bool SavesInProfile { get; set; }
  }
  public sealed class CoreWebView2Frame { public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested; internal void Raise(CoreWebView2PermissionRequestedEventArgs e) { var handler = PermissionRequested; if (handler != null) handler(this, e); } }
  public sealed class CoreWebView2FrameCreatedEventArgs : EventArgs { public CoreWebView2Frame Frame { get; internal set; } }
  public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } }
  public sealed class CoreWebView2Deferral
  {
    readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    internal Task Task { get { return done.Task; } }
    public void Complete() { done.TrySetResult(true); }
  }
  public sealed class CoreWebView2DownloadOperation
  {
    internal Action CancelAction;
    public string Uri { get; internal set; }
    public CoreWebView2DownloadState State { get; internal set; }
    public CoreWebView2DownloadInterruptReason InterruptReason { get; internal set; }
    public event EventHandler<object> StateChanged;
    internal void Change(CoreWebView2DownloadState state, CoreWebView2DownloadInterruptReason reason) { State = state; InterruptReason = reason; var handler = StateChanged; if (handler != null) handler(this, null); }
    public void Cancel() { CancelAction(); }
  }
  public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
  {
    internal CoreWebView2Deferral Deferral;
    public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
    public string ResultFilePath { get; set; } public bool Cancel { get; set; } public bool Handled { get; set; }
    public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
  }
}
