/*
 * Event argument types for the terminal: one that carries a project-level context, an empty one,
 * and an exit notification. All derive from shared base types, so handlers can test the concrete
 * type.
 */
using System;

public class TerminalEventArgs2 : EventArgs
{
	public class ContextEventArgs : TerminalEventArgs2
	{
		private readonly GardaTec.Terminal.ProjectLevelSmartTerminalContext _context;

		public ContextEventArgs(GardaTec.Terminal.ProjectLevelSmartTerminalContext context)
		{
			_context = context;
		}

		public GardaTec.Terminal.ProjectLevelSmartTerminalContext Context
		{
			get
			{
				return _context;
			}
		}
	}

	public class EmptyEventArgs : TerminalEventArgs2
	{
	}
}

public class TerminalNotification : EventArgs
{
	public class ExitNotification : TerminalNotification
	{
	}
}
