// Stand-in for the cloud that the Almeto.Cloud clients talk to (cloud.example, storage.cloud.example),
// which can't be reached here: client registration, a plain sign-in by a code "e-mailed" to
// <data>/mail/<address>.txt, and storage buckets kept as folders of files under <data>/buckets.
// Run: dotnet run --project stubs/CloudServer -- <url> <data folder>; point ALMETO_CLOUD at <url>.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almeto.Cloud.Iam;
using Almeto.Cloud.Storage;
using Carbon.Data;
using Carbon.Storage;

namespace Stubs
{
    /// <summary>
    /// POST /clients, POST /oauth2/code {clientId, email}, POST /oauth2/token {clientId, code: "id.code"};
    /// with a bearer token it issued: GET /{bucket} (list), PUT, GET, DELETE /{bucket}/{key};
    /// GET /{bucket}/package.zip (every object, zipped) needs no token.
    /// </summary>
    public sealed class CloudServer
    {
        private static readonly JsonSerializerOptions json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private static readonly Sha256MerkleTree tree = new Sha256MerkleTree(4194304);

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, (string Code, string Email)> codes = new Dictionary<string, (string, string)>();
        private readonly object gate = new object();

        public CloudServer(string url, string dataPath)
        {
            Url = url.TrimEnd('/');
            DataPath = Path.GetFullPath(dataPath);
            listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }

        public string DataPath { get; }

        public static void Main(string[] args)
        {
            var server = new CloudServer(args[0], args[1]);
            server.Start();
            Console.WriteLine("Cloud stand-in on " + server.Url + ", data in " + server.DataPath);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(DataPath);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop() => listener.Close();

        private sealed record Raw(byte[] Body, string ContentType);

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
            var bucket = path.Split('/')[0];
            var key = path.Substring(bucket.Length).TrimStart('/');
            var status = 200;
            object result;

            try
            {
                result = (request.HttpMethod, path) switch
                {
                    ("POST", "clients") => Register(request.UserAgent),
                    ("POST", "oauth2/code") => SendCode(Read(request)),
                    ("POST", "oauth2/token") => IssueToken(Read(request)),
                    ("GET", _) when key == "package.zip" => Package(bucket),
                    _ => Storage(request, bucket, key)
                };
            }
            catch (Exception x)
            {
                status = x switch
                {
                    UnauthorizedAccessException => 401,
                    FileNotFoundException or DirectoryNotFoundException => 404,
                    ArgumentException or KeyNotFoundException or JsonException => 400,
                    _ => 500
                };
                result = new { error = x.Message };
            }

            var raw = result as Raw ?? new Raw(JsonSerializer.SerializeToUtf8Bytes(result, json), "application/json");

            context.Response.StatusCode = status;
            context.Response.ContentType = raw.ContentType;
            context.Response.ContentLength64 = raw.Body.Length;
            context.Response.OutputStream.Write(raw.Body);
            context.Response.Close();
        }

        private static Dictionary<string, string> Read(HttpListenerRequest request) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(request.InputStream, json);

        private object Register(string userAgent)
        {
            var id = NewId(16);
            Append("clients.txt", id);
            return new { id, userAgent };
        }

        private object SendCode(Dictionary<string, string> body)
        {
            if (!Lines("clients.txt").Contains(body["clientId"]))
                throw new UnauthorizedAccessException("unknown client");

            var email = body["email"];
            var id = NewId(16);
            var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
            var mail = $"To: {email}\nYour sign-in code is {code}\n";

            lock (gate)
                codes[id] = (code, email);

            Directory.CreateDirectory(Path.Combine(DataPath, "mail"));
            File.WriteAllText(Path.Combine(DataPath, "mail", email + ".txt"), mail);
            Console.Write(mail);

            return new { id };
        }

        /// <summary>
        /// "{authorization id}.{code}" is taken once; the token is kept in tokens.txt with the actor id
        /// of the address.
        /// </summary>
        private object IssueToken(Dictionary<string, string> body)
        {
            var parts = body["code"].Split('.');
            string email;

            lock (gate)
            {
                if (parts.Length != 2 || !codes.TryGetValue(parts[0], out var sent) || sent.Code != parts[1])
                    throw new ArgumentException("invalid code");

                codes.Remove(parts[0]);
                email = sent.Email;
            }

            var token = NewId(32);
            var actorId = BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))) & long.MaxValue;

            Append("tokens.txt", token + " " + actorId);

            return new { refreshToken = token };
        }

        private object Storage(HttpListenerRequest request, string bucket, string key)
        {
            var token = request.Headers["Authorization"]?.Replace("Bearer ", "");
            var line = Lines("tokens.txt").FirstOrDefault(l => l.StartsWith(token + " ", StringComparison.Ordinal));

            if (token == null || line == null)
                throw new UnauthorizedAccessException("unknown token");

            var file = ObjectPath(bucket, key);

            // One storage request at a time, so a list never reads an object while it is written.
            lock (gate)
            switch (request.HttpMethod)
            {
                case "GET" when key == "":
                    var folder = ObjectPath(bucket, "");
                    return Directory.Exists(folder)
                        ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Details(bucket, Path.GetRelativePath(folder, f).Replace('\\', '/'))).ToArray()
                        : Array.Empty<StorageObjectDetails>();

                case "PUT" when key != "":
                    var version = Meta(bucket, key).Version + 1;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (var output = File.Create(file))
                        request.InputStream.CopyTo(output);
                    Directory.CreateDirectory(Path.GetDirectoryName(MetaPath(bucket, key)));
                    File.WriteAllText(MetaPath(bucket, key), $"{version} {line.Split(' ')[1]} {request.ContentType}");
                    return Details(bucket, key);

                case "GET":
                    return new Raw(File.ReadAllBytes(file), Meta(bucket, key).ContentType ?? "application/octet-stream");

                case "DELETE" when key != "":
                    var details = Details(bucket, key);
                    File.Delete(file);
                    File.Delete(MetaPath(bucket, key));
                    details.Deleted = DateTime.UtcNow;
                    return details;
            }

            throw new ArgumentException(request.HttpMethod + " /" + bucket + "/" + key + " is not served");
        }

        private Raw Package(string bucket)
        {
            var folder = ObjectPath(bucket, "");
            var stream = new MemoryStream();

            lock (gate)
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
            }

            return new Raw(stream.ToArray(), "application/zip");
        }

        private StorageObjectDetails Details(string bucket, string key)
        {
            var file = new FileInfo(ObjectPath(bucket, key));
            var meta = Meta(bucket, key);
            byte[] hash;

            using (var stream = file.OpenRead())
                hash = tree.Compute(stream);

            return new StorageObjectDetails
            {
                Id = bucket + "/" + key,
                Key = key,
                Size = file.Length,
                Version = meta.Version,
                Modified = file.LastWriteTimeUtc,
                Properties = new BlobProperties { ContentType = meta.ContentType },
                Blob = new BlobDetails { Hash = hash, Size = file.Length },
                Author = new ActorDetails { Id = meta.AuthorId }
            };
        }

        /// <summary>
        /// "{version} {author id} {content type}"; objects seeded by hand have none.
        /// </summary>
        private (long Version, long AuthorId, string ContentType) Meta(string bucket, string key)
        {
            var path = MetaPath(bucket, key);

            if (!File.Exists(path))
                return (0, 0, null);

            var parts = File.ReadAllText(path).Split(' ', 3);

            return (long.Parse(parts[0]), long.Parse(parts[1]), parts[2].Length == 0 ? null : parts[2]);
        }

        private string ObjectPath(string bucket, string key) => Path.Combine(DataPath, "buckets", bucket, key);

        private string MetaPath(string bucket, string key) => Path.Combine(DataPath, "meta", bucket, key);

        private string[] Lines(string name)
        {
            lock (gate)
                return File.Exists(Path.Combine(DataPath, name)) ? File.ReadAllLines(Path.Combine(DataPath, name)) : Array.Empty<string>();
        }

        private void Append(string name, string line)
        {
            lock (gate)
                File.AppendAllText(Path.Combine(DataPath, name), line + "\n");
        }

        private static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    }
}
