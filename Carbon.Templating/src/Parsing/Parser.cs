/*
 * Turns template text into an array of nodes by recursive descent over a token stream held one
 * token ahead. ParseContent walks text, {expression}, {#block}, {>include} and <element> tokens at
 * text level, recursing into itself for block bodies and into ParseAttributes for tags and for
 * blocks inside tags. Expressions go through ParseExpression's precedence climbing, then
 * ParseUnary for prefix ! and postfix member, method and index access, then ParsePrimary for
 * names, calls, literals, strings, parentheses and object literals. The parse methods start on
 * reader.Current and stop on the first token they do not use, so a caller can check the next token
 * directly.
 */
using Carbon.Templating.Ast;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Carbon.Templating.Parsing
{
    /// <summary>
    /// Builds the Ast from the Tokenizer's tokens. The Tokenizer switches its own modes, so the
    /// parser reads one token ahead and never needs to look further.
    /// </summary>
    internal sealed class Parser
    {
        /// <summary>
        /// Shared cursor for every parse method; there is no backtracking, so a consumed token is
        /// never looked at again.
        /// </summary>
        private readonly TokenReader reader;

        private Parser(string text)
        {
            reader = new TokenReader(new Tokenizer(new SourceReader(text)));
            // Primes Current with the first token, which ParseContent reads before consuming
            // anything.
            reader.MoveNext();
        }

        /// <summary>
        /// Top-level content has no block name, so it runs to the end of input and a stray {/name}
        /// is an error.
        /// </summary>
        public static Node[] Parse(string text) => new Parser(text).ParseContent(null);

        /// <summary>
        /// Reads text-level nodes up to the end of input, or up to {/blockName} when inside a block.
        /// A closing tag that matches an open tag of this level makes that element balanced and
        /// takes the nodes between them as its children; other tags stay as written.
        /// </summary>
        private Node[] ParseContent(string blockName)
        {
            var nodes = new List<Node>();
            var open  = new Stack<int>(); // indexes of unmatched open elements in nodes

            while (true)
            {
                var token = reader.Current;

                switch (token.Kind)
                {
                    case TokenKind.EndOfFile:
                        // Reaching the end while inside a block means its {/name} never came; the
                        // error points at the end-of-file token.
                        if (blockName != null)
                            throw new ParseException("Missing {/" + blockName + "}", token);

                        return nodes.ToArray();

                    case TokenKind.BlockCloseTag:
                        // At top level blockName is null, so ReadBlockClose rejects any {/name};
                        // inside a block it checks the name, and this level then returns its
                        // children.
                        ReadBlockClose(blockName);
                        return nodes.ToArray();

                    case TokenKind.Text:
                        reader.Consume();
                        nodes.Add(new TextNode(token));
                        break;

                    case TokenKind.TemplateExpressionOpenToken:
                        reader.Consume();
                        nodes.Add(ParseExpression());
                        // ParseExpression stops at the first token that is not an operator, so the
                        // closing brace must come right after the expression; in {a b} the token
                        // found here is b.
                        reader.Consume(LexicalMode.Expression, TokenKind.TemplateExpressionCloseToken);
                        break;

                    case TokenKind.BlockTag:
                        nodes.Add(ParseBlock(inTag: false));
                        break;

                    case TokenKind.BlockIncludeTag:
                        reader.Consume();
                        var name = ParseExpression();
                        // {> name, arguments}: the comma after the template name is optional, and
                        // ParseArguments also consumes the closing brace.
                        reader.ConsumeIf(TokenKind.CommaToken);
                        nodes.Add(new IncludeBlockNode(token.Position, name, ParseArguments(TokenKind.TemplateExpressionCloseToken)));
                        break;

                    case TokenKind.TagNameOpenToken:
                        var element = ParseElement();

                        if (element.Type == ElementFlags.Open)
                        {
                            // Records the index this element will have once added below, so
                            // TryBalance can find it later and cut out everything after it.
                            open.Push(nodes.Count);
                        }
                        else if (element.IsClosing && TryBalance(nodes, open, element))
                        {
                            // A matched closing tag is folded into the balanced element and is not
                            // added as a node of its own.
                            break;
                        }

                        // Open tags, and tags that TryBalance does not match, are added as
                        // written.
                        nodes.Add(element);
                        break;

                    default:
                        throw new ParseException("Unexpected " + token.Kind, token);
                }
            }
        }

        /// <summary>
        /// Enumerating a Stack runs from the latest push downwards, so the innermost open tag with
        /// the same name and namespace wins. Example: nodes [&lt;a&gt;, x, &lt;b&gt;, y] with open
        /// yielding 2 then 0; a closing &lt;/a&gt; skips index 2, pops 2 and 0, takes [x,
        /// &lt;b&gt;, y] as children and leaves nodes as one balanced &lt;a&gt;, with &lt;b&gt;
        /// still unbalanced among its children.
        /// </summary>
        private static bool TryBalance(List<Node> nodes, Stack<int> open, ElementNode close)
        {
            foreach (var index in open)
            {
                var start = (ElementNode)nodes[index];

                if (start.Name != close.Name || start.Namespace != close.Namespace)
                    continue;

                // open tags above the match stay unmatched, inside the children
                while (open.Pop() != index) { }

                var children = nodes.GetRange(index + 1, nodes.Count - index - 1).ToArray();

                nodes.RemoveRange(index, nodes.Count - index);
                // The balanced copy keeps the open tag's position, flags, attributes and
                // arguments; only its children and balance change.
                nodes.Add(new ElementNode(start.Position, start.Type, start.Namespace, start.Name, start.Attributes, children, start.Arguments, isBalanced: true));

                return true;
            }

            // With no match, nodes and the stack are left untouched.
            return false;
        }

        // {#name attribute ...} children {/name}
        private BlockNode ParseBlock(bool inTag)
        {
            var start = reader.Consume();
            var name  = reader.Current;

            // "{#if (x)}" lexes the name as a method-call name
            if (name.Kind != TokenKind.Identifier && name.Kind != TokenKind.MethodCallName)
                throw new UnexpectedTokenException(LexicalMode.Block, TokenKind.Identifier, name);

            reader.Consume();

            var attributes = new List<Node>();

            // Attributes are whole expressions read back to back with no separator, since
            // ParseExpression stops at any non-operator token, so {#x a b} gives two attributes;
            // if the closing brace never comes, ParsePrimary throws on the end-of-file token.
            while (reader.Current.Kind != TokenKind.TemplateExpressionCloseToken)
            {
                attributes.Add(ParseExpression());
            }

            reader.Consume();

            // Only these four names require an expression; any other block name may have none.
            if (attributes.Count == 0 && name.Text is "if" or "unless" or "with" or "for")
                throw new ParseException("{#" + name.Text + "} needs an expression", name);

            // Inside a tag the body is read as attributes, elsewhere as text-level content; both
            // stop after consuming the matching {/name}.
            return new BlockNode(start.Position, name.Text, attributes) {
                Children = inTag ? ParseAttributes(name.Text).ToArray() : ParseContent(name.Text)
            };
        }

        // {/name}
        private void ReadBlockClose(string expected)
        {
            var start = reader.Consume();
            var name  = reader.Consume(LexicalMode.Block, TokenKind.Identifier);

            reader.Consume(LexicalMode.Block, TokenKind.TemplateExpressionCloseToken);

            // At top level expected is null, so the message calls the tag unexpected; in both
            // cases the error position is that of the {/ token, and the whole tag has already been
            // read.
            if (name.Text != expected)
            {
                throw new ParseException(expected == null
                    ? "Unexpected {/" + name.Text + "}"
                    : "Expected {/" + expected + "}, found {/" + name.Text + "}", start);
            }
        }

        // <ns:name(arguments) attributes> or </name> or <name/>
        private ElementNode ParseElement()
        {
            var start = reader.Consume();
            // A slash right after < is lexed as the divide operator and marks a closing tag.
            var flags = reader.ConsumeIf(TokenKind.OperatorDivide) ? ElementFlags.Close : ElementFlags.Open;

            string ns = null;
            var name  = reader.Current;

            // A name followed by a colon is a namespace prefix, as in <ns:name>; the element's own
            // name comes after the colon.
            if (name.Kind == TokenKind.NamedArgumentName)
            {
                ns = name.Text;
                reader.Consume();
                reader.Consume(LexicalMode.Element, TokenKind.ColonToken);
                name = reader.Current;
            }

            if (name.Kind != TokenKind.Identifier && name.Kind != TokenKind.MethodCallName)
                throw new UnexpectedTokenException(LexicalMode.Element, TokenKind.Identifier, name);

            reader.Consume();

            ArgumentNode[] arguments = null;

            // A name lexed as a method-call name means arguments in parentheses follow, as in
            // <Card(title: x)>; otherwise arguments stays null, which differs from an empty list.
            if (name.Kind == TokenKind.MethodCallName)
            {
                reader.Consume(LexicalMode.Element, TokenKind.OpenParenToken);
                arguments = ParseArguments(TokenKind.CloseParenToken);
            }

            // ParseAttributes stops on > or / without consuming it.
            var attributes = ParseAttributes(null);

            // A slash before > makes the tag self-closed.
            if (reader.ConsumeIf(TokenKind.OperatorDivide))
                flags = ElementFlags.SelfClosed;

            reader.Consume(LexicalMode.Element, TokenKind.TagNameEndToken);

            // Children start empty and unbalanced; TryBalance in ParseContent fills them in when a
            // matching closing tag arrives.
            return new ElementNode(start.Position, flags, ns, name.Text, attributes, Array.Empty<Node>(), arguments, isBalanced: false);
        }

        /// <summary>
        /// Reads the attributes of a tag up to its end, or the attributes inside a block in a tag
        /// up to {/blockName}.
        /// </summary>
        private List<Node> ParseAttributes(string blockName)
        {
            var attributes = new List<Node>();
            string prefix  = null; // ns: of a namespaced attribute

            while (true)
            {
                var token = reader.Current;

                switch (token.Kind)
                {
                    case TokenKind.NamedArgumentName:
                        reader.Consume();
                        reader.Consume(LexicalMode.Element, TokenKind.ColonToken);
                        prefix = token.Text + ":";
                        // continue skips the reset at the end of the loop, so the prefix carries
                        // over to the attribute that follows; every other case clears it.
                        continue;

                    case TokenKind.ElementAttributeName:
                        reader.Consume();
                        reader.Consume(LexicalMode.Element, TokenKind.OperatorEquals);

                        // Attribute values must be quoted or braced; any other token after = fails
                        // here.
                        if (reader.Current.Kind != TokenKind.QuotesToken && reader.Current.Kind != TokenKind.TemplateExpressionOpenToken)
                            throw new UnexpectedTokenException(LexicalMode.Element, TokenKind.QuotesToken, reader.Current);

                        // ParsePrimary covers both forms: a quoted string, possibly interpolated,
                        // or a braced expression or object literal.
                        attributes.Add(new ElementAttributeNode(token.Position, prefix + token.Text, ParsePrimary()));
                        break;

                    case TokenKind.Identifier:
                        reader.Consume();
                        // A bare name is an attribute with no value, kept with a null value node.
                        attributes.Add(new ElementAttributeNode(token.Position, prefix + token.Text, null));
                        break;

                    case TokenKind.BlockTag:
                        attributes.Add(ParseBlock(inTag: true));
                        break;

                    // Inside a block in a tag only {/name} ends the list; > and / then fall to the
                    // error below, so such a block cannot span the tag's end.
                    case TokenKind.BlockCloseTag when blockName != null:
                        ReadBlockClose(blockName);
                        return attributes;

                    case TokenKind.TagNameEndToken when blockName == null:
                    case TokenKind.OperatorDivide when blockName == null:
                        return attributes;

                    default:
                        throw new UnexpectedTokenException(LexicalMode.Element, TokenKind.TagNameEndToken, token);
                }

                prefix = null;
            }
        }

        /// <summary>
        /// Reads "name: value" or "value" arguments separated by commas, and the closing token.
        /// </summary>
        private ArgumentNode[] ParseArguments(TokenKind closeKind)
        {
            var arguments = new List<ArgumentNode>();

            while (reader.Current.Kind != closeKind)
            {
                // Commas are required only between arguments, so a trailing comma leaves
                // ParseExpression facing the close token, which ParsePrimary rejects.
                if (arguments.Count > 0)
                    reader.Consume(LexicalMode.Expression, TokenKind.CommaToken);

                var token = reader.Current;

                // A named argument takes the name token's position; a positional one takes its
                // value's position and a null name.
                if (token.Kind == TokenKind.NamedArgumentName)
                {
                    reader.Consume();
                    reader.Consume(LexicalMode.Expression, TokenKind.ColonToken);
                    arguments.Add(new ArgumentNode(token.Position, token.Text, ParseExpression()));
                }
                else
                {
                    var value = ParseExpression();
                    arguments.Add(new ArgumentNode(value.Position, null, value));
                }
            }

            // Consumes the close token; an empty list such as () returns an empty array.
            reader.Consume();

            return arguments.ToArray();
        }

        /// <summary>
        /// Higher binds tighter; 0 marks tokens that are not binary operators and ends the loop in
        /// ParseExpression, whose minimum is at least 1. Not gets 0 and is handled as a prefix in
        /// ParseUnary.
        /// </summary>
        private static int Precedence(TokenKind kind) => kind switch
        {
            TokenKind.OperatorMultiply or TokenKind.OperatorDivide or TokenKind.OperatorModulus => 7,
            TokenKind.OperatorPlus or TokenKind.OperatorMinus => 6,
            TokenKind.OperatorLessThan or TokenKind.OperatorLessThanOrEquals
                or TokenKind.OperatorGreaterThan or TokenKind.OperatorGreaterThanOrEquals => 5,
            TokenKind.OperatorEquals or TokenKind.OperatorNotEquals => 4,
            TokenKind.OperatorAnd => 3,
            TokenKind.OperatorOr => 2,
            TokenKind.QuestionQuestionToken => 1,
            _ => 0
        };

        /// <summary>
        /// Precedence climbing: the right operand is parsed with precedence + 1, so equal operators
        /// group to the left. Example: a - b - c parses b with minimum 7, stops at the second -
        /// (6), builds a - b, then loops to build (a - b) - c; in a + b * c the * (7) meets minimum
        /// 7, so b * c is built first.
        /// </summary>
        private Expression ParseExpression(int minPrecedence = 1)
        {
            var left = ParseUnary();

            for (int precedence; (precedence = Precedence(reader.Current.Kind)) >= minPrecedence;)
            {
                var op = reader.Consume();

                left = new BinaryExpression(left, op, ParseExpression(precedence + 1));
            }

            return left;
        }

        private Expression ParseUnary()
        {
            // Prefix ! recurses into ParseUnary, so !!x nests, and ! binds tighter than any binary
            // operator but looser than postfix access: !a.b is !(a.b).
            if (reader.Current.Kind == TokenKind.OperatorNot)
            {
                var op = reader.Consume();

                return new UnaryExpression(op, ParseUnary());
            }

            var expression = ParsePrimary();

            // .member, .method(args), [index]
            while (true)
            {
                var token = reader.Current;

                // Postfix steps repeat, so a chain such as a.b[0].c() is built left to right, each
                // step wrapping the expression so far.
                if (token.Kind == TokenKind.OpenBracket)
                {
                    reader.Consume();
                    var index = ParseExpression();
                    reader.Consume(LexicalMode.Expression, TokenKind.CloseBracket);
                    expression = new ArrayAccessExpression(token.Position, expression, index);
                    continue;
                }

                if (!reader.ConsumeIf(TokenKind.PeriodToken))
                    return expression;

                var name = reader.Current;

                if (name.Kind == TokenKind.MethodCallName)
                {
                    reader.Consume();
                    reader.Consume(LexicalMode.Expression, TokenKind.OpenParenToken);
                    expression = new MethodCallExpression(name.Position, expression, name.Text, ParseArguments(TokenKind.CloseParenToken));
                }
                else if (name.Kind == TokenKind.Identifier || name.Kind == TokenKind.MemberAccessIdentifier)
                {
                    reader.Consume();
                    expression = new MemberAccessExpression(name.Position, expression, name.Text);
                }
                else
                {
                    throw new UnexpectedTokenException(LexicalMode.Expression, TokenKind.Identifier, name);
                }
            }
        }

        private Expression ParsePrimary()
        {
            var token = reader.Current;

            switch (token.Kind)
            {
                case TokenKind.Identifier:
                // A name before a period lexes as MemberAccessIdentifier but is a plain name here;
                // ParseUnary handles the period.
                case TokenKind.MemberAccessIdentifier:
                    reader.Consume();
                    return new IdentifierName(token);

                case TokenKind.MethodCallName: // function call
                    reader.Consume();
                    reader.Consume(LexicalMode.Expression, TokenKind.OpenParenToken);
                    // With no receiver this is a free function call, as in toUpperCase(name),
                    // unlike the MethodCallExpression that ParseUnary builds for a.b(...).
                    return new MethodCall(token, ParseArguments(TokenKind.CloseParenToken));

                case TokenKind.TrueKeyword:
                case TokenKind.FalseKeyword:
                    reader.Consume();
                    return Expression.Constant(token.Position, token.Kind == TokenKind.TrueKeyword);

                case TokenKind.NumberLiteral:
                    reader.Consume();

                    // Any period means a float, so 1.5 becomes 1.5f; otherwise the text must fit
                    // an int, so 3000000000 is rejected as an invalid number rather than widened.
                    if (token.Text.Contains('.'))
                    {
                        if (float.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                            return Expression.Constant(token.Position, f);
                    }
                    else if (int.TryParse(token.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                    {
                        return Expression.Constant(token.Position, i);
                    }

                    throw new ParseException("Invalid number '" + token.Text + "'", token);

                case TokenKind.QuotesToken:
                    return ParseString();

                case TokenKind.OpenParenToken:
                    reader.Consume();
                    var inner = ParseExpression();
                    reader.Consume(LexicalMode.Expression, TokenKind.CloseParenToken);
                    return inner;

                case TokenKind.TemplateExpressionOpenToken:
                    reader.Consume();

                    // { key: value, ... } is an object literal of unevaluated expressions
                    if (reader.Current.Kind == TokenKind.NamedArgumentName || reader.Current.Kind == TokenKind.TemplateExpressionCloseToken)
                    {
                        var members = new Dictionary<string, object>();

                        foreach (var member in ParseArguments(TokenKind.TemplateExpressionCloseToken))
                        {
                            // A positional member throws; a repeated key overwrites the earlier
                            // one.
                            members[member.Name ?? throw new ParseException("Expected a member name", member.Position)] = member.Value;
                        }

                        return new LiteralExpression(token.Position, typeof(Dictionary<string, object>), members);
                    }

                    // {expression}, as in attribute={expression}
                    var value = ParseExpression();
                    reader.Consume(LexicalMode.Expression, TokenKind.TemplateExpressionCloseToken);
                    return value;

                default:
                    throw new ParseException("Unexpected " + token.Kind, token);
            }
        }

        // "text {expression} text"
        private Expression ParseString()
        {
            // The opening token's text tells single from double quotes for the error message.
            var open  = reader.Consume();
            var parts = new List<Expression>();

            while (!reader.ConsumeIf(TokenKind.QuotesCloseToken))
            {
                var token = reader.Current;

                if (token.Kind == TokenKind.StringText)
                {
                    reader.Consume();
                    parts.Add(Expression.Constant(token.Position, token.Text));
                }
                else if (token.Kind == TokenKind.TemplateExpressionOpenToken)
                {
                    reader.Consume();
                    parts.Add(ParseExpression());
                    reader.Consume(LexicalMode.Expression, TokenKind.TemplateExpressionCloseToken);
                }
                else
                {
                    throw new UnexpectedTokenException(open.Text == "'" ? LexicalMode.SingleQuotes : LexicalMode.DoubleQuotes, TokenKind.QuotesCloseToken, token);
                }
            }

            // An empty string gives an empty-string constant and a single literal part is returned
            // as it is; anything else, including a lone {expression}, becomes an
            // InterpolatedStringExpression.
            if (parts.Count == 0)
                return Expression.Constant(open.Position, string.Empty);

            if (parts.Count == 1 && parts[0] is LiteralExpression literal)
                return literal;

            return new InterpolatedStringExpression(open.Position, parts);
        }
    }
}
