using Dravidor.Core.Tools;
using DravidorDevTools.Commands;
using DravidorDevTools.Documents;
using System.Collections.Generic;

/// <summary>
/// Plain data shapes for a folder-based project's settings; fields are public and nothing here
/// validates them.
/// </summary>
public static class ProjectModels
{
    public class FolderBasedProject
    {
        public Dravidor.IDE.Interfaces.ProjectSystem.CommonProjectProperties CommonProperties;

        public List<Configuration> Configurations = new List<Configuration>();

        public class Configuration
        {
            public string Name;

            public FilterSettings Filters;

            /// <summary>
            /// Either list may be null; CommandActionList treats a null list as empty.
            /// </summary>
            public SimpleCustomActionList BuildCommands, CleanCommands;

            /// <summary>
            /// The program that Start Debugging runs under gdb, relative to the project folder; null
            /// until it is set.
            /// </summary>
            public string DebuggedProgram;
        }

        public class FilterSettings
        {
            public ProjectFilterModel.FilterEntry[] Entries;
            public string ExternalFilterFileName;
        }
    }
}
