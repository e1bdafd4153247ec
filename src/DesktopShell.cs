/*
 * Hosts a WebView2 page served by a local engine at one fixed loopback address, and keeps the app
 * to a single running instance. Static policy classes decide which addresses count as the engine,
 * which links may leave the app, when the camera may prompt and how each browser process failure
 * is handled. DesktopTransitionStamp snapshots browser, engine, generation and document state so
 * that CanContinue can reject an async step whose surroundings changed in the meantime. Download
 * and navigation trackers keep per-ID state, and DesktopTaskDeadline bounds waits with a timeout.
 * Main either hands focus to a running copy or runs AccountingWindow.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class DesktopPolicy {
  internal const string Address = "http://127.0.0.1:4317/";
  internal const string MutexName = "Local\\PelvoTorDesktop-v1";
  /// <summary>
  /// Accepts the bare address, or that address plus exactly one accountingAccount query whose value
  /// is a lowercase version-4 GUID. Because \A and \z anchor the whole string, a trailing path or
  /// an extra parameter fails.
  /// </summary>
  internal static bool IsReadyAddress(string value) {
    return value == Address || (value != null && Regex.IsMatch(value,
      @"\A" + Regex.Escape(Address) + @"\?accountingAccount=[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z"));
  }
  internal static string StartupAddress(Version version, string readyAddress = null) {
    string baseAddress = readyAddress ?? Address;
    if (!IsReadyAddress(baseAddress)) throw new ArgumentException("Invalid accounting engine address.");
    return baseAddress + (baseAddress.Contains("?") ? "&" : "?") + "desktop=" + version.ToString(3);
  }
  /// <summary>
  /// Only scheme, host and port are compared, so any path or query on the engine passes, while an
  /// address with a user-info part is rejected.
  /// </summary>
  internal static bool IsLocal(string value) {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "http"
      && uri.Host == "127.0.0.1" && uri.Port == 4317 && String.IsNullOrEmpty(uri.UserInfo);
  }
  /// <summary>
  /// Every flag and address check must hold, so a request for more than the camera, or one from a
  /// page off the engine origin, yields false.
  /// </summary>
  internal static bool CameraMayPrompt(string requestOrigin, string displayed, string engineAddress,
      bool cameraOnly, bool userInitiated, bool currentReady, bool frameIsolationReady) {
    return cameraOnly && userInitiated && currentReady && frameIsolationReady
        && IsReadyAddress(engineAddress) && IsLocal(requestOrigin) && IsLocal(displayed);
  }
  /// <summary>
  /// A blob URL counts as a document only when the text after the "blob:" prefix is itself a local
  /// address.
  /// </summary>
  internal static bool IsDocument(string value) {
    return IsLocal(value) || (value != null && value.StartsWith("blob:", StringComparison.Ordinal)
      && IsLocal(value.Substring(5)));
  }
  internal static bool IsExternalLink(string value) {
    Uri uri;
    return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http")
      && String.IsNullOrEmpty(uri.UserInfo);
  }
  /// <summary>
  /// A crashed main renderer is recovered by navigating, and helper process exits keep the current
  /// page. Any other kind, including an unknown kind or null, rebuilds the browser.
  /// </summary>
  internal static DesktopBrowserRecovery BrowserFailure(string kind) {
    if (kind == "GpuProcessExited" || kind == "UtilityProcessExited"
        || kind == "FrameRenderProcessExited") return DesktopBrowserRecovery.KeepPage;
    if (kind == "RenderProcessExited") return DesktopBrowserRecovery.Navigate;
    return DesktopBrowserRecovery.Recreate;
  }
  /// <summary>
  /// GetFileName drops any directory part and invalid characters become underscores. An empty or
  /// whitespace result falls back to a default name.
  /// </summary>
  internal static string SafeFilename(string value) {
    value = Path.GetFileName(value ?? "");
    foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
    return String.IsNullOrWhiteSpace(value) ? "accounting-export" : value;
  }
}

/// <summary>
/// Readonly snapshot of transition state. CanContinue compares Browser and Engine by reference.
/// </summary>
internal sealed class DesktopTransitionStamp {
  internal readonly object Browser;
  internal readonly object Engine;
  internal readonly int Generation;
  internal readonly long DocumentEpoch;
  internal readonly string EngineAddress;
  internal readonly string Context;
  internal readonly bool Recovery;
  internal DesktopTransitionStamp(object browser, object engine, int generation, long documentEpoch,
      string engineAddress, string context, bool recovery) {
    Browser = browser; Engine = engine; Generation = generation; DocumentEpoch = documentEpoch;
    EngineAddress = engineAddress; Context = context; Recovery = recovery;
  }
}

internal static class DesktopTransitionPolicy {
  internal static bool MayRecover(bool hasPresentedPage, bool startupFailed, bool engineStopped, bool blocked) {
    return !hasPresentedPage && startupFailed && engineStopped && !blocked;
  }
  internal static bool EngineAvailable(bool present, bool stopping, Func<bool> hasExited) {
    if (!present || stopping || hasExited == null) return false;
    try { return !hasExited(); } catch { return false; }
  }
  /// <summary>
  /// Every field must match and blocked must be false. A non-recovery transition also needs a
  /// non-empty Context, so a stamp taken without a context can continue only during recovery.
  /// </summary>
  internal static bool CanContinue(DesktopTransitionStamp before, DesktopTransitionStamp after, bool blocked) {
    return !blocked && before != null && after != null
      && before.Browser == after.Browser && before.Engine == after.Engine
      && before.Generation == after.Generation && before.DocumentEpoch == after.DocumentEpoch
      && before.Recovery == after.Recovery && before.EngineAddress == after.EngineAddress
      && before.Context == after.Context
      && (before.Recovery || !String.IsNullOrEmpty(before.Context));
  }
}

internal sealed class DesktopDownloadPolicy {
  private readonly HashSet<long> active = new HashSet<long>();
  private long sequence;
  internal bool HasActive { get { return active.Count != 0; } }
  /// <summary>
  /// IDs start at 1 and only grow, so a finished ID is never handed out again in this instance.
  /// </summary>
  internal long Begin() { long id = ++sequence; active.Add(id); return id; }
  internal bool Contains(long id) { return active.Contains(id); }
  internal bool Finish(long id) { return active.Remove(id); }
  internal static bool BrowserTerminated(string kind) { return kind == "BrowserProcessExited"; }
  /// <summary>
  /// Tries cancel first, and the fallback only if cancel is null or throws. Exceptions from either
  /// are swallowed, and the result tells whether one of them ran without throwing.
  /// </summary>
  internal static bool TryCancel(Action cancel, Action fallback) {
    if (cancel != null) try { cancel(); return true; } catch { }
    if (fallback != null) try { fallback(); return true; } catch { }
    return false;
  }
  /// <summary>
  /// Only a user cancel or user shutdown counts as a plain cancel. Any other interruption, unknown
  /// state or null maps to CancelInterrupted.
  /// </summary>
  internal static DesktopDownloadDecision Decide(string state, string reason) {
    if (state == "InProgress") return DesktopDownloadDecision.Pending;
    if (state == "Completed") return DesktopDownloadDecision.Complete;
    if (state == "Interrupted" && (reason == "UserCanceled" || reason == "UserShutdown"))
      return DesktopDownloadDecision.Cancelled;
    return DesktopDownloadDecision.CancelInterrupted;
  }
}

internal sealed class DesktopNavigationPolicy {
  private readonly HashSet<ulong> suppressed = new HashSet<ulong>();
  private ulong? current;
  internal void Reset() { current = null; suppressed.Clear(); }
  /// <summary>
  /// A disallowed navigation is suppressed at once. An allowed one replaces a different current ID,
  /// which is suppressed so that its late completion is ignored.
  /// </summary>
  internal void Begin(ulong id, bool allowed) {
    if (!allowed) { suppressed.Add(id); return; }
    if (current != null && current.Value != id) suppressed.Add(current.Value);
    current = id;
  }
  /// <summary>
  /// A suppressed ID is removed when it completes, so it is ignored only once. A completion that is
  /// neither suppressed nor current is also ignored.
  /// </summary>
  internal DesktopNavigationOutcome Complete(ulong id, bool successful) {
    if (suppressed.Remove(id)) return DesktopNavigationOutcome.Ignored;
    if (current == null || current.Value != id) return DesktopNavigationOutcome.Ignored;
    current = null;
    return successful ? DesktopNavigationOutcome.Succeeded : DesktopNavigationOutcome.Failed;
  }
}

internal static class DesktopTaskDeadline {
  internal static async Task Wait(Task task, int milliseconds, string stage, Task engineExited = null) {
    using (CancellationTokenSource timeout = new CancellationTokenSource()) {
      Task timer = Task.Delay(milliseconds, timeout.Token);
      // With no engine-exit task, task is passed twice, so the race is only between the task and
      // the timer.
      Task done = await Task.WhenAny(new[] { task, timer, engineExited ?? task });
      // An exited engine takes precedence, even when the task finished in the same race.
      if ((engineExited != null && engineExited.IsCompleted) || !Object.ReferenceEquals(done, task)) {
        // Reads the exception of the abandoned task, so a later fault is not left unobserved.
        task.ContinueWith(failed => { var ignored = failed.Exception; },
          CancellationToken.None,
          TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
          TaskScheduler.Default);
        // Cancels the delay so its timer stops once the outcome is decided.
        timeout.Cancel();
        if (engineExited != null && engineExited.IsCompleted)
          throw new IOException("ACCOUNTING_ENGINE_EXITED_DURING_STARTUP");
        throw new TimeoutException(stage);
      }
      timeout.Cancel();
      // Awaiting the finished task rethrows its exception or cancellation to the caller.
      await task;
    }
  }
}

internal static class DesktopWindowLayout {
  /// <summary>
  /// The scale never drops below 1 for DPI under 96. For example, 1920x1080 at 144 DPI gives scale
  /// 1.5: width is min(2340, 1766.4), which rounds to 1766, and height is min(1380, 993.6), which
  /// rounds to 994. Each side is at least 1.
  /// </summary>
  internal static int[] Fit(int width, int height, int dpi) {
    double scale = Math.Max(96, dpi) / 96D;
    return new[] {
      Math.Max(1, (int)Math.Round(Math.Min(1560 * scale, width * 0.92))),
      Math.Max(1, (int)Math.Round(Math.Min(920 * scale, height * 0.92)))
    };
  }
}

internal static class Program {
  [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);
  [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr handle, int command);
  [STAThread] private static int Main(string[] args) {
    // Probe mode opens no window. It exits 0 when a WebView2 runtime version is found, and 2 when
    // none is found or the query throws.
    if (args.Contains("--check-webview")) {
      try {
        return String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)) ? 2 : 0;
      } catch { return 2; }
    }
    bool created;
    // Asks for initial ownership of the named mutex. created is false when another process in the
    // same session already holds it.
    using (Mutex single = new Mutex(true, DesktopPolicy.MutexName, out created)) {
      if (!created) {
        // Finds another process with the same name that has a main window, shows it and brings it
        // to the foreground, and then this copy exits 0.
        foreach (Process other in Process.GetProcessesByName("PelvoTor")) {
          if (other.Id != Process.GetCurrentProcess().Id && other.MainWindowHandle != IntPtr.Zero) {
            ShowWindow(other.MainWindowHandle, 9); SetForegroundWindow(other.MainWindowHandle); break;
          }
        }
        return 0;
      }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new AccountingWindow());
      // Released only after the message loop ends. If Run throws, the using block still disposes
      // the handle.
      single.ReleaseMutex();
    }
    return 0;
  }
}
