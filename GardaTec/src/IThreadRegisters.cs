/// <summary>
/// What is known about a thread besides its stack: the debug engine's thread ID, the ID the
/// target's operating system gives it, its name, and the status and description that views show.
/// It is a value: the default holds nothing, and the setters fill a copy.
/// </summary>
public struct IThreadRegisters
{
	int? _ThreadId;
	int? _Id;
	string _Name;
	string _Status;
	string _Description;

	public IThreadRegisters(int? threadId, int? id, string name)
	{
		_ThreadId = threadId;
		_Id = id;
		_Name = name;
		_Status = null;
		_Description = null;
	}

	public int? GetThreadId() => _ThreadId;
	public int? GetId() => _Id ?? _ThreadId;
	/// <summary>The thread's name, or its description when it has none.</summary>
	public string GetName() => _Name ?? _Description;
	public string GetStatus() => _Status;
	public string GetDescription() => _Description;

	public void SetStatus(string status) => _Status = status;
	public void SetDescription(string description) => _Description = description;

	public void SetThreadId(int threadId) => _ThreadId = threadId;
	public void SetName(string name) => _Name = name;
}
