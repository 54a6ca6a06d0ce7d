using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NorneVik.Core;
using NorneVik.Ui;
using Xunit;

namespace NorneVik.Tests;

/// <summary>What the program finds on Windows, set up before any test runs: its state folders under a
/// temporary directory (not the user's own), and the credential vault stand-in (stubs/credvault) in
/// advapi32's place.</summary>
static class TestHost
{
    /// <summary>The checkout: the folder holding src/ and stubs/, found above the test assembly.</summary>
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs")) && Directory.Exists(Path.Combine(d.FullName, "src"))) return d.FullName;
        throw new DirectoryNotFoundException("No src/ and stubs/ above " + AppContext.BaseDirectory);
    }

    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("nornevik-tests-").FullName;
        // The folders must exist, or GetFolderPath answers "" for them.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(home, true); } catch (IOException) { } };
        NativeLibrary.SetDllImportResolver(typeof(CredentialStore).Assembly, (name, _, _) =>
            name.Equals("advapi32.dll", StringComparison.OrdinalIgnoreCase)
                ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libcredvault.so")) : IntPtr.Zero);
    }
}

/// <summary>The service stand-in (stubs/ServiceStub) on a free loopback port, with the program's shared
/// client (NetSessions.Shared) pointed at it.</summary>
public sealed class ServiceFixture : IDisposable
{
    readonly Process _stub;

    public ServiceFixture()
    {
        (_stub, var port) = Start();
        typeof(NetSessions).GetField("_shared", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, Sessions(port));
    }

    public void Dispose() => Stop(_stub);

    /// <summary>Sessions whose every request goes to the stand-in on this port, whatever URL it names:
    /// Env.ServerUrl is https://service.example, and the stand-in speaks plain HTTP.</summary>
    public static NetSessions Sessions(int port) => new(() => new ToStub(port) { InnerHandler = new SocketsHttpHandler() });

    sealed class ToStub(int port) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancel);
        }
    }

    /// <summary>Runs the stand-in's built dll on a free port with these options, once it answers.</summary>
    public static (Process, int) Start(params string[] options)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(TestHost.Root, "stubs", "ServiceStub", "bin", config, "net10.0", "ServiceStub.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in (string[])[dll, "--urls", $"http://127.0.0.1:{port}", .. options]) start.ArgumentList.Add(a);
        var stub = Process.Start(start)!;
        var said = new StringBuilder();
        stub.OutputDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
        stub.ErrorDataReceived += (_, e) => { lock (said) said.AppendLine(e.Data); };
        stub.BeginOutputReadLine();
        stub.BeginErrorReadLine();
        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until && !stub.HasExited; Thread.Sleep(100))
        {
            try { probe.GetAsync($"http://127.0.0.1:{port}/").GetAwaiter().GetResult().Dispose(); return (stub, port); }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        Stop(stub);
        lock (said) throw new InvalidOperationException($"The service stand-in ({dll}) did not answer on port {port}:\n{said}");
    }

    /// <summary>A new account, registered and adopted as the create-account and save-code screens do.</summary>
    public static async Task<AuthStep.SaveCode> SignedInAsync()
    {
        var step = (AuthStep.SaveCode)await AccountActions.RegisterAsync("u" + Guid.NewGuid().ToString("N")[..12], "correct horse 1");
        await AccountActions.AdoptAsync(step.Pending);
        return step;
    }

    public static void Stop(Process stub)
    {
        if (!stub.HasExited) stub.Kill(entireProcessTree: true);
        stub.WaitForExit();
        stub.Dispose();
    }
}

[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
