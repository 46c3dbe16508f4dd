// The program's start: builds nothing, loads every built mod (or those named) and reads console lines.
// Usage: Host [--data DIR] [--input FILE] [--mods DIR] [mod folder or id ...]
using Host;

string data = null, input = null, modsFolder = null;
var mods = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--data": data = args[++i]; break;
        case "--input": input = args[++i]; break;
        case "--mods": modsFolder = args[++i]; break;
        default: mods.Add(args[i]); break;
    }
}

var host = new GameHost(Console.Out, data).Start(mods.Count > 0 ? mods : null, modsFolder);
host.Print("Ready: " + string.Join(", ", host.Server.ModLoaderImpl.ModList.Select(m => m.Info.ModID)));
using var reader = input != null ? new StreamReader(input) : Console.In;
string line;
while (!host.Quit && (line = reader.ReadLine()) != null)
{
    host.Print("> " + line);
    host.Execute(line);
}
host.Stop();
