using System.Collections.Generic;
using Carbon.Templating.Ast;
using Carbon.Templating.Parsing;

namespace Carbon.Templating
{
    public sealed class Template
    {
        public Template(IReadOnlyList<Node> nodes)
        {
            Nodes = nodes;
        }

        public IReadOnlyList<Node> Nodes { get; }

        /// <summary>
        /// Where the template was read from; includes resolve relative to its folder.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Throws a ParseException, with the position, on bad syntax.
        /// </summary>
        public static Template Parse(string text) => new Template(Parser.Parse(text));

        /// <summary>
        /// Writes the template to the context's Output; the writer stays open.
        /// </summary>
        public void Render(TemplateContext context) => new TemplateEvaluator(context).ProcessNodes(Nodes);
    }
}
