/*
 * Describes a CMake target template and expands its source and extra file templates into named
 * file contents for a new target. Expand reads each listed template relative to Directory, which
 * is excluded from XML serialization. It then replaces $$TARGETNAME$$ with the sanitized target
 * name in both the file name and the text. For example, with a sanitized name foo, the template
 * $$TARGETNAME$$.cpp becomes foo.cpp.
 */
using Dravidor.Core.Tools;
using GardaTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;


namespace GardaTec.Dialogs
{
    public class CMakeTargetTemplate
    {
        public string Name;
        public string FileNameBase;
        public string CMakeStatementTemplate;
        public string[] SourceFileTemplates, ExtraFileTemplates, Dependencies;
        public string Icon;
        [XmlIgnore]
        public string Directory;

        public IEnumerable<QueuedFile> Expand(AddNewProjectItemWindow.RunResult result)
        {
            string targetName = NameSanitizer.CMakeNameToIdentifier(result.FinalName);
            return SourceFileTemplates.EnsureNotNull().Concat(ExtraFileTemplates.EnsureNotNull()).ArraySelect(e =>
                        {
                            string quivifiedTemplatePath = Path.Combine(Directory, e);
                            // A missing template file aborts the whole expansion with
                            // FileNotFoundException carrying the combined path.
                            if (!File.Exists(quivifiedTemplatePath))
                                throw new FileNotFoundException(quivifiedTemplatePath);
                            string content = File.ReadAllText(quivifiedTemplatePath);
                            return new QueuedFile(e.Replace("$$TARGETNAME$$", targetName), content.Replace("$$TARGETNAME$$", targetName));
                        });
        }
        //Used as a return value, therefore a struct
        public record struct QueuedFile(string Name, string Contents);
    }



}
