/*
 * Shows a label print job's HTML in a locked-down WebView2 preview, checks that the fonts and the
 * measured layout match the job's millimetre geometry, then prints it at actual size to a chosen
 * Windows printer. The Shown event starts Prepare, which moves through stage codes LP01 to LP05; a
 * failure or timeout is reported with the current code. The ready flag gates printing, and busy
 * blocks closing while PrintAsync runs. The caller awaits ShowForAsync and then reads Outcome and
 * ErrorMessage. A successful printer name is saved under the data root and preselected next time.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelvoTor;

sealed class LabelPrintDialog : Form {
  readonly LabelPrintJob job;
  readonly CoreWebView2Environment environment;
  readonly string preference;
  readonly Action<string> log;
  /// <summary>
  /// The HTML body served for the single preview navigation; it is disposed in Dispose.
  /// </summary>
  MemoryStream document;
  /// <summary>
  /// busy means a print call is running, closed ends pending async work, and ready means the
  /// preview passed every check.
  /// </summary>
  bool busy, closed, ready;
  readonly WebView2 preview = new WebView2 { Dock = DockStyle.Fill };
  readonly ComboBox printers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 400 };
  readonly Button print = new Button { Text = "چاپ لیبل", AutoSize = true, Enabled = false };
  readonly Button cancel = new Button { Text = "انصراف", AutoSize = true };
  readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(720, 0) };
  readonly Button details = new Button { Text = "کپی گزارش خطا", AutoSize = true, Visible = false };
  /// <summary>
  /// Completes on FormClosed or Dispose. Asynchronous continuations keep awaiting code from running
  /// inside the call that completes it.
  /// </summary>
  readonly TaskCompletionSource<bool> dismissed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
  /// <summary>
  /// The current stage code goes into timeout messages and the copyable diagnostic.
  /// </summary>
  string stage = "LP01", diagnostic = "";
  /// <summary>
  /// Outcome starts as "cancelled" so that closing without printing reports that result.
  /// </summary>
  public string Outcome = "cancelled", ErrorMessage = "";
  public LabelPrintDialog(LabelPrintJob request, CoreWebView2Environment browserEnvironment, string dataRoot, Action<string> logger) {
    job = request; environment = browserEnvironment; log = logger; preference = Path.Combine(dataRoot, "label-printer.txt");
    Text = "چاپ لیبل کالا"; Size = new Size(800, 540); MinimumSize = new Size(680, 420);
    StartPosition = FormStartPosition.CenterParent; RightToLeft = RightToLeft.Yes;
    Font = new Font("Segoe UI", 10); MinimizeBox = false; AutoScaleMode = AutoScaleMode.Dpi;
    FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), FlowDirection = FlowDirection.RightToLeft, WrapContents = true };
    top.Controls.Add(new Label { Text = "چاپگر لیبل", AutoSize = true, Margin = new Padding(8) });
    top.Controls.Add(printers); top.Controls.Add(print); top.Controls.Add(details); top.Controls.Add(cancel); top.SetFlowBreak(cancel, true);
    top.Controls.Add(status); status.Text = string.Format(CultureInfo.InvariantCulture, "{0} لیبل در {1} ردیف · کاغذ {2} × {3} میلی‌متر · اندازهٔ واقعی ۱۰۰٪\nبدون سربرگ و پابرگ؛ ابتدا یک ردیف آزمایشی چاپ کن.", job.Copies, job.Rows, job.Width, job.Height);
    Controls.Add(preview); Controls.Add(top);
    cancel.Click += delegate { Close(); };
    print.Click += async delegate { await PrintLabels(); };
    details.Click += delegate { try { Clipboard.SetText(diagnostic); } catch (Exception) { } };
    // Closing is refused while a print is running; otherwise closed is set so pending waits stop.
    FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; else closed = true; };
    FormClosed += delegate { dismissed.TrySetResult(true); };
    // BeginInvoke queues Prepare on the message loop, so it runs after the Shown handler returns
    // and the form has appeared.
    Shown += delegate { BeginInvoke(new Action(async delegate { await Prepare(); })); };
  }
  /// <summary>
  /// Shows the form modelessly and disables the owner, which acts like a modal dialog while the UI
  /// thread stays free for awaits. The finally block restores the owner's earlier Enabled state.
  /// </summary>
  public async Task ShowForAsync(Form owner) {
    bool wasEnabled = owner.Enabled;
    try { Show(owner); owner.Enabled = false; await dismissed.Task; }
    finally { if (!owner.IsDisposed) { owner.Enabled = wasEnabled; owner.Activate(); } }
  }
  protected override void Dispose(bool disposing) {
    if (disposing) {
      closed = true; dismissed.TrySetResult(true); preview.Dispose();
      if (document != null) document.Dispose();
    }
    base.Dispose(disposing);
  }
  void Stage(string value) { stage = value; log("Label preview stage: " + stage); }
  /// <summary>
  /// Races the operation against a timeout and against dismissal. Only the wait ends; the losing
  /// operation is left running. A timeout throws TimeoutException carrying the stage code.
  /// </summary>
  async Task WaitFor(Task operation, int milliseconds) {
    if (closed) throw new OperationCanceledException();
    Task completed = await Task.WhenAny(operation, Task.Delay(milliseconds), dismissed.Task);
    if (closed || completed == dismissed.Task) throw new OperationCanceledException();
    if (completed != operation) throw new TimeoutException(stage);
    // Awaiting the finished task rethrows its exception if it faulted.
    await operation;
  }
  /// <summary>
  /// Ignored after close. Otherwise it records the error and clears ready so printing stays
  /// disabled.
  /// </summary>
  void Failure(string message) {
    if (closed) return;
    Outcome = "error"; ErrorMessage = message; status.Text = message; ready = false; print.Enabled = false;
  }
  /// <summary>
  /// Embeds the two font files as base64 data URLs because the injected policy allows fonts from
  /// data: only. A missing file throws and is caught in Prepare.
  /// </summary>
  static string FontStyle() {
    string fonts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "web", "fonts"); StringBuilder css = new StringBuilder();
    foreach (string weight in new[] { "Regular", "Bold" }) { byte[] bytes = File.ReadAllBytes(Path.Combine(fonts, "IRANYekanX-" + weight + ".woff2")); css.Append("@font-face{font-family:IRANYekanX;font-weight:").Append(weight == "Bold" ? "700" : "400").Append(";src:url(data:font/woff2;base64,").Append(Convert.ToBase64String(bytes)).Append(") format('woff2');}"); }
    return css.ToString();
  }
  async Task Prepare() {
    try {
      if (closed) return;
      Stage("LP01"); foreach (string printer in PrinterSettings.InstalledPrinters) printers.Items.Add(printer);
      // A missing or unreadable preference file is ignored, and a saved name is used only if that
      // printer is still installed.
      string preferred = ""; try { if (File.Exists(preference)) preferred = File.ReadAllText(preference).Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { } if (printers.Items.Contains(preferred)) printers.SelectedItem = preferred;
      // Choosing a printer enables printing only once the preview is ready and no print is
      // running.
      printers.SelectedIndexChanged += delegate { if (!busy && preview.CoreWebView2 != null && ready) print.Enabled = printers.SelectedIndex >= 0; };
      preview.Visible = true; preview.CreateControl();
      await WaitFor(preview.EnsureCoreWebView2Async(environment), 30000); if (closed) return; CoreWebView2 core = preview.CoreWebView2;
      // Page scripts, messaging, host objects, dev tools, menus and accelerator keys are switched
      // off. The later checks are injected from the host through ExecuteScriptAsync.
      core.Settings.IsScriptEnabled = false; core.Settings.IsWebMessageEnabled = false; core.Settings.AreHostObjectsAllowed = false;
      core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false; core.Settings.IsStatusBarEnabled = false;
      core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
      core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
      core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
      Stage("LP02");
      // Strips link tags and inserts the policy and font styles after the literal "<head>" text.
      // Markup without that exact tag gets neither.
      string safe = Regex.Replace(job.Html, "<link\\b[^>]*>", "", RegexOptions.IgnoreCase);
      safe = safe.Replace("<head>", "<head><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'; font-src data:; img-src data:;\"><style>" + FontStyle() + "</style>");
      // The 2,000,000-byte UTF-8 limit throws ArgumentException, which the general catch in
      // Prepare reports as a preview failure.
      if (Encoding.UTF8.GetByteCount(safe) >= 2000000) throw new ArgumentException("Print document too large");
      document = new MemoryStream(Encoding.UTF8.GetBytes(safe), false);
      LabelPreviewNavigation navigation = new LabelPreviewNavigation(job.Id); TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // The navigation object decides which navigations may proceed; all others are cancelled.
      core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = !navigation.Start(e.Uri, e.NavigationId, e.IsRedirected); };
      core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
        // A result of 0 means the navigation is not the preview's own and is ignored. A positive
        // result completes the load, and a negative one faults it.
        int result = navigation.Complete(e.NavigationId, e.IsSuccess); if (result == 0) return;
        log("Label preview navigation: " + e.WebErrorStatus.ToString());
        if (result > 0) loaded.TrySetResult(true); else loaded.TrySetException(new IOException("Navigation " + e.WebErrorStatus.ToString()));
      };
      core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) {
        log("Label preview process: " + e.ProcessFailedKind.ToString()); loaded.TrySetException(new IOException("Preview process stopped"));
        if (ready && !busy) Failure("پنجرهٔ چاپ متوقف شد. دوباره چاپ لیبل را باز کن. کد LP06");
      };
      // Every request is intercepted. Only a GET for the document at the preview address receives
      // the stored HTML, data: URLs pass untouched, and everything else gets 403.
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
        if (e.Request.Uri == navigation.Address && e.ResourceContext == CoreWebView2WebResourceContext.Document && e.Request.Method == "GET") e.Response = environment.CreateWebResourceResponse(document, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        else if (!e.Request.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) e.Response = environment.CreateWebResourceResponse(null, 403, "Blocked", "Content-Type: text/plain\r\nCache-Control: no-store");
      };
      Stage("LP03"); core.Navigate(navigation.Address); await WaitFor(loaded.Task, 30000); if (closed) return;
      Stage("LP04"); bool fontsReady = false;
      // Polls up to 150 times, each with a 5-second limit and a 100 ms pause. The script requests
      // both weights and reports true only when both are available.
      for (int attempt = 0; attempt < 150 && !closed; attempt++) {
        Task<string> check = core.ExecuteScriptAsync("(()=>{document.fonts.load('12px IRANYekanX');document.fonts.load('700 12px IRANYekanX');return document.fonts.status==='loaded'&&document.fonts.check('12px IRANYekanX')&&document.fonts.check('700 12px IRANYekanX')})()");
        // ExecuteScriptAsync returns the result as JSON text, so a boolean true arrives as the
        // string "true".
        await WaitFor(check, 5000); if (await check == "true") { fontsReady = true; break; } await Task.Delay(100);
      }
      if (closed) return; if (!fontsReady) throw new IOException("Print font did not load");
      Stage("LP05"); string geometry = new JavaScriptSerializer().Serialize(new { width = job.Width, height = job.Height, labelWidth = job.LabelWidth, gap = job.Gap, right = job.Right, columns = job.Columns, rows = job.Rows, copies = job.Copies });
      // Converts millimetres to CSS pixels at 96/25.4 (about 3.78 px per mm) and allows under 1 px
      // of difference. Slots are placed from the row's right edge: with right 2, labelWidth 30 and
      // gap 3, slot 1's left must be r.right − (2+60+3)×3.78 ≈ r.right − 245.7 px.
      Task<string> layout = core.ExecuteScriptAsync("((d)=>{const mm=96/25.4,near=(a,b)=>Math.abs(a-b)<1,rows=[...document.querySelectorAll('.label-print-row')];return rows.length===d.rows&&document.querySelectorAll('.barcode-sticker').length===d.copies&&rows.every(row=>{const r=row.getBoundingClientRect(),slots=[...row.children];return near(r.width,d.width*mm)&&near(r.height,d.height*mm)&&slots.length===d.columns&&slots.every((s,i)=>{const b=s.getBoundingClientRect();return near(b.width,d.labelWidth*mm)&&near(b.height,d.height*mm)&&near(b.top,r.top)&&near(b.left,r.right-(d.right+(i+1)*d.labelWidth+i*d.gap)*mm)})})})(" + geometry + ")");
      await WaitFor(layout, 5000); if (await layout != "true") throw new IOException("Print layout differs from preview");
      ready = true; print.Enabled = printers.SelectedIndex >= 0; log("Label preview ready");
      // Failure runs after ready is set, so with no printers the print button ends up disabled.
      if (printers.Items.Count == 0) Failure("چاپگری در ویندوز پیدا نشد؛ چاپگر را نصب کن و دوباره چاپ لیبل را باز کن.");
    } catch (Exception exception) {
      // Records the stage, exception type, HResult in hex and browser version. The details button
      // copies this text.
      if (closed) return; diagnostic = "Label preview " + stage + " / " + exception.GetType().Name + " / 0x" + exception.HResult.ToString("X8") + " / WebView2 " + environment.BrowserVersionString;
      log(diagnostic); details.Visible = true; Failure("پیش‌نمایش لیبل آماده نشد. هیچ لیبلی ارسال نشده است. کد " + stage + "؛ «کپی گزارش خطا» را بزن.");
    }
  }
  async Task PrintLabels() {
    // Guards against re-entry and against printing before the preview is ready or a printer is
    // chosen.
    if (busy || !ready || printers.SelectedIndex < 0) return;
    busy = true; cancel.Enabled = printers.Enabled = print.Enabled = false; status.Text = "در حال ارسال ردیف‌های لیبل به چاپگر…";
    try {
      CoreWebView2PrintSettings settings = environment.CreatePrintSettings();
      // The page is set to the job's custom size in inches, with zero margins, scale 1 and one
      // page per side, so the output is the label row at actual size.
      settings.PrinterName = Convert.ToString(printers.SelectedItem); settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
      settings.PageWidth = job.WidthInches; settings.PageHeight = job.HeightInches; settings.Orientation = CoreWebView2PrintOrientation.Portrait;
      settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0; settings.ScaleFactor = 1;
      settings.PagesPerSide = 1; settings.Copies = 1; settings.ShouldPrintHeaderAndFooter = false; settings.HeaderTitle = ""; settings.FooterUri = "";
      settings.ShouldPrintBackgrounds = true; settings.ShouldPrintSelectionOnly = false; settings.Duplex = CoreWebView2PrintDuplex.OneSided;
      CoreWebView2PrintStatus result = await preview.CoreWebView2.PrintAsync(settings);
      // The printer is remembered only after success. busy is cleared before Close because
      // FormClosing cancels while busy is set.
      if (result == CoreWebView2PrintStatus.Succeeded) { Outcome = "printed"; try { File.WriteAllText(preference, settings.PrinterName); } catch (Exception) { } busy = false; Close(); return; }
      Outcome = "error"; ErrorMessage = result == CoreWebView2PrintStatus.PrinterUnavailable ? "چاپگر در دسترس نیست؛ اتصال و صف چاپ ویندوز را بررسی کن." : "نتیجهٔ چاپ تأیید نشد؛ پیش از تلاش دوباره، صف چاپ و لیبل‌های خروجی را بررسی کن.";
    } catch (ArgumentException) { Outcome = "error"; ErrorMessage = string.Format(CultureInfo.InvariantCulture, "درایور این اندازه را نپذیرفت. اندازهٔ User را روی عرض {0} و ارتفاع {1} میلی‌متر تنظیم کن.", job.Width, job.Height); }
    catch (Exception) { Outcome = "error"; ErrorMessage = "نتیجهٔ چاپ تأیید نشد؛ پیش از تلاش دوباره، صف چاپ ویندوز را بررسی کن."; }
    // After an error the dialog stays open and the cancel button becomes a close button. The
    // printer list and print button stay disabled, so trying again means reopening the dialog.
    busy = false; status.Text = ErrorMessage; cancel.Text = "بستن"; cancel.Enabled = true;
  }
}
