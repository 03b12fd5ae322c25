/*
 * Reads an MSI log to collect the properties it reports, and decides whether a property should be
 * kept by checking it against vendor patterns and the configured machine directories.
 */
using BusinessLayer.Configurations;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZetaLongPaths.Native;
using ZetaLongPaths;

namespace BusinessLayer.Utils
{
	public static class MsiLogParser
	{
		/// <summary>
		/// Matches lines such as "Property(S): NAME = value" or with C, in any letter case; the
		/// name is word characters only and the value is the rest of the line, possibly empty.
		/// </summary>
		private static readonly Regex rxProperty = new Regex(@"^Property\([SC]\): (?<name>\w+) = (?<value>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		
		public static Dictionary<string, string> GetMsiProperties(string logFilePath)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();

			try
			{
				// The log is opened through a long-path handle, and the reader picks the encoding
				// from a byte order mark when one is present.
				using (FileStream fileStream = new FileStream(ZlpIOHelper.CreateFileHandle(logFilePath, CreationDisposition.OpenExisting, ZetaLongPaths.Native.FileAccess.GenericRead, ZetaLongPaths.Native.FileShare.Read), System.IO.FileAccess.Read))
				using (StreamReader reader = new StreamReader(fileStream, true))
				{
					while (!reader.EndOfStream)
					{
						var line = reader.ReadLine();
						if (line == null)
						{
							break;
						}

						if (rxProperty.IsMatch(line))
						{
							var match = rxProperty.Match(line);
							string propertyName = match.Groups["name"].Value;
							string propertyValue = match.Groups["value"].Value;

							// A property logged more than once keeps its last value.
							if (dict.ContainsKey(propertyName))
							{
								dict[propertyName] = propertyValue;
							}
							else
							{
								dict.Add(propertyName, propertyValue);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any failure, including a missing file, is logged and the properties read so far
				// are returned.
				Logger.Log(LogLevel.Error, e.Message);
				return dict;
			}

			return dict;
		}

		public static bool IsIncludePropertyMst(string propertyName, string propertyValue, bool useMachineConfig = true)
		{
			// A name or value matching a vendor pattern is excluded. Otherwise the value, with
			// trailing backslashes removed, must not contain any custom directory path; the paths
			// come from the current machine when useMachineConfig is true or no diff model exists,
			// and from the diff model's machine config otherwise.
			if (GeneralConfiguration.MSITemplate.IsVendorProperty(propertyName, MsiTemplate.VendorRegexType.Name, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
				|| GeneralConfiguration.MSITemplate.IsVendorProperty(propertyValue, MsiTemplate.VendorRegexType.Value, RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
			{
				return false;
			}

			//check if it is not a directory path that we take from current machine
			return !(useMachineConfig || GeneralConfiguration.DiffFileModel == null 
						? GeneralConfiguration.CurrentMachineCustomDirectories 
						: GeneralConfiguration.DiffFileModel.MachineConfig.CustomDirectories)
				.Any(x => propertyValue.TrimEnd('\\').Contains(x.FullPath));
		}
	}

}
