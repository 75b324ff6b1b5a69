/*
 * Starts the Cocoa app after registering the services the web view needs: a logger that writes to
 * the console and to rolling files under App.Folder/logs, and a UI rooted at App.Folder/ui.
 * ViewController swaps its view for a WebView, whose construction drives the rest of startup,
 * while AppDelegate only logs lifecycle events.
 */
using System;
using System.Collections.Concurrent;

using AppKit;
using Foundation;
using ObjCRuntime;
using CoreGraphics;
using Almeto.Transporter;
using Almeto.Transporter.Services;

using WebKit;

using Carbon.Json;
using Carbon.Logging;
using Carbon.Templating;

namespace Transporter
{
  static class MainClass
  {

    static void Main (string[] args)
    {
      // These registrations must come before NSApplication.Main, because WebView's field
      // initializers read UI and ILogger from ServiceContainer.Default when ViewDidLoad constructs
      // it.
      ServiceContainer.Default.Register<ILogger> (new MultiLogger (new ConsoleLogger (), new RollingFileLogger (new System.IO.DirectoryInfo (System.IO.Path.Combine (App.Folder, "logs")), "P1D")));
      ServiceContainer.Default.Register (new UI (System.IO.Path.Combine (App.Folder, "ui")));
      NSApplication.Init ();
      NSApplication.Main (args);
    }
  }

  [Register ("AppDelegate")]
  public class AppDelegate : NSApplicationDelegate
  {
    public AppDelegate ()
    {}

    public override void DidFinishLaunching(NSNotification notification)
    {
      Console.WriteLine("start");
    }

    public override void WillTerminate(NSNotification notification)
    {
      Console.WriteLine("tear down");
    }

    public override void OpenUrls(NSApplication application, NSUrl[] urls)
    {
      Console.WriteLine("open urls:" + string.Join(",", urls));
    }
  }

  [Register ("ViewController")]
  public class ViewController : NSViewController
  {
    WebView webView;

    public ViewController (IntPtr handle) : base (handle)
    {}

    public override void ViewDidLoad ()
    {
      base.ViewDidLoad ();
      // The WebView takes the original view's frame, then replaces it as the controller's view.
      webView = new WebView(View.Frame);
      View = webView;
    }

    public override NSObject RepresentedObject {
      get {
        return base.RepresentedObject;
      }
      set {
        base.RepresentedObject = value;
      }
    }

    void ReleaseDesignerOutlets ()
    {}
  }
}
