// Stand-in for the trained model that finds people in a picture, which no package served here ships
// for x64 and Arm alike. A person is taken to be where the skin-toned pixels are: it gives the region
// that holds them all, or none when fewer than one pixel in a hundred is skin-toned.
using SkiaSharp;
using System;

namespace GalrorenPlusSvc
{
	static class PersonDetector
	{
		public static SKRectI? Find(SKBitmap bitmap)
		{
			int left = bitmap.Width, top = bitmap.Height, right = 0, bottom = 0, count = 0;

			for (int y = 0; y < bitmap.Height; y++)
				for (int x = 0; x < bitmap.Width; x++)
				{
					SKColor c = bitmap.GetPixel(x, y);

					// Skin in daylight: bright enough, with red leading green and blue by a margin.
					if (c.Red > 95 && c.Green > 40 && c.Blue > 20 && c.Red - Math.Max(c.Green, c.Blue) > 15)
					{
						count++;
						left = Math.Min(left, x);
						top = Math.Min(top, y);
						right = Math.Max(right, x + 1);
						bottom = Math.Max(bottom, y + 1);
					}
				}

			if (count * 100L < (long)bitmap.Width * bitmap.Height)
				return null;

			return new SKRectI(left, top, right, bottom);
		}
	}
}
