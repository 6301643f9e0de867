/*
 * Runs the built server as a child process and tests it end to end: each test starts it under
 * mono, opens TCP clients that send NUL-padded ASCII packets to port 1337, and checks both the
 * socket replies and the lines the server prints. Server collects output lines in the background
 * into a shared list, and Line scans that list forward only, so a test must look for lines in the
 * order the server prints them. Command types console input and waits for the server's
 * acknowledgement. Dispose closes every client made through Connect and kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The server binds the fixed port 1337: one server process at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melbevio.Tests
{
    // The game client's side: ASCII packets padded with NUL bytes.
    class Client
    {
        /// <summary>
        /// A failed connect replaces this with a fresh instance. Tests also use it directly to
        /// write raw bytes or to close the socket.
        /// </summary>
        public TcpClient tcp = new TcpClient();

        public Client()
        {
            // The server may not be listening yet when the first client connects, so this retries
            // every 200 ms for up to 60 seconds and then rethrows the last SocketException.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (true)
            {
                try
                {
                    tcp.Connect("127.0.0.1", 1337);
                    // A 60-second receive timeout makes a missing reply fail the read instead of
                    // hanging the test.
                    tcp.ReceiveTimeout = 60000;
                    return;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > deadline)
                    {
                        throw;
                    }
                    tcp = new TcpClient();
                    Thread.Sleep(200);
                }
            }
        }

        public void Send(string packet)
        {
            // Every packet goes out as exactly 512 bytes: the ASCII text followed by NUL bytes. A
            // text longer than 512 characters makes GetBytes throw rather than being cut.
            byte[] padded = new byte[512];
            Encoding.ASCII.GetBytes(packet, 0, packet.Length, padded, 0);
            tcp.GetStream().Write(padded, 0, padded.Length);
        }

        public string Ask(string packet)
        {
            Send(packet);
            return Receive();
        }

        public string Receive()
        {
            byte[] reply = new byte[4096];
            // The reply is whatever arrives in this single read, up to 4096 bytes. A 0-byte read,
            // as when the server has closed the socket, gives the empty string.
            int length = tcp.GetStream().Read(reply, 0, reply.Length);
            return Encoding.ASCII.GetString(reply, 0, length);
        }
    }

    // TcpListnerServer.exe under mono, as its users start it; stopped by its own process id.
    class Server : IDisposable
    {
        Process process;
        /// <summary>
        /// Output lines in arrival order. The list also serves as the lock and monitor that the
        /// output handler pulses and Line waits on.
        /// </summary>
        List<string> lines = new List<string>();
        List<Client> clients = new List<Client>();
        /// <summary>
        /// Index of the first line Line has not yet passed. It only moves forward, so each line is
        /// returned at most once.
        /// </summary>
        int taken = 0;

        public Server()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "TcpListnerServer.exe");
            // The executable is looked up in the test output directory, beside the test assembly.
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            // Standard input is redirected so that Command can type console commands into the
            // server.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                lock (lines)
                {
                    // Null Data marks the end of output and is not stored. Waiters are still woken
                    // so they can re-check their deadline.
                    if (e.Data != null)
                    {
                        lines.Add(e.Data);
                    }
                    Monitor.PulseAll(lines);
                }
            };
            // The handler is attached before reading starts, so the first lines are not missed.
            process.BeginOutputReadLine();
        }

        public Client Connect()
        {
            // The constructor blocks until connected. Registering the client lets Dispose close
            // it.
            Client client = new Client();
            clients.Add(client);
            return client;
        }

        // The next line, after those already taken, that holds the text ("" takes the next line).
        public string Line(string text)
        {
            DateTime deadline = DateTime.Now.AddSeconds(60);
            lock (lines)
            {
                while (true)
                {
                    for (int i = taken; i < lines.Count; i++)
                    {
                        if (lines[i].Contains(text))
                        {
                            taken = i + 1;
                            return lines[i];
                        }
                    }
                    if (DateTime.Now > deadline)
                    {
                        throw new TimeoutException("No line with \"" + text + "\" in:\n" + string.Join("\n", lines));
                    }
                    // Wait releases the lock so the handler can add lines. The one-second cap
                    // keeps the deadline checked even when no pulse comes.
                    Monitor.Wait(lines, 1000);
                }
            }
        }

        public void Command(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            // This also moves taken past the acknowledgement, so later Line calls search only what
            // follows it.
            Line("Handling input...");
        }

        public void Dispose()
        {
            // Sockets are closed first, then the process is killed and awaited, so it has exited
            // before the next test starts another server on the same port.
            foreach (Client client in clients)
            {
                client.tcp.Close();
            }
            process.Kill();
            process.WaitForExit();
        }
    }

    public class ServerTests
    {
        /// <summary>
        /// Judging by the playerinfo test, the three numbers after the name are X, Y and Z, and the
        /// fifth and sixth are health and mana.
        /// </summary>
        const string Alice = "CREATEPLAYER alice 1.5 2 3 0 100 50 10 20 1 0 0 500 1 2 3 4";
        const string Bob = "CREATEPLAYER bob 4 5 6 0 200 60 11 21 1 0 0 500 1 2 3 4";

        /// <summary>
        /// An empty search text matches any line, so each expected line must be exactly the next
        /// unread output line, in order.
        /// </summary>
        static void AssertLines(Server server, params string[] expected)
        {
            foreach (string line in expected)
            {
                Assert.Equal(line, server.Line(""));
            }
        }

        [Fact]
        public void StartPrintsBannerAndWaits()
        {
            using (Server server = new Server())
            {
                server.Line("Code by Jonas");
                server.Line("Waiting for connections...");
                server.Connect();
                server.Line("Got Connection...");
            }
        }

        [Fact]
        public void AuthAnswersAndCountsEachClient()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Client b = server.Connect();
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));
                Assert.Equal("AUTH OK", b.Ask("AUTH bob"));
                server.Command("info");
                Assert.Equal("Authed Players: 2", server.Line("Authed Players"));
            }
        }

        [Fact]
        public void CreatePlayerNumbersAndStoresBothPlayers()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Client b = server.Connect();
                Assert.Equal("ID 1", a.Ask(Alice));
                Assert.Equal("ID 2", b.Ask(Bob));
                server.Command("playerinfo");
                // playerinfo prints the first stored player and pinfo2 the second, four lines
                // each.
                AssertLines(server, "alice", "X: 1.5 Y: 2 Z: 3", "Healthpoint: 100", "Manapoint: 50");
                server.Command("pinfo2");
                AssertLines(server, "bob", "X: 4 Y: 5 Z: 6", "Healthpoint: 200", "Manapoint: 60");
            }
        }

        [Fact]
        public void MoveSendsTheOtherPlayersStateAndKeepsHealthWhileTheOtherIsDead()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Client b = server.Connect();
                Assert.Equal("ID 1", a.Ask(Alice));
                // This is sent without reading a reply. The two log lines awaited next show the
                // server has handled this move.
                a.Send("MOVE 1 7 8 9 3500 1500 12 22 0 190 0.1 0.2 0.3 0.4 0.5 0.6 1 ");
                server.Line("Player1  Have so much health!");
                server.Line("Player1 is real source of mana!");
                // player 1 alone: no SMOVE comes before this answer
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));

                Assert.Equal("ID 2", b.Ask(Bob));
                // The expected SMOVE carries player 1's position 7 8 9, and its six decimals have
                // the second and third swapped: 0.1 0.2 0.3 becomes 0.1 0.3 0.2.
                Assert.Equal("SMOVE 7 8 9 170 1500 12 22 150 0.1 0.3 0.2 0.4 0.5 0.6 1 ", b.Ask("MOVE 2 4 5 6 150 60 11 21 26 170 1 2 3 4 5 6 1 "));
                // player 2 is dead (26): player 1's own health, 99, is not taken
                Assert.Equal("SMOVE 4 5 6 140 60 11 21 170 1 3 2 4 5 6 1 ", a.Ask("MOVE 1 7 8 9 99 40 12 22 0 140 0.1 0.2 0.3 0.4 0.5 0.6 1 "));
            }
        }

        [Fact]
        public void PacketsAreLoggedWithoutTheirPadding()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));
                // Logged text ends with the packet alone, padding removed. Packetlength counts the
                // 10 characters of "AUTH alice", not the 512 bytes sent.
                Assert.EndsWith("AuthChallenge: AUTH alice", server.Line("AuthChallenge: "));
                Assert.Equal("Packetlength: 10", server.Line("Packetlength: "));
                Assert.Equal("ID 1", a.Ask(Alice));
                Assert.EndsWith("Got data: " + Alice, server.Line("Got data: "));
                Assert.Equal("Packetlength: " + Alice.Length, server.Line("Packetlength: "));
                // a shorter packet without padding: nothing of the earlier one is left in it
                a.tcp.GetStream().Write(Encoding.ASCII.GetBytes("AUTH bob"), 0, 8);
                // Receive is called directly because this raw write bypassed Ask.
                Assert.Equal("AUTH OK", a.Receive());
                Assert.EndsWith("AuthChallenge: AUTH bob", server.Line("AuthChallenge: "));
            }
        }

        [Fact]
        public void MalformedPacketEndsOnlyThatClient()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                a.Send("MOVE 1 abc");
                // Line uses Contains, so the caret is matched as a literal character.
                server.Line("^ERROR: handlecommunication() exception!");
                // No pending bytes and a 0-byte read together show the server closed this
                // connection without replying.
                Assert.Equal(0, a.tcp.Available);
                Assert.Equal("", a.Receive());
                // A new client is still served, so the exception ended only the first client's
                // handling.
                Client b = server.Connect();
                Assert.Equal("AUTH OK", b.Ask("AUTH bob"));
            }
        }

        [Fact]
        public void ClosedClientIsNotHandledAgain()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));
                Assert.Equal("ID 1", a.Ask(Alice));
                a.tcp.Close();
                Client b = server.Connect();
                Assert.Equal("AUTH OK", b.Ask("AUTH bob"));
                Assert.Equal("ID 2", b.Ask(Bob));
                server.Command("info");
                // The count stays 2 after the first client closed, so its earlier authentication
                // is still counted.
                Assert.Equal("Authed Players: 2", server.Line("Authed Players"));
            }
        }

        [Fact]
        public void KickallResetsCountAndNumbering()
        {
            using (Server server = new Server())
            {
                Client a = server.Connect();
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));
                Assert.Equal("ID 1", a.Ask(Alice));
                server.Command("kickall");
                server.Line("Kicking...");
                server.Command("info");
                Assert.Equal("Authed Players: 0", server.Line("Authed Players"));
                // The same connection is still answered after kickall, and numbering restarts, so
                // Bob gets ID 1.
                Assert.Equal("ID 1", a.Ask(Bob));
            }
        }

        [Fact]
        public void SendtestReachesTheLastClientAndTheConsoleGoesOn()
        {
            using (Server server = new Server())
            {
                // no client yet: the console goes on
                server.Command("sendtest");
                Client a = server.Connect();
                Assert.Equal("AUTH OK", a.Ask("AUTH alice"));
                Client b = server.Connect();
                Assert.Equal("AUTH OK", b.Ask("AUTH bob"));
                server.Command("sendtest");
                // Only b, the client that connected last, is expected to receive TEST.
                Assert.Equal("TEST", b.Receive());
                server.Command("info");
                Assert.Equal("Authed Players: 2", server.Line("Authed Players"));
            }
        }

        [Fact]
        public void TextCommandsAndUnknownLines()
        {
            using (Server server = new Server())
            {
                server.Command("help");
                // Only the first line of help is checked. The rest of its output is skipped by
                // later searches.
                AssertLines(server, "Commands/Komendy:");
                server.Command("about");
                server.Line("Originally by Rolf");
                server.Command("x-laws");
                server.Line("Our destiny is defeat Hao.");
                server.Command("type_size");
                // Each line must follow the previous one directly, since AssertLines takes the
                // next unread line each time.
                AssertLines(server, "Int - 4", "Short int - 2", "Byte - 1");
                server.Command("sponsors");
                AssertLines(server, "Sponsored by Fabrikam!");
                server.Command("roflcopter");
                AssertLines(server, "  ROFL:ROFL:LOL:ROFL:ROFL");
                server.Command("no-such-command");
                // Any unknown command gets this single reply line.
                AssertLines(server, "Command not found...");
            }
        }
    }
}
