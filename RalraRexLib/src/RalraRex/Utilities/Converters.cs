/*
 * Converts values into display or storage forms: byte counts into localized size text, id and
 * string lists into comma-separated SQL fragments, and images and icons to and from Base64. The
 * Base64 readers return the caller's default on any failure, while the writers let exceptions
 * reach the caller. resizeImage redraws an image at a new size and returns a copy held in its own
 * memory stream.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace RalraRex.Utilities
{
	public class Converters
	{
		private const float GB = 1073741824;
		private const float MB = 1048576;
		private const float KB = 1024;

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		extern static bool DestroyIcon(IntPtr handle);

		/// <summary>
		/// Picks the largest unit the count reaches, shifts it down to the next smaller unit and
		/// divides by 1024 to keep fractions. Example: 1572864 bytes is at least 1048576, so tmp =
		/// 1572864 &gt;&gt; 10 = 1536, and 1536 / 1024 gives "1.5 MB".
		/// </summary>
		public static string autoConvertBytes(long bytes)
		{
			string prefix = (bytes < 0 ? "-" : "");
			double tmp = (bytes < 0 ? -bytes : bytes);
			string suffix;

			if(bytes >= 1152921504606846976L) //Exabyte
			{
				suffix = GetText.L._("EB");
				// The threshold is 2^60, so shifting by 50 leaves whole petabytes, which the later
				// divide by 1024 turns into exabytes.
				tmp = (bytes >> 50);
			}
			else if(bytes >= 1125899906842624L) //Petabyte
			{
				suffix = GetText.L._("PB");
				tmp = (bytes >> 40);
			}
			else if(bytes >= 1099511627776L) //Terabyte
			{
				suffix = GetText.L._("TB");
				tmp = (bytes >> 30);
			}
			else if(bytes >= 1073741824L) //Gigabyte
			{
				suffix = GetText.L._("GB");
				tmp = (bytes >> 20);
			}
			else if(bytes >= 1048576L) //Megabyte
			{
				suffix = GetText.L._("MB");
				tmp = (bytes >> 10);
			}
			else if(bytes >= 1024L) //Kilobyte
			{
				suffix = GetText.L._("KB");
				tmp = bytes;
			}
			else
			{	
				//Pluralize certain messages using gettext
				return bytes.ToString(prefix + GetText.L._p("0 Byte", "0 Bytes", bytes));
			}

			tmp /= KB;
			// "0.##" drops trailing zeros, so 1.50 prints as "1.5" and 2.00 as "2".
			return prefix + tmp.ToString("0.## ") + suffix;
		}

		/// <summary>
		/// Rounds to the nearest kilobyte and lifts any positive count that rounds to 0 up to 1, so
		/// 300 bytes shows "1 KB". Math.Round rounds halves to even, so 1536 bytes gives 2 and 2560
		/// bytes also gives 2.
		/// </summary>
		public static string convertBytesToKiloBytes(long bytes)
		{
			double dblBytes = 0;
			double.TryParse(bytes.ToString(), out dblBytes);
			int result = (int)Math.Round((dblBytes / KB), 0);
			if(dblBytes > 0 && result == 0)
				result++;
			return string.Format(GetText.L._("{0:N0} KB"), result);
		}
		
		/// <summary>
		/// Joins with commas and trims the trailing one, e.g. [3, 7] gives "3,7"; an empty list
		/// gives "" and a null list is caught and also gives "".
		/// </summary>
		public static string getCSVFromIdList(List<long> values)
		{
			try
			{
				string result = "";
				
				foreach(long value in values)
					result += value + ",";
					
				return result.TrimEnd(',');
			}
			catch(Exception) { return ""; }
		}
		
		/// <summary>
		/// Escapes each value with DBUtils.sqliteEscapeString and optionally wraps it in single
		/// quotes, e.g. ["a", "b"] gives "'a','b'", ready for an SQL IN list.
		/// </summary>
		public static string getCSVFromStringList(List<string> values, bool useQuotes = true)
		{
			try
			{
				string sqlQuote = (useQuotes ? "'" : "");
				string result = "";
				
				foreach(string value in values)
					result += sqlQuote + Database.DBUtils.sqliteEscapeString(value) + sqlQuote + ",";
				
				return result.TrimStart(',').TrimEnd(',');
			}
			catch(Exception) { return ""; }
		}

		public static Icon iconFromBase64String(string base64Icon, Icon defaultIcon)
		{
			try
			{
				// Malformed Base64 throws here and ends in the default icon.
				byte[] iconBytes = Convert.FromBase64String(base64Icon);
				using(Stream iconStream = new MemoryStream(iconBytes))
					return new Icon(iconStream);
			}
			catch(Exception) { return defaultIcon; }
		}

		public static Image imageFromBase64String(string base64Image, Image defaultImage)
		{
			try
			{
				byte[] imageBytes = Convert.FromBase64String(base64Image);
				// Left open: the image reads from its stream for as long as it lives.
				return Image.FromStream(new MemoryStream(imageBytes));
			}
			catch(Exception) { return defaultImage; }
		}

		public static Bitmap bitmapFromBase64String(string base64Image, Bitmap defaultBitmap)
		{
			try
			{
				byte[] imageBytes = Convert.FromBase64String(base64Image);
				using(Stream imageStream = new MemoryStream(imageBytes))
					return new Bitmap(Image.FromStream(imageStream));
			}
			catch(Exception) { return defaultBitmap; }
		}

		public static string imageToBase64String(Image image, ImageFormat format)
		{
			// Draws the image into a fresh bitmap and saves that copy in the requested format.
			using(Bitmap bitmap = new Bitmap(image))
			using(MemoryStream ms = new MemoryStream())
			{
				bitmap.Save(ms, format);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		public static string imageToBase64String(Image image)
		{
			// Saves in the image's own format, falling back to PNG when that format has no encoder
			// (a bitmap made in memory, an icon).
			return imageToBase64String(image, (Array.Exists(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == image.RawFormat.Guid) ? image.RawFormat : ImageFormat.Png));
		}

		public static string iconToBase64String(Icon icon)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				// Icon.Save writes the icon in ICO file format.
				icon.Save(ms);
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		public static void iconToFile(Icon ico, string outputFile)
		{
			// FileMode.Create replaces any existing file at that path.
			using(FileStream fs = new FileStream(outputFile, FileMode.Create))
				ico.Save(fs);
		}

		/// <summary>
		/// Stretches the image to exactly width by height without keeping the aspect ratio.
		/// </summary>
		public static Image resizeImage(Image image, int width, int height)
		{
			using(Bitmap resizedImg = new Bitmap(width, height))
			{
				using(Graphics graphics = Graphics.FromImage(resizedImg))
				{
					// These settings favor quality over speed for smoother scaling and edges.
					graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
					graphics.SmoothingMode = SmoothingMode.AntiAlias;
					graphics.CompositingQuality = CompositingQuality.HighQuality;
					graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
					graphics.DrawImage(image, 0, 0, width, height);
				}

				//Serialize the image so that it no longer has filesystem references; the image
				//reads from its stream for as long as it lives, so it gets one of its own
				using(MemoryStream ms = new MemoryStream())
				{
					resizedImg.Save(ms, ImageFormat.Png);
					return Image.FromStream(new MemoryStream(ms.ToArray()));
				}
			}
		}
	}
}
