/*
 * Starts the real program through ProgramRun and drives it as the page would, by typing JSON calls
 * on its standard input. Assertions read the printed page files and scripts, the files under the
 * temporary home, the test cloud's storage and mail, and the local web server. Most tests first
 * wait for the sign-in page and send changeStatus, because replies to the page are held until the
 * page reports that it is ready. The longer flows sign in with the mailed code, configure a
 * working directory and add a repository before the git and storage calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Transporter.Tests
{
    /// <summary>
    /// The program run as a person runs it, through the host stand-in's console.
    /// </summary>
    [Collection("Console")]
    public class ProgramTests
    {
        [Fact]
        public void FirstStartSyncsTheUiAndShowsTheSignInPageInTheShell()
        {
            using var run = new ProgramRun();

            // WaitForPage returns the first loaded page holding the text. By then the UI has been
            // synced into the app folder, which is why splash.tpl is already on disk.
            var page = run.WaitForPage("<h1>Sign in</h1>");

            Assert.True(File.Exists(Path.Combine(run.AppFolder, "ui", "views", "splash.tpl")));
            // The stylesheet points at the program's own web server, which
            // TheWebServerServesAUiFileWithItsMimeType fetches directly.
            Assert.Contains("<link rel=\"stylesheet\" href=\"http://localhost:11235/app.css\" />", page);
            // The body carries the window geometry; a fresh home starts at 0,0 and 800 by 600, and
            // resize and move change it (see ResizeAndMoveChangeTheWindowData).
            Assert.Contains("<body data-x=\"0\" data-y=\"0\" data-width=\"800\" data-height=\"600\">", page);
            // The page's script posts changeStatus to tell the app that it is ready for messages.
            Assert.Contains("bridge.post(\"changeStatus\"", page);
        }

        [Fact]
        public void AMessageWaitsUntilThePageIsReadyAndTheCallReachesTheApp()
        {
            using var run = new ProgramRun();
            run.WaitForPage("<h1>Sign in</h1>");

            // Raw JSON is sent here because Call can only send string values, and this message
            // carries a number and a nested object.
            run.Send("{\"method\":\"signIn\",\"arguments\":{\"email\":\"queue@example.test\",\"tags\":[1,{\"a\":\"b\"}]}}");
            // The log shows that the number 1 became the string "1", while the nested object was
            // kept as an object.
            run.WaitFor("processing signIn({\"email\":\"queue@example.test\",\"tags\":[\"1\",{\"a\":\"b\"}]})");
            run.WaitFor("not ready -- adding to queue");
            Assert.False(run.Printed("bridge.receive"));
            // The sign-in itself already ran and mailed a six-digit code; only the reply to the
            // page waits in the queue.
            Assert.Matches(@"code is \d{6}", File.ReadAllText(Path.Combine(TestCloud.Data, "mail", "queue@example.test.txt")));

            run.Call("changeStatus");
            // Once the page reports ready, the queued reply is delivered.
            run.WaitForScript("bridge.receive({\"codeSent\":\"queue@example.test\"});");
        }

        [Fact]
        public void SignInWithTheMailedCodeIsKeptForTheNextStart()
        {
            string home;
            // Disposing the first run closes its input and waits for it to exit, so the second
            // start reads whatever the first one saved under the same home.
            using (var run = ProgramRun.SignedIn())
            {
                home = run.Home;
            }

            using var again = new ProgramRun(home);
            // The second start skips sign-in and opens on the repositories page.
            Assert.Contains("<p>Signed in.</p>", again.WaitForPage("<h1>Repositories</h1>"));
        }

        [Fact]
        public void AWrongCodeIsRefused()
        {
            using var run = new ProgramRun();
            run.WaitForPage("<h1>Sign in</h1>");
            run.Call("changeStatus");
            run.Call("signIn", ("email", "wrong@example.test"));
            run.WaitForScript("codeSent");

            // "wrong" is not the code the cloud mailed for this address.
            run.Call("authorize", ("code", "wrong"));

            run.WaitForScript("\"method\":\"authorize\",\"error\"");
            Assert.False(run.Printed("Signed in."));
            // The pattern matches only a refresh token holding a string value, so a failed
            // authorize leaves no token in the settings.
            Assert.DoesNotContain("refreshToken\": \"", File.ReadAllText(Path.Combine(run.AppFolder, "settings.json")));
        }

        [Fact]
        public void AChangedFileInAnAddedRepositoryReachesTheStorage()
        {
            using var run = ProgramRun.SignedIn();
            var work = Path.Combine(run.Home, "work");

            // The editor is sent by name and saved as a number; "Sublime" is stored as 2, as the
            // last assertion checks.
            run.Call("configure", ("workingDirectory", work), ("codeEditor", "Sublime"), ("mode", ""));
            // The next page shows the new working directory in its input, so configure has been
            // applied before the repository is added under it.
            run.WaitForPage("value=\"" + work + "\"");
            run.Call("addRepository", ("id", "501"), ("name", "site"), ("path", "site"), ("branch", "master"));
            run.WaitForPage("<b>site</b> (501)");
            File.WriteAllText(Path.Combine(work, "site", "index.html"), "<p>hello</p>");

            // Only the file write happens here; the reply for key index.html shows that the app
            // saw the change and uploaded it.
            run.WaitForScript("\"key\":\"index.html\"");
            // Stored objects are kept under "id@branch", here "501@master".
            Assert.Equal("<p>hello</p>", File.ReadAllText(TestCloud.Bucket("501@master", "index.html")));
            Assert.Contains("\"codeEditor\": 2", File.ReadAllText(Path.Combine(run.AppFolder, "settings.json")));
        }

        [Fact]
        public void InitializeStageAndCommit()
        {
            using var run = WithRepository(502, out var folder);
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");

            run.Call("initialize", ("repositoryId", "502"));
            run.WaitForScript("\"method\":\"initialize\",\"repositoryId\":502,\"result\":true");
            // Paths come as one comma-separated string. A path that does not exist is reported
            // under invalidPaths, and the existing ones are still staged.
            run.Call("stage", ("repositoryId", "502"), ("paths", "a.txt, missing.txt"));
            run.WaitForScript("\"result\":{\"staged\":[\"a.txt\"],\"invalidPaths\":[\"missing.txt\"]}");
            run.Call("commit", ("repositoryId", "502"), ("message", "first"));

            // The commit result is a 40-digit hexadecimal commit id.
            Assert.Matches("\"result\":\"[0-9a-f]{40}\"", run.WaitForScript("\"method\":\"commit\""));
        }

        [Fact]
        public void ChangesPushPullAndForcePull()
        {
            // Pull and force pull each write to their own repository, so that neither waits on the
            // watcher's upload of what the other wrote.
            using var run = WithRepository(503, out var folder);
            // Repository 504 lives in "other", next to "repo" in the same working directory.
            run.Call("addRepository", ("id", "504"), ("name", "other"), ("path", "other"), ("branch", "master"));
            run.WaitForPage("<b>other</b> (504)");
            TestCloud.Seed("503@master", "remote.txt", "from the cloud");
            TestCloud.Seed("504@master", "docs/package.txt", "from the package");

            run.Call("changes", ("repositoryId", "503"));
            // The listed changes use capitalised member names such as "Key", unlike the camelCase
            // names of the reply around them.
            Assert.Contains("\"Key\":\"remote.txt\"", run.WaitForScript("\"method\":\"changes\""));

            run.Call("pull", ("repositoryId", "503"));
            run.WaitForScript("\"method\":\"pull\",\"repositoryId\":503,\"result\":true");
            Assert.Equal("from the cloud", File.ReadAllText(Path.Combine(folder, "remote.txt")));

            run.Call("forcePull", ("repositoryId", "504"));
            run.WaitForScript("\"method\":\"forcePull\",\"repositoryId\":504,\"result\":true");
            // "other" sits beside the folder of repository 503, so the path goes up one level from
            // it.
            Assert.Equal("from the package", File.ReadAllText(Path.Combine(folder, "..", "other", "docs", "package.txt")));

            File.WriteAllText(Path.Combine(folder, "local.txt"), "made here");
            run.Call("push", ("repositoryId", "503"));
            run.WaitForScript("\"method\":\"push\",\"repositoryId\":503,\"result\":true");
            Assert.Equal("made here", File.ReadAllText(TestCloud.Bucket("503@master", "local.txt")));
        }

        [Fact]
        public void NavigatingRendersTheViewPartially()
        {
            using var run = new ProgramRun();
            run.WaitForPage("<h1>Sign in</h1>");
            // The page is marked ready first, so the replies are printed at once instead of being
            // queued.
            run.Call("changeStatus");

            run.Call("navigate", ("path", "/repositories"));

            run.WaitForScript("renderPartial(\"\\u003Ch1\\u003ERepositories");
            run.WaitForScript("bridge.receive({\"navigated\":\"/repositories\"});");
        }

        [Fact]
        public void AnEditedTemplateIsRenderedAgain()
        {
            // A UI already there, so the watcher has its folders from the start.
            var home = Directory.CreateTempSubdirectory("home").FullName;
            // Paths are taken relative to the base directory, so every copy keeps its leading "ui"
            // folder under .config/Transporter.
            foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "ui"), "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(home, ".config", "Transporter", Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            using var run = new ProgramRun(home);
            run.WaitForPage("<h1>Sign in</h1>");

            // The expression {1 + 1} rendering as 2 shows that the edited file was parsed and
            // rendered again, not merely sent on as text.
            File.WriteAllText(Path.Combine(run.AppFolder, "ui", "views", "signin.tpl"), "<h1>Edited {1 + 1}</h1>");

            run.WaitForScript("renderPartial(\"\\u003Ch1\\u003EEdited 2");
        }

        [Fact]
        public async Task TheWebServerServesAUiFileWithItsMimeType()
        {
            using var run = new ProgramRun();
            run.WaitForPage("<h1>Sign in</h1>");

            using var http = new HttpClient();
            // The UI server listens on the fixed port 11235, the same address as the stylesheet
            // link in the page.
            using var response = await http.GetAsync("http://localhost:11235/app.css");

            // The content type follows the .css extension of the served file.
            Assert.Equal("text/css", response.Content.Headers.ContentType.MediaType);
            Assert.StartsWith("body {", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void ResizeAndMoveChangeTheWindowData()
        {
            using var run = new ProgramRun();
            run.WaitForPage("<h1>Sign in</h1>");

            run.Call("resize", ("width", "1024"), ("height", "700"));
            run.Call("move", ("x", "40"), ("y", "30"));
            // The configure call is followed by a full page load (as in WithRepository), and the
            // body of that page carries the geometry set by the two calls before it.
            run.Call("configure", ("workingDirectory", Path.Combine(run.Home, "work")), ("codeEditor", "Atom"), ("mode", ""));

            run.WaitForPage("<body data-x=\"40\" data-y=\"30\" data-width=\"1024\" data-height=\"700\">");
        }

        /// <summary>
        /// Returns a signed-in run whose working directory is home/work, with repository id
        /// registered at work/repo; folder receives that path, and the caller disposes the run.
        /// </summary>
        private static ProgramRun WithRepository(long id, out string folder)
        {
            var run = ProgramRun.SignedIn();
            var work = Path.Combine(run.Home, "work");
            folder = Path.Combine(work, "repo");
            run.Call("configure", ("workingDirectory", work), ("codeEditor", "Atom"), ("mode", ""));
            run.WaitForPage("value=\"" + work + "\"");
            run.Call("addRepository", ("id", id.ToString()), ("name", "repo"), ("path", "repo"), ("branch", "master"));
            run.WaitForPage("<b>repo</b> (" + id + ")");
            return run;
        }
    }
}
