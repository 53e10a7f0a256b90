using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using ATFRevitWCFInterface;
using System.ServiceModel.Channels;
using System.Security.Principal;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// Hosts the RCE service and provides a binding for it.
    /// </summary>
    sealed class WcfHost : IDisposable
    {
        /// <summary>
        /// Constructs an instance at the common service URI, with the specified timeout.
        /// </summary>
        /// <param name="runner">The Runner containing our Revit Product.</param>
        /// <param name="timeout">Specifies for how long the service should wait for
        /// an operation from the client to be fulfilled (opening the document,
        /// generating the IFC, etc.)</param>
        public WcfHost(Runner runner, TimeSpan timeout)
        {
            Connector = new RceConnector(runner.Product, timeout);
            var url = new Uri(ATFRevitWCFInterface.WcfCommon.Url);
            // The host is built on a single connector instance, so every client call is served by
            // this same object.
            ServiceHost = new ServiceHost(Connector, url);
            using (var color = TextColor.Yellow)
            {
                Console.WriteLine(string.Format("WCF Host Created on '{0}'.", url));
            }

            try
            {
                // Add the endpoint metadata behavior
                ServiceDescription desc = ServiceHost.Description;
                var behaviors = desc.Behaviors;
                var behavior = behaviors.Find<ServiceMetadataBehavior>();
                if (behavior == null)
                {
                    behaviors.Add(new ServiceMetadataBehavior());
                }
                else
                {
                    // When a metadata behavior is already present, it is limited to the named-pipe
                    // "mex" endpoint by turning off HTTP and HTTPS publishing.
                    behavior.HttpGetEnabled = false;
                    behavior.HttpsGetEnabled = false;
                }

                ServiceHost.AddServiceEndpoint(typeof(ATFRevitWCFInterface.IRceConnector),
                                               new ServiceBinding(timeout),
                                               "");
                // The metadata endpoint sits at the relative address "mex" under the service URI,
                // and the service contract sits at the base address itself.
                ServiceHost.AddServiceEndpoint(typeof(IMetadataExchange),
                                               MetadataExchangeBindings.CreateMexNamedPipeBinding(),
                                               "mex");
                Console.WriteLine("Opening host...");
            }
            catch (CommunicationException e)
            {
                using (var color = TextColor.Red)
                {
                    Console.Error.WriteLine("An exception occurred: {0}", e.Message);
                }
                // Abort is used rather than Close after a failed setup, so the host is left
                // faulted. The ServiceHost property stays set, which means Dispose will still call
                // Close on it.
                ServiceHost.Abort();
            }
        }

        /// <summary>
        /// The ServiceHost.
        /// </summary>
        public ServiceHost ServiceHost { get; private set; }

        /// <summary>
        /// The RceConnector that has been hosted.
        /// </summary>
        private RceConnector Connector { get; }

        /// <summary>
        /// Attaches the given form to the hosted connector.
        /// </summary>
        /// <param name="form">The form to attach.</param>
        public void AttachForm(Form1 form)
        {
            Connector?.AttachForm(form);
        }

        /// <summary>
        /// Closes our ServiceHost.
        /// </summary>
        public void Dispose()
        {
            if (ServiceHost != null)
            {
                ServiceHost.Close();
                ServiceHost = null;
            }
        }
    }

    public sealed class ServiceBinding : NetNamedPipeBinding
    {
        /// <summary>
        /// This parameterless constructor uses the shared operation timeout, so a client binding
        /// can match the host's limits.
        /// </summary>
        public ServiceBinding() : this(WcfCommon.OperationTimeout)
        {
        }

        public ServiceBinding(TimeSpan operationTimeout)
        {
            OpenTimeout = TimeSpan.FromMinutes(10);
            CloseTimeout = TimeSpan.FromMinutes(10);
            // Named-pipe connections can stay idle between requests without the host timing them
            // out, because the receive timeout is unbounded.
            ReceiveTimeout = TimeSpan.MaxValue;
            // A reply sent back to the client may take as long as the operation timeout passed to
            // the host.
            SendTimeout = operationTimeout;
            TransactionFlow = false;
            TransferMode = TransferMode.Buffered;
            HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
            // 10485760 bytes is 10 × 1024 × 1024, i.e. 10 MiB. The buffer size and the
            // received-message limit must be kept equal because buffered transfer mode requires
            // it.
            MaxBufferPoolSize = 10485760;
            MaxBufferSize = 10485760;
            MaxConnections = 10;
            MaxReceivedMessageSize = 10485760;
            Security = new NetNamedPipeSecurity { Mode = NetNamedPipeSecurityMode.None };
        }
    }
}
