// Stand-in for the Csv package, which no registry here serves: only the writer that Proxy calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Csv
{
	static class CsvWriter
	{
		public static void Write(TextWriter writer, string[] headers, IEnumerable<string[]> rows, char separator, bool skipHeaderRow)
		{
			foreach (string[] row in skipHeaderRow ? rows : rows.Prepend(headers))
				writer.WriteLine(string.Join(separator, row.Select(field => Quote(field, separator))));
		}

		// A field that holds the separator, a quote or a line break goes in quotes, its quotes doubled.
		static string Quote(string field, char separator)
		{
			if (field.IndexOfAny(new[] { separator, '"', '\r', '\n' }) < 0)
				return field;

			return "\"" + field.Replace("\"", "\"\"") + "\"";
		}
	}
}
