using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CyreBex.Clients.Retriever;

/// <summary>
/// One document that was read, under its name in the zip.
/// </summary>
public sealed record RetrievedFile(Uri Location, string Name, XDocument Document);

/// <summary>
/// A WSDL and every document it imports, with each reference pointing at its target's name, so
/// that they can be saved side by side.
/// </summary>
public sealed class RetrievedWsdl {
  internal RetrievedWsdl(IReadOnlyList<Uri> locations, IReadOnlyList<XDocument> documents, IEnumerable<(XAttribute Attribute, Uri Target)> references) {
    var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var files = new List<RetrievedFile>();
    for (int i = 0; i < locations.Count; i++)
      files.Add(new RetrievedFile(locations[i], RetrievedWsdl.UniqueName(locations[i], documents[i], taken), documents[i]));
    foreach ((XAttribute attribute, Uri target) in references)
      attribute.Value = files.First(file => file.Location == target).Name;
    this.Files = files;
  }

  /// <summary>
  /// The WSDL first, then the documents in the order they were reached.
  /// </summary>
  public IReadOnlyList<RetrievedFile> Files { get; }

  /// <summary>
  /// Writes every document into one zip, replacing any file of that name.
  /// </summary>
  public async Task SaveZipAsync(string zipPath, CancellationToken cancellationToken) {
    await using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
    await using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
    foreach (RetrievedFile file in this.Files) {
      await using Stream entry = await zip.CreateEntry(file.Name).OpenAsync(cancellationToken);
      await file.Document.SaveAsync(entry, SaveOptions.DisableFormatting, cancellationToken);
    }
  }

  /// <summary>
  /// The last segment of the URL's path, with .wsdl or .xsd for its extension; a name already
  /// taken gets -2, -3 … So OrderService.svc?wsdl gives OrderService.wsdl.
  /// </summary>
  private static string UniqueName(Uri location, XDocument document, HashSet<string> taken) {
    string stem = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(location.AbsolutePath.TrimEnd('/')));
    if (stem.Length == 0)
      stem = "service";
    string extension = document.Root?.Name == WsdlRetriever.Wsdl + "definitions" ? ".wsdl" : ".xsd";
    string name = stem + extension;
    for (int number = 2; !taken.Add(name); number++)
      name = $"{stem}-{number}{extension}";
    return name;
  }
}
