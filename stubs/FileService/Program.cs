// Stand-in for the file web service that ConsoleClient calls at http://localhost:9414/api/Files;
// the service itself is not in this repository. It serves the files of one folder: Files/ beside
// this project, or the folder that the setting Folder names (--Folder=path).
var app = WebApplication.CreateBuilder(args).Build();
string folder = app.Configuration["Folder"] ?? Path.Combine(AppContext.BaseDirectory, "../../../Files");

// The client asks for a file by its index, so listing and download share this order.
string[] Names() => Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

app.MapGet("/api/Files", Names);
app.MapGet("/api/Files/{n:int}", (int n) =>
  Names().ElementAtOrDefault(n) is string name ? Results.File(Path.GetFullPath(Path.Combine(folder, name))) : Results.NotFound());
app.MapPost("/api/files", async (HttpRequest request) =>
{
  var form = await request.ReadFormAsync();
  foreach (var file in form.Files.GetFiles("file"))
  {
    using var stream = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName)));
    await file.CopyToAsync(stream);
  }
  return Results.Ok();
});

app.Run("http://localhost:9414");
