/*
 * Represents a call by name alone, with no target object. Both the name text and the position come
 * from the name token.
 */
namespace Carbon.Templating.Ast
{
    public sealed class MethodCall : Expression
    {
        public MethodCall(in Token nameToken, ArgumentNode[] arguments)
            : base(nameToken.Position, NodeKind.MethodCallExpression)
        {
            Name = nameToken.Text;
            Arguments = arguments;
        }

        public string Name { get; }

        public ArgumentNode[] Arguments { get; }
    }
}
