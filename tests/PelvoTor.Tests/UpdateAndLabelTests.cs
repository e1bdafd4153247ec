using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelvoTor;
using Xunit;

public class UpdateClientTests {
  static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer stand-in bytes for the update test");
  static Dictionary<string, object> Manifest(string version = "0.21.0", byte[] file = null) {
    file = file ?? Installer;
    string name = "PelvoTor-Setup-" + version + "-x64.exe";
    string hash = BitConverter.ToString(SHA256.Create().ComputeHash(file)).Replace("-", "");
    return new Dictionary<string, object> { { "version", version }, { "platform", "windows-x64" }, { "file", name },
      { "url", "/downloads/" + name }, { "sha256", hash }, { "bytes", file.Length }, { "syncProtocol", 3 } };
  }
  [Fact] public void ParseTakesOnlyAConsistentManifest() {
    UpdateRelease release = UpdateClient.Parse(UpdateClient.DecodeManifest(Encoding.UTF8.GetBytes(
      new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Manifest()))));
    Assert.Equal("/downloads/PelvoTor-Setup-0.21.0-x64.exe", release.DownloadUrl.AbsolutePath);
    Assert.Equal(release.Sha256.ToLowerInvariant(), release.Sha256);
    Assert.True(release.IsNewerThan(new Version(0, 20, 84, 0))); Assert.False(release.IsNewerThan(new Version(0, 21, 0)));
    foreach (var change in new Action<Dictionary<string, object>>[] { m => m["version"] = "0.21", m => m["version"] = "01.2.3",
        m => m["platform"] = "windows-x86", m => m["file"] = "setup.exe", m => m["url"] = "https://example.org/downloads/" + m["file"],
        m => m["sha256"] = "abc", m => m["bytes"] = 0, m => m["bytes"] = "12", m => m["syncProtocol"] = 0L, m => m.Remove("syncProtocol") }) {
      Dictionary<string, object> manifest = Manifest(); change(manifest);
      Assert.Throws<InvalidDataException>(() => UpdateClient.Parse(manifest));
    }
    Assert.Throws<InvalidDataException>(() => UpdateClient.DecodeManifest(new byte[UpdateClient.ManifestLimit + 1]));
    Assert.ThrowsAny<ArgumentException>(() => UpdateClient.DecodeManifest(new byte[] { 0x7B, 0xC3 }));
  }
  [Fact] public async Task CopyVerifiesSizeAndHash() {
    UpdateRelease release = UpdateClient.Parse(Manifest());
    MemoryStream output = new MemoryStream(); List<int> progress = new List<int>();
    await UpdateClient.CopyVerifiedAsync(release, new MemoryStream(Installer), output, new SynchronousProgress(progress), CancellationToken.None);
    Assert.Equal(Installer, output.ToArray()); Assert.Equal(100, progress.Last());
    byte[] changed = (byte[])Installer.Clone(); changed[3] ^= 1;
    await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.CopyVerifiedAsync(release, new MemoryStream(changed), new MemoryStream(), null, CancellationToken.None));
    await Assert.ThrowsAsync<InvalidDataException>(() => UpdateClient.CopyVerifiedAsync(release, new MemoryStream(Installer.Concat(new byte[1]).ToArray()), new MemoryStream(), null, CancellationToken.None));
  }
  [Fact] public async Task StoreKeepsOnlyAVerifiedInstaller() {
    string folder = Path.Combine(Path.GetTempPath(), "pelvotor-store-" + Guid.NewGuid().ToString("N"));
    try {
      UpdateRelease release = UpdateClient.Parse(Manifest());
      string path = await UpdateClient.StoreAsync(release, folder, (output, token) => output.WriteAsync(Installer, 0, Installer.Length, token), CancellationToken.None);
      Assert.Equal(release.FileName, Path.GetFileName(path)); Assert.Equal(Installer, File.ReadAllBytes(path));
      UpdateClient.Verify(release, path);
      File.AppendAllText(path, "!");
      Assert.Throws<InvalidDataException>(() => UpdateClient.Verify(release, path));
      await Assert.ThrowsAsync<IOException>(() => UpdateClient.StoreAsync(release, folder, (output, token) => { throw new IOException("copy failed"); }, CancellationToken.None));
      Assert.Single(Directory.GetDirectories(folder));
    } finally { Directory.Delete(folder, true); }
  }
  sealed class SynchronousProgress : IProgress<int> { readonly List<int> seen; public SynchronousProgress(List<int> list) { seen = list; } public void Report(int value) { seen.Add(value); } }
}

public class LabelPrintJobTests {
  internal static Dictionary<string, object> Request(string html = "<!doctype html><html><head></head><body></body></html>") {
    return new Dictionary<string, object> { { "action", "print-labels" }, { "id", "0123456789abcdef0123456789abcdef" }, { "html", html },
      { "paperWidth", 84 }, { "height", 25 }, { "width", 40 }, { "gapX", 2 }, { "marginLeft", 1 }, { "marginRight", 1 },
      { "columns", 2 }, { "rows", 1 }, { "copies", 2 } };
  }
  [Fact] public void ParseChecksIdentityGeometryAndDocument() {
    LabelPrintJob job = LabelPrintJob.Parse(Request());
    Assert.Equal(2, job.Columns); Assert.Equal(84 / 25.4, job.WidthInches, 6);
    Assert.Null(LabelPrintJob.RequestId(new Dictionary<string, object> { { "id", "0123456789ABCDEF0123456789ABCDEF" } }));
    foreach (var change in new Action<Dictionary<string, object>>[] { r => r["paperWidth"] = 85, r => r["columns"] = 7, r => r["copies"] = 3,
        r => r["rows"] = 1.5, r => r["width"] = "40", r => r["action"] = "print", r => r["id"] = "x", r => r.Add("extra", 1),
        r => r["html"] = "<html></html>", r => r["html"] = "<!doctype html><script>alert(1)</script>" })
    { Dictionary<string, object> request = Request(); change(request); Assert.Throws<ArgumentException>(() => LabelPrintJob.Parse(request)); }
  }
  [Fact] public void PreviewNavigationAcceptsOnlyItsOwnDocumentOnce() {
    Assert.Throws<ArgumentException>(() => new LabelPreviewNavigation("../x"));
    LabelPreviewNavigation navigation = new LabelPreviewNavigation("0123456789abcdef0123456789abcdef");
    Assert.False(navigation.Start("https://example.org/", 1, false));
    Assert.False(navigation.Start(navigation.Address, 1, true));
    Assert.True(navigation.Start(navigation.Address, 2, false)); Assert.False(navigation.Start(navigation.Address, 3, false));
    Assert.Equal(0, navigation.Complete(1, true)); Assert.Equal(-1, navigation.Complete(2, false)); Assert.Equal(0, navigation.Complete(2, true));
  }
}

public class UpdateServerTests {
  // The update-server stand-in on the origin that test.runsettings gives UpdateClient.
  static async Task<string> Download(bool tamper) {
    string folder = Path.Combine(Path.GetTempPath(), "pelvotor-update-" + Guid.NewGuid().ToString("N")), installer = Path.Combine(folder, "Installer.exe");
    Directory.CreateDirectory(folder); File.WriteAllBytes(installer, Encoding.ASCII.GetBytes(new string('u', 70000)));
    using (Process serving = Serve(installer))
      try {
        UpdateClient client = new UpdateClient();
        UpdateRelease release = await client.CheckAsync(CancellationToken.None);
        Assert.Equal("PelvoTor-Setup-0.21.0-x64.exe", release.FileName); Assert.True(release.IsNewerThan(typeof(UpdateClient).Assembly.GetName().Version));
        if (tamper) { byte[] changed = File.ReadAllBytes(installer); changed[100] = (byte)'x'; File.WriteAllBytes(installer, changed); }
        string path = await client.DownloadAsync(release, Path.Combine(folder, "updates"), null, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(path));
        return path;
      } finally { serving.Kill(); serving.WaitForExit(); }
  }
  static Process Serve(string installer) {
    string server = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "update-server", "server.py"));
    Process serving = Process.Start(new ProcessStartInfo("python3", "\"" + server + "\" --version 0.21.0 --port 8765 --file \"" + installer + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
    serving.StandardOutput.ReadLine(); return serving;
  }
  static void Press(WindowRun run, Form dialog, string text) {
    Button button = null;
    WindowRun.Until(() => (button = run.OnUi(() => WindowRun.Controls(dialog).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Enabled))) != null, "the button " + text);
    dialog.BeginInvoke(new Action(() => button.PerformClick()));
  }
  // The update menu as a user takes it: check, download, install; the installer stand-in (built beside the tests) writes its arguments to NAME.args.
  [Fact] public void TheUpdateMenuBacksUpStartsTheInstallerAndCloses() {
    using (Process serving = Serve(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe")))
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
      try {
        run.Loaded(); int engine = run.Field<Process>("engine").Id; run.Menu("به\u200Cروزرسانی برنامه");
        Form dialog = run.Dialog("به\u200Cروزرسانی حسابداری norvolix");
        Press(run, dialog, "دریافت نسخهٔ جدید"); Press(run, dialog, "شروع نصب نسخهٔ جدید");
        WindowRun.Until(() => run.Closed, "the window to close");
        Assert.True(WindowTests.Stopped(engine));
        string[] args = null; WindowRun.Until(() => (args = Directory.GetFiles(Path.Combine(run.Folder, "updates"), "*.args", SearchOption.AllDirectories)).Length == 1, "the installer's arguments");
        Assert.Equal("/UPDATE", File.ReadAllText(args[0]).Trim());
      } finally { serving.Kill(); serving.WaitForExit(); }
  }
  [Fact] public async Task DownloadsTheAnnouncedInstaller() { Assert.EndsWith("PelvoTor-Setup-0.21.0-x64.exe", await Download(false)); }
  [Fact] public async Task RefusesAnInstallerThatDiffersFromItsManifest() { await Assert.ThrowsAsync<InvalidDataException>(() => Download(true)); }
}
