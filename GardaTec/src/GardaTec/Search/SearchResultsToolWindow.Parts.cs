using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Dravidor.Core.Tools;

namespace GardaTec.Search
{
	public partial class SearchResultsToolWindow
	{
		public partial class ModelImpl
		{
			/// <summary>A file with matches: its children are the matches, one node for each.</summary>
			public partial class FileNode
			{
				readonly ModelImpl _Model;

				public FileNode(ModelImpl model, MatchRecord record) : base(record.Path.FullPath)
				{
					_Model = model;
					_Rec = record;
					IsDocument = true;
				}

				public override bool HasChildren => _Rec.Matches?.Length > 0;

				protected override void LoadInitialChildren(ChildCollection<SearchRelatedNodeBase> children)
				{
					foreach (var match in _Rec.Matches ?? new SearchMatch[0])
						children.Add(new SearchResultNode(_Model, _Rec.Path, match));
				}
			}
		}
	}

	/// <summary>Calls an action every interval on the UI thread of a control until disposed.</summary>
	public class UpdateTimer : IDisposable
	{
		readonly DispatcherTimer _Timer;

		public UpdateTimer(Control owner, int intervalMilliseconds, Action tick)
		{
			_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(intervalMilliseconds), DispatcherPriority.Background, (s, e) => tick());
			_Timer.Start();
		}

		public void Dispose() => _Timer.Stop();
	}
}
