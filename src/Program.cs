using Avalonia;

namespace CyreBex.WsdlUtil.Gui;

public static class Program {
  [STAThread]
  public static void Main(string[] args) {
    Program.BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
  }

  /// <summary>
  /// Kept apart from Main so that the previewer can build the same app.
  /// </summary>
  public static AppBuilder BuildAvaloniaApp() {
    return AppBuilder.Configure<App>().UsePlatformDetect();
  }
}
