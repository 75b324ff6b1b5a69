/*
 * Loads and parses .tpl templates from a Zio file system. A name starting with "/" is looked up as
 * given plus ".tpl". Any other name is looked up under a working directory, which is taken from
 * the calling template's path up to its last slash. GetTemplate returns the first existing file,
 * parsed, or a failed ViewEngineResult listing the searched locations. TryGet reduces that result
 * to a bool and an out template.
 */
using Zio;

namespace Carbon.Templating
{
	public sealed class TemplateMaterializer : ITemplateMaterializer
	{
		readonly IFileSystem fileProvider;

		/// <summary>
		/// {0} is the view name and {1} the working directory, matching the argument order given to
		/// string.Format in GetTemplate.
		/// </summary>
		private static readonly string[] viewLocations = new[]{
			"/{1}/{0}.tpl",
		};

		private static readonly string[] viewLocationsAbsolute = new[]{
			"{0}.tpl"
		};

		public TemplateMaterializer(IFileSystem fileProvider)
		{
			this.fileProvider = fileProvider ?? throw new System.ArgumentNullException(nameof(fileProvider));
		}

		public bool TryGet(string name, out Template template)
		{
			// With an empty working directory, "page" formats to "//page.tpl", which resolves to
			// "/page.tpl".
			return TryGet(name, "", out template);
		}

		public bool TryGet(string viewName, string workingDirectory, out Template template)
		{
			// if path begins with "/" then it is an absolute path

			if (viewName == null)
			{
				throw new System.ArgumentNullException(nameof(viewName));
			}

			// An absolute name ignores the working directory: "/shared/nav" becomes
			// "/shared/nav.tpl".
			var result = IsAbsolutePath(viewName)
				? GetTemplate(viewLocationsAbsolute, viewName, workingDirectory)
				: GetTemplate(viewLocations, viewName, workingDirectory);

			template = result.Template;

			// On failure the template is null, because the failure result never sets Template.
			return result.Successful;
		}

		public bool TryGet(string name, Template caller, out Template template)
		{
			var workingDirectory ="";

			// A null caller or caller path leaves the working directory empty, so relative names
			// resolve from the root.
			if (caller?.Path != null)
			{
				workingDirectory = GetWorkingDirectory(caller.Path);
			}

			return TryGet(name, workingDirectory, out template);
		}

		ViewEngineResult GetTemplate(string[] formats, string name, string workingDirectory)
		{
			if (formats == null)
			{
				throw new System.ArgumentNullException(nameof(formats));
			}

			if (formats.Length == 0)
				throw new System.ArgumentException(nameof(formats));

			if (name == null)
			{
				throw new System.ArgumentNullException(nameof(name));
			}

			foreach (var format in formats)
			{
				// Paths are absolute in the file system and UPath drops doubled slashes: for name
				// "page" and working directory "docs/", "/{1}/{0}.tpl" becomes "/docs/page.tpl".
				var path = ((UPath)string.Format(format, name, workingDirectory)).FullName;

				var file = fileProvider.TryGetFileSystemEntry(path);

				// Both a missing entry and a non-existing file move on to the next format. Parse
				// errors are logged and rethrown rather than reported as a false result.
				if (file == null)
					continue;

				if (file.Exists)
				{
					try
					{
						var template = Template.Parse(fileProvider.ReadAllText(path));

						// Storing the path lets templates included from this one resolve relative
						// to its directory.
						template.Path = path;

						return new ViewEngineResult(template, path);
					}
					catch (System.Exception x)
					{
						System.Console.WriteLine("error getting template:" + x.Message);

						throw;
					}
				}
			}

			// The reported locations are formatted as looked up, before UPath drops doubled
			// slashes.
			return new ViewEngineResult(GetSearchLocations(formats, name, workingDirectory));
		}

		public static string GetWorkingDirectory(string path)
		{
			// "/docs/page.tpl" gives "/docs/". A path with no slash gives "", because LastIndexOf
			// returns -1.
			return path.Substring(0, path.LastIndexOf('/') + 1);
		}

		private string[] GetSearchLocations(string[] formats, string name, string workingDirectory)
		{
			var locations = new string[formats.Length];

			for (var i = 0; i < formats.Length; i++)
			{
				var searchedLocation = formats[i];

				locations[i] = string.Format(searchedLocation, name, workingDirectory);
			}

			return locations;
		}


		private static bool IsAbsolutePath(string name)
		{
			// An empty name counts as relative.
			return name.Length > 0 && name[0] == '/';
		}
	}

	/// <summary>
	/// A successful result carries the template and its path. A failed one carries only the
	/// searched locations.
	/// </summary>
	public class ViewEngineResult
	{
		public ViewEngineResult(
			Template template,
			string path)
		{
			Successful = true;
			Template = template;
			Path = path;
		}

		public ViewEngineResult(string[] searchedLocations)
		{
			Successful = false;
			SearchedLocations = searchedLocations;
		}

		public bool Successful { get; }

		public Template Template { get; }

		public string Path { get; }

		public string[] SearchedLocations { get; }
	}

}
