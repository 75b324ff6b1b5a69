namespace Carbon.Templating.Ast
{
    public enum NodeKind
    {
        Text,
        Identifier,
        LiteralExpression,
        String,
        MemberAccessExpression,
        MethodCallExpression,
        ArrayAccessExpression,
        Argument,
        Block,
        BlockClose,
        BlockInclude,
        Element,
        ElementAttribute,

        // binary and unary expressions, by operator
        Add,
        Subtract,
        Multiply,
        Divide,
        Modulo,
        And,
        Or,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Coalesce,
        Not
    }

    /// <summary>
    /// How a tag is written: &lt;a&gt;, &lt;/a&gt; or &lt;a/&gt;.
    /// </summary>
    public enum ElementFlags
    {
        Open,
        Close,
        SelfClosed
    }
}
