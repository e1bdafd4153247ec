// Stand-in for WebView2's CoreWebView2 (see Core.cs): one Chromium page driven through PuppeteerSharp.
// Its events reach the handlers on the UI thread of the control that owns the page, as WebView2's do.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Microsoft.Web.WebView2.Core
{
  public sealed class CoreWebView2
  {
    // The page's side of window.chrome.webview, print, window.open and the camera, installed in every document.
    const string Bridge = @"(()=>{if(window.chrome&&window.chrome.webview)return;const target=new EventTarget(),top=window===window.top;window.chrome=window.chrome||{};
window.chrome.webview={postMessage:m=>__webviewPost(location.href,JSON.stringify(m)),addEventListener:(n,f,o)=>target.addEventListener(n,f,o),removeEventListener:(n,f,o)=>target.removeEventListener(n,f,o),__receive:d=>target.dispatchEvent(new MessageEvent('message',{data:d}))};
const active=()=>!!(navigator.userActivation&&navigator.userActivation.isActive);window.print=()=>{__webviewPrint(location.href)};
window.open=(u)=>{__webviewWindow(new URL(u,location.href).href,active());return null};
document.addEventListener('click',e=>{const a=e.target.closest&&e.target.closest('a[target=_blank]');if(a&&!a.hasAttribute('download')){e.preventDefault();__webviewWindow(a.href,true)}},true);
if(navigator.mediaDevices){const media=navigator.mediaDevices.getUserMedia.bind(navigator.mediaDevices);navigator.mediaDevices.getUserMedia=async c=>{if(c&&c.video&&!await __webviewCamera(location.href,top,active()))throw new DOMException('Permission denied','NotAllowedError');return media(c)}}})()";
    readonly Control host; internal readonly IPage Page;
    readonly List<Tuple<string, CoreWebView2WebResourceContext>> filters = new List<Tuple<string, CoreWebView2WebResourceContext>>();
    readonly Dictionary<IRequest, ulong> navigations = new Dictionary<IRequest, ulong>();
    ulong sequence; ulong? loading; int hostNavigation; EventHandler browserExited;
    public CoreWebView2Environment Environment { get; private set; }
    public CoreWebView2Settings Settings { get; private set; }
    public string Source { get { return Page.Url; } }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    CoreWebView2(Control owner, CoreWebView2Environment environment, IPage page) { host = owner; Environment = environment; Page = page; Settings = new CoreWebView2Settings(page); }

    internal static async Task<CoreWebView2> CreateAsync(Control owner, CoreWebView2Environment environment)
    {
      IPage page = await environment.Browser.NewPageAsync().ConfigureAwait(false);
      await page.Client.SendAsync("Emulation.setFocusEmulationEnabled", new Dictionary<string, object> { { "enabled", true } }).ConfigureAwait(false);
      CoreWebView2 core = new CoreWebView2(owner, environment, page);
      await page.ExposeFunctionAsync<string, string, bool>("__webviewPost", (source, json) => { if (core.Settings.IsWebMessageEnabled) core.Raise(() => core.WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = json }); return true; }).ConfigureAwait(false);
      // Nothing opens here whether or not a handler sets Handled, and the page's window.open
      // always gets null. When no handler takes the request, WebView2 opens a popup window and
      // gives the page that window.
      await page.ExposeFunctionAsync<string, bool, bool>("__webviewWindow", (uri, user) => { core.Raise(() => core.NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = user }); return true; }).ConfigureAwait(false);
      // The page's window.print() prints at once to the default printer with default settings.
      // WebView2 shows its print dialog instead.
      await page.ExposeFunctionAsync<string, bool>("__webviewPrint", source => { core.PrintAsync(null).ContinueWith(t => t.Exception); return true; }).ConfigureAwait(false);
      await page.ExposeFunctionAsync<string, bool, bool, Task<bool>>("__webviewCamera", core.AskCamera).ConfigureAwait(false);
      await page.EvaluateExpressionOnNewDocumentAsync(Bridge).ConfigureAwait(false);
      page.FrameAttached += (s, e) => core.Raise(() => core.FrameCreated, new CoreWebView2FrameCreatedEventArgs { Frame = core.Frame(e.Frame) });
      page.Request += core.OnRequest;
      page.RequestFailed += (s, e) => core.Failed(e.Request);
      page.Load += (s, e) => core.Loaded();
      page.Error += (s, e) => core.Raise(() => core.ProcessFailed, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited });
      core.browserExited = (s, e) => core.Raise(() => core.ProcessFailed, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited });
      environment.Browser.Disconnected += core.browserExited; environment.Opened();
      await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
      await core.WatchDownloads().ConfigureAwait(false);
      return core;
    }

    // Runs a handler on the owner's UI thread; the returned task ends when it has run.
    internal Task OnUi(Action action)
    {
      TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      try { host.BeginInvoke(new Action(() => { try { action(); done.TrySetResult(true); } catch (Exception error) { done.TrySetException(error); } })); }
      catch (Exception error) { done.TrySetException(error); }
      return done.Task;
    }
    void Raise<T>(Func<EventHandler<T>> handler, T args) { OnUi(() => { var current = handler(); if (current != null) current(this, args); }).ContinueWith(t => t.Exception); }

    async void OnRequest(object sender, RequestEventArgs e)
    {
      IRequest request = e.Request;
      try
      {
        bool document = request.IsNavigationRequest && request.Frame == Page.MainFrame;
        if (document)
        {
          bool redirected = request.RedirectChain.Length > 0; bool user = !redirected && Interlocked.Exchange(ref hostNavigation, 0) == 0;
          ulong id; lock (navigations) { id = redirected ? sequence : ++sequence; foreach (IRequest earlier in request.RedirectChain) navigations.Remove(earlier); }
          CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { NavigationId = id, Uri = request.Url, IsRedirected = redirected, IsUserInitiated = user };
          await OnUi(() => { var handler = NavigationStarting; if (handler != null) handler(this, starting); }).ConfigureAwait(false);
          if (starting.Cancel)
          {
            await request.AbortAsync(RequestAbortErrorCode.Aborted).ConfigureAwait(false);
            Raise(() => NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = false, WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
            return;
          }
          lock (navigations) { navigations[request] = id; loading = id; }
        }
        CoreWebView2WebResourceContext context = Context(request.ResourceType);
        if (filters.Any(filter => (filter.Item2 == CoreWebView2WebResourceContext.All || filter.Item2 == context) && Matches(filter.Item1, request.Url)))
        {
          // The request carries only its URI and method here; WebView2's request also gives the
          // headers and the content.
          CoreWebView2WebResourceRequestedEventArgs asked = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest(request.Url, request.Method.Method), ResourceContext = context };
          await OnUi(() => { var handler = WebResourceRequested; if (handler != null) handler(this, asked); }).ConfigureAwait(false);
          if (asked.Response != null) { await request.RespondAsync(Response(asked.Response)).ConfigureAwait(false); return; }
        }
        await request.ContinueAsync().ConfigureAwait(false);
      }
      catch (Exception) { try { await request.AbortAsync().ConfigureAwait(false); } catch (Exception) { } }
    }
    static bool Matches(string pattern, string uri)
    {
      return System.Text.RegularExpressions.Regex.IsMatch(uri, "\\A" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "\\z");
    }
    static CoreWebView2WebResourceContext Context(ResourceType type)
    {
      switch (type)
      {
        case ResourceType.Document: return CoreWebView2WebResourceContext.Document;
        case ResourceType.StyleSheet: return CoreWebView2WebResourceContext.Stylesheet;
        case ResourceType.Image: return CoreWebView2WebResourceContext.Image;
        case ResourceType.Media: return CoreWebView2WebResourceContext.Media;
        case ResourceType.Font: return CoreWebView2WebResourceContext.Font;
        case ResourceType.Script: return CoreWebView2WebResourceContext.Script;
        case ResourceType.Xhr: return CoreWebView2WebResourceContext.XmlHttpRequest;
        case ResourceType.Fetch: return CoreWebView2WebResourceContext.Fetch;
        default: return CoreWebView2WebResourceContext.Other;
      }
    }
    static ResponseData Response(CoreWebView2WebResourceResponse response)
    {
      Dictionary<string, object> headers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      foreach (string line in (response.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
      { int colon = line.IndexOf(':'); if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
      byte[] body = new byte[0];
      if (response.Content != null) using (MemoryStream copy = new MemoryStream()) { if (response.Content.CanSeek) response.Content.Position = 0; response.Content.CopyTo(copy); body = copy.ToArray(); }
      return new ResponseData { Status = (HttpStatusCode)response.StatusCode, Headers = headers, BodyData = body };
    }
    void Loaded()
    {
      ulong? id; lock (navigations) { id = loading; loading = null; navigations.Clear(); }
      if (id.HasValue) Raise(() => NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id.Value, IsSuccess = true, WebErrorStatus = CoreWebView2WebErrorStatus.Unknown });
    }
    void Failed(IRequest request)
    {
      ulong id; lock (navigations) { if (!navigations.TryGetValue(request, out id)) return; navigations.Remove(request); if (loading == id) loading = null; }
      string text = request.FailureText ?? "";
      CoreWebView2WebErrorStatus status = text.Contains("CONNECTION_REFUSED") ? CoreWebView2WebErrorStatus.CannotConnect : text.Contains("NAME_NOT_RESOLVED") ? CoreWebView2WebErrorStatus.HostNameNotResolved
        : text.Contains("ABORTED") ? CoreWebView2WebErrorStatus.OperationCanceled : text.Contains("TIMED_OUT") ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.ConnectionAborted;
      Raise(() => NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = false, WebErrorStatus = status });
    }

    internal void Close() { Environment.Browser.Disconnected -= browserExited; Page.CloseAsync().ContinueWith(t => Environment.Released()); }
    /// <summary>
    /// Errors from GoToAsync are dropped, so a malformed URI throws nothing here. WebView2's
    /// Navigate throws an ArgumentException for a malformed URI.
    /// </summary>
    public void Navigate(string uri) { Interlocked.Exchange(ref hostNavigation, 1); Page.GoToAsync(uri, new NavigationOptions { Timeout = 0 }).ContinueWith(t => t.Exception); }
    internal void Reload() { Interlocked.Exchange(ref hostNavigation, 1); Page.ReloadAsync(new ReloadOptions { Timeout = 0 }).ContinueWith(t => t.Exception); }
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
      JsonElement? answer = await Page.Client.SendAsync("Runtime.evaluate", new Dictionary<string, object> { { "expression", javaScript }, { "returnByValue", true } }).ConfigureAwait(false);
      JsonElement result, value;
      if (answer == null || answer.Value.TryGetProperty("exceptionDetails", out result) || !answer.Value.TryGetProperty("result", out result) || !result.TryGetProperty("value", out value)) return "null";
      return value.GetRawText();
    }
    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return (await Page.EvaluateExpressionOnNewDocumentAsync(javaScript).ConfigureAwait(false)).Identifier; }
    public void PostWebMessageAsJson(string webMessageAsJson) { ExecuteScriptAsync("window.chrome&&window.chrome.webview&&window.chrome.webview.__receive(" + webMessageAsJson + ")").ContinueWith(t => t.Exception); }
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Add(Tuple.Create(uri, resourceContext)); }

    // Downloads, camera requests and printing: see PrintAsync, AskCamera and WatchDownloads.
    readonly Dictionary<IFrame, CoreWebView2Frame> frames = new Dictionary<IFrame, CoreWebView2Frame>();
    CoreWebView2Frame Frame(IFrame frame) { lock (frames) { CoreWebView2Frame value; if (!frames.TryGetValue(frame, out value)) frames[frame] = value = new CoreWebView2Frame(); return value; } }
    /// <summary>
    /// Only camera requests reach PermissionRequested here, and only through getUserMedia with
    /// video; microphone, geolocation, notification and other requests are never raised. A handler
    /// that leaves State at Default lets the camera through, where WebView2 would show its own
    /// prompt. SavesInProfile is ignored.
    /// </summary>
    async Task<bool> AskCamera(string uri, bool top, bool user)
    {
      CoreWebView2PermissionRequestedEventArgs asked = new CoreWebView2PermissionRequestedEventArgs { Uri = uri, PermissionKind = CoreWebView2PermissionKind.Camera, IsUserInitiated = user, State = CoreWebView2PermissionState.Default };
      await OnUi(() =>
      {
        if (!top) foreach (CoreWebView2Frame frame in frames.Where(pair => pair.Key.Url == uri).Select(pair => pair.Value).ToList()) { frame.Raise(asked); if (asked.Handled) return; }
        var handler = PermissionRequested; if (handler != null) handler(this, asked);
      }).ConfigureAwait(false);
      return asked.State != CoreWebView2PermissionState.Deny;
    }
    async Task WatchDownloads()
    {
      ICDPSession browser = await Environment.Browser.CreateCDPSessionAsync().ConfigureAwait(false);
      Directory.CreateDirectory(Environment.Downloads);
      Dictionary<string, object> behavior = new Dictionary<string, object> { { "behavior", "allowAndName" }, { "downloadPath", Environment.Downloads }, { "eventsEnabled", true } };
      Dictionary<string, Tuple<CoreWebView2DownloadOperation, Task<string>>> active = new Dictionary<string, Tuple<CoreWebView2DownloadOperation, Task<string>>>();
      browser.MessageReceived += async (s, e) =>
      {
        try
        {
          if (e.MessageID == "Browser.downloadWillBegin")
          {
            string guid = e.MessageData.GetProperty("guid").GetString(), frame = e.MessageData.GetProperty("frameId").GetString();
            if (frame != Page.MainFrame.Id && !Page.Frames.Any(f => f.Id == frame)) return;
            CoreWebView2DownloadOperation operation = new CoreWebView2DownloadOperation { Uri = e.MessageData.GetProperty("url").GetString(), State = CoreWebView2DownloadState.InProgress };
            operation.CancelAction = () => browser.SendAsync("Browser.cancelDownload", new Dictionary<string, object> { { "guid", guid } }).ContinueWith(t => t.Exception);
            CoreWebView2DownloadStartingEventArgs starting = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation,
              ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", e.MessageData.GetProperty("suggestedFilename").GetString()) };
            TaskCompletionSource<string> chosen = new TaskCompletionSource<string>();
            lock (active) active[guid] = Tuple.Create(operation, chosen.Task);
            await OnUi(() => { var handler = DownloadStarting; if (handler != null) handler(this, starting); }).ConfigureAwait(false);
            if (starting.Deferral != null) await starting.Deferral.Task.ConfigureAwait(false);
            if (starting.Cancel) { operation.Cancel(); chosen.TrySetResult(null); }
            else chosen.TrySetResult(starting.ResultFilePath);
          }
          else if (e.MessageID == "Browser.downloadProgress")
          {
            string guid = e.MessageData.GetProperty("guid").GetString(), state = e.MessageData.GetProperty("state").GetString();
            Tuple<CoreWebView2DownloadOperation, Task<string>> item; lock (active) { if (state == "inProgress" || !active.TryGetValue(guid, out item)) return; active.Remove(guid); }
            string path = await item.Item2.ConfigureAwait(false), part = Path.Combine(Environment.Downloads, guid);
            if (state == "completed" && path != null)
            {
              Directory.CreateDirectory(Path.GetDirectoryName(path)); if (File.Exists(path)) File.Delete(path); File.Move(part, path);
              await OnUi(() => item.Item1.Change(CoreWebView2DownloadState.Completed, CoreWebView2DownloadInterruptReason.None)).ConfigureAwait(false);
            }
            else
            {
              if (File.Exists(part)) File.Delete(part);
              await OnUi(() => item.Item1.Change(CoreWebView2DownloadState.Interrupted, state == "canceled" ? CoreWebView2DownloadInterruptReason.UserCanceled : CoreWebView2DownloadInterruptReason.FileFailed)).ConfigureAwait(false);
            }
          }
        }
        catch (Exception) { }
      };
      await browser.SendAsync("Browser.setDownloadBehavior", behavior).ConfigureAwait(false);
    }
    public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
      // MediaSize, PagesPerSide, Duplex, ShouldPrintSelectionOnly, HeaderTitle and FooterUri are
      // never read in this method, so they have no effect here. WebView2 applies them when it
      // prints.
      CoreWebView2PrintSettings settings = printSettings ?? new CoreWebView2PrintSettings();
      Func<double, string> inches = value => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "in";
      bool landscape = settings.Orientation == CoreWebView2PrintOrientation.Landscape;
      string width = inches(landscape ? settings.PageHeight : settings.PageWidth), height = inches(landscape ? settings.PageWidth : settings.PageHeight);
      byte[] pdf = await Page.PdfDataAsync(new PdfOptions
      {
        Width = width, Height = height,
        MarginOptions = new MarginOptions { Top = inches(settings.MarginTop), Bottom = inches(settings.MarginBottom), Left = inches(settings.MarginLeft), Right = inches(settings.MarginRight) },
        Scale = (decimal)settings.ScaleFactor, PrintBackground = settings.ShouldPrintBackgrounds, DisplayHeaderFooter = settings.ShouldPrintHeaderAndFooter
      }).ConfigureAwait(false);
      if (!string.IsNullOrEmpty(settings.PrinterName) && await Run("lpstat", "-p " + Quote(settings.PrinterName)).ConfigureAwait(false) != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
      string file = Path.Combine(Path.GetTempPath(), "webview2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
      File.WriteAllBytes(file, pdf);
      try
      {
        string target = string.IsNullOrEmpty(settings.PrinterName) ? "" : "-d " + Quote(settings.PrinterName) + " ";
        return await Run("lp", target + "-n " + Math.Max(1, settings.Copies) + " -o PageSize=Custom." + width.Replace("in", "x") + height + " " + Quote(file)).ConfigureAwait(false) == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
      }
      finally { File.Delete(file); }
    }
    static string Quote(string value) { return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    static Task<int> Run(string program, string arguments)
    {
      return Task.Run(() =>
      {
        try { using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) { process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd(); process.WaitForExit(); return process.ExitCode; } }
        catch (Exception) { return -1; }
      });
    }
  }
}
