/*
 * Tests the logger by running it inside `dotnet msbuild`, plus one direct test of its parameter
 * checks. xUnit builds a new instance for each test, so each test gets its own random temp folder,
 * which Dispose deletes. WriteProjects lays out a three-project chain, Build runs msbuild on it
 * with the logger attached, and AssertLogs reads back the per-project .jbemslog files. AssertLogs
 * uses Section to cut out the lines between start and end markers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Xunit;

namespace com.ibm.team.build.vsclient.msbuild
{
    // Runs the logger in its real host, the SDK's MSBuild, over small projects in a temporary folder.
    public class JbeMsBuildLoggerTests : IDisposable
    {
        /// <summary>
        /// FullName makes the path absolute, since it also serves as the child process's working
        /// directory.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // The recursive delete also removes the project files and the log folders the test
            // created.
            Directory.Delete(dir, true);
        }

        // a builds b and b builds c through the MSBuild task; b then builds its own temporary assembly, and
        // a and b warn, and a fails, after their calls.
        private void WriteProjects()
        {
            File.WriteAllText(Path.Combine(dir, "a.proj"), "<Project><Target Name=\"Build\"><MSBuild Projects=\"b.proj\" /><Warning Text=\"warn a\" /><Error Text=\"err a\" /></Target></Project>");
            // The second call builds b itself with an extra property, so MSBuild treats it as
            // another project instance; it runs only the empty target, and AssertLogs still
            // expects a single b file holding one warning.
            File.WriteAllText(Path.Combine(dir, "b.proj"), "<Project><Target Name=\"Build\"><MSBuild Projects=\"c.proj\" /><MSBuild Projects=\"b.proj\" Targets=\"_CompileTemporaryAssembly\" Properties=\"Tmp=1\" /><Warning Text=\"warn b\" /></Target><Target Name=\"_CompileTemporaryAssembly\" /></Project>");
            File.WriteAllText(Path.Combine(dir, "c.proj"), "<Project><Target Name=\"Build\"><Warning Text=\"warn c\" /></Target></Project>");
        }

        private void Build(string file, string logFolder)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // `-m:1` keeps the build on one node, and `-nodeReuse:false` leaves no worker process
            // running after the build. The logger switch has the form class,assembly;parameters,
            // so logFolder becomes the logger's whole parameter string.
            foreach (string arg in new[] { "msbuild", file, "-m:1", "-nodeReuse:false",
                "-logger:" + typeof(JbeMsBuildLogger).FullName + "," + typeof(JbeMsBuildLogger).Assembly.Location + ";" + logFolder })
                info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // Draining stdout before WaitForExit stops a full pipe from blocking the child
                // while the test waits on it.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        private static string[] Section(string[] lines, string name)
        {
            // If the start marker is missing, this returns an empty array; if the end marker is
            // missing, it runs to the last line. For example, x, "--- Errors Start ---", e, "---
            // Errors End ---" gives just e.
            int start = Array.IndexOf(lines, "--- " + name + " Start ---");
            return start < 0 ? new string[0] : lines.Skip(start + 1).TakeWhile(l => l != "--- " + name + " End ---").ToArray();
        }

        // Checks the files that a build of a.proj, given the log folder "logs", wrote.
        private void AssertLogs(string solutionName)
        {
            string logFolder = Path.Combine(dir, "logs");
            // A relative "logs" folder is expected under dir, because Build runs msbuild there.
            Assert.Equal(new[] { "a.proj.jbemslog", "b.proj.jbemslog", "c.proj.jbemslog" },
                Directory.GetFiles(logFolder).Select(Path.GetFileName).OrderBy(n => n));
            // No log may land beside the projects themselves.
            Assert.Empty(Directory.GetFiles(dir, "*.jbemslog"));

            foreach (string name in new[] { "a", "b", "c" })
            {
                string[] lines = File.ReadAllLines(Path.Combine(logFolder, name + ".proj.jbemslog"));
                // A plain project build passes an empty name, so the line must then read exactly
                // "SolutionName:".
                Assert.Contains("SolutionName:" + solutionName, lines);
                Assert.Contains("ProjectName:" + name + ".proj", lines);
                // Assert.Single means a parent's file must not repeat its children's warnings; a's
                // file holds only "warn a".
                Assert.EndsWith(": warn " + name, Assert.Single(Section(lines, "Warnings")));
                string[] errors = Section(lines, "Errors");
                if (name == "a")
                    Assert.EndsWith(": err a", Assert.Single(errors));
                else
                    Assert.Empty(errors);
            }
        }

        [Fact]
        public void Attach_CreatesMissingLogFolder()
        {
            File.WriteAllText(Path.Combine(dir, "c.proj"), "<Project><Target Name=\"Build\" /></Project>");
            // Two folder levels are missing here, so creation must include the parents.
            string logFolder = Path.Combine(dir, "new", "logs");

            Build("c.proj", logFolder);

            Assert.True(File.Exists(Path.Combine(logFolder, "c.proj.jbemslog")));
        }

        [Fact]
        public void Attach_RefusesBadParameters()
        {
            string file = Path.Combine(dir, "file");
            File.WriteAllText(file, "");

            // "x" adds a second parameter, a plain file can't serve as the folder, and a path
            // below a file can't be created.
            foreach (var (parameters, message) in new[] {
                ((string)null, "Log folder was not set."),
                ("", "Log folder was not set."),
                (dir + ";x", "Too many parameters passed."),
                (file, "Invalid log folder"),
                (Path.Combine(file, "logs"), "Could not create log folder") })
            {
                JbeMsBuildLogger logger = new JbeMsBuildLogger { Parameters = parameters };
                // The checks must throw before the null event source is used, since no build is
                // attached.
                Assert.Equal(message, Assert.Throws<LoggerException>(() => logger.Initialize(null)).Message);
            }
        }

        [Fact]
        public void ProjectBuild_WritesEachProjectsMessagesToItsOwnFile()
        {
            WriteProjects();

            Build("a.proj", "logs");

            AssertLogs("");
        }

        [Fact]
        public void SolutionBuild_NamesTheSolutionInEveryFile()
        {
            WriteProjects();
            // The solution lists only a and b; c must still get its own file, because b builds it
            // through the MSBuild task.
            File.WriteAllText(Path.Combine(dir, "all.sln"), string.Join(Environment.NewLine,
                "Microsoft Visual Studio Solution File, Format Version 12.00",
                "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"a\", \"a.proj\", \"{11111111-1111-1111-1111-111111111111}\"",
                "EndProject",
                "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"b\", \"b.proj\", \"{22222222-2222-2222-2222-222222222222}\"",
                "EndProject",
                "Global",
                "GlobalSection(SolutionConfigurationPlatforms) = preSolution",
                "Debug|Any CPU = Debug|Any CPU",
                "EndGlobalSection",
                "GlobalSection(ProjectConfigurationPlatforms) = postSolution",
                "{11111111-1111-1111-1111-111111111111}.Debug|Any CPU.ActiveCfg = Debug|Any CPU",
                "{11111111-1111-1111-1111-111111111111}.Debug|Any CPU.Build.0 = Debug|Any CPU",
                "{22222222-2222-2222-2222-222222222222}.Debug|Any CPU.ActiveCfg = Debug|Any CPU",
                "{22222222-2222-2222-2222-222222222222}.Debug|Any CPU.Build.0 = Debug|Any CPU",
                "EndGlobalSection",
                "EndGlobal"));

            Build("all.sln", "logs");

            AssertLogs("all.sln");
        }
    }
}
