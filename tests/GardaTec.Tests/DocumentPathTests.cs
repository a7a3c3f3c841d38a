using Dravidor.IDE.Interfaces.DataStructures;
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

	[Fact]
	public void RelatesPathsToABaseDirectory()
	{
		const PathSemanticsFlags flags = PathSemanticsFlags.DefaultForPathArguments;
		Assert.Equal("src/a.c", NameSanitizer.GetRelativePath(@"C:\proj", @"C:\proj\src\a.c", NameSanitizer.PathRelation.Relative, flags));
		Assert.Equal(".", NameSanitizer.GetRelativePath("/proj/", "/proj", NameSanitizer.PathRelation.Relative, flags));
		Assert.Null(NameSanitizer.GetRelativePath("/proj", "/lib/b.h", NameSanitizer.PathRelation.Relative, flags));
		Assert.Equal("../lib/b.h", NameSanitizer.GetRelativePath("/proj/x", "/proj/lib/b.h", NameSanitizer.PathRelation.AllowOutOfTree, flags));
		Assert.Equal("/lib/b.h", NameSanitizer.GetRelativePathIfSubordinate("/proj", "/lib/b.h", NameSanitizer.PathRelation.FullPath, flags));
		Assert.Equal("./src/a.c", NameSanitizer.GetRelativePathIfSubordinate("/proj", "/proj/src/a.c", NameSanitizer.PathRelation.FullPath, PathSemanticsFlags.PreferSubordinatesWithDot));
		Assert.True(NameSanitizer.IsInsideDirectory(@"C:\Proj\A.c", @"c:\proj", PathSemanticsFlags.CaseInsensitive));
		Assert.False(NameSanitizer.IsInsideDirectory("/proj2/a.c", "/proj", PathSemanticsFlags.None));
	}

	[Fact]
	public void ResolvesTheProjectsOfAWorkspaceSnapshot()
	{
		var reference = new WorkspaceSnapshot.ProjectReference { Type = "cmake", RelativePath = "../fw/app/./CMakeLists.txt" };
		var resolved = reference.Resolve("/home/user/ws");
		Assert.Equal("/home/user/fw/app/CMakeLists.txt", resolved.Path.FullPath);
		Assert.Equal("cmake", resolved.Type);
		Assert.Equal(@"C:\ws\p.sysproj", NameSanitizer.Norm2AbsPath(@"C:\ws\sub", @"..\p.sysproj"));
	}
}

