using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class DesktopPolicyTests {
  const string Account = "http://127.0.0.1:4317/?accountingAccount=3f2b8c1e-9a4d-4e6f-8b2a-1c3d5e7f9a0b";
  [Fact] public void ReadyAndStartupAddresses() {
    Assert.True(DesktopPolicy.IsReadyAddress("http://127.0.0.1:4317/"));
    Assert.True(DesktopPolicy.IsReadyAddress(Account));
    Assert.False(DesktopPolicy.IsReadyAddress(Account.ToUpperInvariant()));
    Assert.False(DesktopPolicy.IsReadyAddress(Account.Replace("-4e6f-", "-1e6f-")));
    Assert.False(DesktopPolicy.IsReadyAddress(Account + "&x=1"));
    Assert.False(DesktopPolicy.IsReadyAddress(null));
    Version version = new Version(0, 20, 84, 0);
    Assert.Equal("http://127.0.0.1:4317/?desktop=0.20.84", DesktopPolicy.StartupAddress(version));
    Assert.Equal(Account + "&desktop=0.20.84", DesktopPolicy.StartupAddress(version, Account));
    Assert.Throws<ArgumentException>(() => DesktopPolicy.StartupAddress(version, "http://127.0.0.1:4318/"));
  }
  [Fact] public void LocalDocumentAndExternalLinks() {
    Assert.True(DesktopPolicy.IsLocal("http://127.0.0.1:4317/sales"));
    foreach (string other in new[] { "https://127.0.0.1:4317/", "http://127.0.0.1:4318/", "http://localhost:4317/", "http://u:p@127.0.0.1:4317/", "nonsense" })
      Assert.False(DesktopPolicy.IsLocal(other));
    Assert.True(DesktopPolicy.IsDocument("blob:http://127.0.0.1:4317/5d1c"));
    Assert.False(DesktopPolicy.IsDocument("blob:https://example.org/5d1c"));
    Assert.True(DesktopPolicy.IsExternalLink("https://example.org/help"));
    Assert.False(DesktopPolicy.IsExternalLink("file:///etc/passwd"));
    Assert.False(DesktopPolicy.IsExternalLink("https://user:secret@example.org/"));
  }
  [Fact] public void CameraPromptsOnlyForTheTrustedPageOnAUserAction() {
    string page = "http://127.0.0.1:4317/";
    Assert.True(DesktopPolicy.CameraMayPrompt(page, page, page, true, true, true, true));
    Assert.False(DesktopPolicy.CameraMayPrompt(page, page, page, true, false, true, true));
    Assert.False(DesktopPolicy.CameraMayPrompt(page, page, page, false, true, true, true));
    Assert.False(DesktopPolicy.CameraMayPrompt(page, page, page, true, true, true, false));
    Assert.False(DesktopPolicy.CameraMayPrompt("https://example.org/", page, page, true, true, true, true));
    Assert.False(DesktopPolicy.CameraMayPrompt(page, page, null, true, true, true, true));
  }
  [Fact] public void BrowserFailureRecoveryAndSafeFileNames() {
    Assert.Equal(DesktopBrowserRecovery.KeepPage, DesktopPolicy.BrowserFailure("GpuProcessExited"));
    Assert.Equal(DesktopBrowserRecovery.Navigate, DesktopPolicy.BrowserFailure("RenderProcessExited"));
    Assert.Equal(DesktopBrowserRecovery.Recreate, DesktopPolicy.BrowserFailure("BrowserProcessExited"));
    Assert.Equal("report.csv", DesktopPolicy.SafeFilename("../../secret/report.csv"));
    Assert.Equal("accounting-export", DesktopPolicy.SafeFilename(null));
  }
}

public class DesktopSessionRuleTests {
  [Fact] public void NavigationCompletesOnlyTheCurrentAllowedNavigation() {
    DesktopNavigationPolicy navigation = new DesktopNavigationPolicy();
    navigation.Begin(1, true);
    Assert.Equal(DesktopNavigationOutcome.Succeeded, navigation.Complete(1, true));
    navigation.Begin(2, true); navigation.Begin(3, true); navigation.Begin(4, false);
    Assert.Equal(DesktopNavigationOutcome.Ignored, navigation.Complete(2, true));
    Assert.Equal(DesktopNavigationOutcome.Ignored, navigation.Complete(4, true));
    Assert.Equal(DesktopNavigationOutcome.Failed, navigation.Complete(3, false));
    navigation.Begin(5, true); navigation.Reset();
    Assert.Equal(DesktopNavigationOutcome.Ignored, navigation.Complete(5, true));
  }
  [Fact] public void DownloadsAreTrackedUntilDecided() {
    DesktopDownloadPolicy downloads = new DesktopDownloadPolicy();
    long first = downloads.Begin(), second = downloads.Begin();
    Assert.NotEqual(first, second); Assert.True(downloads.HasActive);
    Assert.True(downloads.Finish(first)); Assert.False(downloads.Finish(first)); Assert.True(downloads.Contains(second));
    Assert.True(downloads.Finish(second)); Assert.False(downloads.HasActive);
    Assert.Equal(DesktopDownloadDecision.Pending, DesktopDownloadPolicy.Decide("InProgress", ""));
    Assert.Equal(DesktopDownloadDecision.Complete, DesktopDownloadPolicy.Decide("Completed", ""));
    Assert.Equal(DesktopDownloadDecision.Cancelled, DesktopDownloadPolicy.Decide("Interrupted", "UserCanceled"));
    Assert.Equal(DesktopDownloadDecision.CancelInterrupted, DesktopDownloadPolicy.Decide("Interrupted", "NetworkFailed"));
    Assert.True(DesktopDownloadPolicy.BrowserTerminated("BrowserProcessExited"));
    Assert.False(DesktopDownloadPolicy.BrowserTerminated("RenderProcessExited"));
    bool fellBack = false;
    Assert.True(DesktopDownloadPolicy.TryCancel(() => { throw new InvalidOperationException(); }, () => fellBack = true));
    Assert.True(fellBack);
    Assert.False(DesktopDownloadPolicy.TryCancel(() => { throw new InvalidOperationException(); }, () => { throw new InvalidOperationException(); }));
  }
  [Fact] public void TransitionsContinueOnlyFromTheSameState() {
    object browser = new object(), engine = new object();
    Assert.True(DesktopTransitionPolicy.MayRecover(false, true, true, false));
    Assert.False(DesktopTransitionPolicy.MayRecover(true, true, true, false));
    Assert.True(DesktopTransitionPolicy.EngineAvailable(true, false, () => false));
    Assert.False(DesktopTransitionPolicy.EngineAvailable(true, true, () => false));
    Assert.False(DesktopTransitionPolicy.EngineAvailable(true, false, () => { throw new InvalidOperationException(); }));
    Func<int, string, bool, DesktopTransitionStamp> stamp = (generation, context, recovery) =>
      new DesktopTransitionStamp(browser, engine, generation, 7, "http://127.0.0.1:4317/", context, recovery);
    Assert.True(DesktopTransitionPolicy.CanContinue(stamp(1, "[1]", false), stamp(1, "[1]", false), false));
    Assert.False(DesktopTransitionPolicy.CanContinue(stamp(1, "[1]", false), stamp(1, "[1]", false), true));
    Assert.False(DesktopTransitionPolicy.CanContinue(stamp(1, "[1]", false), stamp(2, "[1]", false), false));
    Assert.False(DesktopTransitionPolicy.CanContinue(stamp(1, "[1]", false), stamp(1, "[2]", false), false));
    Assert.False(DesktopTransitionPolicy.CanContinue(stamp(1, "", false), stamp(1, "", false), false));
    Assert.True(DesktopTransitionPolicy.CanContinue(stamp(1, "", true), stamp(1, "", true), false));
  }
  [Fact] public async Task DeadlineTimesOutOrReportsTheEngineExit() {
    await DesktopTaskDeadline.Wait(Task.Delay(10), 5000, "STAGE");
    TimeoutException timeout = await Assert.ThrowsAsync<TimeoutException>(() => DesktopTaskDeadline.Wait(new TaskCompletionSource<bool>().Task, 50, "STAGE_X"));
    Assert.Equal("STAGE_X", timeout.Message);
    IOException exited = await Assert.ThrowsAsync<IOException>(() => DesktopTaskDeadline.Wait(new TaskCompletionSource<bool>().Task, 5000, "STAGE", Task.Delay(20)));
    Assert.Equal("ACCOUNTING_ENGINE_EXITED_DURING_STARTUP", exited.Message);
    await Assert.ThrowsAsync<InvalidDataException>(() => DesktopTaskDeadline.Wait(Task.FromException(new InvalidDataException()), 5000, "STAGE"));
  }
  [Fact] public void DpiScalesTheWindowWithinTheScreen() {
    Assert.Equal(new[] { 1560, 920 }, DesktopWindowLayout.Fit(3000, 2000, 96));
    Assert.Equal(new[] { 1840, 920 }, DesktopWindowLayout.Fit(2000, 1000, 192));
  }
}
