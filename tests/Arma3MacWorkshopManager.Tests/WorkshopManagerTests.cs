using System.Text.Json;
using MacCatalyst;
using SteamWebApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Arma3MacWorkshopManager.Tests;

/// <summary>
/// Each MainPage action as it runs through WorkshopManager, on a throwaway steamapps folder.
/// </summary>
public class WorkshopManagerTests : IDisposable
{
	/// <summary>
	/// The parameters LoadSettings is expected to fall back to when there is no settings file or it
	/// holds invalid JSON.
	/// </summary>
	static readonly string[] DefaultParameters = ["-nosplash", "-skipIntro"];

	readonly string _root = Directory.CreateTempSubdirectory("a3mwm-").FullName;
	readonly SteamWebApiStandIn _api = new([new("100", "Zeus Enhanced"), new("200", "ACE3")]);
	readonly string _steamapps;

	public WorkshopManagerTests()
	{
		// FileSystem's app-data and cache directories now resolve inside the temp tree, so
		// settings and cache files are removed with it in Dispose and never leak between tests.
		MacCatalystFileSystem.Install(Path.Combine(_root, "home"));
		WorkshopManager.SteamWebApiAddress = _api.Address;
		// Ids 100 and 200 are listed in that order, so the sorting test can show that order comes
		// from titles, not from the manifest.
		_steamapps = MakeSteamapps("steamapps", ["100", "200"]);
	}

	public void Dispose()
	{
		_api.Dispose();
		Directory.Delete(_root, true);
	}

	/// <summary>
	/// steamapps with the manifest listing installedIds (and one id that is only under WorkshopItemDetails), their content folders and the game.
	/// </summary>
	string MakeSteamapps(string name, string[] installedIds, bool previewBinary = false)
	{
		string steamapps = Path.Combine(_root, name);
		string game = Path.Combine(steamapps, "common", "Arma 3");
		// With previewBinary both apps exist side by side, which lets a test check which one wins.
		var binaries = previewBinary ? new[] { "ArmA3.app/Contents/MacOS/ArmA3", "ArmA3 AS Native.app/Contents/MacOS/ArmA3 AS Native" } : ["ArmA3.app/Contents/MacOS/ArmA3"];
		foreach (var binary in binaries)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, binary))!);
			File.WriteAllText(Path.Combine(game, binary), "");
		}

		// The 107410 folder is made even for an empty id list, so a mod-less steamapps still has
		// the content tree.
		Directory.CreateDirectory(Path.Combine(steamapps, "workshop", "content", "107410"));
		foreach (var id in installedIds)
			Directory.CreateDirectory(Path.Combine(steamapps, "workshop", "content", "107410", id));

		// Each id becomes a nested block with size and timeupdated; for id 100 this yields "100" {
		// "size" "1024" "timeupdated" "1700000000" } in tab-indented KeyValues text.
		string installed = string.Concat(installedIds.Select(id => $"\t\t\"{id}\"\n\t\t{{\n\t\t\t\"size\"\t\t\"1024\"\n\t\t\t\"timeupdated\"\t\t\"1700000000\"\n\t\t}}\n"));
		// Id 999 appears only under WorkshopItemDetails and has no content folder, so tests
		// expecting exactly 200 and 100 also prove that those entries are left out.
		File.WriteAllText(Path.Combine(steamapps, "workshop", WorkshopManager.ManifestFilename),
			$"\"AppWorkshop\"\n{{\n\t\"appid\"\t\t\"107410\"\n\t\"SizeOnDisk\"\t\t\"2048\"\n\t\"WorkshopItemsInstalled\"\n\t{{\n{installed}\t}}\n" +
			"\t\"WorkshopItemDetails\"\n\t{\n\t\t\"999\"\n\t\t{\n\t\t\t\"manifest\"\t\t\"1\"\n\t\t}\n\t}\n}\n");
		return steamapps;
	}

	[Fact]
	public async Task Refresh_SendsInstalledIdsAndCachesDetailsSortedByTitle()
	{
		WorkshopManager.SetSteamappsPath(_steamapps);

		var details = await WorkshopManager.UpdateLocalCache();

		// ACE3 sorts before Zeus Enhanced, so 200 precedes 100 even though the manifest lists 100
		// first.
		Assert.Equal(["200", "100"], details.Select(x => x.publishedfileid));
		Assert.Equal(["ACE3", "Zeus Enhanced"], details.Select(x => x.title));
		// The same order must be in the cache file on disk, not only in the returned list.
		var cached = JsonSerializer.Deserialize<List<PublishedFileDetails>>(File.ReadAllText(WorkshopManager.GetWorkshopCacheFilePath()));
		Assert.Equal(["200", "100"], cached!.Select(x => x.publishedfileid));
	}

	[Fact]
	public async Task Refresh_FailsWhenTheApiRefusesTheRequest()
	{
		WorkshopManager.SetSteamappsPath(MakeSteamapps("no-mods", []));

		var error = await Assert.ThrowsAsync<Exception>(WorkshopManager.UpdateLocalCache);

		Assert.Equal("Unable to update local workshop cache.", error.Message);
	}

	[Fact]
	public async Task StartupList_BuildsCacheWhenNoneThenReadsItWithoutTheApi()
	{
		WorkshopManager.SetSteamappsPath(_steamapps);

		var built = await WorkshopManager.GetDetailsFromLocalCache();
		// Closing the listener means the second call can succeed only by reading the cache file
		// the first call wrote.
		_api.Dispose();
		var read = await WorkshopManager.GetDetailsFromLocalCache();

		Assert.Equal(["ACE3", "Zeus Enhanced"], built.Select(x => x.title));
		Assert.Equal(["ACE3", "Zeus Enhanced"], read.Select(x => x.title));
	}

	[Fact]
	public void SteamappsSetup_PrefersPreviewBinaryAndRejectsFolderWithoutGame()
	{
		WorkshopManager.SetSteamappsPath(_steamapps);
		Assert.EndsWith("/ArmA3.app/Contents/MacOS/ArmA3", WorkshopManager.GetArma3BinaryPath());

		// Calling SetSteamappsPath again must replace the earlier choice; with both apps present
		// the AS Native one is expected.
		WorkshopManager.SetSteamappsPath(MakeSteamapps("preview", [], previewBinary: true));
		Assert.EndsWith("/ArmA3 AS Native.app/Contents/MacOS/ArmA3 AS Native", WorkshopManager.GetArma3BinaryPath());

		string noGame = Directory.CreateDirectory(Path.Combine(_root, "no-game")).FullName;
		// A folder without common/Arma 3 must be refused with DirectoryNotFoundException rather
		// than accepted.
		Assert.Throws<DirectoryNotFoundException>(() => WorkshopManager.SetSteamappsPath(noGame));
	}

	[Fact]
	public async Task Save_RoundTripsSettingsAndFallsBackToDefaults()
	{
		// The fresh home folder has no settings file yet, so this checks the defaults path before
		// anything is saved.
		Assert.Equal(DefaultParameters, (await WorkshopManager.LoadSettings()).EnabledParameters);

		await WorkshopManager.SaveSettings(new MacWorkshopManagerSettings { SteamappsPath = _steamapps, EnabledMods = ["200"], EnabledParameters = ["-world=empty"] });
		var loaded = await WorkshopManager.LoadSettings();

		Assert.Equal(_steamapps, loaded.SteamappsPath);
		Assert.Equal(["200"], loaded.EnabledMods);
		Assert.Equal(["-world=empty"], loaded.EnabledParameters);

		// Invalid JSON must yield the defaults instead of an exception.
		File.WriteAllText(WorkshopManager.GetSettingsFilePath(), "{ not json");
		Assert.Equal(DefaultParameters, (await WorkshopManager.LoadSettings()).EnabledParameters);
	}

	[Fact]
	public void Launch_LinksEnabledModsAndBuildsModParameter()
	{
		WorkshopManager.SetSteamappsPath(_steamapps);
		string content = Path.Combine(_steamapps, "workshop", "content", "107410");

		WorkshopManager.SetupModFolders(["100", "200"]);
		// The second call must drop the link for 100 and add none for 404, which has no content
		// folder, leaving 200 as the only link.
		WorkshopManager.SetupModFolders(["200", "404"]);

		var link = Assert.Single(new DirectoryInfo(Path.Combine(_steamapps, "common", "Arma 3", "workshop")).GetDirectories());
		Assert.Equal("200", link.Name);
		Assert.Equal(Path.Combine(content, "200"), link.LinkTarget);
		// Removing the link for 100 must leave the real content folder in place.
		Assert.True(Directory.Exists(Path.Combine(content, "100")));

		// Ids are joined in the order given, each prefixed with workshop/ and separated by
		// semicolons, into one -mod entry appended after the base parameters.
		Assert.Equal([.. DefaultParameters, "-mod=workshop/200;workshop/100"], WorkshopManager.BuildStartupParameterList(DefaultParameters, ["200", "100"]));
		Assert.Equal("-nosplash -skipIntro -mod=workshop/200;workshop/100", WorkshopManager.BuildStartupString(DefaultParameters, ["200", "100"]));
		// An empty mod list adds no -mod entry at all, only the base parameters joined by spaces.
		Assert.Equal("-nosplash -skipIntro", WorkshopManager.BuildStartupString(DefaultParameters, []));
	}

	[Fact]
	public async Task Reset_DeletesCacheAndSettings()
	{
		WorkshopManager.SetSteamappsPath(_steamapps);
		// Both files are created first so ResetFiles has real files to delete.
		await WorkshopManager.UpdateLocalCache();
		await WorkshopManager.SaveSettings(WorkshopManager.CreateDefaultSettings());

		WorkshopManager.ResetFiles();

		Assert.False(File.Exists(WorkshopManager.GetWorkshopCacheFilePath()));
		Assert.False(File.Exists(WorkshopManager.GetSettingsFilePath()));
	}
}
