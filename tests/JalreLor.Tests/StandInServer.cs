/*
 * Starts the built control server as a child process shared by the server collection, and gives
 * tests one Windows Forms UI thread plus reflection helpers for private members. Test
 * parallelization is off for the whole assembly, so tests that share the server's seat state and
 * the saved credentials file run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using JalreLor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalreLor.Tests;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<StandInServer>;

/// <summary>Starts the stand-in control server from its build output on a free loopback port and points the client at it.</summary>
public sealed class StandInServer : IDisposable
{
    public const string Account = "XWY_CTL123456", Passphrase = "demo-pass";
    readonly Process _process;
    public string Url { get; }

    public StandInServer()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "JalreLor.sln"))) root = Path.GetDirectoryName(root)!;
        var stub = Path.Combine(root, "stubs", "AtcServer");
        // Binding to port 0 lets the OS choose a free loopback port, which is then released for
        // the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Runs the server's Debug build, so it must be built beforehand; the server is seeded from
        // seed.json and logs only warnings.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(stub, "bin", "Debug", "net10.0", "AtcServer.dll")}\" --urls {Url} --seed \"{Path.Combine(stub, "seed.json")}\" --Logging:LogLevel:Default=Warning")
            { UseShellExecute = false })!;
        Environment.SetEnvironmentVariable("JALRELOR_API_URL", Url);
        using var api = new AtcApi(Url);
        // Polls until the server answers a ping, retrying every 200 ms up to 150 times (about 30
        // s). After that, or if the process has exited, the filter stops matching and the ping
        // failure propagates.
        for (var i = 0; ; i++)
        {
            try { api.PingAsync().GetAwaiter().GetResult(); break; }
            catch when (i < 150 && !_process.HasExited) { Thread.Sleep(200); }
        }
    }

    /// <summary>Enters seats of an account the way LoginForm does, and builds its session.</summary>
    public async Task<LoginSession> EnterAsync(string account, string passphrase, params string[] seats)
    {
        using var api = new AtcApi(Url);
        var result = await api.AccountLoginAsync(account, passphrase, seats);
        Assert.True(string.IsNullOrEmpty(result.Error), result.Error);
        return new LoginSession { Token = result.Token, Seat = result.Seat!, Seats = result.Seats, Voice = result.Voice, Account = result.ControllerId, AccountName = result.AccountName, Password = passphrase };
    }

    public async Task LogoutAsync(string token)
    {
        using var api = new AtcApi(Url);
        api.SetToken(token);
        await api.LogoutAsync();
    }

    public void Dispose() => _process.Kill();
}

/// <summary>Runs test bodies on one UI thread with a Windows Forms message loop, and reaches private members.</summary>
public static class Ui
{
    /// <summary>
    /// Created once on first use: a background STA thread installs a
    /// WindowsFormsSynchronizationContext and runs a message loop. The event makes the creator wait
    /// until the context has been assigned.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body starts on the UI thread and its awaits resume there through the context, so
        // form code runs on the thread Windows Forms requires.
        Context.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(90)) || done.Task.IsFaulted, "the UI test timed out");
        // Rethrows the innermost exception with its original stack trace, rather than the
        // aggregate wrapper.
        if (done.Task.Exception is { } error) ExceptionDispatchInfo.Capture(error.GetBaseException()).Throw();
    }

    public static async Task Until(Func<bool> condition, string what)
    {
        // Checks the condition every 50 ms and throws a TimeoutException naming what once 20 s
        // have passed.
        for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
    }

    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Looks up non-public instance members on the object's runtime type; a misspelt name ends in a
    /// NullReferenceException.
    /// </summary>
    public static T Get<T>(this object owner, string field) => (T)owner.GetType().GetField(field, Private)!.GetValue(owner);

    public static void Set(this object owner, string field, object value) => owner.GetType().GetField(field, Private)!.SetValue(owner, value);

    public static object Call(this object owner, string method, params object[] args) =>
        owner.GetType().GetMethod(method, Private)!.Invoke(owner, args);

    public static Task CallAsync(this object owner, string method, params object[] args) => (Task)owner.Call(method, args);
}
