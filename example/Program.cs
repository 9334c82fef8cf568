// The console program: `dotnet run --project example [-- --data DIR] [vrmode vive] [cinematic] [connect_lobby ID]`.
// --data DIR is Application.persistentDataPath (default ./data, created); the other arguments are left on the
// command line, where the game reads them (Environment.GetCommandLineArgs). Input lines come from standard
// input (see Start.Execute); at the end of input or when the game calls Application.Quit the program does what
// quitting does (Engine.Shutdown: OnApplicationQuit, Zenject disposal, which saves a running world) and exits 0.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = Path.Combine(Directory.GetCurrentDirectory(), "data");
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
        Directory.CreateDirectory(data);
        Engine.persistentDataPath = data;

        Start.Boot();
        string line;
        while (!Engine.quitRequested && (line = Console.ReadLine()) != null)
            Start.Execute(line);

        Engine.Shutdown();
        return 0;
    }
}
