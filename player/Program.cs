// The start of one device: `dotnet run --project player [--address A] [--no-multitouch]`, then
// commands on standard input (../shared/PLAYER.md). 50 frames a second, in real time.
using System;
using System.Diagnostics;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--address");
        Device device = new Device(at >= 0 ? args[at + 1] : "127.0.0.1", Array.IndexOf(args, "--no-multitouch") < 0);
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                device.Command(line);
            }
            device.Command(null);
        }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        for (long frame = 1; device.Frame(); frame++)
        {
            Thread.Sleep(Math.Max(0, (int)(frame * 20 - clock.ElapsedMilliseconds)));
        }
    }
}
