/*
 * Carries out the web page's calls, which arrive through HandleAsync: it edits and saves the
 * settings, signs in to the cloud and acts on repositories in the working directory. Replies go
 * back through the bridge, either as a message or as refreshed Data followed by Render. The
 * constructor loads settings.json and opens a saved working directory, and TryAuthorizeAsync
 * connects when a refresh token is saved. Connect builds the client, the sync service and the
 * upload processor. Watch then starts that processor's loop once and one watcher per repository to
 * feed it. The watchers dictionary is also the lock that keeps Connect and Watch from
 * interleaving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Almeto.Cloud.Security;
using Almeto.Cloud.Storage;
using Almeto.Transporter;
using Almeto.Transporter.Models;
using Almeto.Transporter.Services;
using Carbon.Data.Sequences;
using Carbon.Json;
using Carbon.Logging;
using Zio.FileSystems;

namespace Transporter
{
  /// <summary>
  /// What the page asks for: sign-in, configuration, repositories and their sync, answered through the bridge.
  /// </summary>
  public sealed class App
  {
    public const string Host = "cloud.example";
    public const string UserAgent = "Transporter/1.0";

    private readonly IBridge bridge;
    private readonly ILogger log = ServiceContainer.Default.GetService<ILogger>();
    /// <summary>
    /// Field initializers run before the constructor body, so settingsPath is ready when the
    /// constructor reads the file.
    /// </summary>
    private readonly string settingsPath = System.IO.Path.Combine(Folder, "settings.json");
    private readonly Settings settings;
    /// <summary>
    /// Keyed by repository Id, so no repository gets a second watcher.
    /// </summary>
    private readonly Dictionary<long, RepositoryWatcher> watchers = new Dictionary<long, RepositoryWatcher>();
    /// <summary>
    /// True once the current processor's loop has been started; Connect sets it back to false for
    /// the new processor.
    /// </summary>
    private bool running;
    private RepositoryManager manager;
    private TransporterClient client;
    private SynchronizationService sync;
    private FileChangeProcessor processor;
    private AuthorizationService authorization;

    public App(IBridge bridge)
    {
      this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
      // On a first run there is no file, so Config is null and no directory is opened.
      settings = File.Exists(settingsPath) ? JsonObject.Parse(File.ReadAllText(settingsPath)).As<Settings>() : new Settings();
      if (settings.Config?.WorkingDirectory != null)
      {
        Open(settings.Config.WorkingDirectory);
      }
      UpdateData();
    }

    /// <summary>
    /// The app folder: settings.json, logs/ and ui/.
    /// </summary>
    public static string Folder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Transporter");

    /// <summary>
    /// Watches every repository not yet watched and runs the upload loop, once connected.
    /// </summary>
    public void Watch()
    {
      // There is no processor before Connect, so nothing is watched yet; Connect calls Watch again
      // once it has built one.
      if (processor == null)
        return;

      lock (watchers)
      {
        if (!running)
        {
          running = true;
          Task.Run(processor.RunAsync);
        }
        foreach (var repository in manager?.Repositories ?? Array.Empty<Repository>())
        {
          if (!watchers.ContainsKey(repository.Id))
          {
            watchers[repository.Id] = new RepositoryWatcher(repository, processor);
            watchers[repository.Id].Start();
          }
        }
      }
    }

    public Task TryAuthorizeAsync()
    {
      if (settings.RefreshToken != null)
      {
        Connect();
      }
      bridge.Path = client != null ? "repositories" : "signin";
      return Task.CompletedTask;
    }

    public async Task HandleAsync(string method, JsonObject arguments)
    {
      // A missing argument, or null arguments, gives null. int.Parse and long.Parse then throw,
      // and the catch below reports that to the page.
      string Arg(string name) => arguments != null && arguments.TryGetValue(name, out var value) ? value.ToString() : null;

      try
      {
        // Cases that break refresh Data and re-render the page; cases that return skip that step,
        // and some send a message instead.
        switch (method)
        {
          case "resize": bridge.Resize(int.Parse(Arg("width")), int.Parse(Arg("height"))); return;
          case "move": bridge.Move(int.Parse(Arg("x")), int.Parse(Arg("y"))); return;
          case "navigate": bridge.Navigate(Arg("path")); return;
          case "openDialog": bridge.OpenDialog(); return;
          case "configure":
            // The editor name is matched ignoring case, and an unknown one becomes
            // default(CodeEditorId); an empty mode is stored as null.
            settings.Config = new ClientConfiguration {
              WorkingDirectory = Arg("workingDirectory"),
              CodeEditor = Enum.TryParse<CodeEditorId>(Arg("codeEditor"), true, out var editor) ? editor : default(CodeEditorId),
              Mode = string.IsNullOrEmpty(Arg("mode")) ? null : Arg("mode")
            };
            Save();
            Open(settings.Config.WorkingDirectory);
            break;
          case "signIn":
            // The client is registered once, and its saved id is reused by every later sign-in.
            if (settings.ClientId == null)
            {
              settings.ClientId = (await Client.CreateAsync(UserAgent)).Id.ToString();
              Save();
            }
            // Each signIn replaces the previous service, so authorize checks the code against the
            // latest request.
            authorization = new AuthorizationService(Uid.Parse(settings.ClientId), UserAgent);
            await authorization.SendAuthorizationCodeAsync(Arg("email"));
            bridge.SendMessage(JsonObject.FromObject(new { codeSent = Arg("email") }));
            return;
          case "authorize":
            // The service is kept only in memory, so authorize must follow a signIn made in the
            // same run.
            if (authorization == null)
              throw new Exception("A code must be sent before authorization");
            // Only the token's value is kept. It is saved before Connect, which reads it back from
            // settings.
            settings.RefreshToken = ((RefreshToken)await authorization.AuthorizeAsync(Arg("code"))).Value;
            Save();
            Connect();
            bridge.Path = "repositories";
            break;
          case "addRepository":
            if (manager == null)
              throw new Exception("Configure a working directory first");
            // When no branch is given, the repository gets a single branch named "master". Watch
            // then starts a watcher for the new repository alone.
            manager.TryAdd(new RepositoryDetails {
              Id = long.Parse(Arg("id")),
              Name = Arg("name"),
              Path = Arg("path"),
              Branches = new IBranch[] { new BranchDetails { Name = Arg("branch") ?? "master" } }
            });
            Watch();
            break;
          default:
            // Every other method acts on the repository named by repositoryId. With no working
            // directory, or no match, it throws "Unknown repository", which is reported. The reply
            // is a message from HandleRepositoryAsync, not a re-render.
            await HandleRepositoryAsync(method, manager?.Find(long.Parse(Arg("repositoryId"))) ?? throw new Exception("Unknown repository"), Arg);
            return;
        }
        UpdateData();
        bridge.Render();
      }
      catch (Exception ex)
      {
        // log is null when no ILogger was registered. The page still gets the method name and the
        // error text.
        log?.Error(ex);
        bridge.SendMessage(JsonObject.FromObject(new { method, error = ex.Message }));
      }
    }

    private async Task HandleRepositoryAsync(string method, Repository repository, Func<string, string> arg)
    {
      object result;
      switch (method)
      {
        case "initialize": result = repository.Initialize(); break;
        case "stage":
          // The paths are comma-separated, and blank entries are dropped: "a.txt, ,b.txt" gives
          // ["a.txt", "b.txt"]. A missing argument gives none.
          var staged = repository.Stage((arg("paths") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
          result = new { staged = staged.Objects.Select(o => o.Key), invalidPaths = staged.InvalidPaths };
          break;
        case "commit": result = repository.Commit(arg("message")).Sha; break;
        case "changes":
          result = new {
            local = await sync.GetLocalChangesAsync(repository),
            remote = await sync.GetRemoteChangesAsync(repository)
          };
          break;
        case "pull": await sync.PullAsync(repository); result = true; break;
        case "push": await sync.PushAsync(repository); result = true; break;
        // Pulls the branch the repository's Head names.
        case "forcePull": await SynchronizationService.ForcePullAsync(repository.FileSystem, repository.Id, repository.Head.Name); result = true; break;
        default: throw new Exception("Unknown method: " + method);
      }
      bridge.SendMessage(JsonObject.FromObject(new { method, repositoryId = repository.Id, result }));
    }

    private void Connect()
    {
      // Signing in again replaces the upload loop and the watchers that feed it.
      lock (watchers)
      {
        // This is done under the lock, so a concurrent Watch can't add a watcher that feeds the
        // stopped processor.
        processor?.Stop();
        foreach (var watcher in watchers.Values)
          watcher.Dispose();
        watchers.Clear();
        running = false;
      }
      client = new TransporterClient(Host, Uid.Parse(settings.ClientId), new RefreshToken(settings.RefreshToken), UserAgent);
      sync = new SynchronizationService(client.Storage);
      // Each object the processor syncs is forwarded to the page as a synced message.
      processor = new FileChangeProcessor(client.Storage, log) {
        OnSynced = o => bridge.SendMessage(JsonObject.FromObject(new { synced = new { repositoryId = o.RepositoryId, key = o.Key, size = o.Size, message = o.Message } }))
      };
      // signedIn becomes true here, now that the client is set.
      UpdateData();
      Watch();
    }

    private void Open(string workingDirectory)
    {
      var physical = new PhysicalFileSystem();
      // The folder is created if it is missing, and its full path roots the manager's file system.
      var directory = Directory.CreateDirectory(workingDirectory).FullName;
      manager = new RepositoryManager(new SubFileSystem(physical, physical.ConvertPathFromInternal(directory)), directory);
    }

    private void UpdateData()
    {
      bridge.Data["config"] = settings.Config;
      // The cast gives both sides of ?? the same type.
      bridge.Data["repositories"] = manager?.Repositories ?? (IReadOnlyList<Repository>)Array.Empty<Repository>();
      bridge.Data["signedIn"] = client != null;
    }

    private void Save()
    {
      File.WriteAllText(settingsPath, JsonObject.FromObject(settings).ToString(true));
    }

    /// <summary>
    /// settings.json: the configuration, the registered client and the saved sign-in.
    /// </summary>
    public sealed class Settings
    {
      /// <summary>
      /// These names are the keys of settings.json.
      /// </summary>
      [DataMember(Name = "config")]
      public ClientConfiguration Config { get; set; }

      [DataMember(Name = "clientId")]
      public string ClientId { get; set; }

      [DataMember(Name = "refreshToken")]
      public string RefreshToken { get; set; }
    }
  }
}
