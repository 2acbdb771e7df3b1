// Stand-in for the Mac host's app folders: off a device Microsoft.Maui.Essentials has no FileSystem, so this one keeps them under a root its caller gives.
using System.Reflection;

namespace MacCatalyst;

public class MacCatalystFileSystem : IFileSystem
{
	public MacCatalystFileSystem(string root)
	{
		AppDataDirectory = Path.Combine(root, "Library");
		CacheDirectory = Path.Combine(root, "Library", "Caches");
	}

	public string AppDataDirectory { get; }

	public string CacheDirectory { get; }

	/// <summary>
	/// Throws here, unlike MAUI, which opens the bundled file.
	/// </summary>
	public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException();

	public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();

	/// <summary>
	/// Makes FileSystem.AppDataDirectory and FileSystem.CacheDirectory answer from a new stand-in under root.
	/// </summary>
	public static void Install(string root)
	{
		typeof(FileSystem)
			.GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)!
			.Invoke(null, [new MacCatalystFileSystem(root)]);
	}
}
