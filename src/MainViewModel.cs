using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyreBex.Clients.Retriever;

namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// What the window shows.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged {
  private readonly IUserInteraction ui;

  private CancellationTokenSource? cancellation;
  private string outputPath;
  private bool acceptAnyCertificate;
  private bool useLoggedOnUser;
  private bool isBusy;
  private string? savedZipPath;

  // So that a “try another account” prompt can show the name that was just typed.
  private string? lastUser;
  /// <summary>
  /// Reset at the start of each run, so it only describes the prompt shown during the current
  /// generation.
  /// </summary>
  private bool credentialsDeclined;

  public MainViewModel(IUserInteraction ui, string outputPath) {
    this.ui = ui;
    this.outputPath = outputPath;

    this.GenerateCommand = new Command(this.GenerateAsync, () => {
      // Enabled only when idle and when both fields hold more than whitespace.
      return !this.IsBusy && this.Location.Trim().Length > 0 && this.OutputPath.Trim().Length > 0;
    });
    this.CancelCommand = new Command(() => {
      // This only signals the token. GenerateAsync notices it and does its own cleanup. The field
      // is null when no run is going.
      this.cancellation?.Cancel();
      return Task.CompletedTask;
    }, () => this.IsBusy);
    this.OpenWsdlFileCommand = new Command(this.OpenWsdlFileAsync, () => !this.IsBusy);
    this.BrowseOutputCommand = new Command(this.BrowseOutputAsync, () => !this.IsBusy);
    this.ShowZipCommand = new Command(() => ui.ShowInFolderAsync(this.SavedZipPath!), () => this.SavedZipPath is not null);
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// The program's version, from the assembly – given by the build, not typed in.
  /// </summary>
  public static string Version {
    get {
      // Keeps only what comes before '+', e.g. "1.4.0+build" gives "1.4.0". It is empty when the
      // attribute is missing.
      string info = typeof(MainViewModel).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
      int plus = info.IndexOf('+');
      return plus < 0 ? info : info.Substring(0, plus);
    }
  }

  /// <summary>
  /// The window's own title – its product name and version.
  /// </summary>
  public string Title => "WsdlUtil " + MainViewModel.Version;

  public ObservableCollection<LogEntry> Log { get; } = new();

  private string location = "";
  public string Location {
    get { return this.location; }
    set { if (this.Set(ref this.location, value)) this.GenerateCommand.RaiseCanExecuteChanged(); }
  }

  public string OutputPath {
    get { return this.outputPath; }
    set { if (this.Set(ref this.outputPath, value)) this.GenerateCommand.RaiseCanExecuteChanged(); }
  }

  /// <summary>
  /// Whether the server's certificate is accepted even when it cannot be checked as valid.
  /// </summary>
  public bool AcceptAnyCertificate {
    get { return this.acceptAnyCertificate; }
    set { this.Set(ref this.acceptAnyCertificate, value); }
  }

  /// <summary>
  /// Whether the account logged on to Windows is offered to the server.  Off, the server's
  /// credentials may be typed once they are asked for.
  /// </summary>
  public bool UseLoggedOnUser {
    get { return this.useLoggedOnUser; }
    set { this.Set(ref this.useLoggedOnUser, value); }
  }

  public bool IsBusy {
    get { return this.isBusy; }
    private set {
      if (this.Set(ref this.isBusy, value)) {
        this.GenerateCommand.RaiseCanExecuteChanged();
        this.CancelCommand.RaiseCanExecuteChanged();
        this.OpenWsdlFileCommand.RaiseCanExecuteChanged();
        this.BrowseOutputCommand.RaiseCanExecuteChanged();
      }
    }
  }

  public string? SavedZipPath {
    get { return this.savedZipPath; }
    private set {
      if (this.Set(ref this.savedZipPath, value)) {
        // HasSavedZip is derived from this path, so its change has to be announced here.
        this.OnPropertyChanged(nameof(this.HasSavedZip));
        this.ShowZipCommand.RaiseCanExecuteChanged();
      }
    }
  }

  public bool HasSavedZip => this.SavedZipPath is not null;

  public Command GenerateCommand { get; }
  public Command CancelCommand { get; }
  public Command OpenWsdlFileCommand { get; }
  public Command BrowseOutputCommand { get; }
  public Command ShowZipCommand { get; }

  /// <summary>
  /// Reads the WSDL and saves it as the chosen zip.
  /// </summary>
  public async Task GenerateAsync() {
    // The previous run's results are cleared before validation, so a rejected location does not
    // leave an old zip on offer.
    this.Log.Clear();
    this.SavedZipPath = null;
    this.credentialsDeclined = false;

    Uri url;
    string zipPath;
    try {
      url = WsdlRetriever.ResolveLocation(this.Location.Trim());
      zipPath = Path.GetFullPath(this.OutputPath.Trim());
    }
    catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) {
      this.Add(LogKind.Error, e.Message);
      return;
    }

    // The source is disposed only when the method ends. The finally block clears the field first,
    // so Cancel never reaches a disposed source.
    using var cts = new CancellationTokenSource();
    this.cancellation = cts;
    // Busy is set only after validation, so the early return above never leaves the window stuck
    // busy.
    this.IsBusy = true;
    try {
      var retriever = new WsdlRetriever(new WsdlRetrieverOptions {
        Credentials = this.UseLoggedOnUser ? CredentialCache.DefaultCredentials : null,
        RequestCredentials = this.AskCredentialsAsync,
        IgnoreCertificateErrors = this.AcceptAnyCertificate,
        Downloading = source =>
          this.Add(LogKind.Info, source.IsFile ? "Reading " + source.LocalPath : $"Downloading {source}")
      });
      RetrievedWsdl wsdl;
      try {
        wsdl = await retriever.RetrieveAsync(url, cts.Token);
      }
      catch (OperationCanceledException) when (cts.IsCancellationRequested) {
        this.Add(LogKind.Error, "Cancelled.");
        return;
      }
      catch (Exception e) {
        this.ReportError(e, url);
        return;
      }

      try {
        await wsdl.SaveZipAsync(zipPath, cts.Token);
      }
      catch (OperationCanceledException) when (cts.IsCancellationRequested) {
        this.Add(LogKind.Error, "Cancelled.");
        return;
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
        this.Add(LogKind.Error, $"Cannot write {zipPath}: {e.Message}");
        return;
      }

      int count = wsdl.Files.Count;
      this.Add(LogKind.Success, $"Saved {count} {(count == 1 ? "file" : "files")} to {zipPath}");
      this.Add(LogKind.Info, "Upload this zip on cyreBex to generate the client.");
      // Set last, so the zip is offered only after it has been fully saved.
      this.SavedZipPath = zipPath;
    }
    finally {
      this.cancellation = null;
      this.IsBusy = false;
    }
  }

  /// <summary>
  /// Lets the WSDL be picked on this computer instead of typed as an address.
  /// </summary>
  private async Task OpenWsdlFileAsync() {
    string? path = await this.ui.PickWsdlFileAsync();
    if (path is not null)
      this.Location = path;
  }

  /// <summary>
  /// Asks where the zip is to be saved, starting from where it is currently aimed.
  /// </summary>
  private async Task BrowseOutputAsync() {
    string? path = await this.ui.PickOutputZipAsync(this.OutputPath);
    if (path is not null)
      this.OutputPath = path;
  }

  /// <summary>
  /// The credential prompt.
  ///
  /// Declining ends the generation, and is remembered so that the failure it then produces is
  /// reported as such.
  /// </summary>
  private async Task<ICredentials?> AskCredentialsAsync(CredentialsRequest request, CancellationToken cancellationToken) {
    // From the fourth attempt on, no prompt is shown. Giving up this way does not mark the
    // credentials as declined, so the failure is reported as a refused user name and password.
    if (request.Attempt > 3)
      return null;
    // They are offered as the account last typed, if there is one: it is usually the one still
    // wanted, and is being supplied again.
    (string User, string Password)? answer = await this.ui.AskCredentialsAsync(request.Location, this.lastUser, request.Attempt);
    if (answer is null) {
      this.credentialsDeclined = true;
      return null;
    }
    // Never cleared, so later prompts, even in later runs, offer this name again.
    this.lastUser = answer.Value.User;
    return WsdlRetriever.CreateCredential(answer.Value.User, answer.Value.Password);
  }

  private void ReportError(Exception exception, Uri url) {
    RetrievalError error = RetrievalError.Describe(exception, url);
    this.Add(LogKind.Error, error.Summary);
    foreach (string reason in error.Reasons)
      this.Add(LogKind.Error, $"    {reason}");

    // Only these two kinds get a hint; every other kind shows just the summary and reasons.
    switch (error.Kind) {
      case RetrievalErrorKind.CertificateInvalid:
        this.Add(LogKind.Info, "If you trust this server, tick “Accept any server certificate” and generate again.");
        break;
      case RetrievalErrorKind.CredentialsRequired:
        if (this.credentialsDeclined)
          this.Add(LogKind.Info, "The server requires a user name and password.");
        else
          this.Add(LogKind.Info, "The server refused the user name and password.");
        break;
    }
  }

  private void Add(LogKind kind, string text) {
    this.Log.Add(new LogEntry(text, kind));
  }

  private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) {
    // An equal value raises no notification and returns false, so callers skip their follow-up
    // work.
    if (EqualityComparer<T>.Default.Equals(field, value))
      return false;
    field = value;
    this.OnPropertyChanged(propertyName);
    return true;
  }

  private void OnPropertyChanged(string? propertyName) {
    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
  }
}
