// The .NET APIs this program calls that net48 lacks, supplied as C# 14 extension members and small
// types so the forms and the API client build unchanged for net48 (Windows Forms under Mono).
using System.Net;
using System.Net.Sockets;

namespace JalreLor
{
    public enum HighDpiMode { PerMonitorV2 }

    /// <summary>Stands for .NET's handler: keeps its settings, but on net48 it connects through
    /// HttpClientHandler's own name resolution, the ConnectCallback's fallback path.</summary>
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }
    }

    public sealed class SocketsHttpConnectionContext(DnsEndPoint dnsEndPoint)
    {
        public DnsEndPoint DnsEndPoint { get; } = dnsEndPoint;
    }

    internal static class Net48Compat
    {
        extension(Application)
        {
            /// <summary>net48 reads DPI awareness from the manifest, so nothing is set here.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox box)
        {
            /// <summary>Mono's TextBox has no cue banner, so the value is dropped.</summary>
            public string PlaceholderText { get => ""; set { } }
        }

        extension(Math)
        {
            public static double Clamp(double value, double min, double max) => Math.Min(Math.Max(value, min), max);
        }

        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }
        }

        extension(HttpContent content)
        {
            public async Task<string> ReadAsStringAsync(CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return await content.ReadAsStringAsync();
            }
        }

        extension(Socket socket)
        {
            public Task ConnectAsync(EndPoint endPoint, CancellationToken ct) =>
                Connect(socket, ct, Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, endPoint, null));

            public Task ConnectAsync(IPAddress address, int port, CancellationToken ct) =>
                Connect(socket, ct, Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, address, port, null));
        }

        private static async Task Connect(Socket socket, CancellationToken ct, Task connect)
        {
            using (ct.Register(socket.Dispose)) await connect;
            ct.ThrowIfCancellationRequested();
        }
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
