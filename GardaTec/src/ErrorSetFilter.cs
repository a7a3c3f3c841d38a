/*
 * Wraps an ActionableErrorSet and groups its references by document path once, at construction.
 * Per-file lookups and AffectedFiles read that cached dictionary, while HasErrors and Description
 * query the wrapped set each time.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;
using DravidorDevTools.Documents;
using DravidorDevTools.Parsing.SemanticOutline;

public class ErrorSetFilter
{
	private readonly ActionableErrorSet _errorSet;
	private Dictionary<DocumentPath, ActionableReference[]> _referencesByFile;

	public bool HasErrors
	{
		get { return _errorSet.HasErrors(); }
	}

	private ErrorSetFilter(ActionableErrorSet errorSet)
	{
		_errorSet = errorSet;
		// Each key is a Path with one array of its references, so AffectedFiles lists only files
		// that have references.
		_referencesByFile = DataExtensions.ToDictionaryOfArrays(DataExtensions.EnsureNotNull<ActionableReference>(errorSet.GetReferences()).GroupBy(r => r.Path));
	}

	public static ErrorSetFilter Create(ActionableErrorSet errorSet)
	{
		// A null set gives a null filter, not an empty one.
		if (errorSet == null)
			return null;
		return new ErrorSetFilter(errorSet);
	}

	public ActionableReference[] GetReferencesForFile(DocumentPath path)
	{
		return DataExtensions.GetOrDefault(_referencesByFile, path);
	}

	public string Description
	{
		get { return _errorSet.GetDescription(); }
	}

	public IEnumerable<DocumentPath> AffectedFiles
	{
		get { return _referencesByFile.Keys; }
	}

	public override string ToString()
	{
		return Description;
	}
}
