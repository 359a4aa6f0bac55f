// Stand-in for the operator's status, game-manifest and launcher-update server. It serves the
// folder it is given over HTTPS on the port it is given (443 when none), every file type, with
// Content-Length, using the certificate in stubs/tls. Whoever runs it makes what it serves.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.FileProviders;

if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: UpdateServer <folder> [port]");
    return 2;
}
string folder = Path.GetFullPath(args[0]);
int port = args.Length == 2 ? int.Parse(args[1]) : 443;
string tls = Path.Combine(AppContext.BaseDirectory, "tls");
X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(
    Path.Combine(tls, "cert.pem"), Path.Combine(tls, "key.pem"));

WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(folder),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});
Console.WriteLine("Serving " + folder + " on https://127.0.0.1:" + port);
app.Run();
return 0;
