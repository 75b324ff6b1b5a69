using System;
using System.Collections.Generic;

namespace Carbon.Templating
{
    /// <summary>
    /// Evaluated call arguments; Key is the argument's name, or null when it is positional.
    /// </summary>
    public readonly struct ArgumentList
    {
        public ArgumentList(KeyValuePair<string, object>[] items)
        {
            Items = items;
        }

        public KeyValuePair<string, object>[] Items { get; }

        /// <summary>
        /// The runtime type of each value; null for a null value.
        /// </summary>
        public Type[] GetTypes()
        {
            var types = new Type[Items.Length];

            for (int i = 0; i < types.Length; i++)
            {
                types[i] = Items[i].Value?.GetType();
            }

            return types;
        }
    }
}
