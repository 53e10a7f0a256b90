/*
 * Runs the host program as a child process through HostProcess and checks its console output, exit
 * code and watchdog. It also drives calls that need no open document through the shared fixture's
 * gRPC client. Tests that start their own host call fixture.Stop first, and the Shutdown test ends
 * the fixture's host. The Host collection keeps these tests from running at the same time as the
 * other classes that share that host.
 */
using System.Diagnostics;
using ATFRevitGrpcInterface;
using Grpc.Core;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>The program's start and end, and the calls that need no document.</summary>
[Collection("Host")]
public class HostTests(HostFixture fixture)
{
    [Fact]
    public void Start_PrintsItsArguments_FallsBackOnUnknownProcessAndLanguage_AndServes()
    {
        // The fixture's host is stopped before a second one starts. The unknown process name,
        // out-of-range language and zero timeout must not stop the program; it falls back to the
        // printed values 0 and 1033 and still reaches READY.
        fixture.Stop();
        using var host = new HostProcess(fixture.Home, HostProcess.EngineFolder, "no-such-process", "99999", "0").WaitReady();

        Assert.Contains($"Using RCE : '{HostProcess.EngineFolder}'", host.Output);
        Assert.Contains("App PID   : 0", host.Output);
        Assert.Contains("LCID      : 1033", host.Output);
        Assert.Contains("READY.", host.Output);
        // The engine is loaded from the RCE folder, not from beside the program.
        Assert.False(File.Exists(Path.Combine(HostProcess.ProgramFolder, "EngineApi.dll")));
    }

    [Fact]
    public void WrongArgumentCount_PrintsTheMessage_AndEndsWithTheFault()
    {
        // Only the RCE folder is passed, without processId, languageId or timeout. The program has
        // to end on its own, and WaitExit(30) bounds the wait for that.
        using var host = new HostProcess(fixture.Home, HostProcess.EngineFolder);

        Assert.True(host.WaitExit(30));
        // A wrong count ends with a nonzero exit code and a FaultException in the output, not a
        // clean return.
        Assert.NotEqual(0, host.Process.ExitCode);
        Assert.Contains("Expected arguments: RCEPath processId languageId timeout", host.Output);
        Assert.Contains("FaultException", host.Output);
    }

    [Fact]
    public void Watchdog_EndsTheHost_WhenTheWatchedProcessExits()
    {
        fixture.Stop();
        // A sleeping process gives a watched process that outlives the host's start-up; its id is
        // passed as the processId argument.
        using var watched = Process.Start("sleep", "60");
        using var host = new HostProcess(fixture.Home, HostProcess.EngineFolder, watched.Id.ToString(), "1033", "0").WaitReady();

        watched.Kill();

        // Killing the watched process must end the host within 15 seconds. The host's output is
        // the assertion message, so a hang shows what it printed.
        Assert.True(host.WaitExit(15), host.Output);
    }

    [Fact]
    public void Ping_HandsOverTheReportedEngineVersions_Once()
    {
        // Only the 2026 and 2025 folders hold EngineApi.dll, and Other is left empty so it should
        // not be reported.
        var software = fixture.NewFolder();
        foreach (var version in new[] { "2026", "2025" })
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(software, version)).FullName, "EngineApi.dll"), "");
        }
        Directory.CreateDirectory(Path.Combine(software, "Other"));
        // Draining the output first means the next PingOutput holds only what GetRevitVersions
        // reported.
        fixture.PingOutput();

        fixture.Client.GetRevitVersions(new StringArg { Value = software });

        // The versions come back in ascending order although 2026 was written first.
        Assert.Equal(new[] { "2025", "2026" }, fixture.PingOutput());
        // A second Ping gets empty StrOut and StrErr, so reported messages are handed over only
        // once.
        var again = fixture.Client.Ping(new VoidArg());
        Assert.Empty(again.StrOut);
        Assert.Empty(again.StrErr);
        Assert.Equal("1.0.0.0", fixture.Client.GetHostVersion(new VoidArg()).Value);
    }

    [Fact]
    public void SetProgress_AnswersTheStyleBefore_AndDoNotReportKeepsNothing()
    {
        // The added element 12 repeats Mark D1; the later warning shows this collides with element
        // 11 of the sample elements.
        var file = Sample.Write(Path.Combine(fixture.NewFolder(), "marks.rvt"),
            Sample.Elements + """<Element Id="12" Category="Doors" Name="Other Door"><Parameter Name="Mark" Value="D1"/></Element>""");
        fixture.Client.OpenRevitFile(new StringArg { Value = file });
        fixture.PingOutput();

        // SetProgress answers the style in force before the call: here Relative, and DoNotReport
        // on the next call.
        Assert.Equal(ProgressStyle.Relative, fixture.Client.SetProgress(new ProgressStyleInOut { Value = ProgressStyle.DoNotReport }).Value);
        fixture.Client.Create3DView(new StringStringArg { Value1 = "Quiet", Value2 = "" });
        // Under DoNotReport, the commit that creates the Quiet view leaves nothing to report.
        Assert.Empty(fixture.PingOutput());

        Assert.Equal(ProgressStyle.DoNotReport, fixture.Client.SetProgress(new ProgressStyleInOut { Value = ProgressStyle.Relative }).Value);
        // A commit with two elements of the same Mark: HostFailureProcessor's warning names their ids.
        fixture.Client.Create3DView(new StringStringArg { Value1 = "Loud", Value2 = "" });
        Assert.Contains("<Warning>Elements have duplicate 'Mark' values. : 11, 12</Warning>", fixture.PingOutput());
    }

    [Fact]
    public void SetBrokerProcessId_AcceptsARunningProcess_AndFailsForOneThatIsNot()
    {
        // This process exits at once, so after WaitForExit its id names no running process.
        using var ended = Process.Start("true");
        ended.WaitForExit();

        Assert.True(fixture.Client.SetBrokerProcessId(new IntArg { Value = Environment.ProcessId }).Value);
        // The rejected id surfaces as an RpcException whose detail names brokerProcess. The
        // following Ping shows the host still serves after the failure.
        var error = Assert.Throws<RpcException>(() => fixture.Client.SetBrokerProcessId(new IntArg { Value = ended.Id }));
        Assert.Contains("brokerProcess", error.Status.Detail);
        fixture.Client.Ping(new VoidArg());
    }

    [Fact]
    public void Shutdown_Replies_AndEndsTheProgram()
    {
        var host = fixture.Host;
        try
        {
            // The 20-second deadline keeps the call from hanging if no reply comes.
            Assert.True(host.Client.Shutdown(new VoidArg(), deadline: DateTime.UtcNow.AddSeconds(20)).Value);
        }
        catch (RpcException error) when (error.StatusCode == StatusCode.Unavailable)
        {
            // The pipe closed as the program ended.
        }
        // Whether the reply arrived or the pipe dropped, the program must have exited within 15
        // seconds.
        Assert.True(host.WaitExit(15), host.Output);
    }
}
