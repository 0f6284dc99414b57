namespace csharp_mud
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.players_list = new System.Windows.Forms.ListBox();
            this.save_button = new System.Windows.Forms.Button();
            this.saved_label = new System.Windows.Forms.Label();
            this.message_box = new System.Windows.Forms.TextBox();
            this.send_button = new System.Windows.Forms.Button();
            this.list_timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // players_list
            // 
            this.players_list.FormattingEnabled = true;
            this.players_list.Location = new System.Drawing.Point(12, 12);
            this.players_list.Name = "players_list";
            this.players_list.Size = new System.Drawing.Size(260, 147);
            this.players_list.TabIndex = 0;
            // 
            // save_button
            // 
            this.save_button.Location = new System.Drawing.Point(12, 170);
            this.save_button.Name = "save_button";
            this.save_button.Size = new System.Drawing.Size(75, 23);
            this.save_button.TabIndex = 1;
            this.save_button.Text = "Save all";
            this.save_button.UseVisualStyleBackColor = true;
            this.save_button.Click += new System.EventHandler(this.save_button_Click);
            // 
            // saved_label
            // 
            this.saved_label.AutoSize = true;
            this.saved_label.Location = new System.Drawing.Point(100, 175);
            this.saved_label.Name = "saved_label";
            this.saved_label.Size = new System.Drawing.Size(0, 13);
            this.saved_label.TabIndex = 2;
            // 
            // message_box
            // 
            this.message_box.Location = new System.Drawing.Point(12, 205);
            this.message_box.Name = "message_box";
            this.message_box.Size = new System.Drawing.Size(179, 20);
            this.message_box.TabIndex = 3;
            // 
            // send_button
            // 
            this.send_button.Location = new System.Drawing.Point(197, 203);
            this.send_button.Name = "send_button";
            this.send_button.Size = new System.Drawing.Size(75, 23);
            this.send_button.TabIndex = 4;
            this.send_button.Text = "Send";
            this.send_button.UseVisualStyleBackColor = true;
            this.send_button.Click += new System.EventHandler(this.send_button_Click);
            // 
            // list_timer
            // 
            this.list_timer.Interval = 1000;
            this.list_timer.Tick += new System.EventHandler(this.list_timer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 237);
            this.Controls.Add(this.players_list);
            this.Controls.Add(this.save_button);
            this.Controls.Add(this.saved_label);
            this.Controls.Add(this.message_box);
            this.Controls.Add(this.send_button);
            this.Name = "Form1";
            this.Text = "csharp_mud";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox players_list;
        private System.Windows.Forms.Button save_button;
        private System.Windows.Forms.Label saved_label;
        private System.Windows.Forms.TextBox message_box;
        private System.Windows.Forms.Button send_button;
        private System.Windows.Forms.Timer list_timer;
    }
}
