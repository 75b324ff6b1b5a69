/*
 * Bundles the cloud API client and the storage client for one host, and both share one access
 * token provider. The storage client targets the "storage." subdomain, e.g. host "h.example" gives
 * "storage.h.example". Only CloudClient receives the user agent.
 */
using Almeto.Cloud;
using Almeto.Cloud.Security;
using Almeto.Cloud.Storage;
using Carbon.Data.Sequences;

namespace Almeto.Transporter
{
    public sealed class TransporterClient
    {
        public TransporterClient(string host, Uid clientId, IAccessTokenProvider accessTokenProvider, string userAgent = "Transporter/1.0")
        {
            Cloud   = new CloudClient(host, clientId, accessTokenProvider, userAgent);
            Storage = new StorageClient("storage." + host, accessTokenProvider);
        }

        public CloudClient Cloud { get; }

        public StorageClient Storage { get; }
    }
}
