/*
 * Runs a small text game server over TCP. A background thread accepts sockets and wraps each one
 * in a connection_info keyed by a temporary GUID. It then starts one thread per player, which
 * first runs do_login and then polls for queued input lines every 100 ms. Each input line is
 * normalized, dispatched on its first letter and matched against command words by prefix, so
 * abbreviations like "go" reach gossip. All threads share the all_sockets_list registry, reached
 * through the locked all_Sockets, and the help_contents table, mainly reached through
 * get_or_set_help; help is loaded from a plain-text file at construction and characters are stored
 * as BinaryFormatter files under characters_path.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace csharp_mud {
    class main_mud {
        /// <summary>
        /// ANSI color escape sequences; tell, gossip and shout wrap a message in one of these only
        /// for receivers whose color setting is on, always followed by color_reset.
        /// </summary>
        private static string
            color_red = "\x1b[31;m",
            color_green = "\x1b[32;m",
            color_yellow = "\x1b[33;m",
            color_blue = "\x1b[34;m",
            color_magenta = "\x1b[35;m",
            color_cyan = "\x1b[36;m",
            color_white = "\x1b[37;m",
            color_b_red = "\x1b[31;1;m",
            color_b_green = "\x1b[32;1;m",
            color_b_yellow = "\x1b[33;1;m",
            color_b_blue = "\x1b[34;1;m",
            color_b_magenta = "\x1b[35;1;m",
            color_b_cyan = "\x1b[36;1;m",
            color_b_white = "\x1b[37;1;m";
        /// <summary>
        /// Per-instance escape codes; color_reset closes every colored message that the broadcast
        /// code sends.
        /// </summary>
        private string 
            color_temp = color_b_red,
            color_temp2 = color_red,
            color_reset = "\x1b[0;m",
            color_bright = "\x1b[1;m",
            color_dim = "\x1b[2;m";
        /// <summary>
        /// One of these is picked at random for each 30-second idle warning in
        /// put_connection_ingame, sent just before the numbered warning line.
        /// </summary>
        private string[] thirty_sec_idle_messages = 
            new string[]{ "You still there, or what?", 
                          "What the fudge are you doin?",
                          "You've just been standing there for thirty seconds, do something!"};
        /// <summary>
        /// Registry of connections, keyed by a GUID string until login succeeds and by the
        /// lowercase player name afterwards; all_Sockets locks on this object for every operation
        /// it performs.
        /// </summary>
        private SortedList<string, connection_info> all_sockets_list;
        /// <summary>
        /// Maps a help topic to its body text; the "topics" key holds a generated index that is
        /// rebuilt rather than saved.
        /// </summary>
        private SortedList<string, string> help_contents;
        /// <summary>
        /// These stream fields hold only the most recently accepted socket; each set is handed into
        /// a connection_info and then overwritten on the next accept.
        /// </summary>
        private TcpListener socket_listener;
        private Socket the_socket;
        private NetworkStream socket_stream;
        private StreamReader socket_getfrom;
        private StreamWriter socket_sendto;
        /// <summary>
        /// max_connections caps concurrent players; connection_count is raised by the accept thread
        /// and lowered when a player thread finishes.
        /// </summary>
        private int  max_connections = 4,
                     connection_count = 0,
                     run_on_port = 4000;
        /// <summary>
        /// Characters are stored as characters_path/&lt;first letter&gt;/&lt;lowercase
        /// name&gt;.cha, e.g. ./characters/b/bob.cha.
        /// </summary>
        private string characters_path = "./characters",
                       help_file = "./help.txt";
        private bool acceptingConnections = true;

        /// <summary>
        /// Help is loaded before the accept thread starts, so the first player already sees a full
        /// topic list; if the help file is missing, the StreamReader constructor throws and no
        /// listener is ever started.
        /// </summary>
        public main_mud(){
            all_sockets_list = new SortedList<string, connection_info>();
            help_contents = new SortedList<string, string>();
            load_help_file(help_file);
            Thread acceptConn = new Thread(this.accept_connections);
            acceptConn.Start();
        }
        /// <summary>
        /// Loops while acceptingConnections is true, taking one client per pass; any exception is
        /// printed and the loop simply tries again.
        /// </summary>
        public void accept_connections(){
            while(acceptingConnections){
                try{
                    // A fresh listener is started for each accept and stopped right after, so the
                    // port is only listening while waiting for the next client.
                    socket_listener = new TcpListener( IPAddress.Any, run_on_port);
                    socket_listener.Start();
                    the_socket = socket_listener.AcceptSocket();
                    socket_listener.Stop();
                    socket_listener = null;
                    socket_stream = new NetworkStream(the_socket);
                    socket_getfrom = new StreamReader(socket_stream);
                    socket_sendto = new StreamWriter(socket_stream);

                    // Under the limit, the socket is registered under a random GUID key, because
                    // the player name is not known until do_login re-keys the entry.
                    if(connection_count < max_connections){
                        connection_count++;
                        string temp_conn_name = System.Guid.NewGuid().ToString();
                        connection_info temp_conn_info = new connection_info( the_socket, socket_stream,
                                                                              socket_getfrom, socket_sendto, 
                                                                              temp_conn_name);
                        all_Sockets("add", temp_conn_name, temp_conn_info, null);
                        // Each accepted player gets its own thread, passed the connection_info as
                        // the thread argument.
                        Thread conn_one = new Thread(this.put_connection_ingame);
                        conn_one.Start(temp_conn_info);
                    }
                    else{
                        // Over the limit, the refusal is flushed and given 20 ms to go out before
                        // the streams and socket are closed and the shared fields cleared.
                        socket_sendto.WriteLine("Sorry, the game is full, try again later");
                        socket_sendto.Flush();
                        Thread.Sleep(20);
                        socket_stream.Close();
                        socket_getfrom.Close();
                        socket_sendto.Close();
                        the_socket.Close();
                        socket_stream = null;
                        socket_getfrom = null;
                        socket_sendto = null;
                        the_socket = null;
                    }
            
                }
                catch(Exception e){
                    Console.WriteLine(e.ToString());
                }
            }
        }
        /// <summary>
        /// Per-player thread body: it runs login, then loops every 100 ms taking one queued input
        /// line, dispatching it and tracking idleness until am_alive turns false. At that point the
        /// connection is unregistered and closed. If login failed, am_alive is already false, so
        /// the loop is skipped and control goes straight to cleanup.
        /// </summary>
        public void put_connection_ingame(object _connected){
            connection_info temp_connection = (connection_info)_connected;
            do_login(temp_connection);
            string first_command = "";
            // timer_count counts consecutive 100 ms ticks without input, and think_count counts
            // the idle warnings sent. collecting, topic and subject form this player's in-progress
            // helpcreate draft and live only in this thread.
            int timer_count = 0, think_count = 0;
            bool collecting = false;
            string topic = "", subject = "";
    

            // Each tick adds the time since sub_time and then resets sub_time, so each interval is
            // counted exactly once in the character's total play time.
            temp_connection.sub_time = DateTime.Now;
            while(temp_connection.am_alive){
                TimeSpan time_passed = ( DateTime.Now - temp_connection.sub_time );
                temp_connection.char_stats("add_timespan", time_passed);
                temp_connection.sub_time = DateTime.Now;
                Thread.Sleep(100);
                // A null result means no line was waiting; an empty string is a blank line, which
                // still resets the idle counters below.
                first_command = (string)temp_connection.en_or_de_queue("de", null);
                if( first_command != null ){
                  if( first_command != "" ){
                    // Runs of spaces are collapsed and leading spaces stripped so that Split(' ')
                    // gives one token per word; e.g. "  tell   bob hi" becomes "tell bob hi". A
                    // trailing space still leaves an empty last token.
                    while(first_command.IndexOf("  ") >= 0){
                        first_command = first_command.Replace("  ", " ");
                    }
                    while(first_command.IndexOf(" ") == 0){
                        first_command = first_command.Remove(0,1);
                    }
                    string[] commands = first_command.Split(' ');
                    if( commands[0] != "" ){
                        // Dispatch uses the first character as typed, so only a command starting
                        // with a lowercase letter reaches a case; the word match inside each case
                        // lowercases the whole word.
                        string firstChar = commands[0].Substring(0,1);
                        // Set by any case that recognizes the word; if it stays false, a random
                        // confused reply is sent.
                        bool command_leg = false;
                        switch(firstChar){
                            case "a":{

                            }break;
                            case "b":{

                            }break;
                            case "c":{
                                // Prefix match: the typed word must be no longer than the command
                                // word and equal to its start, so "c", "co" and "color" all match.
                                if( (commands[0].Length <= "color".Length) &&
                                    (commands[0].ToLower() == "color".Substring(0,commands[0].Length) ) ){
                                    // The reply text comes from char_stats, which flips the
                                    // player's color setting.
                                    temp_connection.sendto(0, 
                                                (string)temp_connection.char_stats("set_color", null) );
                                    command_leg = true;
                                }
                            }break;
                            case "d":{

                            }break;
                            case "e":{

                            }break;
                            case "f":{

                            }break;
                            case "g":{
                                // With text after the word, it broadcasts gossip; with the word
                                // alone, it toggles the player's gossip channel.
                                if( (commands[0].Length <= "gossip".Length) &&
                                    (commands[0].ToLower() == "gossip".Substring(0,commands[0].Length) ) ){
                                    if( commands.Length > 1 ){
                                        if( (bool)temp_connection.char_stats("get_gossip", null) ){
                                            // Remove strips the command word and the single space
                                            // after it, e.g. "go hello all" passes "hello all".
                                            all_Sockets("gossip", 
                                                (string)temp_connection.char_stats("get_name", null),
                                                 first_command.Remove(0, commands[0].Length + 1), null);
                                        }
                                        else{
                                            temp_connection.sendto(0, "You must be listening to gossip, to gossip.");
                                        }
                                    }
                                    else{
                                        temp_connection.sendto(0,
                                             (string)temp_connection.char_stats("set_gossip", null) );
                                    }
                                    command_leg = true;
                                }
                            }break;
                            case "h":{
                                // "help" is checked first, so "h" through "help" show help, while
                                // "helpc" or longer is needed to reach helpcreate.
                                if( (commands[0].Length <= "help".Length) &&
                                    (commands[0].ToLower() == "help".Substring(0,commands[0].Length) ) ){
                                    if( commands.Length > 1 ){
                                        // The topic is looked up exactly as typed; "help topics"
                                        // shows the generated index.
                                        temp_connection.sendto(0, 
                                                            (string)get_or_set_help("get", commands[1], null) );
                                    }
                                    else{
                                        temp_connection.sendto(0, 
                                                "Get help with what?\r\n");
                                    }
                                    command_leg = true;
                                }
                                else if( (commands[0].Length <= "helpcreate".Length) &&
                                          (commands[0].ToLower() == "helpcreate".Substring(0,commands[0].Length) ) ){
                                    if( commands.Length > 1 ){
                                        // "start" only sets collecting, so any topic or subject
                                        // already in the draft is kept.
                                        if( commands[1] == "start" ){
                                            collecting = true;
                                            temp_connection.sendto(0, "Ok.  Starting work on the help.\r\n");
                                        }
                                        else if( commands[1] == "addwork" ){
                                            if( collecting ){
                                                // A draft is committed only with a topic of at least
                                                // 3 characters and a subject of at least 4, after
                                                // which the draft is cleared and collecting ends.
                                                // The index is not rebuilt here; "helpcreate
                                                // generate" does that.
                                                if( (topic.Length >=3 ) & (subject.Length >= 4) ){
                                                    get_or_set_help("set", topic, subject);
                                                    temp_connection.sendto(0, "Ok.  " + topic + " added to the help.\r\n" );
                                                    topic = "";
                                                    subject = "";
                                                    collecting = false;
                                                }
                                                else{
                                                    temp_connection.sendto(0, "Must have a topic, and subject of at least 4 characters to add to the help.\r\n\r\n" );
                                                }
                                            }
                                            else{
                                                temp_connection.sendto(0, "Must be working on help to add a topic.\r\n" );
                                            }
                                        }
                                        else if( commands[1] == "cancel" ){
                                            topic = "";
                                            subject = "";
                                            collecting = false;
                                            temp_connection.sendto(0, "Ok.  Work cancelled.\r\n");
                                        }
                                        else if( commands[1] == "show" ){
                                            if( collecting ){
                                                string temp_show = "Topic:  " + topic + " With Subject:\r\n\r\n"
                                                    + subject + "\r\n";
                                                temp_connection.sendto(0, temp_show);
                                            }
                                            else{
                                                temp_connection.sendto(0, "Must be working on help to do that.\r\n");
                                            }
                                        }
                                        else if( commands[1] == "generate" ){
                                            // Rebuilds the "topics" index so newly added or
                                            // removed topics show up in it.
                                            get_or_set_help("generate_topics", null, null);
                                            temp_connection.sendto(0, "Ok.  Topics regenerated.\r\n\r\n");
                                        }
                                        else if( commands[1] == "remove" ){
                                            if( commands.Length > 2 ){
                                                // The key is matched exactly as typed, though the
                                                // replies show it lowercased.
                                                if( help_contents.ContainsKey(commands[2]) ){
                                                    help_contents.Remove(commands[2]);
                                                    temp_connection.sendto(0, 
                                                        "Ok.  Removed " + commands[2].ToLower() + " from help.\r\n");
                                                }
                                                else{
                                                    temp_connection.sendto(0, "Cannot remove!  Help does not contain record for "
                                                                           + commands[2].ToLower() );
                                                }
                                            }
                                            else{
                                                temp_connection.sendto(0, "Usage: helpcreate remove <topicname>.\r\n");
                                            }
                                        }
                                        else if( commands[1] == "save" ){
                                            // Writes all topics to the help file, keeping the
                                            // previous file as ./help.bak (see get_or_set_help).
                                            get_or_set_help("save", null, null);
                                            temp_connection.sendto(0, "Ok help contents saved to disk.\r\n");
                                            command_leg = true;
                                        }
                                        else if( commands[1] == "addline" ){
                                            if( commands.Length > 2 ){
                                                if( collecting )
                                                {
                                                    // "addline blanks" appends an empty line. Any other
                                                    // text is rebuilt from the tokens after "addline",
                                                    // each followed by a space, e.g. "helpcreate addline
                                                    // Hi there" adds "Hi there \n".
                                                    if (commands[2] == "blanks")
                                                    {
                                                        subject += '\n';
                                                    }
                                                    else{
                                                        string temp_line = "";
                                                        for (int i = 2; i < commands.Length; i++ )
                                                        {
                                                            temp_line += commands[i] + " ";
                                                        }
                                                        temp_line += '\n';
                                                        subject += temp_line;
                                                    }
                                                    temp_connection.sendto(0, "Ok.  Added a line to the current work.\r\n" );
                                                }
                                                else{
                                                    temp_connection.sendto(0, "You must be working on help to add a subject line.\r\n");
                                                }
                                            }
                                            else{
                                                temp_connection.sendto(0, "You must add at least one word to a line of the topics subject matter.\r\n\r\n");
                                            }
                                        }
                                        else if( commands[1] == "topic" ){
                                            // The topic is a single token of at least 3 characters
                                            // and can only be set while a draft is open.
                                            if( collecting && commands.Length > 2 && commands[2].Length > 2 ){
                                                topic = commands[2];
                                                temp_connection.sendto(0, "Help topic set to " + topic);
                                            }
                                            else{
                                                temp_connection.sendto(0, "Must be working on help, and have a topic of at least 3 characters.\r\n\r\n");
                                            }
                                        }
                                        else{
                                            temp_connection.sendto(0,
                        @"Options are... start | addwork | cancel  | show  | generate
               remove| save   | addline | topic |
");
                                        }
                                    }
                                    else{
                                        temp_connection.sendto(0, 
                        @"Options are... start | addwork | cancel  | show  | generate
               remove| save   | addline | topic |
");
                                    }
                                    // Every helpcreate form counts as a recognized command,
                                    // including the usage text.
                                    command_leg = true;
                                }
                            }break;
                            case "i":{

                            }break;
                            case "j":{

                            }break;
                            case "k":{

                            }break;
                            case "l":{
                                // Reports when a stored character last logged on by reading its
                                // saved file; a name shorter than 3 characters is refused before
                                // any path is built.
                                if( (commands[0].Length <= "last".Length) &&
                                    (commands[0].ToLower() == "last".Substring(0,commands[0].Length) ) ){
                                    if( commands.Length > 1 && commands[1].Length > 2){
                                        string temp_name = commands[1].ToLower();
                                        // Uses the same layout as saving on quit, e.g. "last BOB"
                                        // reads ./characters/b/bob.cha.
                                        string temp_path_file = characters_path + "/" + temp_name.Substring(0,1) + 
                                                    string.Format(@"/{0}.cha", temp_name);
                                        // valid_name runs before File.Exists, so a name containing
                                        // non-letters never reaches the file system.
                                        if( valid_name(temp_name) && File.Exists(temp_path_file) ){
                                            FileStream inf = new FileStream(temp_path_file, FileMode.Open, FileAccess.Read);
                                            BinaryFormatter binF = new BinaryFormatter();
                                                character temp_personality = (character)binF.Deserialize(inf);
                                            inf.Close();
                                            inf.Dispose();
                                            inf = null;
                                            binF = null;
                                            // The name is echoed with its first letter
                                            // capitalized, so "bob" becomes "Bob".
                                            temp_connection.sendto(0, temp_personality.logged_on_at.ToString() + " is the last time " 
                                                + temp_name.Substring(0, 1).ToUpper() + temp_name.Substring(1, temp_name.Length-1)
                                                + " has ventured near these parts.\r\n" );
                                            temp_personality = null;
                                        }
                                        else{
                                            temp_connection.sendto(0, temp_name.Substring(0, 1).ToUpper()
                                                                    + temp_name.Substring(1, temp_name.Length-1) 
                                                                    + " has never searched for glory.\r\n" );
                                        }
                                    }
                                    else{
                                        temp_connection.sendto(0, "Upon whom are you checking?\r\n");
                                    }
                                    command_leg = true;
                                }
                            }break;
                            case "m":{

                            }break;
                            case "n":{

                            }break;
                            case "o":{

                            }break;
                            case "p":{

                            }break;
                            case "q":{
                                // Any prefix of "quit!" lands here, but only the full
                                // five-character word saves and leaves; shorter forms get a
                                // reminder.
                                if( (commands[0].Length <= "quit!".Length) &&
                                    (commands[0].ToLower() == "quit!".Substring(0,commands[0].Length) ) ){
                                    if( commands[0].Length == 5 ){
                                        // Built from the character's stored name, lowercased,
                                        // which gives the same layout that do_login and last read
                                        // from.
                                        string temp_path_file = characters_path +"/"
                                                            +((string)temp_connection.char_stats("get_name", null)).Substring(0,1).ToLower()+
                                            string.Format(@"/{0}.cha", ((string)temp_connection.char_stats("get_name", null)).ToLower());
                                        // The first-letter directory may not exist yet for a new
                                        // character.
                                        Directory.CreateDirectory(Path.GetDirectoryName(temp_path_file));
                                        FileStream outf = new FileStream(temp_path_file, FileMode.Create, FileAccess.Write );
                                        BinaryFormatter binB = new BinaryFormatter();
                                            binB.Serialize(outf, temp_connection.char_stats("get_file", null));
                                        temp_connection.sendto(0, "\r\nYou have been saved.");
                                        outf.Close();
                                        outf.Dispose();
                                        outf = null;
                                        binB = null;
                                        temp_connection.sendto(0, "\r\nAlas, now you are gone.\r\n");
                                        // Clearing am_alive ends the main loop after this pass;
                                        // setting logged_in to false keeps broadcasts from
                                        // reaching this connection in the meantime.
                                        temp_connection.am_alive = false;
                                        temp_connection.logged_in = false;
                                    }
                                    else{
                                        temp_connection.sendto(0, "You must type 'quit!' no more, no less, to leave this realm.\r\n");
                                    }
                                    command_leg = true;
                                }
                            }break;
                            case "r":{

                            }break;
                            case "s":{
                                if( (commands[0].Length <= "shout".Length) &&
                                    (commands[0].ToLower() == "shout".Substring(0,commands[0].Length) ) ){
                                    if( commands.Length > 1 ){
                                        // Unlike gossip, shout needs no channel setting from the
                                        // sender; all_Sockets delivers it to every logged-in
                                        // player.
                                        all_Sockets("shout", 
                                                (string)temp_connection.char_stats("get_name", null),
                                                 first_command.Remove(0, commands[0].Length + 1), null);
                                    }
                                    else{
                                        temp_connection.sendto(0, "You forgot what you wanted to shout?  Try again.\r\n");
                                    }

                                    command_leg = true;
                                }
                            }break;
                            case "t":{
                                if( (commands[0].Length <= "tell".Length) &&
                                    (commands[0].ToLower() == "tell".Substring(0,commands[0].Length) ) ){
                                    // One token gives a usage hint and two tokens ask for the
                                    // message; only three or more tokens send a tell.
                                    if( commands.Length == 1 ){
                                        temp_connection.sendto(0, "Tell what to whom?" );
                                    }
                                    else if( commands.Length == 2 ){
                                        temp_connection.sendto(0, "Ok but what do you want to tell them?" );
                                    }
                                    else if( commands.Length > 2 ){
                                        // Cuts the command word, the target name and the two
                                        // spaces after them; e.g. "t bob hi there" removes 1+3+2=6
                                        // characters and leaves "hi there".
                                        string temp_tellit = first_command.Remove(0, commands[0].Length
                                                             + commands[1].Length+2);
                                        // all_Sockets returns the sender's confirmation or an
                                        // error line; the target receives its own message inside
                                        // that call.
                                        string temp_tell_to = (string)all_Sockets("tell",
                                                                 (string)temp_connection.char_stats("get_name", null),
                                                                 commands[1], temp_tellit);
                                        if( (bool)temp_connection.char_stats("get_color", null) ){
                                            temp_connection.sendto(0, color_b_green + temp_tell_to + color_reset);
                                        }
                                        else{
                                            temp_connection.sendto(0, temp_tell_to);
                                        }
                                    }
                                    command_leg = true;
                                }
                                else if( (commands[0].Length <= "time".Length) &&
                                    (commands[0].ToLower() == "time".Substring(0,commands[0].Length) ) ){
                                    // A bare "t" already matched tell above, so "ti" is the
                                    // shortest form that reaches time.
                                    DateTime now = DateTime.Now;
                                    DateTime born = (DateTime)temp_connection.char_stats("get_born", null);
                                    TimeSpan total_time = (TimeSpan)temp_connection.char_stats("get_timespan", null);
                                    // Session length is measured from the login time set in
                                    // do_login; total time is the running sum kept by
                                    // add_timespan.
                                    TimeSpan session_time = ( DateTime.Now - (DateTime)temp_connection.char_stats("get_login_time", null) );
                                    string time_report = "System time: \r\n" + now.DayOfWeek + ", " + now 
                                        + "\r\n\r\nYou were born:\r\n" + born + "\r\n\r\nTime you've been adventuring: "
                                        + "\r\nDays: " + total_time.Days + " Hours: " + total_time.Hours
                                        + " Minutes: " + total_time.Minutes + " Seconds: " + total_time.Seconds
                                        + "\r\n\r\nCurrent Session Length: \r\nDays: " + session_time.Days + " Hours: " 
                                        + session_time.Hours + " Minutes: " + session_time.Minutes
                                        + " Seconds: " + session_time.Seconds
                                        + "\r\n\r\n";
                                    temp_connection.sendto(0, time_report);
                                    command_leg = true;
                                }
                            }break;
                            case "u":{

                            }break;
                            case "v":{

                            }break;
                            case "w":{

                            }break;
                            case "x":{

                            }break;
                            case "y":{

                            }break;
                            case "z":{

                            }break;
                        }
                        if( !command_leg ){

                            string[] lines = {
            "That ain't to command I ever heard of.",
            "Whatcha talking about Willis?",
            "Huh?",
            "What was that again?"};
                            // A new Random is created for each pick.
                            Random randy = new Random();
                            temp_connection.sendto(0, lines[randy.Next(0, lines.Length)]);
                        }
                    }
                  }
                  // Any line, even a blank or unrecognized one, resets both idle counters.
                  timer_count = 0;
                  think_count = 0;
                }
                else{
                    timer_count++;
                }
                
                // At 100 ms per tick, 300 idle ticks is about 30 seconds. timer_count keeps
                // growing, so warnings come at 300, 600, 900 and so on, and the seventh, at about
                // 210 seconds, boots the player.
                if( timer_count % 300 == 0 && timer_count > 299 ){ 
                    think_count++;
                    Random randy = new Random();
                    temp_connection.sendto(0, thirty_sec_idle_messages[randy.Next(0, thirty_sec_idle_messages.Length)]);
                    if (think_count == 1)
                    {
                        temp_connection.sendto(0, "You have been idle for about 30 seconds.");
                    }
                    else if (think_count == 2)
                    {
                        temp_connection.sendto(0, "You have been afk for about 60 seconds now.");
                    }
                    else if (think_count == 3)
                    {
                        temp_connection.sendto(0, "You've been scratching your butt for a minute and a half.");
                    }
                    else if (think_count == 4)
                    {
                        temp_connection.sendto(0, "For two minutes you've been doing nothing, do something!");
                    }
                    else if (think_count == 5)
                    {
                        temp_connection.sendto(0, "It's been about 2 and a half minutes since your last entry, you have 60 seconds till boot!");
                    }
                    else if (think_count == 6)
                    {
                        temp_connection.sendto(0, "WARNING: You will be booted in 30 seconds if you are still afk.");
                    }
                    else if (think_count == 7)
                    {
                        temp_connection.sendto(0, "You are being booted, due to inactivity.  Goodbye.");
                        // The short sleep lets the goodbye go out; the next loop check then exits
                        // to cleanup.
                        Thread.Sleep(20);
                        temp_connection.am_alive = false;
                    }
                }
            }

            // Removes the registry entry under whatever key the connection currently has, the GUID
            // or the player name, then closes the connection and frees a slot for the accept
            // thread.
            temp_connection.logged_in = false;
            all_Sockets("remove", temp_connection.conn_name, null, null);
            temp_connection.end_self();
            temp_connection = null;
            connection_count--;
        }
        /// <summary>
        /// Reads a name and then a password from the connection's queue, polling every 100 ms.
        /// Failures are scored in login_attempts: a bad or blank name or a wrong password adds 2, a
        /// blank or mismatched new password adds 1, and every 200 idle polls (about 20 s) add 1.
        /// Reaching 6 clears am_alive and ends login. On success, logged_in is set and the
        /// connection is re-keyed under the lowercase name.
        /// </summary>
        public void do_login(connection_info temp_connection){
            string player_name = "", player_password = "";
            bool too_many_tries = false;
            int time_counter = 0, login_attempts = 0;
            // In this method, mode 1 is used for prompts that wait for input and mode 0 for other
            // messages.
            temp_connection.sendto(1, "\r\nName: ");
            bool name_good = false, new_person = false;
            while( !name_good && !too_many_tries ){
                player_name = (string)temp_connection.en_or_de_queue("de", null);
                if( player_name == null ){
                    time_counter++;
                }
                else if( player_name == "" ){
                    // A blank or invalid name also resets the idle count, so only quiet polls
                    // count toward the idle penalty.
                    login_attempts+=2;
                    time_counter = 0;
                    temp_connection.sendto(1, "\r\nThat cannot be your name, choose another.\r\nName: ");
                }
                else{
                    if( valid_name(player_name) ){
                        login_attempts = 0;
                        name_good = true;
                    }
                    else{
                        login_attempts+=2;
                        time_counter = 0;
                        temp_connection.sendto(1, "\r\nThat cannot be your name, choose another.\r\nName: ");
                    }
                }
                // The time_counter > 199 test keeps the starting count of zero from scoring; e.g.
                // 600 quiet polls (about 60 s) add 3 attempts.
                if( time_counter > 199 && time_counter % 200 == 0 ){
                    login_attempts++;
                }
                Thread.Sleep(100);
                // Three bad names, or six idle 20-second stretches, reach the limit of 6.
                if( login_attempts >= 6 ){
                    too_many_tries = true;
                    temp_connection.sendto(0, "\r\nYou are getting booted.");
                    Thread.Sleep(50);
                    temp_connection.am_alive = false;
                    name_good = false;
                }
                // Normalizes capitalization, e.g. "bOB" becomes "Bob"; valid_name has already
                // ensured at least 4 letters.
                if( name_good ) {
                    player_name = player_name.ToLower();
                    string tempstr = player_name.Substring(0,1);
                    player_name = player_name.Remove(0,1);
                    player_name = tempstr.ToUpper() + player_name;
                }
            }
            login_attempts = 0;
            time_counter = 0;
            if( name_good ){
                // Checks whether any registered connection already holds this player name.
                bool name_known = (bool)all_Sockets("contains", player_name.ToLower(), null, null);
                if( temp_connection.am_alive ){
                    // Re-keys the connection from its GUID to the lowercase name. SortedList.Add
                    // throws on a duplicate key, so a second login under a name already registered
                    // lands in the catch and is treated as already logged in.
                    all_Sockets("remove", temp_connection.conn_name, null, null);
                    string temp_name_stor = player_name.ToLower();
                    try{
                        all_Sockets("add", temp_name_stor, temp_connection, null);
                        temp_connection.conn_name = temp_name_stor;
                    }
                    catch(Exception){
                        name_known = true;
                    }
                }
                if( name_known ){
                    // too_many_tries also serves as the flag that skips the character and password
                    // steps below.
                    too_many_tries = true;
                    temp_connection.sendto(0, string.Format("\r\nAccess denied, {0} is already logged in", player_name));
                    temp_connection.sendto(0, "\r\nSo you are going bye bye. *wave*");
                    Thread.Sleep(50);
                    temp_connection.am_alive = false;
                }
            }
            if( !too_many_tries ){
                // An existing file means a returning player, whose stored character replaces the
                // connection's; otherwise only the name is set and a new character is made.
                string path_name = characters_path + "/" + player_name.Substring(0,1).ToLower() + 
                                    string.Format(@"/{0}.cha", player_name.ToLower());
                if( File.Exists( path_name ) ){
                    FileStream file_in = new FileStream(path_name, FileMode.Open, FileAccess.Read );
                    BinaryFormatter binF = new BinaryFormatter();
                    character personality = (character)binF.Deserialize(file_in);
                    temp_connection.char_stats("set_file", personality);
                    new_person = false;
                    file_in.Close();
                    file_in.Dispose();
                    file_in = null;
                    binF = null;
                }
                else{
                    temp_connection.char_stats("set_name", player_name);
                    new_person = true;
                }
                if( !new_person ){ //LOAD UP OLD CHARACTER
                    bool password_good = false;
                    temp_connection.sendto(1, "Password: ");
                    while( !too_many_tries && !password_good ){
                        player_password = (string)temp_connection.en_or_de_queue("de", null);
                        if( player_password == null ){
                            time_counter++;
                        }
                        else if( player_password == "" ){
                            login_attempts+=2;
                            time_counter = 0;
                            temp_connection.sendto(1, "\r\n\r\nThat cannot be your password, choose another.\r\nPassword: ");
                        }
                        else{
                            // The typed password is compared to the stored one as an exact,
                            // case-sensitive string.
                            if( player_password == (string)temp_connection.char_stats("get_password", null) ){
                                login_attempts = 0;
                                temp_connection.sendto(0, "\r\nWelcome back " +
                                        (string)temp_connection.char_stats("get_name", null) + ".\r\n");
                                password_good = true;
                                temp_connection.logged_in = true;
                                temp_connection.char_stats("set_login_time", DateTime.Now);
                            }
                            else{
                                login_attempts+=2;
                                time_counter = 0;
                                temp_connection.sendto(1, "\r\n\r\nThat is not your password, try again.\r\nPassword: ");

                            }
                        }
                        if( time_counter > 199 && time_counter % 200 == 0 ){
                            login_attempts++;
                        }
                        Thread.Sleep(100);
                        if( login_attempts >= 6 ){
                            too_many_tries = true;
                            temp_connection.sendto(0, "\r\nYou are getting booted.  Too many login attempts.");
                            Thread.Sleep(50);
                            temp_connection.am_alive = false;
                        }
                    }
                    login_attempts = 0;
                    time_counter = 0;
                }
                else if( new_person ){ //GET NEW CHARACTER PASSWORD
                    bool password_good = false;
                    // pass_state counts entries in the current round: 0 waits for the first entry,
                    // 1 waits for the confirmation, and 2 means both are in and ready to compare.
                    int pass_state = 0;
                    string choose_one = "", choose_two = "";
                    temp_connection.sendto(1, "\r\nChoose Password: ");
                    while( !too_many_tries && !password_good ){
                        player_password = (string)temp_connection.en_or_de_queue("de", null);
                        if( player_password == null ){
                            time_counter++;
                        }
                        else if( player_password == "" ){
                            // Blank entries here cost 1 attempt instead of the 2 charged elsewhere
                            // in login.
                            login_attempts++;
                            if( pass_state == 0 ){
                                temp_connection.sendto(1, "\r\n\r\nInvalid. Choose Password: ");
                            }
                            else if( pass_state == 1 ){
                                temp_connection.sendto(1, "\r\n\r\nInvalid. Match Password: ");
                            }
                            time_counter = 0;
                        }
                        else{
                            if( pass_state == 0 ){
                                choose_one = player_password;
                                pass_state++;
                                temp_connection.sendto(1, "\r\nMatch Password: ");
                            }
                            else if( pass_state == 1 ){
                                choose_two = player_password;
                                pass_state++;
                            }
                            // Matching entries set the password and log the player in; a mismatch
                            // costs 1 attempt and restarts at the first entry, so six mismatches
                            // boot the player.
                            if( choose_one == choose_two && pass_state == 2 ){
                                temp_connection.sendto(0, "\r\n\r\nAccepted. Passwords match.\r\n");
                                temp_connection.char_stats("set_password", choose_one);
                                password_good = true;
                                temp_connection.logged_in = true;
                                temp_connection.char_stats("set_login_time", DateTime.Now);
                            }
                            else if( choose_one != choose_two && pass_state == 2 ){
                                login_attempts++;
                                pass_state = 0;
                                temp_connection.sendto(0, "\r\nPasswords do not match, enter again.");
                                temp_connection.sendto(1, "\r\nChoose Password: ");
                            }
                            time_counter = 0;
                        }
                        if( time_counter > 199 && time_counter % 200 == 0 ){
                            login_attempts++;
                        }
                        Thread.Sleep(100);
                        if( login_attempts >= 6 ){
                            too_many_tries = true;
                            temp_connection.sendto(0, "\r\n\r\nYou are getting booted.  Too many bad passwords.");
                            Thread.Sleep(50);
                            temp_connection.am_alive = false;
                        }
                    }
                    // Only a brand-new character that finished choosing a password gets a birth
                    // time.
                    if( !too_many_tries ){
                        temp_connection.char_stats("set_born", DateTime.Now);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts 4 to 10 characters that are all letters by char.IsLetter; e.g. "Bob" fails on
        /// length and "Bobby1" fails on the digit.
        /// </summary>
        public bool valid_name(string temp_name){
            if(    temp_name.Length >= 4 && temp_name.Length <= 10
                && !temp_name.Contains(" ") ){
                // Characters are pushed and then popped so each one is tested. The loop ends when
                // Pop on the empty stack throws InvalidOperationException, which is printed before
                // returning true.
                Stack check_is_letter = new Stack();
                foreach( char temp_one in temp_name ){
                    check_is_letter.Push(temp_one);
                }
                try{
                    while(true){
                        char temp_check = (char)check_is_letter.Pop();
                        if( !char.IsLetter(temp_check) ){ return false; }
                    }
                }
                catch( Exception e ){
                    Console.WriteLine( e.ToString() );
                }
                return true;
            }
            else{
                return false;
            }
        }
        /// <summary>
        /// Single locked entry point for the connection registry. the_flag picks the operation, and
        /// the three object arguments mean different things for each flag. "contains", "list",
        /// "save_all" and "tell" return data; every other flag, including an unknown one, returns
        /// null.
        /// </summary>
        public object all_Sockets(string the_flag, object object_One, object object_Two, object object_Three){
            lock(all_sockets_list){
                if(the_flag == "add"){
                    // Add throws on a duplicate key, and do_login relies on that to detect a name
                    // already in use.
                    all_sockets_list.Add((string)object_One, (connection_info)object_Two);
                    return null;
                }
                else if(the_flag == "remove"){
                    try{
                        all_sockets_list.Remove((string)object_One);
                    }
                    catch(Exception){

                    }
                    return null;
                }
                else if(the_flag == "contains"){
                    // Compares each connection's player name to object_One exactly, so the
                    // caller's casing must match the stored name.
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        if(one.Value.player.name == (string)object_One ){
                            return true;
                        }
                    }
                    return false;
                }
                else if(the_flag == "list"){
                    // Dead connections are collected first and removed after the loop, because the
                    // list cannot change while it is being enumerated.
                    List<string> dead_people = new List<string>();
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        if(!one.Value.am_alive){
                            dead_people.Add(one.Key);
                        }
                    }
                    // Returns null for an empty registry and also when every entry was dead;
                    // otherwise it returns the remaining keys.
                    if(all_sockets_list.Count == 0){ return null; }
                    foreach( string one in dead_people ){
                        try{
                            all_sockets_list.Remove(one);
                        }
                        catch(Exception){
                        }
                    }
                    List<string> player_list = new List<string>();
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        player_list.Add(one.Key);
                    }
                    if(player_list.Count == 0){ return null; }
                    return player_list;
                }
                else if(the_flag == "save_all"){
                    // Saves every live, logged-in player and returns how many were saved; the key
                    // is the lowercase name, which gives the same path as quit.
                    int save_count = 0;
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        if( one.Value.am_alive && one.Value.logged_in ){
                            save_count++;
                            string temp_path_file = characters_path +"/"
                                            + one.Key.Substring(0,1) +
                                            string.Format(@"/{0}.cha", one.Key);
                            Directory.CreateDirectory(Path.GetDirectoryName(temp_path_file));
                            FileStream outf = new FileStream(temp_path_file, FileMode.Create, FileAccess.Write );
                            BinaryFormatter binB = new BinaryFormatter();
                            binB.Serialize(outf, one.Value.char_stats("get_file", null) );
                            one.Value.sendto(0, "\r\nYou have been saved.");
                            outf.Close();
                            outf.Dispose();
                            outf = null;
                            binB = null;
                        }
                    }
                    return save_count;
                }
                else if(the_flag == "send_all"){
                    // object_One is a key to skip, such as the sender, and object_Two is the text
                    // sent to every other logged-in connection.
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        try{
                            if( one.Value.logged_in ){
                                if( (string)object_One != one.Key ){
                                    one.Value.sendto(0, (string)object_Two );
                                }
                            }
                        }
                        catch(Exception ex){
                            Console.WriteLine(ex.ToString());
                        }
                    }
                    return null;
                }
                else if(the_flag == "gossip"){
                    // object_One is the sender's name and object_Two the text. Only logged-in
                    // players with gossip on receive it, and the one whose name equals the sender
                    // gets the "You gossip" form instead.
                    string color_one = color_b_blue;
                    string temp_allgoss_one = string.Format("\r\n{0} gossips, '{1}'\r\n", 
                                                        (string)object_One, (string)object_Two);
                    string temp_allgoss_two = string.Format("\r\nYou gossip, '{0}'\r\n", 
                                                        (string)object_Two);
                    string show_color_gossip = color_one + temp_allgoss_one + color_reset;
                    string show_color_gossip_two = color_one + temp_allgoss_two + color_reset;
                    // Each send is wrapped so that one failing connection does not stop delivery
                    // to the rest.
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        try{
                            if( one.Value.logged_in ){
                               if( (bool)one.Value.char_stats("get_gossip", null) ){ 
                                    if( (bool)one.Value.char_stats("get_color", null) ){
                                        if( (string)object_One != (string)one.Value.char_stats("get_name", null) ){
                                            one.Value.sendto(0, show_color_gossip);
                                        }
                                        else{
                                            one.Value.sendto(0, show_color_gossip_two);
                                        }
                                    }else{
                                        if( (string)object_One != (string)one.Value.char_stats("get_name", null) ){
                                           one.Value.sendto(0, temp_allgoss_one);
                                        }
                                        else{
                                            one.Value.sendto(0, temp_allgoss_two);
                                        }
                                    }
                                }
                            }
                        }
                        catch(Exception ex){
                            Console.WriteLine(ex.ToString());
                        }
                    }
                    return null;
                }
                else if(the_flag == "shout"){
                    // Same shape as gossip but in yellow and without the gossip-channel check, so
                    // every logged-in player hears it.
                    string color_one = color_yellow;
                    string temp_allgoss_two = string.Format("\r\nYou shout, '{0}'\r\n", 
                                                        (string)object_Two);
                    string temp_allgoss_one = string.Format("\r\n{0} shouts, '{1}'\r\n", 
                                                        (string)object_One, (string)object_Two);
                    string show_color_gossip_two = color_one + temp_allgoss_two + color_reset;
                    string show_color_gossip = color_one + temp_allgoss_one + color_reset;
                    foreach( KeyValuePair<string, connection_info> one in all_sockets_list ){
                        try{
                            if( one.Value.logged_in ){
                                if( (bool)one.Value.char_stats("get_color", null) ){
                                    if( (string)object_One != (string)one.Value.char_stats("get_name", null) ){
                                        one.Value.sendto(0, show_color_gossip);
                                    }
                                    else{
                                        one.Value.sendto(0, show_color_gossip_two);
                                    }
                                }
                                else{
                                    if( (string)object_One != (string)one.Value.char_stats("get_name", null) && one.Value.logged_in ){
                                       one.Value.sendto(0, temp_allgoss_one);
                                    }
                                    else{
                                        one.Value.sendto(0, temp_allgoss_two);
                                    }
                                }
                            }
                        }
                        catch(Exception ex){
                            Console.WriteLine(ex.ToString());
                        }
                    }
                    return null;
                }
                else if(the_flag == "tell"){
                    // object_One is the sender, object_Two the target name and object_Three the
                    // text; the returned string is what the sender should see.
                    string tell_from = (string)object_One;
                    string tell_to = (string)object_Two;
                    // Names are compared case-insensitively, so telling yourself sends nothing to
                    // anyone.
                    if(tell_from.ToLower() == tell_to.ToLower()){
                        return "\r\nYou try to tell yourself something.\r\n";
                    }
                    // Both names are recapitalized for display, e.g. "aLICE" becomes "Alice", and
                    // the target is looked up under its lowercase registry key.
                    tell_to = tell_to.Substring(0,1).ToUpper() + tell_to.Substring(1,tell_to.Length-1).ToLower();
                    tell_from = tell_from.Substring(0,1).ToUpper()
                                        + tell_from.Substring(1,tell_from.Length-1).ToLower();
                    connection_info the_to;
                    if( all_sockets_list.TryGetValue(tell_to.ToLower(), out the_to)  ){
                       // A connection that is still logging in may be registered but not yet
                       // logged_in, so it is reported as absent.
                       if( the_to.logged_in ){ 
                            string tell_message = "\r\n" + tell_from + " tells you, '" + (string)object_Three + "'";
                            if( (bool)the_to.char_stats("get_color", null) ){
                                the_to.sendto(0, color_b_green + tell_message + color_reset);
                            }
                            else{
                                the_to.sendto(0, tell_message);
                            }
                            return "\r\nYou tell, '" + (string)object_Three + "' to " + tell_to + ".";
                        }
                        return "\r\nSorry noone here by the name of " + tell_to + "\r\n";
                    }
                    return "\r\nSorry noone here by the name of " + tell_to + "\r\n";
                }
                return null;
            }
        }
        /// <summary>
        /// Reads entries made of a topic line, then body lines, then a "#STOP" line. Each body line
        /// is stored with a trailing "\n", and afterwards the topics index is rebuilt.
        /// </summary>
        public void load_help_file(string file_path){
            StreamReader file_in = new StreamReader(file_path);
            string first_line = "", second_line = "", focus_matter = "";
            while(file_in.Peek() != -1){
                first_line = file_in.ReadLine();
                second_line = file_in.ReadLine();
                // The line read when the file runs out is not added to the body, so the last entry
                // must end with "#STOP" to keep all its lines; save writes files that way.
                while( file_in.Peek() != -1 && second_line != "#STOP" ){
                    if(second_line != "#STOP" ){
                        focus_matter += second_line + "\n";
                    }
                    second_line = file_in.ReadLine();
                }
                // A later entry with the same topic overwrites an earlier one.
                get_or_set_help("set", first_line, focus_matter);
                first_line = "";
                focus_matter = "";
                second_line = "";
            }
            file_in.Dispose();
            file_in = null;
            get_or_set_help("generate_topics", null, null);
        }
        /// <summary>
        /// Locked access to help_contents, where flag selects get, set, save or generate_topics.
        /// Only "get" returns a string; the other flags return null.
        /// </summary>
        public object get_or_set_help(string flag, string sKey, string sMatter){
            lock(help_contents){
                if( flag == "get" ){
                    string small_matter = "";
                    // sKey is matched exactly; a miss returns a message rather than null.
                    if( help_contents.TryGetValue(sKey, out small_matter) ){
                        return "You found help on the " + sKey + " topic.\r\n\r\n" + small_matter;
                    }
                    else{
                        return "No help topic with the name of " + sKey + " exists, try again.\r\n";
                    }
                }
                else if( flag == "set" ){
                    help_contents[sKey] = sMatter;
                }
                else if( flag == "save" ){
                    // The existing file is copied over ./help.bak before it is rewritten.
                    if( File.Exists(help_file) ){
                        File.Copy(help_file, "./help.bak", true);
                    }
                    StreamWriter file_out = new StreamWriter( help_file, false );
                    int print_counter = 0;
                    foreach( KeyValuePair<string, string> one in help_contents ){
                        // The generated index is skipped because it is rebuilt after every load.
                        if( one.Key != "topics" ){
                            // Write("#STOP") leaves its line open, and the WriteLine() before the
                            // next entry ends it. As a result, entries follow one another with no
                            // blank line and the file ends on "#STOP" with no newline.
                            if( print_counter < 1){

                            }
                            else{
                                file_out.WriteLine();
                            }
                            file_out.WriteLine( one.Key );
                            // Bodies end with "\n", so Split leaves an empty last element that the
                            // loop skips; e.g. "a\nb\n" writes the lines "a" and "b".
                            string[] lines = one.Value.Split('\n');
                            for( int i = 0; i < lines.Length - 1; i++){
                                file_out.WriteLine( lines[i] );
                            }
                            file_out.Write("#STOP");
                            print_counter++;
                        }
                    }
                    file_out.Dispose();
                    file_out = null;
                }
                else if( flag == "generate_topics" ){
                    // Removing the old index first keeps "topics" from listing itself.
                    if(help_contents.ContainsKey("topics")){
                        help_contents.Remove("topics");
                    }
                    int topic_count = 1;
                    string temp_topics = "";
                    foreach( KeyValuePair<string, string> one in help_contents ){
                        // Keys are laid out four per row: every fourth key ends the row and the
                        // others are padded with spaces to 18 characters. For example, "help" gets
                        // 14 spaces, while keys of 18 or more characters get none.
                        if( topic_count > 0 &&  topic_count % 4 == 0){
                            temp_topics = temp_topics + one.Key + "\r\n";
                        }
                        else{
                            temp_topics = temp_topics + one.Key
                                + "                  ".Substring(0, Math.Max(0, 18 - one.Key.Length));
                        }
                        topic_count++;
                    }
                    temp_topics += "\r\n";
                    // Add cannot collide here because the key was removed above.
                    help_contents.Add("topics", temp_topics);
                }
                return null;
            }
        }
    }
} //end of namespace csharp_mud
