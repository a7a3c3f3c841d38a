using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dravidor.Core
{
	/// <summary>
	/// A log kept in memory under a name, such as the debug engine's command log of a session.
	/// Enumerating it gives its lines in order.
	/// </summary>
	public class SimpleNamedLog : IEnumerable<string>
	{
		readonly List<string> _Lines = new List<string>();

		public SimpleNamedLog(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public void Add(string line)
		{
			lock (_Lines)
				_Lines.Add(line);
		}

		public IEnumerator<string> GetEnumerator()
		{
			lock (_Lines)
				return _Lines.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => Name;
	}
}
