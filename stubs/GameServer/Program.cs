// A stand-in for the game server, not the game: it plays no game, but replays the state updates
// in a text file to one bot on 127.0.0.1:54321 and prints what the bot answers to each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GameServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GameServer FRAMES_FILE");
                return 2;
            }

            // A frame is the server's text from PLAYERS through ENDMAP.
            var frames = new List<string>();
            var frame = new StringBuilder();
            foreach (var line in File.ReadLines(args[0]))
            {
                frame.Append(line).Append('\n');
                if (line == "ENDMAP")
                {
                    frames.Add(frame.ToString());
                    frame.Clear();
                }
            }

            var listener = new TcpListener(IPAddress.Loopback, 54321);
            listener.Start();
            Console.WriteLine("Waiting for a bot on 127.0.0.1:54321");
            using (var client = listener.AcceptTcpClient())
            {
                listener.Stop();
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                Console.WriteLine(reader.ReadLine());

                client.ReceiveTimeout = 5000;
                foreach (var text in frames)
                {
                    var bytes = Encoding.ASCII.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                    string reply;
                    try
                    {
                        reply = reader.ReadLine();
                    }
                    catch (IOException)
                    {
                        reply = null;
                    }
                    Console.WriteLine(reply ?? "(no reply within 5 seconds)");
                }
            }
            return 0;
        }
    }
}
