/*
 * A small control window over one main_mud: the constructor creates it and starts a one-second
 * timer that refills the player list, and the two buttons send the save and broadcast jobs through
 * the same all_Sockets call, picked by its first string.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace csharp_mud
{
    public partial class Form1 : Form
    {
        private main_mud the_mud;

        public Form1()
        {
            InitializeComponent();
            the_mud = new main_mud();
            list_timer.Start();
        }

        //keeps the player list current, "list" also drops the dead connections
        private void list_timer_Tick(object sender, EventArgs e)
        {
            // the call can give null, as the check below allows, so the box is cleared first and
            // then simply stays empty.
            List<string> player_list = (List<string>)the_mud.all_Sockets("list", null, null, null);
            players_list.Items.Clear();
            if (player_list != null)
            {
                players_list.Items.AddRange(player_list.ToArray());
            }
        }

        private void save_button_Click(object sender, EventArgs e)
        {
            saved_label.Text = "Saved: " + the_mud.all_Sockets("save_all", null, null, null);
        }

        private void send_button_Click(object sender, EventArgs e)
        {
            the_mud.all_Sockets("send_all", null, message_box.Text, null);
            message_box.Clear();
        }

        //main_mud's threads would keep the program alive
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            Environment.Exit(0);
        }
    }
}
