/*
 * Window that hosts the GUI and answers the user-interaction requests of its view model: it gives
 * a new MainViewModel itself and a default zip path, and it binds to that model. It asks for
 * credentials, shows the open and save file pickers, and reveals an output file in the system file
 * manager. Picker and launcher failures are not thrown. They become error entries in the view
 * model's Log, and the caller gets null, so the user can still type the path.
 */
using System.Collections.Specialized;
using System.Diagnostics;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace CyreBex.WsdlUtil.Gui;

public partial class MainWindow : Window, IUserInteraction
{
    public MainWindow()
    { InitializeComponent();
      ViewModel = new(this, DefaultOutputPath());
      DataContext = ViewModel;

      // Only Add actions scroll the log. The scroll is posted at Background priority so that it
      // runs after the new entry has been laid out and the end includes it.
      ViewModel.Log.CollectionChanged += (_, e) =>
      {   if (e.Action == NotifyCollectionChangedAction.Add)
              Dispatcher.UIThread.Post(() => LogScroll.ScrollToEnd(), DispatcherPriority.Background);
      };
      // Focus is set once the window is shown, so typing goes straight into the location box.
      Opened += (_, _) => LocationBox.Focus();
    }

    public MainViewModel ViewModel { get; }

    /// <summary>Asks the user for the login, with <see cref="CredentialsWindow"/>.</summary>
    public async Task<(string User, string Password)?> AskCredentialsAsync(
        Uri location, string? defaultUser, int attempt)
        => await new CredentialsWindow(location, defaultUser, attempt).ShowDialog<(string, string)?>(this);

    public async Task<string?> PickOutputZipAsync(string currentPath)
    {
        FilePickerSaveOptions options = new()
        { Title                  = "Save the zip as",
          SuggestedFileName      = Path.GetFileName(currentPath),
          DefaultExtension       = "zip",
          ShowOverwritePrompt    = true,
          FileTypeChoices        = [ new("Zip archive") { Patterns = ["*.zip"] } ],
        };
        // The picker starts in the folder of the current path only when that folder exists. A
        // cancelled dialog, or a chosen file with no local path, gives null.
        try
        { if (TryGetDirectory(currentPath) is { } folder)
              options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(folder);
          return (await StorageProvider.SaveFilePickerAsync(options))?.TryGetLocalPath();
        }
        catch (Exception exception)
        {   // No portal, no xdg-desktop-portal GTK backend ...: say so, there is always a path field.
            ReportDialogFailure(exception);
            return null;
        }
    }

    public async Task<string?> PickWsdlFileAsync()
    {
        try
        { IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new()
          { Title          = "Open a WSDL file",
            AllowMultiple  = false,
            FileTypeFilter = [ new("WSDL files") { Patterns = ["*.wsdl", "*.xml", "*.xsd"] },
                               FilePickerFileTypes.All ],
          });
          // Cancelling gives an empty list, which is returned as null.
          return picked.Count == 0 ? null : picked[0].TryGetLocalPath();
        }
        catch (Exception exception)
        {   // No portal, no xdg-desktop-portal GTK backend ...: say so, there is always a path field.
            ReportDialogFailure(exception);
            return null;
        }
    }

    private void ReportDialogFailure(Exception exception)
        => ViewModel.Log.Add(new("Cannot show the file dialog: " + exception.Message + " Type the path instead.", LogKind.Error));

    public async Task ShowInFolderAsync(string path)
    {   // Windows: /select, elsewhere: the parent folder (there is no standard "selecting" argument).
        try
        { if (OperatingSystem.IsWindows())
              Process.Start(new ProcessStartInfo("explorer.exe", ["/select,", path]))?.Dispose();
          else
          { IStorageFolder? folder = await StorageProvider.TryGetFolderFromPathAsync(
                                           Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
            // If the folder cannot be resolved, nothing opens and nothing is logged.
            if (folder is not null) await Launcher.LaunchFileAsync(folder);
          }
        }
        catch (Exception exception)
        {
            ViewModel.Log.Add(new("Cannot open the folder: " + exception.Message, LogKind.Error));
        }
    }

    /// <summary>
    /// An unset special folder gives an empty string and is skipped. If neither folder exists, the
    /// path falls back to the working directory, for example "&lt;Documents&gt;/wsdl.zip".
    /// </summary>
    private static string DefaultOutputPath()
        => Path.Combine(new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.UserProfile }
                         .Select(Environment.GetFolderPath).FirstOrDefault(path => path.Length > 0 && Directory.Exists(path))
                        ?? Environment.CurrentDirectory,
                   "wsdl.zip");

    /// <summary>
    /// A null path becomes "", which GetFullPath rejects with ArgumentException, so the result is
    /// null. A root path (no parent) or a folder that does not exist also gives null.
    /// </summary>
    private static string? TryGetDirectory(string? path)
    {   try
        { string? folder = Path.GetDirectoryName(Path.GetFullPath(path ?? ""));
          return folder is not null && Directory.Exists(folder) ? folder : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }
}
