/*
 * Resolves a method name and argument types to a public instance method of a type, and invokes it
 * with argument values coerced to the parameter types. Get builds a cache key from the type, the
 * name and the comma-joined argument type names, scans the type's methods once per key and caches
 * the result, including a miss. Invoke then converts each non-null argument that is not already an
 * instance of its parameter type, which is how a number that passed only the numeric rule in Fits
 * reaches the exact type the method needs.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Carbon.Templating.Internal;

namespace Carbon.Templating.Helpers
{
    /// <summary>
    /// Binds a call such as user.getName() or list[i] (get_Item) to a public instance method: the
    /// name matches without regard to case, each argument type must fit its parameter (a null
    /// argument fits any reference type, a number any numeric parameter). Null when none fits.
    /// </summary>
    public static class MethodBindingFactory
    {
        private static readonly ConcurrentDictionary<(Type, string, string), MethodBinding?> cache = new ConcurrentDictionary<(Type, string, string), MethodBinding?>();

        public static MethodBinding? Get(Type type, string name, Type[] argumentTypes)
        {
            // A null argument type joins as an empty string, so arguments (String, null) key as
            // "System.String," and stay distinct from a single String argument.
            return cache.GetOrAdd((type, name, string.Join<Type>(",", argumentTypes)), _ => {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase) && Fits(method.GetParameters(), argumentTypes))
                        return new MethodBinding(method);
                }

                return null;
            });
        }

        private static bool Fits(ParameterInfo[] parameters, Type[] argumentTypes)
        {
            // Optional and params parameters get no special treatment: the counts must be equal.
            if (parameters.Length != argumentTypes.Length)
                return false;

            for (int i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                var argumentType = argumentTypes[i];

                bool fits = argumentType == null
                    ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null
                    : type.IsAssignableFrom(argumentType) || MethodBinding.IsNumeric(type) && MethodBinding.IsNumeric(argumentType);

                if (!fits)
                    return false;
            }

            return true;
        }
    }

    public readonly struct MethodBinding
    {
        private readonly MethodInfo method;

        public MethodBinding(MethodInfo method)
        {
            this.method = method;
        }

        internal static bool IsNumeric(Type type) => type == typeof(Number) || ReflectionHelper.IsNumber(Type.GetTypeCode(type));

        public object Invoke(object instance, in ArgumentList arguments)
        {
            var values = new object[arguments.Items.Length];

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = arguments.Items[i].Value;
            }

            return Invoke(instance, values);
        }

        public object Invoke(object instance, object[] arguments)
        {
            var parameters = method.GetParameters();

            for (int i = 0; i < arguments.Length; i++)
            {
                var type = parameters[i].ParameterType;

                // Conversion replaces entries of the caller's array in place; for example an int 3
                // passed to a double parameter becomes 3.0 through Convert.ChangeType with the
                // invariant culture.
                if (arguments[i] != null && !type.IsInstanceOfType(arguments[i]))
                    arguments[i] = Convert.ChangeType(arguments[i], type, CultureInfo.InvariantCulture);
            }

            return method.Invoke(instance, arguments);
        }
    }
}
