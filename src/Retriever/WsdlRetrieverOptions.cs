using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CyreBex.Clients.Retriever;

/// <summary>
/// How a <see cref="WsdlRetriever"/> signs in and reports its progress.
/// </summary>
public sealed class WsdlRetrieverOptions {
  /// <summary>
  /// Offered from the first request on; null offers none until the server asks.
  /// </summary>
  public ICredentials? Credentials { get; init; }

  /// <summary>
  /// Called when the server refuses a request with 401. Null gives up.
  /// </summary>
  public Func<CredentialsRequest, CancellationToken, Task<ICredentials?>>? RequestCredentials { get; init; }

  public bool IgnoreCertificateErrors { get; init; }

  /// <summary>
  /// Called before each document is read.
  /// </summary>
  public Action<Uri>? Downloading { get; init; }
}

/// <summary>
/// Which document asked for credentials, and how many times they have been asked for in this run.
/// </summary>
public sealed class CredentialsRequest {
  public required Uri Location { get; init; }
  public required int Attempt { get; init; }
}
