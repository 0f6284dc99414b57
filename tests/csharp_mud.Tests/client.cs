using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace csharp_mud.Tests
{
    //the port is fixed at 4000, so one main_mud serves the whole run
    static class server
    {
        /// <summary>
        /// The first access from any test starts the one server, and every later test shares it.
        /// </summary>
        public static readonly main_mud mud = start();

        static main_mud start()
        {
            // Relative paths such as help.txt and characters/ resolve against the test output
            // folder; this must happen before main_mud is built.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            return new main_mud();
        }
    }

    //a telnet player; what it has read is kept, wait_for moves past what it finds
    class client : IDisposable
    {
        TcpClient tcp;
        NetworkStream stream;
        string seen = "";
        int mark = 0;
        public bool closed = false;

        //the server listens again after each connection it takes, so a quick second one may be refused
        public client()
        {
            // Gives up on the 21st refusal, after 20 waits of 50 ms, about one second.
            for (int tries = 0; tcp == null; tries++)
            {
                try
                {
                    tcp = new TcpClient("127.0.0.1", 4000);
                }
                catch (SocketException)
                {
                    if (tries == 20) throw;
                    System.Threading.Thread.Sleep(50);
                }
            }
            stream = tcp.GetStream();
            // Reads give up after 100 ms, so the wait loops get back control to check their
            // deadlines.
            stream.ReadTimeout = 100;
        }

        public void send(string line)
        {
            // Telnet lines end in CR LF.
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        //false when the server closed the connection
        bool read()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count = stream.Read(buffer, 0, buffer.Length);
                // seen keeps everything ever read; mark tells how much of it has been used.
                seen += Encoding.ASCII.GetString(buffer, 0, count);
                // A read of 0 bytes means the server closed its end.
                closed = count == 0;
                return !closed;
            }
            catch (IOException)
            {
                // A read timeout comes here and counts as still open, with nothing new.
                return true;
            }
        }

        public string wait_for(string text, int seconds = 6)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            // Searching from mark keeps text matched by an earlier wait_for from matching again.
            while (seen.IndexOf(text, mark) < 0)
            {
                // The deadline is checked first, so no read happens after it; a closed connection
                // also fails, showing only the unused text.
                Assert.True(DateTime.Now < until && read(), "never saw \"" + text + "\" in:\n" + seen.Substring(mark));
            }
            // Takes everything from mark through the end of text; with mark 10 and "Name: " found
            // at 15, that is 11 characters, and mark becomes 21.
            string found = seen.Substring(mark, seen.IndexOf(text, mark) + text.Length - mark);
            mark += found.Length;
            return found;
        }

        public void never_sees(string text, int seconds = 2)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            // Absence can only be shown by waiting, so this reads for the whole span or until
            // close; mark does not move.
            while (DateTime.Now < until && read()) { }
            Assert.DoesNotContain(text, seen.Substring(mark));
        }

        public void wait_closed()
        {
            DateTime until = DateTime.Now.AddSeconds(6);
            while (read())
            {
                Assert.True(DateTime.Now < until, "the server kept the connection open");
            }
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    //every test logs in new characters and leaves no files of theirs behind
    public abstract class mud_test : IDisposable
    {
        internal main_mud mud = server.mud;
        List<string> names = new List<string>();
        List<client> players = new List<client>();

        internal static string file_of(string name)
        {
            // For example "robin" gives characters/r/robin.cha; an empty name would throw here.
            return "characters/" + name.Substring(0, 1) + "/" + name + ".cha";
        }

        internal client connect()
        {
            players.Add(new client());
            return players[players.Count - 1];
        }

        internal client login(string name)
        {
            // Deleting the file first makes the name new, so the server asks to choose a password,
            // and records it for cleanup.
            forget(name);
            client player = connect();
            player.wait_for("Name: ");
            player.send(name);
            player.wait_for("Choose Password: ");
            player.send("secret");
            player.wait_for("Match Password: ");
            player.send("secret");
            player.wait_for("Accepted. Passwords match.");
            //the player is in the game just after the greeting
            System.Threading.Thread.Sleep(200);
            return player;
        }

        internal void quit(client player)
        {
            player.send("quit!");
            player.wait_for("Alas, now you are gone.");
            // Waits for the server to close before the socket is dropped.
            player.wait_closed();
            player.Dispose();
        }

        internal void forget(string name)
        {
            // Each name is kept once, and Dispose forgets it again.
            if (!names.Contains(name)) names.Add(name);
            if (File.Exists(file_of(name))) File.Delete(file_of(name));
        }

        //three bad names boot a player who has not logged in
        internal void boot(client player)
        {
            for (int i = 0; i < 3; i++)
            {
                // "bo" is too short to be a name, so each send counts as one bad name.
                player.send("bo");
            }
            player.wait_for("You are getting booted.");
            player.wait_closed();
            player.Dispose();
        }

        public void Dispose()
        {
            //a failed test frees its slots: quit! ends a player, and is a bad name or password before
            foreach (client player in players.FindAll(one => !one.closed))
            {
                for (int i = 0; i < 3; i++)
                {
                    player.send("quit!");
                }
                player.wait_closed();
            }
            foreach (string name in names.ToArray())
            {
                forget(name);
                // The letter folder comes first, so that removing it can leave characters empty
                // too.
                foreach (string folder in new[] { Path.GetDirectoryName(file_of(name)), "characters" })
                {
                    if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                    {
                        Directory.Delete(folder);
                    }
                }
            }
            //a freed slot is counted once the server's thread for it ends
            System.Threading.Thread.Sleep(300);
        }
    }
}
