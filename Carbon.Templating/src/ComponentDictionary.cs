/*
 * Maps component names to components; Instance is a single shared dictionary, and Get throws
 * KeyNotFoundException for an unregistered name.
 */
using System.Collections.Generic;

namespace Carbon.Templating
{
    public class ComponentDictionary : Dictionary<string, ITemplateComponent>
    {
        public static readonly ComponentDictionary Instance = new ComponentDictionary();

        public ITemplateComponent Get(string name)
        {
            return this[name];
        }
    }
}
