/*
 * Turns a captured diff file into a Windows app package. It empties and prepares a package root
 * folder, copies the virtual file system into it, exports the registry and writes an XML manifest.
 * It then packs that folder into a package, signs it, and can also build a bundle and an App
 * Installer file. The constructor derives every folder path from the destination path and creates
 * a path processor and a file-system builder that share the same package root. Callers drive the
 * steps through the public methods in order. The manifest's executable paths depend on the
 * directory mappings the file-system builder records while copying.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.AppX;
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.BaseConverter;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.AppV;
using BusinessLayer.DiffModel.AppX;
using BusinessLayer.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using AppXBuilder.DataObjects;
using AppXBuilder.Interfaces;
using AppXBuilder.RegistryConverters;
using AppXBuilder.UwpClient;
using VALVINEX.Common.Logging;
using ZetaLongPaths;
using AppxArchitecture = BusinessLayer.Common.AppX.Manifest.AppxArchitectureEnum;

namespace AppXBuilder
{
	/// <summary>
	/// Public methods are separate build steps, each reporting progress through
	/// OnConversionProgressChanged, instead of one ConvertPackage call.
	/// </summary>
	public class MgpToAppXConverter : BasicPackageConverver
	{
		/// <summary>
		/// Host build thresholds: below 14393 protocol and file-type extensions are dropped; below
		/// 15063 the open verb is stripped from file-type associations.
		/// </summary>
		const int windowsBuild_14393 = 14393;
		const int windowsBuild_15063 = 15063;
		const string openVerb = "open";

		private readonly string assetsFolderPath;
		private readonly DiffFile diffFile;
		private readonly string packageRootPath;
		private readonly string destinationPath;
		private readonly string appRootFolder;
		private IMappedPathProcessor fileProcessor;
		private AppXFileSystemBuilder vfsBuilder;
		/// <summary>
		/// Captured once from the running OS; only InitAppManifestExtensions reads it, while the
		/// validation and manifest code query Environment directly.
		/// </summary>
		private int windowsBuild;


		public const string PackageRootFolderName = "PackageRoot";

		private readonly CancellationTokenSource cancellationTokenSource;
		/// <summary>
		/// Cached after the first self-signed certificate is made, so later SignPackage calls on
		/// the same converter reuse that certificate instead of creating a new one.
		/// </summary>
		private string generatedCertificateFilePath;

		/// <summary>
		/// diffFile and its AppXProperties are read at once, so both must be non-null; only the
		/// cancellation source is checked explicitly.
		/// </summary>
		public MgpToAppXConverter(DiffFile diffFile, string destinationPath, CancellationTokenSource cancellationTokenSource)
		{
			if (cancellationTokenSource == null)
			{
				throw new ArgumentNullException(nameof(cancellationTokenSource));
			}

			this.diffFile = diffFile;
			appRootFolder = diffFile.AppXProperties.ApplicationRootFolder;
			this.destinationPath = destinationPath;
			this.cancellationTokenSource = cancellationTokenSource;
			// For destination C:\Out this gives C:\Out\PackageRoot, and the assets folder becomes
			// C:\Out\PackageRoot\Assets.
			packageRootPath = ZlpPathHelper.Combine(destinationPath, PackageRootFolderName);
			assetsFolderPath = ZlpPathHelper.Combine(packageRootPath, "Assets");
			fileProcessor = new AppXPathsProcessor(diffFile, appRootFolder, packageRootPath);
			windowsBuild = Environment.OSVersion.Version.Build;
			// The builder gets the same progress callback, so its copy messages reach the same
			// listeners as this class's own messages.
			vfsBuilder = new AppXFileSystemBuilder(diffFile, fileProcessor, packageRootPath, appRootFolder, OnConversionProgressChanged);
		}

		/// <summary>
		/// Does nothing unless ToSign is set; otherwise the package file must already exist or an
		/// ArgumentException is thrown.
		/// </summary>
		public void SignPackage(string packagePath)
		{
			if (diffFile.AppXProperties.ToSign)
			{
				if (!new ZlpFileInfo(packagePath).Exists)
				{
					throw new ArgumentException("Can't find file to sign. File name: " + packagePath);
				}

				AppxBuilder builder = new AppxBuilder(OnConversionProgressChanged);

				OnConversionProgressChanged("Signing " + packagePath, ProgressMessageType.Information);

				bool isSignSucceeded;
				if (!diffFile.AppXProperties.IsSignatureProvided)
				{
					if (generatedCertificateFilePath == null)
					{
						generatedCertificateFilePath = ZlpPathHelper.Combine(destinationPath, "auto-generated.pfx");
						if (new ZlpFileInfo(generatedCertificateFilePath).Exists)
						{
							Logger.Log(LogLevel.Info, "Self signed certificate exists and will be deleted: " + generatedCertificateFilePath);
							ZlpIOHelper.DeleteFile(generatedCertificateFilePath);
						}

						CryptoHelper.CreateSelfSignedCertificate(diffFile.AppXProperties.Publisher, diffFile.AppXProperties.SelfSignedCertificatePassword,
							generatedCertificateFilePath);
					}

					isSignSucceeded = builder.Sign(packagePath, generatedCertificateFilePath, diffFile.AppXProperties.SelfSignedCertificatePassword);
				}
				else
				{
					string path = diffFile.AppXProperties.CertificateFilePath;
					isSignSucceeded = builder.Sign(packagePath, path, diffFile.AppXProperties.CertificatePassword);
				}

				// Sign reports failure as false rather than throwing, so the result is turned into
				// an exception here to stop the build.
				if (!isSignSucceeded)
				{
					throw new Exception("Error occurred during package sign!");
				}
			}
		}

		/// <summary>
		/// Runs in a fixed order: empty the package root, return quietly if cancellation was
		/// requested, then copy the file system.
		/// </summary>
		public void ValidatePackagePropertiesAndBuildFileSystem()
		{
			OnConversionProgressChanged(Messages.GetText("Appv_Build_Progress_Initializing_Package"), ProgressMessageType.Information);
			InitPackageRoot();

			if (cancellationTokenSource.IsCancellationRequested)
			{
				return;
			}

			// A file or directory that could not be copied stops the build (the paths are logged).
			if (!vfsBuilder.PrepareFileSystem())
			{
				throw new Exception("Some files or directories were not copied to the package; see the log.");
			}
		}

		public void ConvertRegistry()
		{
			OnConversionProgressChanged("Exporting registry", ProgressMessageType.Information);

			// BuildAppx selects the AppX registry converter; otherwise the MSIX one is used. Both
			// write into the package root and are disposed after Convert.
			var registryConverter = diffFile.AppXProperties.BuildAppx
				? (RegistryConverter)new AppxRegistryConverter(OnConversionProgressChanged, diffFile)
				: new MsixRegistryConverter(OnConversionProgressChanged, diffFile);
			using (registryConverter)
			{
				registryConverter.Convert(packageRootPath);
			}
		}

		/// <summary>
		/// Packs everything currently in the package root, so registry export and manifest
		/// generation must already have written their files there.
		/// </summary>
		public string BuildPackage(string packagePath)
		{
			OnConversionProgressChanged("Creating " + packagePath, ProgressMessageType.Information);
			new AppxPackageWriter(packageRootPath, packagePath, OnConversionProgressChanged).WritePackage();
			return packagePath;
		}

		/// <summary>
		/// Passes the configured package version to the bundle writer along with the list of
		/// package files.
		/// </summary>
		public void CreateBundle(List<string> packagesToAdd, string outputBundleFileName)
		{
			OnConversionProgressChanged("Creating bundle " + outputBundleFileName, ProgressMessageType.Information);
			new BundleWriter(packagesToAdd, outputBundleFileName, destinationPath, OnConversionProgressChanged, diffFile.AppXProperties.Version).BuildBundle();
		}

		/// <summary>
		/// The App Installer writer reads its remaining settings from the diff file in Build.
		/// </summary>
		public void CreateAppInstaller(string bundleFileName, List<PackageArchitectureInfo> packageFileArhitectures)
		{
			OnConversionProgressChanged("Creating App Installer", ProgressMessageType.Information);
			new AppInstallerWriter(bundleFileName, packageFileArhitectures, OnConversionProgressChanged).Build(diffFile);
		}

		/// <summary>
		/// Checks run in order, so the first failure is the one reported. A logo must be chosen and
		/// exist, the host must be build 14393 or newer, and an MSIX bundle needs build 17701 or
		/// newer. For example, build 16299 with CreateBundle set and BuildAppx clear throws.
		/// </summary>
		public void ValidatePackageProperties()
		{
			OnConversionProgressChanged("Validating package properties", ProgressMessageType.Information);

			if (string.IsNullOrEmpty(diffFile.AppXProperties.Scale100LogoSettings.LogoFilePath))
			{
				throw new Exception("Logo file is not selected");
			}

			if (!ZlpIOHelper.FileExists(diffFile.AppXProperties.Scale100LogoSettings.LogoFilePath))
			{
				throw new FileNotFoundException("Can't find logo file " + diffFile.AppXProperties.Scale100LogoSettings.LogoFilePath);
			}

			if (Environment.OSVersion.Version.Build < windowsBuild_14393)
			{
				throw new Exception(Messages.GetText("UWP_WindowsVersionLimitation"));
			}

			if (diffFile.AppXProperties.CreateBundle && !diffFile.AppXProperties.BuildAppx)
			{
				var MaxOsVersionForBundleValidation = 17701;
				if (Environment.OSVersion.Version.Build < MaxOsVersionForBundleValidation)
				{
					throw new Exception(Messages.GetText("UWP_WindowsVersionBundleLimitation"));
				}
			}
		}

		/// <summary>
		/// An existing root folder is emptied in place, with subfolders deleted recursively, rather
		/// than removed. The Assets folder is then recreated because manifest generation copies
		/// logos into it.
		/// </summary>
		private void InitPackageRoot()
		{
			if (string.IsNullOrEmpty(packageRootPath))
			{
				throw new InvalidDataException("Package root can't be null or empty string");
			}

			if (ZlpIOHelper.DirectoryExists(packageRootPath))
			{
				foreach (ZlpDirectoryInfo directory in ZlpIOHelper.GetDirectories(packageRootPath, "*"))
				{
					directory.Delete(true);
				}

				foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(packageRootPath, "*.*"))
				{
					file.Delete();
				}
			}
			else
			{
				ZlpIOHelper.CreateDirectory(packageRootPath);
			}

			ZlpIOHelper.CreateDirectory(assetsFolderPath);
		}

		/// <summary>
		/// Copies the main logo into Assets and builds the manifest object from the package
		/// properties. It then serializes it to manifestPath with the namespace prefixes declared
		/// below and returns the same path.
		/// </summary>
		public string GenerateManifestFile(AppxArchitecture appxArchitecture, string manifestPath)
		{
			string displayName = ZlpPathHelper.GetFileNameFromFilePath(manifestPath);
			OnConversionProgressChanged("Generating manifest " + displayName, ProgressMessageType.Information);

			var appXPackageProperties = diffFile.AppXProperties;

			string logoVfsFileName = appXPackageProperties.Scale100LogoSettings.LogoFilePathContainer.CreateVFSFileName();
			string logoAbsoluteImagePath = ZlpPathHelper.Combine(assetsFolderPath, logoVfsFileName);

			ZlpIOHelper.CopyFile(appXPackageProperties.Scale100LogoSettings.LogoFilePath, logoAbsoluteImagePath, true);
			// The manifest Logo uses the container's manifest file name, while the copy above uses
			// its VFS file name; the two are produced by separate methods of the container.
			var props = new Properties
			{
				DisplayName = appXPackageProperties.AppDisplayName,
				Logo = @"Assets\" + appXPackageProperties.Scale100LogoSettings.LogoFilePathContainer.CreateManifestFileName(),
				PublisherDisplayName = appXPackageProperties.PublisherDisplayName,
				Description = appXPackageProperties.AppDescription,
			};

			var identity = new Identity
			{
				Name = appXPackageProperties.AppName,
				Version = appXPackageProperties.Version,
				Publisher = appXPackageProperties.Publisher,
				ProcessorAppxArchitectureEnum = appxArchitecture
			};

			// The resource language is fixed to en-us whatever the package properties hold.
			var resources = new[]
			{
				new ResourcesResource {Language = "en-us"}
			};

			var dependencies = InitDependencies();

			var mainPackageDependency = GetMainPackageDependency();

			// runFullTrust is always declared, whether or not other capabilities are configured.
			var capabilities = new Capabilities
			{
				Capability = new[]
				{
					new Capability
					{
						Name = "runFullTrust"
					}
				}
			};

			// Configured capabilities are combined with runFullTrust and ordered by the element
			// kind CapabilityNames reports for each name, grouping capabilities of the same kind.
			if (appXPackageProperties.Capabilities?.Count > 0)
			{
				var allCapabilities = appXPackageProperties.Capabilities.Select(c => new Capability { Name = c }).ToList();

				allCapabilities.Add(new Capability
				{
					Name = "runFullTrust"
				});

				capabilities.Capability = allCapabilities.OrderBy(c => CapabilityNames.GetCapabilityElement(c.Name)).ToArray();
			}

			// When a main package dependency is set, the manifest carries neither capabilities nor
			// applications, and the two warnings below announce that both were skipped.
			var package = new Package
			{
				Properties = props,
				Identity = identity,
				Resources = resources,
				Dependencies = new Dependencies()
				{
					TargetDeviceFamilies = dependencies,
					MainPackageDependency = mainPackageDependency
				},
				Capabilities = mainPackageDependency == null ? capabilities : null,
				Applications = mainPackageDependency == null ? InitApplications().ToArray() : null
			};

			if (mainPackageDependency != null)
			{
				OnConversionProgressChanged(new ConversionProgressEventArgs(Messages.GetText("UWP_Skipping_Capabilites"), ProgressMessageType.Warning));
				OnConversionProgressChanged(new ConversionProgressEventArgs(Messages.GetText("UWP_Skipping_Applications"), ProgressMessageType.Warning));
			}

			var serializer = new TSerializer<Package>();
			var ns = new XmlSerializerNamespaces();
			// The empty prefix makes this the default namespace, and it is left out of the
			// ignorable list built below.
			ns.Add(string.Empty, "http://schemas.microsoft.com/appx/manifest/foundation/windows10");
			ns.Add("rescap", "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities");
			ns.Add("uap", "http://schemas.microsoft.com/appx/manifest/uap/windows10");
			ns.Add("uap2", "http://schemas.microsoft.com/appx/manifest/uap/windows10/2");
			ns.Add("uap3", "http://schemas.microsoft.com/appx/manifest/uap/windows10/3");
			ns.Add("desktop2", "http://schemas.microsoft.com/appx/manifest/desktop/windows10/2");
			ns.Add("uap4", "http://schemas.microsoft.com/appx/manifest/uap/windows10/4");
			ns.Add("uap6", "http://schemas.microsoft.com/appx/manifest/uap/windows10/6");
			ns.Add("uap7", "http://schemas.microsoft.com/appx/manifest/uap/windows10/7");
			ns.Add("rescap3", "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/3");
			ns.Add("rescap5", "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/5");
			ns.Add("desktop", "http://schemas.microsoft.com/appx/manifest/desktop/windows10");
			ns.Add("com", "http://schemas.microsoft.com/appx/manifest/com/windows10");
			ns.Add("wincap3", "http://schemas.microsoft.com/appx/manifest/foundation/windows10/windowscapabilities/3");
			ns.Add("com", "http://schemas.microsoft.com/appx/manifest/com/windows10");
			ns.Add("wincap3", "http://schemas.microsoft.com/appx/manifest/foundation/windows10/windowscapabilities/3");
			ns.Add("iot", "http://schemas.microsoft.com/appx/manifest/iot/windows10");
			ns.Add("mobile", "http://schemas.microsoft.com/appx/manifest/mobile/windows10");

			// On builds below 17701 every prefixed namespace declared above becomes ignorable, so
			// a newly added prefix is included automatically. Newer builds get a fixed list of
			// five.
			var maxOsVersionForIgnorableNamespaces = 17701;
			if (Environment.OSVersion.Version.Build < maxOsVersionForIgnorableNamespaces)
			{
				var ignorableNamespaces = new StringBuilder();
				foreach (var space in ns.ToArray().Where(space => space.Name != string.Empty))
				{
					if (ignorableNamespaces.Length > 0)
					{
						ignorableNamespaces.Append(" ");
					}

					ignorableNamespaces.Append(space.Name);
				}

				package.IgnorableNamespaces = ignorableNamespaces.ToString();
			}
			else
			{
				package.IgnorableNamespaces = "uap4 wincap3 rescap3 desktop2 com";
			}

			// Written as UTF-8 with the prefixes declared above.
			serializer.Save(package, manifestPath, ns, Encoding.UTF8);
			return manifestPath;
		}

		/// <summary>
		/// Returns null when no main package is configured, and that null is what makes
		/// GenerateManifestFile omit capabilities and applications. An empty publisher is passed on
		/// as null rather than as an empty string.
		/// </summary>
		private MainPackageDependency GetMainPackageDependency()
		{
			var dependenciesInfo = diffFile.AppXProperties.Dependencies;
			if (dependenciesInfo?.MainPackageDependency != null)
			{
				return new MainPackageDependency
				{
					Name = dependenciesInfo.MainPackageDependency.Name,
					Publisher = string.IsNullOrEmpty(dependenciesInfo.MainPackageDependency.Publisher) ? null : dependenciesInfo.MainPackageDependency.Publisher
				};
			}

			return null;
		}

		private DependenciesTargetDeviceFamily[] InitDependencies()
		{
			var dependenciesInfo = diffFile.AppXProperties.Dependencies;
			if (dependenciesInfo?.TargetDeviceFamily == null || dependenciesInfo.TargetDeviceFamily.Count == 0)
			{
				return new[]
				{
					new DependenciesTargetDeviceFamily {Name = "Platform.All", MinVersion = "0.0.0.0", MaxVersionTested = "0.0.0.0"}
				};
			}

			List<DependenciesTargetDeviceFamily> res = new List<DependenciesTargetDeviceFamily>();
			foreach (var dependency in dependenciesInfo.TargetDeviceFamily)
			{
				res.Add(new DependenciesTargetDeviceFamily { Name = dependency.FamilyName, MinVersion = dependency.MinVersion, MaxVersionTested = dependency.MaxVersionTested });
			}

			return res.ToArray();
		}

		/// <summary>
		/// Works on a deep copy made by an XML round trip, so removing extensions or trimming verbs
		/// never changes app.AllExtensions. alreadyAddedExtensions is shared across the calls for
		/// all applications, so call order decides which app keeps a contested file type.
		/// </summary>
		private Extension[] InitAppManifestExtensions(AppxApplication app, List<AppxApplication> allApplications, List<string> alreadyAddedExtensions)
		{
			List<Extension> extensions;
			XmlSerializer serializer = new XmlSerializer(typeof(List<Extension>));
			using (MemoryStream stream = new MemoryStream())
			{
				serializer.Serialize(stream, app.AllExtensions);
				stream.Position = 0;
				extensions = (List<Extension>)serializer.Deserialize(stream);
			}

			// Below build 14393 all protocol and file-type extensions are dropped, with one
			// warning per category for this app.
			if (windowsBuild < windowsBuild_14393)
			{
				if (extensions.Any(e => e.Category == ApplicationExtensionCategory.protocol))
				{
					extensions.RemoveAll(e => e.Category == ApplicationExtensionCategory.protocol);
					OnConversionProgressChanged(new ConversionProgressEventArgs(string.Format(Messages.GetText("AppX_Manifest_Protocol_Excluded"), app.DisplayName),
						ProgressMessageType.Warning));
				}

				if (extensions.Any(e => e.Category == ApplicationExtensionCategory.fileTypeAssociation))
				{
					extensions.RemoveAll(e => e.Category == ApplicationExtensionCategory.fileTypeAssociation);
					OnConversionProgressChanged(new ConversionProgressEventArgs(string.Format(Messages.GetText("AppX_Manifest_Fta_Excluded"), app.DisplayName),
						ProgressMessageType.Warning));
				}
			}
			else
			{

				var extensionsToRemove = new List<Extension>();
				// Only the first supported file type of each association is used to look for other
				// apps claiming the same type.
				foreach (var ftaExtension in extensions.Where(e => e.Category == ApplicationExtensionCategory.fileTypeAssociation))
				{
					if (!(ftaExtension.Item is FileTypeAssociation fta))
					{
						continue;
					}

					string fileTypeExtension = fta.SupportedFileTypes.FirstOrDefault()?.Value;
					if (string.IsNullOrEmpty(fileTypeExtension))
					{
						continue;
					}

					// Tuple items are the app, its matching association, whether it is the current
					// app (by reference) and whether it offers the open verb.
					List<Tuple<AppxApplication, FileTypeAssociation, bool, bool>> appsWithExtension = new List<Tuple<AppxApplication, FileTypeAssociation, bool, bool>>();
					foreach (var appToCheck in allApplications)
					{
						bool belongsToCurrentApp = ReferenceEquals(app, appToCheck);
						foreach (var extensionToCheck in appToCheck.AllExtensions.Where(e => e.Category == ApplicationExtensionCategory.fileTypeAssociation))
						{
							if (!(extensionToCheck.Item is FileTypeAssociation fileTypeAssociation))
							{
								continue;
							}

							if (fileTypeAssociation.SupportedFileTypes.Any(fileTypeToCheck =>
								string.Equals(fileTypeToCheck.Value, fileTypeExtension, StringComparison.InvariantCultureIgnoreCase)))
							{
								bool isOpenAslowed =
									fileTypeAssociation.SupportedVerbs.Any(verb => string.Equals(openVerb, verb.Id, StringComparison.InvariantCultureIgnoreCase));

								appsWithExtension.Add(Tuple.Create(appToCheck, fileTypeAssociation, belongsToCurrentApp, isOpenAslowed));
							}
						}
					}

					// Exactly one claimant means no conflict, so the extension stays.
					if (appsWithExtension.Count == 1)
					{
						continue;
					}

					// If exactly one claimant has the open verb, only that app keeps the type. If
					// the current app is not among the claimants, the case is only logged.
					// Otherwise the first app processed keeps it. For example, .txt in apps A and
					// B with no open verb: A records .txt and keeps it; B finds .txt already
					// recorded and drops it.
					if (appsWithExtension.Count > 1)
					{
						List<Tuple<AppxApplication, FileTypeAssociation, bool, bool>> appsWithOpenVerb = appsWithExtension.Where(tuple => tuple.Item4).ToList();

						if (appsWithOpenVerb.Count() == 1)
						{
							if (!appsWithOpenVerb[0].Item3)
							{
								extensionsToRemove.Add(ftaExtension);
							}
						}
						else if (appsWithExtension.FirstOrDefault(tuple => tuple.Item3) == null)
						{
							Logger.Log(LogLevel.Info, "Error porcessing extension '" + fta.SupportedFileTypes.FirstOrDefault()?.Value + "' for the application '" + app.Id + "'");
						}
						else if (alreadyAddedExtensions.Contains(fileTypeExtension))
						{
							extensionsToRemove.Add(ftaExtension);
						}
						else
						{
							alreadyAddedExtensions.Add(fileTypeExtension);
						}

						continue;
					}

					// Reached only when no application at all lists the type being checked.
					throw new InvalidOperationException();
				}

				// Removal is deferred until after the loop because the list was being enumerated
				// while candidates were collected.
				extensionsToRemove.ForEach(extensionToRemove => extensions.Remove(extensionToRemove));

				// Below build 15063 the open verb is stripped from every file-type association
				// that remains.
				if (windowsBuild < windowsBuild_15063)
				{
					foreach (Extension extension in extensions.Where(e => e.Category == ApplicationExtensionCategory.fileTypeAssociation))
					{
						if (extension.Item is FileTypeAssociation association)
						{
							association.SupportedVerbs = association.SupportedVerbs.Where(v => !v.Id.Equals(openVerb, StringComparison.InvariantCultureIgnoreCase)).ToArray();
						}
					}
				}
			}

			return extensions.ToArray();
		}

		/// <summary>
		/// Adds one firewall-rules extension per parsed rule set, skipping null or empty ones;
		/// Extensions is left unset when there are none.
		/// </summary>
		private void ExtensionsInit(Package manifest)
		{
			List<PackageExtensionsExtension> extensions = new List<PackageExtensionsExtension>();

			var firewalRulesParser = new FirewallRulesParser(diffFile);
			var firewalRules = firewalRulesParser.GetFirewallRules();
			foreach (var firewallRule in firewalRules)
			{
				if (firewallRule == null || firewallRule.Rule.Length == 0) // no rules here
				{
					continue;
				}

				var ext = new PackageExtensionsExtension { Category = PackageExtensionCategory_Foundation.windowsfirewallrules, Item = firewallRule };
				extensions.Add(ext);
			}


			if (extensions.Count > 0)
			{
				manifest.Extensions = extensions.ToArray();
			}
		}

		/// <summary>
		/// Builds one manifest application per included app, skipping with a warning any app whose
		/// folder cannot be placed in the package.
		/// </summary>
		private List<BusinessLayer.Common.AppX.Manifest.Application> InitApplications()
		{
			var appXApplications = new List<BusinessLayer.Common.AppX.Manifest.Application>();

			List<AppxApplication> allowedApplications = diffFile.AppXProperties.Applications.Where(application => application.IsIncluded).ToList();

			foreach (var app in allowedApplications)
			{
				var appManifestApp = new BusinessLayer.Common.AppX.Manifest.Application
				{
					Id = app.Id,
					EntryPoint = app.EntryPoint,
					VisualElements = app.VisualElements
				};

				string appDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(app.FullPath);

				// An app directly in the root folder is referenced by its bare file name, such as
				// app.exe.
				if (ZlpPathHelper.AreSameFolders(appDir, appRootFolder))
				{
					appManifestApp.Executable = ZlpPathHelper.GetFileNameFromFilePath(app.FullPath);
				}
				else
				{
					// Other apps use the folder their directory was copied to. If the file-system
					// builder has not recorded a mapping for that directory, the app is skipped.
					MappedElement mappedDirectory = vfsBuilder.MappedDirectories.FirstOrDefault(m => ZlpPathHelper.AreSameFolders(appDir, m.OldElement));

					if (mappedDirectory == null)
					{
						OnConversionProgressChanged(new ConversionProgressEventArgs("Failed to process application " + app.DisplayName + ", path " + app.FullPath,
							ProgressMessageType.Warning));
						continue;
					}

					// Strips the package root prefix. For example, C:\Out\PackageRoot\Sub\Dir with
					// tool.exe becomes \Sub\Dir\tool.exe and, after trimming the leading
					// separator, Sub\Dir\tool.exe.
					string relativePath = mappedDirectory.NewElement.Remove(0, packageRootPath.Length);
					appManifestApp.Executable = ZlpPathHelper.Combine(relativePath, ZlpPathHelper.GetFileNameFromFilePath(app.FullPath)).TrimStart(ZlpPathHelper.DirectorySeparatorChar);
				}

				if (appManifestApp.VisualElements == null)
				{
					appManifestApp.VisualElements = new VisualElements();
				}

				// The 44x44 and 150x150 logos are always assigned and become null when no file is
				// configured.
				appManifestApp.VisualElements.Square44x44Logo = ProcessAppLogo(app, app.Scale100LogoSettings.AppListLogo44x44Container);
				appManifestApp.VisualElements.Square150x150Logo = ProcessAppLogo(app, app.Scale100LogoSettings.MediumLogo150x150FileNameContainer);

				string smallLogoFile = ProcessAppLogo(app, app.Scale100LogoSettings.SmallLogo71x71FileNameContainer);
				string wideLogoFile = ProcessAppLogo(app, app.Scale100LogoSettings.WideLogo310x150FileNameContainer);
				string largeLogoFile = ProcessAppLogo(app, app.Scale100LogoSettings.LargeLogo310x310FileNameContainer);

				// A default tile is kept only if a tile logo or a short name exists; otherwise any
				// tile that came with VisualElements is cleared.
				if (smallLogoFile != null || wideLogoFile != null || largeLogoFile != null || app.ShortName != null)
				{
					if (appManifestApp.VisualElements.DefaultTile == null)
					{
						appManifestApp.VisualElements.DefaultTile = new BusinessLayer.Common.AppX.Manifest.DefaultTile();
					}

					appManifestApp.VisualElements.DefaultTile.Square71x71Logo = smallLogoFile;
					appManifestApp.VisualElements.DefaultTile.Wide310x150Logo = wideLogoFile;
					appManifestApp.VisualElements.DefaultTile.Square310x310Logo = largeLogoFile;
					appManifestApp.VisualElements.DefaultTile.ShortName = app.ShortName?.Trim();
				}
				else
				{
					appManifestApp.VisualElements.DefaultTile = null;
				}

				// Extensions are rebuilt from the diff file for this executable path by the helper
				// methods, not taken from the app's stored extensions.
				var extensions = new List<Extension>();
				ApplicationModelHelper.InitFtaExtensions(diffFile, app.FullPath, extensions);
				ApplicationModelHelper.InitProtocolExtensions(diffFile, app.FullPath, extensions);

				appManifestApp.Extensions = extensions.ToArray();

				appXApplications.Add(appManifestApp);
			}

			return appXApplications;
		}

		/// <summary>
		/// Returns null when no logo is configured and throws when the configured file is missing.
		/// Otherwise it copies the file to Assets\&lt;app id&gt;\ under its VFS name and returns
		/// the manifest-relative path built from the manifest file name.
		/// </summary>
		private string ProcessAppLogo(AppxApplication app, AppxLogoFilesNameContainer logoContainer)
		{
			if (string.IsNullOrEmpty(logoContainer.AbsolutePath))
			{
				return null;
			}

			ZlpFileInfo logoFile = new ZlpFileInfo(logoContainer.AbsolutePath);
			if (!logoFile.Exists)
			{
				throw new FileNotFoundException("File doesn't exist: " + logoContainer.AbsolutePath);
			}

			string logoVfsFileName = logoContainer.CreateVFSFileName();
			string logoRelPath = ZlpPathHelper.Combine("Assets", app.Id, logoVfsFileName);
			string logoVfsFilePath = ZlpPathHelper.Combine(packageRootPath, logoRelPath);
			// Treating the file path as a directory and taking its parent yields the folder that
			// must exist before copying.
			string directory = new ZlpDirectoryInfo(logoVfsFilePath).Parent.OriginalPath;
			if (!ZlpIOHelper.DirectoryExists(directory))
			{
				ZlpIOHelper.CreateDirectory(directory);
			}

			ZlpIOHelper.CopyFile(logoContainer.AbsolutePath, logoVfsFilePath, true);

			return ZlpPathHelper.Combine("Assets", app.Id, logoContainer.CreateManifestFileName());
		}

		/// <summary>
		/// The single-call conversion from the base class is not supported here; the public step
		/// methods are used instead.
		/// </summary>
		public override ConversionResults ConvertPackage()
		{
			throw new NotSupportedException();
		}
	}
}
