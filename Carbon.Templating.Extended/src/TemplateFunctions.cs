/*
 * Template functions that take an AssetManager stored under "assets" in the template scope and
 * turn the first argument into markup or a URL. Asset returns the bare URL. When no manager is
 * registered, each function returns a message string instead of throwing.
 */
using System.Collections.Generic;
using Carbon.Data;

namespace Carbon.Templating
{
	class TemplateFunctions
	{
		// @(style("css/app.css"))
		public static object Style(TemplateContext context, KeyValuePair<string, object>[] args)
		{
			if (context.Scope["assets"] is AssetManager manager)
			{
				// A non-string argument becomes null through the as cast.
				var name = args[0].Value as string;

				// The tag depends only on the file extension, so style("js/app.js") still yields a
				// script tag.
				return manager.Get(name).Tag;
			}

			return "IAssetManager not registered";
		}

		// @(script("js/app.js"))
		public static object Script(TemplateContext context, KeyValuePair<string, object>[] args)
		{
			if (context.Scope["assets"] is AssetManager manager)
			{
				var name = args[0].Value as string;

				return manager.Get(name).Tag;
			}

			return "IAssetManager not registered";
		}

		// @(asset("js/app.js"))
		public static object Asset(TemplateContext context, KeyValuePair<string, object>[] args)
		{
			if (context.Scope["assets"] is AssetManager manager)
			{
				var name = args[0].Value as string;

				return manager.Get(name).Url;
			}

			return "IAssetManager not registered";
		}
	}

}
