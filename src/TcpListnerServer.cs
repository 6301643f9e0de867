/*
 * A two-player game server that talks plain ASCII over TCP. The main thread accepts connections
 * and starts one thread per client, while a background thread reads console commands. Each client
 * thread reads raw packets, strips the trailing null padding and acts on keywords: AUTH gets a
 * fixed reply and raises the player count, CREATEPLAYER fills player slot 1 or 2 and returns an
 * ID, and MOVE updates the sender's slot and replies with the other player's state. All of this
 * state sits in fields of one CFunctions instance, and every client thread and the console thread
 * read and write those fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using Microsoft.VisualBasic;

namespace melbevio
{

    /// <summary>
    /// One player's state, filled from the tokens of CREATEPLAYER and MOVE packets. Because it is a
    /// struct, the handlers update player1 and player2 field by field in place; a local copy would
    /// not change the stored slot.
    /// </summary>
    struct SPlayer
    {
        public string name;
        public float x;
        public float y;
        public float z;
        public byte bodystate;
        public int health;
        public int mana;
        public int strength;
        public int dexterity;
        public int level;
        public int guild;
        public int currentxp;
        public int nextlevelxp;
        public int PROT_EDGE;
        public int PROT_FIRE;
        public int PROT_BLUNT;
        public int PROT_MAGIC;
        public int instance;
        public int uhp;
        //new variables
        public float xrot;
        public float yrot;
        public float zrot;
        public float nxrot;
        public float nyrot;
        public float nzrot;
        public byte fight_pos;

        /// <summary>
        /// Private, so it can only be called from inside the struct. It takes the protections in
        /// EDGE, BLUNT, FIRE, MAGIC order, sets instance to 0 and uhp to 1, and zeroes the
        /// rotations and fight_pos.
        /// </summary>
        SPlayer(string name, float x, float y, float z, byte bodystate, int health, int mana, int strength, int dexterity, int level, int guild, int currentxp, int nextlevelxp, int PROT_EDGE, int PROT_BLUNT, int PROT_FIRE, int PROT_MAGIC)
        {
            this.name = name;
            this.x = x;
            this.y = y;
            this.z = z;
            this.bodystate = bodystate;
            this.health = health;
            this.mana = mana;
            this.strength = strength;
            this.dexterity = dexterity;
            this.level = level;
            this.guild = guild;
            this.currentxp = currentxp;
            this.nextlevelxp = nextlevelxp;
            this.PROT_EDGE = PROT_EDGE;
            this.PROT_BLUNT = PROT_BLUNT;
            this.PROT_FIRE = PROT_FIRE;
            this.PROT_MAGIC = PROT_MAGIC;
            instance = 0;
            uhp = 1;
            xrot = 0.0f;
            yrot = 0.0f;
            zrot = 0.0f;
            nxrot = 0.0f;
            nyrot = 0.0f;
            nzrot = 0.0f;
            fight_pos = 0;


        }
    }


    /// <summary>
    /// Holds the server state shared by all threads: both player slots, the counters, the last
    /// client stream and the handlers that use them.
    /// </summary>
    class CFunctions
    {
        /// <summary>
        /// Counts CREATEPLAYER packets since start or since the last kickall. A value of 1 selects
        /// player1 and any other value selects player2.
        /// </summary>
        public int player_instance = 0;

        //listen port for our application
        public const int listenport = 1337;

        //Create player's array (here max 2 :/)
        SPlayer player1 = new SPlayer();
        /// <summary>
        /// The second player slot. p2connected is set once it is filled and decides whether player
        /// 1 gets movement replies.
        /// </summary>
        SPlayer player2 = new SPlayer();

        //The bool to know if connect or not
        public bool p2connected = false;

        
        //Default SMSG_AUTH_OK

        public string SMSG_AUTH_OK = "AUTH OK";
        //Default SMSG_MOVE
        public string SMSG_C2_MOVE;
        /// <summary>
        /// Built when player 2 moves. It carries player 1's state back to player 2's connection.
        /// </summary>
        public string SMSG_C1_MOVE;

        //Number of connected users
        public int clientnumber = 0;

        //The user's commands handler
        public void handlecommands()
        {

            // Blocking console loop. Each line is compared exactly and case-sensitively against
            // the command words, and any exception ends the loop for good.
            try
            {

                while (true)
                {
                    string s = Console.ReadLine();
                    // Every command waits half a second before its "Handling input" line and its
                    // output.
                    Thread.Sleep(500);
                    Console.WriteLine("[GothicIIserver] Handling input...");

                    if (s == "info")
                    {
                        Console.WriteLine("Authed Players: " + clientnumber);
                    }
                    else if (s == "kickall")
                    {
                        Console.WriteLine("Kicking...");
                        // Only the counters are reset. Open connections and their threads keep
                        // running, and the next CREATEPLAYER gets ID 1 again, so it overwrites
                        // player1.
                        clientnumber = 0;
                        player_instance = 0;
                    }
                    else if (s == "sendtest")
                    {
                        try
                        {
                            // globalstream is the stream of the client that connected most
                            // recently. Before any connection it is null, the call throws, and the
                            // catch below prints the message.
                            globalstream.Write(Encoding.ASCII.GetBytes("TEST"), 0, 4);
                            Console.WriteLine("[GothicIIsever] Testpack sent!");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    else if (s == "pinfo" || s == "playerinfo")
                    {
                        Console.WriteLine(player1.name);
                        Console.WriteLine("X: " + player1.x + " Y: " + player1.y + " Z: " + player1.z);
                        Console.WriteLine("Healthpoint: " + player1.health);
                        Console.WriteLine("Manapoint: " + player1.mana);
                        Console.WriteLine("Strength/Siła: " + player1.strength);
                        Console.WriteLine("Dexterity/Zręczność: " + player1.dexterity);
                    }
                    else if (s == "pinfo2" || s == "playerinfo2")
                    {
                        Console.WriteLine(player2.name);
                        Console.WriteLine("X: " + player2.x + " Y: " + player2.y + " Z: " + player2.z);
                        Console.WriteLine("Healthpoint: " + player2.health);
                        Console.WriteLine("Manapoint: " + player2.mana);
                        Console.WriteLine("Strength/Siła: " + player2.strength);
                        Console.WriteLine("Dexterity/Zręczność: " + player2.dexterity);
                    }
                    else if (s == "about")
                    {
                        Console.WriteLine("/////////////////////////////////");
                        Console.WriteLine("////////GOTHIC2SERVER 0.2.5//////");
                        Console.WriteLine("//////    Code by Jonas    //////");
                        Console.WriteLine("///// Originally by Rolf  ///////");
                        Console.WriteLine("/////////////////////////////////");
                    }
                    else if (s == "x-laws")
                    {
                        Console.WriteLine("One order...");
                        Console.WriteLine("One target...");
                        Console.WriteLine("One destiny...");
                        Console.WriteLine("Our destiny is defeat Hao.");
                    }
                    else if (s == "type_size")
                    {
                        // Prints the fixed C# sizes 4, 2 and 1.
                        Console.WriteLine("Int - " + sizeof(int));
                        Console.WriteLine("Short int - " + sizeof(short));
                        Console.WriteLine("Byte - " + sizeof(byte));
                    }
                    else if (s == "sponsors")
                    {
                        Console.WriteLine("Sponsored by Fabrikam!");
                    }
                    else if (s == "help")
                    {
                        // Lists only some of the commands handled above.
                        Console.WriteLine("Commands/Komendy:");
                        Console.WriteLine("- about - About Program/O programie");
                        Console.WriteLine("- info - Num. of players/Liczba graczy");
                        Console.WriteLine("- playerinfo - Information about player 1/Informacje o graczu 1");
                        Console.WriteLine("- playerinfo2 - Information about player 2/Informacje o graczu 2");
                        Console.WriteLine("- kickall - Kick all players from server/Wykopanie wszystkich graczy z serwera");
                    }
                    else if (s == "roflcopter")
                    {
                        Console.WriteLine("  ROFL:ROFL:LOL:ROFL:ROFL");
                        Console.WriteLine("       ______|_____");
                        Console.WriteLine(" L    /            \\");
                        Console.WriteLine("LOL===            []\\");
                        Console.WriteLine(" L    \\______________\\");
                        Console.WriteLine("         |     |");
                        Console.WriteLine("       -------------/");

                    }
                    else
                    {
                        Console.WriteLine("Command not found...");
                    }


                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }


        }


        //Null-Byte cutter
        public string cut_nulls(string clientdata, bool cut)
        {

            // The text comes from a whole receive buffer, so it ends in '\0' padding. Index
            // logging is skipped for MOVE packets, which arrive often.
            if (!clientdata.Contains("MOVE"))
            {
                Console.WriteLine("<Nullcutter>: Nullcheck: Firstindex: " + clientdata.IndexOf(Strings.Chr(0)) + " Lastindex: " + clientdata.LastIndexOf(Strings.Chr(0)));

            }

            if (cut)
            {
                // Drops everything from the first '\0' to the end. For example, "AUTH x\0\0\0"
                // (length 9) has its first null at 6, so 9 - 6 = 3 chars are removed, leaving
                // "AUTH x". With no null at all, IndexOf gives -1 and Remove throws, which ends
                // the client thread through its catch.
                clientdata = clientdata.Remove(clientdata.IndexOf(Strings.Chr(0)), clientdata.Length - clientdata.IndexOf(Strings.Chr(0)));

                if (!clientdata.Contains("MOVE"))
                {
                    Console.WriteLine("<Nullcutter>: Successfully cutted all Null's!");
                }

                return clientdata;
            }

            return clientdata;


        }


        // handle client-connections and creating new instance
        public void handleconnections()
        {

            // Binds every local address on listenport.
            TcpListener listener = new TcpListener(listenport);
            listener.Start();
            

            try
            {
                while (true)
                {

                    // Blocks until a client connects. The TcpClient is passed as an object to
                    // handleclientcommunication on a new thread, so each client has its own read
                    // loop.
                    TcpClient currentclient = listener.AcceptTcpClient();
                    Console.WriteLine("[GohicIIServer] Got Connection...");
                    Thread clientthread = new Thread(handleclientcommunication);
                    clientthread.Start(currentclient);
                    Console.WriteLine("New ClientThread: " + clientthread.ManagedThreadId);
                }
            }
            catch (Exception ex)
            {
                // On any accept failure the listener is stopped and the method calls itself to
                // bind again. Each retry adds a stack frame.
                Console.WriteLine(ex.Message);
                listener.Stop();
                handleconnections();
            }
        }

        public IPEndPoint endpoint = null;
        /// <summary>
        /// A single field written by every client thread on each read.
        /// </summary>
        public int numberOfBytesRead = 0;
        /// <summary>
        /// Reassigned by each new client, so it always points to the latest connection.
        /// </summary>
        public Stream globalstream = null;

        /// <summary>
        /// Shared field: concurrent CREATEPLAYER packets from two clients write the same array.
        /// </summary>
        public string[] splitarray;

        //the client-communication-handler for authchallenges, update packets, new player packets
        private void handleclientcommunication(object client)
        {


            // The parameter is object to fit the thread start delegate; handleconnections always
            // passes a TcpClient.
            TcpClient currentclient = (TcpClient)client;


            Stream netstream = currentclient.GetStream();
            globalstream = netstream;
            // Sized to the socket's receive buffer. TCP gives no message boundaries, so one read
            // may hold part of a packet or more than one packet.
            byte[] buffer = new byte[currentclient.ReceiveBufferSize];

            try
            {
                while (true)
                {
                    // A read of 0 means the peer closed the connection. The loop ends and the
                    // client is closed below.
                    if ((numberOfBytesRead = netstream.Read(buffer, 0, currentclient.ReceiveBufferSize)) == 0)
                    {
                        break;
                    }

                    // The whole buffer is decoded, not just the numberOfBytesRead bytes. Clearing
                    // it right after means the bytes past a short packet are zeros, not leftovers
                    // from a longer earlier one, and cut_nulls then removes them.
                    string data = Encoding.ASCII.GetString(buffer);
                    Array.Clear(buffer, 0, buffer.Length);

                    // Checked before anything else, so any packet that contains "AUTH" anywhere is
                    // treated as an auth challenge.
                    if (data.Contains("AUTH"))
                    {
                        data = cut_nulls(data, true);
                        Console.WriteLine("[GothicIIserver] AuthChallenge: " + data);
                        Console.WriteLine("Packetlength: " + data.Length);
                        byte[] authokstream = Encoding.ASCII.GetBytes(SMSG_AUTH_OK);
                        // Sends the 7-byte "AUTH OK"; clientnumber counts successful auths and is
                        // never lowered on disconnect.
                        netstream.Write(authokstream, 0, authokstream.Length);

                        Console.WriteLine("[GothicIIserver] Sent SMSG_AUTH_OK... Length: " + authokstream.Length);
                        clientnumber += 1;
                    }
                    else
                    {
                        // From here on data has no padding, so Split(' ') gives clean tokens.
                        data = cut_nulls(data, true);

                        if (!data.Contains("MOVE"))
                        {
                            Console.WriteLine("[GothicIIserver] Got data: " + data);
                            Console.WriteLine("Packetlength: " + data.Length);
                           
                        }



                        // Expected layout: token 0 is the keyword, 1 the name, 2–4 x y z, 5
                        // bodystate, then 6–17 health, mana, strength, dexterity, level, guild,
                        // currentxp, nextlevelxp, EDGE, BLUNT, FIRE, MAGIC. Fewer than 18 tokens
                        // or a token that does not parse throws and ends this client thread
                        // through the outer catch.
                        if (data.Contains("CREATEPLAYER"))
                        {
                            splitarray = data.Split(' ');
                            Console.WriteLine("[GothicIIserver] Creating new player...");
                            // Raised before it is assigned, so the first create gets 1 (player1),
                            // the second gets 2 (player2), and a third gets 3 and overwrites
                            // player2.
                            player_instance += 1;
                            SPlayer newplayer = new SPlayer();
                            newplayer.name = splitarray[1].ToString();
                            // float.Parse uses the current culture, so the decimal separator the
                            // client sends must match the server's locale.
                            newplayer.x = float.Parse(splitarray[2].ToString());
                            newplayer.y = float.Parse(splitarray[3].ToString());
                            newplayer.z = float.Parse(splitarray[4].ToString());
                            newplayer.bodystate = byte.Parse(splitarray[5].ToString());
                            newplayer.health = Int32.Parse(splitarray[6].ToString());
                            newplayer.mana = Int32.Parse(splitarray[7].ToString());
                            newplayer.strength = Int32.Parse(splitarray[8].ToString());
                            newplayer.dexterity = Int32.Parse(splitarray[9].ToString());
                            newplayer.level = Int32.Parse(splitarray[10].ToString());
                            newplayer.guild = Int32.Parse(splitarray[11].ToString());
                            newplayer.currentxp = Int32.Parse(splitarray[12].ToString());
                            newplayer.nextlevelxp = Int32.Parse(splitarray[13].ToString());
                            newplayer.PROT_EDGE = Int32.Parse(splitarray[14].ToString());
                            newplayer.PROT_BLUNT = Int32.Parse(splitarray[15].ToString());
                            newplayer.PROT_FIRE = Int32.Parse(splitarray[16].ToString());
                            newplayer.PROT_MAGIC = Int32.Parse(splitarray[17].ToString());
                            newplayer.instance = player_instance;
                            // uhp keeps the starting health. The bodystate parsed above is then
                            // overwritten with 0.
                            newplayer.uhp = newplayer.health;
                            newplayer.bodystate = 0;

                            if (player_instance == 1)
                            {
                                player1 = newplayer;
                            }
                            else
                            {
                                player2 = newplayer;
                                p2connected = true;
                            }
                            Console.WriteLine("@ Position: " + newplayer.x + " " + newplayer.y + " " + newplayer.z);

                            // Replies "ID n" on the creating client's stream. For ASCII, the
                            // string Length equals the byte count.
                            netstream.Write(Encoding.ASCII.GetBytes("ID " + newplayer.instance), 0, ("ID " + newplayer.instance).Length);

                            Console.WriteLine("Gave player id.... --> " + newplayer.instance);
                        }
                        else if (data.Contains("MOVE"))
                        {
                            // Layout: 1 instance, 2–4 position, 5 sender's health, 6 mana, 7
                            // strength, 8 dexterity, 9 bodystate, 10 the other player's health,
                            // 11–16 rotations, 17 fight_pos. An instance other than 1 or 2 changes
                            // nothing and sends no reply.
                            string[] updatepacket = data.Split(' ');


                            if (Int32.Parse(updatepacket[1].ToString()) == 1)
                            {
                                //instance 1

                                player1.x = float.Parse(updatepacket[2].ToString());
                                player1.y = float.Parse(updatepacket[3].ToString());
                                player1.z = float.Parse(updatepacket[4].ToString());

                                // Player 1's own health from token 5 is stored only while player
                                // 2's bodystate is not 26.
                                switch (player2.bodystate)
                                {
                                    case 26:  //0x1A = 26 = #define BS_DEAD 0x1A
                                        break;
                                    default:
                                        player1.health = Int32.Parse(updatepacket[5].ToString());
                                        break;
                                }

                                player1.mana = Int32.Parse(updatepacket[6].ToString());
                                player1.strength = Int32.Parse(updatepacket[7].ToString());
                                player1.dexterity = Int32.Parse(updatepacket[8].ToString());
                                player1.bodystate = byte.Parse(updatepacket[9].ToString());
                                // Token 10 always overwrites player 2's health, so each client
                                // reports the health it sees for its opponent.
                                player2.health = Int32.Parse(updatepacket[10].ToString());

                                player1.xrot = float.Parse(updatepacket[11].ToString());
                                player1.zrot = float.Parse(updatepacket[12].ToString());
                                player1.yrot = float.Parse(updatepacket[13].ToString());
                                player1.nxrot = float.Parse(updatepacket[14].ToString());
                                player1.nyrot = float.Parse(updatepacket[15].ToString());
                                player1.nzrot = float.Parse(updatepacket[16].ToString());

                                player1.fight_pos = byte.Parse(updatepacket[17].ToString());
                                //challenge
                                if (Int32.Parse(updatepacket[5].ToString()) > 3000)
                                {
                                    Console.WriteLine("WTF? Player1  Have so much health!");
                                    Console.WriteLine("Packet: " + data);
                                }
                                if (Int32.Parse(updatepacket[6].ToString()) > 1000)
                                {
                                    Console.WriteLine("Wow! Player1 is real source of mana!");
                                }


                                // Player 1 gets no reply until a second CREATEPLAYER has filled
                                // player2.
                                if (p2connected)
                                {
                                    // Reply layout: the other player's position, health, mana,
                                    // strength and dexterity, then the receiver's own health as
                                    // the server holds it, then rotations in x, y, z order,
                                    // fight_pos, and a trailing space.
                                    SMSG_C2_MOVE = "SMOVE " + player2.x + " " + player2.y + " " + player2.z + " " + player2.health + " " + player2.mana + " " + player2.strength + " " + player2.dexterity + " " + player1.health + " " + player2.xrot + " " + player2.yrot + " " + player2.zrot + " " + player2.nxrot + " " + player2.nyrot + " " + player2.nzrot + " " + player2.fight_pos + " ";
                                    // Written to the sender's own stream, so each client learns
                                    // the other's state only in answer to its own MOVE.
                                    netstream.Write(Encoding.ASCII.GetBytes(SMSG_C2_MOVE), 0, SMSG_C2_MOVE.Length);

                                }

                            }

                            else if (Int32.Parse(updatepacket[1].ToString()) == 2)
                            {
                                //instance 2

                                player2.x = float.Parse(updatepacket[2].ToString());
                                player2.y = float.Parse(updatepacket[3].ToString());
                                player2.z = float.Parse(updatepacket[4].ToString());

                                // Mirror of the instance 1 branch: player 2's health is taken only
                                // while player 1's bodystate is not 26.
                                switch (player1.bodystate)
                                {
                                    case 26:  //0x1A = 26 = #define BS_DEAD 0x1A
                                        break;
                                    default:
                                        player2.health = Int32.Parse(updatepacket[5].ToString());
                                        break;
                                }


                                player2.mana = Int32.Parse(updatepacket[6].ToString());
                                player2.strength = Int32.Parse(updatepacket[7].ToString());
                                player2.dexterity = Int32.Parse(updatepacket[8].ToString());
                                player2.bodystate = byte.Parse(updatepacket[9].ToString());
                                // Player 2's packet sets player 1's health here, whatever player
                                // 1's bodystate is.
                                player1.health = Int32.Parse(updatepacket[10].ToString());

                                player2.xrot = float.Parse(updatepacket[11].ToString());
                                player2.zrot = float.Parse(updatepacket[12].ToString());
                                player2.yrot = float.Parse(updatepacket[13].ToString());
                                player2.nxrot = float.Parse(updatepacket[14].ToString());
                                player2.nyrot = float.Parse(updatepacket[15].ToString());
                                player2.nzrot = float.Parse(updatepacket[16].ToString());
                                player2.fight_pos = byte.Parse(updatepacket[17].ToString());
                                //challenge
                                if (Int32.Parse(updatepacket[5].ToString()) > 3000)
                                {
                                    Console.WriteLine("WTF? Player2  Have so much health!");
                                    Console.WriteLine("Packet: " + data);
                                }
                                if (Int32.Parse(updatepacket[6].ToString()) > 1000)
                                {
                                    Console.WriteLine("Wow! Player2 is real source of mana!");
                                }

                                // Sent without a p2connected check. Reaching instance 2 needs two
                                // creates, so player1 has been filled by then.
                                SMSG_C1_MOVE = "SMOVE " + player1.x + " " + player1.y + " " + player1.z + " " + player1.health + " " + player1.mana + " " + player1.strength + " " + player1.dexterity + " " + player2.health + " " + player1.xrot + " " + player1.yrot + " " + player1.zrot + " " + player1.nxrot + " " + player1.nyrot + " " + player1.nzrot + " " + player1.fight_pos + " ";
                                netstream.Write(Encoding.ASCII.GetBytes(SMSG_C1_MOVE), 0, SMSG_C1_MOVE.Length);
                            }

                        }

                    }

                }

                // Reached only after the peer disconnects. The player slots and counters keep
                // their last values.
                currentclient.Close();
            }

            catch (Exception ex)
            {
                // Any parse, read or write failure for this client ends up here. The connection is
                // closed and the thread id is logged.
                Console.WriteLine(ex.Message);
                currentclient.Close();
                Console.WriteLine("^ERROR: handlecommunication() exception! Thread [" + Thread.CurrentThread.ManagedThreadId + "] aborted.");
                Thread.CurrentThread.Abort();
                handleconnections();
            }
        }
    }

    /// <summary>
    /// Entry point: prints a banner, starts the console command thread, then runs the accept loop
    /// on the main thread.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {

            CFunctions functions = new CFunctions();

            Console.WriteLine("/////////////////////////////////");
            Console.WriteLine("////////GOTHIC2SERVER 0.2.5//////");
            Console.WriteLine("//////    Code by Jonas    //////");
            Console.WriteLine("///// Originally by Rolf  ///////");
            Console.WriteLine("/////////////////////////////////");

            Console.WriteLine("[GothicIIserver] Waiting for connections...");




            Thread commands = new Thread(functions.handlecommands);
            // As a background thread, the console loop blocked in ReadLine does not keep the
            // process alive once the main thread ends.
            commands.IsBackground = true;
            commands.Priority = ThreadPriority.Normal;
            commands.Start();



            // Loops forever accepting clients, so Main does not return in normal operation.
            functions.handleconnections();

        }

    }
}
