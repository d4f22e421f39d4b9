/*
 * Resolves the program's directory layout from one base directory. The base is either the fixed
 * nqBasePath_initial or, when ReadBasePathFromRegistry is set, a BaseDir value read once from a
 * subkey of the local-machine Software key. Most public path properties combine the base with a
 * subdirectory name on first use and cache the result in their _data field.
 * ReadBasePathFromRegistry and nqBasePath_initial must therefore be set before any path is first
 * read. Nested paths such as pathTubeScanDLLProg and pathInputSim build on their parent
 * properties, and CreateDateTimeSubDir makes timestamped folders under a given directory.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace TubeBase
{
	public static class nqDirectory
	{
		// Setting Base Directory

		public static bool ReadBasePathFromRegistry = false;

		/// <summary>
		/// Cache of the registry-derived base path. It stays null until the first registry read and
		/// is consulted only while ReadBasePathFromRegistry is true.
		/// </summary>
		private static string nqBasePath_data = null;
		/// <summary>
		/// Fallback and default base path. It is also written to the registry as BaseDir when that
		/// value is empty.
		/// </summary>
		public static string nqBasePath_initial = @"C:\";

		/// <summary>
		/// With registry reading off, nothing is cached and each get returns the current
		/// nqBasePath_initial. With it on, the first get that finds the cache blank does the
		/// lookup, and later gets reuse nqBasePath_data.
		/// </summary>
		private static string nqBasePath
		{
			get
			{
				string path = null;
				if (ReadBasePathFromRegistry == true)
				{
					if (string.IsNullOrWhiteSpace(nqBasePath_data))
					{

						RegistryKey localMachine = Registry.LocalMachine;
						RegistryKey software = null;
						try
						{
							// Opening the base key or its Software subkey can throw, for example
							// without access rights; the catch then falls back to creating or
							// opening Software through Registry.LocalMachine.
							RegistryKey softwareBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
							software = softwareBase.OpenSubKey("Software", RegistryKeyPermissionCheck.Default);
						}
						catch (Exception ex)
						{
							nqLog.LogException(ex);
							software = localMachine.CreateSubKey("Software");
						}
						RegistryKey brilatoKey = null;
						try
						{
							// OpenSubKey returns null rather than throwing when the subkey is
							// missing, so the null check below is what creates it on a first run;
							// this catch covers access failures.
							brilatoKey = software.OpenSubKey("Brilato", RegistryKeyPermissionCheck.Default);
						}
						catch (Exception ex)
						{
							nqLog.LogException(ex);
							brilatoKey = software.CreateSubKey("Brilato", RegistryKeyPermissionCheck.Default);
						}
						// Starts from the fallback so that a failure anywhere in the try block
						// still leaves a usable path.
						string baseDir = nqBasePath_initial;
						try
						{
							if (brilatoKey == null)
							{
								brilatoKey = software.CreateSubKey("Brilato", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);
							}
							// DoNotExpandEnvironmentNames keeps a value such as %SomeVar%\Data
							// literal. The as cast yields null for a non-string value, which the
							// blank check then treats like a missing one.
							baseDir = brilatoKey.GetValue("BaseDir", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
							if (string.IsNullOrWhiteSpace(baseDir))
							{
								baseDir = nqBasePath_initial;
								// Stores the fallback so that later runs read the same base
								// directory from the registry.
								brilatoKey.SetValue("BaseDir", baseDir, RegistryValueKind.String);
							}
						}
						catch (Exception ex)
						{
							nqLog.LogException(ex);
							// Any failure, including a SetValue refused on a read-only key, ends
							// with the fallback path.
							baseDir = nqBasePath_initial;
						}

						// The result is cached even when it is the fallback, so the registry is
						// not queried again while nqBasePath_data is non-blank.
						nqBasePath_data = baseDir;
					}
					path = nqBasePath_data;
				}
				else
				{
					path = nqBasePath_initial;
				}
				return path;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static string pathRenlatixConfig_subdir = "RENLATIXConfig";
		private static string pathRenlatixConfig_data = null;
		public static string pathRenlatixConfig
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathRenlatixConfig_data))
				{
					// Built once. With base C:\ this gives C:\ plus pathRenlatixConfig_subdir, and
					// later changes to the base do not reach it.
					pathRenlatixConfig_data = Path.Combine(nqBasePath, pathRenlatixConfig_subdir);
				}
				return pathRenlatixConfig_data;
			}
		}

		/// <summary>
		/// Within pathRenlatixConfig
		/// </summary>
		private static string pathSimulation_subdir = "Simulation";
		private static string pathSimulation_data = null;
		public static string pathSimulation
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathSimulation_data))
				{
					// Combines the base directly with both subdirectory names instead of reading
					// pathRenlatixConfig, so it does not share that property's cache.
					pathSimulation_data = Path.Combine(nqBasePath, pathRenlatixConfig_subdir, pathSimulation_subdir);
				}
				return pathSimulation_data;
			}
		}

		/// <summary>
		/// Within pathRenlatixConfig
		/// </summary>
		private static string pathConfigArchive_subdir = "Archive";
		private static string pathConfigArchive_data = null;
		public static string pathConfigArchive
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathConfigArchive_data))
				{
					// Built the same way as pathSimulation: base, then the config subdirectory,
					// then Archive.
					pathConfigArchive_data = Path.Combine(nqBasePath, pathRenlatixConfig_subdir, pathConfigArchive_subdir);
				}
				return pathConfigArchive_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static string pathJobs_subdir = "RENLATIXJobs";
		private static string pathJobs_data = null;
		public static string pathJobs
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathJobs_data))
				{
					// Like the other cached paths, this is fixed at the first get.
					pathJobs_data = Path.Combine(nqBasePath, pathJobs_subdir);
				}
				return pathJobs_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static string pathReports_subdir = "RENLATIXReports";
		private static string pathReports_data = null;
		public static string pathReports
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathReports_data))
				{
					pathReports_data = Path.Combine(nqBasePath, pathReports_subdir);
				}
				return pathReports_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static String pathLog_subdir = "RENLATIXLog";
		private static String pathLog_data = null;
		public static String pathLog
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathLog_data))
				{
					pathLog_data = Path.Combine(nqBasePath, pathLog_subdir);
				}
				return pathLog_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static String pathDebug_subdir = "RENLATIXDebug";
		private static String pathDebug_data = null;
		public static String pathDebug
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathDebug_data))
				{
					pathDebug_data = Path.Combine(nqBasePath, pathDebug_subdir);
				}
				return pathDebug_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static String pathSim_subdir = "RENLATIXSim";
		private static String pathSim_data = null;
		/// <summary>
		/// Private; it is reached only through pathInputSim and pathOutputSim.
		/// </summary>
		private static String pathSim
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathSim_data))
				{
					pathSim_data = Path.Combine(nqBasePath, pathSim_subdir);
				}
				return pathSim_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static String pathProg_subdir = "RENLATIXProg";
		private static String pathProg_data = null;
		public static String pathProg
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathProg_data))
				{
					pathProg_data = Path.Combine(nqBasePath, pathProg_subdir);
				}
				return pathProg_data;
			}
		}

		/// <summary>
		/// Within nqBasePath
		/// </summary>
		private static String pathSnapshot_subdir = "RENLATIXSnapshot";
		private static String pathSnapshot_data = null;
		public static String pathSnapshot
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathSnapshot_data))
				{
					pathSnapshot_data = Path.Combine(nqBasePath, pathSnapshot_subdir);
				}
				return pathSnapshot_data;
			}
		}

		/// <summary>
		/// Within pathProg
		/// </summary>
		private static String pathTubeScanDLLProg_subdir = "TubeScanDLL";
		private static String pathTubeScanDLLProg_data = null;
		public static String pathTubeScanDLLProg
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathTubeScanDLLProg_data))
				{
					// Nests under pathProg, so reading this property first also fills pathProg's
					// cache.
					pathTubeScanDLLProg_data = Path.Combine(pathProg, pathTubeScanDLLProg_subdir);
				}
				return pathTubeScanDLLProg_data;
			}
		}

		/// <summary>
		/// Within pathSim
		/// </summary>
		private static String pathInputSim_subdir = "Input";
		private static String pathInputSim_data = null;
		public static String pathInputSim
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathInputSim_data))
				{
					// Goes through pathSim. For example, base C:\ yields C:\ plus pathSim_subdir
					// plus Input.
					pathInputSim_data = Path.Combine(pathSim, pathInputSim_subdir);
				}
				return pathInputSim_data;
			}
		}

		/// <summary>
		/// Within pathSim
		/// </summary>
		private static String pathOutputSim_subdir = "Output";
		private static String pathOutputSim_data = null;
		public static String pathOutputSim
		{
			get
			{
				if (string.IsNullOrWhiteSpace(pathOutputSim_data))
				{
					pathOutputSim_data = Path.Combine(pathSim, pathOutputSim_subdir);
				}
				return pathOutputSim_data;
			}
		}

		/// <summary>
		/// The configuration directory under its newer name
		/// </summary>
		public static string pathNycamConfig
		{
			// Forwards to pathRenlatixConfig, so both names return one cached value.
			get { return pathRenlatixConfig; }
		}

		/// <summary>
		/// Within pathJobs: the article of no job
		/// </summary>
		public static string noJob_subdir = "NoJob";

		/// <summary>
		/// Within nqBasePath: the orders of the local press
		/// </summary>
		private static string PathOrders_subdir = "RENLATIXOrders";
		public static string PathOrders
		{
			// Not cached: it is recomputed from the base on every get.
			get { return Path.Combine(nqBasePath, PathOrders_subdir); }
		}

		/// <summary>
		/// The directory of the program (the entry assembly, else this library)
		/// </summary>
		public static string AssemblyDirectory
		{
			// GetEntryAssembly returns null when the process was not started from a managed
			// executable, so this library's own assembly location is used instead.
			get { return Path.GetDirectoryName((System.Reflection.Assembly.GetEntryAssembly() ?? typeof(nqDirectory).Assembly).Location); }
		}

		/// <summary>
		/// LogFileArchive
		/// Within pathLog
		/// </summary>
		public static string LogFileArchive = "Archive";

		public static string CreateDateTimeSubDir(string aBaseDirectory, string aHint = null, string aErrorString = null)
		{
			// Uses UTC to the minute, with dashes instead of colons so the text is valid in a
			// folder name. Two calls in the same minute with the same hint name the same folder.
			string dateString = DateTime.UtcNow.ToString("yyyy-MM-dd HH-mm");

			string nameFolder;
			if (!string.IsNullOrWhiteSpace(aHint))
			{
				nameFolder = string.Format("{0} {1}", dateString, aHint);
			}
			else
			{
				nameFolder = dateString;
			}

			string patchFolder = Path.Combine(aBaseDirectory, nameFolder);
			try
			{
				// CreateDirectory also creates missing parents and succeeds without change when
				// the folder already exists.
				Directory.CreateDirectory(patchFolder);
			}
			catch (Exception ex)
			{
				nqLog.LogException(ex, string.Format("Directory \"{0}\" could not be created.\r\n{1}.", patchFolder, aErrorString));
				// Returns null instead of throwing, so callers must check the result before using
				// it.
				return null;
			}
			return patchFolder;
		}

		/// <summary>
		/// The base directory all product directories lie in
		/// </summary>
		public static string BasePath
		{
			// Same lookup as nqBasePath, so with registry reading off it reflects the current
			// nqBasePath_initial.
			get { return nqBasePath; }
		}

		/// <summary>
		/// Within nqBasePath: the recorded production data (defect films of the rolls)
		/// </summary>
		public static string PathProcessData = "RENLATIXProcessData";

		/// <summary>
		/// Within pathJobs: the job directory used while no job is loaded
		/// </summary>
		public static string pathNoJobInJobs
		{
			// Recomputed on each get from the cached pathJobs plus noJob_subdir.
			get { return Path.Combine(pathJobs, noJob_subdir); }
		}

	}
}
