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
host.RunScript(script != null ? File.ReadLines(script) : ReadStandardInput());
Environment.Exit(0);

static IEnumerable<string> ReadStandardInput()
{
    string line;
    while ((line = Console.ReadLine()) != null) yield return line;
}
