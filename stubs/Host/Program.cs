// The example host's start: Host [--work DIR] [SCRIPT]. Commands come from SCRIPT, else from
// standard input, one a line (see HostApp.cs).
using Host;

string workDir = "host-work";
string script = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--work") workDir = args[++i];
    else script = Path.GetFullPath(args[i]);
}

using var host = new HostApp(workDir);
foreach (var line in script != null ? File.ReadLines(script) : ReadStandardInput())
{
    try
    {
        if (!host.Execute(line)) break;
    }
    catch (Exception e)
    {
        // A mistyped command or a missing file is reported, and the host goes on.
        Console.WriteLine($"error: {line}: {e.Message}");
    }
}
Environment.Exit(0);

static IEnumerable<string> ReadStandardInput()
{
    string line;
    while ((line = Console.ReadLine()) != null) yield return line;
}
