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
	[RunInstaller(true)]
	public class ComponentInstaller : Installer
	{
		private const string FlushLinkFilename = "Flush CDF.lnk";

		private const string RotateLinkFilename = "Rotate CDF.lnk";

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
			TraceProviderFactory.ProviderType = typeof(ConsoleProvider).Name;
			Program.SetupDebuggerSupport();
			DebuggerSupport.ConsoleWaitForDebuggerAttached();
		}

		public override void Install(IDictionary stateSaver)
		{
			Setup();
			base.Install(stateSaver);
			TweakConfigFile();
			TweakAcls();
			CreateShortcuts();
		}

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
			string text = Path.GetFullPath(Path.Combine(_logsFolder, ".."));
			try
			{
				File.Delete(Path.Combine(text, "Flush CDF.lnk"));
			}
			catch
			{
			}
			try
			{
				File.Delete(Path.Combine(text, "Rotate CDF.lnk"));
			}
			catch
			{
			}
			try
			{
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

		private void Setup()
		{
			_site = base.Context.Parameters["Site"];
			_sizeLimit = base.Context.Parameters["SizeLimit"];
			_trailCount = base.Context.Parameters["TrailCount"];
			_logsFolder = base.Context.Parameters["LogsFolder"];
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
			string providerType = TraceProviderFactory.ProviderType;
			TraceProviderFactory.ProviderType = null;
			Installers.Add(new CdfCaptureServiceTraceModuleInstaller());
			TraceProviderFactory.ProviderType = providerType;
			if (!base.Context.Parameters.ContainsKey("SCM"))
			{
				return;
			}
			Win32ServiceInstaller win32ServiceInstaller = new Win32ServiceInstaller
			{
				Account = ServiceAccount.NetworkService
			};
			win32ServiceInstaller.Installers.Add((Installer)new ServiceInstaller
			{
				ServiceName = ServiceName,
				DisplayName = ServiceDisplayName,
				Description = ServiceDescription,
				StartType = ServiceStartMode.Automatic
			});
			Installers.Add(win32ServiceInstaller);
		}

		private void TweakConfigFile()
		{
			string text = typeof(Program).Assembly.Location + ".config";
			string text2 = File.ReadAllText(text);
			if (!string.IsNullOrWhiteSpace(_site))
			{
				text2 = text2.Replace("<add key=\"Site\" value=\"Other\" />", "<add key=\"Site\" value=\"" + _site + "\" />");
			}
			if (!string.IsNullOrWhiteSpace(_sizeLimit))
			{
				text2 = text2.Replace("<add key=\"TraceProvider.Csv.SizeLimit\" value=\"100\" />", "<add key=\"TraceProvider.Csv.SizeLimit\" value=\"" + _sizeLimit + "\" />");
			}
			if (!string.IsNullOrWhiteSpace(_trailCount))
			{
				text2 = text2.Replace("<add key=\"TraceProvider.Csv.TrailCount\" value=\"2500\" />", "<add key=\"TraceProvider.Csv.TrailCount\" value=\"" + _trailCount + "\" />");
			}
			if (new Uri(_logsFolder).IsUnc)
			{
				_logsFolder = Path.Combine(_logsFolder, Environment.MachineName + "\\CDF");
			}
			text2 = text2.Replace("<add key=\"TraceProvider.Csv.BaseFilename\" value=\"C:\\Logs\\CDF\\CdfCapture.csv\" />", "<add key=\"TraceProvider.Csv.BaseFilename\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.csv") + "\" />");
			text2 = text2.Replace("<add key=\"CdfAutoLog.LogFileName\" value=\"C:\\Logs\\CDF\\CdfCapture.etl\" />", "<add key=\"CdfAutoLog.LogFileName\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.etl") + "\" />");
			text2 = text2.Replace("<add key=\"CdfAutoLog.InMemory.LogFileName\" value=\"C:\\Logs\\CDF\\CdfCapture.InMemory.etl\" />", "<add key=\"CdfAutoLog.InMemory.LogFileName\" value=\"" + Path.Combine(_logsFolder, "CdfCapture.InMemory.etl") + "\" />");
			File.WriteAllText(text, text2);
		}

		private static string GetAppSetting(string appConfigPath, string name)
		{
			XElement root = XElement.Load(appConfigPath);
			XElement xElement = root.Descendants("appSettings").FirstOrDefault();
			if (xElement == null)
			{
				xElement = new XElement("appSettings");
				root.AddFirst(xElement);
			}
			XElement xElement2 = xElement.Elements().FirstOrDefault(delegate(XElement appNode)
			{
				XAttribute xAttribute = appNode.Attribute("key");
				return xAttribute?.Value == name;
			});
			if (xElement2 == null)
			{
				return null;
			}
			return xElement2.Attribute("value")?.Value;
		}

		private void TweakAcls()
		{
			WellKnownSidType[] array = new WellKnownSidType[1] { WellKnownSidType.NetworkServiceSid };
			string[] array2 = new string[1] { "NT Service\\" + ServiceName };
			IdentityReference[] identityReferences = array.Select((WellKnownSidType identityReference) => new SecurityIdentifier(identityReference, null)).Concat(array2.Select(delegate(string accountName)
				{
					try
					{
						return new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
					}
					catch
					{
						return null;
					}
				}).Where((IdentityReference rule) => rule != null)).ToArray();
			CreateFolderAndTwakAcls(_logsFolder, identityReferences);
			CreateFolderAndTwakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Logs"), identityReferences);
			OpenOrCreateFileAndTwakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.json"), identityReferences);
			OpenOrCreateFileAndTwakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.new.json"), identityReferences);
			OpenOrCreateFileAndTwakAcls(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.bak.json"), identityReferences);
			if ("Connector".Equals(_site, StringComparison.OrdinalIgnoreCase) || "Ddc".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\EvreTorCloudProxy", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (registryKey == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\EvreTorCloudProxy"));
						}
						SetRegistryKeyPermission(registryKey, identityReferences, write: true);
					}
					catch (Exception ex)
					{
						Log.Default.TraceError(ex.ToString());
					}
				}
				using (RegistryKey registryKey2 = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CloudServices\\AgentFoundation", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (registryKey2 == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CloudServices\\AgentFoundation"));
						}
						SetRegistryKeyPermission(registryKey2, identityReferences);
					}
					catch (Exception ex2)
					{
						Log.Default.TraceError(ex2.ToString());
					}
				}
			}
			if ("Vda".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey registryKey3 = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\Vda", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (registryKey3 == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CdfCaptureService\\Vda"));
						}
						SetRegistryKeyPermission(registryKey3, identityReferences, write: true);
						registryKey3.SetValue("LoggerServiceToken", string.Empty);
					}
					catch (Exception ex3)
					{
						Log.Default.TraceError(ex3.ToString());
					}
				}
			}
			if ("DDC".Equals(_site, StringComparison.OrdinalIgnoreCase))
			{
				using (RegistryKey registryKey4 = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\Splunk", RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					try
					{
						if (registryKey4 == null)
						{
							throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SOFTWARE\\Obrotro\\CdfCaptureService\\Splunk"));
						}
						SetRegistryKeyPermission(registryKey4, identityReferences, write: true);
					}
					catch (Exception ex4)
					{
						Log.Default.TraceError(ex4.ToString());
					}
				}
			}
			Dictionary<string, TraceProviderSetting> traceProviders = GetTraceProviders();
			Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
			using (RegistryKey registryKey5 = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules", RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				try
				{
					if (registryKey5 == null)
					{
						throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\"", "SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules"));
					}
					SetRegistryKeyPermission(registryKey5, identityReferences, bEnumerateSubKeys: true);
					foreach (string subKeyName in registryKey5.GetSubKeyNames())
					{
						using (RegistryKey registryKey6 = registryKey5.CreateSubKey(subKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree))
						{
							try
							{
								if (registryKey6 == null)
								{
									throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Cannot open: \"{0}\\{1}\"", "SYSTEM\\CurrentControlSet\\Control\\Obrotro\\Tracing\\Modules", subKeyName));
								}
								SetRegistryKeyPermission(registryKey6, identityReferences);
							}
							catch (Exception ex5)
							{
								Log.Default.TraceError(ex5.ToString());
							}
							if (traceProviders.ContainsKey(subKeyName))
							{
								if (traceProviders[subKeyName].Capture && registryKey6.GetValue("ReferenceCount") as int? == null)
								{
									registryKey6.SetValue("ReferenceCount", 1);
								}
								traceProviders.Remove(subKeyName);
							}
							else
							{
								dictionary.Add(subKeyName, "ADD");
							}
						}
					}
				}
				catch (Exception ex6)
				{
					Log.Default.TraceError(ex6.ToString());
				}
				if (traceProviders.Count > 0)
				{
					foreach (string key in traceProviders.Keys)
					{
						if (traceProviders[key].Capture && string.IsNullOrEmpty(traceProviders[key].Guid))
						{
							dictionary.Add(key, "REMOVE");
						}
					}
					traceProviders.Clear();
				}
				if (dictionary.Count == 0)
				{
					dictionary.Add("Difference", "NONE");
				}
				using (FileStream fileStream = File.Create(Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "TraceProviders.Diff.json")))
				{
					new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Dictionary<string, string>), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings
					{
						UseSimpleDictionaryFormat = true
					}).WriteObject(fileStream, dictionary);
				}
			}
		}

		private Dictionary<string, TraceProviderSetting> GetTraceProviders()
		{
			Dictionary<string, TraceProviderSetting> dictionary = new Dictionary<string, TraceProviderSetting>(StringComparer.Ordinal);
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
								dictionary.Add(provider.Name, provider);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Default.TraceError(ex.ToString());
			}
			return dictionary;
		}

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

		private static void OpenOrCreateFileAndTwakAcls(string fileName, IdentityReference[] identityReferences)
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
				FileSystemAccessRule rule = new FileSystemAccessRule(identityReference, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
				fileSecurity.AddAccessRule(rule);
			}
			CanonicalizeDacl(fileSecurity);
			File.SetAccessControl(fileName, fileSecurity);
		}

		private static void CreateFolderAndTwakAcls(string serviceLogs, IdentityReference[] identityReferences)
		{
			try
			{
				Directory.CreateDirectory(serviceLogs);
			}
			catch
			{
			}
			DirectorySecurity directorySecurity = Directory.GetAccessControl(serviceLogs);
			CanonicalizeDacl(directorySecurity);
			foreach (IdentityReference identityReference in identityReferences)
			{
				FileSystemAccessRule rule = new FileSystemAccessRule(identityReference, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
				directorySecurity.AddAccessRule(rule);
			}
			CanonicalizeDacl(directorySecurity);
			Directory.SetAccessControl(serviceLogs, directorySecurity);
		}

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
			List<GenericAce> list = new List<GenericAce>();
			List<GenericAce> list2 = new List<GenericAce>();
			List<GenericAce> list3 = new List<GenericAce>();
			List<GenericAce> list4 = new List<GenericAce>();
			List<GenericAce> list5 = new List<GenericAce>();
			foreach (GenericAce current in rawSecurityDescriptor.DiscretionaryAcl)
			{
				if ((current.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
				{
					list3.Add(current);
					continue;
				}
				switch (current.AceType)
				{
				case AceType.AccessAllowed:
					list4.Add(current);
					break;
				case AceType.AccessDenied:
					list.Add(current);
					break;
				case AceType.AccessAllowedObject:
					list5.Add(current);
					break;
				case AceType.AccessDeniedObject:
					list2.Add(current);
					break;
				}
			}
			int aceIndex = 0;
			RawAcl newDacl = new RawAcl(rawSecurityDescriptor.DiscretionaryAcl.Revision, rawSecurityDescriptor.DiscretionaryAcl.Count);
			list.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			list2.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			list4.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			list5.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			list3.ForEach(delegate(GenericAce x)
			{
				newDacl.InsertAce(aceIndex++, x);
			});
			if (aceIndex == rawSecurityDescriptor.DiscretionaryAcl.Count)
			{
				rawSecurityDescriptor.DiscretionaryAcl = newDacl;
				objectSecurity.SetSecurityDescriptorSddlForm(rawSecurityDescriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
			}
		}

		private void CreateShortcuts()
		{
			CreateShortcut("Flush CDF.lnk", "/flush", "Flushes CDF Capture Service's buffers and writes to disk a snapshot of the current active .csv log file.", 249);
			CreateShortcut("Rotate CDF.lnk", "/rotate", "Causes CDF Capture Service to start writing to a new file.", 238);
		}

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
			string text = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), linkFilename);
			persistFile.Save(text, fRemember: false);
			try
			{
				string fullPath = Path.GetFullPath(Path.Combine(_logsFolder, ".."));
				File.Copy(text, Path.Combine(fullPath, linkFilename), overwrite: true);
			}
			catch
			{
			}
		}
	}
}
