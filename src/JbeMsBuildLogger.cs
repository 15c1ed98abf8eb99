/*
 * Collects MSBuild errors and warnings for each project and writes them as one text file per
 * project into a folder passed as the logger parameter. Initialize checks the folder and
 * subscribes to the build events. Project starts push a ProjectData record onto a stack, errors
 * and warnings go to the record on top, and project finishes pop it. When a solution build
 * finishes, or at Shutdown if that never happened, every record in the dictionary is written out.
 */
using System;
using System.Collections;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Collections.Generic;

namespace com.ibm.team.build.vsclient.msbuild
{
    /// <summary>
    /// Holds the messages gathered for one project name, along with the solution that was current
    /// when the project was first seen.
    /// </summary>
    public class ProjectData
    {
        public string SolutionName, ProjectName;
        public List<string> Errors = new List<string>(), Warnings = new List<string>();
    }

    public class JbeMsBuildLogger : Logger
	{
        /// <summary>
        /// Records keyed by project name, so repeated builds of the same project add to one record
        /// and produce one file.
        /// </summary>
        private IDictionary<string, ProjectData> projects = new Dictionary<string, ProjectData>();
        /// <summary>
        /// The top of the stack is the project that receives incoming errors and warnings.
        /// </summary>
        private Stack<ProjectData> projectStack = new Stack<ProjectData>();
        private string solutionName = String.Empty;
        private string logFolder = String.Empty;
        /// <summary>
        /// Set by SerializeData so that Shutdown does not write the files a second time.
        /// </summary>
        private bool dataDumped = false;
        private HashSet<int> pushedContextIds = new HashSet<int>();

		public override void Initialize(IEventSource eventSource)
		{
            if (Parameters == null)
                throw new LoggerException("Log folder was not set.");

            // Exactly one value is accepted: "C:\logs" passes, "C:\logs;x" throws, and an empty
            // string fails the check below.
            string[] parameters = Parameters.Split(';');
            logFolder = parameters[0];

            if (String.IsNullOrEmpty(logFolder))
                throw new LoggerException("Log folder was not set.");
            if (parameters.Length > 1)
                throw new LoggerException("Too many parameters passed.");

            // Rejects a path that names an existing file rather than a directory.
            if (File.Exists(logFolder) && !Directory.Exists(logFolder))
                throw new LoggerException("Invalid log folder");
            if (!Directory.Exists(logFolder))
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception)
                {
                    throw new LoggerException("Could not create log folder");
                }

            eventSource.ProjectStarted += new ProjectStartedEventHandler(eventSource_ProjectStarted);
            eventSource.WarningRaised += new BuildWarningEventHandler(eventSource_WarningRaised);
            eventSource.ErrorRaised += new BuildErrorEventHandler(eventSource_ErrorRaised);
            eventSource.ProjectFinished += new ProjectFinishedEventHandler(eventSource_ProjectFinished);
		}

        void eventSource_ProjectStarted(object sender, ProjectStartedEventArgs e)
        {
            if (e.ProjectFile.EndsWith(".sln"))
                solutionName = getName(e);
            else if (!e.TargetNames.Contains("_CompileTemporaryAssembly"))
            {
                // Records the pushed start, so only its own finish pops; the finish of a skipped
                // temporary-assembly build pops nothing.
                pushedContextIds.Add(e.BuildEventContext.ProjectContextId);
                string name = getName(e);

                // The first start of a name creates its record, and later starts reuse that
                // record, so the stack can hold the same record more than once.
                if (!projects.ContainsKey(name))
                {
                    ProjectData data = new ProjectData();
                    data.ProjectName = name;
                    data.SolutionName = solutionName;
                    projects.Add(name, data);
                    projectStack.Push(data);
                }
                else
                    projectStack.Push(projects[name]);
            }
        }

        void eventSource_ErrorRaised(object sender, BuildErrorEventArgs e)
        {
            string message = string.Format("{0}({1},{2}): {3}", e.File, e.LineNumber, e.ColumnNumber, e.Message);

            // Messages raised while no project is on the stack, such as those at solution level,
            // are not recorded.
            if (projectStack.Count > 0)
                projectStack.Peek().Errors.Add(message);
        }

        void eventSource_WarningRaised(object sender, BuildWarningEventArgs e)
        {
            string message = string.Format("{0}({1},{2}): {3}", e.File, e.LineNumber, e.ColumnNumber, e.Message);

            if (projectStack.Count > 0)
                projectStack.Peek().Warnings.Add(message);
        }

        void eventSource_ProjectFinished(object sender, ProjectFinishedEventArgs e)
        {
            // A finishing solution triggers a write. For a project, the stack is popped only when
            // its context id was recorded at start.
            if (e.ProjectFile.EndsWith(".sln"))
                SerializeData();
            else if (pushedContextIds.Remove(e.BuildEventContext.ProjectContextId))
            {
                if (projectStack.Count > 0)
                    projectStack.Pop();
            }
        }

        private void SerializeData()
        {
            dataDumped = true;

            foreach (ProjectData project in projects.Values)
            {
                // The file is named after the project, so "App" in "C:\logs" becomes
                // "C:\logs\App.jbemslog", and an existing file is overwritten.
                StreamWriter sr = new StreamWriter(getFilePath(project.ProjectName));
                
                sr.WriteLine("--- Project Start ---");
                sr.WriteLine("SolutionName:" + project.SolutionName);
                sr.WriteLine("ProjectName:" + project.ProjectName);

                // The error and warning sections are written only when they contain entries, so a
                // clean project produces just the start, name and end lines.
                if (project.Errors.Count > 0)
                {
                    sr.WriteLine("--- Errors Start ---");

                    foreach (string error in project.Errors)
                        sr.WriteLine(error);

                    sr.WriteLine("--- Errors End ---");
                }

                if (project.Warnings.Count > 0)
                {
                    sr.WriteLine("--- Warnings Start ---");

                    foreach (string warning in project.Warnings)
                        sr.WriteLine(warning);

                    sr.WriteLine("--- Warnings End ---");
                }

                sr.WriteLine("--- Project End ---");

                sr.Close();
            }
        }

        private string getFilePath(string name)
        {
            return Path.Combine(logFolder, name + ".jbemslog");
        }

        private string getName(ProjectStartedEventArgs e)
        {
            // Prefers the MSBuildProjectName property, which has no extension. When Properties is
            // null or lacks that entry, the project file name with its extension is used instead.
            if (e.Properties != null)
                foreach (object item in e.Properties)
                    if (item is DictionaryEntry entry && "MSBuildProjectName".Equals(entry.Key.ToString()))
                        return entry.Value.ToString();

            return getName(e.ProjectFile);
        }

        private string getName(string path)
        {
            if (path != null)
            {
                // Backslashes and forward slashes are split on, so "C:\src\App\App.csproj" and
                // "/src/App/App.csproj" give "App.csproj", which keeps the extension.
                string[] segments = path.Split('\\', '/');

                return segments[segments.Length - 1];
            }

            // A null path gives an empty name, so the file would be called just ".jbemslog".
            return String.Empty;
        }

        public override void Shutdown()
        {
            // Covers builds that never report a solution finish, such as building a single project
            // file.
            if (!dataDumped)
                SerializeData();
        }
	}
}
