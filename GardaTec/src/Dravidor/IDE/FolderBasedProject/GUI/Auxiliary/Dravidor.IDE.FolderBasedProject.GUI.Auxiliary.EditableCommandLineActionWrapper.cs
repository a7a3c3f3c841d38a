/*
 * Presents one CommandLineAction for editing without changing it. Each edited value is held in a
 * field that stays null until it is set, and every getter falls back to the wrapped action.
 * Setters tell the owning list through MarkUnsaved and raise change notifications. ToCustomAction
 * clones the action and lays the edited values over the clone.
 */
using DravidorDevTools.Commands;
using System;

namespace Dravidor.IDE.FolderBasedProject.GUI.Auxiliary
{
    public class EditableCommandLineActionWrapper : EditableActionBase
    {
        CommandLineAction action;


        public EditableCommandLineActionWrapper(CommandActionList owner, CommandLineAction action)
            : base(owner)
        {
            this.action = action;
        }

        /// <summary>
        /// Null means "not edited", so setting a property to null restores the wrapped action's
        /// value.
        /// </summary>
        string command, arguments, workingDirectory, environment;
        bool? isEnabled;

        /// <summary>
        /// IsEnabled is the inverse of SkipWhenRunningCommandList. With no edit and Skip true, it
        /// reads false. Setting it to true makes ToCustomAction write Skip = false.
        /// </summary>
        public override bool IsEnabled { get => isEnabled ?? !action.SkipWhenRunningCommandList; set { isEnabled = value; ownerList.MarkUnsaved(); OnPropertyChanged(nameof(IsEnabled)); } }

        public override string Summary
        {
            get
            {
                // Example: Command "make" with Arguments "-j4" gives "make -j4". With no arguments
                // it gives "make".
                if (string.IsNullOrEmpty(Command))
                    return "(empty)";
                if (string.IsNullOrEmpty(Arguments))
                    return Command;
                return Command + " " + Arguments;
            }
        }

        public override CustomActionBase ToCustomAction()
        {
            var rt = action.Clone();
            rt.Command = command ?? rt.Command;
            rt.Arguments = arguments ?? rt.Arguments;
            rt.WorkingDirectory = workingDirectory ?? rt.WorkingDirectory;
            // The edited environment text is parsed back into an environment. The action's own
            // environment is kept when that parse yields null.
            rt.Environment = ModifiedEnvirionment.FromMultiLineString(environment) ?? rt.Environment;
            rt.SkipWhenRunningCommandList = !(isEnabled ?? !rt.SkipWhenRunningCommandList);
            return rt;
        }

        public string Command
        {
            get => command ?? action.Command; set
            {
                command = value;
                ownerList.MarkUnsaved();
                OnPropertyChanged(nameof(Command));
                // Summary is computed from Command and Arguments, so only these two setters
                // announce it as well.
                OnPropertyChanged(nameof(Summary));
            }
        }

        public string Arguments
        {
            get => arguments ?? action.Arguments; set
            {
                arguments = value;
                ownerList.MarkUnsaved();
                OnPropertyChanged(nameof(Arguments));
                OnPropertyChanged(nameof(Summary));
            }
        }

        public string WorkingDirectory
        {
            get => workingDirectory ?? action.WorkingDirectory; set { workingDirectory = value; ownerList.MarkUnsaved(); OnPropertyChanged(nameof(WorkingDirectory)); }
        }

        public string Environment
        {
            get => environment ?? action.Environment?.ToMultiLineString(); set { environment = value; ownerList.MarkUnsaved(); OnPropertyChanged(nameof(Environment)); }
        }

    }
}
