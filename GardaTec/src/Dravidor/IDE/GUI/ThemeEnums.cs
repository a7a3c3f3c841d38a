/// <summary>The group under which the theme editor lists a set of token colours.</summary>
public enum TokenSearchGroupKind
{
	None,
	/// <summary>The colours of the AI views: prompts, reports and the AI log.</summary>
	AIContent,
}

/// <summary>What a set of element colours paints; chooses how the registry builds its brushes.</summary>
public enum ColorStyleKind
{
	None,
	/// <summary>Wavy or straight lines under text (errors, warnings, review notes).</summary>
	Underline,
}

/// <summary>
/// The kinds of tagged text in an AI session report, whose colours the theme editor lists under
/// "AI Report". No report view of this tree tags any text yet, so only None is defined; a report
/// that tags text adds its kinds here.
/// </summary>
public enum AIReportTagType
{
	None,
}
