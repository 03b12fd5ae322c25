/*
 * Records a target machine's environment variables and the resolved paths of its custom
 * directories, and serializes them as a "targetconfig" XML document. Fill collects the
 * environment, then resolves directories from the MSI template, then strips characters that are
 * invalid in XML from the variables. After that, GetEnvironment, GetAllPath, GetTargetPath and
 * IsCustomDir answer queries from the two lists. Fill appends to the lists rather than replacing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using BusinessLayer.Common.Utils;
using BusinessLayer.Helpers;
using BusinessLayer.Tables.Core.Directory;

namespace BusinessLayer.Utils.MachineConfiguration
{
	[XmlRoot(ElementName = "targetconfig")]
	public class MachineConfiguration
	{
		public MachineConfiguration()
		{
			// Both lists start empty, so Fill and the queries never see a null list.
			if (CustomDirectories == null)
			{
				CustomDirectories = new List<MachineDirectory>();
				EnvironmentVariables = new List<MachineEnvironment>();
			}
		}

		[XmlArray("customdirs")]
		[XmlArrayItem("dir")]
		public List<MachineDirectory> CustomDirectories { get; set; }

		[XmlArray("envvars")]
		[XmlArrayItem("env")]
		public List<MachineEnvironment> EnvironmentVariables { get; set; }

		/// <summary>
		/// Machine variables are stored as per-machine and user variables as per-user. A process
		/// variable is added only when no entry already has the same name (case-sensitive), and it
		/// is marked per-user, so GetEnvironment treats it like a user value.
		/// </summary>
		private void FillEnvironmet()
		{
			var machineVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
			var userVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User);
			var processVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);

			foreach (var key in machineVariables.Keys)
			{
				EnvironmentVariables.Add(new MachineEnvironment
				{
					Name = key as string,
					Value = machineVariables[key] as string,
					IsPerUser = false
				});
			}

			foreach (var key in userVariables.Keys)
			{
				EnvironmentVariables.Add(new MachineEnvironment
				{
					Name = key as string,
					Value = userVariables[key] as string,
					IsPerUser = true
				});
			}

			foreach (var key in processVariables.Keys)
			{
				if (!EnvironmentVariables.Any(item => item.Name.Equals(key as string)))
				{
					EnvironmentVariables.Add(new MachineEnvironment
					{
						Name = key as string,
						Value = processVariables[key] as string,
						IsPerUser = true
					});
				}
			}
		}

		private void FillCustomDirectories()
		{
			var pathElements = SystemData.MsiTemplate.Descendants("path");
			foreach (var pathElement in pathElements)
			{
				var parent = pathElement.Parent;
				if (parent == null)
				{
					continue;
				}

				// Skips path elements whose parent has no Directory_id or that have no path
				// attribute.
				var directoryIdAttribute = parent.Attribute("Directory_id");
				if (directoryIdAttribute == null)
				{
					continue;
				}

				var pathAttribute = pathElement.Attribute("path");
				if (pathAttribute == null)
				{
					continue;
				}

				var osMinVerAttribute = pathElement.Attribute("os_min_ver");
				// A missing os_min_ver or os_max_ver means a bound of 0 or 10, and a missing
				// SystemType means "x86". The element is kept only when the current OS version
				// lies within the bounds and the lowercased system type matches.
				var osMinVer = osMinVerAttribute == null ? 0 : SystemData.OsVersionCalc(osMinVerAttribute.Value, 0);
				var osMaxVerAttribute = pathElement.Attribute("os_max_ver");
				var osMaxVer = osMaxVerAttribute == null ? 10 : SystemData.OsVersionCalc(osMaxVerAttribute.Value, 10);
				var systemTypeAttrbute = pathElement.Attribute("SystemType");
				var systemType = systemTypeAttrbute == null ? "x86" : systemTypeAttrbute.Value.ToLower();

				if (!(osMinVer <= SystemData.OsVersion && osMaxVer >= SystemData.OsVersion && systemType == SystemData.SystemType))
				{
					continue;
				}

				string path;
				var pathIdAttribute = pathElement.Attribute("path_id");
				// A path_id is used as the path directly. Otherwise the path text is parsed, and
				// if parsing returns it unchanged nothing was resolved, so the element is skipped.
				if (pathIdAttribute != null)
				{
					path = pathIdAttribute.Value;
				}
				else
				{
					var xAttribute = pathElement.Attribute("path");
					if (xAttribute == null)
					{
						continue;
					}
					path = DirectoryParser.PathParser(xAttribute.Value);

					if (xAttribute.Value.Equals(path, StringComparison.Ordinal))
					{
						continue;
					}
				}

				if (!string.IsNullOrEmpty(path))
				{
					CustomDirectories.Add(new MachineDirectory(directoryIdAttribute.Value, path));
				}
			}
		}

		public void Fill()
		{
			FillEnvironmet();
			FillCustomDirectories();
			ClearInvalidChars();
		}

		/// <summary>
		/// Names match case-insensitively. With perMachine set, only the machine value counts, and
		/// "" is returned when it is missing.
		/// </summary>
		public string GetEnvironment(string name, bool perMachine = false)
		{
			var isPath = name.Equals("PATH", StringComparison.OrdinalIgnoreCase);
			var machineVar = EnvironmentVariables.FirstOrDefault(environment => !environment.IsPerUser &&
																				environment.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			var machineValue = machineVar == null ? null : machineVar.Value;

			if (perMachine)
			{
				return machineValue ?? string.Empty;
			}

			var userVar = EnvironmentVariables.FirstOrDefault(environment => environment.IsPerUser &&
																			 environment.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
			var userValue = userVar == null ? null : userVar.Value;

			// PATH joins both scopes with the machine value first, so machine "C:\A" and user
			// "C:\B" give "C:\A;C:\B". Other names let the user value win over the machine value.
			if (isPath && userValue != null && machineValue != null)
			{
				return String.Join(";", new[] { machineValue, userValue });
			}

			return userValue ?? machineValue ?? string.Empty;
		}

		/// <summary>
		/// Never returns null, because GetAllPath always returns at least one entry.
		/// </summary>
		public string GetTargetPath(string msiPath)
		{
			if (String.IsNullOrEmpty(msiPath))
			{
				throw new ArgumentException("msiPath can not be null or empty", "msiPath");
			}

			return GetAllPath(msiPath).FirstOrDefault();
		}

		public List<string> GetAllPath(string msiPath)
		{
			if (String.IsNullOrEmpty(msiPath))
			{
				throw new ArgumentException("msiPath can not be null or empty", "msiPath");
			}

			string firstElement;
			string restElements;
			// Leading backslashes are stripped and the first segment is used as the directory id.
			// For example, "\INSTALLDIR\App\x.dll" has id "INSTALLDIR" and rest "App\x.dll".
			var trimmedPath = msiPath.TrimStart('\\');
			var index = trimmedPath.IndexOf('\\');

			if (index != -1)
			{
				firstElement = trimmedPath.Substring(0, index);
				restElements = trimmedPath.Substring(index + 1, trimmedPath.Length - index - 1);
			}
			else
			{
				firstElement = trimmedPath;
				restElements = string.Empty;
			}

			// The id match is ordinal and case-sensitive, and every directory with that id adds
			// its own path.
			var userPathByDirId = CustomDirectories.Where(item => item.DirId.Equals(firstElement)).ToList();

			if (userPathByDirId.Any())
			{
				var result = new List<string>();
				foreach (var machineDirectory in userPathByDirId)
				{
					// A trailing backslash on FullPath is trimmed so the join has exactly one
					// separator. FullPath "D:\Prog\" with rest "App\x.dll" gives
					// "D:\Prog\App\x.dll".
					result.Add(machineDirectory.FullPath.TrimEnd('\\') + (!string.IsNullOrEmpty(restElements) ? "\\" + restElements : string.Empty));
				}
				return result;
			}

			// With no matching id, the input is returned unchanged, leading backslashes included.
			return new List<string> { msiPath };
		}

		public bool IsCustomDir(string dirId)
		{
			return CustomDirectories.Any(directory => directory.DirId == dirId);
		}

		/// <summary>
		/// Only environment variables are cleaned here; directory entries are left as they are.
		/// </summary>
		public void ClearInvalidChars()
		{
			foreach (var environmentVariable in EnvironmentVariables)
			{
				environmentVariable.Name = XmlFormatHelper.CleanInvalidXmlChars(environmentVariable.Name);
				environmentVariable.Value = XmlFormatHelper.CleanInvalidXmlChars(environmentVariable.Value);
			}
		}

	}
}
