using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dravidor.Core.BinaryFiles;

/// <summary>
/// Writes plotted values to a CSV file: a "Time (s)" column, then one column per series, and one
/// line per time at which any series recorded a value (a series with no value at that time leaves
/// its cell empty). Values are numbers written with the invariant culture.
/// </summary>
public class CsvExporter
{
	readonly string[] _Names;
	readonly ISeriesData[] _Series;
	readonly PortableValueFormattingOptions _Options;

	public CsvExporter(string[] names, ISeriesData[] series, PortableValueFormattingOptions options)
	{
		if (names == null || series == null || names.Length != series.Length)
			throw new ArgumentException("Each exported series needs a name");
		_Names = names;
		_Series = series;
		_Options = options;
	}

	public void ExportToFile(string path)
	{
		using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
			Export(writer);
	}

	public void Export(TextWriter writer)
	{
		writer.WriteLine(string.Join(",", new[] { "Time (s)" }.Concat(_Names.Select(Quote))));

		// Every series' points, read once, merged by time.
		var points = _Series.Select(ReadPoints).ToArray();
		var rows = new SortedDictionary<double, double?[]>();
		for (int s = 0; s < points.Length; s++)
			foreach (var point in points[s])
			{
				if (!rows.TryGetValue(point.X, out var row))
					rows[point.X] = row = new double?[points.Length];
				row[s] = point.Y;
			}

		foreach (var row in rows)
		{
			var line = new StringBuilder(row.Key.ToString("R", CultureInfo.InvariantCulture));
			foreach (var value in row.Value)
			{
				line.Append(',');
				if (value.HasValue)
					line.Append(value.Value.ToString("R", CultureInfo.InvariantCulture));
			}
			writer.WriteLine(line.ToString());
		}
	}

	static List<(double X, double Y)> ReadPoints(ISeriesData series)
	{
		var result = new List<(double, double)>();
		int count = series?.GetCount() ?? 0;
		for (int i = 0; i < count; i++)
		{
			var point = series.GetPoint(i);
			result.Add((point.GetX(), point.GetY()));
		}
		return result;
	}

	static string Quote(string text)
	{
		text ??= "";
		if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
			return text;
		return "\"" + text.Replace("\"", "\"\"") + "\"";
	}
}
