/*
 * Describes a test selection given either as explicit cases or as files with sections.
 * GetMatchingCases merges the explicit cases with the selected cases from the sections' groups,
 * while GetDescription uses only the sections.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Tools;

public class TestSelection
{
    public readonly CodeEdit[] Files;
    public readonly LocalSymbolSet[] Sections;
    public readonly TestCase[] Cases;
    public SourceLocation2[] Tags;

    /// <summary>
    /// Files is not checked, and neither constructor sets Tags, so it stays null unless assigned
    /// later.
    /// </summary>
    public bool IsEmpty => Sections.IsNullOrEmpty() && Cases.IsNullOrEmpty() && Tags.IsNullOrEmpty();

    public TestSelection(TestCase[] cases)
    {
        Files = null;
        Sections = null;
        Cases = cases;
    }

    public TestSelection(CodeEdit[] files, LocalSymbolSet[] sections)
    {
        Files = files;
        Sections = sections;
        Cases = null;
    }

    public TestCase[] GetMatchingCases()
    {
        List<TestCase> result = ((IEnumerable<TestCase>)Cases).EnsureNotNull().ToList();
        // A null Sections adds nothing, so the case-only constructor yields just its explicit
        // cases; a case present both ways is added twice.
        foreach (var section in Sections ?? new LocalSymbolSet[0])
        {
            foreach (var group in section.GetGroups())
            {
                foreach (var testCase in group.GetCases())
                {
                    if (testCase.IsSelected())
                        result.Add(testCase);
                }
            }
        }
        return result.ToArray();
    }

    public string GetDescription()
    {
        return SectionDescriber.Describe(Sections);
    }
}
