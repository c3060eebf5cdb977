/*
 * Code-behind for the settings window. It keeps each game's start volume and start speed in step
 * across four places: a slider, its label, the saved settings and the matching game object on
 * MainViewModel. It also lets the user move the shared download directory. On load it reads saved
 * values, defaulting volume to 127 and speed to 0, and then attaches change handlers. Mute and
 * reset buttons only set slider values, and those handlers do the saving. The browse handler moves
 * each game's existing folder under the new root, then saves and reloads the settings.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Controls;
using syrifen.ViewModels;
using syrifen.Models;

namespace syrifen.Views
{
	public partial class SettingsWindow : Window
	{
		public SettingsWindow()
		{
			InitializeComponent();
			// Setup is deferred to Loaded, so DataContext is read when the window loads, not when
			// it is constructed.
			Loaded += SettingsWindow_Loaded;
		}

		private void SettingsWindow_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Without a MainViewModel nothing is loaded or wired, so the sliders keep their markup
			// defaults and later changes are never saved.
			if (DataContext is not MainViewModel main)
				return;

			// Load Volume linked sliders
			sliderMgVol.Value = main.Settings.MgStartVol ?? 127;
			sliderDgVol.Value = main.Settings.DgStartVol ?? 127;
			sliderDvVol.Value = main.Settings.DvStartVol ?? 127;
			sliderRcVol.Value = main.Settings.RcStartVol ?? 127;

			// The games get the same defaults as the sliders. A setting that was null stays null
			// in the settings object until its slider changes.
			main.MG.StartVol = main.Settings.MgStartVol ?? 127;
			main.DG.StartVol = main.Settings.DgStartVol ?? 127;
			main.DV.StartVol = main.Settings.DvStartVol ?? 127;
			main.RC.StartVol = main.Settings.RcStartVol ?? 127;

			// The cast truncates any fractional slider value, so 63.7 shows as "63".
			lblMgVol.Text = ((int)sliderMgVol.Value).ToString();
			lblDgVol.Text = ((int)sliderDgVol.Value).ToString();
			lblDvVol.Text = ((int)sliderDvVol.Value).ToString();
			lblRcVol.Text = ((int)sliderRcVol.Value).ToString();

			// These handlers are attached after the initial values are set, so loading does not
			// trigger saves. PropertyChanged fires for every property, hence the name filter. Each
			// value change rewrites the settings file, so a drag writes it many times.
			sliderMgVol.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderMgVol.Value)) return; int val = (int)sliderMgVol.Value; lblMgVol.Text = val.ToString(); SaveVolume(main, val, "MG"); };
			sliderDgVol.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderDgVol.Value)) return; int val = (int)sliderDgVol.Value; lblDgVol.Text = val.ToString(); SaveVolume(main, val, "DG"); };
			sliderDvVol.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderDvVol.Value)) return; int val = (int)sliderDvVol.Value; lblDvVol.Text = val.ToString(); SaveVolume(main, val, "DV"); };
			sliderRcVol.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderRcVol.Value)) return; int val = (int)sliderRcVol.Value; lblRcVol.Text = val.ToString(); SaveVolume(main, val, "RC"); };

			// Load Speed linked sliders
			sliderMgSpeed.Value = main.Settings.MgStartSpeed ?? 0;
			sliderDgSpeed.Value = main.Settings.DgStartSpeed ?? 0;
			sliderDvSpeed.Value = main.Settings.DvStartSpeed ?? 0;
			sliderRcSpeed.Value = main.Settings.RcStartSpeed ?? 0;

			main.MG.StartSpeed = main.Settings.MgStartSpeed ?? 0;
			main.DG.StartSpeed = main.Settings.DgStartSpeed ?? 0;
			main.DV.StartSpeed = main.Settings.DvStartSpeed ?? 0;
			main.RC.StartSpeed = main.Settings.RcStartSpeed ?? 0;

			lblMgSpeed.Text = ((int)sliderMgSpeed.Value).ToString();
			lblDgSpeed.Text = ((int)sliderDgSpeed.Value).ToString();
			lblDvSpeed.Text = ((int)sliderDvSpeed.Value).ToString();
			lblRcSpeed.Text = ((int)sliderRcSpeed.Value).ToString();

			sliderMgSpeed.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderMgSpeed.Value)) return; int val = (int)sliderMgSpeed.Value; lblMgSpeed.Text = val.ToString(); SaveSpeed(main, val, "MG"); };
			sliderDgSpeed.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderDgSpeed.Value)) return; int val = (int)sliderDgSpeed.Value; lblDgSpeed.Text = val.ToString(); SaveSpeed(main, val, "DG"); };
			sliderDvSpeed.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderDvSpeed.Value)) return; int val = (int)sliderDvSpeed.Value; lblDvSpeed.Text = val.ToString(); SaveSpeed(main, val, "DV"); };
			sliderRcSpeed.PropertyChanged += (_, args) => { if (args.Property.Name != nameof(sliderRcSpeed.Value)) return; int val = (int)sliderRcSpeed.Value; lblRcSpeed.Text = val.ToString(); SaveSpeed(main, val, "RC"); };
		}

		/// <summary>
		/// The game tag picks which settings field and game object receive the value. An unknown
		/// tag changes neither but still saves the settings.
		/// </summary>
		private static void SaveVolume(MainViewModel main, int val, string game)
		{
			if (game == "MG") { main.Settings.MgStartVol = val; main.MG.StartVol = val; }
			else if (game == "DG") { main.Settings.DgStartVol = val; main.DG.StartVol = val; }
			else if (game == "DV") { main.Settings.DvStartVol = val; main.DV.StartVol = val; }
			else if (game == "RC") { main.Settings.RcStartVol = val; main.RC.StartVol = val; }
			AppSettings.SaveSettings(main.Settings);
		}

		private static void SaveSpeed(MainViewModel main, int val, string game)
		{
			// Same dispatch as SaveVolume, applied to the speed fields.
			if (game == "MG") { main.Settings.MgStartSpeed = val; main.MG.StartSpeed = val; }
			else if (game == "DG") { main.Settings.DgStartSpeed = val; main.DG.StartSpeed = val; }
			else if (game == "DV") { main.Settings.DvStartSpeed = val; main.DV.StartSpeed = val; }
			else if (game == "RC") { main.Settings.RcStartSpeed = val; main.RC.StartSpeed = val; }
			AppSettings.SaveSettings(main.Settings);
		}

		/// <summary>
		/// Resetting works through the slider's change handler, which saves the value. If the
		/// slider is already 0, no change fires and nothing is written.
		/// </summary>
		private void btnMgSpeedReset_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderMgSpeed.Value = 0;
		private void btnDgSpeedReset_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderDgSpeed.Value = 0;
		private void btnDvSpeedReset_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderDvSpeed.Value = 0;
		private void btnRcSpeedReset_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderRcSpeed.Value = 0;

		/// <summary>
		/// Mute sets the volume slider to 0, and the volume handler persists it like any other
		/// slider change.
		/// </summary>
		private void btnMgMute_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderMgVol.Value = 0;
		private void btnDgMute_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderDgVol.Value = 0;
		private void btnDvMute_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderDvVol.Value = 0;
		private void btnRcMute_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => sliderRcVol.Value = 0;

		private void SettingsHeader_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
		{
			// Only a left-button press on the header starts a window drag.
			if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				this.BeginMoveDrag(e);
		}

		private void CloseSettingsWindow(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			// Closes the top-level window that hosts this control, which is this window itself.
			if (TopLevel.GetTopLevel(this) is Avalonia.Controls.Window window)
				window.Close();
		}

		private async void btnBrowseDownloadDir_Clicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			if (DataContext is not MainViewModel main) return;

			var topLevel = TopLevel.GetTopLevel(this);
			// Stops when there is no top level, no storage provider, or a provider that cannot
			// pick folders.
			if (topLevel?.StorageProvider is not { CanPickFolder: true }) return;

			var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
			{
				Title = "Select Download Directory",
				AllowMultiple = false
			});

			if (folders.Count > 0)
			{
				// Uses the local file-system path when one exists and otherwise falls back to the
				// item's URI text.
				var newPath = folders[0].TryGetLocalPath() ?? folders[0].Path.ToString();

				// Picking the current directory skips moving and saving, but the text box is still
				// refreshed.
				if (newPath != main.Settings.DownloadDirectory)
				{
					bool moveFailed = false;
					var gamesList = new[] { main.MG, main.DG, main.DV, main.RC };
					foreach (var game in gamesList)
					{
						var oldDir = game.DownloadDirectory;
						// Keeps only the game folder's last segment under the new root: old
						// "C:\dl\MG" with root "D:\games" gives "D:\games\MG".
						var folderName = System.IO.Path.GetFileName(oldDir);
						var newDir = System.IO.Path.Combine(newPath, folderName);

						// Games whose folder does not exist have nothing to move and only take
						// the new DownloadDirectory.
						if (System.IO.Directory.Exists(oldDir))
						{
							try
							{
								// The fallback runs only when the destination does not exist. If
								// it already exists, the IOException reaches the outer catch and
								// counts as a failure.
								try { System.IO.Directory.Move(oldDir, newDir); }
								// Directory.Move cannot cross volumes; MoveDirectory copies the
								// files there and deletes the old folder.
								catch (System.IO.IOException) when (!System.IO.Directory.Exists(newDir))
								{ Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(oldDir, newDir); }
								// Updated only after a successful move, so a game whose move
								// failed keeps its old directory.
								game.DownloadDirectory = newDir;
							}
							catch
							{
								// Each failure overwrites the status, so only the last failing
								// folder is reported.
								txtStatus.Text = $"Failed to move existing files for {oldDir}. Please move them manually.";
								moveFailed = true;
							}
						}
						else
							game.DownloadDirectory = newDir;
					}

					// The new root is saved even when some moves failed.
					main.Settings.DownloadDirectory = newPath;
					AppSettings.SaveSettings(main.Settings);
					if (!moveFailed)
						txtStatus.Text = "Download directory updated and existing files moved.";

					// Replaces the settings object with a fresh load from disk. The slider
					// handlers captured main, not main.Settings, so later changes go into the
					// reloaded object.
					main.Settings = AppSettings.LoadSettings();
				}

				// When the picker is cancelled and returns no folders, nothing here runs and the
				// text box keeps its old path.
				txtDownloadDir.Text = newPath;
			}
		}
	}
}
