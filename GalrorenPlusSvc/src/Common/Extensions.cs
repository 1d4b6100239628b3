using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Common
{
	static class Extensions
	{
		public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
		{
			return condition ? source.Where(predicate) : source;
		}

		public static Task WriteASCIIAsync(this Stream stream, string text)
		{
			return stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
		}
	}
}
