/*
 * Starts the built program with dotnet, pointed at the engine folder, with a gRPC client that
 * reaches it over a named pipe. HostFixture shares one such host among the Host collection,
 * starting it when a client is first wanted and again after it exits, each time waiting until Ping
 * answers. Disposal asks the host to shut down, kills it if it lingers, and removes the temporary
 * HOME; Sample writes the XML documents the tests open.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using ATFRevitGrpcInterface;
using Grpc.Core;
using Grpc.Net.Client;
using GrpcConnectors.Generated;
using Xunit;

namespace ATFRevitRCEHost.Tests;

/// <summary>
/// The built program, started as the README does, and a client on its pipe.
/// </summary>
public sealed class HostProcess : IDisposable
{
    /// <summary>
    /// The folder above the test binaries: for …/bin/Debug/net10.0/ the trailing slash is trimmed
    /// and the parent is Debug, so engine and program come from the same build configuration.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string EngineFolder = Path.Combine(Root, "stubs", "EngineApi", "bin", Configuration, "net10.0");
    public static readonly string ProgramFolder = Path.Combine(Root, "src", "bin", Configuration, "net10.0");

    private readonly StringBuilder m_output = new();
    private readonly GrpcChannel m_channel;

    public HostProcess(string home, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(ProgramFolder, "ATFRevitRCEHost.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);
        // Makes the web host load the HostStubs startup assembly, which serves the named-pipe
        // endpoint on this system.
        info.Environment["ASPNETCORE_HOSTINGSTARTUPASSEMBLIES"] = "HostStubs";
        // HOME is the fixture's temp folder, where the link test places cloud-drive models.
        info.Environment["HOME"] = home;
        Process = Process.Start(info)!;
        // Output lines arrive on other threads, so appending and reading share a lock.
        DataReceivedEventHandler keep = (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        Process.OutputDataReceived += keep;
        Process.ErrorDataReceived += keep;
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        // The address only gives requests a host name; each connection is a new client stream on
        // the host's pipe.
        m_channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions
        {
            HttpHandler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, cancellationToken) =>
                {
                    var pipe = new NamedPipeClientStream(".", Common.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                    await pipe.ConnectAsync(cancellationToken);
                    return pipe;
                },
            },
        });
        Client = new GrpcConnectors.Generated.GrpcRceConnector.GrpcRceConnectorClient(m_channel);
    }

    public Process Process { get; }

    public GrpcConnectors.Generated.GrpcRceConnector.GrpcRceConnectorClient Client { get; }

    public string Output
    {
        get { lock (m_output) return m_output.ToString(); }
    }

    private static string FindRoot(string folder)
    {
        return File.Exists(Path.Combine(folder, "ATFRevitRCEHost.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
    }

    /// <summary>
    /// Waits until the pipe answers.
    /// </summary>
    public HostProcess WaitReady()
    {
        // Pings for up to a minute, each try allowed five seconds, pausing 200 ms after a failure;
        // once the deadline is past, the RpcException escapes.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            // Stops at once with the host's output if the process ended.
            Assert.False(Process.HasExited, "The host ended:\n" + Output);
            try
            {
                Client.Ping(new VoidArg(), deadline: DateTime.UtcNow.AddSeconds(5));
                return this;
            }
            catch (RpcException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    public bool WaitExit(int seconds)
    {
        // False when the process still runs after the given seconds.
        if (!Process.WaitForExit(seconds * 1000))
        {
            return false;
        }
        // Without a timeout, it also waits until the output has been read to its end.
        Process.WaitForExit();
        return true;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            try
            {
                // Asks the host to end; a failure is ignored, as the wait and kill below follow
                // anyway.
                Client.Shutdown(new VoidArg(), deadline: DateTime.UtcNow.AddSeconds(10));
            }
            catch (RpcException)
            {
            }
            if (!WaitExit(10))
            {
                // Kills the process with its child processes.
                Process.Kill(true);
            }
        }
        m_channel.Dispose();
    }
}

/// <summary>
/// One host at a time, as the pipe's name is fixed: started with the test process's pid when a test
/// asks for its client, and started again after a test ended it. HOME is a temp folder.
/// </summary>
public sealed class HostFixture : IDisposable
{
    private HostProcess? m_host;
    /// <summary>
    /// Counts folders made, naming them test1, test2 and so on under Home.
    /// </summary>
    private int m_folders;

    public string Home { get; } = Directory.CreateTempSubdirectory("rce-home").FullName;

    public HostProcess Host
    {
        get
        {
            // A host ended by a test is disposed and replaced before its client is handed out.
            if (m_host == null || m_host.Process.HasExited)
            {
                m_host?.Dispose();
                m_host = new HostProcess(Home, HostProcess.EngineFolder, Environment.ProcessId.ToString(), "1033", "0").WaitReady();
            }
            return m_host;
        }
    }

    public GrpcConnectors.Generated.GrpcRceConnector.GrpcRceConnectorClient Client => Host.Client;

    /// <summary>A new folder for a test's files.</summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(Home, "test" + ++m_folders)).FullName;

    /// <summary>What Ping hands over now: the output lines.</summary>
    public List<string> PingOutput() => Client.Ping(new VoidArg()).StrOut.ToList();

    public void Stop()
    {
        // The next use of Host starts a new process.
        m_host?.Dispose();
        m_host = null;
    }

    public void Dispose()
    {
        Stop();
        // Home is removed only after the host is stopped.
        Directory.Delete(Home, true);
    }
}

/// <summary>
/// Tests in the Host collection share one HostFixture, and xUnit runs them one after another, which
/// the fixed pipe name needs.
/// </summary>
[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
}

/// <summary>Writes the engine stand-in's document files.</summary>
internal static class Sample
{
    /// <summary>
    /// Three views, one a template, a 3D view type with id 1 and three model elements; tests add
    /// elements before or after this block.
    /// </summary>
    public const string Elements = """
        <Element Id="1" Class="ViewFamilyType" Name="3D View" ViewFamily="ThreeDimensional"/>
        <Element Id="2" Class="View3D" Name="{3D}"/>
        <Element Id="3" Class="View3D" Name="Template" Template="true"/>
        <Element Id="4" Class="View" Name="Level 1"/>
        <Element Id="10" Category="Walls" Name="Basic Wall"><Parameter Name="Mark" Value="W1"/><Parameter Name="Comments" Value="outer"/></Element>
        <Element Id="11" Category="Doors" Name="Single Door"><Parameter Name="Mark" Value="D1"/></Element>
        <Element Id="30" Class="ProjectInfo" Name="Project Information"><Parameter Name="Project Name" Value="Office"/></Element>
        """;

    /// <summary>
    /// Every document gets the same Location; only units and the element block vary.
    /// </summary>
    public static string Write(string path, string elements = Elements, string units = "Metric")
    {
        File.WriteAllText(path, $"""
            <Document Units="{units}" Family="false">
              <Location EastWest="10" NorthSouth="20" Elevation="3" Angle="0.5" Latitude="51.5" Longitude="-0.12" Place="London"/>
              {elements}
            </Document>
            """);
        return path;
    }
}
