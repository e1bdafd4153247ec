/*
 * Hosts a local accounting web page inside a WebView2 window and supervises the Python engine
 * process that serves it. StartAccounting launches the engine, waits for a JSON "ready" line that
 * carries a local address, creates or reuses the browser control, and navigates to that address.
 * Switching account, importing an enrollment or backup file, store cutover and updating all follow
 * one pattern: check the page, stop the engine, run the same script in a one-shot command-line
 * mode, then come back through StartAccounting. Shared busy flags and exitLifecycle gate every
 * entry point so transitions do not overlap. A browser generation counter and a document epoch let
 * event handlers from a replaced control or a retired navigation recognise themselves as stale.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelvoTor;

/// <summary>
/// Main form. Every field below is read and written on the UI thread, except where an engine or
/// download callback marshals back with BeginInvoke.
/// </summary>
sealed class AccountingWindow:Form
{
 /// <summary>
 /// Not readonly because RecreateBrowser swaps in a new control. Handlers and async methods capture
 /// the instance they started with and compare it to this field with ReferenceEquals to detect a
 /// replacement.
 /// </summary>
 private WebView2 view=new WebView2();
 private readonly Panel messagePanel=new Panel();
 private readonly Label message=new Label();
 private readonly Button retry=new Button();
 private readonly Button report=new Button();
 /// <summary>
 /// engine is the running server process. engineStopRequested is the process whose standard input
 /// StopEngine has already closed, so a repeated stop waits on it again instead of closing it
 /// twice. trustedEngineAddress is the URL the engine announced as ready; it feeds the camera
 /// permission check and transition stamps.
 /// </summary>
 private Process engine; private Process engineStopRequested; private string trustedEngineAddress;
 /// <summary>
 /// dataRoot holds the startup logs, the WebView2 profile, downloaded updates and the auto-update
 /// marker file. logLock serialises Log, which is called from engine output threads as well as the
 /// UI thread.
 /// </summary>
 private readonly string dataRoot=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MobileAccounting"); private readonly object logLock=new object();
 /// <summary>
 /// Both timeouts are 45 seconds, in milliseconds. exitLifecycle owns the exit-check phases, and
 /// its BlocksActivity property stops new work once an exit is in progress.
 /// </summary>
 private const int BrowserStartupTimeout=45000; private const int PageNavigationTimeout=45000; private readonly ExitBackupLifecycle exitLifecycle=new ExitBackupLifecycle();
 /// <summary>
 /// The automatic update timer fires every 30 seconds. nextUpdateCheck and nextInstallAttempt
 /// throttle network checks and install retries. stagedRelease and stagedInstaller remember a
 /// verified installer across ticks, so it is not downloaded again.
 /// </summary>
 private Process updateBackup; private bool starting,linking,updating,shuttingDown,canClose,printingLabels,checkingUpdate; private double displayZoom=1; private readonly System.Windows.Forms.Timer automaticTimer=new System.Windows.Forms.Timer{Interval=30000}; private readonly CancellationTokenSource automaticCancel=new CancellationTokenSource(); private DateTime nextUpdateCheck=DateTime.MinValue,nextInstallAttempt=DateTime.MinValue; private UpdateRelease stagedRelease; private string stagedInstaller; private ToolStripMenuItem automaticMenu; private string logPath;
 private readonly DesktopNavigationPolicy navigation=new DesktopNavigationPolicy();
 private readonly DesktopDownloadPolicy downloadPolicy=new DesktopDownloadPolicy();
 /// <summary>
 /// Maps the id issued by downloadPolicy to the WebView2 download it tracks. FinishDownload removes
 /// entries from both, so HasActive and this map stay in step.
 /// </summary>
 private readonly Dictionary<long,NativeDownload> nativeDownloads=new Dictionary<long,NativeDownload>();
 /// <summary>
 /// ready receives the engine address. navigationReady exists only while StartAccounting waits,
 /// which tells NavigationCompleted whether to complete it or reveal the page itself. documentEpoch
 /// rises on every document navigation and every retirement, so a stamp taken before a reload no
 /// longer matches after it.
 /// </summary>
 private TaskCompletionSource<string> ready; private TaskCompletionSource<bool> navigationReady; private bool browserNeedsRecreate,browserPageReady,browserNavigationsEnabled,hasPresentedPage,startupFailed; private int browserGeneration; private long documentEpoch;
 public AccountingWindow()
 {
  Text="حسابداری norvolix"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); AutoScaleDimensions=new SizeF(96F,96F); AutoScaleMode=AutoScaleMode.Dpi; FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false; StartPosition=FormStartPosition.CenterScreen;
  // DpiChanged is looked up by reflection and subscribed in the separate non-inlined WatchDpi, so
  // the event is referenced only on frameworks that define it.
  Load+=(s,e)=>FitWindow(true); ResizeEnd+=(s,e)=>FitWindow(false); if(typeof(Form).GetEvent("DpiChanged")!=null)WatchDpi(); Font=new Font("Segoe UI",10); MenuStrip menus=new MenuStrip{RightToLeft=RightToLeft.Yes};
  ToolStripMenuItem account=new ToolStripMenuItem("حسابداری"); account.DropDownItems.Add("چاپ لیبل کالا    Ctrl+W",null,async(s,e)=>await Labels()); account.DropDownItems.Add("چاپ صفحه    Ctrl+P",null,async(s,e)=>await Print()); account.DropDownItems.Add(new ToolStripSeparator()); account.DropDownItems.Add("حساب\u200Cهای کسب\u200Cوکار",null,async(s,e)=>await OpenSection("accounts")); account.DropDownItems.Add("انتخاب حساب روی این رایانه",null,async(s,e)=>await ChooseLocalAccount()); account.DropDownItems.Add("افزودن حساب از فایل اتصال",null,async(s,e)=>await ImportAccountFile(AccountFileKind.Enrollment)); account.DropDownItems.Add("پشتیبان\u200Cها و آرشیو آنلاین",null,async(s,e)=>await OpenSection("store-backups")); account.DropDownItems.Add("بازیابی حساب از بکاپ",null,async(s,e)=>await ImportAccountFile(AccountFileKind.Backup)); account.DropDownItems.Add("آرشیو آنلاین مدیر در مرورگر",null,(s,e)=>{try{Process.Start(new ProcessStartInfo("https://accounting.panel-dortavio.example/backup-manager.html"){UseShellExecute=true});}catch(Exception error){Log("Archive browser: "+error.GetType().Name);MessageBox.Show(this,"مرورگر باز نشد؛ آرشیو آنلاین را از صفحهٔ بکاپ باز کن.","آرشیو آنلاین");}});account.DropDownItems.Add(new ToolStripSeparator()); account.DropDownItems.Add("خروج",null,(s,e)=>Close()); menus.Items.Add(account);
  // Each edit command focuses the browser and replays its shortcut with SendKeys. keys is copied
  // inside the loop so every lambda keeps its own shortcut, and nothing is sent until a page has
  // loaded.
  ToolStripMenuItem edit=new ToolStripMenuItem("ویرایش"); foreach(string[] command in new[]{new[]{"واگرد    Ctrl+Z","^z"},new[]{"انجام دوباره    Ctrl+Y","^y"},new[]{"برش    Ctrl+X","^x"},new[]{"کپی    Ctrl+C","^c"},new[]{"چسباندن    Ctrl+V","^v"},new[]{"انتخاب همه    Ctrl+A","^a"}}){string keys=command[1];edit.DropDownItems.Add(command[0],null,(s,e)=>{if(browserPageReady){view.Focus();SendKeys.SendWait(keys);}});} menus.Items.Add(edit);
  ToolStripMenuItem display=new ToolStripMenuItem("نمایش"); display.DropDownItems.Add("تازه\u200Cسازی صفحه    Ctrl+R",null,async(s,e)=>await ReloadPage()); menus.Items.Add(display);
  display.DropDownItems.Add(new ToolStripSeparator()); display.DropDownItems.Add("کوچک\u200Cتر کردن نوشته\u200Cها",null,(s,e)=>SetDisplayZoom(displayZoom-0.1)); display.DropDownItems.Add("اندازهٔ عادی نوشته\u200Cها (۱۰۰٪)",null,(s,e)=>SetDisplayZoom(1)); display.DropDownItems.Add("بزرگ\u200Cتر کردن نوشته\u200Cها",null,(s,e)=>SetDisplayZoom(displayZoom+0.1));
  // The update dialog opens only when nothing else is running and no download is active. It
  // receives InstallUpdate as its install callback, with the updates folder under dataRoot as its
  // working folder.
  menus.Items.Add("به\u200Cروزرسانی برنامه",null,(s,e)=>{if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown||checkingUpdate)return;if(!RequireNoDownloads("به\u200Cروزرسانی"))return;using(UpdateDialog dialog=new UpdateDialog(Path.Combine(dataRoot,"updates"),InstallUpdate)){dialog.ShowDialog(this);}});
  // The preference is stored as a marker file whose existence means "disabled". Re-enabling
  // deletes the marker and resets nextUpdateCheck to MinValue, so the next tick checks at once.
  // FormClosed stops the timer and cancels any in-flight check or download.
  automaticMenu=new ToolStripMenuItem("به\u200Cروزرسانی خودکار در زمان بیکاری"){CheckOnClick=true,Checked=!File.Exists(Path.Combine(dataRoot,"auto-update-disabled"))};automaticMenu.CheckedChanged+=(s,e)=>{try{Directory.CreateDirectory(dataRoot);string marker=Path.Combine(dataRoot,"auto-update-disabled");if(automaticMenu.Checked){if(File.Exists(marker))File.Delete(marker);nextUpdateCheck=DateTime.MinValue;}else File.WriteAllText(marker,"disabled");}catch(Exception error){Log("Update preference: "+error.Message);}};menus.Items.Add(automaticMenu);automaticTimer.Tick+=async(s,e)=>await AutomaticUpdate();automaticTimer.Start();FormClosed+=(s,e)=>{automaticTimer.Stop();automaticCancel.Cancel();};
  menus.Items.Add("دربارهٔ برنامه",null,(s,e)=>MessageBox.Show(this,"حسابداری norvolix\nنسخهٔ "+Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+" ویندوز\nاطلاعات دفتر محلی روی رایانهٔ اصلی فروشگاه ذخیره می\u200Cشود. بکاپ محلی ساعتی است؛ ارسال آنلاین پس از تنظیم بکاپ و اتصال اینترنت انجام می\u200Cشود.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information));
  // The browser and the message panel both fill the form; z-order decides which one is visible.
  // Startup, failures and transitions bring messagePanel to the front, and success hides it.
  view.Dock=DockStyle.Fill; view.Visible=true; Controls.Add(view); messagePanel.Dock=DockStyle.Fill; messagePanel.BackColor=Color.FromArgb(242,248,249);
  message.Dock=DockStyle.Fill; message.TextAlign=ContentAlignment.MiddleCenter; message.RightToLeft=RightToLeft.Yes; message.Text="در حال باز کردن حسابداری…";
  FlowLayoutPanel commands=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(16)};
  // Retry has three meanings. It resumes waiting for a committed shutdown, reopens the
  // shutdown-failure acknowledgement, or restarts the engine and page when no exit is in progress.
  retry.Text="تلاش دوباره"; retry.AutoSize=true; retry.Visible=false; retry.Click+=async(s,e)=>{if(exitLifecycle.RetryWait()){await FinishCommittedExit();}else if(exitLifecycle.Phase==ExitBackupPhase.FailureAcknowledgement){AcknowledgeShutdownFailure();}else if(!exitLifecycle.BlocksActivity)await StartAccounting();};
  // Opens the current startup log in Notepad. The path is wrapped by Quote because it is passed as
  // a command-line argument.
  report.Text="نمایش گزارش خطا"; report.AutoSize=true; report.Visible=false; report.Click+=(s,e)=>{if(File.Exists(logPath))Process.Start(new ProcessStartInfo("notepad.exe",Quote(logPath)){UseShellExecute=false});};
  commands.Controls.Add(retry);commands.Controls.Add(report);messagePanel.Controls.Add(message);messagePanel.Controls.Add(commands);Controls.Add(messagePanel);Controls.Add(menus);
  MainMenuStrip=menus;
  // Startup begins only once the window is shown, so the handle exists for the BeginInvoke calls
  // made from engine and browser events. Closing is routed through CloseAccounting.
  Shown+=async(s,e)=>await StartAccounting(); FormClosing+=CloseAccounting;
 }
 /// <summary>
 /// Strips embedded double quotes instead of escaping them, then wraps the value in quotes. For
 /// example, a"b becomes "ab". Every path and the chosen account id pass through here before
 /// reaching a command line.
 /// </summary>
 private static string Quote(string value){return "\""+value.Replace("\"","")+"\"";}
 /// <summary>
 /// Appends one line made of a UTC ISO-8601 timestamp and the text. Any error is swallowed,
 /// including the null path before StartAccounting has set logPath, so logging never interrupts its
 /// caller.
 /// </summary>
 private void Log(string value)
 {
  try
  {
   lock(logLock)
   {
    File.AppendAllText(logPath, DateTime.UtcNow.ToString("o")+" "+value+Environment.NewLine, Encoding.UTF8);
   }
  }catch{}
 }
 /// <summary>
 /// Puts the window into the startup-failed state. Navigation is retired so late completions are
 /// ignored. The user message is chosen by looking for a marker prefix anywhere in detail; detail
 /// usually holds the full exception text followed by the log. Does nothing during shutdown or
 /// after disposal.
 /// </summary>
 private void Fail(string detail)
 {
  if(shuttingDown||IsDisposed) return; Log(detail); startupFailed=true; browserPageReady=false; RetireNavigation(); view.Visible=true; messagePanel.Visible=true; messagePanel.BringToFront();
  message.Text=detail.Contains("ACCOUNTING_PORT_BUSY")?"نسخهٔ قبلی حسابداری هنوز باز است.\nپنجرهٔ اجرای قبلی را ببند و «تلاش دوباره» را بزن.":detail.Contains("WINDOW_BROWSER_INITIALIZATION_TIMEOUT")?"محیط نمایش برنامه در زمان مناسب آماده نشد.\n«تلاش دوباره» را بزن؛ اطلاعات و فرم\u200Cهای ذخیره\u200Cشده حفظ می\u200Cشوند.":detail.Contains("WINDOW_NAVIGATION_TIMEOUT")?"صفحهٔ حسابداری در زمان مناسب باز نشد.\n«تلاش دوباره» را بزن یا گزارش خطا را باز کن. اطلاعات حسابداری حفظ شده است.":"حسابداری باز نشد.\nبرای دیدن علت، «نمایش گزارش خطا» را بزن.\nاطلاعات حسابداری را حذف نکن."; retry.Visible=true; report.Visible=File.Exists(logPath);
 }
 /// <summary>
 /// Turns off NavigationStarting acceptance, bumps the document epoch and clears the navigation
 /// tracker. Together these make any in-flight navigation count as stale.
 /// </summary>
 private void RetireNavigation(){browserNavigationsEnabled=false;documentEpoch++;navigation.Reset();}
 /// <summary>
 /// Starts the engine and the page. Account, import, cutover and update flows also call this once
 /// they have stopped the engine, so it must run when no engine is running.
 /// </summary>
 private async Task StartAccounting()
 {
  // Re-entry guard. Each of these flags means some other flow owns the engine or the browser right
  // now.
  if(exitLifecycle.BlocksActivity||printingLabels||starting||shuttingDown||linking||updating) return;
  // An update backup helper that is still running must finish before a new engine starts.
  // BackupFinished also disposes it once it has exited.
  if(!BackupFinished()){message.Text="پشتیبان\u200Cگیری هنوز تمام نشده است؛ کمی صبر کن و «تلاش دوباره» را بزن.";retry.Visible=true;return;}
  // With a page already showing, active downloads block a restart. On a failed startup the tracked
  // downloads are cancelled first, and the restart goes ahead only if none is still active.
  if(downloadPolicy.HasActive){if(browserPageReady||!CancelTrackedDownloads()){MessageBox.Show(this,"دانلود خروجی هنوز تمام نشده است؛ پس از پایان یا لغو آن دوباره تلاش کن.","دانلود خروجی");return;}}
  // Set before the try so the finally block always clears it, including on early returns.
  starting=true;
  startupFailed=false; browserPageReady=false; retry.Visible=report.Visible=false; RetireNavigation(); view.Visible=true; messagePanel.Visible=true; messagePanel.BringToFront(); message.Text="در حال باز کردن حسابداری…";
  try
  {
   // Rotates the log: the previous run's file is kept as the "previous" log, and a fresh file is
   // started with a header line.
   Directory.CreateDirectory(Path.Combine(dataRoot,"startup-logs")); logPath=Path.Combine(dataRoot,"startup-logs","windows-desktop-last.log"); if(File.Exists(logPath))File.Copy(logPath,Path.Combine(dataRoot,"startup-logs","windows-desktop-previous.log"),true); File.WriteAllText(logPath,"PelvoTor Windows 0.20.84\r\n",Encoding.UTF8);
   // An empty version string means no WebView2 runtime is installed; the exception text reaches
   // the failure screen.
   string runtime=CoreWebView2Environment.GetAvailableBrowserVersionString(); if(string.IsNullOrEmpty(runtime)) throw new Exception("WebView2 is missing. Run the full accounting installer again."); Log("Startup stage: runtime available "+runtime);
   // Any earlier engine is stopped before a new one starts, because the engine reports a busy port
   // when two run at once.
   await StopEngine(); Log("Startup stage: starting local accounting engine"); string dir=AppDomain.CurrentDomain.BaseDirectory; string python=Path.Combine(dir,"runtime","python.exe"), script=Path.Combine(dir,"app","windows_engine.py");
   if(!File.Exists(python)||!File.Exists(script)) throw new IOException("Application files are incomplete. Run the installer again.");
   // pending is captured in a local so that output and exit events of this process complete only
   // this attempt's source. RunContinuationsAsynchronously keeps TrySetResult from running the
   // rest of StartAccounting on the output reader thread.
   ready=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);var pending=ready;var startupEngineExited=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
   // Standard input is redirected because StopEngine asks the engine to exit by closing it.
   Process startupEngine=new Process{StartInfo=new ProcessStartInfo(python,"-X utf8 -u "+Quote(script)){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8},EnableRaisingEvents=true};
   // Each stdout line is tried as a JSON object. Only {"status":"ready","url":...} with an address
   // that DesktopPolicy.IsReadyAddress accepts completes startup. Every other line, parseable or
   // not, goes to the log.
   startupEngine.OutputDataReceived+=(s,e)=>{if(e.Data==null)return;try{var value=new JavaScriptSerializer().DeserializeObject(e.Data) as Dictionary<string,object>;if(value!=null&&value.ContainsKey("status")&&Convert.ToString(value["status"])=="ready"&&value.ContainsKey("url")&&DesktopPolicy.IsReadyAddress(Convert.ToString(value["url"])))pending.TrySetResult(Convert.ToString(value["url"]));else Log(e.Data);}catch{Log(e.Data);}};
   startupEngine.ErrorDataReceived+=(s,e)=>{if(e.Data!=null)Log(e.Data);};
   // On exit, any wait for readiness fails at once. If this is still the current engine and no
   // shutdown or update is running, the UI thread is told: during startup the navigation wait is
   // faulted, and afterwards the failure screen is shown. BeginInvoke on a form without a handle
   // throws InvalidOperationException, which is ignored.
   startupEngine.Exited+=(s,e)=>{startupEngineExited.TrySetResult(true);pending.TrySetException(new Exception("Accounting engine stopped before it became ready."));if(!IsDisposed&&!shuttingDown&&!updating&&ReferenceEquals(engine,startupEngine)){try{BeginInvoke(new Action(()=>{if(shuttingDown||updating||linking||!ReferenceEquals(engine,startupEngine))return;var exited=new IOException("ACCOUNTING_ENGINE_EXITED_DURING_STARTUP: accounting engine stopped.");if(starting&&navigationReady!=null)navigationReady.TrySetException(exited);else if(!starting)Fail("Accounting engine stopped. Reopen the application.");}));}catch(InvalidOperationException){}}};
   // engine is assigned before Start so the Exited handler's ReferenceEquals check matches even if
   // the process dies immediately.
   engine=startupEngine; startupEngine.Start(); startupEngine.BeginOutputReadLine(); startupEngine.BeginErrorReadLine();
   // Whichever comes first wins. An early engine exit faults pending, so the wait does not always
   // last the full 45 seconds.
   if(await Task.WhenAny(pending.Task,Task.Delay(BrowserStartupTimeout))!=pending.Task)throw new TimeoutException("Accounting startup timed out.");
   // Re-awaiting rethrows the engine-exit exception if pending failed instead of completing.
   string engineAddress=await pending.Task; trustedEngineAddress=engineAddress; Log("Startup stage: local accounting engine ready");
   if(shuttingDown) return;
   // Set when an earlier browser initialisation timed out or a browser process failure asked for a
   // new control.
   if(browserNeedsRecreate) RecreateBrowser();
   if(view.CoreWebView2==null)
   {
    // Marked before initialising, so a failure partway through forces a fresh control next time.
    // Cleared only once configuration succeeds.
    browserNeedsRecreate=true;
    Log("Startup stage: creating browser environment");
    // The profile folder under dataRoot is reused by every control, so recreating the control
    // keeps stored page data.
    Task<CoreWebView2Environment> environmentTask=CoreWebView2Environment.CreateAsync(null,Path.Combine(dataRoot,"desktop-webview"));
    // Each browser step gets its own 45-second deadline. The engine-exit task is passed alongside,
    // and the marker text in the message lets Fail and the catch block recognise the timeout.
    await DesktopTaskDeadline.Wait(environmentTask,BrowserStartupTimeout,"WINDOW_BROWSER_INITIALIZATION_TIMEOUT: environment",startupEngineExited.Task);
    CoreWebView2Environment environment=await environmentTask;
    if(shuttingDown) return;
    Log("Startup stage: initializing visible browser control");view.Visible=true;view.CreateControl();
    // The control is created explicitly before EnsureCoreWebView2Async, so initialisation has a
    // window handle to attach to.
    await DesktopTaskDeadline.Wait(view.EnsureCoreWebView2Async(environment),BrowserStartupTimeout,"WINDOW_BROWSER_INITIALIZATION_TIMEOUT: control",startupEngineExited.Task);if(shuttingDown)return;
    await ConfigureBrowser(); browserNeedsRecreate=false; Log("Startup stage: browser control ready");
   }
   // A fresh completion source for this navigation. NavigationCompleted completes or faults it
   // instead of revealing the page itself.
   navigation.Reset();navigationReady=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
   // Navigations are accepted from here on; RetireNavigation turns this off again.
   Log("Startup stage: navigating to local accounting page"); browserNavigationsEnabled=true;
   view.CoreWebView2.Navigate(DesktopPolicy.StartupAddress(Assembly.GetExecutingAssembly().GetName().Version,engineAddress));
   await DesktopTaskDeadline.Wait(navigationReady.Task,PageNavigationTimeout,"WINDOW_NAVIGATION_TIMEOUT",startupEngineExited.Task);if(shuttingDown)return;
   // The page is declared ready only after the navigation wait succeeds; hasPresentedPage then
   // stays true for transition checks.
   browserPageReady=true;hasPresentedPage=true;startupFailed=false; messagePanel.Visible=false; view.Visible=true; view.Focus(); Log("Startup stage: local accounting page loaded");
  }
  catch(Exception ex)
  {
   // Every failure retires navigation and faults the wait. A browser-initialisation timeout marks
   // the control for replacement, because a half-initialised control is not reused.
   RetireNavigation();if(navigationReady!=null)navigationReady.TrySetException(ex);if(ex.Message.Contains("WINDOW_BROWSER_INITIALIZATION_TIMEOUT"))browserNeedsRecreate=true;
   // Engine shutdown errors are only logged, so the original failure is what gets shown.
   try{await StopEngine();}catch(Exception stopError){Log(stopError.ToString());}
   // The whole log is appended so the failure text includes the engine's own output.
   string detail=ex.ToString(); try{if(File.Exists(logPath))detail+="\n"+File.ReadAllText(logPath);}catch{}
   Fail(detail);
  }
  finally
  {
   // Cleared on every exit path, so later completions, such as a user reload, reveal the page
   // directly.
   navigationReady=null;
   starting=false;
  }
 }
 /// <summary>
 /// Replaces the WebView2 control and keeps the profile folder. Bumping browserGeneration makes
 /// every handler bound to the old control fail its isCurrent check. The new control takes the menu
 /// strip's child index, and the message panel is raised above it until the next successful
 /// navigation.
 /// </summary>
 private void RecreateBrowser()
 {
  Log("Startup stage: recreating failed browser control; profile preserved");browserGeneration++;var old=view;Controls.Remove(old);old.Dispose();view=new WebView2{Dock=DockStyle.Fill,Visible=true};Controls.Add(view);Controls.SetChildIndex(view,Controls.GetChildIndex(MainMenuStrip));messagePanel.Visible=true;messagePanel.BringToFront();navigation.Reset();browserNeedsRecreate=false;
 }
 /// <summary>
 /// Kept out of line so the DpiChanged event reference is resolved only when this method is
 /// actually called.
 /// </summary>
 [MethodImpl(MethodImplOptions.NoInlining)] private void WatchDpi(){DpiChanged+=(s,e)=>BeginInvoke(new Action(()=>FitWindow(false)));}
 [MethodImpl(MethodImplOptions.NoInlining)] private int WindowDpi(){return DeviceDpi;}
 /// <summary>
 /// Sizes the fixed window from the screen's work area and DPI, falling back to 96 where DeviceDpi
 /// does not exist. Example: a 1920x1040 work area at (0,0) with a fit of 1200x800 and center true
 /// gives x=360 and y=120. Without centering, the current position is clamped so the window stays
 /// inside the work area.
 /// </summary>
 private void FitWindow(bool center)
 {
  if(IsDisposed||WindowState!=FormWindowState.Normal) return; Rectangle area=Screen.FromControl(this).WorkingArea; int[] fit=DesktopWindowLayout.Fit(area.Width,area.Height,typeof(Control).GetProperty("DeviceDpi")!=null?WindowDpi():96); Size size=new Size(fit[0],fit[1]);
  int x=center?area.Left+(area.Width-size.Width)/2:Math.Max(area.Left,Math.Min(Left,area.Right-size.Width));
  int y=center?area.Top+(area.Height-size.Height)/2:Math.Max(area.Top,Math.Min(Top,area.Bottom-size.Height));
  // Size limits are cleared before Bounds changes so the old limits cannot veto the new size, then
  // pinned to that size so the user cannot resize.
  MinimumSize=Size.Empty; MaximumSize=Size.Empty; Bounds=new Rectangle(x,y,size.Width,size.Height); MinimumSize=MaximumSize=size;
 }
 protected override void WndProc(ref Message message)
 {
  // Win32 WM_SYSCOMMAND with the low four bits masked off. The size and maximize commands are
  // swallowed, which keeps the window at the size FitWindow chose.
  if(message.Msg==0x0112){long command=(long)message.WParam&0xFFF0;if(command==0xF000||command==0xF030)return;}
  base.WndProc(ref message);
 }
 private void SetDisplayZoom(double value)
 {
  // Rounds to one decimal and clamps to 0.8–1.3. For example, 1.3 + 0.1 stays 1.3, and 0.75 rounds
  // to 0.8. The value is kept even without a browser so ConfigureBrowser can apply it later.
  displayZoom=Math.Max(0.8,Math.Min(1.3,Math.Round(value,1))); if(view.CoreWebView2!=null)view.ZoomFactor=displayZoom;
 }
 /// <summary>
 /// Wires every event of one freshly initialised control. The control and generation are captured,
 /// and isCurrent lets each handler drop events once the control is replaced, disposed or shutting
 /// down.
 /// </summary>
 private async Task ConfigureBrowser()
 {
  WebView2 browser=view;int generation=browserGeneration;
  Func<bool> isCurrent=()=>generation==browserGeneration&&ReferenceEquals(view,browser)&&!IsDisposed&&!shuttingDown;
  CoreWebView2 core=browser.CoreWebView2;browser.ZoomFactor=displayZoom;
  core.Settings.IsZoomControlEnabled=false;
  // Each document-created script defines a read-only marker only in the top frame of the local
  // origin, so pages can detect the desktop host and its native label printing.
  await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top&&location.origin==='http://127.0.0.1:4317'){Object.defineProperty(window,'accountingWindowsDesktop',{value:true})}");
  core.Settings.AreHostObjectsAllowed=false;core.Settings.AreDevToolsEnabled=false;core.Settings.IsStatusBarEnabled=false;core.Settings.AreBrowserAcceleratorKeysEnabled=false;
  await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top&&location.origin==='http://127.0.0.1:4317'){Object.defineProperty(window,'accountingNativeLabelPrinting',{value:1})}");
  // Page messages act only when both the sender and the current page are local. JSON over
  // 4,000,000 characters is dropped. Each recognised action is posted with BeginInvoke so its
  // async work starts after the handler returns. A cutover capability must be exactly 64 lowercase
  // hex characters. Malformed JSON raises ArgumentException, which is ignored.
  core.WebMessageReceived+=(s,e)=>
  {
   if(!isCurrent())return;
   if(!DesktopPolicy.IsLocal(e.Source)||!DesktopPolicy.IsLocal(view.Source?.AbsoluteUri))return;
   try{if(e.WebMessageAsJson.Length>4000000)return;var value=new JavaScriptSerializer{MaxJsonLength=4000000}.DeserializeObject(e.WebMessageAsJson) as Dictionary<string,object>;if(value!=null&&value.ContainsKey("action")&&Equals(value["action"],"print-labels")){BeginInvoke(new Action(async()=>await PrintLabels(core,value,isCurrent)));return;}if(value!=null&&value.Count==1&&value.ContainsKey("action")&&Convert.ToString(value["action"])=="select-enrollment"){BeginInvoke(new Action(async()=>await ImportAccountFile(AccountFileKind.Enrollment)));return;}if(value!=null&&value.Count==2&&value.ContainsKey("action")&&value.ContainsKey("capability")&&Convert.ToString(value["action"])=="independent-cutover"){string transferCapability=Convert.ToString(value["capability"]);if(System.Text.RegularExpressions.Regex.IsMatch(transferCapability??"", @"\A[0-9a-f]{64}\z"))BeginInvoke(new Action(async()=>await CutoverStore(transferCapability)));}}catch(ArgumentException){}
  };
  // Decides every navigation. While navigations are retired, the id is recorded as non-document so
  // its completion is ignored, and it is cancelled. Local documents go ahead and bump the epoch.
  // Everything else is cancelled, and user-initiated external links open in the shell instead.
  core.NavigationStarting+=(s,e)=>
  {
   if(!isCurrent()){e.Cancel=true;return;}
   if(!browserNavigationsEnabled){navigation.Begin(e.NavigationId,false);e.Cancel=true;Log("Browser navigation "+e.NavigationId.ToString()+": retired startup; cancelled");return;}
   bool isDocument=DesktopPolicy.IsDocument(e.Uri);if(isDocument)documentEpoch++;navigation.Begin(e.NavigationId,isDocument);Log("Browser navigation "+e.NavigationId.ToString()+(isDocument?": local document":": intentionally cancelled"));if(isDocument)return;
   e.Cancel=true;
   if(e.IsUserInitiated&&DesktopPolicy.IsExternalLink(e.Uri))try{Process.Start(new ProcessStartInfo(e.Uri){UseShellExecute=true});}catch(Exception error){Log("External link could not open: "+error.GetType().Name);}
  };
  // Completions count only if the tracker knew the id as a live document navigation. A failure
  // faults a pending startup wait or shows the failure screen. A success completes the startup
  // wait, or, for a later reload or link, reveals the page directly.
  core.NavigationCompleted+=(s,e)=>
  {
   if(!isCurrent()||!browserNavigationsEnabled)return;DesktopNavigationOutcome outcome=navigation.Complete(e.NavigationId,e.IsSuccess);
   if(outcome==DesktopNavigationOutcome.Ignored){Log("Browser navigation "+e.NavigationId.ToString()+": cancelled, superseded or retired completion");return;}
   Log("Browser navigation "+e.NavigationId.ToString()+": "+e.WebErrorStatus.ToString());
   if(outcome==DesktopNavigationOutcome.Failed){var failure=new IOException("The accounting page could not load: "+e.WebErrorStatus.ToString());if(navigationReady!=null)navigationReady.TrySetException(failure);else Fail(failure.Message);return;}
   if(navigationReady!=null){navigationReady.TrySetResult(true);return;}
   browserPageReady=true;hasPresentedPage=true;startupFailed=false;messagePanel.Visible=false;view.Visible=true;view.Focus();
  };
  // Pop-ups never open. A local document loads in the same view, and a user-initiated external
  // link goes to the shell.
  core.NewWindowRequested+=(s,e)=>{e.Handled=true;if(!isCurrent())return;if(DesktopPolicy.IsDocument(e.Uri))core.Navigate(e.Uri);else if(e.IsUserInitiated&&DesktopPolicy.IsExternalLink(e.Uri))try{Process.Start(new ProcessStartInfo(e.Uri){UseShellExecute=true});}catch(Exception error){Log("External window could not open: "+error.GetType().Name);}};
  // Becomes false when permission denial cannot be attached to a frame. CameraMayPrompt receives
  // this flag.
  bool frameIsolationReady=true;
  core.FrameCreated+=(s,created)=>{try{created.Frame.PermissionRequested+=(frameSender,request)=>{request.State=CoreWebView2PermissionState.Deny;try{request.Handled=true;request.SavesInProfile=false;}catch(Exception error){frameIsolationReady=false;Log("Camera frame denial: "+error.GetType().Name);}};}catch(Exception error){frameIsolationReady=false;Log("Camera frame isolation unavailable: "+error.GetType().Name);}};
  core.PermissionRequested+=(s,e)=>
  {
   // Denial is set first, so any exception below leaves the request denied. Default, which lets
   // WebView2 prompt, is chosen only when CameraMayPrompt accepts the origin, the camera kind,
   // user initiation and an idle ready page.
   e.State=CoreWebView2PermissionState.Deny;
   try{e.SavesInProfile=false;if(DesktopPolicy.CameraMayPrompt(e.Uri,core.Source,trustedEngineAddress,e.PermissionKind==CoreWebView2PermissionKind.Camera,e.IsUserInitiated,isCurrent()&&!exitLifecycle.BlocksActivity&&browserPageReady&&browserNavigationsEnabled&&!starting&&!linking&&!updating,frameIsolationReady))e.State=CoreWebView2PermissionState.Default;}catch(Exception error){Log("Camera permission remains denied: "+error.GetType().Name);}
  };
  core.ProcessFailed+=(s,e)=>
  {
   // DesktopPolicy maps the failure kind to a recovery. If the kind means the browser was
   // terminated, downloads tied to this control are dropped first.
   if(!isCurrent())return;string kind=e.ProcessFailedKind.ToString();DesktopBrowserRecovery recover=DesktopPolicy.BrowserFailure(kind);Log("Browser process event: "+kind+"; recovery="+recover.ToString());
   if(DesktopDownloadPolicy.BrowserTerminated(kind))RetireBrowserDownloads(browser,generation);
   if(recover==DesktopBrowserRecovery.KeepPage)return;
   // OR-assignment keeps an earlier recreate request that this failure does not itself require.
   browserNeedsRecreate |= recover==DesktopBrowserRecovery.Recreate;
   browserPageReady=false;RetireNavigation();
   var failure=new IOException("The accounting window stopped: "+kind);
   if(navigationReady!=null)navigationReady.TrySetException(failure);else Fail(failure.Message);
  };
  core.DownloadStarting+=(s,e)=>
  {
   // Tracking starts before anything can fail, so HasActive blocks transitions from the first
   // moment. item.Cancel cancels through the event arguments while the deferral is open;
   // complete() then switches it to FallbackCancel, which cancels the live operation.
   NativeDownload item=new NativeDownload{Id=downloadPolicy.Begin(),Generation=generation,Browser=browser};nativeDownloads.Add(item.Id,item);CoreWebView2Deferral deferred=null;bool deferralFinished=false;
   item.Cancel=()=>{e.Cancel=true;if(!deferralFinished&&deferred!=null)deferred.Complete();deferralFinished=true;};
   item.FallbackCancel=()=>{if(item.Operation==null)throw new InvalidOperationException("Download operation unavailable.");item.Operation.Cancel();};
   Action complete=()=>{
    // deferralFinished makes complete() run its body only once, whichever path calls it first.
    if(deferralFinished)return;deferralFinished=true;item.Cancel=item.FallbackCancel;item.FallbackCancel=null;
    try{if(deferred!=null)deferred.Complete();}catch(Exception error){Log("Download deferral: "+error.GetType().Name);StopDownload(item);}
    // The state is read once right after release, in case the download finished while deferred.
    if(downloadPolicy.Contains(item.Id))ObserveDownload(item);
   };
   try
   {
    item.Operation=e.DownloadOperation;
    item.Handler=(sender,args)=>ObserveDownload(item);
    item.Operation.StateChanged+=item.Handler;
    deferred=e.GetDeferral();
    e.Handled=true;
    // Downloads are refused unless a stable local page started them and no other flow is running.
    if(!isCurrent()||exitLifecycle.BlocksActivity||starting||linking||updating||!browserPageReady||!browserNavigationsEnabled||!DesktopPolicy.IsDocument(item.Operation.Uri)){StopDownload(item);complete();return;}
    // The save dialog runs later on the UI thread while the deferral holds the download, so this
    // handler can return.
    BeginInvoke(new Action(()=>{
     bool accepted=false;
     try
     {
      if(!downloadPolicy.Contains(item.Id)||!isCurrent()||exitLifecycle.BlocksActivity||starting||linking||updating||!browserPageReady||!browserNavigationsEnabled)return;
      // Conditions are checked again after the modal dialog because a transition or browser
      // failure may have happened while it was open. The chosen path is written back into the
      // event before the deferral is completed.
      using(SaveFileDialog dialog=new SaveFileDialog{Title="ذخیرهٔ خروجی حسابداری",FileName=DesktopPolicy.SafeFilename(e.ResultFilePath),InitialDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"),Filter="همهٔ فایل\u200Cها|*.*",OverwritePrompt=true,RestoreDirectory=true}){if(dialog.ShowDialog(this)!=DialogResult.OK||!downloadPolicy.Contains(item.Id)||!isCurrent()||exitLifecycle.BlocksActivity||starting||linking||updating||!browserPageReady||!browserNavigationsEnabled)return;e.ResultFilePath=dialog.FileName;accepted=true;}
     }catch(Exception error){Log("Download selection failed: "+error.GetType().Name);QueueDownloadNotice(item,"دریافت فایل شروع نشد؛ دوباره خروجی را دریافت کن.");}
     finally{if(!accepted)StopDownload(item);complete();}
    }));
   }catch(Exception error){StopDownload(item);complete();Log("Download setup failed: "+error.GetType().Name);QueueDownloadNotice(item,"دریافت فایل شروع نشد؛ دوباره خروجی را دریافت کن.");}
  };
  // F11 is swallowed. Ctrl+W, Ctrl+P and Ctrl+R run the same commands as the menu; they are posted
  // so the key event finishes first.
  view.KeyDown+=(s,e)=>
  {
   if(e.KeyCode==Keys.F11)e.Handled=e.SuppressKeyPress=true;
   if(!e.Control)return;
   if(e.KeyCode==Keys.W){e.Handled=e.SuppressKeyPress=true;BeginInvoke(new Action(async()=>await Labels()));}
   else if(e.KeyCode==Keys.P){e.Handled=e.SuppressKeyPress=true;BeginInvoke(new Action(async()=>await Print()));}
   else if(e.KeyCode==Keys.R){e.Handled=e.SuppressKeyPress=true;BeginInvoke(new Action(async()=>await ReloadPage()));}
  };
 }
 /// <summary>
 /// Returns true when no download is tracked. Otherwise it tells the user and returns false.
 /// </summary>
 private bool RequireNoDownloads(string title)
 {
  if(!downloadPolicy.HasActive)return true;
  MessageBox.Show(this,"دریافت خروجی یا بکاپ هنوز تمام نشده است؛ پس از پایان یا لغو دانلود دوباره تلاش کن.",title,MessageBoxButtons.OK,MessageBoxIcon.Information);return false;
 }
 private void FinishDownload(NativeDownload item)
 {
  // downloadPolicy.Finish returning false means the id is unknown or already finished, so a second
  // call does nothing. Finishing is set before the handler is detached so ObserveDownload ignores
  // late events.
  if(item==null||!downloadPolicy.Finish(item.Id))return;item.Finishing=true;nativeDownloads.Remove(item.Id);
  if(item.Handler!=null){try{item.Operation.StateChanged-=item.Handler;}catch(Exception error){Log("Download observer detach: "+error.GetType().Name);}item.Handler=null;}
 }
 private void QueueDownloadNotice(NativeDownload item,string text)
 {
  // Each item shows at most one notice, and only while the browser that owned it is still the
  // current one.
  if(item==null||item.NoticePosted||IsDisposed)return;item.NoticePosted=true;
  try{BeginInvoke(new Action(()=>{if(IsDisposed||shuttingDown||exitLifecycle.BlocksActivity||item.Generation!=browserGeneration||!ReferenceEquals(item.Browser,view))return;MessageBox.Show(this,text,"ذخیرهٔ خروجی",MessageBoxButtons.OK,MessageBoxIcon.Information);}));}catch(InvalidOperationException){}
 }
 /// <summary>
 /// Returns true once the download is no longer tracked. If cancellation cannot be confirmed, the
 /// item stays tracked, so HasActive keeps blocking account changes and updates until the download
 /// ends.
 /// </summary>
 private bool StopDownload(NativeDownload item)
 {
  if(!downloadPolicy.Contains(item.Id))return true;
  // Marked before cancelling so the StateChanged event raised by the cancellation does not
  // re-enter StopDownload through ObserveDownload.
  item.Finishing=true;
  if(DesktopDownloadPolicy.TryCancel(item.Cancel,item.FallbackCancel)){FinishDownload(item);return true;}
  item.Finishing=false;
  Log("Download cancellation was not confirmed; operation remains tracked.");
  QueueDownloadNotice(item,"پایان دانلود تأیید نشد؛ تغییر حساب و به\u200Cروزرسانی تا پایان دانلود متوقف می\u200Cماند.");
  return false;
 }
 /// <summary>
 /// Iterates over a copy because StopDownload removes entries from the map. Returns whether
 /// anything is still active.
 /// </summary>
 private bool CancelTrackedDownloads(){foreach(NativeDownload item in nativeDownloads.Values.ToArray())StopDownload(item);return !downloadPolicy.HasActive;}
 /// <summary>
 /// True while a dialog owned by this window is open; actions that would show another window or
 /// restart check it.
 /// </summary>
 private bool OwnsOpenForm(){return Application.OpenForms.Cast<Form>().Any(f=>f.Owner==this);}
 private void RetireBrowserDownloads(WebView2 browser,int generation)
 {
  // Used when a browser process is terminated: its downloads stop being tracked, and the user is
  // told to download again.
  foreach(NativeDownload item in nativeDownloads.Values.ToArray())
   if(item.Generation==generation&&ReferenceEquals(item.Browser,browser)){FinishDownload(item);QueueDownloadNotice(item,"دانلود با بسته\u200Cشدن محیط نمایش قطع شد؛ فایل را دوباره دریافت کن.");}
 }
 private void ObserveDownload(NativeDownload item)
 {
  // Runs on every StateChanged and once after the deferral is released. A download already
  // finishing or untracked is ignored.
  if(item==null||item.Finishing||!downloadPolicy.Contains(item.Id))return;
  try
  {
   // A download whose control was replaced is stopped instead of observed.
   if(IsDisposed||item.Generation!=browserGeneration||!ReferenceEquals(item.Browser,view)){StopDownload(item);return;}
   string state=item.Operation.State.ToString();string reason=state=="Interrupted"?item.Operation.InterruptReason.ToString():"";
   DesktopDownloadDecision decision=DesktopDownloadPolicy.Decide(state,reason);
   if(decision==DesktopDownloadDecision.Pending)return;
   if(decision==DesktopDownloadDecision.Complete){FinishDownload(item);Log("Accounting output download completed.");return;}
   if(decision==DesktopDownloadDecision.Cancelled){FinishDownload(item);return;}
   // Any interruption other than completion or cancellation is cancelled explicitly, and the user
   // is warned only once it is confirmed stopped.
   if(StopDownload(item)){Log("Accounting output download interrupted: "+reason);QueueDownloadNotice(item,"دانلود کامل نشد و متوقف شد؛ فایل را کامل\u200Cشده در نظر نگیر. دوباره خروجی یا بکاپ را دریافت کن.");}
  }catch(Exception error){Log("Download state unavailable: "+error.GetType().Name);if(StopDownload(item))QueueDownloadNotice(item,"دریافت فایل کامل نشد؛ دوباره خروجی یا بکاپ را دریافت کن.");}
 }
 private bool TransitionBlocked()
 {
  // linking is not part of this check because the account flows set it themselves before capturing
  // a stamp.
  return IsDisposed||exitLifecycle.BlocksActivity||printingLabels||starting||updating||shuttingDown||downloadPolicy.HasActive;
 }
 /// <summary>
 /// Snapshot taken before and after an account change to prove nothing moved in between. A page
 /// that never appeared or failed, with no engine and no stop pending, gets a recovery stamp
 /// without asking the page. Otherwise the page must report ready with its identity unchanged
 /// across accountingPrepareUpdate.
 /// </summary>
 private async Task<DesktopTransitionStamp> CaptureTransition()
 {
  if(TransitionBlocked())return null;
  WebView2 browser=view;Process process=engine;int generation=browserGeneration;long epoch=documentEpoch;string address=trustedEngineAddress;
  if(DesktopTransitionPolicy.MayRecover(hasPresentedPage,startupFailed,process==null&&engineStopRequested==null,false))return new DesktopTransitionStamp(browser,process,generation,epoch,address,"",true);
  if(!DesktopTransitionPolicy.EngineAvailable(process!=null,engineStopRequested!=null,()=>process.HasExited)||!browserPageReady||!browserNavigationsEnabled||browser.CoreWebView2==null)return null;
  try
  {
   string response=await browser.ExecuteScriptAsync("(function(){if(!window.AccountContext||!window.RequestGuard||typeof accountingPrepareUpdate!=='function')return {ready:false};const identity=()=>JSON.stringify([AccountContext.identity(),RequestGuard.context(),typeof entity==='undefined'?'':entity,typeof activeLocation==='undefined'?'':activeLocation]);const before=identity();const result=accountingPrepareUpdate();const after=identity();return {ready:result.ready===true&&before===after,context:after};})()");
   // Everything captured before the await is compared again, including a reload seen through the
   // document epoch. Any difference returns null.
   if(TransitionBlocked()||!ReferenceEquals(browser,view)||!ReferenceEquals(process,engine)||!DesktopTransitionPolicy.EngineAvailable(process!=null,engineStopRequested!=null,()=>process.HasExited)||generation!=browserGeneration||epoch!=documentEpoch||address!=trustedEngineAddress||!browserPageReady||!browserNavigationsEnabled)return null;
   var value=new JavaScriptSerializer().DeserializeObject(response) as Dictionary<string,object>;
   if(value==null||!value.ContainsKey("ready")||!Equals(value["ready"],true)||!value.ContainsKey("context"))return null;
   // The identity context must be a non-empty string of at most 4096 characters.
   string context=value["context"] as string;if(string.IsNullOrEmpty(context)||context.Length>4096)return null;
   return new DesktopTransitionStamp(browser,process,generation,epoch,address,context,false);
  }catch(Exception error){Log("Account transition readiness: "+error.GetType().Name);return null;}
 }
 /// <summary>
 /// Shown when a transition stamp is missing or has changed; suppressed once an exit is under way.
 /// </summary>
 private void TransitionNotReady(string title)
 {
  if(IsDisposed||exitLifecycle.BlocksActivity||shuttingDown)return;
  MessageBox.Show(this,"فرم، ثبت در انتظار یا تغییر حساب وجود دارد. ابتدا نتیجهٔ کار را بررسی کن. اگر صفحه باز نشده، «تلاش دوباره» را بزن تا توقف اجرای قبلی تأیید شود.",title,MessageBoxButtons.OK,MessageBoxIcon.Information);
 }
 /// <summary>
 /// The browser is disabled before the second snapshot so the user cannot change the page between
 /// the check and the switch. On failure it stays disabled; the callers' finally blocks restore it.
 /// </summary>
 private async Task<bool> FinalTransitionReady(DesktopTransitionStamp before,string title)
 {
  view.Enabled=false;DesktopTransitionStamp after=await CaptureTransition();
  if(DesktopTransitionPolicy.CanContinue(before,after,TransitionBlocked()))return true;
  TransitionNotReady(title);return false;
 }
 /// <summary>
 /// Runs a page expression and returns its result as a JSON object. Returns null on any failure or
 /// on a non-object result.
 /// </summary>
 private async Task<Dictionary<string,object>> PageCommand(string script)
 {
  try
  {
   var serializer=new JavaScriptSerializer();
   string result=await view.ExecuteScriptAsync(script);
   return serializer.DeserializeObject(result) as Dictionary<string,object>;
  }catch(Exception error){Log("Page command: "+error.GetType().Name);return null;}
 }
 private async Task OpenSection(string section)
 {
  if(IsDisposed||exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown||!browserPageReady||view.CoreWebView2==null)return;
  WebView2 browser=view;int generation=browserGeneration;
  // The section name is serialised as a JavaScript string literal before being spliced into the
  // script.
  Dictionary<string,object> result=await PageCommand("typeof accountingOpenSection==='function' ? accountingOpenSection("+new JavaScriptSerializer().Serialize(section)+") : ({opened:false,reason:'صفحه هنوز آماده نیست.'})");
  // After the await, the result is dropped if the window moved on, for example to another control
  // or a shutdown.
  if(IsDisposed||exitLifecycle.BlocksActivity||shuttingDown||starting||linking||updating||!browserPageReady||!browserNavigationsEnabled||generation!=browserGeneration||!ReferenceEquals(view,browser))return;
  if(result==null||!result.ContainsKey("opened")||!(result["opened"] is bool)||!(bool)result["opened"])
   MessageBox.Show(this,result!=null&&result.ContainsKey("reason")?Convert.ToString(result["reason"]):"باز کردن بخش کامل نشد.","حسابداری",MessageBoxButtons.OK,MessageBoxIcon.Information);
 }
 private async Task ReloadPage()
 {
  if(IsDisposed||exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown||!browserPageReady||view.CoreWebView2==null)return;
  WebView2 browser=view;int generation=browserGeneration;
  // The page must agree to unload; Reload then goes through NavigationStarting as a document and
  // bumps the epoch.
  Dictionary<string,object> prepared=await PageCommand("typeof accountingPrepareUpdate==='function' ? accountingPrepareUpdate() : ({ready:false})");
  if(IsDisposed||exitLifecycle.BlocksActivity||shuttingDown||starting||linking||updating||!browserPageReady||!browserNavigationsEnabled||generation!=browserGeneration||!ReferenceEquals(view,browser))return;
  if(prepared!=null&&prepared.ContainsKey("ready")&&prepared["ready"] is bool&&(bool)prepared["ready"])browser.Reload();
  else MessageBox.Show(this,prepared!=null&&prepared.ContainsKey("reason")?Convert.ToString(prepared["reason"]):"ابتدا فرم\u200Cهای باز را ذخیره یا ببندید.","تازه\u200Cسازی",MessageBoxButtons.OK,MessageBoxIcon.Information);
 }
 private async Task Labels(){if(exitLifecycle.BlocksActivity||view.CoreWebView2==null||!browserPageReady)return;await view.ExecuteScriptAsync("if(typeof labelOpen==='function') labelOpen();");}
 /// <summary>
 /// Handles a label-print request from the page. reply posts progress back only while the
 /// originating control is current. The page first receives "accepted", then the dialog's outcome.
 /// printingLabels blocks other flows while the dialog is open. A missing request id drops the
 /// message without a reply.
 /// </summary>
 private async Task PrintLabels(CoreWebView2 source,Dictionary<string,object> value,Func<bool> isCurrent)
 {
  string requestId=LabelPrintJob.RequestId(value);if(requestId==null||!isCurrent())return;
  Action<string,string> reply=(state,detail)=>{if(isCurrent())source.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new{action="label-print-result",requestId=requestId,state=state,message=detail}));};
  if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown||!browserPageReady||OwnsOpenForm()){reply("error","ابتدا پنجرهٔ باز برنامه را ببند و دوباره چاپ لیبل را بزن.");return;}
  LabelPrintJob request;try{request=LabelPrintJob.Parse(value);}catch(Exception){reply("error","اطلاعات چاپ لیبل معتبر نیست؛ پیش\u200Cنمایش را تازه کن.");return;}
  printingLabels=true;try{reply("accepted","");using(LabelPrintDialog dialog=new LabelPrintDialog(request,source.Environment,dataRoot,Log)){await dialog.ShowForAsync(this);reply(dialog.Outcome,dialog.ErrorMessage);}}catch(Exception error){Log("Label printing failed: "+error.GetType().Name);reply("error","چاپ کامل نشد؛ پیش از تلاش دوباره، صف چاپ ویندوز را بررسی کن.");}finally{printingLabels=false;}
 }
 private async Task Print(){if(!exitLifecycle.BlocksActivity&&view.CoreWebView2!=null&&browserPageReady)await view.ExecuteScriptAsync("document.getElementById('print')?.click();");}
 /// <summary>
 /// Runs the engine script once with extra arguments and parses its stdout as one JSON object. Both
 /// streams are read concurrently so neither pipe fills while waiting for exit. A non-zero exit,
 /// non-object output or status "error" throws.
 /// </summary>
 private async Task<Dictionary<string,object>> LocalAccountCommand(string arguments)
 {
  string dir=AppDomain.CurrentDomain.BaseDirectory;
  using(Process command=new Process{StartInfo=new ProcessStartInfo(Path.Combine(dir,"runtime","python.exe"),"-X utf8 -u "+Quote(Path.Combine(dir,"app","windows_engine.py"))+" "+arguments){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}})
  {
   command.Start();Task<string> output=command.StandardOutput.ReadToEndAsync(),errors=command.StandardError.ReadToEndAsync();await Task.Run(()=>command.WaitForExit());string raw=await output;await errors;
   var result=new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string,object>;
   if(command.ExitCode!=0||result==null||!result.ContainsKey("status")||Convert.ToString(result["status"])=="error")throw new IOException("فهرست یا انتخاب حساب تأیید نشد؛ اطلاعات قبلی حفظ شد.");
   return result;
  }
 }
 /// <summary>
 /// Switches to another local account. Order: stamp the page, list accounts, let the user pick,
 /// recheck the stamp, stop the engine, run the selection, then restart through StartAccounting.
 /// </summary>
 private async Task ChooseLocalAccount()
 {
  if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown)return;
  if(!RequireNoDownloads("انتخاب حساب"))return;
  linking=true;bool stopped=false;bool transitionStarted=false;WebView2 transitionBrowser=view;bool wasEnabled=transitionBrowser.Enabled;
  try
  {
   DesktopTransitionStamp before=await CaptureTransition();
   if(before==null){TransitionNotReady("انتخاب حساب");return;}
   var list=await LocalAccountCommand("--accounts");var accounts=list.ContainsKey("accounts")?list["accounts"] as System.Collections.IEnumerable:null;
   if(Convert.ToString(list["status"])!="accounts"||accounts==null)throw new IOException("فهرست حساب معتبر نیست.");
   var choices=new List<KeyValuePair<string,string>>();
   // Each id is checked by embedding it in a local query URL and running IsReadyAddress on that,
   // so an id that would break the address is rejected before it reaches a command line.
   foreach(object raw in accounts){var account=raw as Dictionary<string,object>;if(account==null||!account.ContainsKey("id")||!account.ContainsKey("name"))throw new IOException("حساب معتبر نیست.");string id=Convert.ToString(account["id"]);if(!DesktopPolicy.IsReadyAddress("http://127.0.0.1:4317/?accountingAccount="+id))throw new IOException("شناسهٔ حساب معتبر نیست.");choices.Add(new KeyValuePair<string,string>(id,Convert.ToString(account["name"])));}
   if(choices.Count==0){MessageBox.Show(this,"هنوز حساب دیگری روی این رایانه آماده نشده است.","حساب\u200Cها",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
   // The engine's current selection, when given, is preselected. Cancelling, or ending with no
   // selection, returns without touching the engine.
   string selected;using(Form dialog=new Form{Text="انتخاب حساب روی این رایانه",Width=440,Height=190,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,RightToLeft=RightToLeft.Yes}){ComboBox accountsList=new ComboBox{Left=20,Top=22,Width=380,DropDownStyle=ComboBoxStyle.DropDownList,DataSource=choices,DisplayMember="Value",ValueMember="Key"};Button open=new Button{Text="ورود به حساب",Left=260,Top=85,Width=140,DialogResult=DialogResult.OK};Button cancel=new Button{Text="انصراف",Left=110,Top=85,Width=130,DialogResult=DialogResult.Cancel};dialog.Controls.Add(accountsList);dialog.Controls.Add(open);dialog.Controls.Add(cancel);dialog.AcceptButton=open;dialog.CancelButton=cancel;if(list.ContainsKey("selected")&&list["selected"]!=null)accountsList.SelectedValue=Convert.ToString(list["selected"]);if(dialog.ShowDialog(this)!=DialogResult.OK||accountsList.SelectedValue==null)return;selected=Convert.ToString(accountsList.SelectedValue);}
   if(!await FinalTransitionReady(before,"انتخاب حساب"))return;
   // From here the old page is retired. A later failure before the engine is confirmed stopped
   // puts the window into the failure state.
   transitionStarted=true;browserPageReady=false;RetireNavigation();messagePanel.Visible=true;messagePanel.BringToFront();message.Text="در حال پشتیبان\u200Cگیری و انتخاب حساب…";
   await StopEngine();stopped=true;
   // The engine must echo back exactly the chosen id.
   var result=await LocalAccountCommand("--account-select "+Quote(selected));if(Convert.ToString(result["status"])!="account-selected"||!result.ContainsKey("accountId")||Convert.ToString(result["accountId"])!=selected)throw new IOException("انتخاب حساب تأیید نشد.");
  }catch(Exception error){Log("Local account selection failed: "+error.GetType().Name);if(transitionStarted&&!stopped)Fail("Local account selection stopped before engine shutdown was confirmed.");if(!IsDisposed&&!shuttingDown)MessageBox.Show(this,"انتخاب حساب کامل نشد؛ حساب\u200Cها و پشتیبان\u200Cهای قبلی محفوظ\u200Cاند.","انتخاب حساب",MessageBoxButtons.OK,MessageBoxIcon.Information);}
  finally{linking=false;if(!IsDisposed&&ReferenceEquals(transitionBrowser,view)&&!exitLifecycle.BlocksActivity)transitionBrowser.Enabled=wasEnabled;}
  // Runs after finally has cleared linking, because StartAccounting returns early while linking is
  // set. The engine is restarted only if it was stopped.
  if(stopped&&!shuttingDown&&!IsDisposed)await StartAccounting();
 }
 /// <summary>
 /// Returns false only when the user cancels or leaves the password empty. A file whose first 12
 /// bytes match the fixed signature needs a password. Any other file, including one shorter than 12
 /// bytes, returns true with password null.
 /// </summary>
 private bool ReadBackupPassword(string selected,out string password)
 {
  password=null;using(FileStream stream=File.OpenRead(selected)){byte[] header=new byte[12];if(stream.Read(header,0,header.Length)==12&&Encoding.ASCII.GetString(header)=="BMATBACKUP\u0001\0")using(Form form=new Form{Text="رمز بکاپ",Size=new Size(450,190),FormBorderStyle=FormBorderStyle.FixedDialog,StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,MinimizeBox=false,RightToLeft=RightToLeft.Yes}){Label label=new Label{Text="رمزی که هنگام تهیهٔ بکاپ تعیین کردی",Dock=DockStyle.Top,Height=35};TextBox textBox=new TextBox{UseSystemPasswordChar=true,MaxLength=1024,Dock=DockStyle.Top};FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=45,FlowDirection=FlowDirection.RightToLeft};Button ok=new Button{Text="بازیابی",DialogResult=DialogResult.OK};Button cancel=new Button{Text="انصراف",DialogResult=DialogResult.Cancel};actions.Controls.Add(ok);actions.Controls.Add(cancel);form.Controls.Add(textBox);form.Controls.Add(label);form.Controls.Add(actions);form.AcceptButton=ok;form.CancelButton=cancel;if(form.ShowDialog(this)!=DialogResult.OK||String.IsNullOrEmpty(textBox.Text))return false;password=textBox.Text;textBox.Clear();}}
  return true;
 }
 /// <summary>
 /// Enrollment and backup restore share one flow: pick the file, and for a backup get its password
 /// and confirmation; recheck the stamp, drain the engine, run the join or restore mode, report the
 /// outcome and restart.
 /// </summary>
 private async Task ImportAccountFile(AccountFileKind kind)
 {
  if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown)return;bool enroll=kind==AccountFileKind.Enrollment;string title=enroll?"افزودن حساب از فایل اتصال":"بازیابی بکاپ";
  if(!RequireNoDownloads(title))return;
  linking=true;WebView2 transitionBrowser=view;bool wasEnabled=transitionBrowser.Enabled;bool draining=false;bool stopped=false;
  try
  {
   DesktopTransitionStamp before=await CaptureTransition();
   if(before==null){TransitionNotReady(title);return;}
   string selected;using(OpenFileDialog dialog=new OpenFileDialog{Title=enroll?"انتخاب فایل اتصال مخصوص این رایانه":"انتخاب بکاپ دانلودشده از آرشیو آنلاین",Filter=enroll?"فایل اتصال حساب|*.sqlite3":"بکاپ حسابداری|*.bmbak;*.sqlite3",CheckFileExists=true,Multiselect=false,RestoreDirectory=true}){if(dialog.ShowDialog(this)!=DialogResult.OK)return;selected=dialog.FileName;}
   string password=null;
   if(!enroll){if(!ReadBackupPassword(selected,out password))return;if(MessageBox.Show(this,"اطلاعات همین بکاپ برای ادامهٔ کار باز شود؟ اطلاعات فعلی سیستم حفظ می\u200Cشود و با بکاپ ادغام نمی\u200Cشود.",title,MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;}
   if(!await FinalTransitionReady(before,title))return;
   draining=true;browserPageReady=false;RetireNavigation();view.Visible=true;messagePanel.Visible=true;messagePanel.BringToFront();retry.Visible=report.Visible=false;
   message.Text=enroll?"در حال بررسی فایل اتصال این رایانه…":"در حال بررسی و بازیابی بکاپ…";
   // Drain means a clean exit; a non-zero exit code aborts the import before the data is touched.
   int drainCode=await StopEngine();stopped=true;if(drainCode!=0)throw new IOException("Engine drain failed.");
   string dir=AppDomain.CurrentDomain.BaseDirectory,mode=enroll?"--account-join":"--account-restore";
   string expected=enroll?"account-enrolled":"backup-restored",problem=enroll?"فایل اتصال تأیید نشد. فایل اختصاصی همین رایانه را از مدیر بگیر.":"فایل بکاپ تأیید نشد.";
   using(Process import=new Process{StartInfo=new ProcessStartInfo(Path.Combine(dir,"runtime","python.exe"),"-X utf8 -u "+Quote(Path.Combine(dir,"app","windows_engine.py"))+" "+mode+" "+Quote(selected)+(password==null?"":" --backup-password-stdin")){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}})
   {
    import.Start();Task<string> output=import.StandardOutput.ReadToEndAsync(),errors=import.StandardError.ReadToEndAsync();
    // The password travels as one JSON line on standard input, never on the command line. The byte
    // buffer is cleared and the reference dropped once written.
    if(password!=null){byte[] line=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new{password=password})+"\n");try{await import.StandardInput.BaseStream.WriteAsync(line,0,line.Length);}finally{Array.Clear(line,0,line.Length);password=null;}}
    import.StandardInput.Close();await Task.Run(()=>import.WaitForExit());string raw=await output;await errors;
    var answer=new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string,object>;
    // Success needs exit code 0 and the expected status. Otherwise an engine-supplied message
    // replaces the default problem text.
    if(import.ExitCode==0&&answer!=null&&answer.ContainsKey("status")&&Equals(answer["status"],expected))problem=null;else if(answer!=null&&answer.ContainsKey("message")&&answer["message"] is string)problem=(string)answer["message"];
   }
   if(!IsDisposed&&!shuttingDown)MessageBox.Show(this,problem??(enroll?"حساب روی این رایانه اضافه شد. برای اولین اتصال، اینترنت را روشن نگه دار و با کاربر همین فروشگاه وارد شو.":"بکاپ بازیابی شد. با کاربر همین حساب وارد شو. برای ارسال بکاپ آنلاین، کلید این نصب را در «پشتیبان\u200Cها و آرشیو آنلاین» تنظیم کن."),title,MessageBoxButtons.OK,MessageBoxIcon.Information);
  }catch(Exception error){Log("Account file import "+kind.ToString()+": "+error.GetType().Name);if(draining&&!stopped)Fail("Engine shutdown was not confirmed.");if(!IsDisposed&&!shuttingDown)MessageBox.Show(this,enroll?"اتصال کامل نشد. فایل اتصال همین رایانه و وضعیت برنامه را بررسی کن.":"بازیابی کامل نشد. فایل بکاپ و وضعیت برنامه را بررسی کن.",title,MessageBoxButtons.OK,MessageBoxIcon.Information);}
  finally{linking=false;if(!IsDisposed&&ReferenceEquals(transitionBrowser,view)&&!exitLifecycle.BlocksActivity)transitionBrowser.Enabled=wasEnabled;}
  // Restarts only once the engine was stopped, and after finally has cleared linking.
  if(stopped&&!IsDisposed&&!shuttingDown)await StartAccounting();
 }
 /// <summary>
 /// Runs the independent-store cutover with the capability already checked by the message handler.
 /// On failure the message panel stays up with retry hidden and the log button shown, so the user
 /// reviews the result before the page is reopened.
 /// </summary>
 private async Task CutoverStore(string capability)
 {
  if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown||!browserPageReady||view.CoreWebView2==null)return;
  if(!RequireNoDownloads("انتقال دفتر"))return;
  // The page must report ready before the engine stops.
  linking=true;string problem=null;try{string response=await view.ExecuteScriptAsync("typeof accountingPrepareUpdate==='function' ? accountingPrepareUpdate() : ({ready:false})");var parser=new JavaScriptSerializer();var result=parser.DeserializeObject(response) as Dictionary<string,object>;if(result==null||!result.ContainsKey("ready")||!(result["ready"] is bool)||!(bool)result["ready"]){MessageBox.Show(this,"فرم\u200Cها یا درخواست\u200Cهای باز را تمام کن و انتقال را دوباره بررسی کن.","انتقال دفتر مستقل",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
   browserPageReady=false;RetireNavigation();messagePanel.Visible=true;messagePanel.BringToFront();retry.Visible=report.Visible=false;message.Text="در حال آماده\u200Cکردن دفتر مستقل…\nدفتر قبلی و پشتیبان کامل آن حفظ می\u200Cشوند.";
   await StopEngine();string dir=AppDomain.CurrentDomain.BaseDirectory;
   using(Process transfer=new Process{StartInfo=new ProcessStartInfo(Path.Combine(dir,"runtime","python.exe"),"-X utf8 -u "+Quote(Path.Combine(dir,"app","windows_engine.py"))+" --independent-cutover "+capability){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}})
   {
    transfer.Start();Task<string> output=transfer.StandardOutput.ReadToEndAsync(),errors=transfer.StandardError.ReadToEndAsync();await Task.Run(()=>transfer.WaitForExit());string raw=await output;await errors;var answer=parser.DeserializeObject(raw) as Dictionary<string,object>;
    if(transfer.ExitCode!=0||answer==null||!answer.ContainsKey("status")||Convert.ToString(answer["status"])!="independent-ready")problem="انتقال کامل نشد. دفتر قبلی و فایل\u200Cهای انتقال محفوظ\u200Cاند؛ پیش از ثبت تازه، نتیجهٔ انتقال را بررسی کنید.";
   }
  }catch(Exception error){Log("Independent transition failed: "+error.GetType().Name);problem="انتقال دفتر تأیید نشد؛ اطلاعات محفوظ است. نتیجهٔ انتقال باید بررسی شود.";}finally{linking=false;}
  if(shuttingDown||IsDisposed)return;
  if(problem!=null){message.Text=problem;messagePanel.Visible=true;messagePanel.BringToFront();retry.Visible=false;report.Visible=File.Exists(logPath);return;}
  await StartAccounting();
 }
 /// <summary>
 /// Asks the current engine to exit by closing its standard input, then waits up to 30 seconds. A
 /// timeout throws and leaves engine and engineStopRequested set, so a later call waits on the same
 /// process. Returns the exit code, or 0 when nothing is running.
 /// </summary>
 private async Task<int> StopEngine()
 {
  Process process=engine;
  if(process==null)return 0;
  bool exited;
  try{exited=process.HasExited;}
  catch(InvalidOperationException)
  {
   // If HasExited throws for a process already asked to stop, the error is rethrown. Any other
   // such process is forgotten and disposed.
   if(ReferenceEquals(engineStopRequested,process))throw;
   if(ReferenceEquals(engine,process))engine=null;
   process.Dispose();return 0;
  }
  if(!exited)
  {
   if(!ReferenceEquals(engineStopRequested,process))
   {
    process.StandardInput.Close();
    engineStopRequested=process;
   }
   if(!await Task.Run(()=>process.WaitForExit(30000))) throw new TimeoutException("Accounting is still finishing its work.");
  }
  int code=process.ExitCode;
  if(ReferenceEquals(engine,process))engine=null;
  if(ReferenceEquals(engineStopRequested,process))engineStopRequested=null;
  process.Dispose();
  return code;
 }
 /// <summary>
 /// Callback used by the manual update dialog.
 /// </summary>
 private Task<bool> InstallUpdate(UpdateRelease release,string path){return InstallUpdate(release,path,false);}
 /// <summary>
 /// Timer-driven update, run only when fully idle with a ready page. It first reloads a staged
 /// installer record, then checks the server at most every 5 minutes and downloads if needed, then
 /// tries to install. Any exception postpones the next check by 30 seconds.
 /// </summary>
 private async Task AutomaticUpdate()
 {
  if(exitLifecycle.BlocksActivity||downloadPolicy.HasActive||!automaticMenu.Checked||printingLabels||checkingUpdate||starting||linking||updating||shuttingDown||OwnsOpenForm()||view.CoreWebView2==null||!browserPageReady)return;
  checkingUpdate=true;
  try
  {
   if(stagedRelease==null)
   {
    try
    {
     string readyPath=Path.Combine(dataRoot,"updates","automatic-ready.json");
     // The record is read only if it is no larger than the manifest limit, newer than this build,
     // and points inside the updates folder. For example, with a root ending in "updates\", an
     // installer path resolving elsewhere is ignored. The file must also pass UpdateClient.Verify
     // before being staged.
     if(File.Exists(readyPath)&&new FileInfo(readyPath).Length<=UpdateClient.ManifestLimit){var ready=new JavaScriptSerializer().DeserializeObject(File.ReadAllText(readyPath)) as Dictionary<string,object>;UpdateRelease release=UpdateClient.Parse(ready);string installer=Convert.ToString(ready["installer"]);string root=Path.GetFullPath(Path.Combine(dataRoot,"updates"))+Path.DirectorySeparatorChar;if(release.IsNewerThan(Assembly.GetExecutingAssembly().GetName().Version)&&Path.GetFullPath(installer).StartsWith(root,StringComparison.OrdinalIgnoreCase)){await Task.Run(()=>UpdateClient.Verify(release,installer));stagedRelease=release;stagedInstaller=installer;}}
    }catch{}
   }
   if(stagedRelease==null&&DateTime.UtcNow>=nextUpdateCheck)
   {
    // The 5-minute spacing is set only after a check returns; a failed check falls to the
    // 30-second retry in the catch.
    UpdateClient client=new UpdateClient();UpdateRelease release=await client.CheckAsync(automaticCancel.Token);nextUpdateCheck=DateTime.UtcNow.AddMinutes(5);
    if(!release.IsNewerThan(Assembly.GetExecutingAssembly().GetName().Version))return;
    string folder=Path.Combine(dataRoot,"updates");string path=Path.Combine(folder,release.FileName);bool valid=false;
    // A previously downloaded file that still verifies is reused instead of downloaded again.
    if(File.Exists(path)){try{await Task.Run(()=>UpdateClient.Verify(release,path));valid=true;}catch{}}
    if(!valid){string downloaded=await client.DownloadAsync(release,folder,new Progress<int>(),automaticCancel.Token);path=downloaded;}
    stagedRelease=release;stagedInstaller=path;
    var ready=new Dictionary<string,object>{{"version",release.VersionText},{"platform","windows-x64"},{"file",release.FileName},{"url",release.DownloadUrl.PathAndQuery},{"bytes",release.Bytes},{"sha256",release.Sha256},{"syncProtocol",release.SyncProtocol},{"installer",path}};
    // Written to a temporary file, then swapped in with Replace or Move, so a later tick never
    // reads a half-written record.
    string readyPath=Path.Combine(folder,"automatic-ready.json");string temporary=readyPath+".tmp";File.WriteAllText(temporary,new JavaScriptSerializer().Serialize(ready));if(File.Exists(readyPath))File.Replace(temporary,readyPath,null);else File.Move(temporary,readyPath);
   }
   // Install attempts are spaced by nextInstallAttempt, which InstallUpdate pushes 5 minutes ahead
   // after a failure.
   if(stagedRelease!=null&&DateTime.UtcNow>=nextInstallAttempt&&automaticMenu.Checked&&!OwnsOpenForm())
    await InstallUpdate(stagedRelease,stagedInstaller,true);
  }catch(Exception error){nextUpdateCheck=DateTime.UtcNow.AddSeconds(30);Log("Automatic update deferred: "+error.GetType().Name);}
  finally{checkingUpdate=false;}
 }
 /// <summary>
 /// Order: the page agrees, the installer is verified, the engine stops, an update backup runs, the
 /// installer is verified again, and it is launched. Then the window closes. If anything fails, the
 /// finally block restarts the engine, unless the backup helper is still running.
 /// </summary>
 private async Task<bool> InstallUpdate(UpdateRelease release,string path,bool automatic)
 {
 if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||shuttingDown)return false;
 if(downloadPolicy.HasActive){if(!automatic)RequireNoDownloads("به\u200Cروزرسانی");return false;}
 if(!BackupFinished()){if(!automatic)MessageBox.Show(this,"پشتیبان\u200Cگیری قبلی هنوز تمام نشده است؛ کمی صبر کن.","به\u200Cروزرسانی");return false;}
 updating=true;bool stopped=false;bool launched=false;
 try
 {
  if(view.CoreWebView2==null)throw new InvalidOperationException("Window not ready.");
  string prepareFunction=automatic?"accountingAutoUpdateReady":"accountingPrepareUpdate";
  // The function name passes through Quote to become a JavaScript string literal for the window
  // property lookup. The automatic path asks a different page function than the manual one.
  string response=await view.ExecuteScriptAsync("typeof window["+Quote(prepareFunction)+"]==='function'?window["+Quote(prepareFunction)+"]():({ready:false,reason:'صفحه آماده نیست'})");
  var serializer=new JavaScriptSerializer();var result=serializer.DeserializeObject(response) as Dictionary<string,object>;
  if(result==null||!result.ContainsKey("ready")||!(result["ready"] is bool)||!(bool)result["ready"])
  {
   if(!automatic)MessageBox.Show(this,result!=null&&result.ContainsKey("reason")?Convert.ToString(result["reason"]):"فرم\u200Cهای باز را تکمیل کن و دوباره تلاش کن.","به\u200Cروزرسانی",MessageBoxButtons.OK,MessageBoxIcon.Information);
   return false;
  }
  // The browser is disabled before the engine stops; the finally block re-enables it only when no
  // backup helper is left running.
  view.Enabled=false;await Task.Run(()=>UpdateClient.Verify(release,path));await StopEngine();stopped=true;
  string dir=AppDomain.CurrentDomain.BaseDirectory;
  Process backup=new Process{StartInfo=new ProcessStartInfo(Path.Combine(dir,"runtime","python.exe"),"-X utf8 -u "+Quote(Path.Combine(dir,"app","windows_engine.py"))+" --update-backup"){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8}};
  {
   bool backupStarted=false;
   // Tracked before starting so BackupFinished and CloseAccounting see it. It is released in
   // finally only if it never started or has exited, so a helper that survives Kill stays tracked.
   updateBackup=backup;
   try
   {
    backup.Start();backupStarted=true;var output=backup.StandardOutput.ReadToEndAsync();var errorsTask=backup.StandardError.ReadToEndAsync();
    // The backup gets 120 seconds. Past that it is killed and given 30 more seconds to stop;
    // either way no installer runs.
    if(!await Task.Run(()=>backup.WaitForExit(120000))){backup.Kill();if(!await Task.Run(()=>backup.WaitForExit(30000)))throw new TimeoutException("Update backup is still stopping. Wait before retrying.");await output;await errorsTask;throw new TimeoutException("Update backup has not finished. Installation was not started.");}
    string raw=await output;var answer=serializer.DeserializeObject(raw) as Dictionary<string,object>;string errors=await errorsTask;
    // && binds tighter than ||. The backup fails on a non-zero exit, a missing answer or the wrong
    // status, and also when neither "verified" nor "skipped" is true.
    if(backup.ExitCode!=0||answer==null||!answer.ContainsKey("status")||Convert.ToString(answer["status"])!="update-backup-ready"||(!answer.ContainsKey("verified")||!Equals(answer["verified"],true))&&(!answer.ContainsKey("skipped")||!Equals(answer["skipped"],true)))
    {
     Log("Update backup failed: "+errors);throw new IOException("Verified backup was not created.");
    }
   }
   finally
   {
    if(!backupStarted||backup.HasExited)
    {
     updateBackup=null;
     backup.Dispose();
    }
   }
  }
  // Verified again right before launch, after the backup that could take up to two minutes.
  await Task.Run(()=>UpdateClient.Verify(release,path));
  // Automatic updates add /S to run the installer silently; both variants pass /UPDATE.
  Process installer=Process.Start(new ProcessStartInfo(path,automatic?"/S /UPDATE":"/UPDATE"){UseShellExecute=true,WorkingDirectory=Path.GetDirectoryName(path)});
  if(installer==null)throw new IOException("Installer could not start.");
  // canClose lets CloseAccounting pass the close straight through, and shuttingDown silences
  // engine and browser handlers.
  installer.Dispose();launched=true;shuttingDown=true;canClose=true;
  BeginInvoke(new Action(()=>{view.Dispose();Close();}));
  return true;
 }
 catch(Exception error)
 {
  nextInstallAttempt=DateTime.UtcNow.AddMinutes(5);Log("Update installation did not start: "+error);
  if(!automatic)MessageBox.Show(this,"نصب شروع نشد. ممکن است حسابداری هنوز در حال پایان\u200Cدادن به ثبت\u200Cها باشد، پشتیبان آماده نشده باشد یا ویندوز اجرای نصب\u200Cکننده را نپذیرفته باشد.\nاطلاعات حفظ شده است؛ تنظیمات امنیتی ویندوز را تغییر نده و دوباره تلاش کن.","به\u200Cروزرسانی",MessageBoxButtons.OK,MessageBoxIcon.Information);
  return false;
 }
 finally
 {
  updating=false;
  if(!launched)
  {
   // The browser stays disabled while a backup helper is still alive.
   view.Enabled=updateBackup==null;
   if(stopped&&updateBackup==null)await StartAccounting();
   else if(updateBackup!=null)
   {
    // With the backup helper still running, the engine is not restarted. The retry button leads
    // back to StartAccounting, which waits until BackupFinished reports the helper done.
    view.Visible=false;messagePanel.Visible=true;messagePanel.BringToFront();
    message.Text="پشتیبان\u200Cگیری هنوز در حال پایان یافتن است؛ کمی صبر کن و «تلاش دوباره» را بزن.";
    retry.Visible=true;
   }
  }
 }
 }
 /// <summary>
 /// True when no update backup is tracked. An exited helper is disposed and the browser re-enabled
 /// here.
 /// </summary>
 private bool BackupFinished()
 {
 if(updateBackup==null)return true;
 if(!updateBackup.HasExited)return false;
 updateBackup.Dispose();updateBackup=null;view.Enabled=true;return true;
 }
 /// <summary>
 /// Asks the engine script for the exit-backup status with a bounded read of both output streams
 /// that share one budget, under ExitBackupPolicy's timeout. Start failure, timeout, non-zero exit
 /// or any exception all give ExitBackupPolicy.Unknown().
 /// </summary>
 private async Task<ExitBackupStatus> ProbeExitBackupStatus()
 {
  string dir=AppDomain.CurrentDomain.BaseDirectory;
  Process process=new Process{StartInfo=new ProcessStartInfo(Path.Combine(dir,"runtime","python.exe"),"-X utf8 -u "+Quote(Path.Combine(dir,"app","windows_engine.py"))+" --exit-backup-status --data-dir "+Quote(dataRoot)){WorkingDirectory=dir,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true},EnableRaisingEvents=true};
  var exited=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
  process.Exited+=(s,e)=>exited.TrySetResult(true);
  CancellationTokenSource cancel=new CancellationTokenSource();bool started=false;Task completion=null;
  try
  {
   started=process.Start();
   if(!started)return ExitBackupPolicy.Unknown();
   ExitBackupOutputBudget budget=new ExitBackupOutputBudget();
   Task<byte[]> output=ExitBackupPolicy.ReadBoundedAsync(process.StandardOutput.BaseStream,budget,cancel.Token);
   Task<byte[]> errors=ExitBackupPolicy.ReadBoundedAsync(process.StandardError.BaseStream,budget,cancel.Token);
   // Covers a process that exited before the Exited event could be observed.
   if(process.HasExited)exited.TrySetResult(true);
   completion=Task.WhenAll(exited.Task,output,errors);
   if(await Task.WhenAny(completion,Task.Delay(ExitBackupPolicy.ProbeTimeoutMilliseconds))!=completion)return ExitBackupPolicy.Unknown();
   await completion;
   return process.ExitCode==0?ExitBackupPolicy.Parse(await output):ExitBackupPolicy.Unknown();
  }catch(Exception error){Log("Exit backup status unavailable: "+error.GetType().Name);return ExitBackupPolicy.Unknown();}
  finally
  {
   // Cancelling stops the bounded readers; the continuation reads a faulted completion's exception
   // so it does not go unobserved.
   cancel.Cancel();
   if(completion!=null)completion.ContinueWith(t=>{var ignored=t.Exception;},CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
   if(started)
   {
    try
    {
     // A helper still running after the timeout is killed and given up to one second to exit
     // before disposal.
     if(!process.HasExited)
     {
      process.Kill();
      await Task.WhenAny(exited.Task,Task.Delay(1000));
     }
    }catch(Exception error){Log("Exit status helper cleanup: "+error.GetType().Name);}
   }
   process.Dispose();cancel.Dispose();
  }
 }
 /// <summary>
 /// Stay is both the accept and the cancel button, so Enter and Escape keep the program open. Retry
 /// probes again, and Yes exits with the current status.
 /// </summary>
 private DialogResult ShowExitBackupWarning(ExitBackupStatus status)
 {
  using(Form form=new Form{Text="وضعیت بکاپ پیش از خروج",Size=new Size(670,350),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,RightToLeft=RightToLeft.Yes,Font=Font})
  {
   Label message=new Label{Text=status.Description,Dock=DockStyle.Fill,Padding=new Padding(20),TextAlign=ContentAlignment.TopRight};
   FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65,Padding=new Padding(12),FlowDirection=FlowDirection.RightToLeft};
   Button stay=new Button{Text="ماندن در برنامه",AutoSize=true,DialogResult=DialogResult.Cancel};
   Button retry=new Button{Text="بررسی دوباره",AutoSize=true,DialogResult=DialogResult.Retry};
   Button exit=new Button{Text="خروج با همین وضعیت",AutoSize=true,DialogResult=DialogResult.Yes};
   actions.Controls.Add(stay);actions.Controls.Add(retry);actions.Controls.Add(exit);
   form.Controls.Add(message);form.Controls.Add(actions);
   form.AcceptButton=stay;form.CancelButton=stay;
   form.Shown+=(s,e)=>stay.Focus();
   return form.ShowDialog(this);
  }
 }
 /// <summary>
 /// Closes for real only once exitLifecycle is Complete; canClose lets the resulting FormClosing
 /// through.
 /// </summary>
 private void CompleteExit()
 {
  if(exitLifecycle.Phase!=ExitBackupPhase.Complete)return;
  view.Dispose();canClose=true;Close();
 }
 private void AcknowledgeShutdownFailure()
 {
  // After an engine failure during exit, the window closes only once the user acknowledges the
  // failure.
  if(exitLifecycle.Phase!=ExitBackupPhase.FailureAcknowledgement)return;
  using(Form form=new Form{Text="پایان کار تأیید نشد",Size=new Size(640,250),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,RightToLeft=RightToLeft.Yes,Font=Font})
  {
   Label message=new Label{Text="موتور حسابداری با خطا پایان یافت؛ پایان سالم کار و بکاپ نهایی تأیید نشد.\r\nپس از باز کردن دوبارهٔ برنامه، وضعیت ذخیره و بکاپ را بررسی کنید.",Dock=DockStyle.Fill,Padding=new Padding(20)};
   Button acknowledge=new Button{Text="متوجه شدم؛ بستن برنامه",AutoSize=true,DialogResult=DialogResult.OK,Dock=DockStyle.Bottom,Height=45};
   form.Controls.Add(message);form.Controls.Add(acknowledge);
   if(form.ShowDialog(this)==DialogResult.OK){exitLifecycle.AcknowledgeFailure();CompleteExit();}
  }
 }
 /// <summary>
 /// Runs once the exit is committed. All activity is frozen and the engine is stopped. Exit code 0
 /// completes the exit; a non-zero code needs acknowledgement. A timeout or error leaves the phase
 /// for RetryWait, so the retry button or another close resumes waiting.
 /// </summary>
 private async Task FinishCommittedExit()
 {
  if(exitLifecycle.Phase!=ExitBackupPhase.Stopping)return;
  shuttingDown=true;automaticTimer.Stop();view.Enabled=false;browserPageReady=false;RetireNavigation();MainMenuStrip.Enabled=false;
  messagePanel.Visible=true;messagePanel.BringToFront();retry.Visible=report.Visible=false;message.Text="در حال پایان\u200Cدادن به کار حسابداری…";
  try
  {
   // The exit code goes to exitLifecycle before any branching, so its phase matches the outcome.
   int code=await StopEngine();exitLifecycle.Stopped(code);
   if(code!=0)
   {
    Log("Accounting exit returned a nonzero code.");message.Text="موتور حسابداری با خطا پایان یافت؛ پایان سالم کار تأیید نشد.";retry.Text="بررسی پیام پایان کار";retry.Visible=true;
    AcknowledgeShutdownFailure();return;
   }
   CompleteExit();
  }
  catch(Exception error)
  {
   Log("Accounting shutdown incomplete: "+error.GetType().Name);
   exitLifecycle.WaitFailed();
   message.Text="پایان کار هنوز کامل نشده است.\r\nکمی صبر کنید و دوباره وضعیت پایان کار را بررسی کنید. ثبت اطلاعات تازه در این وضعیت بسته است.";
   retry.Text="ادامهٔ انتظار برای پایان کار";retry.Visible=true;
  }
 }
 /// <summary>
 /// Every close is cancelled at first, then handled asynchronously; the real close happens later,
 /// when CompleteExit calls Close with canClose set. A close during a committed exit or failure
 /// resumes that step. A close while busy is ignored.
 /// </summary>
 private async void CloseAccounting(object sender,FormClosingEventArgs e)
 {
 if(canClose)return;
 e.Cancel=true;
 if(exitLifecycle.RetryWait())
 {
  await FinishCommittedExit();
  return;
 }
 if(exitLifecycle.Phase==ExitBackupPhase.FailureAcknowledgement)
 {
  AcknowledgeShutdownFailure();
  return;
 }
 if(exitLifecycle.BlocksActivity||printingLabels||starting||linking||updating||OwnsOpenForm())return;
 if(!BackupFinished())
 {
  MessageBox.Show(this,"پشتیبان\u200Cگیری هنوز تمام نشده است؛ کمی صبر کن و دوباره برنامه را ببند.",Text);
  return;
 }
 // TryBeginCheck returns false when a check is already running or exit has moved past it.
 if(!exitLifecycle.TryBeginCheck())return;
 bool previousViewEnabled=view.Enabled;
 bool previousMenuEnabled=MainMenuStrip.Enabled;
 view.Enabled=false;
 MainMenuStrip.Enabled=false;
 automaticTimer.Stop();
 try
 {
  // Loops while the phase stays Checking. A probe without a warning exits straight away; Retry
  // probes again.
  while(exitLifecycle.Phase==ExitBackupPhase.Checking)
  {
   ExitBackupStatus status=await ProbeExitBackupStatus();
   if(IsDisposed)return;
   DialogResult answer=status.Warning?ShowExitBackupWarning(status):DialogResult.Yes;
   if(answer==DialogResult.Yes)
   {
    // Commit moves the phase to Stopping, which FinishCommittedExit requires.
    if(exitLifecycle.Commit())await FinishCommittedExit();
    return;
   }
   if(answer==DialogResult.Retry)continue;
   exitLifecycle.Stay();
   return;
  }
 }
 catch(Exception error)
 {
  Log("Exit status interaction failed: "+error.GetType().Name);
  exitLifecycle.Stay();
  return;
 }
 finally
 {
  // The browser, menu and timer come back only if the user chose to stay; during a committed exit
  // they stay off.
  if(!exitLifecycle.BlocksActivity&&!IsDisposed)
  {
   view.Enabled=previousViewEnabled;
   MainMenuStrip.Enabled=previousMenuEnabled;
   automaticTimer.Start();
  }
 }
 }
 private enum AccountFileKind{Enrollment,Backup}
 /// <summary>
 /// Per-download state. Cancel and FallbackCancel are swapped when the deferral is released,
 /// Finishing suppresses re-entrant observation, and NoticePosted limits the user to one notice.
 /// </summary>
 private sealed class NativeDownload
 {
  internal long Id;internal int Generation;internal WebView2 Browser;internal CoreWebView2DownloadOperation Operation;
  internal EventHandler<object> Handler;internal Action Cancel;internal Action FallbackCancel;internal bool Finishing;internal bool NoticePosted;
 }
}
