using System;
using System.Collections;
using System.Collections.Generic;

namespace csharp_mud
{
    /// <summary>
    /// These objects are saved with BinaryFormatter as .cha files. Field names and types are part
    /// of what is stored, so changing them affects files already on disk.
    /// </summary>
    [Serializable]
    class character
    {
        string char_name;
        string char_password;
        bool color_on;
        bool gossip_on;
        DateTime born_on_date;
        DateTime login_time;
        TimeSpan total_time_on;

        /// <summary>
        /// A new character starts with color off and gossip on. The DateTime fields stay at
        /// DateTime.MinValue and total_time at zero until they are set.
        /// </summary>
        public character()
        {
            color_on = false;
            gossip_on = true;
        }

        public string name
        {
            get { return char_name; }
            set { char_name = value; }
        }

        public string password
        {
            get { return char_password; }
            set { char_password = value; }
        }

        public bool is_color_on
        {
            get { return color_on; }
            set { color_on = value; }
        }

        public bool is_gossip_on
        {
            get { return gossip_on; }
            set { gossip_on = value; }
        }

        public DateTime born_on
        {
            get { return born_on_date; }
            set { born_on_date = value; }
        }

        public DateTime logged_on_at
        {
            get { return login_time; }
            set { login_time = value; }
        }

        public TimeSpan total_time
        {
            get { return total_time_on; }
            set { total_time_on = value; }
        }
    }

    //basically we are allowing a user to give us more commands by the time
    //we are done processing the ones they have given us. We basically end up
    //stack 'em up and they go through in a first come first serve basis.
    class text_queue
    {
        Queue priv_queue;

        public text_queue()
        {
            // 64 is only the starting capacity; the queue grows as needed.
            priv_queue = new Queue(64);
        }

        //insert us at the end
        public void Enqueue(string queued_in)
        {
            lock (priv_queue)
            {
                priv_queue.Enqueue(queued_in);
            }
        }

        //pull us from the front
        public string Dequeue()
        {
            // Returns null when empty, so callers can tell "nothing yet" from a blank line "".
            lock (priv_queue)
            {
                if (priv_queue.Count > 0)
                    return (string)priv_queue.Dequeue();
                else return null;
            }
        }

        /// <summary>
        /// After this, Enqueue and Dequeue fail because they lock on a null queue.
        /// </summary>
        public void end_self()
        {
            priv_queue = null;
        }
    }
}
