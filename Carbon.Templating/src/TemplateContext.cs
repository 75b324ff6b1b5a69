/*
 * Holds the state of one template render: the template, a chain of variable scopes, the function
 * and component tables, the output writer and a per-context cache of named templates. Shorter
 * constructors supply a new function table and the shared component dictionary. GetNestedScope
 * pushes a scope that returns to its parent when disposed, so nested scopes must be disposed in
 * reverse order of creation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Carbon.Templating
{
    public sealed class TemplateContext : IDisposable
    {
        private Dictionary<string, Template> _views;

        public TemplateContext(Template                          template,
                               IDictionary<string, object> viewData,
                               TextWriter                    output)
            : this(template,
                   viewData,
                   new FunctionDictionary(),
                   ComponentDictionary.Instance,
                   output)
        { }

        public TemplateContext(Template template,
                               IDictionary<string, object> viewData,
                               FunctionDictionary functions,
                               TextWriter output)
            : this(template,
                   viewData,
                   functions,
                   ComponentDictionary.Instance,
                   output)
        { }

        public TemplateContext(Template template,
                               IDictionary<string, object> data,
                               FunctionDictionary functions,
                               ComponentDictionary components,
                               TextWriter output)
            : this(template, new Scope(data), functions, components, output) { }

        public TemplateContext(Template           template, 
                               Scope scope,
                               FunctionDictionary functions, 
                               ComponentDictionary components,
                               TextWriter          output)
        {
            this.View    = template ?? throw new ArgumentNullException(nameof(template));
            this.Scope   = scope    ?? throw new ArgumentNullException(nameof(scope));
            // Functions is stored even when null; the other inputs are checked or defaulted.
            this.Functions  = functions;
            this.Components = components ?? ComponentDictionary.Instance;
            this.Output     = output     ?? throw new ArgumentNullException(nameof(output));
        }

        public ITemplateMaterializer Materializer { get; set; }

        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Created on first use.
        /// </summary>
        public Dictionary<string, Template> Views => _views ?? (_views = new Dictionary<string, Template>());

        /// <summary>
        /// Looks a name up in this context's Views first. On a miss, it asks the Materializer,
        /// which is needed only then, resolving relative to View.
        /// </summary>
        public Template GetTemplate(string name)
        {
            if (!Views.TryGetValue(name, out var template))
            {
                if(Materializer is null)
                {
                    throw new Exception("Materializer not set");
                }

                if (!Materializer.TryGet(name, View, out template))
                {
                    // An unresolved name is replaced by a template that prints the name followed
                    // by " : not found", and it is cached like a real one.
                    template = Template.Parse(name + " : not found");
                }

                Views.Add(name, template);
            }

            return template;
        }

        public bool Debug { get; set; }

        public int IncludeCounter { get; set; }

        public int CallCount { get; set; }

        public ComponentDictionary Components { get; }

        public FunctionDictionary Functions { get; }

        public Template View { get; set; }

        public TextWriter Output { get; }

        public Scope Scope { get; set; }

        /// <summary>
        /// Reads and writes the current scope, so it follows whichever nested scope is active.
        /// </summary>
        public object This
        {
            get
            {
                return this.Scope.This;
            }
            set
            {
                Scope.This = value;
            }
        }

        public void Dispose()
        {
            // Disposing the context also disposes the writer it was given.
            Output.Dispose();
        }

        // Nested Scope

        public NestedScope GetNestedScope()
        {
            // The new scope takes the current scope as its parent before replacing it.
            NestedScope nestedScope = new NestedScope(this);
            
            Scope = nestedScope;
            
            return nestedScope;
        }

        /// <summary>
        /// A nested variable store
        /// </summary>
        public sealed class NestedScope : Scope, IDisposable
        {
            private readonly TemplateContext context;

            public NestedScope(TemplateContext context)
                : base(context.Scope)
            { 
                this.context = context;
            }

            void IDisposable.Dispose()
            {
                Dispose();
                // Popping assumes this scope is still the current one.
                context.Scope = context.Scope.Parent;
            }
        }
    }
}
