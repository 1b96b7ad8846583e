/*
 * Drives MainViewModel through whole runs: retrieving a WSDL and its imports over HTTP, HTTPS or
 * from disk, cancelling, signing in, reporting failures and writing the zip. xUnit builds the
 * class anew for each test, so every test gets its own temporary folder and a model whose default
 * zip lies inside it, and Dispose deletes that folder. The GenerateAsync helper sets the location,
 * awaits one run and returns the log texts, which the tests check by position. The nested User
 * replaces the dialogs: it answers sign-in prompts from a queue and records each prompt.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using CyreBex.Clients.Retriever;
using CyreBex.WsdlUtil.Gui;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CyreBex.WsdlUtil.Tests;

/// <summary>
/// Each job of the main window, run through MainViewModel as MainWindow creates it, against the stub
/// server on free ports or the sample's files.
/// </summary>
public sealed class GenerateTests : IDisposable {
  private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample");
  /// <summary>
  /// Exact entry names, in order, that a full run must put in the zip; the reference check also
  /// requires every rewritten reference to be one of them.
  /// </summary>
  private static readonly string[] SampleNames = ["OrderService.wsdl", "OrderPort.wsdl", "Order.xsd", "Common.xsd", "OrderLine.xsd", "Quantity.xsd"];

  private readonly string folder = Directory.CreateTempSubdirectory("wsdlutil-").FullName;
  private readonly User user = new();
  private readonly MainViewModel model;

  public GenerateTests() {
    // The zip path starts inside the temporary folder, so successful runs write there and Dispose
    // removes the result.
    this.model = new MainViewModel(this.user, Path.Combine(this.folder, "wsdl.zip"));
  }

  public void Dispose() {
    Directory.Delete(this.folder, true);
  }

  [Fact]
  public async Task Http_SavesTheWsdlAndEveryImportOnceWithReferencesInsideTheZip() {
    await using WebApplication server = await GenerateTests.StartServerAsync();
    string[] log = await this.GenerateAsync(server.Urls.First(url => url.StartsWith("http:")) + "/OrderService.wsdl");

    Assert.Equal(6, log.Count(line => line.StartsWith("Downloading http://127.0.0.1:")));
    Assert.Equal($"Saved 6 files to {this.model.OutputPath}", log[6]);
    Assert.StartsWith("Upload this zip", log[7]);
    Assert.Equal(this.model.OutputPath, this.model.SavedZipPath);
    using ZipArchive zip = ZipFile.OpenRead(this.model.OutputPath);
    Assert.Equal(GenerateTests.SampleNames, zip.Entries.Select(entry => entry.Name));
    foreach (ZipArchiveEntry entry in zip.Entries) {
      using Stream content = entry.Open();
      // Each import, include or redefine reference is read from location (WSDL) or schemaLocation
      // (XSD) and must name another entry, which shows the references were rewritten to the zip's
      // flat names.
      IEnumerable<string> references = XDocument.Load(content).Descendants()
        .Where(element => element.Name.LocalName is "import" or "include" or "redefine")
        .Select(element => (string?)element.Attribute("location") ?? (string)element.Attribute("schemaLocation")!);
      Assert.All(references, reference => Assert.Contains(reference, GenerateTests.SampleNames));
    }
  }

  [Fact]
  public async Task LocalFile_ReadsEachFileFromDisk() {
    string[] log = await this.GenerateAsync(Path.Combine(GenerateTests.Sample, "OrderService.wsdl"));

    // Local runs log "Reading" with the full path instead of "Downloading"; the sixth document
    // comes from the sample's types subfolder.
    Assert.Equal("Reading " + Path.Combine(GenerateTests.Sample, "types", "Quantity.xsd"), log[5]);
    Assert.Equal($"Saved 6 files to {this.model.OutputPath}", log[6]);
  }

  [Fact]
  public void ResolveLocation_TakesWebAndFileUrlsAsTheyAreAndPathsAgainstTheCurrentFolder() {
    // Absolute http(s) and file URLs pass through unchanged, while a relative path is combined
    // with the process's current directory.
    Assert.Equal("https://intranet/OrderService.svc?wsdl", WsdlRetriever.ResolveLocation("https://intranet/OrderService.svc?wsdl").AbsoluteUri);
    Assert.Equal("file:///srv/a.wsdl", WsdlRetriever.ResolveLocation("file:///srv/a.wsdl").AbsoluteUri);
    Assert.Equal(new Uri(Path.Combine(Environment.CurrentDirectory, "sample", "a.wsdl")), WsdlRetriever.ResolveLocation(Path.Combine("sample", "a.wsdl")));
  }

  [Fact]
  public async Task UnusableLocationOrOutput_GivesOneErrorAndLeavesTheWindowIdle() {
    // Each pair fails with one error line and leaves no zip: an empty location, an unsupported ftp
    // scheme, and an output path containing a NUL character.
    foreach ((string location, string output) in new[] { ("", "a.zip"), ("ftp://intranet/a.wsdl", "a.zip"), ("a.wsdl", "a\0.zip") }) {
      // The model is reused across passes, so Assert.Single on the later passes also shows that
      // each run starts with an empty log.
      this.model.OutputPath = output;
      string[] log = await this.GenerateAsync(location);
      Assert.Single(log);
      Assert.True(this.model.Log[0].IsError);
      Assert.Null(this.model.SavedZipPath);
      Assert.False(this.model.IsBusy);
    }
  }

  [Fact]
  public async Task Cancel_StopsTheRunWithoutAZip() {
    // Takes the connection and never answers.
    var silent = new TcpListener(IPAddress.Loopback, 0);
    // Port 0 asks the system for a free port, which is read back from LocalEndpoint for the URL.
    silent.Start();
    try {
      this.model.Location = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/a.wsdl";
      // The run is deliberately not awaited yet. IsBusy must already be true before GenerateAsync
      // first yields, so that the cancel below hits a run still in flight.
      Task run = this.model.GenerateAsync();
      Assert.True(this.model.IsBusy);
      await this.model.CancelCommand.ExecuteAsync();
      await run;
    }
    finally {
      // The listener stops only after the run has ended, so it is cancellation and not a closed
      // socket that ends the hanging request.
      silent.Stop();
    }
    Assert.Equal("Cancelled.", this.model.Log[^1].Text);
    Assert.Null(this.model.SavedZipPath);
    Assert.False(this.model.IsBusy);
  }

  [Fact]
  public async Task InvalidCertificate_FailsWithTheHintUntilAnyCertificateIsAccepted() {
    await using WebApplication server = await GenerateTests.StartServerAsync();
    string url = server.Urls.First(url => url.StartsWith("https:")) + "/OrderService.wsdl";

    string[] log = await this.GenerateAsync(url);
    Assert.Equal($"The server of {url} has a certificate that cannot be checked as valid.", log[1]);
    Assert.Contains("    The remote certificate is invalid because of errors in the certificate chain: UntrustedRoot", log);
    Assert.StartsWith("If you trust this server, tick", log[^1]);

    this.model.AcceptAnyCertificate = true;
    log = await this.GenerateAsync(url);
    Assert.StartsWith("Saved 6 files", log[6]);
  }

  [Fact]
  public async Task SignIn_AsksAgainWithTheNameKeptAtMostThreeTimes() {
    await using WebApplication server = await GenerateTests.StartServerAsync("bob", "secret");
    string url = server.Urls.First(url => url.StartsWith("http:")) + "/OrderService.wsdl";

    // Wrong then right password: the first prompt has no default user, the second offers "bob" as
    // attempt 2, and the run then saves all six files.
    this.user.Answers.Enqueue(("bob", "wrong"));
    this.user.Answers.Enqueue(("bob", "secret"));
    string[] log = await this.GenerateAsync(url);
    Assert.StartsWith("Saved 6 files", log[6]);
    Assert.Equal([(new Uri(url), null, 1), (new Uri(url), "bob", 2)], this.user.Prompts);

    this.user.Prompts.Clear();
    // Three refused answers use up every attempt. No fourth prompt follows, and the run ends with
    // the refusal message.
    for (int i = 0; i < 3; i++)
      this.user.Answers.Enqueue(("bob", "wrong"));
    log = await this.GenerateAsync(url);
    Assert.Equal([1, 2, 3], this.user.Prompts.Select(prompt => prompt.Attempt));
    Assert.Equal("The server refused the user name and password.", log[^1]);

    // A null answer, as from a cancelled dialog, stops after one prompt with the "requires"
    // message rather than the refusal one.
    this.user.Answers.Enqueue(null);
    log = await this.GenerateAsync(url);
    Assert.Equal($"The server of {url} did not accept the sign-in.", log[1]);
    Assert.Equal("The server requires a user name and password.", log[^1]);
  }

  [Fact]
  public async Task GivenCredentials_AreOfferedBeforeAnyPrompt() {
    await using WebApplication server = await GenerateTests.StartServerAsync("CORP\\bob", "secret");
    var retriever = new WsdlRetriever(new WsdlRetrieverOptions {
      Credentials = WsdlRetriever.CreateCredential("CORP\\bob", "secret"),
      RequestCredentials = (_, _) => throw new InvalidOperationException("No prompt was expected.")
    });

    RetrievedWsdl wsdl = await retriever.RetrieveAsync(new Uri(server.Urls.First() + "/OrderService.wsdl"), CancellationToken.None);
    Assert.Equal(6, wsdl.Files.Count);
  }

  [Fact]
  public async Task Failures_EachGiveTheirOwnSummaryAndReasons() {
    await using WebApplication server = await GenerateTests.StartServerAsync();
    // Binds a free port and releases it straight away, so a connection there is refused and the
    // run reports the server as unreachable.
    var closed = new TcpListener(IPAddress.Loopback, 0);
    closed.Start();
    int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
    closed.Stop();
    string notXml = Path.Combine(this.folder, "notes.wsdl");
    // Text with a .wsdl name fails XML parsing and gives the "not well-formed" summary.
    File.WriteAllText(notXml, "not XML");

    // For each case, log[1] holds the summary and log[2] the first reason indented by four spaces,
    // and every entry after the progress line is an error.
    foreach ((string location, string summary) in new[] {
      (server.Urls.First(url => url.StartsWith("http:")) + "/Missing.wsdl", "was not found"),
      (Path.Combine(this.folder, "Missing.wsdl"), "was not found"),
      ($"http://127.0.0.1:{closedPort}/a.wsdl", "cannot be reached"),
      (notXml, "is not well-formed XML")
    }) {
      string[] log = await this.GenerateAsync(location);
      Assert.Contains(summary, log[1]);
      Assert.StartsWith("    ", log[2]);
      Assert.All(this.model.Log.Skip(1), entry => Assert.True(entry.IsError));
    }
  }

  [Fact]
  public async Task UnwritableZip_IsReportedAsCannotWrite() {
    // The "missing" subfolder is never created, so retrieval succeeds but writing the zip fails,
    // and no saved path is recorded.
    this.model.OutputPath = Path.Combine(this.folder, "missing", "wsdl.zip");
    string[] log = await this.GenerateAsync(Path.Combine(GenerateTests.Sample, "Common.xsd"));

    Assert.StartsWith($"Cannot write {this.model.OutputPath}: ", log[^1]);
    Assert.Null(this.model.SavedZipPath);
  }

  [Fact]
  public async Task Retrieve_ReadsEachDocumentOnceAndNamesThemApart() {
    // Service.svc imports sub/Common.xsd, which includes ../Common.xsd, which includes it again.
    Directory.CreateDirectory(Path.Combine(this.folder, "sub"));
    // The second import has no schemaLocation, and since only three files come back it is not
    // fetched.
    const string Wsdl = "<definitions xmlns='http://schemas.xmlsoap.org/wsdl/'><types><s:schema xmlns:s='http://www.w3.org/2001/XMLSchema'>"
      + "<s:import namespace='urn:a' schemaLocation='sub/Common.xsd' /><s:import namespace='urn:none' /></s:schema></types></definitions>";
    File.WriteAllText(Path.Combine(this.folder, "Service.svc"), Wsdl);
    File.WriteAllText(Path.Combine(this.folder, "sub", "Common.xsd"), GenerateTests.Schema("../Common.xsd"));
    File.WriteAllText(Path.Combine(this.folder, "Common.xsd"), GenerateTests.Schema("sub/Common.xsd"));

    // Expected names: the .svc becomes Service.wsdl, sub/Common.xsd keeps Common.xsd, and the
    // other Common.xsd becomes Common-2.xsd. Each include is rewritten to point at the other file,
    // and the cycle is not fetched again.
    RetrievedWsdl wsdl = await new WsdlRetriever(new WsdlRetrieverOptions()).RetrieveAsync(new Uri(Path.Combine(this.folder, "Service.svc")), CancellationToken.None);
    Assert.Equal(["Service.wsdl", "Common.xsd", "Common-2.xsd"], wsdl.Files.Select(file => file.Name));
    Assert.Equal(["Common-2.xsd", "Common.xsd"], wsdl.Files.Skip(1).Select(file => (string)file.Document.Root!.Elements().First().Attribute("schemaLocation")!));
  }

  /// <summary>
  /// A minimal urn:a schema whose only child is one include of the given location, which the naming
  /// test reads back as the first child.
  /// </summary>
  private static string Schema(string include) {
    return $"<schema xmlns='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:a'><include schemaLocation='{include}' /></schema>";
  }

  private async Task<string[]> GenerateAsync(string location) {
    this.model.Location = location;
    await this.model.GenerateAsync();
    return this.model.Log.Select(entry => entry.Text).ToArray();
  }

  private static async Task<WebApplication> StartServerAsync(string? user = null, string? password = null) {
    // Passing a user and a password makes the stub demand them, which is what triggers the prompts
    // in the sign-in tests.
    WebApplication server = WsdlServer.Create(GenerateTests.Sample, 0, 0, user, password);
    await server.StartAsync();
    return server;
  }

  /// <summary>
  /// Answers the sign-in prompts from a queue and records them.
  /// </summary>
  private sealed class User : IUserInteraction {
    /// <summary>
    /// A null entry makes the prompt return null, which the model treats as a declined sign-in;
    /// running out of queued answers makes Dequeue throw.
    /// </summary>
    public Queue<(string User, string Password)?> Answers { get; } = new();
    public List<(Uri Location, string? User, int Attempt)> Prompts { get; } = new();

    public Task<(string User, string Password)?> AskCredentialsAsync(Uri location, string? defaultUser, int attempt) {
      this.Prompts.Add((location, defaultUser, attempt));
      return Task.FromResult(this.Answers.Dequeue());
    }

    /// <summary>
    /// The file and folder dialogs are not used by these tests and throw if reached.
    /// </summary>
    public Task<string?> PickWsdlFileAsync() => throw new NotSupportedException();
    public Task<string?> PickOutputZipAsync(string currentPath) => throw new NotSupportedException();
    public Task ShowInFolderAsync(string path) => throw new NotSupportedException();
  }
}
