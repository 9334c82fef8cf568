using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Issue 19: jobs 11 (host online) and 12 (join a friend), run as two processes of the program
// (Example.dll beside the tests) with their own Steam user ids and data folders on one shared
// Steam stand-in folder, as ONLINE.md tells. Each process is fed input lines on stdin; its stdout
// is read back. Frames run faster than real time, so network exchanges use `wait S` lines.
public partial class OnlineTests
{
    /// <summary>One running program: its stdin takes input lines, its stdout lines are kept.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        public readonly string name;

        public Peer(string steamDir, ulong user, string name, params string[] args)
        {
            this.name = name;
            string data = Directory.CreateTempSubdirectory("online-" + name).FullName;
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory,
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            info.ArgumentList.Add("--data");
            info.ArgumentList.Add(data);
            foreach (string a in args) info.ArgumentList.Add(a);
            info.Environment["STEAM_STANDIN_USER"] = user.ToString();
            info.Environment["STEAM_STANDIN_NAME"] = name;
            info.Environment["STEAM_STANDIN_DIR"] = steamDir;
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add("[stderr] " + e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public Peer Send(params string[] input)
        {
            foreach (string l in input) process.StandardInput.WriteLine(l);
            process.StandardInput.Flush();
            return this;
        }

        /// <summary>The first output line containing text, waiting for it at most `seconds`.</summary>
        public string WaitFor(string text, double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            lock (lines)
            {
                while (true)
                {
                    string found = lines.FirstOrDefault(l => l.Contains(text));
                    if (found != null) return found;
                    double left = seconds - clock.Elapsed.TotalSeconds;
                    if (left <= 0 || process.HasExited && !Monitor.Wait(lines, 200))
                        throw new Xunit.Sdk.XunitException(name + " never wrote '" + text + "'. Its output:\n" + string.Join("\n", lines.TakeLast(60)));
                    Monitor.Wait(lines, TimeSpan.FromSeconds(Math.Min(left, 1)));
                }
            }
        }

        public bool Wrote(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }

        /// <summary>Ends the input (the program then quits as the app does) and waits for the exit.</summary>
        public void Quit(double seconds = 30)
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(TimeSpan.FromSeconds(seconds)), name + " did not exit");
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited) { try { process.Kill(true); } catch (InvalidOperationException) { } }
            process.Dispose();
        }
    }

    static string SteamDir() => Directory.CreateTempSubdirectory("online-steam").FullName;

    static readonly string[] NewWorld =
    {
        "frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.SwitchState NewSave",
        "MainMenu.set_newSaveName Shared World", "MainMenu.LoadNew", "frames 300",
    };

    /// <summary>A host in a new world that made a lobby from the Online page; returns the lobby id.</summary>
    static Peer Host(string steamDir, out string lobby)
    {
        var host = new Peer(steamDir, 1001, "Hosty");
        host.Send(NewWorld).Send("MenuBoxUIMachine.SwitchToOnline", "LobbyMakerUI.MakeLobby", "wait 0.5");
        lobby = host.WaitFor("Connected to lobby as server: ").Split(": ")[1].Trim();
        return host;
    }
}
