// Stand-in for WebView2's WinForms control (see Core.cs): it shows screenshots of its Chromium page,
// sized to the control, and hands the mouse, the wheel and the keyboard on to that page.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;
using PuppeteerSharp.Input;

namespace Microsoft.Web.WebView2.WinForms
{
  public class WebView2 : Control
  {
    Image frame; double zoom = 1; bool closed; Task input = Task.CompletedTask; Task<CoreWebView2> creating;
    public CoreWebView2 CoreWebView2 { get; private set; }
    public WebView2() { SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true); BackColor = Color.White; }
    /// <summary>
    /// Read-only here, while WebView2's Source can also be set to navigate.
    /// </summary>
    public Uri Source { get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); } }
    public double ZoomFactor { get { return zoom; } set { zoom = value; Resized(); } }
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
      if (CoreWebView2 != null) return;
      if (creating == null) { CreateControl(); creating = CoreWebView2.CreateAsync(this, environment ?? await CoreWebView2Environment.CreateAsync()); }
      CoreWebView2 core = await creating;
      if (closed) { core.Close(); throw new ObjectDisposedException("WebView2"); }
      CoreWebView2 = core; await Viewport(); Mirror(core);
    }
    public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }
    public void Reload() { CoreWebView2.Reload(); }
    Task Viewport()
    {
      return CoreWebView2 == null ? Task.CompletedTask : CoreWebView2.Page.SetViewportAsync(new ViewPortOptions { Width = Math.Max(1, (int)(Width / zoom)), Height = Math.Max(1, (int)(Height / zoom)), DeviceScaleFactor = zoom });
    }
    void Resized() { Input(Viewport); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Resized(); }
    async void Mirror(CoreWebView2 core)
    {
      while (!closed && !IsDisposed)
      {
        try
        {
          Task<byte[]> capture = core.Page.ScreenshotDataAsync(new ScreenshotOptions { Type = ScreenshotType.Png, CaptureBeyondViewport = false });
          if (await Task.WhenAny(capture, Task.Delay(3000)) != capture) { await core.Page.BringToFrontAsync(); continue; }
          byte[] shot = await capture; Image next = Image.FromStream(new MemoryStream(shot)); Image old = frame; frame = next; Invalidate(); if (old != null) old.Dispose();
        }
        catch (Exception) { }
        await Task.Delay(Visible ? 200 : 1000);
      }
    }
    protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImage(frame, new Rectangle(0, 0, frame.Width, frame.Height)); else e.Graphics.Clear(BackColor); }
    void Input(Func<Task> action) { if (CoreWebView2 != null) input = input.ContinueWith(t => action()).Unwrap().ContinueWith(t => t.Exception); }
    decimal Page(int pixels) { return (decimal)(pixels / zoom); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
      // The middle button and any button other than the right one reach the page as the left
      // button.
      base.OnMouseDown(e); Focus(); MouseButton button = e.Button == MouseButtons.Right ? MouseButton.Right : MouseButton.Left;
      Input(async () => { await CoreWebView2.Page.Mouse.MoveAsync(Page(e.X), Page(e.Y)); await CoreWebView2.Page.Mouse.DownAsync(new ClickOptions { Button = button }); });
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e); MouseButton button = e.Button == MouseButtons.Right ? MouseButton.Right : MouseButton.Left;
      Input(async () => { await CoreWebView2.Page.Mouse.MoveAsync(Page(e.X), Page(e.Y)); await CoreWebView2.Page.Mouse.UpAsync(new ClickOptions { Button = button }); });
    }
    /// <summary>
    /// Moves reach the page only while a button is held, so hover effects that WebView2 would show
    /// do not happen here.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (e.Button != MouseButtons.None) Input(() => CoreWebView2.Page.Mouse.MoveAsync(Page(e.X), Page(e.Y))); }
    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Input(() => CoreWebView2.Page.Mouse.WheelAsync(0, -e.Delta)); }
    protected override bool IsInputKey(Keys keyData) { return (keyData & Keys.Alt) == 0; }
    static readonly string[][] Commands = { new[] { "Z", "undo" }, new[] { "Y", "redo" }, new[] { "X", "cut" }, new[] { "C", "copy" }, new[] { "V", "paste" }, new[] { "A", "selectAll" } };
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e); if (e.Handled) return;
      string key = e.KeyCode.ToString();
      // Only the six Ctrl shortcuts in Commands and the named keys below reach the page. Other
      // Ctrl combinations, function keys and paging keys are dropped.
      if (e.Control)
      {
        foreach (string[] command in Commands) if (command[0] == key) { e.Handled = true; Input(async () => { await CoreWebView2.Page.Keyboard.DownAsync("Key" + key, new DownOptions { Commands = new[] { command[1] } }); await CoreWebView2.Page.Keyboard.UpAsync("Key" + key); }); }
        return;
      }
      string name = e.KeyCode == Keys.Return ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode == Keys.Left ? "ArrowLeft" : e.KeyCode == Keys.Right ? "ArrowRight" : e.KeyCode == Keys.Up ? "ArrowUp" : e.KeyCode == Keys.Down ? "ArrowDown"
        : e.KeyCode == Keys.Tab || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Home || e.KeyCode == Keys.End || e.KeyCode == Keys.Escape ? key : null;
      if (name != null) { e.Handled = true; Input(() => CoreWebView2.Page.Keyboard.PressAsync(name)); }
    }
    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); if (!e.Handled && !char.IsControl(e.KeyChar)) { string text = e.KeyChar.ToString(); Input(() => CoreWebView2.Page.Keyboard.SendCharacterAsync(text)); } }
    protected override void Dispose(bool disposing)
    {
      if (disposing && !closed) { closed = true; if (CoreWebView2 != null) CoreWebView2.Close(); if (frame != null) frame.Dispose(); }
      base.Dispose(disposing);
    }
  }
}
