// Stand-in for the maker's Almeto.Cloud (+ .Security, .Storage, .Iam), which no registry serves: the
// clients of the cloud's sign-in and storage services, speaking JSON over HTTP to the cloud, or to the
// stand-in cloud (stubs/CloudServer) when ALMETO_CLOUD holds its base URL.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Almeto.Cloud.Iam;
using Almeto.Cloud.Security;
using Carbon.Data.Sequences;
using Carbon.Storage;

namespace Almeto.Cloud
{
    internal static class CloudAddress
    {
        public static readonly HttpClient Http = new HttpClient();

        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// ALMETO_CLOUD (a base URL such as http://127.0.0.1:5100) stands for every cloud host.
        /// </summary>
        public static string For(string host) => Environment.GetEnvironmentVariable("ALMETO_CLOUD")?.TrimEnd('/') ?? "https://" + host;

        public static Uri For(Uri uri) => uri.Host.EndsWith("cloud.example") ? new Uri(For(uri.Host) + uri.PathAndQuery) : uri;

        public static async Task<T> SendAsync<T>(HttpRequestMessage request)
        {
            using (request)
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{request.Method} {request.RequestUri.AbsolutePath}: {(int)response.StatusCode} {body}", null, response.StatusCode);

                return JsonSerializer.Deserialize<T>(body, Json);
            }
        }
    }

    public sealed class CloudClient
    {
        public CloudClient(string host, Uid clientId, IAccessTokenProvider accessTokenProvider, string userAgent)
        {
            BaseUrl = CloudAddress.For(host);
            ClientId = clientId;
            AccessTokenProvider = accessTokenProvider;
            UserAgent = userAgent;
        }

        public string BaseUrl { get; }

        public Uid ClientId { get; }

        public IAccessTokenProvider AccessTokenProvider { get; }

        public string UserAgent { get; }
    }
}

namespace Almeto.Cloud.Security
{
    public interface ICredential
    {
    }

    public interface IAccessTokenProvider
    {
        Task<string> GetAccessTokenAsync();
    }

    /// <summary>
    /// The long-lived token that sign-in gives; the stand-in cloud takes it as the bearer token.
    /// </summary>
    public sealed class RefreshToken : ICredential, IAccessTokenProvider
    {
        public RefreshToken(string value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Value { get; }

        public Task<string> GetAccessTokenAsync() => Task.FromResult(Value);

        public override string ToString() => Value;
    }

    public sealed class AuthorizeResult
    {
        public Uid Id { get; set; }
    }

    public sealed class AccessTokenResult
    {
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// Sign-in with a code sent by e-mail: POST /oauth2/code, then POST /oauth2/token.
    /// </summary>
    public sealed class OAuth2Client
    {
        private readonly Uid clientId;
        private readonly string baseUrl;
        private readonly string userAgent;

        public OAuth2Client(Uid clientId, string host, string userAgent)
        {
            this.clientId = clientId;
            this.baseUrl = CloudAddress.For(host);
            this.userAgent = userAgent;
        }

        public Task<AuthorizeResult> SendAuthorizationCodeAsync(string email) =>
            PostAsync<AuthorizeResult>("/oauth2/code", new { clientId = clientId.ToString(), email });

        public Task<AccessTokenResult> GetAccessTokenFromAuthorizationCodeAsync(string code) =>
            PostAsync<AccessTokenResult>("/oauth2/token", new { clientId = clientId.ToString(), code });

        private Task<T> PostAsync<T>(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + path) { Content = JsonContent.Create(body) };

            request.Headers.UserAgent.ParseAdd(userAgent);

            return CloudAddress.SendAsync<T>(request);
        }
    }
}

namespace Almeto.Cloud.Iam
{
    public sealed class ActorDetails
    {
        public long Id { get; set; }
    }
}

namespace Almeto.Cloud.Storage
{
    public interface IBranch
    {
        string Name { get; }
    }

    public sealed class BranchDetails : IBranch
    {
        public string Name { get; set; }
    }

    public sealed class RepositoryDetails
    {
        public long Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The repository's folder, relative to the working directory.
        /// </summary>
        public string Path { get; set; }

        public string[] Permissions { get; set; }

        public ActorDetails Owner { get; set; }

        public ActorDetails[] Collaborators { get; set; }

        public IBranch[] Branches { get; set; }
    }

    public sealed class BlobDetails
    {
        public long Size { get; set; }

        public byte[] Hash { get; set; }
    }

    public sealed class StorageObjectDetails
    {
        public string Id { get; set; }

        public string Key { get; set; }

        public long Size { get; set; }

        public long Version { get; set; }

        public DateTime Modified { get; set; }

        public DateTime? Deleted { get; set; }

        public BlobProperties Properties { get; set; }

        public BlobDetails Blob { get; set; }

        public ActorDetails Author { get; set; }
    }

    public sealed class PutObjectRequest
    {
        public PutObjectRequest(string bucketName, string key, Stream stream, BlobProperties properties)
        {
            BucketName = bucketName;
            Key = key;
            Stream = stream;
            Properties = properties;
        }

        public string BucketName { get; }

        public string Key { get; }

        public Stream Stream { get; }

        public BlobProperties Properties { get; }
    }

    public sealed class GetObjectRequest
    {
        public GetObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; }

        public string Key { get; }
    }

    public sealed class DeleteObjectRequest
    {
        public DeleteObjectRequest(string bucketName, string key)
        {
            BucketName = bucketName;
            Key = key;
        }

        public string BucketName { get; }

        public string Key { get; }
    }

    public sealed class ListBucketRequest
    {
        public ListBucketRequest(string bucketName)
        {
            BucketName = bucketName;
        }

        public string BucketName { get; }
    }

    /// <summary>
    /// Objects at /{bucket}/{key}; each request carries the provider's token as its bearer token.
    /// </summary>
    public sealed class StorageClient
    {
        private readonly string baseUrl;
        private readonly IAccessTokenProvider accessTokenProvider;

        public StorageClient(string host, IAccessTokenProvider accessTokenProvider)
        {
            this.baseUrl = CloudAddress.For(host);
            this.accessTokenProvider = accessTokenProvider ?? throw new ArgumentNullException(nameof(accessTokenProvider));
        }

        public async Task<StorageObjectDetails> PutObjectAsync(PutObjectRequest request)
        {
            var message = await CreateAsync(HttpMethod.Put, request.BucketName, request.Key).ConfigureAwait(false);

            message.Content = new StreamContent(request.Stream);

            if (request.Properties?.ContentType != null)
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.Properties.ContentType);

            return await CloudAddress.SendAsync<StorageObjectDetails>(message).ConfigureAwait(false);
        }

        public async Task<StorageObjectDetails> DeleteObjectAsync(DeleteObjectRequest request) =>
            await CloudAddress.SendAsync<StorageObjectDetails>(await CreateAsync(HttpMethod.Delete, request.BucketName, request.Key).ConfigureAwait(false)).ConfigureAwait(false);

        public async Task<StorageObjectDetails[]> ListBucketAsync(ListBucketRequest request) =>
            await CloudAddress.SendAsync<StorageObjectDetails[]>(await CreateAsync(HttpMethod.Get, request.BucketName, null).ConfigureAwait(false)).ConfigureAwait(false);

        public async Task<IBlob> GetObjectAsync(GetObjectRequest request)
        {
            using var message = await CreateAsync(HttpMethod.Get, request.BucketName, request.Key).ConfigureAwait(false);
            using var response = await CloudAddress.Http.SendAsync(message).ConfigureAwait(false);

            response.EnsureSuccessStatusCode();

            var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            return new Blob(request.Key, () => new MemoryStream(data, false));
        }

        private async Task<HttpRequestMessage> CreateAsync(HttpMethod method, string bucketName, string key)
        {
            var path = "/" + Uri.EscapeDataString(bucketName);

            if (key != null)
                path += "/" + string.Join("/", key.Split('/').Select(Uri.EscapeDataString));

            var message = new HttpRequestMessage(method, baseUrl + path);

            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accessTokenProvider.GetAccessTokenAsync().ConfigureAwait(false));

            return message;
        }
    }
}
