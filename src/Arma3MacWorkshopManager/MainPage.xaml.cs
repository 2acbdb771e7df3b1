/*
 * Shows the Arma 3 workshop items found in a local cache as a checkable list, saves which ones are
 * enabled and which extra launch options are set through WorkshopManager, and starts the game with
 * them. The constructor starts Startup on a background task. Startup asks for permissions, loads
 * or prompts for the steamapps path, then fills the list from the cache. Settings is shared state:
 * LoadFromCache replaces it, Save and Extras change it, and Launch reads it. UI work is pushed
 * onto the main thread through MainThread.
 */
using System.Collections.ObjectModel;
using Arma3MacWorkshopManager.Models;
using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Arma3MacWorkshopManager;

public partial class MainPage : ContentPage
{
	/// <summary>
	/// Bound list; when it is rebuilt, each item's Selected comes from whether its id is in
	/// Settings.EnabledMods.
	/// </summary>
	public ObservableCollection<WorkshopItem> Items { get; } = new();
	/// <summary>
	/// Replaced by LoadFromCache and by the value SaveSettings returns; Extras edits only this
	/// in-memory copy, so launch options are written to disk only when Save is clicked.
	/// </summary>
	MacWorkshopManagerSettings Settings { get; set; } = new();

    public ButtonsVM Buttons { get; set; } = new ButtonsVM();
    public ObservableCollection<ButtonVM2> Buttons2 { get; set; } = new ObservableCollection<ButtonVM2>();

	const bool UseSandboxMode = true;

    public MainPage()
	{
		WorkshopManager.UseSandboxMode = true; //this must be first 
		InitializeComponent();

		// Binding to the page itself lets the XAML bind straight to Items, Buttons and Buttons2.
		BindingContext = this;

		// Runs off the UI thread and the task is discarded, so failures are reported only through
		// Startup's own catch.
		_ = Task.Run(Startup);
	}

	async Task Startup()
	{
		try
		{
			var read = await Permissions.RequestAsync<Permissions.StorageRead>();
			var write = await Permissions.RequestAsync<Permissions.StorageWrite>();
			var launch = await Permissions.RequestAsync<Permissions.LaunchApp>();

			// A denied permission only shows an alert; startup carries on regardless.
			if (read != PermissionStatus.Granted ||
				write != PermissionStatus.Granted ||
				launch != PermissionStatus.Granted)
			{
				await DisplayAlert("Error", "Read/Write permissions are required to read your workshop mods, setup mod folders, and launch Arma 3", "OK");
			}
			SetupButtons();
            // This local copy is used only for the path; the Settings property is loaded again
            // later in LoadFromCache.
            MacWorkshopManagerSettings settings = await WorkshopManager.LoadSettings();

			if (!string.IsNullOrWhiteSpace(settings.SteamappsPath))
			{
                WorkshopManager.SetSteamappsPath(settings.SteamappsPath);
			}
			else
			{
				// If the picker is cancelled, fails or is not shown, null comes back: no path is
				// set or saved, but the cache load below still runs.
				string? folderResult = await SetupSteamappsPath();
                if (folderResult != null)
                {
                    settings.SteamappsPath = folderResult;
                    WorkshopManager.SetSteamappsPath(settings.SteamappsPath);
                    settings = await WorkshopManager.SaveSettings(settings);
                }
			}

			await LoadFromCache();
		}
		catch (Exception ex)
		{
			// Clears the refreshing state, because LoadFromCache rethrows before it can reset it.
			SetRefreshing(false);
			await MainThread.InvokeOnMainThreadAsync(() => DisplayAlert("Error", ex.Message, "OK"));
		}
    }

	void RefreshListView(IEnumerable<PublishedFileDetails>? items)
	{
		if (items == null)
		{
			return;
		}

		// Items are built with ToList before the main-thread call, so only the collection swap
		// runs on the UI thread.
		var newItems = items.Select(item =>
		{
			// Depends on Settings being loaded first, which LoadFromCache does before calling
			// this.
			bool selected = Settings.EnabledMods.Contains(item.publishedfileid);

			return new WorkshopItem()
			{
				Id = item.publishedfileid,
				Title = item.title,
				Description = item.description,
				Selected = selected
			};
		}).ToList();

		MainThread.BeginInvokeOnMainThread(() =>
		{
			Items.Clear();

			foreach (var item in newItems)
			{
				Items.Add(item);
			}
		});
	}

	async Task<string?> SetupSteamappsPath()
	{
		string? steamAppsFolderPath = null;
		// The alert and picker run on the main thread; the lambda sets the captured variable,
		// which is read only after this await completes.
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
            await DisplayAlert("Notice", "You will need to select your `steamapps` folder. This folder is usually located here on macOS:" + Environment.NewLine + Environment.NewLine + "\"/Users/{Your Username}/Library/Application Support/Steam/steamapps\"", "OK");
			//do the folder picker
			try
			{

				string startingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Steam");
				// On Mac Catalyst versions below 14 no picker is shown and the method returns
				// null.
				if (OperatingSystem.IsMacCatalystVersionAtLeast(14))
				{
                    FolderPickerResult pickResult = await FolderPicker.Default.PickAsync(startingFolder, CancellationToken.None);
                    // Throws on cancel or failure, landing in the catch below, which shows the
                    // message.
                    pickResult.EnsureSuccess();
                    steamAppsFolderPath = pickResult.Folder.Path;
                }
            }
			catch (Exception ex)
			{
                await DisplayAlert("Error", ex.Message, "OK");
            }
        });

		return steamAppsFolderPath;
    }

	async Task LoadFromCache()
	{
		try
		{
			SetRefreshing(true);

			var results = await WorkshopManager.GetDetailsFromLocalCache();
			Settings = await WorkshopManager.LoadSettings();

			RefreshListView(results);
		}
		catch 
		{ 
			// Rethrowing skips the SetRefreshing(false) below; Startup's catch resets it instead.
			throw;
		}

		SetRefreshing(false);
	}

	void SetRefreshing(bool refreshing)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			RefreshBtn.Opacity = refreshing ? 0.25 : 1.0;
			Buttons.IsRefreshing = refreshing;
		});
	}

	void SetSaving(bool saving)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
            SaveBtn.Opacity = saving ? 0.25 : 1.0;
            Buttons.IsSaving = saving;
        });
	}

	private async void OnRefreshClicked(object s, EventArgs e)
	{
		SetRefreshing(true);

		try
		{
			// Settings is not reloaded here, so ticks are rebuilt from the last saved EnabledMods
			// and unsaved changes are lost.
			var results = await WorkshopManager.UpdateLocalCache();
			RefreshListView(results);
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", ex.Message, "OK");
		}

		SetRefreshing(false);
	}

	private async void OnSaveClicked(object s, EventArgs e)
	{
		try
		{
            SetSaving(true);

            // Stores the ids of ticked items; the HashSet drops any duplicate ids.
            Settings.EnabledMods = Items.Where(x => x.Selected).Select(x => x.Id).ToHashSet();
            Settings = await WorkshopManager.SaveSettings(Settings);
		}
		catch (Exception ex)
		{
			await DisplayAlert("Error", ex.Message, "OK");
		}

        SetSaving(false);
    }

	private async void OnLaunchClicked(object s, EventArgs e)
	{
		// Lazy query; each of the calls below enumerates it again over the current Items.
		var enabledMods = Items.Where(x => x.Selected).Select(x => x.Id);
		string extraParams = WorkshopManager.BuildStartupString(Settings.EnabledParameters, enabledMods);
		string text = string.IsNullOrWhiteSpace(extraParams) ? 
			"Launching without extra startup parameters" :
			"Launching with these parameters:" + Environment.NewLine + Environment.NewLine + extraParams;

		// True means OK was pressed.
		bool accept = await DisplayAlert("Notice", text, "OK", "Cancel");
		if (accept)
		{
			try
			{
				WorkshopManager.SetupModFolders(enabledMods);
				string arma3Path = WorkshopManager.GetArma3BinaryPath();
				var args = WorkshopManager.BuildStartupParameterList(Settings.EnabledParameters, enabledMods);
				System.Diagnostics.Process.Start(arma3Path, args);
			}
			catch (Exception ex)
			{
				await DisplayAlert("Error", ex.Message, "OK");
            }
		}
	}

	private void OnSelectAllClicked(object s, EventArgs e)
	{
		foreach (var item in Items)
		{
			if (!item.Selected)
			{
                // Only items not yet selected are triggered, so each one ends selected.
                item.SelectTriggerCommand.Execute(null);
            }
		}
	}

	private void OnUnselectAllClicked(object s, EventArgs e)
	{
        foreach (var item in Items)
        {
            if (item.Selected)
            {
                item.SelectTriggerCommand.Execute(null);
            }
        }
    }

    private void OnSelectionChanged(object s, SelectionChangedEventArgs e)
    {
		//no op
    }

	private void OnSelectionChecked(object s, CheckedChangedEventArgs e)
	{
        //no op
    }

    private async void OnResetClicked(object s, EventArgs e)
	{
        // Startup runs again in full, repeating the permission requests, and asks for the path
        // again if the loaded settings no longer hold one.
        WorkshopManager.ResetFiles();
		Items.Clear();
		await Startup();
    }

	private async void OnExtrasClicked(object s, EventArgs e)
	{
		// The options are shown space-joined. On OK the text is split on spaces into a set, so
		// empty entries and repeats drop out: "-a  -b -a" gives {-a, -b}. Cancel returns null and
		// leaves them unchanged.
		string existingText = string.Join(' ', Settings.EnabledParameters);
		string response = await DisplayPromptAsync("Launch Options", "Configure extra launch options here:", "OK", "Cancel", initialValue: existingText);
		if (response != null)
		{
			if (Settings != null)
			{
				Settings.EnabledParameters = new HashSet<string>(response.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
		}
	}

    private void SetupButtons()
    {
		MainThread.BeginInvokeOnMainThread(() =>
		{
            // Clearing first stops repeated Startup runs, such as after Reset, from adding the
            // buttons twice.
            Buttons2.Clear();
            Buttons2.Add(new ButtonVM2
            {
                Text = "Refresh"
            });
            Buttons2.Add(new ButtonVM2
            {
                Text = "Select All"
            });
            Buttons2.Add(new ButtonVM2
            {
                Text = "Unselect All"
            });
            Buttons2.Add(new ButtonVM2
            {
                Text = "Save"
            });
            Buttons2.Add(new ButtonVM2
            {
                Text = "Launch"
            });
        }
        );
       
	}
}
