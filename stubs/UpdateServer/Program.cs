// Stand-in for the platform's update server: packs a folder of client files (it must hold
// ValraLor.Client.exe, ValraLor.ClientUpdate.exe and client-build.json) into <version>client.zip,
// builds its manifest with ClientUpdatePackage.CreateAsync and serves both over HTTP on 127.0.0.1.
// Usage: dotnet run --project stubs/UpdateServer -- <clientFilesDir> <version> [--urls http://127.0.0.1:5080]
using System.IO.Compression;
using ValraLor.ServerCommon;

if (args.Length < 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: UpdateServer <clientFilesDir> <version> [--urls http://127.0.0.1:5080]");
    return 1;
}
var version = ClientUpdatePackage.NormalizeVersion(args[1]);
var zipPath = Path.Combine(Path.GetTempPath(), "ValraLor.UpdateServer", ClientUpdatePackage.PackageName(version));
Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
File.Delete(zipPath);
ZipFile.CreateFromDirectory(args[0], zipPath);
var package = await ClientUpdatePackage.CreateAsync(zipPath, version);

var builder = WebApplication.CreateBuilder(args[2..]);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();
// The package is read from disk on every request, so a changed zip is served as it is.
app.MapGet("/" + ClientUpdatePackage.ManifestName(version), () => Results.Json(package));
app.MapGet("/" + ClientUpdatePackage.PackageName(version), () => Results.File(zipPath, "application/zip"));
app.Logger.LogInformation("Serving {Version}: {Count} files, package {Bytes} bytes at {Zip}", version, package.Files.Count, package.PackageBytes, zipPath);
await app.RunAsync();
return 0;
