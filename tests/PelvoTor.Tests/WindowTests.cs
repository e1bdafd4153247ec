using System;
using System.Diagnostics;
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
}
