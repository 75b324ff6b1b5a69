// Stands in for the macOS host: Foundation's objects, the main-thread queue, and ObjCRuntime's class table.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Foundation;

namespace Foundation
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class RegisterAttribute : Attribute
  {
    public RegisterAttribute(string name) { Name = name; }
    public string Name { get; }
  }

  public class NSObject
  {
    // The main thread's queue; NSApplication.Main runs it.
    internal static BlockingCollection<Action> MainQueue = new BlockingCollection<Action>();
    internal static Thread MainThread;
    internal static volatile bool Running;

    // Runs the action on the main thread and waits for it, as the host does; with no run loop, runs it here.
    public void InvokeOnMainThread(Action action)
    {
      if (!Running || Thread.CurrentThread == MainThread)
      {
        action();
        return;
      }
      using (var done = new ManualResetEventSlim())
      {
        MainQueue.Add(() => { try { action(); } finally { done.Set(); } });
        done.Wait();
      }
    }

    // Key-value settings (e.g. developer extras) have no effect without a real web view.
    public void SetValueForKey(NSObject value, NSString key) {}

    // A page's JSON value as the host hands it over: objects as NSDictionary, arrays as NSArray, the rest as NSString.
    internal static NSObject FromJson(JsonElement value) => value.ValueKind switch
    {
      JsonValueKind.Object => new NSDictionary(value.EnumerateObject().Select(p => new KeyValuePair<NSObject, NSObject>(new NSString(p.Name), FromJson(p.Value)))),
      JsonValueKind.Array => new NSArray(value.EnumerateArray().Select(FromJson)),
      JsonValueKind.String => new NSString(value.GetString()),
      _ => new NSString(value.GetRawText())
    };
  }

  public class NSString : NSObject
  {
    private readonly string value;
    public NSString(string value) { this.value = value; }
    public override string ToString() => value;
  }

  public class NSNumber : NSObject
  {
    private readonly object value;
    private NSNumber(object value) { this.value = value; }
    public static NSNumber FromBoolean(bool value) => new NSNumber(value);
    public override string ToString() => value.ToString();
  }

  public class NSUrl : NSObject
  {
    private readonly string value;
    public NSUrl(string urlString) { value = urlString; }
    public string AbsoluteString => value;
    public NSUrl AbsoluteUrl => this;
    public string Path => Uri.UnescapeDataString(new Uri(new Uri("http://localhost/"), value).AbsolutePath);
    public override string ToString() => value;
  }

  public class NSUrlRequest : NSObject
  {
    public NSUrlRequest(NSUrl url) { Url = url; }
    public NSUrl Url { get; }
  }

  public class NSNotification : NSObject {}

  public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
  {
    private readonly List<KeyValuePair<NSObject, NSObject>> items;
    internal NSDictionary(IEnumerable<KeyValuePair<NSObject, NSObject>> items) { this.items = items.ToList(); }
    public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class NSArray : NSObject
  {
    private readonly List<NSObject> items;
    internal NSArray(IEnumerable<NSObject> items) { this.items = items.ToList(); }
    public nuint Count => (nuint)items.Count;
    public T GetItem<T>(nuint index) where T : NSObject => items[(int)index] as T;
  }
}

namespace ObjCRuntime
{
  // The runtime's class table: the classes registered by name with [Register], in the assemblies built on this one.
  static class Runtime
  {
    internal static Type Lookup(string name) => AppDomain.CurrentDomain.GetAssemblies()
      .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(Runtime).Assembly.GetName().Name))
      .SelectMany(a => a.GetTypes())
      .FirstOrDefault(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == name)
      ?? throw new InvalidOperationException("no class registered as " + name);
  }
}
