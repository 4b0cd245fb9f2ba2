/*
 * Static helpers for list cloning and comparison, string conversion, the Program Files folder,
 * BOM-based encoding detection and filtered recursive copying. Each method stands alone and keeps
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using IWshRuntimeLibrary;

using File = System.IO.File;

namespace InstInterface
{
	public static class Utils
	{
		/// <summary>
		/// Clones element by element; a null source or a null element throws.
		/// </summary>
		public static List<T> Clones<T>(List<T> source) where T: ICloneable
		{
			var result = new List<T>();
			foreach (var si in source)
			{
				result.Add((T)si.Clone());
			}
			return result;
		}

		/// <summary>
		/// Both null compare equal, one null does not; otherwise counts must match and every pair
		/// must CompareTo zero, e.g. [1,2] against [1,3] gives false. All pairs are checked without
		/// stopping early.
		/// </summary>
		public static bool Compare<T>(List<T> source, List<T> target) where T : IComparable
		{
			if (source == null)
			{
				return target == null;
			}

			if (target == null)
			{
				return false;
			}

			bool result = true;
			if (source.Count != target.Count)
				return false;
			for (var i = 0; i < source.Count; i++)
				result &= source[i].CompareTo(target[i]) == 0;
			return result;
		}

		public static string JoinToString<T>(List<T> source, string separator)
		{
			return string.Join(separator, source.ConvertAll(x => x.ToString()).ToArray());
		}

		public static List<string> SplitToList(string source, string separator)
		{
			// Empty pieces are dropped, so "a,,b" split on "," gives a and b.
			return new List<string>(source.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries));
		}

		public static string ProgramFilesx86()
		{
			// On a 64-bit OS this returns the x86 folder, else the normal one.
			return Environment.GetEnvironmentVariable(OSVersionInfo.OSBits == OSVersionInfo.SoftwareArchitecture.Bit64 ? "ProgramFiles(x86)" : "ProgramFiles");
		}

		/// <summary>
		/// Returns UTF8 only when the first three bytes are the UTF-8 BOM; files without it,
		/// including ones shorter than three bytes (the buffer stays zeroed), get Encoding.Default.
		/// </summary>
		public static System.Text.Encoding DetectEncodingUtf8OrAnsi(string fileName)
		{
			var unicode = System.Text.Encoding.Default;
			var bom = new byte[3];
			using (var file = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				file.Read(bom, 0, 3);
			}

			if (bom.Length > 2 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
			{
				unicode = System.Text.Encoding.UTF8;
			}
			return unicode;
		}

		/// <summary>
		/// Copies a file or a whole tree. Both filters are comma lists matched with EndsWith on the
		/// full path. notEndWith skips matching files and directories alike. hasExtensions, when
		/// non-empty, keeps only files ending with one of its entries; no dot is added, so "dll"
		/// matches any name ending in dll. Existing targets are overwritten.
		/// </summary>
		public static void Copy(string pathSource, string pathTarget, string hasExtensions, string notEndWith)
		{
			try
			{
				var hasExtensionList = new List<string>();
				if (!string.IsNullOrEmpty(hasExtensions))
					hasExtensionList.AddRange(hasExtensions.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries));

				var notEndWithList = new List<string>();
				if (!string.IsNullOrEmpty(notEndWith))
					notEndWithList.AddRange(notEndWith.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries));

				if (notEndWithList.Any(pathSource.EndsWith))
					return;

				if ((File.GetAttributes(pathSource) & FileAttributes.Directory) == FileAttributes.Directory)
				{
					if (!Directory.Exists(pathTarget))
					{
						Directory.CreateDirectory(pathTarget);
					}

					string[] files = Directory.GetFileSystemEntries(pathSource);

					foreach (string element in files)
						Copy(element, pathTarget + @"\" + Path.GetFileName(element), hasExtensions, notEndWith);
				}
				else
				{
					if (hasExtensionList.Count > 0 && !hasExtensionList.Aggregate(false, (current, extension) => current || pathSource.EndsWith(extension)))
						return;

					File.Copy(pathSource, pathTarget, true);
				}

			} catch (Exception e)
			{
				// Every recursion level logs and rethrows, so one failure deep in a tree is logged
				// once per level.
				Logger.Write(string.Empty, e);
				throw;
			}
		}
	}
}
