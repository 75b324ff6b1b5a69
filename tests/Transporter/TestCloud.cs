using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Almeto.Cloud.Security;
using Almeto.Cloud.Storage;
using Almeto.Transporter;
using Almeto.Transporter.Models;
using Almeto.Transporter.Services;
using Stubs;
using Zio.FileSystems;

namespace Transporter.Tests
{
    /// <summary>
    /// One stand-in cloud on a free 127.0.0.1 port for the whole run, with ALMETO_CLOUD pointing at it;
    /// tests that use it sit in the Console collection, since the server prints its mail.
    /// </summary>
    internal static class TestCloud
    {
        public static readonly string Data = Directory.CreateTempSubdirectory("cloud").FullName;

        public static readonly CloudServer Server = StartServer();

        private static readonly Lazy<Task<RefreshToken>> token = new Lazy<Task<RefreshToken>>(() => SignInAsync("tester@example.test"));

        public static Task<RefreshToken> TokenAsync() => token.Value;

        public static async Task<StorageClient> StorageAsync() => new TransporterClient("cloud.example", (await Client.CreateAsync("Tests")).Id, await TokenAsync()).Storage;

        /// <summary>
        /// Signs in as the program does: registers a client, sends a code, reads it from the mail.
        /// </summary>
        public static async Task<RefreshToken> SignInAsync(string email)
        {
            var client = await Client.CreateAsync("Transporter/1.0");
            var authorization = new AuthorizationService(client.Id);

            await authorization.SendAuthorizationCodeAsync(email);

            return (RefreshToken)await authorization.AuthorizeAsync(MailedCode(email));
        }

        public static string MailedCode(string email) =>
            Regex.Match(File.ReadAllText(Path.Combine(Data, "mail", email + ".txt")), @"code is (\d+)").Groups[1].Value;

        /// <summary>
        /// Writes a file straight into a bucket of the stand-in cloud.
        /// </summary>
        public static void Seed(string bucket, string key, string text)
        {
            var path = Path.Combine(Data, "buckets", bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string Bucket(string bucket, string key) => Path.Combine(Data, "buckets", bucket, key);

        /// <summary>
        /// A repository at {dir}/repo, added through a RepositoryManager as the program does.
        /// </summary>
        public static Repository NewRepository(string dir, long id, params string[] branches)
        {
            if (branches.Length == 0) branches = new[] { "master", "main" };

            var disk = new PhysicalFileSystem();
            Directory.CreateDirectory(dir);
            var manager = new RepositoryManager(new SubFileSystem(disk, disk.ConvertPathFromInternal(dir)), dir);

            manager.TryAdd(new RepositoryDetails
            {
                Id = id,
                Name = "repo" + id,
                Path = "repo",
                Branches = Array.ConvertAll(branches, name => (IBranch)new BranchDetails { Name = name })
            });

            return manager.Find(id);
        }

        private static CloudServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var server = new CloudServer("http://127.0.0.1:" + port, Data);
            server.Start();
            Environment.SetEnvironmentVariable("ALMETO_CLOUD", server.Url);
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                server.Stop();
                Directory.Delete(Data, true);
            };

            return server;
        }
    }
}
