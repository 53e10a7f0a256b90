// Stand-in for the web server's named-pipe transport, which refuses to run off Windows. Picked by
// ASPNETCORE_HOSTINGSTARTUPASSEMBLIES=HostStubs, it serves a named-pipe endpoint on the Unix domain
// socket that .NET's NamedPipeClientStream opens for that pipe name on this system.
using System.Net;
using System.Net.Sockets;
using HostStubs;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

[assembly: HostingStartup(typeof(NamedPipeHostingStartup))]

namespace HostStubs
{
    public sealed class NamedPipeHostingStartup : IHostingStartup
    {
        public void Configure(IWebHostBuilder builder)
        {
            builder.ConfigureServices(services => services.AddSingleton<IConnectionListenerFactory, NamedPipeListenerFactory>());
        }
    }

    public sealed class NamedPipeListenerFactory : IConnectionListenerFactory, IConnectionListenerFactorySelector
    {
        private readonly SocketTransportFactory m_sockets;

        public NamedPipeListenerFactory(IOptions<SocketTransportOptions> options, ILoggerFactory loggerFactory)
        {
            m_sockets = new SocketTransportFactory(options, loggerFactory);
        }

        public bool CanBind(EndPoint endpoint)
        {
            return endpoint is NamedPipeEndPoint;
        }

        public ValueTask<IConnectionListener> BindAsync(EndPoint endpoint, CancellationToken cancellationToken = default)
        {
            var socketPath = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + ((NamedPipeEndPoint)endpoint).PipeName);
            // A socket file left by a host that ended is stale: nothing listens on it any more.
            File.Delete(socketPath);
            return m_sockets.BindAsync(new UnixDomainSocketEndPoint(socketPath), cancellationToken);
        }
    }
}
