using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Carbon.Templating.Helpers
{
    /// <summary>
    /// Finds a public instance property by name without regard to case, so templates can write
    /// repo.name for Name; results, found or not, are cached per type and name.
    /// </summary>
    public static class PropertyAccessorFactory
    {
        private static readonly ConcurrentDictionary<(Type, string), PropertyAccessor> cache = new ConcurrentDictionary<(Type, string), PropertyAccessor>();

        public static PropertyAccessor Get(Type type, string name)
        {
            return cache.GetOrAdd((type, name), key => {
                foreach (var property in key.Item1.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length == 0 && string.Equals(property.Name, key.Item2, StringComparison.OrdinalIgnoreCase))
                        return new PropertyAccessor(property);
                }

                return new PropertyAccessor(null);
            });
        }
    }

    public sealed class PropertyAccessor
    {
        private readonly PropertyInfo property;

        public PropertyAccessor(PropertyInfo property)
        {
            this.property = property;
        }

        public bool IsDefined => property != null;

        public object GetValue(object instance) => property.GetValue(instance);
    }
}
