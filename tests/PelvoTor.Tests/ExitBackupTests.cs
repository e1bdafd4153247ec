using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ExitBackupTests {
  static byte[] Status(string warning = "true", string local = "attention", string message = "\u0628\u06A9\u0627\u067E \u0642\u062F\u06CC\u0645\u06CC", string extra = "") {
    return Encoding.UTF8.GetBytes("{\"status\":\"exit-backup-status\",\"version\":1,\"warning\":" + warning + ",\"accountCount\":2," +
      "\"local\":{\"state\":\"" + local + "\",\"message\":\"" + message + "\"},\"cloud\":{\"state\":\"inactive\",\"message\":\"\\u062E\\u0627\\u0645\\u0648\\u0634\"}" + extra + "}");
  }
  [Fact] public void ParseTakesOnlyTheExactStatus() {
    ExitBackupStatus status = ExitBackupPolicy.Parse(Status());
    Assert.True(status.Warning); Assert.Equal(2, status.AccountCount); Assert.Equal("attention", status.LocalState);
    Assert.Equal("\u062E\u0627\u0645\u0648\u0634", status.CloudMessage); Assert.Contains(status.LocalMessage, status.Description);
    Assert.False(ExitBackupPolicy.Parse(Status("false", "ready")).Warning);
    foreach (byte[] invalid in new[] { Status("false"), Status("true", "ready"), Status(local: "stale"), Status(message: ""),
        Status(message: "a\u202Eb"), Status(extra: ",\"more\":1"), Status(extra: ",\"warning\":true"),
        Encoding.UTF8.GetBytes("{\"status\":\"exit-backup-status\"}"), new byte[ExitBackupPolicy.OutputLimit + 1] })
      Assert.Throws<InvalidDataException>(() => ExitBackupPolicy.Parse(invalid));
    Assert.True(ExitBackupPolicy.Unknown().Warning);
  }
  [Fact] public async Task OutputIsReadWithinOneBudget() {
    ExitBackupOutputBudget budget = new ExitBackupOutputBudget();
    Assert.Equal(5000, (await ExitBackupPolicy.ReadBoundedAsync(new MemoryStream(new byte[5000]), budget, CancellationToken.None)).Length);
    await Assert.ThrowsAsync<InvalidDataException>(() => ExitBackupPolicy.ReadBoundedAsync(new MemoryStream(new byte[5000]), budget, CancellationToken.None));
  }
  [Fact] public void LifecycleGoesFromCheckToCompleteOrAcknowledgement() {
    ExitBackupLifecycle exit = new ExitBackupLifecycle();
    Assert.False(exit.BlocksActivity); Assert.False(exit.Commit());
    Assert.True(exit.TryBeginCheck()); Assert.False(exit.TryBeginCheck()); Assert.True(exit.BlocksActivity);
    exit.Stay(); Assert.Equal(ExitBackupPhase.Active, exit.Phase);
    Assert.True(exit.TryBeginCheck()); Assert.True(exit.Commit());
    exit.WaitFailed(); Assert.Equal(ExitBackupPhase.WaitingForEngine, exit.Phase);
    Assert.True(exit.RetryWait()); exit.Stopped(1); Assert.Equal(ExitBackupPhase.FailureAcknowledgement, exit.Phase);
    exit.AcknowledgeFailure(); Assert.Equal(ExitBackupPhase.Complete, exit.Phase);
    ExitBackupLifecycle clean = new ExitBackupLifecycle(); clean.TryBeginCheck(); clean.Commit(); clean.Stopped(0);
    Assert.Equal(ExitBackupPhase.Complete, clean.Phase);
  }
}
