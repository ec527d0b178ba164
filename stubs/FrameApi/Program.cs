// Command line start of the Frame API stand-in (see FrameStandIn.cs): seeds one account/project and serves it until stopped.
//   dotnet run --project stubs/FrameApi -- --port 5099 [--token T] [--project-name "My Project"] [--account-id A]
//       [--project-id P] [--seed-dir path] [--settings file.json] [--verbose]
// A settings file holds the same options as JSON: {"port":5099,"token":"T","projectName":"…","accountId":"…","projectId":"…","seedDir":"…"}.
using System.Text.Json;
using FrameApiStandIn;

var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i < args.Length; i++)
{
    var key = args[i].TrimStart('-').Replace("-", "");
    if (key == "verbose") { settings[key] = "true"; continue; }
    if (i + 1 >= args.Length) { Console.Error.WriteLine($"missing value for {args[i]}"); return 2; }
    if (key == "settings")
        foreach (var p in JsonDocument.Parse(File.ReadAllText(args[++i])).RootElement.EnumerateObject()) settings.TryAdd(p.Name, p.Value.ToString());
    else settings[key] = args[++i];
}
string? Opt(string name) => settings.GetValueOrDefault(name);

await using var standIn = await FrameStandIn.StartAsync(int.Parse(Opt("port") ?? "5099"), new StandInOptions
{
    Token = Opt("token"),
    ProjectName = Opt("projectName") ?? "My Project",
    AccountId = Opt("accountId"),
    ProjectId = Opt("projectId"),
    SeedDir = Opt("seedDir"),
    Verbose = Opt("verbose") == "true",
});
Console.WriteLine($"Frame API stand-in on {standIn.BaseUrl}  account {standIn.AccountId}  project {standIn.ProjectId}  root {standIn.RootAssetId}");
Console.WriteLine($"  FRAME_API_URL={standIn.BaseUrl} FRAME_WEB_URL={standIn.BaseUrl}");
await standIn.WaitForShutdownAsync();
return 0;
