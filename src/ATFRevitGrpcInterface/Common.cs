using System.Runtime.Serialization;

namespace ATFRevitGrpcInterface
{
    /// <summary>
    /// What the host and its clients share: the name of the pipe the service is served on.
    /// </summary>
    public static class Common
    {
        public const string Pipe = "ATFRevitRCEHost";

        public static readonly string Url = "net.pipe://localhost/" + Pipe;
    }

    /// <summary>
    /// The detail of a fault that ends the host.
    /// </summary>
    [DataContract]
    public class RceProcessingFault
    {
        [DataMember]
        public string Message { get; set; } = string.Empty;
    }
}
