/*
 * Tests the template language from text to output. Render parses the text and renders it into a
 * StringWriter against Data() with the extended functions, which is how the app renders. The tests
 * cover expressions, blocks, elements and attributes, includes, C# components and the built-in
 * functions. In Debug mode, errors in functions come out as text. The last tests check argument
 * counts and the message and position of each kind of syntax error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Carbon.Templating;
using Carbon.Templating.Ast;
using Carbon.Templating.Parsing;
using Xunit;

namespace Transporter.Tests
{
    public class TemplatingLanguageTests
    {
        /// <summary>
        /// Templates reach members regardless of case, so {user.name}, {user.NAME} and
        /// {user.greet('Bo')} all work against these C# names.
        /// </summary>
        public sealed class User
        {
            public string Name { get; set; } = "Ann";
            public List<string> Tags { get; } = new List<string> { "a", "b", "c" };
            public string Greet(string other) => "Hi " + other + ", I am " + Name;
        }

        public sealed class Post
        {
            public string Title { get; set; }
        }

        /// <summary>
        /// Every call builds a new dictionary, so a test that adds an entry, as the asset test
        /// does, leaves the others unchanged.
        /// </summary>
        internal static Dictionary<string, object> Data() => new Dictionary<string, object> {
            ["name"]  = "Ann <b>",
            ["n"]     = 5,
            ["user"]  = new User(),
            ["dict"]  = new Dictionary<string, object> { ["key"] = "v" },
            ["items"] = new[] { "x", "y", "z" },
            ["ids"]   = new[] { 10, 20, 30 },
            ["empty"] = new string[0],
            ["posts"] = new List<Post> { new Post { Title = "one" }, new Post { Title = "two" } },
        };

        // As webview.cs renders: a context over the data, the extended functions, a StringWriter.
        internal static string Render(string text, Dictionary<string, object> data = null, System.Action<TemplateContext> setup = null, ComponentDictionary components = null)
        {
            var template = Template.Parse(text);

            using (var writer = new StringWriter())
            {
                // The overload that takes components is used only when a test passes some.
                var context = components == null
                    ? new TemplateContext(template, data ?? Data(), ExtendedFunctionDictionary.Instance, writer)
                    : new TemplateContext(template, data ?? Data(), ExtendedFunctionDictionary.Instance, components, writer);

                // setup runs before rendering, so it can register views, set a materializer or
                // turn on Debug.
                setup?.Invoke(context);
                template.Render(context);

                return writer.ToString();
            }
        }

        /// <summary>
        /// Each row pairs template text with its output over Data(). {7 / 2} gives 3.5, so division
        /// is not integer division. {0.1 + 0.2} gives 0.3 and {2.50 * 2} gives 5, with no binary
        /// noise or trailing zeros. {n == '5'} and {'ABC' == 'abc'} are both True, so equality
        /// converts types and ignores case. {0 ?? 'zero'} keeps 0, while a missing value and the
        /// empty array both fall through to 1. {user.tags[n - 4]} is tags[1], which is b. A doubled
        /// brace, a brace followed by a space, and a bare &lt; all stay literal text.
        /// </summary>
        [Theory]
        // text and encoded expressions
        [InlineData("Hello {name}!", "Hello Ann &lt;b&gt;!")]
        [InlineData("{{ a }} { b } a < b <!doctype html>", "{{ a }} { b } a < b <!doctype html>")]
        [InlineData("{\"say \"\"{n}\"\"\"}", "say &quot;5&quot;")]
        // member, method and index access
        [InlineData("{user.name}|{user.NAME}|{user.missing}|{missing.x}", "Ann|Ann||")]
        [InlineData("{user.greet('Bo')}", "Hi Bo, I am Ann")]
        [InlineData("{user.tags[1]}{items[2]}{dict.key}{dict['key']}{user.tags[n - 4]}{ids[n - 4]}", "bzvvb20")]
        // arithmetic, comparison, logic and ??
        [InlineData("{1 + 2 * 3} {(1 + 2) * 3} {7 / 2} {7 % 4} {n - 1}", "7 9 3.5 3 4")]
        [InlineData("{0.1 + 0.2} {2.50 * 2}", "0.3 5")]
        [InlineData("{n > 4} {n >= 6} {n < 6} {n <= 4}", "True False True False")]
        [InlineData("{n == '5'} {'ABC' == 'abc'} {1 == 1.0} {n == 6} {n != 6} {missing == missing}", "True True True False True True")]
        [InlineData("{!empty && n} {empty || missing} {1 + 1 == 2 && 2 > 1}", "True False True")]
        [InlineData("{missing ?? 'none'} {n ?? 'none'} {0 ?? 'zero'} {missing ?? empty ?? 1}", "none 5 zero 1")]
        // blocks
        [InlineData("{#if n > 3}big{/if}{#if empty}no{/if}{#unless empty}none{/unless}{#unless n}x{/unless}", "bignone")]
        [InlineData("{#for x in items}{@index}{x}{#if @first}F{/if}{#if @last}L{/if},{/for}", "0xF,1y,2zL,")]
        [InlineData("{#for items}{this}{/for} {#for posts}{title};{/for}", "xyz one;two;")]
        [InlineData("{#with user}{name} {tags[0]}{/with}", "Ann a")]
        [InlineData("{#user}{name}{/user}{#items}{this}{/items}{#missing}x{/missing}", "Annxyz")]
        // elements and attributes
        [InlineData("<a href=\"/u/{user.name}?q={name}\" title='x' data-id=\"1\" disabled>t</a>", "<a href=\"/u/Ann?q=Ann &lt;b&gt;\" title=\"x\" data-id=\"1\" disabled>t</a>")]
        [InlineData("<div {#if n}class=\"on\"{/if}{#if empty}hidden{/if} id={n}>x</div>", "<div class=\"on\" id=\"5\">x</div>")]
        [InlineData("<svg xmlns:xlink=\"l\"><br/><img src=\"a.png\"><p>x</p></p></svg>", "<svg xmlns:xlink=\"l\"><br/><img src=\"a.png\"><p>x</p></p></svg>")]
        [InlineData("<button(isOpen: true, ariaLabel: \"Close {name}\", hidden: false, data: {id: n, none: empty})>x</button>",
                    "<button is-open aria-label=\"Close Ann &lt;b&gt;\" data-id=\"5\">x</button>")]
        public void Renders(string text, string expected)
        {
            // For blocks, @index counts from 0, and {#for posts} makes each item the scope for
            // {title}. {#user} renders once with user as scope, {#items} loops, and {#missing}
            // renders nothing. For attributes, title='x' and id={n} come out double-quoted. In the
            // button's argument list, camelCase names become dashed names; true gives a bare
            // attribute, while false and the empty array drop theirs. The nested data object
            // expands into data-id. A <img> left unclosed and a stray </p> pass through as
            // written.
            Assert.Equal(expected, Render(text));
        }

        [Fact]
        public void MatchedTagsAreBalancedAndHoldTheirChildren()
        {
            // The <li> is never closed, so it is not balanced and holds no children; a and <br>
            // become siblings of it under <ul>.
            var nodes = Template.Parse("<ul><li>a<br></ul></p>").Nodes;

            var ul = Assert.IsType<ElementNode>(nodes[0]);
            Assert.True(ul.IsBalanced);
            // Children print as the element name or the text content, giving li, a, br.
            Assert.Equal(new[] { "li", "a", "br" }, ul.Children.Select(c => c is ElementNode e ? e.Name : ((TextNode)c).Content));
            Assert.False(((ElementNode)ul.Children[0]).IsBalanced);

            // The stray </p> after </ul> stays a closing-tag node of its own, matched to nothing.
            var p = Assert.IsType<ElementNode>(nodes[1]);
            Assert.True(p.IsClosing);
            Assert.False(p.IsBalanced);
        }

        [Fact]
        public void IncludesAViewByNameWithArguments()
        {
            // Argument values are evaluated in the caller's scope, so n: n + 1 gives 6 inside the
            // view.
            var output = Render("[{> \"content\" who: name, n: n + 1}]{who}", setup: context =>
                context.Views.Add("content", Template.Parse("hi {who} {n}")));

            // arguments live in the include's own scope
            Assert.Equal("[hi Ann &lt;b&gt; 6]", output);
        }

        public sealed class Badge : ITemplateComponent
        {
            public void Render(ComponentContext context)
            {
                // Single throws unless there is exactly one argument named "text". Its value is
                // written without encoding.
                var text = context.Arguments.Items.Single(a => a.Key == "text").Value;

                context.Output.Write("<b title=\"" + text + "\">");
                // The children render through the same evaluator, so {n} inside them sees the
                // caller's data.
                context.Evaluator.ProcessNodes(context.Element.Children);
                context.Output.Write("</b>");
            }
        }

        [Fact]
        public void RendersCSharpComponentsWithArgumentsAndChildren()
        {
            var components = new ComponentDictionary { ["Badge"] = new Badge() };

            // The ui: prefix resolves to the same component, and the self-closing form gives it no
            // children.
            Assert.Equal("<b title=\"Ann\">in 5</b>|<b title=\"x\"></b>",
                Render("<Badge(text: user.name)>in {n}</Badge>|<ui:Badge(text: 'x')/>", components: components));
        }

        [Theory]
        [InlineData("toLowerCase('AbC')", "abc")]
        [InlineData("toUpperCase('abc')", "ABC")]
        [InlineData("toTitleCase('hello world')", "Hello World")]
        [InlineData("truncate('abcdef', 3)", "abc&#x2026;")]
        [InlineData("split('a,b', ',')[1]", "b")]
        [InlineData("count(items)", "3")]
        [InlineData("join(take(ids, 2), ',')", "10,20")]
        [InlineData("join(skip(range(1, 5), 3), ',')", "4,5")]
        [InlineData("join(range(1, 3), ',')", "1,2,3")]
        [InlineData("html('<i>x</i>')", "<i>x</i>")]
        [InlineData("iif(n > 3, 'a', 'b')", "a")]
        [InlineData("if(empty, 'x')", "")]
        [InlineData("format(n, 'D3')", "005")]
        [InlineData("encodeUri('a b&c')", "a%20b%26c")]
        [InlineData("toInt32(7 / 2)", "4")]
        [InlineData("toInt64(n)", "5")]
        [InlineData("toFloat64(0.5)", "0.5")]
        [InlineData("toFloat32(n)", "5")]
        [InlineData("min(3, 1, 2)", "1")]
        [InlineData("max(3, 1, 2)", "3")]
        [InlineData("nothing(1)", "[ERROR (Function 'nothing' is not defined.)]")]
        public void CallsBuiltInFunctions(string call, string expected)
        {
            // With Debug on, a failing call renders as "[ERROR (...)]" text. Worked cases:
            // toInt32(7 / 2) turns 3.5 into 4; truncate keeps 3 characters and appends an encoded
            // ellipsis; format uses .NET format strings, so D3 pads 5 to 005.
            Assert.Equal(expected, Render("{" + call + "}", setup: c => c.Debug = true));
        }

        [Theory]
        [InlineData("toLowerCase", 1)]
        [InlineData("split", 2)]
        [InlineData("take", 2)]
        [InlineData("skip", 2)]
        [InlineData("range", 2)]
        [InlineData("html", 1)]
        [InlineData("join", 2)]
        [InlineData("iif", 3)]
        [InlineData("if", 2)]
        [InlineData("toInt32", 1)]
        [InlineData("toInt64", 1)]
        [InlineData("toFloat64", 1)]
        [InlineData("toFloat32", 1)]
        public void FunctionsCheckTheirArgumentCount(string function, int count)
        {
            // One argument too many: for a count of 2, the call is f(1, 1, 1) and the message
            // reads "Expected 2 args. 3 provided."
            var args = string.Join(", ", Enumerable.Repeat("1", count + 1));

            Assert.Equal($"[ERROR (Expected {count} args. {count + 1} provided.)]", Render("{" + function + "(" + args + ")}", setup: c => c.Debug = true));
        }

        [Theory]
        [InlineData("ab{#if n}open", typeof(ParseException), "Missing {/if}", 13)]
        [InlineData("{#if n}a{/for}", typeof(ParseException), "Expected {/if}, found {/for}", 10)]
        [InlineData("a{/if}", typeof(ParseException), "Unexpected {/if}", 3)]
        [InlineData("{#if}x{/if}", typeof(ParseException), "{#if} needs an expression", 4)]
        [InlineData("{a +}", typeof(ParseException), "Unexpected TemplateExpressionCloseToken", 5)]
        [InlineData("{a ? b}", typeof(UnexpectedCharacterException), "Unexpected character '?'", 3)]
        [InlineData("{f(1 2)}", typeof(UnexpectedTokenException), "Expected CommaToken", 6)]
        [InlineData("<a href=x>", typeof(UnexpectedTokenException), "Expected QuotesToken", 9)]
        [InlineData("{'abc}", typeof(UnexpectedTokenException), "Expected QuotesCloseToken", 6)]
        [InlineData("{1.2.3}", typeof(ParseException), "Invalid number '1.2.3'", 6)]
        public void BadSyntaxRaisesParseExceptionWithPosition(string text, System.Type type, string message, int position)
        {
            // Assert.Throws matches the exact type. Every type listed is also cast to
            // ParseException, so each derives from it and carries a Position.
            var ex = Assert.Throws(type, () => Template.Parse(text));

            Assert.StartsWith(message, ex.Message);
            // "ab{#if n}open" is 13 characters long, and the missing {/if} is reported at 13, the
            // end of the text.
            Assert.Equal(position, ((ParseException)ex).Position);
            Assert.EndsWith("at position " + position, ex.Message);
        }
    }
}
