using Avalonia.Controls;

namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// The sign-in dialog. It closes with the user name and password, or with null when cancelled.
/// </summary>
public partial class CredentialsWindow : Window {
  public CredentialsWindow(Uri location, string? defaultUser, int attempt) {
    this.InitializeComponent();
    string server = location.GetLeftPart(UriPartial.Authority);
    this.PromptText.Text = attempt > 1
      ? $"{server} refused the user name or password. Try again, or try another account."
      : $"{server} asks for a user name and password.";
    this.UserBox.Text = defaultUser;
    this.OkButton.Click += (_, _) => this.Close(((string, string)?)(this.UserBox.Text ?? "", this.PasswordBox.Text ?? ""));
    this.CancelButton.Click += (_, _) => this.Close(null);
    // With the name already known, only the password is left to type.
    this.Opened += (_, _) => (string.IsNullOrEmpty(defaultUser) ? this.UserBox : this.PasswordBox).Focus();
  }
}
