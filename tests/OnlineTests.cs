using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// Hosting online and joining a friend, run as two processes of the program
// (Example.dll beside the tests) with their own Steam user ids and data folders on one shared
// Steam stand-in folder. Each process is fed input lines on stdin; its stdout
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
            lock (process)
            {
                foreach (string l in input) process.StandardInput.WriteLine(l);
                process.StandardInput.Flush();
            }
            return this;
        }

        Thread pacer;
        volatile bool pacing;

        /// <summary>Keeps the program running frames at real-time pace (a `wait 0.25` line every
        /// quarter second) until Quit, so it answers the other peer whenever that one needs it.</summary>
        public Peer KeepRunning()
        {
            pacing = true;
            pacer = new Thread(() => { while (pacing)
            {
                try { Send("wait 0.25"); } catch (Exception e) when (e is IOException || e is InvalidOperationException) { return; }
                Thread.Sleep(250);
            } }) { IsBackground = true };
            pacer.Start();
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
            pacing = false;
            pacer?.Join();
            lock (process) process.StandardInput.Close();
            Assert.True(process.WaitForExit(TimeSpan.FromSeconds(seconds)), name + " did not exit");
            process.WaitForExit();
        }

        public void Dispose()
        {
            pacing = false;
            if (!process.HasExited) { try { process.Kill(true); } catch (InvalidOperationException) { } }
            process.Dispose();
        }
    }

    static string SteamDir() => Directory.CreateTempSubdirectory("online-steam").FullName;

    static readonly string[] NewWorld =
    {
        "frames 30", "key Space", "frames 10", "MainMenu.ShowSaves", "wait 0.3", "MainMenu.SwitchState NewSave",
        "UnityEngine.Random.InitState 3", "MainMenu.set_newSaveName Shared World", "MainMenu.LoadNew", "frames 300",
    };

    /// <summary>Return presses that take a player who just came in through the opening chat.</summary>
    static readonly string[] ThroughTheOpeningChat = Enumerable.Range(0, 5).SelectMany(_ => new[] { "wait 0.5", "key Return", "frames 5" }).ToArray();

    /// <summary>A host in a new world that made a lobby from the Online page; returns the lobby id.</summary>
    static Peer Host(string steamDir, out string lobby)
    {
        var host = new Peer(steamDir, 1001, "Hosty");
        host.Send(NewWorld).Send("MenuBoxUIMachine.SwitchToOnline", "LobbyMakerUI.MakeLobby", "wait 0.5");
        lobby = new string(host.WaitFor("Connected to lobby as server: ").Split(": ")[1].TakeWhile(char.IsDigit).ToArray());
        return host;
    }

    /// <summary>Input lines of a left click at a screen point.</summary>
    static string[] ClickAt(int x, int y) => new[] { $"mouse {x} {y}", "frames 2", "mousebutton 0 1", "frames 1", "mousebutton 0 0", "frames 2" };

    /// <summary>A guest's flat player builds one of its two starting boxes, blind (its state is in
    /// another process): down to the ground (LeftControl), the build menu (Z), a click on the Box button
    /// (the third structure button: Miner, Smelter, Box..., laid out by example/Building.cs), which
    /// starts placing, the view tilted to the ground a few metres ahead, then clicks that
    /// place it, turning between them in case a spot is taken; Mouse1 ends placing.</summary>
    static readonly string[] BuildABox = new[]
    {
        "hold LeftControl", "frames 60", "release LeftControl", "frames 5",
        "key Z", "frames 30", "mouse 1010 670", "frames 2", "key Mouse0", "frames 2", "axis Mouse Y -22", "frames 1", "axis Mouse Y 0", "frames 5",
    }.Concat(Enumerable.Range(0, 4).SelectMany(_ => new[] { "key Mouse0", "wait 0.5", "axis Mouse X 40", "frames 1", "axis Mouse X 0", "frames 5" }))
     .Concat(new[] { "key Mouse1", "frames 5", "wait 1" }).ToArray();

    /// <summary>The host's save, as its Steam stand-in keeps it in remote storage.</summary>
    static PlayerSave HostSave(string steamDir)
    {
        GameData.LoadDatabase();
        using (var f = File.OpenRead(Path.Combine(steamDir, "1001", "remote", "save0.save")))
            return PlayerSave.LoadFromStream(f);
    }

    // The host makes a lobby from the Online page and invites; a guest who connects gets a
    // player of its own that moves as the guest walks and builds what the guest builds (the guest's
    // requests go to the host over P2P); the guest leaving drops it.
    [Fact]
    public void HostMakesALobbyServesAGuestAndDropsItWhenItLeaves()
    {
        string steam = SteamDir();
        using var host = Host(steam, out string lobby);
        host.KeepRunning();

        using (var guest = new Peer(steam, 1002, "Guesty", "connect_lobby", lobby))
        {
            guest.Send("frames 30", "wait 3").Send(ThroughTheOpeningChat).Send("hold W", "wait 1", "release W", "wait 1").Send(BuildABox);
            host.WaitFor("User 1002 connection accepted");
            host.WaitFor("New player request from 1002");
            host.WaitFor("to client 1002");
            guest.Quit();
        }
        host.WaitFor("Removing disconnected client1002");
        host.Quit();

        PlayerSave save = HostSave(steam);
        PlayerSave.FreeObjectInfo Body(string client) => save.freeObjects[save.previousClients.Single(c => c.clientID == client).playerIDs[0]];
        Vector3 hostPos = Body("local").pos, guestPos = Body("1002").pos;
        Assert.True(Vector3.Distance(hostPos, guestPos) > 1f, "the guest's player should have walked away from the host's: " + hostPos + " " + guestPos);

        // The box the guest placed stands in the host's world, near the guest, and left its inventory.
        Item box = GameData.Get<Item>("Box");
        ItemDatabase.SetDatabase(GameData.LoadDatabase());   // the saved inventory's items are looked up in it
        Inventory guestItems = Body("1002").nodeDictionary.Values.OfType<Inventory>().Single();
        Assert.True(guestItems.ItemCount(box.inventoryItem) < 2, "the guest still has both its boxes");
        Assert.Contains(save.freeObjects.Values, o => o.item == box.type && Vector3.Distance((Vector3)o.pos, guestPos) < 15f);
    }

    // The guest's lobby browser lists the friend's lobby; a click joins it, the game scene
    // loads as a client that is sent the host's world; the host quitting ends the guest's game with
    // the ServerShutdown error.
    [Fact]
    public void GuestJoinsFromTheLobbyBrowserAndIsSentBackWhenTheHostQuits()
    {
        string steam = SteamDir();
        using var host = Host(steam, out string lobby);
        host.KeepRunning();
        using var guest = new Peer(steam, 1002, "Guesty");
        // The lobby list sits 200 units above the Back button (example/TitleScene.cs).
        guest.Send("frames 30", "key Space", "frames 10", "MainMenu.ShowLobbyBrowser", "frames 5").Send(ClickAt(0, 200)).Send("wait 3");
        guest.WaitFor("Loading scene AutomationGame");
        guest.WaitFor("Requesting new player from server 1001");
        host.WaitFor("New player request from 1002");
        host.WaitFor("to client 1002");   // the objects near the guest's player go out as Create commands
        guest.WaitFor("Player made: Player(Clone)");   // the host's body, made from a Create command
        Assert.False(guest.Wrote("Lobby gameserver not found"));

        host.Quit();
        guest.Send("wait 2");
        guest.WaitFor("Server requested disconnect");
        guest.WaitFor("[START] MainMenu: ErrorPopup Errors/ServerShutdown");
        guest.Quit();
    }
}
