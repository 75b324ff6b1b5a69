/*
 * Renders a parsed template tree into the context's output writer, walking nodes and evaluating
 * expressions as it goes. Process starts from the view's root nodes. ProcessNode then dispatches
 * each node to text, expression, block, element, attribute or include handling, and blocks and
 * includes open nested scopes on the context to bind variables before recursing into their
 * children. EvaluateExpression resolves literals, scope identifiers, member and method access,
 * functions and operators, and keeps the node it last entered in Current. Node calls and includes
 * are capped by counters on the context, expressions by a counter on this evaluator, and each loop
 * by its own count; errors inside blocks and expressions are reported through HandleError and
 * rendering continues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Carbon.Templating.Ast;
using Carbon.Templating.Caching;
using Carbon.Templating.Helpers;
using Carbon.Templating.Internal;
using Microsoft.AspNetCore.Html;
using System.Text.Encodings.Web;

namespace Carbon.Templating
{
    /// <summary>
    /// Holds one context for its whole life; Dispose disposes that context, so the evaluator owns
    /// it once constructed.
    /// </summary>
    public sealed class TemplateEvaluator : IDisposable
    {
        private readonly TemplateContext context;
        /// <summary>
        /// Set on entry to every EvaluateExpression call, so after a failure it points at the
        /// innermost expression that was being evaluated.
        /// </summary>
        private Node current;
        /// <summary>
        /// Never reset, so the 1,000,000 expression cap covers every Process call made on this
        /// instance, not a single render.
        /// </summary>
        private long counter;

        public TemplateEvaluator(TemplateContext context)
        {
            this.context = context;
            this.current = null;
        }

        public TemplateContext Context => context;

        public Node Current => current;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Write(char value) => context.Output.Write(value);

        /// <summary>
        /// Writes raw, unencoded text; used for literal template text. A null value writes nothing
        /// unless Debug is on, when "[null]" is written instead.
        /// </summary>
        public void WriteValue(string value)
        {
            if (value != null)
                context.Output.Write(value);
            else if (context.Debug)
                context.Output.Write("[null]");
        }

        /// <summary>
        /// IHtmlContent writes itself; any other value goes through TextWriter.Write(object)
        /// without HTML encoding, unlike ProcessExpression.
        /// </summary>
        public void WriteValue(object value)
        {
            if (value != null)
            {
                if (value is IHtmlContent html)
                {
                    html.WriteTo(context.Output, HtmlEncoder.Default);
                }
                else
                {
                    context.Output.Write(value);
                }
            }
            else if (context.Debug)
            {
                context.Output.Write("[null]");
            }
        }

        /// <summary>
        /// Used for attribute values built from element arguments; plain values are HTML-encoded,
        /// so a double quote in a value becomes an entity instead of closing the surrounding
        /// quotes.
        /// </summary>
        private void WriteAttributeValue(object value)
        {
            if (value is IHtmlContent html)
                html.WriteTo(context.Output, HtmlEncoder.Default);
            else if (value != null)
                HtmlEncoder.Default.Encode(context.Output, value.ToString());
            else if (context.Debug)
                context.Output.Write("[null]");
        }

        /// <summary>
        /// Errors stop here: outside Debug they are dropped and the failed part is simply missing
        /// from the output; in Debug the message is written inline as "[ERROR (message)]".
        /// </summary>
        private void HandleError(TemplateRuntimeException ex)
        {
            if (context.Debug)
                context.Output.Write("[ERROR ({0})]", ex.Message);
        }

        private void HandleError(Exception ex)
        {
            if (context.Debug)
                context.Output.Write("[ERROR ({0})]", ex.Message);
        }

        /// <summary>
        /// Renders the root nodes of the view currently set on the context.
        /// </summary>
        public void Process() => ProcessNodes(context.View.Nodes);
        
        public void ProcessNodes(IReadOnlyList<Node> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
                ProcessNode(nodes[i]);
        }

        public void ProcessNode(Node node)
        {
            // CallCount lives on the context, so it counts every node processed through here
            // across includes and nested children, not just this list.
            context.CallCount += 1;

            // When this throws inside a block's children, ProcessBlock catches it like any other
            // exception; only a limit hit outside every block reaches the caller.
            if (context.CallCount > 200_000)
                throw new ArgumentException("Execeded call limit of 200,000");
           
            switch (node)
            {
                case TextNode textNode:
                    WriteValue(textNode.Content);
                    break;

                case Expression exp:
                    ProcessExpression(exp);
                    break;

                case BlockNode blockNode:
                    ProcessBlock(blockNode);
                    break;

                case ElementNode x:
                    ProcessElement(x);
                    break;

                case ElementAttributeNode x:
                    ProcessAttribute(x);
                    break;

                case IncludeBlockNode x:
                    ProcessIncludeNode(x);
                    break;

                // Node kinds not listed are skipped without output.
                default:
                    break;
            }
        }

        /// <summary>
        /// Unlike WriteValue, the result is HTML-encoded, so "a&lt;b" is written as "a&amp;lt;b"; a
        /// null result, including the null returned after an evaluation error, writes nothing even
        /// in Debug mode.
        /// </summary>
        private void ProcessExpression(Expression exp)
        {
            object value = EvaluateExpression(exp);

            if (value is IHtmlContent content)
            {
                content.WriteTo(context.Output, HtmlEncoder.Default);
                return;
            }

            string s = value?.ToString();

            if (s != null)
                HtmlEncoder.Default.Encode(context.Output, s);
        }

        internal void ProcessElement(ElementNode element)
        {
            // A name starting with an upper-case letter, or any namespaced name, is treated as a
            // possible component; Name must be non-empty for the index.
            bool isComponent = char.IsUpper(element.Name[0]) || element.Namespace != null;

            // Lookup order: a registered component first, then a template at "/components/" plus
            // the name, so "<Card>" tries the component "Card" and then "/components/Card" before
            // falling back to plain HTML.
            if (isComponent
                && context.Components.TryGetValue(element.Name, out var component))
            {
                // Arguments are evaluated before Render. The component gets this evaluator through
                // ComponentContext, and the early return leaves the element's children and closing
                // tag to the component.
                var args = new ArgumentList(EvalNamedArguments(element.Arguments));

                var componentContext  = new ComponentContext(element, args, this);

                component.Render(componentContext);
                return;
            }

            if (isComponent && context.Materializer != null
                                  && context.Materializer.TryGet("/components/" + element.Name, out Template tpl))
            {
                var args = new ArgumentList(EvalNamedArguments(element.Arguments));

                var componentContext  = new ComponentContext(element, args, this);

                var templateComponent = new TemplateComponent(tpl);

                templateComponent.Render(componentContext);
                return;
            }

            Write('<');

            if (element.IsClosing)
                Write('/');

            context.Output.Write(element.Name);

            // Attributes may be blocks, such as a conditional, that write their own attributes
            // straight into the open tag.
            foreach (var node in element.Attributes)
            {
                switch (node)
                {
                    case BlockNode block:
                        ProcessBlock(block);
                        break;

                    case ElementAttributeNode block:
                        ProcessAttribute(block);
                        break;
                }
            }

            // Evaluated element arguments become HTML attributes; entries with a null name are
            // skipped.
            if (element.Arguments != null)
            {
                foreach (var pair in EvalNamedArguments(element.Arguments))
                {
                    if (pair.Key == null)
                        continue;

                    // A dictionary value expands into prefixed attributes: a key "data" holding
                    // {id: expr} gives data-id="…" when the expression is truthy. Entries that are
                    // not Expression nodes are skipped, and these names are not kebab-cased.
                    if (pair.Value is Dictionary<string, object> kids)
                    {
                        foreach (var kid in kids)
                        {
                            if (kid.Value is Expression kidExp)
                            {
                                var evalValue = EvaluateExpression(kidExp);

                                if (Truthy.Check(evalValue))
                                {
                                    Write(' ');
                                    context.Output.Write(pair.Key);
                                    Write('-');
                                    context.Output.Write(kid.Key);
                                    Write('=');
                                    Write('"');
                                    WriteAttributeValue(evalValue);
                                    Write('"');
                                }
                            }
                        }

                        continue;
                    }

                    // A falsy value drops the attribute entirely instead of writing an empty one.
                    if (!Truthy.Check(pair.Value))
                        continue;

                    Write(' ');
                    WriteKebabCase(pair.Key);

                    // Boolean true writes only the name, so disabled=true becomes " disabled";
                    // other values are written as name="value".
                    if (pair.Value is bool isTrue && isTrue)
                        continue;

                    Write('=');
                    Write('"');
                    WriteAttributeValue(pair.Value);
                    Write('"');
                }
            }

            context.Output.Write(element.IsSelfClosed ? "/>" : ">");
            // level tracks nesting depth for Indent. It is raised after every opening tag written
            // here and lowered only when the closing tag below is written.
            level++;

            if (element.Children.Count > 0)
            {
                foreach (var child in element.Children)
                {
                    ProcessNode(child);
                }
            }

            // Only balanced elements get a closing tag, written after all children.
            if (element.IsBalanced)
            {
                context.Output.Write("</");
                context.Output.Write(element.Name);
                context.Output.Write('>');
                level--;
            }
        }
        
        /// <summary>
        /// Each upper-case character becomes '-' plus its lower-case form, so "maxLength" gives
        /// "max-length" and a leading capital gives a leading dash: "URL" gives "-u-r-l".
        /// </summary>
        public void WriteKebabCase(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    // does kebab replacement such as: someClassName to some-class-name;
                    case char c when char.IsUpper(c):
                        Write('-');
                        Write(char.ToLower(c));
                        break;

                    case char c:
                        Write(c);
                        break;
                }
            }
        }

        /// <summary>
        /// Nesting depth read by Indent, which writes two spaces per level.
        /// </summary>
        int level;

        public void Indent()
        {
            for (int i = 0; i < level; i++)
                context.Output.Write("  ");
        }

        /// <summary>
        /// Writes one attribute in the open tag. A null Value writes a bare name, and a null
        /// evaluation result gives name="".
        /// </summary>
        public void ProcessAttribute(ElementAttributeNode attribute)
        {
            context.Output.Write(' ');
            context.Output.Write(attribute.Name);

            if (attribute.Value == null)
                return;

            Write('=');

            Write('"');

            // Literal values are copied as they are, without encoding; evaluated values are
            // HTML-encoded unless they are IHtmlContent.
            if (attribute.Value is LiteralExpression literal)
            {
                context.Output.Write(literal.Value);
            }
            else
            {
                var result = EvaluateExpression(attribute.Value);

                if (result != null)
                {
                    if (result is IHtmlContent html)
                    {
                        html.WriteTo(context.Output, HtmlEncoder.Default);
                    }
                    else
                    {
                        HtmlEncoder.Default.Encode(context.Output, result.ToString());
                    }
                }
            }

            Write('"');
        }

        // .cshtml: @Include("/sidebar")
        internal void ProcessIncludeNode(IncludeBlockNode block)
        {
            // The path can be any expression; its ToString() names the template to fetch from the
            // context.
            var pathName = EvaluateExpression(block.Name);

            var innerTemplate = context.GetTemplate(pathName.ToString());

            // This only catches a template including itself directly; longer cycles are stopped by
            // the include cap below.
            if (context.View == innerTemplate) // Should never this ... right?
                throw new Exception($"{pathName} references itself. Don't do that.");

            // IncludeCounter is on the context and never reset here, so the 2,500 cap counts every
            // include in the whole render, nested or not.
            if (++context.IncludeCounter > 2_500)
                throw new Exception($"Excluded 2,500 includes processing '{pathName}'. Ensure the template does not have a recursive reference.");

            var oldTemplate      = context.View;

            // The nested scope holds the include's arguments, so they are visible to the included
            // template but discarded after it.
            using (var scope = context.GetNestedScope())
            {
                // The view is swapped before arguments are evaluated, and the finally restores the
                // outer view even when evaluation or rendering throws.
                context.View      = innerTemplate;

                try
                {
                    foreach (var arg in block.Arguments)
                    {
                        var value = EvaluateExpression(arg.Value);

                        // Unnamed arguments are still evaluated but bound to nothing.
                        if (arg.Name != null)
                            scope[arg.Name] = value;
                    }

                    ProcessNodes(innerTemplate.Nodes);
                }
                finally
                {
                    context.View       = oldTemplate;
                }
            }
        }

        /// <summary>
        /// Dispatches on the block keyword; any other name is treated as a scope variable in
        /// ProcessNamedBlock.
        /// </summary>
        internal void ProcessBlock(BlockNode block)
        {
            try
            {
                switch (block.Name)
                {
                    case "for":
                        ProcessForBlock(block);
                        break;

                    case "if":
                        ProcessIfBlock(block);
                        break;

                    case "unless":
                        ProcessUnlessBlock(block);
                        break;

                    case "with":
                        ProcessWithBlock(block);
                        break;

                    default:
                        ProcessNamedBlock(block);
                        break;
                }
            }
            catch (TemplateRuntimeException ex)
            {
                HandleError(ex);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        // {posts prepend}
        // {posts}
        internal void ProcessNamedBlock(BlockNode block)
        {
            var varName = block.Name;

            var value = context.Scope.GetValue(varName);

            if (!Truthy.Check(value))
                return;

            if (value is IEnumerable list && list is not string)
            {
                RenderCollectionScope(list, block.Children);
            }
            else
            {
                RenderValueScope(value, block.Children);
            }
        }

        // if <expression>
        // if <expression> { }
        internal void ProcessIfBlock(BlockNode block)
        {
            var condition = EvaluateExpression(block.Attributes[0]);

            if (Truthy.Check(condition) && block.Children != null)
            {
                ProcessNodes(block.Children);
            }
        }

        // unless <expression>
        // unless <expression> { }
        internal void ProcessUnlessBlock(BlockNode block)
        {
            var condition = EvaluateExpression(block.Attributes[0]);

            if (!Truthy.Check(condition) && block.Children != null)
            {
                ProcessNodes(block.Children);
            }
        }

        // forKeyword <variable> in <expression> : create a "for" block.
        // for <variable> in <expression>
        // for <variable> in <expression> { }

        // forKeyword <expression> : create a "for" block.
        // for <expression>
        // for <expression> { }
        internal void ProcessForBlock(BlockNode block)
        {
            IEnumerable values;
            string varName = null;

            if (block.Attributes.Count == 3)
            {
                // A non-identifier here throws InvalidCastException, which ProcessBlock catches.
                varName = ((IdentifierName)block.Attributes[0]).Token.Text;
                values = EvaluateExpression(block.Attributes[2]) as IEnumerable;
            }
            else
            {
                values = EvaluateExpression(block.Attributes[0]) as IEnumerable;
            }

            // Null from a failed evaluation lands here too. A string passes the IEnumerable check
            // and is iterated by character.
            if (values == null)
            {
                throw new TemplateRuntimeException("collection is not enumerable.", block);
            }

            RenderCollectionScope(values, block.Children, varName);
        }

        /// <summary>
        /// One nested scope serves the whole loop, and each iteration overwrites its variables
        /// before rendering the nodes.
        /// </summary>
        private void RenderCollectionScope(IEnumerable collection, Node[] nodes, string varName = null)
        {
            using (var scope = context.GetNestedScope())
            {
                // @last needs the count, so it is assigned only when the collection implements
                // IList; for a three-item list it is true only at index 2.
                var list  = collection as IList;

                IEnumerator enumerator = collection.GetEnumerator();
                // Enumerators that implement IDisposable are disposed when the loop ends or
                // throws.
                using var disposable = enumerator as IDisposable;
                int index = 0;

                while (enumerator.MoveNext())
                {
                    var obj  = enumerator.Current;

                    // Without a loop variable the item also becomes scope.This; with one, it is
                    // bound under that name instead of "this".
                    if (varName == null)
                        scope.This = obj;

                    scope["@first"] = index == 0;

                    if (list != null)
                        scope["@last"] = list.Count == index + 1;

                    scope[varName ?? "this"] = obj;

                    // Both names hold the same zero-based position.
                    scope["index"]  = index;
                    scope["@index"] = index;

                    ProcessNodes(nodes);

                    index++;

                    // The check runs after the increment, so 5,001 items render before the throw,
                    // which ProcessBlock then catches.
                    if (index > 5_000)
                        throw new TemplateRuntimeException("Excluded 5,000 loops.", nodes[0]);
                }
            }
        }

        /// <summary>
        /// Used by named blocks and with blocks: the children render once with value as both This
        /// and "this".
        /// </summary>
        public void RenderValueScope(object value, Node[] nodes)
        {
            using (var scope = context.GetNestedScope())
            {
                // @parent is written through context.Scope and holds the This of
                // context.Scope.Parent, and only when that is non-null.
                var parentObj = context.Scope.Parent?.This;

                if (parentObj != null)
                    context.Scope["@parent"] = parentObj;

                scope.This = value;
                scope["this"] = value;

                ProcessNodes(nodes);
            }
        }

        // .with
        internal void ProcessWithBlock(BlockNode block)
        {
            var value = EvaluateExpression(block.Attributes[0]);
            RenderValueScope(value, block.Children);
        }

        public object EvaluateExpression(Node expression)
        {
            counter++;

            // The check is outside the try, so the exception leaves this call; an enclosing
            // EvaluateExpression or ProcessBlock still catches it.
            if (counter > 1_000_000)
                throw new Exception("May not evaulate more than 1_000_000 expressions per invocation");

            current = expression;

            // Every exception below, including the TemplateRuntimeExceptions thrown here, goes to
            // HandleError and becomes a null result, so callers see null instead of an exception.
            try
            {
                switch (expression)
                {
                    case LiteralExpression x:
                        return x.Value;

                    case IdentifierName x:
                        var token    = x.Token;
                        var variable = token.Text;

                        // Identifiers resolve by their token text against the current scope.
                        return context.Scope.GetValue(variable);

                    // Three lookups run in order: a property accessor on the runtime type, then a
                    // string-keyed read-only dictionary, then a dictionary accessor for other
                    // enumerables. A null target throws at GetType and ends up as null through the
                    // catch.
                    case MemberAccessExpression x:
                        var exp = EvaluateExpression(x.Expression);
                        var instanceType = exp.GetType();

                        var accessor = PropertyAccessorFactory.Get(instanceType, x.MemberName);

                        // case 1: instance property accessor call
                        if (accessor.IsDefined)
                        {
                            var result = accessor.GetValue(exp);

                            // A property holding a Node is evaluated again, so a stored identifier
                            // resolves against the current scope.
                            if (result is Node node)
                                return EvaluateExpression(node); // result could also be an identifier

                            return result;
                        }

                        // case 2: instance dict accessor call
                        if (exp is IReadOnlyDictionary<string, object> dict
                            && dict.TryGetValue(x.MemberName, out var propertyValue))
                        {
                            // Only literal nodes stored in the dictionary are unwrapped; other
                            // values are returned as they are.
                            if (propertyValue is LiteralExpression literal)
                                return EvaluateExpression(literal);

                            return propertyValue;
                        }

                        // case 3: static dict accessor call
                        if (exp is IEnumerable)
                        {
                            var dictionaryAccessor = DictionaryAccessor.Get(instanceType);

                            if (dictionaryAccessor.IsDefined)
                            {
                                var (ok, result) = dictionaryAccessor.Invoke(exp, x.MemberName);

                                if (ok) 
                                    return result;
                            }
                        }

                        // A missing member gives Undefined rather than null; equality tells the
                        // two apart.
                        return default(Undefined);

                    case MethodCallExpression x: // user.firstName()
                        var callObj  = EvaluateExpression(x.CallObject);
                        var callArgs = new ArgumentList(EvalNamedArguments(x.Arguments));

                        // The binding is chosen by the target's runtime type, the method name and
                        // the runtime types of the evaluated arguments; no match gives Undefined.
                        var binding = MethodBindingFactory.Get(callObj.GetType(), x.Name, callArgs.GetTypes());

                        if (binding != null)
                            return binding.Value.Invoke(callObj, in callArgs);

                        return default(Undefined);

                    case MethodCall x:
                        // Global functions come from context.Functions; an unknown name throws,
                        // which the catch turns into null plus a Debug marker.
                        if (!context.Functions.TryGet(x.Name, out var function))
                            throw new TemplateRuntimeException($"Function '{x.Name}' is not defined.", expression);

                        var arguments = EvalNamedArguments(x.Arguments);

                        return function(context, arguments);

                    // Each part is evaluated and appended with StringBuilder.Append(object), which
                    // appends nothing for null. The pooled builder is returned when the string is
                    // extracted.
                    case InterpolatedStringExpression x:
                        var stringBuilder = StringBuilderCache.Acquire();

                        foreach (var part in x.Expressions)
                            stringBuilder.Append(EvaluateExpression(part));

                        return StringBuilderCache.ExtractAndRelease(stringBuilder);

                    case BinaryExpression x:
                        return EvalBinaryExpression(x);

                    case UnaryExpression x:
                        return EvalUnaryExpression(x);

                    case ArrayAccessExpression x:
                        return EvalArrayAccess(x);

                    default:
                        throw new TemplateRuntimeException($"Unexpected expression: " + expression.Kind, expression);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return null;
            }
        }

        /// <summary>
        /// Arrays take an integer index; any other object is indexed through its get_Item method,
        /// picked by the index's runtime type, such as a string key on a Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        private object EvalArrayAccess(ArrayAccessExpression arrayAccess)
        {
            object arrayObj = EvaluateExpression(arrayAccess.Expression);
            object indexObj = EvaluateExpression(arrayAccess.Index);

            if (arrayObj is Array arr)
            {
                // A boxed int, or a whole Number from arithmetic, is accepted; a long or double
                // index is rejected even when it holds a whole value.
                if (indexObj is Number n && n.Value % 1 == 0)
                    indexObj = n.ToInt32();

                if (indexObj is int index)
                {
                    return arr.GetValue(index);
                }
                else
                {
                    throw new TemplateRuntimeException("Array index must be an integer.", arrayAccess);
                }
            }

            var binding = MethodBindingFactory.Get(arrayObj.GetType(), "get_Item", new[] { indexObj.GetType() });

            // An object with no matching indexer gives null, not Undefined as a missing member
            // does.
            if (binding == null)
                return null;

            return binding.Value.Invoke(arrayObj, new[] { indexObj });
        }

        /// <summary>
        /// A null list gives an empty array. Otherwise order is kept and each entry keeps the
        /// argument's Name even when it is null.
        /// </summary>
        private KeyValuePair<string, object>[] EvalNamedArguments(ArgumentNode[] args)
        {
            if (args == null)
                return Array.Empty<KeyValuePair<string, object>>();

            var namedArgs = new KeyValuePair<string, object>[args.Length];

            for (int i = 0; i < namedArgs.Length; i++)
            {
                namedArgs[i] = new KeyValuePair<string, object>(args[i].Name, EvaluateExpression(args[i].Value));
            }

            return namedArgs;
        }

        private object EvalBinaryExpression(BinaryExpression exp)
        {
            switch (exp.Operator.Kind)
            {
                // Falls back to the right side whenever Truthy.Check rejects the left, not only
                // when the left is null.
                case TokenKind.QuestionQuestionToken:
                    var left = EvaluateExpression(exp.Left);

                    if (Truthy.Check(left))
                        return left;

                    return EvaluateExpression(exp.Right);

                // Arithmetic wraps both sides in Number and returns a Number; both sides are
                // always evaluated.
                case TokenKind.OperatorPlus:
                    return new Number(EvaluateExpression(exp.Left)) + new Number(EvaluateExpression(exp.Right));

                case TokenKind.OperatorMultiply:
                    return new Number(EvaluateExpression(exp.Left)) * new Number(EvaluateExpression(exp.Right));

                case TokenKind.OperatorMinus:
                    return new Number(EvaluateExpression(exp.Left)) - new Number(EvaluateExpression(exp.Right));

                case TokenKind.OperatorDivide:
                    return new Number(EvaluateExpression(exp.Left)) / new Number(EvaluateExpression(exp.Right));

                case TokenKind.OperatorModulus:
                    return new Number(EvaluateExpression(exp.Left)) % new Number(EvaluateExpression(exp.Right));

                // && and || short-circuit and always return a bool, never an operand value.
                case TokenKind.OperatorAnd:
                    if (Truthy.Check(EvaluateExpression(exp.Left)) == false)
                        return false;

                    return Truthy.Check(EvaluateExpression(exp.Right));

                case TokenKind.OperatorOr:
                    if (Truthy.Check(EvaluateExpression(exp.Left)))
                        return true;

                    return Truthy.Check(EvaluateExpression(exp.Right));

                case TokenKind.OperatorEquals:
                    return EvalBinaryAreEqualExpression(exp);

                case TokenKind.OperatorNotEquals:
                    return !EvalBinaryAreEqualExpression(exp);

                // Comparisons convert both sides to Number and compare their Value fields.
                case TokenKind.OperatorGreaterThan:
                    var (num1, num2) = (new Number(EvaluateExpression(exp.Left)),
                                        new Number(EvaluateExpression(exp.Right)));

                    return num1.Value > num2.Value;

                case TokenKind.OperatorGreaterThanOrEquals:
                    (num1, num2) = (new Number(EvaluateExpression(exp.Left)),
                                    new Number(EvaluateExpression(exp.Right)));

                    return num1.Value >= num2.Value;

                case TokenKind.OperatorLessThan:
                    (num1, num2) = (new Number(EvaluateExpression(exp.Left)),
                                    new Number(EvaluateExpression(exp.Right)));

                    return num1.Value < num2.Value;

                case TokenKind.OperatorLessThanOrEquals:
                    (num1, num2) = (new Number(EvaluateExpression(exp.Left)),
                                    new Number(EvaluateExpression(exp.Right)));

                    return num1.Value <= num2.Value;

                default:
                    throw new TemplateRuntimeException($"Unexpected binary operator: '{exp.Operator}'.", exp);
            }
        }

        /// <summary>
        /// Null equals only null and Undefined only Undefined. After that the right operand's type
        /// picks the rule, so a string on the left facing a non-string right falls through to
        /// Equals.
        /// </summary>
        private bool EvalBinaryAreEqualExpression(BinaryExpression exp)
        {
            var left  = EvaluateExpression(exp.Left);
            var right = EvaluateExpression(exp.Right);

            if (left == null)
                return right == null;

            if (left is Undefined)
                return right is Undefined;

            switch (right)
            {
                // A string on the right compares case-insensitively against left.ToString(), so 5
                // == "5" and "Abc" == "abc" are both true.
                case string str:
                    return string.Equals(left.ToString(),
                                  str, StringComparison.OrdinalIgnoreCase);
            }

            // A numeric left operand compares by text, so int 1 and long 1 are equal even though
            // their Equals would differ.
            if (ReflectionHelper.IsNumber(Type.GetTypeCode(left.GetType())))
            {
                // untype these values
                return right != null && left.ToString() == right.ToString();
            }

            return left.Equals(right);
        }

        /// <summary>
        /// Only ! is supported; it negates the operand's truthiness.
        /// </summary>
        private bool EvalUnaryExpression(UnaryExpression exp)
        {
            if (exp.Operator.Kind == TokenKind.OperatorNot)
            {
                return !Truthy.Check(EvaluateExpression(exp.Operand));
            }

            throw new TemplateRuntimeException($"Unexpected unary operator. Was {exp.Operator}.", exp);
        }

        /// <summary>
        /// Disposes the context passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// The message names the missing argument either by name or by position.
    /// </summary>
    public sealed class ArgumentMissingException : Exception
    {
        public ArgumentMissingException(string argName) : 
            base("Required argument '" + argName + "' was not provided.")
        { }

        public ArgumentMissingException(int argPosition) :
            base($"Required argument[{argPosition}] was not provided.")
        { }
    }

    /// <summary>
    /// Keeps the name of the function that failed next to the message.
    /// </summary>
    public sealed class CallException : Exception
    {
        public CallException(string functionName, string message) : base(message)
        {
            this.FunctionName = functionName;
        }

        public string FunctionName { get; }
    }

    /// <summary>
    /// Carries the node being processed, which lets an error be tied to its place in the template.
    /// </summary>
    public class TemplateRuntimeException : Exception
    {
        public TemplateRuntimeException(string message, Node node) : base(message)
        {
            this.Node = node;
        }

        public Node Node { get; }
    }
}
