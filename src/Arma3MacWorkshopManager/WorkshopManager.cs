/*
 * Manages which Arma 3 workshop mods load on macOS and builds the game's launch arguments.
 * SetSteamappsPath must run first: it fills the static path fields that the path accessors check
 * and that SetupModFolders and ReadAcfFileString depend on. Installed mod IDs come from the Steam
 * workshop manifest, their details are fetched from the Steam Web API and cached as JSON, and
 * settings keep the enabled mods and parameters in app data. SetupModFolders rebuilds symbolic
 * links under the game's workshop folder so that the relative workshop/ paths from BuildModString
 * resolve.
 */
using Steam_acf_File_Reader;
using System.Net.Http.Json;
using System.Text.Json;

namespace Arma3MacWorkshopManager;

/// <summary>
/// Persisted as JSON by SaveSettings; the HashSets drop duplicate mod IDs and parameters.
/// </summary>
public class MacWorkshopManagerSettings
{
	public string SteamappsPath { get; set; } = string.Empty;
    public HashSet<string> EnabledParameters { get; set; } = [];
    public HashSet<string> EnabledMods { get; set; } = [];
}

public static class WorkshopManager
{
    public static bool UseSandboxMode = false;

	public const bool QueryWorkshop = false;

	public static string SteamWebApiAddress = "https://api.steampowered.com/";

    #region Fields
    /// <summary>
    /// Set only by SetSteamappsPath; while null, Directory.Exists and File.Exists return false, so
    /// the matching accessors throw.
    /// </summary>
    private static string? _steamappsPath;
	private static string? _arma3BasePath;
	private static string? _arma3BinaryPath;
	private static string? _allWorkshopFolder;
	#endregion

	#region Constants
	public const string ManifestFilename = "appworkshop_107410.acf";
	public const string WorkshopSettingsFilename = "Arma3MacWorkshopManagerSettings.json";
	/// <summary>
	/// Serves both as the steamapps subfolder holding the manifest and as the game-side folder of
	/// mod links that -mod paths point into.
	/// </summary>
	public const string WorkshopRelativePath = "workshop";
	#endregion

	#region Main methods

	/// <summary>
	/// Use this for debugging.
	/// </summary>
	internal static void ResetFiles()
	{
		// Removing both files makes the next run rebuild the cache from Steam and fall back to
		// default settings.
		var cacheFilePath = GetWorkshopCacheFilePath();
		var settingsPath = GetSettingsFilePath();

		if (File.Exists(cacheFilePath)) File.Delete(cacheFilePath);
		if (File.Exists(settingsPath)) File.Delete(settingsPath);
	}

	/// <summary>
	/// Returns the saved settings; LoadSettings supplies defaults when the file is missing or
	/// unreadable.
	/// </summary>
	internal static async Task<MacWorkshopManagerSettings> SetupEnabledMods(List<PublishedFileDetails> allMods)
		{
			var settings = await LoadSettings();

			if (settings == null)
			{
				settings = CreateDefaultSettings();
				settings.EnabledMods = [.. allMods.Select(x => x.publishedfileid)];
				await SaveSettings(settings);
			}
			
			return settings;
		}

		/// <summary>
		/// Makes the game-side workshop folder contain exactly one link per enabled, downloaded
		/// mod.
		/// </summary>
		internal static void SetupModFolders(IEnumerable<string> enabledMods)
		{
			try
			{
				var workshopPath = Path.Combine(GetArma3BasePath(), WorkshopRelativePath);

				if (!Directory.Exists(workshopPath))
					Directory.CreateDirectory(workshopPath);

				DirectoryInfo mainDir = new(workshopPath);
				// Non-recursive Delete removes links and empty folders; a real non-empty folder
				// here throws, and the catch rethrows it to the caller.
				foreach (DirectoryInfo info in mainDir.GetDirectories())
				{
					info.Delete();
				}

				if (enabledMods is not null)
				{
					var originalFilepath = GetArma3WorkshopPath();

					foreach (var modId in enabledMods)
					{
						// Empty IDs and IDs with no downloaded folder are skipped rather than
						// failing the whole setup.
						if (!string.IsNullOrEmpty(modId))
						{
							var modPath = Path.Combine(originalFilepath, modId);
							if (Directory.Exists(modPath))
							{
								// The link is named after the mod ID, matching the
								// workshop/{modId} entries that BuildModString emits.
								Directory.CreateSymbolicLink(Path.Combine(workshopPath, modId), modPath);
							}
						}
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		internal static async Task<HashSet<string>> GetDependencies(string modId)
		{
			return await Task.FromResult<HashSet<string>>([]);
		}


		/// <summary>
		/// SteamappsPath stays empty and no mods are enabled.
		/// </summary>
		internal static MacWorkshopManagerSettings CreateDefaultSettings()
		{
			return new MacWorkshopManagerSettings()
			{
				EnabledParameters = ["-nosplash", "-skipIntro"]
			};
		}

		/// <summary>
		/// A missing file, a parse error or a JSON null all fall back to CreateDefaultSettings, so
		/// every path returns a non-null object.
		/// </summary>
		internal static async Task<MacWorkshopManagerSettings> LoadSettings()
		{
			var settingsPath = GetSettingsFilePath();

			if (File.Exists(settingsPath))
			{
				using var reader = new StreamReader(settingsPath);
				try
				{
					var result = await JsonSerializer.DeserializeAsync<MacWorkshopManagerSettings>(reader.BaseStream);
					
					if (result != null)
					{
						return result;
					}
				}
				catch { }
			}

			return CreateDefaultSettings();
		}

		internal static async Task<MacWorkshopManagerSettings> SaveSettings(MacWorkshopManagerSettings settings)
		{
			var settingsPath = GetSettingsFilePath();
			var settingsFolder = Path.GetDirectoryName(settingsPath);
			if (settingsFolder is not null && !Directory.Exists(settingsFolder))
				Directory.CreateDirectory(settingsFolder);

			// append: false truncates an existing file, so shorter JSON leaves no stale bytes from
			// the previous save.
			using var writer = new StreamWriter(settingsPath, false);
			await JsonSerializer.SerializeAsync(writer.BaseStream, settings);

			return settings;
		}

		/// <summary>
		/// Settings go under app data, while the workshop cache goes under the cache directory.
		/// </summary>
		internal static string GetSettingsFilePath()
		{
			return Path.Combine(FileSystem.AppDataDirectory,
				"Arma3MacWorkshopManager",
				WorkshopSettingsFilename);
		}


		/// <summary>
		/// `-mod=workshop/...`
		/// </summary>
		internal static string BuildModString(IEnumerable<string> enabledMods)
		{
			// For ["A", "B"] the result is "-mod=workshop/A;workshop/B"; null or empty input
			// yields an empty string.
			if (enabledMods is not null && enabledMods.Any())
			{
				string modParam = "-mod=";

				// Count and ElementAt walk a non-indexed sequence again, so the input must yield
				// the same items on each pass.
				var count = enabledMods.Count();
				for (int i = 0; i < count; i++)
				{
					var modId = enabledMods.ElementAt(i);

					if (!string.IsNullOrEmpty(modId))
					{
						if (i != 0)
						{
							modParam += ";";
						}
						modParam += $"{WorkshopRelativePath}/{modId}";
					}
				}

				return modParam;
			}
			else
			{
				return string.Empty;
			}
		}

	/// <summary>
	/// Return simply parameters as a space-separated string, to be passed from command line args.
	/// </summary>
	internal static string BuildStartupString(IEnumerable<string> paramList, IEnumerable<string> enabledMods)
	{
		// With ["-nosplash"] and mod "A" the result contains "-nosplash" and "-mod=workshop/A",
		// separated by single spaces.
		IEnumerable<string> argsList = BuildStartupParameterList(paramList, enabledMods);
		string argsString = string.Join(" ", argsList);

		return argsString;
	}


	/// <summary>
	/// Return simply parameters as a list, to be passed from command line args.
	/// </summary>
	internal static IEnumerable<string> BuildStartupParameterList(IEnumerable<string> paramList, IEnumerable<string> enabledMods)
	{
		// Copying into a HashSet drops duplicate parameters; the whole mod list is added as one
		// argument.
		HashSet<string> argsList = [.. paramList];

		var modString = BuildModString(enabledMods);
		if (!string.IsNullOrEmpty(modString))
		{
			argsList.Add(modString);
		}

		return argsList;
	}


	/// <summary>
	/// Creates local cache.
	///
	/// Run on startup
	/// </summary>
	internal static async Task<List<PublishedFileDetails>> GetDetailsFromLocalCache()
		{
			// Queries Steam only when no cache file exists; otherwise the file is read as is, so
			// newly installed mods appear only after UpdateLocalCache runs again.
			var cacheFilePath = GetWorkshopCacheFilePath();

			List<PublishedFileDetails>? result;
			if (!File.Exists(cacheFilePath))
			{
				result = await UpdateLocalCache();
			}
			else
			{
				using var reader = new StreamReader(cacheFilePath);
				result = await JsonSerializer.DeserializeAsync<List<PublishedFileDetails>>(reader.BaseStream);
			}

			// A JSON null becomes an empty list; malformed JSON throws to the caller.
			return result ?? [];
		}

		/// <summary>
		/// Creates local cache.
		///
		/// Run on startup
		/// </summary>
		internal static async Task<List<PublishedFileDetails>> UpdateLocalCache()
		{
			AcfReader reader = new AcfReader();
			string acfContent = ReadAcfFileString();

			// The manifest's first top-level block holds the appid entry and a
			// WorkshopItemsInstalled block whose keys are the installed mod IDs.
			var acfStruct = reader.ACFFileToStruct(acfContent).SubACF.FirstOrDefault();
			var mainStructs = acfStruct.Value.SubItems;

			var appIdStruct = mainStructs["appid"];
			var modIds = acfStruct.Value.SubACF["WorkshopItemsInstalled"].SubACF.Select(x => x.Key).ToList();
			
			HttpClient client = new HttpClient()
			{
				BaseAddress = new Uri(SteamWebApiAddress)
			};

			// Uses the API's indexed form fields: IDs ["11", "22"] give itemcount=2,
			// publishedfileids[0]=11 and publishedfileids[1]=22.
			List<KeyValuePair<string, string>> values = [
				new KeyValuePair<string, string>("itemcount", modIds.Count.ToString())
			];

			for (var i = 0; i < modIds.Count; i++)
			{
				var modId = modIds[i];
				values.Add(new KeyValuePair<string, string>($"publishedfileids[{i}]", modId));
			}
			FormUrlEncodedContent content = new(values);

			// The leading slash resolves the path against the host root of SteamWebApiAddress.
			HttpResponseMessage response = await client.PostAsync("/ISteamRemoteStorage/GetPublishedFileDetails/v1/", content);
			
			// Failures throw instead of returning an empty list, so GetDetailsFromLocalCache
			// passes them on when no cache exists yet.
			if (response.IsSuccessStatusCode)
			{
				var fileDetails = await response.Content.ReadFromJsonAsync<FileDetailsResponse>();
				var details = fileDetails?.response?.publishedfiledetails;
				Console.WriteLine($"{details?.Count} Workshop items");

				if (details is not null)
				{
					var cacheFilePath = GetWorkshopCacheFilePath();
					// Deleting first matters because the FileStream below opens with OpenOrCreate,
					// which does not truncate; a shorter list would otherwise leave old bytes at
					// the end.
					if (File.Exists(cacheFilePath)) File.Delete(cacheFilePath);
					var cacheFolder = Path.GetDirectoryName(cacheFilePath);
					if (cacheFolder is not null && !Directory.Exists(cacheFolder))
						Directory.CreateDirectory(cacheFolder);

					// Sorting by title gives the cache and the returned list the same alphabetical
					// order, using culture-sensitive string comparison.
					details = details.OrderBy(x => x.title).ToList();

					using var writer = new StreamWriter(new FileStream(cacheFilePath, FileMode.OpenOrCreate, FileAccess.Write));
					await JsonSerializer.SerializeAsync(writer.BaseStream, details);
					
					return details;
				}
				else
				{
					throw new Exception("Workshop details is null.");
				}
			}
			else
			{
				throw new Exception("Unable to update local workshop cache.");
			}
		}
		#endregion

		#region IO

		internal static string ReadAcfFileString()
		{
			// Throws through GetSteamappsPath if no valid folder is set, and from File.ReadAllText
			// if the manifest is absent.
			string path = Path.Combine(GetSteamappsPath(), WorkshopRelativePath, ManifestFilename);
			return File.ReadAllText(path);
		}

		internal static string GetWorkshopCacheFilePath()
		{
			return Path.Combine(
				FileSystem.CacheDirectory,
				"Arma3MacWorkshopManager",
				"workshop_cache.json");
		}

		/// <summary>
		/// Unlike the accessors below, this only checks and never throws.
		/// </summary>
		internal static bool HasValidSteamappsFolder()
		{
			return (!string.IsNullOrEmpty(_steamappsPath) && Directory.Exists(_steamappsPath));
		}

		/// <summary>
		/// Each accessor checks existence again on every call, so a folder removed after
		/// SetSteamappsPath makes it throw.
		/// </summary>
		internal static string GetSteamappsPath()
		{
			if (Directory.Exists(_steamappsPath)) return _steamappsPath;
			else throw new DirectoryNotFoundException("Unable to locate `steamapps` folder");
		}

		internal static string GetArma3BasePath()
		{
			if (Directory.Exists(_arma3BasePath)) return _arma3BasePath;
			else throw new DirectoryNotFoundException("Unable to locate `Arma 3` folder");
		}

		internal static string GetArma3WorkshopPath()
		{
			if (Directory.Exists(_allWorkshopFolder)) return _allWorkshopFolder;
			else throw new DirectoryNotFoundException("Unable to locate `107410` folder");
		}

		internal static string GetArma3BinaryPath()
		{
			if (File.Exists(_arma3BinaryPath)) return _arma3BinaryPath;
			else throw new FileNotFoundException("Unable to locate `ArmA3 AS Native` binary");
		}

	/// <summary>
	/// Checks, in order, the steamapps folder, the Arma 3 folder, the workshop content folder and a
	/// binary. A path that does not exist is ignored without error, while a later failure throws
	/// after the earlier fields have already taken their new values.
	/// </summary>
	internal static void SetSteamappsPath(string path)
	{
        if (Directory.Exists(path))
        {
            _steamappsPath = path;

            string arma3BasePath = Path.Combine(_steamappsPath, "common/Arma 3");
            if (Directory.Exists(arma3BasePath))
				_arma3BasePath = arma3BasePath;
			else
				throw new DirectoryNotFoundException($"Unable to locate: {arma3BasePath}");

            string arma3WsPath = Path.Combine(_steamappsPath, $"workshop/content/107410");
			if (Directory.Exists(arma3WsPath))
				_allWorkshopFolder = arma3WsPath;
			else
				throw new DirectoryNotFoundException($"Unable to locate: {arma3WsPath}");

            // Preview build
            string arma3BinPath = Path.Combine(_steamappsPath, "common/Arma 3/ArmA3 AS Native.app/Contents/MacOS/ArmA3 AS Native");
			// The ArmA3 AS Native bundle is tried first; ArmA3.app is the fallback, and the error
			// lists both paths tried.
			if (File.Exists(arma3BinPath))
			{
				_arma3BinaryPath = arma3BinPath;
			}
			else
			{
					// Main game 
					string arma3BinPath2 = Path.Combine(_steamappsPath, "common/Arma 3/ArmA3.app/Contents/MacOS/ArmA3");
				if (File.Exists(arma3BinPath2))
					_arma3BinaryPath = arma3BinPath2;
				else
					throw new FileNotFoundException($"Unable to locate an ArmA3 binary:{Environment.NewLine}{arma3BinPath}{Environment.NewLine}{arma3BinPath2}");
			}
        }
	}
	#endregion
}
