using System;
using System.Collections.Concurrent;

namespace Transporter
{
  /// <summary>
  /// The program's services by type; Main registers them before the application starts.
  /// </summary>
  public sealed class ServiceContainer
  {
    public static readonly ServiceContainer Default = new ServiceContainer();

    private readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

    public void Register<T>(T service)
    {
      services[typeof(T)] = service;
    }

    public T GetService<T>()
    {
      return services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
    }
  }
}
