// Stand-in for the update service that AppUpdateService asks, which cannot be had here. It serves
// the installers in InstallersFolder ("installers" unless --InstallersFolder says otherwise), named
// Goaheadinator-VERSION-setup.exe: /api/updates/latest names the newest version and a download
// address back at this server, or answers 204 No Content when the folder holds no installer.
// Start: dotnet run --project stubs/UpdateServer --urls http://127.0.0.1:5174
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var installersFolder = Path.GetFullPath(app.Configuration["InstallersFolder"] ?? "installers");

// The installers in the folder now, by file name, each with the version its name gives.
Dictionary<string, Version> Installers() =>
    (Directory.Exists(installersFolder) ? Directory.GetFiles(installersFolder) : [])
        .Select(Path.GetFileName)
        .Select(name => (Name: name!, Match: Regex.Match(name!, @"^Goaheadinator-(\d+\.\d+\.\d+)-setup\.exe$")))
        .Where(installer => installer.Match.Success)
        .ToDictionary(installer => installer.Name, installer => Version.Parse(installer.Match.Groups[1].Value));

app.MapGet("/api/updates/latest", (HttpRequest request) =>
{
    var installers = Installers();
    if (installers.Count == 0)
    {
        return Results.NoContent();
    }

    var newest = installers.MaxBy(installer => installer.Value);
    return Results.Ok(new
    {
        version = newest.Value.ToString(3),
        downloadUrl = $"{request.Scheme}://{request.Host}/downloads/{newest.Key}"
    });
});

app.MapGet("/downloads/{fileName}", (string fileName) =>
    Installers().ContainsKey(fileName)
        ? Results.File(Path.Combine(installersFolder, fileName), "application/octet-stream")
        : Results.NotFound());

app.Run();
