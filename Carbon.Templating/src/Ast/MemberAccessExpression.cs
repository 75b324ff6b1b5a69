/*
 * Represents reading a named member from another expression, such as user.name.
 */
namespace Carbon.Templating.Ast
{
    public sealed class MemberAccessExpression : Expression
    {
        public MemberAccessExpression(int position, Expression exp, string memberName) 
            : base(position, NodeKind.MemberAccessExpression)
        {
            Expression = exp;
            MemberName = memberName;
        }

        /// <summary>
        /// Exposed as Node, although the constructor accepts only an Expression.
        /// </summary>
        public Node Expression { get; }

        public string MemberName { get; }
    }
}
