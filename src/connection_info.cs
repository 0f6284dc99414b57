/*
 * Wraps one client socket with its reader and writer, one character record and a queue of incoming
 * lines. The constructor starts a thread that reads lines from the client into the queue until the
 * connection is marked dead. Other code takes those lines out through en_or_de_queue, writes back
 * through sendto, and reads or changes the character through char_stats. Each shared piece is
 * locked on its own object, and end_self closes and clears everything, after which the object
 * cannot be used.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace csharp_mud
{
    class connection_info
    {
        private Socket this_socket;
        private NetworkStream this_socket_stream;
        private StreamReader this_socket_getfrom;
        private StreamWriter this_socket_sendto;

        private string connectionName;
        /// <summary>
        /// Volatile because the reader thread checks it in its loop while other threads set it
        /// through poll_socket or am_alive.
        /// </summary>
        private volatile bool socket_alive;
        private volatile bool in_game;
        private DateTime subtract_time;

        private character this_character;
        private text_queue queue_up_coms;

        //constructor
        public connection_info(Socket xSocket, NetworkStream xStream, StreamReader xReader, StreamWriter xWriter, string name)
        {
            this_socket = xSocket;
            this_socket_stream = xStream;
            this_socket_getfrom = xReader;
            this_socket_sendto = xWriter;

            conn_name = name;
            socket_alive = true;
            in_game = false;

            // Starts as the moment the connection object was built.
            subtract_time = DateTime.Now;

            this_character = new character();
            queue_up_coms = new text_queue();

            // The reader thread starts before the constructor returns, so the reader and queue
            // must already be assigned above it.
            Thread _queue_up = new Thread(new ThreadStart(queue_commands_up));
            _queue_up.Start();
        }

        /// <summary>
        /// Socket.Connected only reflects the last send or receive, so this is called after each
        /// write to update am_alive.
        /// </summary>
        public void poll_socket()
        {
            lock (this_socket)
            {
                if (this_socket.Connected)
                    socket_alive = true;
                else
                    socket_alive = false;
            }
        }

        /// <summary>
        /// Any flag other than 0 or 1 writes nothing. The lock keeps lines from different threads
        /// from mixing on the writer.
        /// </summary>
        public void sendto(int flag, string message)
        {
            lock (this_socket_sendto)
            {
                try
                {
                    //flag 0 sends a whole line, flag 1 sends the text as it is
                    if (flag == 0)
                    {
                        this_socket_sendto.WriteLine(message);
                        this_socket_sendto.Flush();
                        poll_socket();
                    }
                    else if (flag == 1)
                    {
                        this_socket_sendto.Write(message);
                        this_socket_sendto.Flush();
                        poll_socket();
                    }
                }
                catch (Exception error)
                {
                    // A failed write is only logged. The poll after it lets am_alive turn false,
                    // which also stops the reader thread.
                    Console.WriteLine(error.ToString());
                    poll_socket();
                }
            }
        }

        //this function allows us to poll that stream in a thread and actually
        //embrace the multi-tastkability of our designed structure.
        void queue_commands_up()
        {
            int sleep_interval = 80;
            string data_in = "";

            try
            {
                // The loop ends only when socket_alive turns false or a read throws, for example
                // after end_self closes the reader.
                while (socket_alive)
                {
                    while (this_socket_getfrom.Peek() != -1)
                    {
                        data_in = this_socket_getfrom.ReadLine();
                        en_or_de_queue("en", data_in);
                        // Waits 80 ms after each line, so a burst of 10 lines takes about 800 ms
                        // to queue.
                        Thread.Sleep(sleep_interval);
                    }

                    // Clears the reader's internal buffer before the next wait.
                    this_socket_getfrom.DiscardBufferedData();
                    Thread.Sleep(sleep_interval);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(error.ToString());
            }
            data_in = null;
        }

        /// <summary>
        /// Closes the reader, writer, stream and socket in that order. The reader thread is not
        /// told directly and stops only as described in its loop.
        /// </summary>
        public void end_self()
        {
            this_socket_getfrom.Close();
            this_socket_sendto.Close();
            this_socket_stream.Close();

            //this will mean closing a connection and freeing a connection.
            this_socket.Close();

            //we've got to upkeep this
            connectionName = null;

            // After this the queue and the fields are null, so a later en_or_de_queue or sendto
            // throws instead of working.
            queue_up_coms.end_self();
            queue_up_coms = null;
            //we have to set the streams to none
            this_socket_getfrom = null;
            this_socket_sendto = null;
            this_socket_stream = null;

            //make the socket null
            this_socket = null;
        }

        //"en" queues the data, "de" takes the next command off the queue.
        public object en_or_de_queue(string flag, string q_data)
        {
            // This lock and the text_queue's own lock keep enqueuing by the reader thread and
            // dequeuing by other threads from interleaving.
            lock (queue_up_coms)
            {
                if (flag == "en")
                {
                    queue_up_coms.Enqueue(q_data);
                    return null;
                }
                else if (flag == "de")
                {
                    // Gives null when the queue is empty, so callers can poll without blocking.
                    return queue_up_coms.Dequeue();
                }
                else return null;
            }
        }

        /// <summary>
        /// Chooses an action by flag. Getters return the value; setters and unknown flags return
        /// null. A change_obj of the wrong type throws on the cast.
        /// </summary>
        public object char_stats(string flag, object change_obj)
        {
            lock (this_character)
            {
                if (flag == "set_name")
                {
                    this_character.name = (string)change_obj;
                }
                else if (flag == "get_name")
                {
                    return this_character.name;
                }
                else if (flag == "set_password")
                {
                    this_character.password = (string)change_obj;
                }
                else if (flag == "get_password")
                {
                    return this_character.password;
                }
                else if (flag == "set_file")
                {
                    // Replaces the whole character, so later calls lock and change the new object.
                    this_character = (character)change_obj;
                }
                else if (flag == "get_file")
                {
                    return this_character;
                }
                else if (flag == "set_color")
                {
                    // Ignores change_obj and flips the current setting. Starting from the default
                    // of off, the first call turns color on and returns the matching message.
                    this_character.is_color_on = !this_character.is_color_on;
                    if (this_character.is_color_on) return "Ok, you have turned color on.";
                    else return "Ok, you have turned color off.";
                }
                else if (flag == "get_color")
                {
                    return this_character.is_color_on;
                }
                else if (flag == "set_gossip")
                {
                    this_character.is_gossip_on = !this_character.is_gossip_on;
                    if (this_character.is_gossip_on) return "Ok, you are now listening to gossip.";
                    else return "Ok, you don't want to hear any gossip.";
                }
                else if (flag == "get_gossip")
                {
                    return this_character.is_gossip_on;
                }
                else if (flag == "set_born")
                {
                    this_character.born_on = (DateTime)change_obj;
                }
                else if (flag == "get_born")
                {
                    return this_character.born_on;
                }
                else if (flag == "add_timespan")
                {
                    // Adds to the running total: a total of 1 h plus a span of 30 min gives 1 h 30
                    // min.
                    this_character.total_time += (TimeSpan)change_obj;
                }
                else if (flag == "get_timespan")
                {
                    return this_character.total_time;
                }
                else if (flag == "set_login_time")
                {
                    this_character.logged_on_at = (DateTime)change_obj;
                }
                else if (flag == "get_login_time")
                {
                    return this_character.logged_on_at;
                }
            }

            return null;
        }

        public bool am_alive
        {
            get { return socket_alive; }
            // Setting this to false also stops the reader thread at its next check.
            set { socket_alive = value; }
        }

        public bool logged_in
        {
            get { return in_game; }
            // Starts false and is changed only through this property.
            set { in_game = value; }
        }

        //get and set string
        public string conn_name
        {
            get { return connectionName; }
            set { connectionName = value; }
        }

        public text_queue conn_command_queue
        {
            get { return queue_up_coms; }
        }

        public character player
        {
            get { return this_character; }
        }

        public DateTime sub_time
        {
            get { return subtract_time; }
            set { subtract_time = value; }
        }
    }
}
