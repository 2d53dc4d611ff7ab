using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace CyneDex.Tests
{
    // The game as a player runs it: the example's start in its own process, driven by console commands.
    internal sealed class Game : IDisposable
    {
        readonly Process process;
        /// <summary>
        /// Filled by the output handler; once the stream ends it is marked complete, after which
        /// TryTake returns false at once instead of waiting.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder transcript = new StringBuilder();
        public readonly string Data;

        public Game(string scene = null, string data = null, IDictionary<string, string> prefs = null)
        {
            // Without a folder each game gets a fresh temporary one; passing an earlier game's
            // Data reuses its prefs.json, which is how a second start sees what the first one
            // saved.
            Data = data ?? Directory.CreateTempSubdirectory("cynedex-").FullName;
            if (prefs != null) WritePrefs(Data, prefs);
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                WorkingDirectory = Data, StandardOutputEncoding = Encoding.UTF8
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            if (scene != null) info.ArgumentList.Add(scene);
            info.Environment["CYNEDEX_DATA"] = Data;
            process = Process.Start(info);
            process.StandardInput.AutoFlush = true;
            // A null line means the game's output has closed; completing the queue then makes Do
            // throw and Exits return false without waiting out their timeouts.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); else lines.CompleteAdding(); };
            process.BeginOutputReadLine();
        }

        // Everything the game printed so far (logs, command results, screens).
        public string Transcript { get { lock (transcript) return transcript.ToString(); } }

        // Runs one command and returns what it printed, up to its result line or its screen's end.
        public string Do(string command, int timeoutSeconds = 120)
        {
            process.StandardInput.WriteLine(command);
            var output = new StringBuilder();
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                // The remaining time is recomputed for every line, so a command that prints many
                // lines still waits no longer than timeoutSeconds in total.
                if (left <= TimeSpan.Zero || !lines.TryTake(out var line, left))
                    throw new TimeoutException($"No end of '{command}'. Printed:\n{output}");
                lock (transcript) transcript.AppendLine(line);
                output.AppendLine(line);
                // Lines before the end marker are still kept in both the transcript and the
                // returned output, so a screen dump comes back whole.
                if (line.StartsWith("> ") || line == "--- end ---" || line == "--- quit ---") return output.ToString();
            }
        }

        public string Screen() => Do("screen");

        // Clicks once the button takes it (a room poll in flight briefly disables Acceptă and the half buttons).
        public void Click(string caption)
        {
            string result = "";
            // Retries up to 50 times with a 0.1-second game wait between tries; result keeps the
            // last attempt's output for the assertion below.
            for (int i = 0; i < 50 && !(result = Do("click " + caption)).Contains(": clicked"); i++) Do("wait 0.1");
            Assert.Contains(": clicked", result);
        }

        // A player named so, pointed at the address, who searches and accepts the room found.
        public static Game Join(string address, string name, Action<Game> before = null)
        {
            var game = new Game(prefs: Server.Prefs(address, name));
            before?.Invoke(game);
            game.Click("JOACĂ");
            game.WaitFor("[button] Acceptă\n");
            game.Click("Acceptă");
            return game;
        }

        // Runs frames until the screen holds the text, then returns that screen.
        public string WaitFor(string text, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            // Each miss runs "wait 0.2" so the game advances, while the deadline is measured in
            // wall-clock time across those waits.
            while (!(screen = Screen()).Contains(text))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException($"The screen never showed '{text}'. Last screen:\n{screen}");
                Do("wait 0.2");
            }
            return screen;
        }

        // True when the game ends by itself (it printed its quit line and its process exited).
        public bool Exits()
        {
            // Drains the remaining output; each take waits up to 10 seconds, so a game that goes
            // silent that long without its quit line counts as not exiting.
            while (lines.TryTake(out var line, TimeSpan.FromSeconds(10)))
            {
                lock (transcript) transcript.AppendLine(line);
                if (line == "--- quit ---") return process.WaitForExit(10000);
            }
            return false;
        }

        public bool Quit()
        {
            process.StandardInput.WriteLine("quit");
            return Exits();
        }

        public void Dispose()
        {
            try
            {
                // Closing standard input asks the game to end; if it is still running after 5
                // seconds its whole process tree is killed. The catch covers a process that has
                // already gone.
                if (!process.HasExited) { process.StandardInput.Close(); if (!process.WaitForExit(5000)) process.Kill(true); }
            }
            catch (InvalidOperationException) { }
            process.Dispose();
        }

        public static void WritePrefs(string folder, IDictionary<string, string> strings)
        {
            // The file has int, float and string sections, with only the string section filled;
            // ReadPrefs returns one section by name and throws if that name is absent.
            var json = JsonSerializer.Serialize(new { @int = new { }, @float = new { }, @string = strings });
            File.WriteAllText(Path.Combine(folder, "prefs.json"), json);
        }

        public static Dictionary<string, JsonElement> ReadPrefs(string folder, string kind) =>
            JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(Path.Combine(folder, "prefs.json")))[kind];
    }

    // The server stand-in on a free loopback port, started once per test class that needs it.
    public class Server : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        public readonly int Port;

        /// <summary>
        /// Sets only a 1-second countdown; the fixtures in the other files add phase length,
        /// minimum players or the AI outage.
        /// </summary>
        public Server() : this("--countdown-seconds", "1") { }

        protected Server(params string[] options)
        {
            // Binding port 0 makes the OS choose a free port; it is read back and the listener is
            // released so the server can bind that port through --urls.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ShipServer.dll"));
            foreach (var option in new[] { "--urls", $"http://127.0.0.1:{Port}" }.Concat(options)) info.ArgumentList.Add(option);
            var ready = new System.Threading.ManualResetEventSlim();
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) =>
            {
                lock (output) output.AppendLine(e.Data);
                // Every line is kept so that a startup timeout can show what the server printed;
                // the constructor continues once a line starts with the ready text.
                if (e.Data != null && e.Data.StartsWith("Ship server stand-in")) ready.Set();
            };
            process.BeginOutputReadLine();
            if (!ready.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The server stand-in did not start:\n" + output);
        }

        /// <summary>
        /// The WebSocket URL that both Peer and the game's prefs connect to.
        /// </summary>
        public string Address => $"ws://127.0.0.1:{Port}/ws";

        // Prefs that point a game at this server (or another address) under a player name.
        public Dictionary<string, string> Prefs(string name) => Prefs(Address, name);
        public static Dictionary<string, string> Prefs(string address, string name) =>
            new Dictionary<string, string> { ["ShipMenu.Address"] = address, ["ShipMenu.DisplayName"] = name };

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
