using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CyreBex.Clients.Retriever;

/// <summary>
/// Reads a WSDL and every WSDL and XSD document that it imports, directly or through other imports.
/// </summary>
public sealed class WsdlRetriever {
  internal static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
  private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

  private readonly WsdlRetrieverOptions options;

  public WsdlRetriever(WsdlRetrieverOptions options) {
    this.options = options;
  }

  /// <summary>
  /// Turns what the user typed into the document's URL: an http, https or file URL as it is, any
  /// other text as a path on this computer.
  /// </summary>
  public static Uri ResolveLocation(string location) {
    if (location.Trim().Length == 0)
      throw new ArgumentException("Enter the URL or path of the WSDL.");
    if (!Uri.TryCreate(location, UriKind.Absolute, out Uri? url))
      return new Uri(Path.GetFullPath(location));
    if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps && !url.IsFile)
      throw new ArgumentException($"“{url.Scheme}:” addresses are not supported; enter an http, https or file URL or a path.");
    return url;
  }

  /// <summary>
  /// A user written DOMAIN\name signs in as name in that domain.
  /// </summary>
  public static ICredentials CreateCredential(string user, string password) {
    int slash = user.IndexOf('\\');
    return slash < 0
      ? new NetworkCredential(user, password)
      : new NetworkCredential(user.Substring(slash + 1), password, user.Substring(0, slash));
  }

  public async Task<RetrievedWsdl> RetrieveAsync(Uri location, CancellationToken cancellationToken) {
    ICredentials? credentials = this.options.Credentials;
    int attempt = 0;
    HttpClient? client = null;
    // Documents in the order they were reached, each once; the references are rewritten once all
    // names are known.
    var reached = new List<Uri> { location };
    var documents = new List<XDocument>();
    var references = new List<(XAttribute Attribute, Uri Target)>();
    try {
      for (int i = 0; i < reached.Count; i++) {
        cancellationToken.ThrowIfCancellationRequested();
        Uri url = reached[i];
        this.options.Downloading?.Invoke(url);
        using Stream content = url.IsFile ? File.OpenRead(url.LocalPath) : await DownloadAsync(url);
        XDocument document = await XDocument.LoadAsync(content, LoadOptions.PreserveWhitespace, cancellationToken);
        documents.Add(document);
        foreach (XAttribute reference in WsdlRetriever.References(document)) {
          var target = new Uri(url, reference.Value.Trim());
          references.Add((reference, target));
          if (!reached.Contains(target))
            reached.Add(target);
        }
      }
    }
    finally {
      client?.Dispose();
    }
    return new RetrievedWsdl(reached, documents, references);

    async Task<Stream> DownloadAsync(Uri url) {
      while (true) {
        client ??= this.CreateClient(credentials);
        HttpResponseMessage response = await client.GetAsync(url, cancellationToken);
        if (response.StatusCode == HttpStatusCode.Unauthorized && this.options.RequestCredentials is not null) {
          ICredentials? given = await this.options.RequestCredentials(new CredentialsRequest { Location = url, Attempt = ++attempt }, cancellationToken);
          if (given is not null) {
            // A handler's credentials are fixed once it has sent a request, so a new client takes them.
            response.Dispose();
            client.Dispose();
            client = null;
            credentials = given;
            continue;
          }
        }
        using (response) {
          response.EnsureSuccessStatusCode();
          return new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken));
        }
      }
    }
  }

  private HttpClient CreateClient(ICredentials? credentials) {
    var handler = new HttpClientHandler { Credentials = credentials, PreAuthenticate = true };
    if (this.options.IgnoreCertificateErrors)
      handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
    return new HttpClient(handler);
  }

  /// <summary>
  /// The attributes that name another document: wsdl:import/@location and the schemaLocation of
  /// xsd:import, xsd:include and xsd:redefine. An import without a location names none.
  /// </summary>
  private static IEnumerable<XAttribute> References(XDocument document) {
    return document.Descendants()
      .Select(element => element.Name == Wsdl + "import" ? element.Attribute("location")
        : element.Name.Namespace == Xsd && element.Name.LocalName is "import" or "include" or "redefine" ? element.Attribute("schemaLocation")
        : null)
      .OfType<XAttribute>()
      .Where(attribute => attribute.Value.Trim().Length > 0);
  }
}
