using System.Collections.Generic;
using Carbon.Templating.Helpers;
using Carbon.Templating.Internal;

namespace Carbon.Templating
{
    /// <summary>
    /// The variables of a render: the data dictionary at the root, and a nested scope for each
    /// block, include and component. A name resolves in the innermost scope that has it, as a
    /// variable or as a member of that scope's This; a name found nowhere is Undefined.
    /// </summary>
    public class Scope
    {
        private readonly IDictionary<string, object> variables;

        public Scope(IDictionary<string, object> data)
        {
            variables = data ?? new Dictionary<string, object>();
        }

        public Scope(Scope parent)
        {
            Parent = parent;
            variables = new Dictionary<string, object>();
        }

        public Scope Parent { get; }

        public object This { get; set; }

        /// <summary>
        /// Reads like GetValue; writes set a variable of this scope.
        /// </summary>
        public object this[string name]
        {
            get => GetValue(name);
            set => variables[name] = value;
        }

        public object GetValue(string name)
        {
            for (var scope = this; scope != null; scope = scope.Parent)
            {
                if (scope.variables.TryGetValue(name, out var value))
                    return value;

                if (scope.This is IDictionary<string, object> dictionary)
                {
                    if (dictionary.TryGetValue(name, out value))
                        return value;
                }
                else if (scope.This != null)
                {
                    var accessor = PropertyAccessorFactory.Get(scope.This.GetType(), name);

                    if (accessor.IsDefined)
                        return accessor.GetValue(scope.This);
                }
            }

            return default(Undefined);
        }

        /// <summary>
        /// Drops a nested scope's variables; the root's data dictionary belongs to the caller.
        /// </summary>
        public void Dispose()
        {
            if (Parent != null)
                variables.Clear();
        }
    }
}
