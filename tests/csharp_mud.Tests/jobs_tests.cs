/*
 * Drives the shared main_mud as real telnet players would, through the connect, login, quit and
 * boot helpers of mud_test, and checks the replies with wait_for; a few tests call main_mud
 * directly, as the window does. Because wait_for moves its mark past what it finds, the waits in a
 * test have to follow the order the server writes its replies, and a wait may skip over earlier
 * text. Tests run one at a time against the one server, so counts and player lists see only the
 * players a test logs in itself.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace csharp_mud.Tests
{
    //one test for each job of the telnet players and the main window
    public class jobs_tests : mud_test
    {
        /// <summary>
        /// an unknown word gets one of these four lines, and the tests accept any of them since
        /// none is fixed.
        /// </summary>
        internal static readonly string[] huh_lines = {
            "That ain't to command I ever heard of.", "Whatcha talking about Willis?", "Huh?", "What was that again?" };

        [Fact]
        public void start_loads_help_and_takes_connections()
        {
            // the help file was loaded when the server started, so the "quit" topic is there
            // before anyone connects.
            Assert.Contains("Saves your character", (string)mud.get_or_set_help("get", "quit", null));
            client player = connect();
            player.wait_for("Name: ");
            // three bad names free the slot, so the next test finds the game with room.
            boot(player);
        }

        [Fact]
        public void new_character_needs_a_good_name_and_matching_passwords()
        {
            forget("newbie");
            client player = connect();
            player.wait_for("Name: ");
            // "bob1" holds a digit and the empty line below has no letters, so both are refused
            // and the name prompt comes again.
            player.send("bob1");
            player.wait_for("That cannot be your name");
            player.send("");
            player.wait_for("That cannot be your name");
            player.send("newbie");
            player.wait_for("Choose Password: ");
            // both passwords are sent before waiting; the mismatch makes the server ask for a new
            // pair.
            player.send("one");
            player.send("two");
            player.wait_for("Passwords do not match, enter again.");
            player.send("one");
            player.send("one");
            player.wait_for("Accepted. Passwords match.");
            quit(player);
        }

        [Fact]
        public void returning_character_logs_in_again_with_its_settings()
        {
            // login turns color off-to-on here, so the "off" reply after logging in again shows
            // the setting was saved and read back.
            client player = login("robin");
            player.send("color");
            player.wait_for("Ok, you have turned color on.");
            quit(player);
            player = connect();
            player.wait_for("Name: ");
            player.send("robin");
            // the Equal check shows that nothing but "Password: " came after the name prompt, so a
            // known name skips the choose-and-match steps.
            Assert.Equal("Password: ", player.wait_for("Password: "));
            player.send("wrong");
            player.wait_for("That is not your password");
            player.send("secret");
            player.wait_for("Welcome back Robin.");
            player.send("color");
            player.wait_for("Ok, you have turned color off.");
            quit(player);
        }

        [Fact]
        public void logged_in_name_and_bad_passwords_are_refused()
        {
            client first = login("kept");
            client second = connect();
            second.wait_for("Name: ");
            second.send("kept");
            // the refused second connection is then closed by the server, while the first one
            // stays in the game.
            second.wait_for("Access denied, Kept is already logged in");
            second.wait_closed();
            quit(first);
            second = connect();
            second.wait_for("Name: ");
            second.send("kept");
            // three wrong passwords boot the player, the same limit as three bad names.
            for (int i = 0; i < 3; i++)
            {
                second.send("wrong");
            }
            second.wait_for("You are getting booted.");
            second.wait_closed();
        }

        [Fact]
        public void fifth_connection_finds_the_game_full()
        {
            List<client> four = new List<client>();
            // the test expects four connections, still at the name prompt and not logged in, to
            // fill the game.
            for (int i = 0; i < 4; i++)
            {
                four.Add(connect());
                four[i].wait_for("Name: ");
            }
            client fifth = connect();
            fifth.wait_for("Sorry, the game is full, try again later");
            fifth.wait_closed();
            // booting the four frees their slots for later tests.
            four.ForEach(boot);
        }

        [Fact]
        public void color_sends_channels_in_ansi_color()
        {
            client player = login("painter");
            // "co" is enough to pick color.
            player.send("co");
            player.wait_for("Ok, you have turned color on.");
            player.send("shout bright");
            // with color on, the escape sequence and a line break come before the channel text.
            player.wait_for("\x1b[33;m\r\nYou shout, 'bright'");
            quit(player);
        }

        [Fact]
        public void gossip_reaches_only_listeners()
        {
            client anna = login("anna"), bert = login("bert");
            anna.send("gossip hello all");
            anna.wait_for("You gossip, 'hello all'");
            bert.wait_for("Anna gossips, 'hello all'");
            bert.send("gossip");
            bert.wait_for("Ok, you don't want to hear any gossip.");
            bert.send("gossip me too");
            bert.wait_for("You must be listening to gossip, to gossip.");
            anna.send("gossip again");
            anna.wait_for("You gossip, 'again'");
            // never_sees keeps reading for two seconds and then checks nothing past the mark holds
            // the text.
            bert.never_sees("again");
            quit(anna);
            quit(bert);
        }

        [Fact]
        public void shout_reaches_everyone()
        {
            client carl = login("carl"), dora = login("dora");
            carl.send("sh hi there");
            carl.wait_for("You shout, 'hi there'");
            dora.wait_for("Carl shouts, 'hi there'");
            carl.send("shout");
            carl.wait_for("You forgot what you wanted to shout?");
            quit(carl);
            quit(dora);
        }

        [Fact]
        public void tell_reaches_only_that_player()
        {
            client eric = login("eric"), fran = login("fran"), gina = login("gina");
            // "t" picks tell, and the lowercase target comes back as "Fran".
            eric.send("t fran psst");
            eric.wait_for("You tell, 'psst' to Fran.");
            fran.wait_for("Eric tells you, 'psst'");
            // the third player is logged in only to show the tell goes to no one else.
            gina.never_sees("psst");
            eric.send("tell nobody hi");
            eric.wait_for("Sorry noone here by the name of Nobody");
            eric.send("tell");
            eric.wait_for("Tell what to whom?");
            eric.send("tell fran");
            eric.wait_for("Ok but what do you want to tell them?");
            eric.send("tell eric hi");
            // telling oneself gets its own reply, not a delivery.
            eric.wait_for("You try to tell yourself something.");
            quit(eric);
            quit(fran);
            quit(gina);
        }

        [Fact]
        public void help_shows_topics_from_the_help_file()
        {
            client player = login("helen");
            player.send("help tell");
            player.wait_for("You found help on the tell topic.");
            player.wait_for("Usage: tell <name> <text>");
            player.send("help topics");
            player.wait_for("helpcreate");
            player.send("help");
            player.wait_for("Get help with what?");
            player.send("help nothing");
            player.wait_for("No help topic with the name of nothing exists");
            quit(player);
        }

        [Fact]
        public void helpcreate_adds_a_topic_and_saves_the_help_file()
        {
            // helpcreate save rewrites help.txt and help.bak, so both are kept here and put back
            // in the finally block.
            string before = File.ReadAllText("help.txt");
            string backup = File.Exists("help.bak") ? File.ReadAllText("help.bak") : null;
            client player = login("ivan");
            try
            {
                // before "helpcreate start" there is no work to show.
                player.send("helpcreate show");
                player.wait_for("Must be working on help to do that.");
                player.send("helpcreate start");
                player.send("helpcreate topic dragons");
                player.send("helpcreate addline Dragons are big.");
                player.send("helpcreate show");
                player.wait_for("Topic:  dragons With Subject:");
                player.wait_for("Dragons are big.");
                player.send("helpcreate addwork");
                player.wait_for("Ok.  dragons added to the help.");
                player.send("help dragons");
                player.wait_for("You found help on the dragons topic.");
                player.send("helpcreate generate");
                player.send("help topics");
                player.wait_for("dragons");
                player.send("helpcreate save");
                player.wait_for("Ok help contents saved to disk.");
                // the save copies the old help.txt to help.bak before writing the new one.
                Assert.Equal(before, File.ReadAllText("help.bak"));
                //the file it saves is the one the start loaded, with the new topic in its place
                string saved = File.ReadAllText("help.txt");
                Assert.Contains("\ndragons\nDragons are big. \n#STOP\n", saved);
                // taking the new block out gives back the old file exactly, so no other topic
                // changed.
                Assert.Equal(before, saved.Replace("dragons\nDragons are big. \n#STOP\n", ""));
                //a topic that is there already takes the new text
                player.send("helpcreate start");
                player.send("helpcreate topic dragons");
                player.send("helpcreate addline Dragons fly.");
                player.send("helpcreate addwork");
                player.send("help dragons");
                player.wait_for("Dragons fly.");
                player.send("helpcreate start");
                player.send("helpcreate topic Orcs");
                player.send("helpcreate addline Orcs are green.");
                player.send("helpcreate addwork");
                // no reply is awaited here; the help check below shows the topic went away.
                player.send("helpcreate remove Orcs");
                player.send("help Orcs");
                player.wait_for("No help topic with the name of Orcs exists");
                player.send("helpcreate remove dragons");
                player.wait_for("Ok.  Removed dragons from help.");
                player.send("helpcreate start");
                // cancel drops the started work, so the addwork after it has nothing to add.
                player.send("helpcreate cancel");
                player.wait_for("Ok.  Work cancelled.");
                player.send("helpcreate addwork");
                player.wait_for("Must be working on help to add a topic.");
            }
            finally
            {
                // the files go back even when an assertion fails, and the topics are made again,
                // as "helpcreate generate" did above, so later tests see no dragons.
                File.WriteAllText("help.txt", before);
                if (backup == null) File.Delete("help.bak");
                else File.WriteAllText("help.bak", backup);
                mud.get_or_set_help("generate_topics", null, null);
            }
            // if the test failed before this, mud_test's Dispose sends quit! instead.
            quit(player);
        }

        [Fact]
        public void quit_saves_the_character_and_ends_the_connection()
        {
            client player = login("quinn");
            // plain "quit" is refused; only the exact "quit!" used by the helper ends the game.
            player.send("quit");
            player.wait_for("You must type 'quit!' no more, no less, to leave this realm.");
            quit(player);
            // quitting writes the file, at characters/q/quinn.cha.
            Assert.True(File.Exists(file_of("quinn")));
        }

        [Fact]
        public void last_tells_when_a_character_logged_in()
        {
            client player = login("liam");
            player.send("last liam");
            // login deleted any old file first, so liam has no earlier visit.
            player.wait_for("Liam has never searched for glory.");
            quit(player);
            player = login("kate");
            player.send("last liam");
            // the wait starts with a space because the time printed before it changes on each run.
            player.wait_for(" is the last time Liam has ventured near these parts.");
            player.send("last");
            player.wait_for("Upon whom are you checking?");
            quit(player);
        }

        [Fact]
        public void time_shows_clock_birth_and_time_played()
        {
            client player = login("tina");
            player.send("time");
            player.wait_for("System time:");
            player.wait_for("You were born:");
            player.wait_for("Time you've been adventuring:");
            player.wait_for("Current Session Length:");
            quit(player);
        }

        [Fact]
        public void unknown_word_gets_a_huh_line()
        {
            client player = login("ulla");
            player.send("dance");
            // time follows the unknown word so that the text up to "System time:" holds the huh
            // reply as well.
            player.send("time");
            string said = player.wait_for("System time:");
            Assert.Contains(huh_lines, line => said.Contains(line));
            quit(player);
        }

        [Fact]
        public void idle_player_is_warned()
        {
            client player = login("idler");
            // the warning comes after about 30 seconds, so the wait is stretched to 45.
            player.wait_for("You have been idle for about 30 seconds.", 45);
            quit(player);
        }

        [Fact]
        public void player_list_holds_who_is_connected()
        {
            client player = login("mary");
            // the list holds the name as typed, and only connected players are in it.
            Assert.Contains("mary", (List<string>)mud.all_Sockets("list", null, null, null));
            quit(player);
            List<string> after = (List<string>)mud.all_Sockets("list", null, null, null);
            // once the last player is gone the call may give null instead of a list.
            Assert.True(after == null || !after.Contains("mary"));
        }

        [Fact]
        public void save_all_saves_every_logged_in_player()
        {
            client nina = login("nina"), olga = login("olga");
            // the count is 2 only because tests run one at a time and no one else is logged in.
            Assert.Equal(2, (int)mud.all_Sockets("save_all", null, null, null));
            nina.wait_for("You have been saved.");
            olga.wait_for("You have been saved.");
            Assert.True(File.Exists(file_of("nina")) && File.Exists(file_of("olga")));
            quit(nina);
            quit(olga);
        }

        [Fact]
        public void message_to_all_reaches_every_player()
        {
            client pete = login("pete"), rosa = login("rosa");
            // the same call the window's Send button makes, with the text as the third argument.
            mud.all_Sockets("send_all", null, "The server says hello.", null);
            pete.wait_for("The server says hello.");
            rosa.wait_for("The server says hello.");
            quit(pete);
            quit(rosa);
        }
    }
}
