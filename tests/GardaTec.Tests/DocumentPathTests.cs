using DravidorDevTools.Documents;
using Xunit;

public class DocumentPathTests
{
	[Fact]
	public void ParsesTheComponentsOfAPath()
	{
		var path = new DocumentPath("/home/user/project/main.cpp", null, true);
		Assert.Equal("main.cpp", path.FileName);
		Assert.Equal(".cpp", path.Extension);
		Assert.Equal("main", path.NameWithoutExtension);
		Assert.Equal("/home/user/project", path.Parent().FullPath);
		Assert.Equal("/", new DocumentPath("/home", null, true).Parent().FullPath);
		Assert.Equal(@"C:\", new DocumentPath(@"C:\src", null, false).Parent().FullPath);
	}

	[Fact]
	public void CombinesWithTheSeparatorThePathUses()
	{
		Assert.Equal("/src/lib/a.c", new DocumentPath("/src", "remote").CombineWithComponent("lib/a.c").FullPath);
		Assert.Equal(@"C:\src\a.c", new DocumentPath(@"C:\src\", null).CombineWithComponent("a.c").FullPath);
		var absolute = new DocumentPath("/src", "remote").CombineWithComponent("/etc/x");
		Assert.Equal("/etc/x", absolute.FullPath);
		Assert.Equal("remote", absolute.TargetID);
	}

	[Fact]
	public void ComparesByTargetCaseRuleAndSeparators()
	{
		Assert.Equal(new DocumentPath(@"C:\Src\A.c", null, false), new DocumentPath("c:/src/a.c/", null, false));
		Assert.NotEqual(new DocumentPath("/src/A.c", null, true), new DocumentPath("/src/a.c", null, true));
		Assert.NotEqual(new DocumentPath("/src/a.c", "tracefile", true), new DocumentPath("/src/a.c", null, true));
		Assert.False(default(DocumentPath).IsValid);
		Assert.Null(default(DocumentPath).Extension);
	}
}
