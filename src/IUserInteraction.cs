namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// What the view model asks of the window: dialogs and the file manager.
/// </summary>
public interface IUserInteraction {
  /// <summary>
  /// Null when the user cancels.
  /// </summary>
  Task<(string User, string Password)?> AskCredentialsAsync(Uri location, string? defaultUser, int attempt);

  Task<string?> PickWsdlFileAsync();

  Task<string?> PickOutputZipAsync(string currentPath);

  Task ShowInFolderAsync(string path);
}
