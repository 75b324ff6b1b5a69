/*
 * Implements the built-in template functions. Each receives the current context and the call's
 * arguments as key/value pairs, and reads only the values, by position. Functions that call
 * EnsureArgumentCount reject any other count with a CallException. The rest index the array
 * directly, so too few arguments raises IndexOutOfRangeException. Results are returned as plain
 * objects for the evaluator to use.
 */
using Carbon.Templating.Ast;
using Carbon.Templating.Internal;

using Microsoft.AspNetCore.Html;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;

namespace Carbon.Templating
{
    internal static class DefaultFunctions
    {
        private static void EnsureArgumentCount(string functionName, int count, KeyValuePair<string, object>[] args)
        {
            if (count != args.Length)
            {
                throw new CallException(functionName, $"Expected {count} args. {args.Length} provided.");
            }
        }

        /// <summary>
        /// Runs a node or node list through a fresh evaluator over the same context, so it writes
        /// straight to the context's output; any other value is ignored, and the function itself
        /// returns null.
        /// </summary>
        public static object Render(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var evaluator = new TemplateEvaluator(context);

            var value = args[0].Value;

            if (value is Node node)
            {
                evaluator.ProcessNode(node);
            }
            else if (value is IReadOnlyList<Node> nodes)
            {
                evaluator.ProcessNodes(nodes);
            }
            
            return null;
        }

        /// <summary>
        /// Example: ("Hello world", 5) returns "Hello…"; an optional third argument replaces the
        /// ellipsis. A null input returns null.
        /// </summary>
        public static object Truncate(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            if (args[0].Value is null)
            {
                return null;
            }

            var input = args[0].Value.ToString();
            var len   = new Number(args[1].Value).ToInt32(); // is length
            
            if (input.Length <= len)
            {
                return input;
            }

            var ellipsis = args.Length == 3 ? args[2].Value.ToString() : "…";

            return input.Substring(0, len) + ellipsis;
        }

        public static object ToLowerCase(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("toLowerCase", 1, args);

            return args[0].Value?.ToString().ToLower();
        }

        public static object Split(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("split", 2, args);

            // Only the first character of the separator is used, so ", " splits on the comma
            // alone.
            var splitChar = args[1].Value.ToString()[0];

            return args[0].Value.ToString().Split(splitChar);
        }

        public static object ToUpperCase(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            return args[0].Value?.ToString().ToUpper();
        }

        /// <summary>
        /// Only ICollection values can be counted; a lazy sequence, such as the result of take or
        /// skip, throws.
        /// </summary>
        public static object FuncCount(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            if (args[0].Value is ICollection collection)
            {
                return collection.Count;
            }

            throw new ArgumentException("arg[0] is not countable");
        }

        /// <summary>
        /// Returns a lazy sequence of at most count items.
        /// </summary>
        public static object FuncTake(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("take", 2, args);

            // value must be enumerable

            var value = (args[0].Value as IEnumerable)?.Cast<object>();
            // A first argument that is not enumerable becomes null, and Take then throws.
            var count = Convert.ToInt32(args[1].Value);

            return value.Take(count);
        }

        public static object Skip(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("skip", 2, args);

            // value must be enumerable

            var value = (args[0].Value as IEnumerable)?.Cast<object>();
            var count = Convert.ToInt32(args[1].Value);

            // Skips count items lazily, like take.
            return value.Skip(count);
        }

        /// <summary>
        /// Both ends are inclusive: range(1, 3) yields 1, 2, 3.
        /// </summary>
        public static object Range(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("range", 2, args);

            var from = Convert.ToInt32(args[0].Value);
            var to   = Convert.ToInt32(args[1].Value);

            if (from > to)
            {
                throw new ArgumentException("from must be less then to");
            }

            // For example, from 1 to 1000 gives 1000 and passes the check, while to 1001 gives
            // 1001 and throws.
            var count = to - from + 1;

            if (count > 1000)
            {
                throw new Exception("Must be less then 1000");
            }
            
            return Enumerable.Range(from, count);
        }

        public static object Html(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("html", 1, args);

            // Wrapping the text in HtmlString marks it as already HTML, so it is written without
            // encoding.
            return new HtmlString(args[0].Value?.ToString());
        }

        /// <summary>
        /// Null input yields an empty string, and a non-enumerable value throws a CallException.
        /// </summary>
        public static object Join(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("join", 2, args);

            var value = args[0].Value;

            if (value is null) return string.Empty;

            var separator = args[1].Value.ToString();

            var enumerator = (value as IEnumerable ?? throw new CallException("join", "args[0] must be a IEnumerable")).GetEnumerator();

            var builder = Caching.StringBuilderCache.Acquire();

            int counter = 0;

            while (enumerator.MoveNext())
            {
                if (counter > 0)
                {
                    builder.Append(separator);
                }

                builder.Append(enumerator.Current);

                counter++;

                // The count is checked after appending, so at most 10001 items are joined.
                if (counter > 10000)
                {
                    break;
                }
            }

            // Returns the joined string and hands the builder back to the cache for reuse.
            return Caching.StringBuilderCache.ExtractAndRelease(builder);
        }

        public static object Iif(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("iif", 3, args);

            // Truthy.Check decides which of the second and third values is returned, without
            // converting either.
            if (Truthy.Check(args[0].Value))
            {
                return args[1].Value;
            }

            return args[2].Value;
        }

        public static object If(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("if", 2, args);

            if (Truthy.Check(args[0].Value))
            {
                return args[1].Value;
            }

            // A false condition gives null instead of a fallback value.
            return null;
        }

        public static object Format(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var value  = args[0].Value;
            // The format is cast directly, so it must be a string or null.
            var format = (string)args[1].Value;
            
            // A formatter passed as the third argument takes precedence over the value's own
            // formatting.
            if (args.Length == 3 && args[2].Value is ICustomFormatter customFormatter)
            {
                return customFormatter.Format(format, value, null);
            }

            if(value is IFormattable formattable)
            {
                // A null provider makes the value format using the current culture.
                return formattable.ToString(format, null);
            }

            return value.ToString();
        }

        // Math

        /// <summary>
        /// Converts any numeric type to an Int32
        /// </summary>
        public static object ToI32(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("toInt32", 1, args);

            var input = args[0].Value;

            // Number values use their own conversion; anything else goes through Convert.
            if(input is Number number)
            {
                return number.ToInt32();
            }

            return Convert.ToInt32(args[0].Value);
        }

        public static object ToI64(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("toInt64", 1, args);

            var input = args[0].Value;

            if (input is Number number)
            {
                return number.ToInt64();
            }

            return Convert.ToInt64(args[0].Value);
        }

        public static object ToF64(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("toFloat64", 1, args);

            var input = args[0].Value;

            if (input is Number number)
            {
                return (double)number.Value;
            }

            return Convert.ToDouble(args[0].Value);
        }

        public static object ToF32(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            EnsureArgumentCount("toFloat32", 1, args);

            var input = args[0].Value;

            if (input is Number number)
            {
                return (float)number.Value;
            }

            return Convert.ToSingle(args[0].Value);
        }

        // URI

        public static object EncodeUri(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var input   = args[0].Value.ToString();

            return UrlEncoder.Default.Encode(input);
        }

        /// <summary>
        /// A fixed en-US culture, without user overrides, keeps title casing the same on any
        /// server.
        /// </summary>
        private static readonly TextInfo textInfo = new CultureInfo("en-US", false).TextInfo;

        public static object ToTitleCase(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var value = args[0].Value?.ToString();
            
            if (string.IsNullOrEmpty(value)) return value;

            // Capitalises the first letter of each word, e.g. "hello world" becomes "Hello World".
            return textInfo.ToTitleCase(value);
        }

        /// <summary>
        /// Each argument is wrapped in Number and compared by Value. The result is that Number, not
        /// the raw argument, and ties keep the earlier one: min(3, 1, 2) returns 1.
        /// </summary>
        public static object Min(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var min = new Number(args[0].Value);

            for (int i = 1; i < args.Length; i++)
            {
                var arg = new Number(args[i].Value);

                if (arg.Value < min.Value)
                {
                    min = arg;
                }
            }

            return min;
        }

        /// <summary>
        /// Mirrors Min, keeping the largest Value seen.
        /// </summary>
        public static object Max(TemplateContext context, KeyValuePair<string, object>[] args)
        {
            var max = new Number(args[0].Value);

            for (int i = 1; i < args.Length; i++)
            {
                var arg = new Number(args[i].Value);

                if (arg.Value > max.Value)
                {
                    max = arg;
                }
            }

            return max;
        }
    }
}
