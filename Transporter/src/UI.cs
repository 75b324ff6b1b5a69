/*
 * Holds the app's template folder, wrapped as a file system rooted at that folder, and used for
 * reading, syncing and watching. SyncAsync pulls the UI package into it. Edits anywhere below the
 * folder reach OnTemplateChange as full paths, and GetTemplate loads templates through a cache.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Almeto.Transporter;
using Carbon.Templating;
using Zio;
using Zio.FileSystems;

namespace Transporter
{
  /// <summary>
  /// The template folder of the app folder: synced from the UI package, watched for edits.
  /// </summary>
  public sealed class UI
  {
    // The UI package is the bucket "1@master" of the cloud's storage.
    public const long PackageId = 1;

    private readonly string folder;
    private readonly TemplateCache cache = new TemplateCache();
    private readonly IFileSystemWatcher watcher;

    public UI(string folder)
    {
      // CreateDirectory creates the folder if it is missing and returns its full path, so a
      // relative folder is resolved once here.
      this.folder = Directory.CreateDirectory(folder).FullName;
      var physical = new PhysicalFileSystem();
      FileSystem = new SubFileSystem(physical, physical.ConvertPathFromInternal(this.folder));
      Materializer = new TemplateMaterializer(FileSystem);
      watcher = FileSystem.Watch(UPath.Root);
      watcher.IncludeSubdirectories = true;
      // The handler is looked up when each event fires, so OnTemplateChange can be set after
      // construction; while it is null, changes are ignored.
      watcher.Changed += (sender, e) => OnTemplateChange?.Invoke(e.FullPath.FullName);
      watcher.EnableRaisingEvents = true;
    }

    public IFileSystem FileSystem { get; }

    public bool Exists => FileSystem.FileExists("/shell.tpl");

    public bool IsGit => FileSystem.DirectoryExists("/.git");

    public ITemplateMaterializer Materializer { get; }

    public Action<string> OnTemplateChange { get; set; }

    public Task SyncAsync()
    {
      return SynchronizationHelper.SynchronizeAsync("storage.cloud.example", FileSystem, PackageId);
    }

    public Template GetTemplate(string path)
    {
      var template = cache.GetOrAdd(new FileInfo(System.IO.Path.Combine(folder, path)));
      template.Path = path;
      return template;
    }
  }
}
