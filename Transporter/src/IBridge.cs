using System.Collections.Generic;
using Carbon.Json;

namespace Transporter
{
  /// <summary>
  /// The page's side as App sees it: what it renders and the calls it answers the page with.
  /// </summary>
  public interface IBridge
  {
    string Path { get; set; }

    Dictionary<string, object> Data { get; }

    void Render();

    void SendMessage(JsonObject message);

    void Resize(int width, int height);

    void Move(int x, int y);

    void Navigate(string path);

    void OpenDialog();
  }
}
