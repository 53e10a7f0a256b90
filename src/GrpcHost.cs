/*
 * Builds, but does not start, an ASP.NET Core host that serves the GrpcRceConnector service over
 * HTTP/2 on a named pipe. The constructor first places a new RceConnector for the runner's product
 * in the service's static field, because the framework creates service instances itself. Dispose
 * stops and disposes the host, blocking until both finish.
 */
using ATFRevitGrpcInterface;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace ATFRevitRCEHost
{
    internal sealed class GrpcHost : IDisposable
    {
        public WebApplication? ServiceHost { get; private set; }
        private GrpcRceConnector Connector { get; }

        public GrpcHost(Runner runner)
        {
            // Set before the service is mapped, so the shared connector is in place before any
            // call can arrive.
            GrpcRceConnector.m_rceConnector = new RceConnector(runner.Product);
            Connector = new GrpcRceConnector();

            try
            {
                var builder = WebApplication.CreateBuilder();
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.ListenNamedPipe(Common.Pipe, listenOptions =>
                    {
                        // gRPC needs HTTP/2, and HTTP/1 is not offered on this endpoint.
                        listenOptions.Protocols = HttpProtocols.Http2;
                    });
                });
                builder.Services.AddGrpc(options =>
                {
                    // Exception details go to the client in error replies. This is how failures
                    // thrown inside RceConnector reach the caller.
                    options.EnableDetailedErrors = true;
                });
                var serviceHost = builder.Build();
                serviceHost.MapGrpcService<GrpcRceConnector>();

                ServiceHost = serviceHost;

                using (TextColor.Yellow)
                {
                    Console.WriteLine($"grpc Host Created '{Common.Url}'.");
                }

                Console.WriteLine("Opening host...");
            }
            catch (Grpc.Core.RpcException rpce)
            {
                using (TextColor.Red)
                {
                    Console.Error.WriteLine("An exception occurred: {0}", rpce.Message);
                }

                ServiceHost?.StopAsync();
            }
        }

        public void AttachForm(Form1 form)
        {
            // Any service instance works here, because AttachForm forwards to the static
            // connector.
            Connector?.AttachForm(form);
        }

        public void Dispose()
        {
            if (ServiceHost != null)
            {
                // Waits until the server has stopped, then releases the host and its services. Both
                // run off this thread, as the stop goes on through the context of the thread it starts on.
                var serviceHost = ServiceHost;
                Task.Run(async () => { await serviceHost.StopAsync(); await serviceHost.DisposeAsync(); }).Wait();
                ServiceHost = null;
            }
        }
    }
}
