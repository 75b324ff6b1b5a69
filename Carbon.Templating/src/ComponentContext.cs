/*
 * Bundles what a component needs to render: the element being rendered, its arguments and the
 * evaluator running the template. Every other property reads through Evaluator.Context at the
 * moment it is read, so Scope always reflects whichever nested scope is current then.
 */
using Carbon.Templating.Ast;

using System;
using System.IO;

namespace Carbon.Templating
{
    public class ComponentContext
    {
        public ComponentContext(ElementNode       element,
                                ArgumentList      arguments,
                                TemplateEvaluator evaluator)
        {
            Element = element;
            Arguments = arguments;

            // Only the evaluator is required; element and arguments are stored even when null.
            Evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        }

        public ElementNode Element { get; }

        public ArgumentList Arguments { get; }

        public TemplateEvaluator Evaluator { get; }

        public TemplateContext ViewContext => Evaluator.Context;

        public Scope Scope => Evaluator.Context.Scope;

        public TextWriter Output => Evaluator.Context.Output;

        public IServiceProvider ServiceProvider => Evaluator.Context.ServiceProvider;
    }
}
