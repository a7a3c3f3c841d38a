/*
 * Sort modes for search results, and portable tool windows numbered from 1 and registered with
 * IconEnum under Tool Windows/Portable with 16.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.Core.Settings;

namespace GardaTec.Search
{
	public enum ResultSortMode
	{
		None,
		SymbolName,
		SymbolType,
		Timestamp,
		Location,
		ReferenceKind,
	}

	[IconEnum("Tool Windows/Portable", 16)]
	public enum PortableToolWindowType
	{
		SearchResults = 1,
		SymbolResults = 2,
		Terminal = 3,
		SerialPort = 4
	}
}
