/*
 * Registers the asset template functions under the names script, style and asset, and exposes a
 * shared instance.
 */
namespace Carbon.Templating
{
	public sealed class ExtendedFunctionDictionary : FunctionDictionary
	{
		public static readonly ExtendedFunctionDictionary Instance = new ExtendedFunctionDictionary();

		public ExtendedFunctionDictionary()
		{
			Add("script"  , TemplateFunctions.Script);
			Add("style"   , TemplateFunctions.Style);
			Add("asset"   , TemplateFunctions.Asset);
		}
	}
}
