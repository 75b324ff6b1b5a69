/*
 * Builds public URLs and HTML tags for static assets. AssetManager holds a base URI and an
 * optional base path. Get strips leading slashes from a name and returns an AssetInfo value that
 * pairs the manager with that name. AssetInfo recomputes its URL and tag on every access.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Html;

namespace Carbon.Templating
{
	public readonly struct AssetInfo
	{
		private readonly AssetManager manager;
		private readonly string name;

		public AssetInfo(AssetManager manager, string name)
		{
			this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
			this.name = name ?? throw new ArgumentNullException(nameof(name));
		}

		public string Url
		{
			get
			{
				// Joins base URI, optional base path and name with slashes: base "base", path
				// "v1", name "css/app.css" gives "base/v1/css/app.css"; a null path gives
				// "base/css/app.css".
				var sb = new StringBuilder(manager.BaseUri.Length + manager.BaseUri.Length + this.name.Length + 2);

				sb.Append(manager.BaseUri);

				if (manager.BasePath != null)
				{
					sb.Append("/");
					sb.Append(manager.BasePath);
				}

				sb.Append("/");
				sb.Append(name);

				return sb.ToString();
			}
		}

		public string Format => Path.GetExtension(this.name).Substring(1);

		/// <summary>
		/// The tag is chosen by the extension with case-sensitive matching, so "app.CSS" or any
		/// other extension yields null.
		/// </summary>
		public IHtmlContent Tag
		{
			get
			{
				switch (Format)
				{
					case "css":
						return new HtmlString($"<link rel=\"stylesheet\" href=\"{Url}\" />");

					case "js":
						return new HtmlString($"<script src=\"{Url}\"></script>");

					case "ico":
						return new HtmlString($"<link rel=\"shortcut icon\" href=\"{Url}\" type=\"image/x-icon\" />");
				}

				return null;
			}
		}

		public override string ToString() => this.Url;
	}

	public sealed class AssetManager
	{
		public AssetManager(string baseUri, string basePath)
		{
			this.BaseUri = baseUri;
			this.BasePath = basePath;
		}

		public string BaseUri { get; }

		public string BasePath { get; }

		public AssetInfo Get(string name)
		{
			// TrimStart removes every leading slash, so "//js/app.js" becomes "js/app.js".
			if (name.StartsWith('/'))
				name = name.TrimStart('/');

			return new AssetInfo(this, name);
		}
	}
}
