// Stands in for the macOS host: WebKit's web view. The page is the person's side: each loaded page is written
// to a file whose path is printed ("page: <path>"), each script run is printed ("script: <js>"), and the lines
// typed on standard input are what the page does (see NSApplication.Main).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
  public class WKWebView : NSView
  {
    private static string folder;
    private static int pages;

    public WKWebView(CGRect frame, WKWebViewConfiguration configuration) : base(frame)
    {
      Configuration = configuration;
    }

    public WKWebViewConfiguration Configuration { get; }
    public WKNavigationDelegate NavigationDelegate { get; set; }
    public IWKUIDelegate UIDelegate { get; set; }
    public NSUrl Url { get; private set; }

    /// <summary>
    /// Never sets Url or calls the navigation delegate, unlike WebKit, which reports the load of an
    /// HTML string to the delegate.
    /// </summary>
    public WKNavigation LoadHtmlString(string htmlString, NSUrl baseUrl)
    {
      // Written once per process, so every page of a run lands in the same temporary folder.
      folder ??= Directory.CreateTempSubdirectory("machost-pages-").FullName;
      var file = System.IO.Path.Combine(folder, "page" + Interlocked.Increment(ref pages) + ".html");
      File.WriteAllText(file, htmlString);
      Console.WriteLine("page: " + file);
      return new WKNavigation();
    }

    /// <summary>
    /// Always completes with null, unlike WebKit, which completes with the script's result.
    /// </summary>
    public Task<NSObject> EvaluateJavaScriptAsync(string script)
    {
      Console.WriteLine("script: " + script);
      return Task.FromResult<NSObject>(null);
    }

    // Follows a link: the navigation delegate decides, then sees the navigation start (Url set), commit and finish.
    public WKNavigation LoadRequest(NSUrlRequest request)
    {
      var navigation = new WKNavigation();
      var navigationDelegate = NavigationDelegate ?? new WKNavigationDelegate();
      // Every delegate callback runs inside this call, before LoadRequest returns, whereas WebKit
      // calls them later, as the load proceeds.
      navigationDelegate.DecidePolicy(this, new WKNavigationAction(), policy => {
        if (policy != WKNavigationActionPolicy.Allow) return;
        Url = request.Url;
        navigationDelegate.DidStartProvisionalNavigation(this, navigation);
        navigationDelegate.DidCommitNavigation(this, navigation);
        navigationDelegate.DidFinishNavigation(this, navigation);
      });
      return navigation;
    }

    // What the page's script does with window.webkit.messageHandlers.bridge.postMessage(json).
    internal bool Post(string json)
    {
      NSObject body;
      try
      {
        using (var document = JsonDocument.Parse(json)) body = FromJson(document.RootElement);
      }
      catch (JsonException)
      {
        return false;
      }
      var controller = Configuration.UserContentController;
      if (!controller.Handlers.TryGetValue("bridge", out var handler)) return false;
      handler.DidReceiveScriptMessage(controller, new WKScriptMessage(body));
      return true;
    }
  }

  public class WKWebViewConfiguration : NSObject
  {
    public WKUserContentController UserContentController { get; set; }
    public string ApplicationNameForUserAgent { get; set; }
    public WKPreferences Preferences { get; set; }
  }

  public class WKPreferences : NSObject
  {
    public bool TabFocusesLinks { get; set; }
    public bool JavaScriptEnabled { get; set; }
  }

  public class WKUserContentController : NSObject
  {
    internal readonly Dictionary<string, IWKScriptMessageHandler> Handlers = new Dictionary<string, IWKScriptMessageHandler>();
    public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name) => Handlers[name] = scriptMessageHandler;
  }

  public class WKScriptMessage : NSObject
  {
    internal WKScriptMessage(NSObject body) { Body = body; }
    public NSObject Body { get; }
  }

  public interface IWKScriptMessageHandler
  {
    void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
  }

  public interface IWKUIDelegate {}

  public interface IWKUrlSchemeTask {}

  public interface IWKUrlSchemeHandler
  {
    void StartUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);
    void StopUrlSchemeTask(WKWebView webView, IWKUrlSchemeTask urlSchemeTask);
  }

  public class WKNavigation : NSObject {}

  public class WKNavigationAction : NSObject {}

  public enum WKNavigationActionPolicy { Cancel, Allow }

  public class WKNavigationDelegate : NSObject
  {
    public virtual void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler) => decisionHandler(WKNavigationActionPolicy.Allow);
    public virtual void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation) {}
    public virtual void DidCommitNavigation(WKWebView webView, WKNavigation navigation) {}
    public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation) {}
  }
}
