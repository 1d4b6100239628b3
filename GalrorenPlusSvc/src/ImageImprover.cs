using SkiaSharp;
using System.Diagnostics;
using System.IO;

namespace GalrorenPlusSvc
{
	class ImageImprover
	{
		/// <summary>
		/// Masks the people in a picture and returns it as BMP; null when the picture can't be decoded
		/// or shows nobody, so that the original goes out. Records the milliseconds of each step in
		/// logRow when one is given.
		/// </summary>
		public byte[] Improve(byte[] data, bool isPNG, Proxy.LogRow logRow)
		{
			Stopwatch step = Stopwatch.StartNew();

			using SKCodec codec = SKCodec.Create(SKData.CreateCopy(data));
			if (codec == null)
				return null;

			using SKBitmap bitmap = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Unpremul));
			if (bitmap == null)
				return null;

			long read = Lap(step);
			SKRectI? person = PersonDetector.Find(bitmap);
			long people = Lap(step);

			if (person == null)
				return null;

			bitmap.Erase(SKColors.Black, person.Value);
			long mask = Lap(step);
			byte[] bmp = ToBmp(bitmap);

			if (logRow != null)
			{
				logRow.Read = read;
				logRow.People = people;
				logRow.Mask = mask;
				logRow.Save = Lap(step);
			}

			return bmp;
		}

		static long Lap(Stopwatch step)
		{
			long ms = step.ElapsedMilliseconds;
			step.Restart();
			return ms;
		}

		/// <summary>
		/// SkiaSharp writes no BMP: a 32-bit BMP is the BGRA rows behind a 54-byte header, the top row
		/// first when the height is negative.
		/// </summary>
		static byte[] ToBmp(SKBitmap bitmap)
		{
			byte[] pixels = bitmap.Bytes;
			MemoryStream bmp = new MemoryStream();

			using (BinaryWriter writer = new BinaryWriter(bmp))
			{
				writer.Write((byte)'B');
				writer.Write((byte)'M');
				writer.Write(54 + pixels.Length);
				writer.Write(0);
				writer.Write(54);
				writer.Write(40);
				writer.Write(bitmap.Width);
				writer.Write(-bitmap.Height);
				writer.Write((short)1);
				writer.Write((short)32);
				writer.Write(0);
				writer.Write(pixels.Length);
				writer.Write(new byte[16]);
				writer.Write(pixels);
			}

			return bmp.ToArray();
		}
	}
}
