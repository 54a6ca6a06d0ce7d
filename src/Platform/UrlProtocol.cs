using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NorneVik.Core;
using Microsoft.Win32;

namespace NorneVik.Platform;

/// <summary>
/// The Windows half of the app's URL scheme and single instance. The
/// scheme is registered per-user under HKCU\Software\Classes pointing at
/// the running exe. A second instance hands its message to the running
/// one through a named pipe.
/// </summary>
public static class UrlProtocol
{
    private static string Scheme => AppleSignIn.CallbackScheme;
    private static string PipeName => "nornevik-instance";
    private static string MutexName => @"Local\nornevik-single";
    private static Mutex? _instanceMutex;

    public static void Register()
    {
        var exe = Environment.ProcessPath;
        if (exe == null) return;
        try
        {
            // This sits under HKCU, so no elevation is needed; the command and icon always point
            // at the exe that ran last.
            using var key = Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Classes\{Scheme}");
            key.SetValue("", $"URL:{Env.DisplayName}");
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon.SetValue("", $"\"{exe}\",0");
            using var command = key.CreateSubKey(@"shell\open\command");
            // "%1" is quoted so a URL with spaces arrives as one argument.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception e)
        {
            Log.Error("Protocol", $"Couldn't register the {Scheme}: scheme: {e.Message}");
        }
    }

    /// <summary>
    /// True when this process owns the single-instance mutex; false means
    /// another instance is running. The handle lives as long as the process.
    /// </summary>
    public static bool ClaimSingleInstance()
    {
        // The mutex is kept in a static field; if it were collected, its handle could close and a
        // second instance would then claim ownership.
        _instanceMutex = new Mutex(initiallyOwned: true, name: MutexName, out var owned);
        return owned;
    }

    public static void ForwardToRunningInstance(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most two seconds; when no listener answers, the failure is only logged.
            client.Connect(2_000);
            // A null URL sends "focus", which the running instance receives like any other
            // message.
            var payload = Encoding.UTF8.GetBytes(url ?? "focus");
            client.Write(payload, 0, payload.Length);
            client.Flush();
        }
        catch (Exception e)
        {
            Log.Error("Protocol", $"Couldn't hand off to the running instance: {e.Message}");
        }
    }

    public static void ListenForOtherInstances(Action<string> onMessage)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // There is one server instance at a time, and each connection carries one
                    // message read to end of stream; the loop then makes a new pipe for the next
                    // sender.
                    using var server = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var message = reader.ReadToEnd().Trim();
                    if (message.Length > 0) onMessage(message);
                }
                catch (Exception e)
                {
                    Log.Error("Protocol", $"Instance listener stumbled: {e.Message}");
                    // The one-second pause keeps a failure that happens every time from spinning
                    // the thread.
                    Thread.Sleep(1_000);
                }
            }
        })
        { Name = "nornevik.instance-listener", IsBackground = true }.Start();
    }
}
