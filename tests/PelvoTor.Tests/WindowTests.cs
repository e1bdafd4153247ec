using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Xunit;

public class WindowTests
{
  [Fact] public void StartShowsTheSelectedAccountsPage()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
      run.Loaded();
      Assert.Equal("حسابداری · فروشگاه مرکزی", new JavaScriptSerializer().Deserialize<string>(run.Script("document.getElementById('title').textContent")));
      Assert.Contains("?accountingAccount=", run.Script("location.href"));
    }
  }
  static int ExitEngine(WindowRun run)
  {
    run.Loaded(); int engine = run.Field<Process>("engine").Id;
    run.Window.BeginInvoke(new Action(() => run.Window.Close()));
    return engine;
  }
  static bool Stopped(int id) { try { return Process.GetProcessById(id).HasExited; } catch (ArgumentException) { return true; } }
  [Fact] public void ExitWarnsWhenChangesHaveNoBackup()
  {
    using (WindowRun run = new WindowRun("فروشگاه مرکزی"))
    {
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
      run.Loaded(); Assert.Contains("\"verified\": true", run.Engine("--update-backup"));
      int engine = ExitEngine(run);
      WindowRun.Until(() => run.Closed, "the window to close without a warning");
      Assert.True(Stopped(engine));
    }
  }
  [Fact] public void LabelsPrintFromThePreviewToAPdfOfTheLabelPaper()
  {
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
      WindowRun.Until(() => (pdf = Directory.Exists(output) ? Directory.GetFiles(output, "*.pdf").FirstOrDefault(f => File.GetLastWriteTime(f) >= start) : null) != null, "the printed PDF");
      WindowRun.Until(() => { try { return Regex.Matches(File.ReadAllText(pdf), @"/MediaBox\s*\[0 0 238\.\d* 70\.\d*\]").Count == 2; } catch (IOException) { return false; } }, "two 84 x 25 mm pages");
    }
  }
}
