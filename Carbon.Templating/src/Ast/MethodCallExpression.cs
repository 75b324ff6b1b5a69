/*
 * Represents a call to a named method on a target expression held in CallObject, with its
 * arguments. It shares NodeKind.MethodCallExpression with MethodCall, so Kind alone does not tell
 * the two apart.
 */
namespace Carbon.Templating.Ast
{
    public sealed class MethodCallExpression : Expression
    {
        public MethodCallExpression(int position, Expression instance, string name, ArgumentNode[] args)
            : base(position, NodeKind.MethodCallExpression)
        {
            Name = name;
            Arguments = args;
            CallObject = instance;
        }

        public string Name { get; }

        public ArgumentNode[] Arguments { get; }

        public Expression CallObject { get; }
    }
}
