/*
 * Serves the files of the UI's file system over HTTP on a fixed local address, one request at a
 * time, on a background loop that Start begins. A missing file gets a 404, and any other file is
 * streamed with a MIME type taken from its name.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Almeto.Transporter;
using Zio;

namespace Transporter
{
  /// <summary>
  /// Serves the files of the UI folder on the address the page's assets point at.
  /// </summary>
  public sealed class TransporterWebServer
  {
    public const string Address = "http://localhost:11235/";

    private readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Read when the server is constructed, so UI must be registered first.
    /// </summary>
    private readonly UI ui = ServiceContainer.Default.GetService<UI>();

    public void Start()
    {
      listener.Prefixes.Add(Address);
      listener.Start();
      Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
      while (listener.IsListening)
      {
        var context = await listener.GetContextAsync().ConfigureAwait(false);
        var path = new UPath(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)).ToAbsolute();
        using (var response = context.Response)
        {
          if (!ui.FileSystem.FileExists(path))
          {
            response.StatusCode = 404;
            continue;
          }
          response.ContentType = FileHelper.GetMime(path.FullName);
          using (var file = ui.FileSystem.OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
          {
            await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
          }
        }
      }
    }
  }
}
