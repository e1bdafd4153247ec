using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the main window as Program.Main does, over a data folder of its own, with the engine stand-in
// beside the built exe. Needs an X display (DISPLAY). All windows share one UI thread and its message
// loop: Mono's WinForms keeps posting to the first UI thread it saw.
sealed class WindowRun : IDisposable
{
  /// <summary>
  /// Created once for the whole test process. Every window and dialog is reached through this
  /// control, so all of them run on the one thread started below.
  /// </summary>
  static readonly Control ui = UiThread();
  public readonly string Data = Path.Combine(Path.GetTempPath(), "pelvotor-test-" + Guid.NewGuid().ToString("N"));
  public AccountingWindow Window;
  volatile bool closed;
  static Control UiThread()
  {
    Control marshal = null; ManualResetEventSlim ready = new ManualResetEventSlim();
    // The control is created on the new thread before ready is set, so Invoke on it always lands
    // on that thread. Application.Run with no form keeps the loop alive for the life of the
    // process, and IsBackground lets the test host exit anyway.
    Thread thread = new Thread(() => { Application.EnableVisualStyles(); marshal = new Control(); marshal.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
    thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); return marshal;
  }
  public WindowRun(params string[] accounts)
  {
    // This variable is process-wide, which is why test parallelization is off. Folder and the
    // engine both resolve under Data through it.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    // Accounts are joined before the window exists, so it starts with them already enrolled.
    foreach (string name in accounts) Engine("--account-join", Enrollment(name));
    ui.Invoke(new Action(() => { Window = new AccountingWindow(); Window.FormClosed += delegate { closed = true; }; Window.Show(); }));
  }
  public string Folder { get { return Path.Combine(Data, "MobileAccounting"); } }
  /// <summary>
  /// Reads as empty until the log exists. Missing file and missing folder errors both derive from
  /// IOException.
  /// </summary>
  public string Log { get { string path = Path.Combine(Folder, "startup-logs", "windows-desktop-last.log"); try { return File.ReadAllText(path); } catch (IOException) { return ""; } } }
  public static string Run(string program, string arguments)
  {
    using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
    { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
  }
  public string Engine(params string[] arguments)
  {
    // --data-dir always comes last, so the engine works in the same folder the window uses.
    return Run("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "windows_engine.py") + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")) + " --data-dir \"" + Folder + "\"");
  }
  public string Enrollment(string name)
  {
    string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sqlite3");
    // Writes a one-row enrollment table into a fresh temp file. The path and name reach the script
    // as argv, not inside its text.
    Run("python3", "-c \"import sqlite3,sys,uuid;d=sqlite3.connect(sys.argv[1]);d.execute('CREATE TABLE enrollment(id TEXT, name TEXT)');d.execute('INSERT INTO enrollment VALUES(?,?)',(str(uuid.uuid4()),sys.argv[2]));d.commit()\" \"" + file + "\" \"" + name + "\"");
    return file;
  }
  public T OnUi<T>(Func<T> action) { return (T)Window.Invoke(action); }
  public T Field<T>(string name) { return OnUi(() => (T)typeof(AccountingWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Window)); }
  public string Script(string script)
  {
    // The script is started on the UI thread but waited on here, so the UI loop stays free to
    // deliver the result. The result is JSON, so a string comes back quoted.
    return OnUi(() => Field<WebView2>("view").ExecuteScriptAsync(script)).GetAwaiter().GetResult();
  }
  public static void Until(Func<bool> condition, string what, int seconds = 60)
  {
    Stopwatch clock = Stopwatch.StartNew();
    // Polls every 200 ms. The limit is checked only after a failed condition, so the default 60 s
    // allows about 300 polls.
    while (!condition()) { if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited for " + what); Thread.Sleep(200); }
  }
  /// <summary>
  /// Any failure reads as empty, so this can be polled inside Until.
  /// </summary>
  public string Text(string id) { try { return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(Script("document.getElementById('" + id + "').textContent")); } catch (Exception) { return ""; } }
  /// <summary>
  /// Done once the field holds a different process than before and the page reports ready again.
  /// </summary>
  public void Restarted(Process before) { Until(() => { Process now = Field<Process>("engine"); return now != null && now != before && Field<bool>("browserPageReady"); }, "the engine to restart"); }
  /// <summary>
  /// On timeout the whole log becomes the message, so the last startup stage reached is visible.
  /// </summary>
  public void Loaded() { try { Until(() => Log.Contains("Startup stage: local accounting page loaded"), "the page to load"); } catch (TimeoutException) { throw new TimeoutException(Log); } }
  public Form Dialog(string title) { Form found = null; Until(() => (found = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) != null, "dialog " + title); return found; }
  public static void Click(Form form, string text)
  {
    ui.Invoke(new Action(() => Controls(form).OfType<Button>().First(b => b.Text == text).PerformClick()));
    // Returns only once the form is disposed or hidden, so the next step sees the dialog's effect.
    Until(() => (bool)ui.Invoke(new Func<bool>(() => form.IsDisposed || !form.Visible)), "the dialog to close");
  }
  public static System.Collections.Generic.IEnumerable<Control> Controls(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in Controls(child)) yield return inner; } }
  public bool Closed { get { return closed; } }
  public void Menu(string text)
  {
    // BeginInvoke, because the item may open a modal dialog and Invoke would block until it
    // closed. Only top-level menus and their direct items are searched, matched by prefix.
    Window.BeginInvoke(new Action(() => Window.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(m => new[] { m }.Concat(m.DropDownItems.OfType<ToolStripItem>())).First(i => i.Text.StartsWith(text)).PerformClick()));
  }
  public void Choose(string title, string path, string button)
  {
    Form dialog = Dialog(title);
    // The exact type check skips ComboBox subclasses; the last plain one receives the path.
    // Posted, since the click may block on a modal loop.
    dialog.BeginInvoke(new Action(() => { Controls(dialog).Where(c => c.GetType() == typeof(ComboBox)).Last().Text = path; Controls(dialog).OfType<Button>().First(b => b.Text == button).PerformClick(); }));
  }
  public void Dispose()
  {
    if (!closed)
    {
      Process engine = Field<Process>("engine");
      // Other forms are disposed first, and canClose is set to true before Close.
      Window.Invoke(new Action(() => { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != Window).ToList()) open.Dispose(); typeof(AccountingWindow).GetField("canClose", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Window, true); Window.Close(); }));
      // Errors are ignored because the engine may already have exited.
      if (engine != null) try { engine.Kill(); engine.WaitForExit(); } catch (Exception) { }
    }
    // Cleanup failures are swallowed so they cannot replace the test's own failure.
    try { Until(() => closed, "the window to close", 30); Directory.Delete(Data, true); } catch (Exception) { }
  }
}
