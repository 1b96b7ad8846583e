// A stand-in for the web server that publishes a WSDL, such as a service in an intranet, to try
// WsdlUtil on. It serves a folder of files (by default the sample beside it) on
// http://127.0.0.1:8080 and https://127.0.0.1:8443, the latter with a self-signed certificate made
// at start. With --user NAME --password PASS it answers 401 (Basic) until those are sent.
//
//   dotnet run --project stubs/WsdlServer -- [--root FOLDER] [--user NAME --password PASS]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

string root = Path.Combine(AppContext.BaseDirectory, "sample");
string? user = null;
string? password = null;
for (int i = 0; i + 1 < args.Length; i += 2) {
  switch (args[i]) {
    case "--root": root = args[i + 1]; break;
    case "--user": user = args[i + 1]; break;
    case "--password": password = args[i + 1]; break;
    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
  }
}
await WsdlServer.Create(root, 8080, 8443, user, password).RunAsync();
return 0;

public static class WsdlServer {
  /// <summary>
  /// Port 0 takes a free port; the app's Urls tell which once it has started.
  /// </summary>
  public static WebApplication Create(string root, int httpPort, int httpsPort, string? user, string? password) {
    WebApplicationBuilder builder = WebApplication.CreateBuilder();
    X509Certificate2 certificate = WsdlServer.CreateCertificate();
    builder.WebHost.ConfigureKestrel(kestrel => {
      kestrel.Listen(IPAddress.Loopback, httpPort);
      kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
    });
    WebApplication app = builder.Build();
    if (user is not null) {
      string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));
      app.Use(async (context, next) => {
        if (context.Request.Headers.Authorization != expected) {
          context.Response.StatusCode = StatusCodes.Status401Unauthorized;
          context.Response.Headers.WWWAuthenticate = "Basic realm=\"WsdlServer\"";
          return;
        }
        await next(context);
      });
    }
    app.UseStaticFiles(new StaticFileOptions {
      FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
      ServeUnknownFileTypes = true,
      DefaultContentType = "text/xml"
    });
    return app;
  }

  private static X509Certificate2 CreateCertificate() {
    using RSA key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    // Exported and loaded again so that the key is usable on every platform.
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
  }
}
