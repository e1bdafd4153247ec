using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WindowTests
{
  [Fact] public void StartShowsTheSelectedAccountsPage()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded();
      // The title joins a fixed prefix with the account name given to the constructor.
      Assert.Equal("حسابداری · فروشگاه مرکزی", run.Text("title"));
      Assert.Contains("?accountingAccount=", run.Script("location.href"));
    }
  }
  static int ExitEngine(WindowRun run)
  {
    // The id is read before closing, since the engine field may change once the window shuts down.
    run.Loaded(); int engine = run.Field<Process>("engine").Id;
    // Posted rather than invoked because closing may raise a modal warning, which the caller
    // answers.
    run.Window.BeginInvoke(new Action(() => run.Window.Close()));
    return engine;
  }
  /// <summary>
  /// GetProcessById throws ArgumentException once the process is gone, which counts as stopped.
  /// </summary>
  internal static bool Stopped(int id) { try { return Process.GetProcessById(id).HasExited; } catch (ArgumentException) { return true; } }
  [Fact] public void AfterAMessageBoxExitStillWarnsWhenChangesHaveNoBackup()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); run.Menu("دربارهٔ برنامه"); Form box = null;
      // The About box is found by owner, not by title.
      WindowRun.Until(() => (box = run.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Owner == run.Window && f.Visible))) != null, "the About box");
      WindowRun.Click(box, "OK");
      int engine = ExitEngine(run);
      WindowRun.Click(run.Dialog("وضعیت بکاپ پیش از خروج"), "خروج با همین وضعیت");
      WindowRun.Until(() => run.Closed, "the window to close");
      Assert.True(Stopped(engine));
    }
  }
  [Fact] public void ExitClosesAtOnceAfterABackup()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      // A verified backup right after startup means exit must close without the warning dialog.
      run.Loaded(); Assert.Contains("\"verified\": true", run.Engine("--update-backup"));
      int engine = ExitEngine(run);
      WindowRun.Until(() => run.Closed, "the window to close without a warning");
      Assert.True(Stopped(engine));
    }
  }
  [Fact] public void LabelsPrintFromThePreviewToAPdfOfTheLabelPaper()
  {
    // The PDF printer writes here; files older than start are ignored.
    string output = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); DateTime start = DateTime.Now;
      run.Script("labelOpen();document.getElementById('label-copies').value='3';document.getElementById('label-print').click()");
      Form dialog = run.Dialog("چاپ لیبل کالا");
      WindowRun.Until(() => run.Log.Contains("Label preview ready"), "the label preview");
      dialog.Invoke(new Action(() => { WindowRun.Controls(dialog).OfType<ComboBox>().Single().SelectedItem = "PDF"; }));
      WindowRun.Click(dialog, "چاپ لیبل");
      WindowRun.Until(() => run.Script("document.getElementById('label-result').textContent").Contains("printed"), "the page to hear the result");
      string pdf = null;
      WindowRun.Until(() => (pdf = Directory.Exists(output) ? Directory.GetFiles(output, "*.pdf").FirstOrDefault(f => File.GetLastWriteTime(f) >= start) : null) != null, "the printed PDF", 180);
      // 84 mm is 84 / 25.4 × 72 ≈ 238.1 pt and 25 mm ≈ 70.9 pt. Exactly two pages of that size
      // must match. IOException is retried while the file is still being written.
      WindowRun.Until(() => { try { return Regex.Matches(File.ReadAllText(pdf), @"/MediaBox\s*\[0 0 238\.\d* 70\.\d*\]").Count == 2; } catch (IOException) { return false; } }, "two 84 x 25 mm pages");
    }
  }
  [Fact] public void ChoosingAnAccountRestartsTheEngineOnIt()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی", "شعبهٔ دوم"))
    {
      run.Loaded(); run.Menu("انتخاب حساب روی این رایانه");
      Form dialog = run.Dialog("انتخاب حساب روی این رایانه");
      dialog.Invoke(new Action(() => WindowRun.Controls(dialog).OfType<ComboBox>().Single().SelectedIndex = 1));
      WindowRun.Click(dialog, "ورود به حساب");
      WindowRun.Until(() => run.Text("title") == "حسابداری · شعبهٔ دوم", "the second account's page");
    }
  }
  [Fact] public void EnrollmentFromThePageRefusesOtherFilesAndAddsTheAccount()
  {
    using (WindowRun run = new WindowRun())
    {
      run.Loaded(); string other = Path.GetTempFileName();
      // The first file is an empty temp file that must be refused. The engine still restarts after
      // each attempt.
      foreach (string file in new[] { other, run.Enrollment("شعبهٔ دوم") })
      {
        Process engine = run.Field<Process>("engine");
        run.Script("document.getElementById('enroll').click()");
        run.Choose("انتخاب فایل اتصال مخصوص این رایانه", file, "Open");
        WindowRun.Click(run.Dialog("افزودن حساب از فایل اتصال"), "OK");
        run.Restarted(engine);
      }
      WindowRun.Until(() => run.Text("title") == "حسابداری · شعبهٔ دوم", "the joined account's page");
      // Exactly one account shows that the refused file added nothing.
      Assert.Single(Regex.Matches(run.Engine("--accounts"), "\"id\"").Cast<Match>());
    }
  }
  [Fact] public void RestoringAnEncryptedBackupAsksItsPassword()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); run.Script("document.getElementById('backup-password').value='secret';document.getElementById('backup-now').click()");
      string backup = null; WindowRun.Until(() => (backup = Directory.GetFiles(Path.Combine(run.Folder, "engine", "backups"), "*.bmbak").FirstOrDefault()) != null, "the backup");
      // A wrong password first, then the right one; each attempt answers two message boxes and
      // restarts the engine.
      foreach (string password in new[] { "wrong", "secret" })
      {
        Process engine = run.Field<Process>("engine");
        run.Menu("بازیابی حساب از بکاپ");
        run.Choose("انتخاب بکاپ دانلودشده از آرشیو آنلاین", backup, "Open");
        Form asked = run.Dialog("رمز بکاپ");
        asked.Invoke(new Action(() => WindowRun.Controls(asked).OfType<TextBox>().Single().Text = password));
        WindowRun.Click(asked, "بازیابی");
        WindowRun.Click(run.Dialog("بازیابی بکاپ"), "OK"); WindowRun.Click(run.Dialog("بازیابی بکاپ"), "OK");
        run.Restarted(engine);
      }
      // One match after both attempts means the wrong password restored nothing.
      Assert.Single(Regex.Matches(run.Engine("--accounts"), "بازیابی").Cast<Match>());
    }
  }
  [Fact] public void CutoverTakesOnlyThePagesCapability()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); Process engine = run.Field<Process>("engine");
      run.Script("document.getElementById('cutover').click()");
      run.Restarted(engine);
      WindowRun.Until(() => run.Text("title").EndsWith("(دفتر مستقل)"), "the independent ledger");
      // A 64-character capability posted by script rather than issued for the page must be
      // refused.
      run.Script("chrome.webview.postMessage({action:'independent-cutover',capability:'" + new string('a', 64) + "'})");
      WindowRun.Until(() => run.OnUi(() => run.Field<Label>("message").Text).StartsWith("انتقال کامل نشد"), "the refusal");
    }
  }
  [Fact] public void ReloadWaitsForUnsavedTextAndTextSizeStaysInItsRange()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      // window.marker survives only while the page is not reloaded.
      run.Loaded(); run.Script("document.getElementById('entry-text').value='rent';window.marker=1");
      run.Menu("تازه\u200Cسازی صفحه");
      WindowRun.Click(run.Dialog("تازه\u200Cسازی"), "OK");
      // With unsaved text the reload asks first, and after OK the page is still the same one.
      Assert.Equal("1", run.Script("window.marker"));
      run.Script("document.getElementById('entry-text').value=''");
      run.Menu("تازه\u200Cسازی صفحه");
      // After a real reload the marker is undefined, which the script result reports as null.
      WindowRun.Until(() => run.Script("window.marker") == "null", "the page to reload");
      for (int i = 0; i < 5; i++) run.Menu("بزرگ\u200Cتر کردن نوشته\u200Cها");
      // Five steps up must stop at 1.3; the exact comparison holds only if the window clamps to
      // that value.
      WindowRun.Until(() => run.OnUi(() => run.Field<WebView2>("view").ZoomFactor) == 1.3, "the largest text");
    }
  }
  [Fact] public void AnEngineThatStopsIsShownAndRetryStartsItAgain()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); Process engine = run.Field<Process>("engine"); engine.Kill();
      WindowRun.Until(() => run.OnUi(() => run.Field<Button>("retry").Visible), "the retry button");
      run.Window.Invoke(new Action(() => run.Field<Button>("retry").PerformClick()));
      run.Restarted(engine);
    }
  }
  [Fact] public void ADownloadIsSavedWhereTheSaveDialogSays()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); run.Script("document.getElementById('backup-now').click()");
      WindowRun.Until(() => run.Script("document.querySelectorAll('#backup-list a').length") == "1", "the backup link");
      run.Script("document.querySelector('#backup-list a').click()");
      string target = Path.Combine(run.Data, "saved.sqlite3");
      run.Choose("ذخیرهٔ خروجی حسابداری", target, "Save");
      WindowRun.Until(() => run.Log.Contains("Accounting output download completed."), "the download");
      // The saved file must match the only backup byte for byte.
      Assert.Equal(File.ReadAllBytes(Directory.GetFiles(Path.Combine(run.Folder, "engine", "backups")).Single()), File.ReadAllBytes(target));
    }
  }
  [Fact] public void MenuOpensThePagesSections()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); run.Menu("پشتیبان\u200Cها و آرشیو آنلاین");
      WindowRun.Until(() => run.Script("activeLocation") == "\"store-backups\"", "the backups section");
      run.Menu("حساب\u200Cهای کسب\u200Cوکار");
      WindowRun.Until(() => run.Script("activeLocation") == "\"accounts\"", "the accounts section");
    }
  }
  [Fact] public void TheAutomaticUpdateToggleIsKeptAsAMarkerFile()
  {
    using (WindowRun run = new WindowRun())
    {
      run.Loaded(); string marker = Path.Combine(run.Folder, "auto-update-disabled");
      run.Menu("به\u200Cروزرسانی خودکار"); WindowRun.Until(() => File.Exists(marker), "the marker");
      run.Menu("به\u200Cروزرسانی خودکار"); WindowRun.Until(() => !File.Exists(marker), "the marker to go");
    }
  }
  [Fact] public void PrintPageSendsThePageToTheDefaultPrinter()
  {
    string output = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); DateTime start = DateTime.Now; run.Menu("چاپ صفحه");
      // 612 × 792 points is US Letter, 8.5 × 11 inches.
      WindowRun.Until(() => Directory.Exists(output) && Directory.GetFiles(output, "*.pdf").Any(f => File.GetLastWriteTime(f) >= start && File.ReadAllText(f).Contains("/MediaBox [0 0 612 792]")), "the printed page", 180);
    }
  }
  [Fact] public void TheCameraIsAllowedOnlyOnTheUsersClick()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      // A script click is not a user gesture, so the camera must be refused here.
      run.Loaded(); run.Script("document.getElementById('camera').click()");
      WindowRun.Until(() => run.Text("camera-result").Contains("NotAllowedError"), "the refusal");
      // The button's centre is taken in page pixels and used as view coordinates. This holds only
      // while the zoom is 1.
      int[] at = run.Script("(r=>[r.left+r.width/2,r.top+r.height/2].map(Math.round).join())(document.getElementById('camera').getBoundingClientRect())").Trim('"').Split(',').Select(int.Parse).ToArray();
      WebView2 view = run.Field<WebView2>("view");
      // OnMouseDown and OnMouseUp are protected, so they are called by reflection to deliver a
      // real mouse click.
      run.OnUi(() => { foreach (string name in new[] { "OnMouseDown", "OnMouseUp" }) typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at[0], at[1], 0) }); return true; });
      WindowRun.Until(() => run.Text("camera-result") == "دوربین در دسترس است.", "the camera");
    }
  }
  [Fact] public void CheckWebviewAnswersThatABrowserIsThere()
  {
    using (Process check = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelvoTor.exe") + "\" --check-webview") { UseShellExecute = false }))
    { check.WaitForExit(); Assert.Equal(0, check.ExitCode); }
  }
  [Fact] public void EditMenuSendsItsKeysToThePage()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded(); run.Script("document.getElementById('entry-text').value='rent';document.getElementById('entry-text').focus()");
      // Cut and paste go through the menu; the clipboard carries the text between the two steps.
      run.Menu("انتخاب همه"); run.Menu("برش");
      WindowRun.Until(() => run.Script("document.getElementById('entry-text').value") == "\"\"", "the text to be cut");
      run.Menu("چسباندن");
      WindowRun.Until(() => run.Script("document.getElementById('entry-text').value") == "\"rent\"", "the text to be pasted");
    }
  }
}
