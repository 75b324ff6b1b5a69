/*
 * Base for all expression nodes. Its static Constant helpers wrap a string, float, int or bool in
 * a LiteralExpression.
 */
namespace Carbon.Templating.Ast
{
    public abstract class Expression : Node
    {
        public Expression(int position, NodeKind kind) : base(position, kind)
        {
        }

        /// <summary>
        /// Each overload records the CLR type matching its parameter, so an int 1 and a float 1
        /// produce literals that differ by Type.
        /// </summary>
        public static LiteralExpression Constant(int position, string value)
        {
            return new LiteralExpression(position, typeof(string), value);
        }

        public static LiteralExpression Constant(int position, float value)
        {
            return new LiteralExpression(position, typeof(float), value);
        }

        public static LiteralExpression Constant(int position, int value)
        {
            return new LiteralExpression(position, typeof(int), value);
        }

        public static LiteralExpression Constant(int position, bool value)
        {
            return new LiteralExpression(position, typeof(bool), value);
        }
    }
}
