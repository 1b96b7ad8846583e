/*
 * Turns an exception from a failed retrieval into a kind, a one-sentence summary naming the URL,
 * and the distinct messages of its whole inner-exception chain. Describe flattens the chain once,
 * then tests the causes in a fixed order, so the first matching rule decides the kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Xml;

namespace CyreBex.Clients.Retriever;

public enum RetrievalErrorKind {
  Other,
  NotFound,
  Unreachable,
  CertificateInvalid,
  CredentialsRequired,
  NotXml
}

/// <summary>
/// Why a retrieval failed, in words for the user.
/// </summary>
/// <param name="Summary">One sentence that names the URL and what failed.</param>
/// <param name="Reasons">The messages of the exception and its inner exceptions, each once.</param>
public sealed record RetrievalError(RetrievalErrorKind Kind, string Summary, IReadOnlyList<string> Reasons) {
  /// <summary>
  /// Order matters: a certificate failure wins over a 401, and a 401 over a missing document. For
  /// example, an AuthenticationException wrapped in an HttpRequestException gives
  /// CertificateInvalid.
  /// </summary>
  public static RetrievalError Describe(Exception exception, Uri url) {
    var chain = new List<Exception>();
    for (Exception? e = exception; e is not null; e = e.InnerException)
      chain.Add(e);
    // Takes the first non-null status among the chain's HttpRequestExceptions. It is null when
    // none carries a status, and then only the exception-type rules can match.
    HttpStatusCode? status = chain.OfType<HttpRequestException>().Select(e => e.StatusCode).FirstOrDefault(code => code is not null);

    (RetrievalErrorKind kind, string summary) =
      chain.Any(e => e is AuthenticationException) ? (RetrievalErrorKind.CertificateInvalid, $"The server of {url} has a certificate that cannot be checked as valid.")
      : status == HttpStatusCode.Unauthorized ? (RetrievalErrorKind.CredentialsRequired, $"The server of {url} did not accept the sign-in.")
      : status is HttpStatusCode.NotFound or HttpStatusCode.Gone || chain.Any(e => e is FileNotFoundException or DirectoryNotFoundException)
        ? (RetrievalErrorKind.NotFound, $"{url} or a document it imports was not found.")
      : chain.Any(e => e is SocketException or TimeoutException) ? (RetrievalErrorKind.Unreachable, $"The server of {url} cannot be reached.")
      : chain.Any(e => e is XmlException) ? (RetrievalErrorKind.NotXml, $"{url} or a document it imports is not well-formed XML.")
      : (RetrievalErrorKind.Other, $"{url} could not be read.");

    // Blank messages are dropped and repeated ones kept once, so an outer exception that repeats
    // its inner message yields one reason.
    List<string> reasons = chain.Select(e => e.Message.Trim()).Where(message => message.Length > 0).Distinct().ToList();
    return new RetrievalError(kind, summary, reasons);
  }
}
