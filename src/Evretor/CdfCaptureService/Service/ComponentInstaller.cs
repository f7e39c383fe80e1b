/*
 * Installs and uninstalls the capture service when run by installutil. Install calls Setup to read
 * the context parameters and register child installers, then runs the base install. It then
 * rewrites the .config file and grants NetworkService and the per-service account access to
 * folders, files and registry keys. It also writes a report comparing registered trace modules
 * with TraceProviders.json, and creates the Flush and Rotate shortcuts. Setup fills the four
 * string fields that the later steps share, and TweakConfigFile may extend _logsFolder for UNC
 * paths before TweakAcls and CreateShortcuts read it. Uninstall repeats Setup, then removes what
 * it can and ignores every error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml.Linq;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Utils;
using Obrotro.Evretor.Utils.Windows;
using Microsoft.Win32;

namespace Obrotro.Evretor.CdfCapture.Service
{
	/// <summary>
	/// RunInstaller(true) lets installutil find and run this installer from the assembly.
	/// </summary>
	[RunInstaller(true)]
	public class ComponentInstaller : Installer
	{
		/// <summary>
		/// The shortcut is saved beside the executable and copied to the parent of the logs folder;
		/// Uninstall deletes the copy by this same name.
		/// </summary>
		private const string FlushLinkFilename = "Flush CDF.lnk";

		private const string RotateLinkFilename = "Rotate CDF.lnk";

		/// <summary>
		/// Setup fills this and the next three fields from install context parameters; each stays
		/// null when its parameter is absent, except _logsFolder, which always gets a fallback.
		/// </summary>
		private string _site;

		private string _sizeLimit;

		private string _trailCount;

		private string _logsFolder;

		public static string ServiceName => "CdfCaptureService";

		public static string ServiceDisplayName => "Obrotro CDF Capture Service";

		public static string ServiceDescription => "Captures CDF traces from all configured products and components.";

		public ComponentInstaller()
		{
			Installers.Add(new CdfCaptureServiceTraceModuleInstaller());
			// Selects the console trace provider by its type name before the debugger support
			// runs.
			TraceProviderFactory.ProviderType = typeof(ConsoleProvider).Name;
			Program.SetupDebuggerSupport();
			DebuggerSupport.ConsoleWaitForDebuggerAttached();
		}

		/// <summary>
		/// Setup must run before base.Install so the child installers it adds are installed too.
		/// TweakConfigFile must run before TweakAcls and CreateShortcuts, since it can rewrite
		/// _logsFolder for a UNC path.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			Setup();
			base.Install(stateSaver);
			TweakConfigFile();
			TweakAcls();
			CreateShortcuts();
		}

		/// <summary>
		/// Each step swallows its own errors. The second step starts installutil with /u on this
		/// assembly as administrator and waits for it to exit.
		/// </summary>
		public override void Rollback(IDictionary savedState)
		{
			try
			{
				base.Rollback(savedState);
			}
			catch
			{
			}
			try
			{
				InstallUtilHelper.LaunchInstallUtil(typeof(Program).Assembly.Location, "/u /LogFile= /LogToConsole=true /ShowCallStack", runAsAdmin: true, waitForInstallUtilLaunch: true, waitForExit: true);
			}
			catch
			{
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			// Setup resolves _logsFolder for the deletes below and adds the service installer so
			// that base.Uninstall can remove the service.
			Setup();
			try
			{
				base.Uninstall(savedState);
			}
			catch
			{
			}
			try
			{
				Registry.LocalMachine.DeleteSubKeyTree(DebuggerSupport.RegBasePath, throwOnMissingSubKey: false);
			}
			catch
			{
			}
			// The shortcut copies sit in the parent of the logs folder; for example, C:\Logs\CDF
			// gives C:\Logs.
			string logsParentFolder = Path.GetFullPath(Path.Combine(_logsFolder, ".."));
			try
			{
				File.Delete(Path.Combine(logsParentFolder, FlushLinkFilename));
			}
			catch
			{
			}
			try
			{
				File.Delete(Path.Combine(logsParentFolder, RotateLinkFilename));
			}
			catch
			{
			}
			try
			{
				// The Logs folder beside the executable, the same one TweakAcls creates during
				// install.
				string path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Logs");
				if (Directory.Exists(path))
				{
					Directory.Delete(path, recursive: true);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The LogsFolder parameter wins. Otherwise the folder of the configured
		/// TraceProvider.Csv.BaseFilename is used, and if that is empty too, the hard-coded
		/// default. For example, a setting of C:\Logs\CDF\CdfCapture.csv gives C:\Logs\CDF.
		/// </summary>
		private void Setup()
		{
			_site = Context.Parameters["Site"];
			_sizeLimit = Context.Parameters["SizeLimit"];
			_trailCount = Context.Parameters["TrailCount"];
			_logsFolder = Context.Parameters["LogsFolder"];
			if (string.IsNullOrWhiteSpace(_logsFolder))
			{
				string appSetting = GetAppSetting(typeof(Program).Assembly.Location + ".config", "TraceProvider.Csv.BaseFilename");
				if (!string.IsNullOrWhiteSpace(appSetting))
				{
					_logsFolder = Path.GetDirectoryName(appSetting);
				}
				if (string.IsNullOrWhiteSpace(_logsFolder))
				{
					_logsFolder = "C:\\Logs\\CDF";
				}
			}
			// ProviderType is cleared only while this trace module installer is built, then put
			// back to its earlier value.
			string providerType = TraceProviderFactory.ProviderType;
			TraceProviderFactory.ProviderType = null;
			Installers.Add(new CdfCaptureServiceTraceModuleInstaller());
			TraceProviderFactory.ProviderType = providerType;
			// The SCM parameter only has to be present; its value is never read. Without it, no
			// Windows service is registered.
			if (!Context.Parameters.ContainsKey("SCM"))
			{
				return;
			}
			// The service runs as NetworkService, which is why TweakAcls grants that SID access.
			Win32ServiceInstaller win32ServiceInstaller = new Win32ServiceInstaller
			{
				Account = ServiceAccount.NetworkService
			};
			win32ServiceInstaller.Installers.Add(new ServiceInstaller
			{
				ServiceName = ServiceName,
				DisplayName = ServiceDisplayName,
				Description = ServiceDescription,
				StartType = ServiceStartMode.Automatic
			});
			Installers.Add(win32ServiceInstaller);
		}

		/// <summary>
		/// Each Replace only matches the exact default text, including its attribute order, spacing
		/// and default value. If the .config differs, that setting is left unchanged and no error
		/// is raised.
		/// </summary>
		private void TweakConfigFile()
		{
			string configFileName = typeof(Program).Assembly.Location + ".config";
			string configText = File.ReadAllText(configFileName);
			if (!string.IsNullOrWhiteSpace(_site))
			{
				configText = configText.Replace("<add key=\"Site\" value=\"Other\" />", "<add key=\"Site\" value=\"" + _site + "\" />");
			}
			if (!string.IsNullOrWhiteSpace(_sizeLimit))
			{
				configText = configText.Replace("<add key=\"TraceProvider.Csv.SizeLimit\" value=\"100\" />", "<add key=\"TraceProvider.Csv.SizeLimit\" value=\"" + _sizeLimit + "\" />");
			}
			if (!string.IsNullOrWhiteSpace(_trailCount))
			{
				configText = configText.Replace("<add key=\"TraceProvider.Csv.TrailCount\" value=\"2500\" />", "<add key=\"TraceProvider.Csv.TrailCount\" value=\"" + _trailCount + "\" />");
			}
			// new Uri needs an absolute path here. For a UNC path, each machine gets its own
			// subfolder; for example, \\srv\share becomes \\srv\share\<machine name>\CDF.
			if (new Uri(_logsFolder).IsUnc)
			{
				_logsFolder = Path.Combine(_logsFolder, Environment.MachineName + "\\CDF");
			}
			// The CSV log and both ETL log file names are moved under the final _logsFolder.
			configText = configText.Replace("<add key=\"TraceProvider.Csv.BaseFilename\" value=\"C:\\Logs\\CDF\\CdfCapture.csv\" />", "<add key=\"TraceProvider.Csv.BaseFilename\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.csv") + "\" />");
			configText = configText.Replace("<add key=\"CdfAutoLog.LogFileName\" value=\"C:\\Logs\\CDF\\CdfCapture.etl\" />", "<add key=\"CdfAutoLog.LogFileName\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.etl") + "\" />");
			configText = configText.Replace("<add key=\"CdfAutoLog.InMemory.LogFileName\" value=\"C:\\Logs\\CDF\\CdfCapture.InMemory.etl\" />", "<add key=\"CdfAutoLog.InMemory.LogFileName\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.InMemory.etl") + "\" />");
			File.WriteAllText(configFileName, configText);
		}

		/// <summary>
		/// Returns the value attribute of the first element under the first appSettings element
		/// whose key equals name, using an ordinal, case-sensitive match. It returns null when the
		/// key or the value attribute is missing. A missing appSettings is added only to the
		/// in-memory tree, which is never saved, so the lookup then returns null.
		/// </summary>
		private static string GetAppSetting(string appConfigPath, string name)
		{
			XElement root = XElement.Load(appConfigPath);
			XElement appSettings = root.Descendants("appSettings").FirstOrDefault();
			if (appSettings == null)
			{
				appSettings = new XElement("appSettings");
				root.AddFirst(appSettings);
			}
			XElement setting = appSettings.Elements().FirstOrDefault(delegate(XElement appNode)
			{
				XAttribute keyAttribute = appNode.Attribute("key");
				return keyAttribute?.Value == name;
			});
			if (setting == null)
			{
				return null;
			}
			return setting.Attribute("value")?.Value;
		}

		private void TweakAcls()
		{
			// The NetworkService SID is always granted. The per-service account is added only when
			// its name translates to a SID; if the translation fails, it is dropped through the
			// null filter.
			WellKnownSidType[] wellKnownSids = new WellKnownSidType[1] { WellKnownSidType.NetworkServiceSid };
			string[] accountNames = new string[1] { "NT Service\\" + ServiceName };
			IdentityReference[] identityReferences = wellKnownSids.Select((WellKnownSidType sidType) => new SecurityIdentifier(sidType, null)).Concat(accountNames.Select(delegate(string accountName)
				{
					try
					{
						return new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
					}
					catch
					{
						return null;
					}
				}).Where((IdentityReference identity) => identity != null)).ToArray();
			// Full control on both log folders and on the three provider JSON files; the files are
			// created empty if absent.
			CreateFolderAndTweakAcls(_logsFolder, identityReferences);
			CreateFolderAndTweakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Logs"), identityReferences);
			OpenOrCreateFileAndTweakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.json"), identityReferences);
			OpenOrCreateFileAndTweakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.new.json"), identityReferences);
			OpenOrCreateFileAndTweakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.bak.json"), identityReferences);
			// Site names are compared without regard to case.
			if ("Connector".Equals(_site, StringComparison.OrdinalIgnoreCase) || "Ddc".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey cloudProxyKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\EvreTorCloudProxy", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (cloudProxyKey == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\EvreTorCloudProxy"));
						}
						// The cloud proxy key gets write access, while the next key gets read
						// access only.
						SetRegistryKeyPermission(cloudProxyKey, identityReferences, write: true);
					}
					catch (Exception ex)
					{
						Log.Default.TraceError(ex.ToString());
					}
				}
				using (RegistryKey agentFoundationKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CloudServices\\AgentFoundation", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (agentFoundationKey == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CloudServices\\AgentFoundation"));
						}
						SetRegistryKeyPermission(agentFoundationKey, identityReferences);
					}
					catch (Exception ex)
					{
						Log.Default.TraceError(ex.ToString());
					}
				}
			}
			if ("Vda".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey vdaKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\Vda", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (vdaKey == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CdfCaptureService\\Vda"));
						}
						SetRegistryKeyPermission(vdaKey, identityReferences, write: true);
						// After write access is granted, the LoggerServiceToken value is set to an
						// empty string.
						vdaKey.SetValue("LoggerServiceToken", string.Empty);
					}
					catch (Exception ex)
					{
						Log.Default.TraceError(ex.ToString());
					}
				}
			}
			if ("DDC".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey splunkKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\Splunk", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (splunkKey == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CdfCaptureService\\Splunk"));
						}
						SetRegistryKeyPermission(splunkKey, identityReferences, write: true);
					}
					catch (Exception ex)
					{
						Log.Default.TraceError(ex.ToString());
					}
				}
			}
			// Each module subkey found in the registry is matched against TraceProviders.json by
			// ordinal name and removed from traceProviders. Subkeys with no JSON entry are
			// recorded as ADD.
			Dictionary<string, TraceProviderSetting> traceProviders = GetTraceProviders();
			Dictionary<string, string> differences = new Dictionary<string, string>(StringComparer.Ordinal);
			using (RegistryKey modulesKey = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules", RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				try
				{
					if (modulesKey == null)
					{
						throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules"));
					}
					SetRegistryKeyPermission(modulesKey, identityReferences, bEnumerateSubKeys: true);
					foreach (string subKeyName in modulesKey.GetSubKeyNames())
					{
						using (RegistryKey moduleKey = modulesKey.CreateSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							try
							{
								if (moduleKey == null)
								{
									throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\\{1}\"", "SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules", subKeyName));
								}
								SetRegistryKeyPermission(moduleKey, identityReferences);
							}
							catch (Exception ex)
							{
								Log.Default.TraceError(ex.ToString());
							}
							if (traceProviders.ContainsKey(subKeyName))
							{
								// `as int?` gives null unless the value is read back as an int. A
								// missing value, or one of another type such as a string, is
								// therefore replaced with 1 for captured providers.
								if (traceProviders[subKeyName].Capture && moduleKey.GetValue("ReferenceCount") as int? == null)
								{
									moduleKey.SetValue("ReferenceCount", 1);
								}
								traceProviders.Remove(subKeyName);
							}
							else
							{
								differences.Add(subKeyName, "ADD");
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.Default.TraceError(ex.ToString());
				}
				// Leftover JSON entries are reported as REMOVE only when Capture is set and they
				// have no Guid.
				if (traceProviders.Count > 0)
				{
					foreach (string key in traceProviders.Keys)
					{
						if (traceProviders[key].Capture && string.IsNullOrEmpty(traceProviders[key].Guid))
						{
							differences.Add(key, "REMOVE");
						}
					}
					traceProviders.Clear();
				}
				// The diff is never empty; with no differences, the file holds
				// {"Difference":"NONE"}.
				if (differences.Count == 0)
				{
					differences.Add("Difference", "NONE");
				}
				using (FileStream fileStream = File.Create(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.Diff.json")))
				{
					// Simple dictionary format writes a flat object such as {"ModuleA":"ADD"} and
					// not an array of key/value pairs.
					new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Dictionary<string, string>), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings
					{
						UseSimpleDictionaryFormat = true
					}).WriteObject(fileStream, differences);
				}
			}
		}

		/// <summary>
		/// Returns providers keyed by Name with an ordinal match, skipping entries with no name. A
		/// missing or zero-length file gives an empty dictionary. A read or parse error, or a
		/// duplicate Name, is logged, and the entries added so far are returned.
		/// </summary>
		private Dictionary<string, TraceProviderSetting> GetTraceProviders()
		{
			Dictionary<string, TraceProviderSetting> traceProviders = new Dictionary<string, TraceProviderSetting>(StringComparer.Ordinal);
			try
			{
				string path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.json");
				if (File.Exists(path))
				{
					CdfCaptureConfig cdfCaptureConfig = null;
					using (FileStream fileStream = File.OpenRead(path))
					{
						if (fileStream.Length > 0)
						{
							cdfCaptureConfig = (CdfCaptureConfig)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(CdfCaptureConfig)).ReadObject(fileStream);
						}
					}
					if (cdfCaptureConfig?.Providers != null)
					{
						foreach (TraceProviderSetting provider in cdfCaptureConfig.Providers)
						{
							if (provider.Name != null)
							{
								traceProviders.Add(provider.Name, provider);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Default.TraceError(ex.ToString());
			}
			return traceProviders;
		}

		/// <summary>
		/// Every rule allows ReadKey, adds EnumerateSubKeys or WriteKey when asked, and is
		/// inherited by subkeys. The DACL is put into canonical order before the rules are added so
		/// that the managed rule methods can work on it, and again after, before it is written
		/// back.
		/// </summary>
		private static void SetRegistryKeyPermission(RegistryKey registryKey, IdentityReference[] identityReferences, bool bEnumerateSubKeys = false, bool write = false)
		{
			RegistrySecurity registrySecurity = registryKey.GetAccessControl();
			CanonicalizeDacl(registrySecurity);
			foreach (IdentityReference identityReference in identityReferences)
			{
				RegistryAccessRule rule = new RegistryAccessRule(identityReference, RegistryRights.ReadKey | (bEnumerateSubKeys ? RegistryRights.EnumerateSubKeys : 0) | (write ? RegistryRights.WriteKey : 0), InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
				registrySecurity.AddAccessRule(rule);
			}
			CanonicalizeDacl(registrySecurity);
			registryKey.SetAccessControl(registrySecurity);
		}

		/// <summary>
		/// OpenOrCreate with write access makes the file exist without truncating it. If this
		/// fails, GetAccessControl below throws for a missing file.
		/// </summary>
		private static void OpenOrCreateFileAndTweakAcls(string fileName, IdentityReference[] identityReferences)
		{
			try
			{
				using (new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, 1, FileOptions.None))
				{
				}
			}
			catch
			{
			}
			FileSecurity fileSecurity = File.GetAccessControl(fileName);
			CanonicalizeDacl(fileSecurity);
			foreach (IdentityReference identityReference in identityReferences)
			{
				// Files take no inheritance flags; each identity gets full control on this file
				// only.
				FileSystemAccessRule rule = new FileSystemAccessRule(identityReference, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
				fileSecurity.AddAccessRule(rule);
			}
			CanonicalizeDacl(fileSecurity);
			File.SetAccessControl(fileName, fileSecurity);
		}

		/// <summary>
		/// CreateDirectory does nothing when the folder already exists. The rules added here are
		/// inherited by files and subfolders.
		/// </summary>
		private static void CreateFolderAndTweakAcls(string folder, IdentityReference[] identityReferences)
		{
			try
			{
				Directory.CreateDirectory(folder);
			}
			catch
			{
			}
			DirectorySecurity directorySecurity = Directory.GetAccessControl(folder);
			CanonicalizeDacl(directorySecurity);
			foreach (IdentityReference identityReference in identityReferences)
			{
				FileSystemAccessRule rule = new FileSystemAccessRule(identityReference, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
				directorySecurity.AddAccessRule(rule);
			}
			CanonicalizeDacl(directorySecurity);
			Directory.SetAccessControl(folder, directorySecurity);
		}

		/// <summary>
		/// Rebuilds the DACL in canonical order: explicit deny, explicit deny-object, explicit
		/// allow, explicit allow-object, then inherited entries in their original order. For
		/// example, [allow A, deny B, inherited C] becomes [deny B, allow A, inherited C].
		/// </summary>
		private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
		{
			if (objectSecurity == null)
			{
				throw new ArgumentNullException("objectSecurity");
			}
			if (objectSecurity.AreAccessRulesCanonical)
			{
				return;
			}
			RawSecurityDescriptor rawSecurityDescriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
			List<GenericAce> deniedAces = new List<GenericAce>();
			List<GenericAce> deniedObjectAces = new List<GenericAce>();
			List<GenericAce> inheritedAces = new List<GenericAce>();
			List<GenericAce> allowedAces = new List<GenericAce>();
			List<GenericAce> allowedObjectAces = new List<GenericAce>();
			foreach (GenericAce ace in rawSecurityDescriptor.DiscretionaryAcl)
			{
				if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
				{
					inheritedAces.Add(ace);
					continue;
				}
				switch (ace.AceType)
				{
				case AceType.AccessAllowed:
					allowedAces.Add(ace);
					break;
				case AceType.AccessDenied:
					deniedAces.Add(ace);
					break;
				case AceType.AccessAllowedObject:
					allowedObjectAces.Add(ace);
					break;
				case AceType.AccessDeniedObject:
					deniedObjectAces.Add(ace);
					break;
				}
			}
			int aceIndex = 0;
			// The second argument is only the initial capacity; the list starts empty and is
			// filled by InsertAce.
			RawAcl newDacl = new RawAcl(rawSecurityDescriptor.DiscretionaryAcl.Revision, rawSecurityDescriptor.DiscretionaryAcl.Count);
			deniedAces.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			deniedObjectAces.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			allowedAces.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			allowedObjectAces.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			inheritedAces.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			// Explicit ACE types not handled by the switch are not copied. The count then differs,
			// and the descriptor is left as it was.
			if (aceIndex == rawSecurityDescriptor.DiscretionaryAcl.Count)
			{
				rawSecurityDescriptor.DiscretionaryAcl = newDacl;
				objectSecurity.SetSecurityDescriptorSddlForm(rawSecurityDescriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
			}
		}

		/// <summary>
		/// Both shortcuts run the service executable with a command switch. The last argument is
		/// the icon index in shell32.dll.
		/// </summary>
		private void CreateShortcuts()
		{
			CreateShortcut(FlushLinkFilename, "/flush", "Flushes CDF Capture Service's buffers and writes to disk a snapshot of the current active .csv log file.", 249);
			CreateShortcut(RotateLinkFilename, "/rotate", "Causes CDF Capture Service to start writing to a new file.", 238);
		}

		/// <summary>
		/// Builds a shell link through COM and saves it beside the executable via IPersistFile. It
		/// then copies it, overwriting any existing copy, to the parent of the logs folder; a
		/// failed copy is ignored.
		/// </summary>
		private void CreateShortcut(string linkFilename, string arguments, string description, int iconId)
		{
			IShellLinkW shellLinkW = (IShellLinkW)new ShellLink();
			shellLinkW.SetDescription(description);
			shellLinkW.SetPath(typeof(Program).Assembly.Location);
			shellLinkW.SetWorkingDirectory(Path.GetDirectoryName(typeof(Program).Assembly.Location));
			shellLinkW.SetArguments(arguments);
			shellLinkW.SetShowCmd(7);
			shellLinkW.SetIconLocation("%SystemRoot%\\system32\\SHELL32.dll", iconId);
			System.Runtime.InteropServices.ComTypes.IPersistFile persistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)shellLinkW;
			string linkPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), linkFilename);
			persistFile.Save(linkPath, fRemember: false);
			try
			{
				string logsParentFolder = Path.GetFullPath(Path.Combine(_logsFolder, ".."));
				File.Copy(linkPath, Path.Combine(logsParentFolder, linkFilename), overwrite: true);
			}
			catch
			{
			}
		}
	}
}
