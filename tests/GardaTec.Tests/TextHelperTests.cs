using System;
using System.Collections.Generic;
using DravidorDevTools.FileFormats;
using Xunit;

public class PluralizerTests
{
	[Fact]
	public void PutsTheNounInTheRightNumber()
	{
		Assert.Equal("1 file", Pluralizer.Pluralize(1, "file", Pluralizer.CountFormat.Default));
		Assert.Equal("3 stack frames", Pluralizer.Pluralize(3, "stack frame", Pluralizer.CountFormat.Default));
		Assert.Equal("2 entries", Pluralizer.Pluralize(2, "entry", Pluralizer.CountFormat.Default));
		Assert.Equal("1,500 matches", Pluralizer.Pluralize(1500, "match", Pluralizer.CountFormat.Default));
		Assert.Equal("1500 matches", Pluralizer.Pluralize(1500, "match", Pluralizer.CountFormat.Compact));
		Assert.Null(Pluralizer.Pluralize(0, "project", Pluralizer.CountFormat.OmitZero));
	}

	[Fact]
	public void SplitsAtTheSeparatorOrFallsBack()
	{
		Assert.Equal(new KeyValuePair<string, string>("a.b", "txt"), Pluralizer.SplitAtLast("a.b.txt", '.', "a.b.txt", null));
		Assert.Equal(new KeyValuePair<string, string>("open", "x y"), Pluralizer.SplitAtFirst("open x y", ' ', "open x y", null));
		Assert.Equal(new KeyValuePair<string, string>("probe", null), Pluralizer.SplitAtFirst("probe", ' ', "probe", null));
		Assert.Equal("Move Up", Pluralizer.SubstringAfterLast("Edit/Move Up", '/', "Edit/Move Up"));
		Assert.Equal("Parse XML File", Pluralizer.SplitCamelCase("ParseXMLFile"));
		Assert.Equal("1.5 KB", Pluralizer.FormatSize(1536, true));
	}
}

public class JsonTests
{
	[Fact]
	public void ParsesLooksUpAndFormatsBack()
	{
		var text = "{\"model\":\"m1\",\"usage\":{\"prompt_tokens\":12},\"choices\":[{\"text\":\"a\\n\\\"b\\\"\"}],\"ok\":true,\"t\":0.5,\"none\":null}";
		var root = (JSONObject.Dictionary)JsonParser.Parse(text);
		Assert.Equal(12, ((JSONObject.Int)root.TryLookupByPath("usage.prompt_tokens")).Value);
		Assert.Equal("a\n\"b\"", ((JSONObject.String)root.TryLookupByPath("choices.0.text")).Value);
		Assert.Null(root.TryLookupByPath("usage.missing.deeper"));
		Assert.Equal("m1", root.TryGetString("model"));
		Assert.Equal(text, root.Format(JSONObject.FormatFlags.Compact));
		Assert.Equal(root.Format(), JsonParser.Parse(root.Format()).Format());
	}

	[Fact]
	public void RejectsMalformedText()
	{
		Assert.Throws<FormatException>(() => JsonParser.Parse("{\"a\":1,}"));
		Assert.Throws<FormatException>(() => JsonParser.Parse("[1 2]"));
		Assert.Throws<FormatException>(() => JsonParser.Parse("\"open"));
	}
}
