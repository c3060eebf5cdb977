/*
 * Code-behind for a crash log window whose action buttons each carry a log file path in their Tag.
 * Each handler reads that path and acts on the file: it opens it with the shell, copies its text
 * to the clipboard, saves a copy through a save picker, or shows it in Explorer. Each file handler
 * quietly does nothing if the Tag is not a string or the file no longer exists.
 */
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace syrifen.Views
{
    public partial class CrashLogsWindow : Window
    {
        public CrashLogsWindow()
        {
            InitializeComponent();
        }

        private void Header_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left press starts the drag, and BeginMoveDrag hands the move to the OS.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void Close_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Open_Clicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string path && File.Exists(path))
            {
                // UseShellExecute lets the OS open the log in its associated app instead of
                // running it as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }

        private async void Copy_Clicked(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string path)
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            var text = await File.ReadAllTextAsync(path);
            // The clipboard can be null, and then the text read above is dropped.
            var clipboard = Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        private async void SaveAs_Clicked(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string path)
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            var storageProvider = StorageProvider;
            // The method returns without feedback when the platform cannot show a save dialog.
            if (!storageProvider.CanSave)
            {
                return;
            }

            var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Log File",
                SuggestedFileName = Path.GetFileName(path),
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Log Files") { Patterns = new[] { "*.log" } }
                }
            });

            // The file is null when the user cancels the picker.
            if (file != null)
            {
                await using var destination = await file.OpenWriteAsync();
                await using var source = File.OpenRead(path);
                await source.CopyToAsync(destination);
            }
        }

        private void Folder_Clicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string path && File.Exists(path))
            {
                // The quoted path after "/select," opens the folder with the file highlighted,
                // even when the path has spaces or commas.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
        }
    }
}
