using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One device started as a user starts it: its own process, commands on its standard input, its printout read back.
public sealed class Player : IDisposable
{
    public const string Menu = "screen: menu_bg | logo | [Open a bag!] | [Share candy!]";

    private readonly Process process;

    private readonly List<string> lines = new List<string>();

    /// <summary>
    /// Index of the next line Expect scans. Every line before it has been consumed, whether it
    /// matched or not.
    /// </summary>
    private int read;

    public Player(string address = "127.0.0.1", string options = "", string prefs = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "player.dll")}\" --address {address} {options}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        // Each player gets its own data directory unless one is passed in, so saved preferences
        // carry over only where a test shares them.
        start.Environment["XDG_DATA_HOME"] = prefs ?? Directory.CreateTempSubdirectory().FullName;
        process = Process.Start(start);
        process.OutputDataReceived += (sender, e) =>
        {
            lock (lines)
            {
                // Data is null when the stream ends; that is kept as an empty line.
                lines.Add(e.Data ?? "");
            }
        };
        process.BeginOutputReadLine();
    }

    public string[] Lines
    {
        get
        {
            lock (lines)
            {
                return lines.ToArray();
            }
        }
    }

    public void Send(params string[] commands) => Array.ForEach(commands, process.StandardInput.WriteLine);

    // The first line since the last match that matches; tick runs while it waits (another device's frames).
    public Match Expect(string pattern, int seconds = 15, Action tick = null)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            lock (lines)
            {
                for (; read < lines.Count; read++)
                {
                    Match match = Regex.Match(lines[read], pattern);
                    if (match.Success)
                    {
                        // Step past the match so the next Expect starts after it and cannot match
                        // it again.
                        read++;
                        return match;
                    }
                }
            }
            (tick ?? (() => Thread.Sleep(20)))();
        }
        throw new Xunit.Sdk.XunitException($"no line matching {pattern}:\n" + string.Join("\n", Lines));
    }

    /// <summary>
    /// Anchored and escaped, so the whole line must equal the screen text.
    /// </summary>
    public Match ExpectScreen(string screen, int seconds = 15) => Expect("^" + Regex.Escape(screen) + "$", seconds);

    // The objects on the table, and the screen ("look").
    public (string[] objects, string screen) Look()
    {
        Send("look");
        Expect("^look: ");
        // The object lines printed just before the "look: " line (index read - 1) belong to this
        // look; earlier lines stop at the first non-object line.
        string[] seen = Lines.Take(read - 1).Reverse().TakeWhile(line => line.StartsWith("object: ")).Reverse().ToArray();
        return (seen, Lines[read - 1]);
    }

    /// <summary>
    /// Waits up to ten seconds; false if the process is still running.
    /// </summary>
    public bool Exited() => process.WaitForExit(10000);

    public void Dispose()
    {
        // Closing input lets the player end on its own; it is killed if it is still running after
        // ten seconds.
        process.StandardInput.Close();
        if (!process.WaitForExit(10000))
        {
            process.Kill();
        }
    }
}

// A bag on 127.0.0.1 and phones on 127.0.0.2, 127.0.0.3 ..., each a player.
public sealed class Table : IDisposable
{
    public const string Go = "click 256 416";

    public readonly Player bag = new Player();

    public readonly Player[] phones;

    // The bag opened and the phones joined it.
    public Table(int phone_count)
    {
        bag.Send(Go);
        bag.Expect("Server IP");
        // Phone n, counting from 0, is at 127.0.0.(n + 2).
        phones = Enumerable.Range(2, phone_count).Select(n => new Player($"127.0.0.{n}")).ToArray();
        foreach (Player phone in phones)
        {
            Join(phone, "127.0.0.1");
            phone.Expect("Pouring candy");
        }
        // The first slot must be player and each later slot player only while its index is below
        // phone_count. With two phones: player | player | noplayer | noplayer.
        bag.Expect("menu_bg \\| player \\| " + string.Join(" \\| ", Enumerable.Range(1, 3).Select(n => n < phone_count ? "player" : "noplayer")));
    }

    public static void Join(Player phone, string address) => phone.Send("click 768 416", "type " + address, "click 478 400");

    // The candy slider set (y 500: 7 candies, y 510: 1), the timer at 30 s, GO, and a bowl flicked into a wall for each phone.
    public void Pick(int candy_slider_y = 500)
    {
        bag.Send($"click 620 {candy_slider_y}", "click 820 511", Go);
        for (int i = 0; i < phones.Length; i++)
        {
            phones[i].Expect("^screen: pick_bowl");
            Thread.Sleep(1000);
            Flick(bag, "bowl", i + 1);
            // Phone i is given side i + 1.
            bag.Expect($"Assign Player {i} to side {i + 1}");
        }
    }

    // An object of that tag on the table flicked towards a side (1 top, 2 right); its colour.
    public static string Flick(Player device, string tag, int side, string command = "touch")
    {
        // Object lines read "object: <tag> <colour> at x,y"; group 1 is the colour.
        Match match = Regex.Match(device.Look().objects.First(line => line.Contains(tag)), @"(\S+) at (\d+),(\d+)");
        string x = match.Groups[2].Value;
        string y = match.Groups[3].Value;
        // Side 1 flicks straight up to y 0. Every other side flicks right to x 1020.
        device.Send(side == 1 ? $"{command} {x} {y} {x} 0" : $"{command} {x} {y} 1020 {y}");
        return match.Groups[1].Value;
    }

    public void Dispose()
    {
        // Phones are closed before the bag.
        foreach (Player device in phones.Append(bag))
        {
            device.Dispose();
        }
    }
}
