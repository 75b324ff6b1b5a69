/*
 * Tests the templating parts that reach outside one template. Views are included through
 * TemplateMaterializer over an in-memory Zio file system, and components load from /components.
 * Further tests cover LRUCache's eviction order, asset functions that read an AssetManager stored
 * under the "assets" data key, and TemplateCache, which keeps one parsed template per file until
 * the file changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Templating;
using Xunit;
using Zio;
using Zio.FileSystems;

namespace Transporter.Tests
{
    public class TemplatingFileTests
    {
        /// <summary>
        /// Takes path and text in alternating pairs. The parent folder of each path is created
        /// first, so that the text can be written into it.
        /// </summary>
        private static MemoryFileSystem Files(params string[] pathsAndTexts)
        {
            var fs = new MemoryFileSystem();

            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var path = (UPath)pathsAndTexts[i];
                fs.CreateDirectory(path.GetDirectory());
                fs.WriteAllText(path, pathsAndTexts[i + 1]);
            }

            return fs;
        }

        [Fact]
        public void ShellRendersTheContentViewWhoseIncludesResolveInItsFolder()
        {
            var fs = Files(
                "/shell.tpl",        "<html>{> \"content\"}</html>",
                "/views/home.tpl",   "{> \"item\" label: \"A\"}|{> \"/shared/nav\"}|{> \"missing\"}",
                "/views/item.tpl",   "item {label}",
                "/shared/nav.tpl",   "nav {> \"links\"}",
                "/shared/links.tpl", "links");

            // as webview.cs Render(): the page's Path is relative, as UI.GetTemplate sets it
            var shell = Template.Parse(fs.ReadAllText("/shell.tpl"));
            // Setting Path tells the materializer which folder the template's relative include
            // names resolve against.
            shell.Path = "shell.tpl";
            var home = Template.Parse(fs.ReadAllText("/views/home.tpl"));
            home.Path = "views/home.tpl";

            string output;
            using (var writer = new StringWriter())
            {
                // "content" is registered in Views, so the shell's include finds this view by name
                // instead of looking for a file.
                var context = new TemplateContext(shell, new Dictionary<string, object>(), ExtendedFunctionDictionary.Instance, writer);
                context.Views.Add("content", home);
                context.Materializer = new TemplateMaterializer(fs);
                shell.Render(context);
                output = writer.ToString();
            }

            // "item" resolves next to home as /views/item.tpl, with label A. "/shared/nav" is
            // absolute, and nav's own "links" then resolves in /shared, not in /views. An unknown
            // name renders "missing : not found" instead of throwing.
            Assert.Equal("<html>item A|nav links|missing : not found</html>", output);
        }

        [Fact]
        public void TheCacheEvictsTheLeastRecentlyUsedKey()
        {
            // The cache holds at most two keys.
            var cache = new LRUCache<string, int>(2);
            cache.TryAdd("a", 1);
            cache.TryAdd("b", 2);
            // Reading "a" makes it the most recently used entry, so adding "c" evicts "b" instead.
            cache.TryGetValue("a", out _);

            cache.TryAdd("c", 3);

            Assert.True(cache.TryGetValue("a", out _));
            Assert.False(cache.TryGetValue("b", out _));
            Assert.True(cache.TryGetValue("c", out _));
        }

        [Fact]
        public void MaterializerFindsAbsoluteAndRelativeNames()
        {
            var materializer = new TemplateMaterializer(Files("/views/home.tpl", "home", "/views/part.tpl", "part"));

            // The name gets ".tpl" appended, and the template found keeps its absolute path.
            Assert.True(materializer.TryGet("/views/home", out var home));
            Assert.Equal("/views/home.tpl", home.Path);
            // Given a base template, a relative name resolves in that template's folder.
            Assert.True(materializer.TryGet("part", home, out var part));
            Assert.Equal("/views/part.tpl", part.Path);
            // Without a base template, "part" is not found, even though /views/part.tpl exists.
            Assert.False(materializer.TryGet("part", out _));
        }

        [Fact]
        public void RendersTemplateComponentsFromTheComponentsFolder()
        {
            var fs = Files("/components/Card.tpl", "<div class=\"card\"><h1>{title}</h1>{render(@children)}</div>");

            // The Card tag loads /components/Card.tpl. Its title argument is evaluated against the
            // outer data, and @children renders the inner <p> with that data too, giving 5.
            var output = TemplatingLanguageTests.Render("<Card(title: user.name)><p>{n}</p></Card>",
                setup: context => context.Materializer = new TemplateMaterializer(fs));

            Assert.Equal("<div class=\"card\"><h1>Ann</h1><p>5</p></div>", output);
        }

        [Fact]
        public void AssetFunctionsUseTheAssetManagerInTheData()
        {
            var data = TemplatingLanguageTests.Data();
            data["assets"] = new AssetManager("http://localhost:11235", null);

            // Each function joins the path to the base URL with one slash, whether or not the path
            // starts with one.
            Assert.Equal("<script src=\"http://localhost:11235/js/app.js\"></script>"
                       + "<link rel=\"stylesheet\" href=\"http://localhost:11235/css/app.css\" />"
                       + "http://localhost:11235/img/a.png",
                TemplatingLanguageTests.Render("{script('js/app.js')}{style('/css/app.css')}{asset('img/a.png')}", data));

            // Without an "assets" entry in the data, the function renders this message as text
            // instead of throwing.
            Assert.Equal("IAssetManager not registered", TemplatingLanguageTests.Render("{script('js/app.js')}"));
        }

        [Fact]
        public void TemplateCacheReturnsTheSameTemplateUntilTheFileChanges()
        {
            var dir = Directory.CreateTempSubdirectory("tpl");
            try
            {
                var file = new FileInfo(Path.Combine(dir.FullName, "page.tpl"));
                File.WriteAllText(file.FullName, "one");

                var cache = new TemplateCache();
                var first = cache.GetOrAdd(file);

                // A new FileInfo for the same path gets the same instance, so the cache is keyed
                // by path and not by the FileInfo object.
                Assert.Same(first, cache.GetOrAdd(new FileInfo(file.FullName)));

                File.WriteAllText(file.FullName, "two");
                // Moving the write time a minute ahead makes the change show even when the file
                // system records both writes with the same time.
                File.SetLastWriteTimeUtc(file.FullName, DateTime.UtcNow.AddMinutes(1));

                var second = cache.GetOrAdd(new FileInfo(file.FullName));

                Assert.NotSame(first, second);
                // The second template was parsed from the new text, so its first node holds "two".
                Assert.Equal("two", ((Carbon.Templating.Ast.TextNode)second.Nodes[0]).Content);
            }
            finally
            {
                dir.Delete(true);
            }
        }
    }
}
