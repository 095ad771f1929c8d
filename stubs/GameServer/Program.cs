// Stand-in for the game's server: runs it on the client's default port so the scripts can connect.
using System;
using System.Threading;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 8787;
        int at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length)
        {
            port = int.Parse(args[at + 1]);
        }
        var server = new GameServer(port);
        server.Start();
        Console.WriteLine("Game server stand-in listening on http://localhost:" + server.Port + "/");
        // Runs until the process is killed or Ctrl+C ends it.
        Thread.Sleep(Timeout.Infinite);
    }
}
