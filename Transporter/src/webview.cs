/*
 * Hosts the app's interface in a WKWebView: templates from UI are rendered into HTML with Data as
 * the model, and JSON messages travel both ways through the "bridge" script handler. Start runs
 * off the main thread to prepare Data, start the local server and authorize, then renders on the
 * main thread. Outgoing messages are queued until the page posts "changeStatus". The navigation
 * delegate renders the matching view whenever a navigation starts. NSDictionaryExtensions turn
 * Foundation collections from the page into JSON for App.HandleAsync.
 */
using Almeto.Transporter.Services;
using AppKit;
using ObjCRuntime;
using CoreGraphics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using WebKit;
using Foundation;
using Almeto.Transporter;
using Carbon.Json;
using Carbon.Templating;
using Carbon.Logging;
using System.Linq;

namespace Transporter
{
  public class WebView : WKWebView, IWKScriptMessageHandler, IWKUIDelegate, IWKUrlSchemeHandler, IBridge
  {
    private readonly App app;
    /// <summary>
    /// Set to true only by a "changeStatus" message, and read and written under lock(queue).
    /// </summary>
    public bool isReady;
    /// <summary>
    /// Route used to build the view template name, so the initial "splash" gives
    /// "views/splash.tpl".
    /// </summary>
    public string Path {get;set;} = "splash";
    /// <summary>
    /// Template model; Start adds "assets" and "started", and SyncWindowData keeps "window"
    /// current.
    /// </summary>
    public Dictionary<string, object> Data { get; } = new Dictionary<string, object>();
    private UI ui = ServiceContainer.Default.GetService<UI>();
    private readonly ILogger log = ServiceContainer.Default.GetService<ILogger>();
    /// <summary>
    /// Static, so any WebView instances share one pending-message queue.
    /// </summary>
    private static readonly ConcurrentQueue<JsonObject> queue = new ConcurrentQueue<JsonObject>();

    public WebView (CGRect frame) : base(
        frame,
        new WKWebViewConfiguration {
          UserContentController = new WKUserContentController(),
          ApplicationNameForUserAgent = "Transporter/1.0",
          Preferences = new WKPreferences {
            TabFocusesLinks = true,
            JavaScriptEnabled = true,
          }
        }
      )
    {
      // Placeholder page shown until Render replaces it once Start completes.
      LoadHtmlString("<html><head><style>body { background: #000; color: #fff; text-align: center; margin-top: 200px; }</style><body>loading...</body></html>", null);
      SetFrameSize(new CGSize(800,600));
      // Sets the WebKit preference through key-value coding, since WKPreferences has no typed
      // property for it.
      Configuration.Preferences.SetValueForKey(NSNumber.FromBoolean(true), new NSString("developerExtrasEnabled"));
      // The page posts to this handler name, and the messages arrive in DidReceiveScriptMessage.
      Configuration.UserContentController.AddScriptMessageHandler(this, "bridge");
      NavigationDelegate = new WebNavigationDelegate(this);
      UIDelegate =this;
      app = new App(this);
      // Runs Start on the thread pool so the constructor returns at once; for this reason every
      // step in Start that touches the view or window goes through InvokeOnMainThread.
      Task.Factory.StartNew(Start);
    }

    public async Task Start()
    {
      var server = new TransporterWebServer();
      app.Watch();
      // Downloads the UI only when its folder is missing and is not a git checkout.
      if(!ui.Exists && !ui.IsGit)
      {
        await ui.SyncAsync();
      }
      // Data.Add throws on a duplicate key, so Start can run only once per instance.
      Data.Add("assets", new AssetManager("http://localhost:11235", null));
      Data["started"] = DateTime.UtcNow;
      ui.OnTemplateChange = OnTemplateChangeReload;
      InvokeOnMainThread(SyncWindowData);
      try
      {
        System.Console.WriteLine("starting server");
        // A server failure is logged and startup carries on to authorization and rendering.
        server.Start();
      }
      catch(Exception ex)
      {
        log.Error("Error starting server:" + ex.Message);
      }
      try
      {
        await app.TryAuthorizeAsync().ConfigureAwait(false);
      }
      catch(Exception ex)
      {
          Console.WriteLine(ex.Message);
      }
      // Runs even when authorization fails, so the page always gets rendered.
      InvokeOnMainThread(Render);
    }

    public void Resize(int width, int height)
    {
      Console.WriteLine("resizing:" + width + "x" + height);
      InvokeOnMainThread(() => {
        Window.SetContentSize(new CGSize(width, height));
        SetFrameSize(new CGSize(width,height));
        SyncWindowData();
      });
    }

    private void SyncWindowData()
    {
      // Casts truncate the frame values, so a width of 800.6 is stored as 800.
      Data["window"] = new 
      {
        x = (int)Window.Frame.X,
        y = (int)Window.Frame.Y,
        height = (int)Window.Frame.Height,
        width = (int)Window.Frame.Width,
      };
    }

    public void Move(int x, int y)
    {
      Console.WriteLine("move:" + x + "," + y);
      InvokeOnMainThread(() => {
        Window.SetFrameOrigin(new CGPoint(x,y));
        SyncWindowData();
      });
    }

    public void OnTemplateChangeReload(string path)
    {
      InvokeOnMainThread(() => {
        ProcessTemplateChange(path);
      });
    }

    private void ProcessTemplateChange(string path)
    {
      try 
      {
        // A change under /views/ re-renders only the current view as a partial; any other change,
        // such as to shell.tpl, re-renders the full page. With Path "/home/", the partial is
        // "views/home.tpl".
        if(path.Contains("/views/"))
        {
          RenderPartial("views/" + Path.Trim('/') + ".tpl");
        }
        else
        {
          Render();
        }
      }
      catch(Exception ex)
      {
        Console.WriteLine("Error processing change:" + ex.Message);
      }
    }

    public void Navigate(string path)
    {
      Console.WriteLine("navigate:" + path);
      InvokeOnMainThread(() => {
        LoadRequest(new NSUrlRequest(new NSUrl(path)));
      });
    }

    /// <summary>
    /// Renders shell.tpl with the current view inserted as "content"; if a template fails, the
    /// exception message becomes the page instead.
    /// </summary>
    public void Render()
    {
      Console.WriteLine("render");
      using(var writer = new StringWriter())
      {
        try
        {
          var scaffold = ui.GetTemplate("shell.tpl");
          var context = new TemplateContext(scaffold, Data, ExtendedFunctionDictionary.Instance, writer);
          var page = "views/" + Path.Trim('/') + ".tpl";
          var template = ui.GetTemplate(page);
          context.Views.Add("content", template);
          context.Materializer = ui.Materializer;
          scaffold.Render(context);
        }
        catch(Exception ex)
        {
          writer.Write(ex.Message);
        }

        try 
        {
          LoadHtmlString(writer.ToString(), null);
          var message = new JsonString("ok");
          // Failures while loading or signalling the page are ignored.
          Execute("debug", message);
        }
        catch
        {}
      }
    }

    /// <summary>
    /// Renders one template and passes the HTML to the page's renderPartial function; a template
    /// error sends its message in place of the HTML.
    /// </summary>
    public void RenderPartial(string path)
    {
      var sb = new StringBuilder();
      using(var writer = new StringWriter(sb))
      {
        try 
        {
          var template = ui.GetTemplate(path);
          var context = new TemplateContext(template, Data, ExtendedFunctionDictionary.Instance, writer);
          context.Materializer = ui.Materializer;
          template.Render(context);
        }
        catch(Exception ex)
        {
          writer.Write(ex.Message);
        }
      }
      Execute("renderPartial", new JsonString(sb.ToString()));
    }

    public void SendMessage(JsonObject message)
    {
      Console.WriteLine("sending message");
      // The lock makes the readiness check and enqueue atomic with the flag change and drain in
      // DidReceiveScriptMessage, so a message cannot be queued after the drain and left there.
      lock(queue)
      {
        if(!isReady)
        {
          Console.WriteLine("not ready -- adding to queue");
          // add to queue
          queue.Enqueue(message);
          return;
        }
      }
      InvokeOnMainThread(() => {
        ProcessSendMessage(message);
      });
    }

    public void ProcessSendMessage(JsonObject message)
    {
      Console.WriteLine("Processing message");
      Execute("bridge.receive", message);
    }

    /// <summary>
    /// Drains the queue oldest first until it is empty.
    /// </summary>
    public void ProcessQueue()
    {
      while(true)
      {
        if(queue.TryDequeue(out var msg))
        {
          ProcessSendMessage(msg);
        }
        else
        {
          break;
        }
      }
    }

    /// <summary>
    /// Builds a JavaScript call from the name and JSON, so "bridge.receive" with {"a":1} runs
    /// bridge.receive({"a":1});. It is async void, so callers do not wait and script errors are
    /// only logged here.
    /// </summary>
    public async void Execute(string methodName, JsonNode message)
    {
      try
      {
        await EvaluateJavaScriptAsync(methodName + "(" + message.ToString(false) + ");");
      }
      catch(Exception)
      {
        Console.WriteLine("error executing JS");
      }
    }

    public void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message)
    {
      // Only dictionary bodies are handled; any other body is ignored.
      if(message?.Body is NSDictionary nsDictionary)
      {
        var messageJson = nsDictionary.ToJson();
        try 
        {
          if(messageJson.TryGetValue("method", out var method))
          {
            if(method.ToString() == "changeStatus")
            {
              Console.WriteLine("processing queued messages");
              lock(queue)
              {
                isReady = true;
                ProcessQueue();
              }
              return;
            }
            // Messages without "arguments" are dropped, and non-object arguments reach HandleAsync
            // as null. The handler runs on the thread pool, so the catch below covers only parsing
            // and dispatch.
            if(messageJson.TryGetValue("arguments", out var arguments))
            {
              Console.WriteLine($"processing {method}({arguments})");
              Task.Factory.StartNew(async () =>
              {
                await app.HandleAsync(method.ToString(), arguments as JsonObject);
              });
            }
          }
        }
        catch(Exception ex)
        {
          Console.WriteLine("error processing message:" + ex.Message);
        }
      }
    }
    
    public void OpenDialog()
    {
      InvokeOnMainThread(() => {
        var panel = NSOpenPanel.OpenPanel;
        // Allows choosing directories only.
        panel.CanChooseFiles = false;
        panel.CanChooseDirectories = true;
        // A result of 1 is NSModalResponseOK; a cancelled panel sends nothing.
        if (panel.RunModal() == 1)
        {
          var url = panel.Urls[0];
          if (url != null)
          {
              var path = url.Path;
              System.Console.WriteLine("selected:" + path);
              // Goes through SendMessage, so the result is queued if the page is not ready yet.
              SendMessage(JsonObject.FromObject(new {selectedDirectory = path}));
          }
        }
      });
    }

    void IWKUrlSchemeHandler.StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask)
    {
      System.Console.WriteLine("start schema task");
    }

    void IWKUrlSchemeHandler.StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask)
    {
      System.Console.WriteLine("stop schema task");
    }
  }

  public class WebNavigationDelegate : WKNavigationDelegate
  {
    private readonly WebView view;
    public WebNavigationDelegate(WebView view)
    {
      this.view = view;
    }
    public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
    {
      // Allows every navigation.
      decisionHandler(WKNavigationActionPolicy.Allow);
    }

    public override void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation)
    {
      var path = webView.Url.Path;

      // A URL with no path, such as the HTML loaded by LoadHtmlString, is skipped.
      if(path == null || path.Length == 0)
      {return;}

      // The partial is rendered before Path changes, with the path taken from the new URL. For
      // "/settings" it renders "views/settings.tpl", sets Path to "/settings" and sends
      // {navigated:"/settings"}.
      view.RenderPartial("views/" + path.Trim('/') + ".tpl");
      view.Path = webView.Url.Path;
      view.SendMessage(JsonObject.FromObject(new {navigated = path}));
    }

    public override void DidCommitNavigation(WKWebView webView, WKNavigation navigation)
    {
      System.Console.WriteLine("commited navigation:" + webView.Url.AbsoluteString);
    }

    public override void DidFinishNavigation(WKWebView webView, WKNavigation navigation)
    {
      System.Console.WriteLine("finished navigation:" + webView.Url.AbsoluteUrl);
    }
  }

  public static class NSDictionaryExtensions
  {
    /// <summary>
    /// Nested dictionaries and arrays are converted recursively. Other values become JSON strings
    /// through ToString, so a number 5 arrives as "5".
    /// </summary>
    public static JsonObject ToJson(this NSDictionary instance)
    {
      var json = new JsonObject();
      foreach(var kvp in instance)
      {
          JsonNode value;
          if(kvp.Value is NSDictionary dict)
          {
              value = dict.ToJson();
          }
          else if(kvp.Value is NSArray ary)
          {
              value = ary.ToJson();
          }
          else
          {
            System.Console.WriteLine(kvp.Key + "/" + kvp.Value.GetType().Name);
            value = new JsonString(kvp.Value.ToString());
          }
          json[kvp.Key.ToString()] = value;
      }
      return json;
    }

    public static JsonArray ToJson(this NSArray instance)
    {
      var list = new JsonNodeList();
      // Walks the array by index and converts each item with the same rules as dictionary values.
      for (nuint i = 0; i < instance.Count; i++)
      {
        var item = instance.GetItem<NSObject> (i);
        if (item is NSDictionary dict)
          list.Add(dict.ToJson());
        else if (item is NSArray ary)
          list.Add(ary.ToJson());
        else
          list.Add(new JsonString(item.ToString()));
      }

      return list;
    }
  }
}
