/*
 * Runs the fwhole executable under Mono in a child process, with NETFW_RULES and Mono's local
 * event log pointed into a per-instance temp folder, then checks the tab-separated rules file and
 * the logged entries. Successive Run calls in one test share that folder, so each later run starts
 * from the rules earlier runs left behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace fwhole.Tests
{
    // Each test runs fwhole.exe under Mono as a setup does, with its rules file and event log in a
    // fresh folder of its own.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "fwhole-" + Guid.NewGuid())).FullName;

        // Runs fwhole with the given arguments and returns the rules file's lines afterwards.
        private string[] Run(params string[] args)
        {
            string rules = Path.Combine(folder, "rules.txt");
            // Every argument is wrapped in quotes so values with spaces, such as "/opt/my
            // app/app.exe", each reach fwhole as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" +
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fwhole.exe") + "\" \"" +
                string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            info.EnvironmentVariables["NETFW_RULES"] = rules;
            // The local: event log type makes Mono store entries as files under this folder, which
            // the logging test reads from its Application subfolder.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + folder;
            Process.Start(info).WaitForExit();
            // A run that never wrote the rules file counts as having no rules.
            return File.Exists(rules) ? File.ReadAllLines(rules) : new string[0];
        }

        [Fact]
        public void AddMakesOneRulePerProtocolAndEditsAMatchInPlace()
        {
            Assert.Equal(new[]
            {
                "My App\t/opt/my app/app.exe\t6\t8080\t2\tTrue",
                "My App\t/opt/my app/app.exe\t17\t8080\t2\tTrue"
            }, Run("add", "My App", "/opt/my app/app.exe", "both", "8080"));

            // This second add of the same path with tcp expects the existing TCP line to be
            // renamed and given port 9090, while the UDP line stays as it was.
            Assert.Equal(new[]
            {
                "Renamed\t/opt/my app/app.exe\t6\t9090\t2\tTrue",
                "My App\t/opt/my app/app.exe\t17\t8080\t2\tTrue"
            }, Run("add", "Renamed", "/opt/my app/app.exe", "tcp", "9090"));
        }

        [Fact]
        public void RemoveDeletesEveryRuleOfThePathOnly()
        {
            Run("add", "App", "/opt/other", "udp", "53");
            Run("add", "App", "/opt/app", "both", "8080");

            Assert.Equal(new[] { "App\t/opt/other\t17\t53\t2\tTrue" }, Run("remove", "/opt/app"));
        }

        [Fact]
        public void WrongArgumentsAreLoggedAndChangeNoRule()
        {
            Assert.Empty(Run("add", "x", "y"));
            Assert.Empty(Run("add", "x"));
            Assert.Empty(Run("remove", "a", "b", "c", "d"));
            Assert.Empty(Run("list", "/opt/x"));
            Assert.Empty(Run("add", "Bad", "/opt/bad", "icmp", "80"));

            // File names are parsed as integers so that, for example, 10 sorts after 9 rather than
            // after 1.
            string[] entries = Directory.GetFiles(Path.Combine(folder, "Application"), "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(File.ReadAllText).ToArray();
            Assert.Equal(4, entries.Length);
            Assert.All(entries, e => Assert.Contains("Source: solvirex Setup", e));
            Assert.Contains("Invalid number of arguments.", entries[0]);
            Assert.Contains("Invalid number of arguments.", entries[1]);
            Assert.Contains("Invalid number of arguments.", entries[2]);
            Assert.Contains("Invalid argument - first one must be add or remove.", entries[3]);
        }
    }
}
