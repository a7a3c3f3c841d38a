/*
 * Shows an exception's message and full text. CanExecute is false for a fatal error, and otherwise
 * false only while the debugger is terminating.
 */
using System;

public class ErrorViewModel : DebugViewModelBase, ContextlessExceptionModel
{
	private Exception _exception;
	private readonly bool _isFatal;

	public ErrorViewModel(MainWorkspace session, Exception exception, bool isFatal) : base(session, null)
	{
		_exception = exception;
		_isFatal = isFatal;
	}

	public string ErrorTitle => _exception.Message;

	public string ErrorDetails => _exception.ToString();

	public override bool CanExecute(bool isDefault, bool isTerminating)
	{
		if (_isFatal)
			return false;
		return !isTerminating;
	}
}
