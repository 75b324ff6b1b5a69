using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Transporter.Tests
{
    /// <summary>
    /// Runs the program as a person does, with a temporary HOME and ALMETO_CLOUD at the test cloud:
    /// lines typed on its standard input, its console read back.
    /// </summary>
    internal sealed class ProgramRun : IDisposable
    {
        private static readonly object seeded = SeedUi();

        private readonly Process process;
        private readonly List<string> lines = new List<string>();
        private int read;

        public ProgramRun(string home = null)
        {
            _ = seeded;
            Home = home ?? Directory.CreateTempSubdirectory("home").FullName;
            File.WriteAllText(Path.Combine(Home, ".gitconfig"), "[user]\n\tname = Tester\n\temail = tester@example.test\n");
            var start = new ProcessStartInfo("dotnet", typeof(App).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Home,
            };
            start.Environment["HOME"] = Home;
            start.Environment.Remove("XDG_CONFIG_HOME");
            start.Environment["ALMETO_CLOUD"] = TestCloud.Server.Url;
            process = Process.Start(start);
            process.OutputDataReceived += (_, e) =>
            {
                lock (lines)
                {
                    if (e.Data != null) lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            };
            process.BeginOutputReadLine();
        }

        public string Home { get; }

        public string AppFolder => Path.Combine(Home, ".config", "Transporter");

        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>
        /// Waits for the next console line, after those already read, that starts with the prefix.
        /// </summary>
        public string WaitFor(string prefix, Func<string, bool> match = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            lock (lines)
            {
                while (true)
                {
                    for (; read < lines.Count; read++)
                    {
                        if (lines[read].StartsWith(prefix) && (match == null || match(lines[read])))
                            return lines[read++];
                    }
                    if (DateTime.UtcNow > deadline)
                        throw new TimeoutException("no line starting with " + prefix + " in:\n" + string.Join("\n", lines));
                    Monitor.Wait(lines, 200);
                }
            }
        }

        public bool Printed(string text)
        {
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        /// <summary>
        /// The next page the web view loads that holds the text.
        /// </summary>
        public string WaitForPage(string text)
        {
            var content = "";
            WaitFor("page: ", l => (content = File.ReadAllText(l.Substring(6))).Contains(text));
            return content;
        }

        public string WaitForScript(string text) => WaitFor("script: ", l => l.Contains(text));

        /// <summary>
        /// A page call as the page's script posts it; every argument value is a string.
        /// </summary>
        public void Call(string method, params (string Name, string Value)[] arguments)
        {
            Send(System.Text.Json.JsonSerializer.Serialize(new
            {
                method,
                arguments = arguments.ToDictionary(a => a.Name, a => a.Value)
            }));
        }

        /// <summary>
        /// Starts, signs in with the mailed code and lets the page report that it is ready.
        /// </summary>
        public static ProgramRun SignedIn()
        {
            var run = new ProgramRun();
            var email = Path.GetFileName(run.Home) + "@example.test";
            run.WaitForPage("<h1>Sign in</h1>");
            run.Call("changeStatus");
            run.Call("signIn", ("email", email));
            run.WaitForScript("codeSent");
            run.Call("authorize", ("code", TestCloud.MailedCode(email)));
            run.WaitForPage("<h1>Repositories</h1>");
            return run;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10000))
                process.Kill(true);
            process.Dispose();
        }

        private static object SeedUi()
        {
            var ui = Path.Combine(AppContext.BaseDirectory, "ui");
            foreach (var file in Directory.EnumerateFiles(ui, "*", SearchOption.AllDirectories))
                TestCloud.Seed("1@master", Path.GetRelativePath(ui, file), File.ReadAllText(file));
            return ui;
        }
    }
}
