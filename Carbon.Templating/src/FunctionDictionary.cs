/*
 * Maps function names to delegates that receive the template context and the evaluated arguments
 * as name/value pairs and return the call's result, starting with a set of built-in functions.
 */
using System;
using System.Collections.Generic;

namespace Carbon.Templating
{
    /// <summary>
    /// The functions templates call by name, as in {toUpperCase(name)}; a new dictionary holds the
    /// built-in ones.
    /// </summary>
    public class FunctionDictionary : Dictionary<string, Func<TemplateContext, KeyValuePair<string, object>[], object>>
    {
        /// <summary>
        /// Add throws on a key already present, so replacing a built-in afterwards needs the
        /// indexer rather than Add; lookups use the default string comparer, so names are
        /// case-sensitive.
        /// </summary>
        public FunctionDictionary()
        {
            Add("render"     , DefaultFunctions.Render);
            Add("truncate"   , DefaultFunctions.Truncate);
            Add("toLowerCase", DefaultFunctions.ToLowerCase);
            Add("toUpperCase", DefaultFunctions.ToUpperCase);
            Add("toTitleCase", DefaultFunctions.ToTitleCase);
            Add("split"      , DefaultFunctions.Split);
            Add("count"      , DefaultFunctions.FuncCount);
            Add("take"       , DefaultFunctions.FuncTake);
            Add("skip"       , DefaultFunctions.Skip);
            Add("range"      , DefaultFunctions.Range);
            Add("html"       , DefaultFunctions.Html);
            Add("join"       , DefaultFunctions.Join);
            Add("iif"        , DefaultFunctions.Iif);
            Add("if"         , DefaultFunctions.If);
            Add("format"     , DefaultFunctions.Format);
            Add("encodeUri"  , DefaultFunctions.EncodeUri);
            Add("toInt32"    , DefaultFunctions.ToI32);
            Add("toInt64"    , DefaultFunctions.ToI64);
            Add("toFloat64"  , DefaultFunctions.ToF64);
            Add("toFloat32"  , DefaultFunctions.ToF32);
            Add("min"        , DefaultFunctions.Min);
            Add("max"        , DefaultFunctions.Max);
        }

        /// <summary>
        /// Behaves as TryGetValue: false and a null delegate when the name is not registered.
        /// </summary>
        public bool TryGet(string name, out Func<TemplateContext, KeyValuePair<string, object>[], object> function)
        {
            return TryGetValue(name, out function);
        }
    }
}
