/*
 * Renders a template as a component by opening a nested scope, exposing the element's children,
 * the element and its named arguments there, then running the template's nodes through the
 * caller's evaluator.
 */
namespace Carbon.Templating
{
    public class TemplateComponent: ITemplateComponent
    {
        private readonly Template template;

        public TemplateComponent(Template template)
        {
            this.template = template;
        }

        public void Render(ComponentContext context)
        {
            var args = context.Arguments.Items;

            // Disposing this scope restores the previous one, so these variables disappear after
            // rendering.
            using (var scope = context.ViewContext.GetNestedScope())
            {
                scope["@children"] = context.Element.Children;
                scope["@element"]  = context.Element;

                for (int i = 0; i < args.Length; i++)
                {
                    var kvp = args[i];

                    // Positional arguments (null key) are skipped; a repeated name overwrites the
                    // earlier value.
                    if (kvp.Key != null)
                    {
                        scope[kvp.Key] = kvp.Value;
                    }
                }

                context.Evaluator.ProcessNodes(template.Nodes);
            }
        }
    }
}
