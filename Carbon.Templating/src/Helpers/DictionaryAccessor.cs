/*
 * Looks up string keys in objects whose type implements the generic IDictionary interface, by
 * calling the type's public TryGetValue through reflection. Get inspects each type once. It caches
 * either an accessor bound to that method or the shared empty accessor in a concurrent map keyed
 * by type. Invoke returns the success flag together with the value found, or (false, null) when
 * there is no method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Carbon.Templating.Helpers
{
    public class DictionaryAccessor
    {
        /// <summary>
        /// Shared accessor with no method, cached for every type that has no IDictionary&lt;,&gt;
        /// interface.
        /// </summary>
        static readonly DictionaryAccessor Empty = new DictionaryAccessor(null);

        private static readonly ConcurrentDictionary<Type, DictionaryAccessor> cache = new ConcurrentDictionary<Type, DictionaryAccessor>();

        private readonly MethodInfo method;

        public DictionaryAccessor(MethodInfo method)
        {
            this.method = method;
        }

        public bool IsDefined => method != null;

        public (bool success, object value) Invoke(object instance, string key)
        {
            if (method == null)
            {
                return (false, null);
            }

            // The second slot stands for TryGetValue's out parameter. Reflection writes the found
            // value back into it, which is why args[1] is read after the call.
            object[] args = new object[] { key, null };
            return ((bool)method.Invoke(instance, args), args[1]);
        }

        public static DictionaryAccessor Get(Type type)
        {
            // Two threads can miss the cache at once and both build an accessor; the later write
            // simply replaces the earlier one for the same type.
            if (cache.TryGetValue(type, out var accessor))
            {
                return accessor;
            }

            var interfaces = type.GetInterfaces();

            foreach (var i in interfaces)
            {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                {
                    // The method is looked up on the concrete type by name, not through the
                    // interface map.
                    accessor = new DictionaryAccessor(type.GetMethod("TryGetValue"));
                    cache[type] = accessor;
                    return accessor;
                }
            }


            cache[type] = Empty;

            return Empty;
        }
    }
}
