// Stands in for the macOS host: AppKit's application, window, view controller and open panel.
// The person's side is the console: see NSApplication.Main.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using WebKit;

namespace AppKit
{
  public class NSApplication : NSObject
  {
    private static BlockingCollection<string> lines = new BlockingCollection<string>();

    public static void Init() {}

    // Creates the classes registered as "AppDelegate" and "ViewController" (the storyboard's part) and an
    // 800x600 window, then runs the main thread's queue. Each line on standard input is what the person does:
    // a JSON object is posted to the page's "bridge" message handler, "/path" follows a link, "open <url> ..."
    // hands the URLs to the delegate; NSOpenPanel takes the next line. End of input terminates the application.
    public static void Main(string[] args)
    {
      var app = new NSApplication();
      var appDelegate = (NSApplicationDelegate)Activator.CreateInstance(Runtime.Lookup("AppDelegate"));
      var controller = (NSViewController)Activator.CreateInstance(Runtime.Lookup("ViewController"), IntPtr.Zero);
      var frame = new CGRect(0, 0, 800, 600);
      controller.View = new NSView(frame) { Window = new NSWindow { Frame = frame } };

      var queue = MainQueue = new BlockingCollection<Action>();
      var input = lines = new BlockingCollection<string>();
      var reader = Console.In;
      MainThread = Thread.CurrentThread;
      Running = true;
      Console.WriteLine("host: type a JSON message for the page, /path to follow a link, open <url>; end of input quits");
      controller.ViewDidLoad();
      appDelegate.DidFinishLaunching(new NSNotification());

      new Thread(() => {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          input.Add(line);
          queue.Add(() => {
            if (input.TryTake(out var next)) Handle(next, app, appDelegate, controller);
          });
        }
        input.CompleteAdding();
        queue.Add(() => {
          appDelegate.WillTerminate(new NSNotification());
          Running = false;
        });
      }) { IsBackground = true }.Start();

      try
      {
        while (Running) queue.Take()();
      }
      finally
      {
        Running = false;
      }
      while (queue.TryTake(out var left)) left();
    }

    // The next line typed, or null at the end of input.
    internal static string NextLine() => lines.TryTake(out var line, Timeout.Infinite) ? line : null;

    private static void Handle(string line, NSApplication app, NSApplicationDelegate appDelegate, NSViewController controller)
    {
      var page = controller.View as WKWebView;
      if (line.StartsWith('/') && page != null)
      {
        page.LoadRequest(new NSUrlRequest(new NSUrl(line)));
      }
      else if (line.StartsWith("open "))
      {
        appDelegate.OpenUrls(app, line.Substring(5).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(u => new NSUrl(u)).ToArray());
      }
      else if (line.Trim().Length > 0 && !(line.StartsWith('{') && page != null && page.Post(line)))
      {
        Console.WriteLine("unknown input: " + line);
      }
    }
  }

  public class NSApplicationDelegate : NSObject
  {
    public virtual void DidFinishLaunching(NSNotification notification) {}
    public virtual void WillTerminate(NSNotification notification) {}
    public virtual void OpenUrls(NSApplication application, NSUrl[] urls) {}
  }

  public class NSWindow : NSObject
  {
    public CGRect Frame { get; internal set; }
    public void SetContentSize(CGSize size) => Frame = new CGRect(Frame.X, Frame.Y, size.Width, size.Height);
    public void SetFrameOrigin(CGPoint origin) => Frame = new CGRect(origin.X, origin.Y, Frame.Width, Frame.Height);
  }

  public class NSView : NSObject
  {
    public NSView(CGRect frame) { Frame = frame; }
    public CGRect Frame { get; private set; }
    public NSWindow Window { get; internal set; }
    public void SetFrameSize(CGSize size) => Frame = new CGRect(Frame.X, Frame.Y, size.Width, size.Height);
  }

  public class NSViewController : NSObject
  {
    private NSView view;

    protected NSViewController(IntPtr handle) {}

    // A view put in the controller's place takes over its window.
    public NSView View
    {
      get => view;
      set
      {
        if (value != null && view != null) value.Window = view.Window;
        view = value;
      }
    }

    public virtual NSObject RepresentedObject { get; set; }
    public virtual void ViewDidLoad() {}
  }

  public class NSOpenPanel : NSObject
  {
    public static NSOpenPanel OpenPanel => new NSOpenPanel();
    public bool CanChooseFiles { get; set; }
    public bool CanChooseDirectories { get; set; }
    public NSUrl[] Urls { get; private set; } = new NSUrl[0];

    // The next line typed is the chosen folder; an empty line cancels. 1 is "OK", 0 "Cancel".
    public nint RunModal()
    {
      Console.WriteLine("choose a folder (an empty line cancels):");
      var line = NSApplication.NextLine();
      if (string.IsNullOrWhiteSpace(line)) return 0;
      Urls = new[] { new NSUrl(new Uri(Path.TrimEndingDirectorySeparator(Path.GetFullPath(line.Trim()))).AbsoluteUri) };
      return 1;
    }
  }
}
