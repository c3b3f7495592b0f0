// The start: `dotnet run --project example -- SCRIPT` loads the plug-in as BepInEx and ROUNDS would,
// starts a match and runs the script, one action a line (README).
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- SCRIPT"); return 2; }
        var lines = File.ReadAllLines(args[0]);
        Host.NewMatch();
        foreach (var line in lines) Host.Run(line);
        return 0;
    }
}
