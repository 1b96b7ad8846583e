/*
 * Runs the real App on Avalonia's headless platform, which the assembly attribute finds through
 * this class's BuildAvaloniaApp. The first test checks the main window's startup state and shows
 * that Generate stays disabled while the location or the output path is empty or only spaces. The
 * second drives the credentials dialog by filling its boxes and raising Click on its buttons,
 * expecting the entered login on OK and null on Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using CyreBex.WsdlUtil.Gui;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(CyreBex.WsdlUtil.Tests.WindowTests))]

namespace CyreBex.WsdlUtil.Tests;

/// <summary>
/// The real App and windows on Avalonia's headless platform.
/// </summary>
public sealed class WindowTests {
  /// <summary>
  /// Called by the headless test runner to configure the App type used by the real program.
  /// </summary>
  public static AppBuilder BuildAvaloniaApp() {
    return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
  }

  [AvaloniaFact]
  public void Start_ShowsTheVersionAndTheDefaultZipAndKeepsGenerateOffWhileABoxIsBlank() {
    var window = new MainWindow();
    window.Show();
    MainViewModel model = window.ViewModel;

    Assert.Equal("WsdlUtil 1.0.0", window.Title);
    Assert.Equal("wsdl.zip", Path.GetFileName(model.OutputPath));
    Assert.Same(window.FindControl<TextBox>("LocationBox"), window.FocusManager!.GetFocusedElement());
    Assert.False(model.GenerateCommand.CanExecute(null));
    model.Location = "  ";
    Assert.False(model.GenerateCommand.CanExecute(null));
    model.Location = "OrderService.wsdl";
    Assert.True(model.GenerateCommand.CanExecute(null));
    model.OutputPath = " ";
    Assert.False(model.GenerateCommand.CanExecute(null));
  }

  [AvaloniaFact]
  public async Task CredentialsDialog_GivesTheLoginOnOkAndNullOnCancel() {
    var owner = new Window();
    owner.Show();

    // With attempt 2 and a default user, the prompt names the host and port and asks for another
    // account. Only the password is typed, and the user name comes from the default.
    var dialog = new CredentialsWindow(new Uri("http://intranet:8080/OrderService.svc?wsdl"), "CORP\\bob", 2);
    Task<(string, string)?> answer = dialog.ShowDialog<(string, string)?>(owner);
    Assert.Contains("http://intranet:8080", dialog.FindControl<TextBlock>("PromptText")!.Text);
    Assert.Contains("another account", dialog.FindControl<TextBlock>("PromptText")!.Text);
    dialog.FindControl<TextBox>("PasswordBox")!.Text = "secret";
    dialog.FindControl<Button>("OkButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Assert.Equal(("CORP\\bob", "secret"), await answer);

    dialog = new CredentialsWindow(new Uri("http://intranet/"), null, 1);
    answer = dialog.ShowDialog<(string, string)?>(owner);
    dialog.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Assert.Null(await answer);
  }
}
