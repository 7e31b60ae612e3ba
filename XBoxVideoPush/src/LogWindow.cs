/*
 * Shows the text collected by a LoggerWriter in a read-only, top-most, dark text box, following
 * new lines live while the form is visible. Showing the form reloads the writer's whole buffer and
 * subscribes UpdateLog to its OnDataChanged event; hiding it unsubscribes, and a user close only
 * hides the form so it can be shown again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelviNia
{
    /// <summary>
    /// LogWindow override form class
    /// </summary>
    public class LogWindow : System.Windows.Forms.Form
    {
        private LoggerWriter source;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox txtcontrol;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="updater">Updater object</param>
        public LogWindow(LoggerWriter updater)
        {
            this.source = updater;
            this.InitializeComponent();

            this.txtcontrol.Font = new Font("Courier New", 10, FontStyle.Regular);

        }
        /// <summary>
        /// Display new log output
        /// </summary>
        public void UpdateLog(object sender, string data)
        {
            // OnDataChanged fires on whichever thread wrote the line, so the update is marshalled
            // to the UI thread; Invoke waits until it has run.
            txtcontrol.Invoke((MethodInvoker)(() =>
            {
                // When appending would reach MaxLength of 1048576 characters, the box is refilled
                // from the writer, which keeps only a trimmed tail, instead of growing further.
                if (this.txtcontrol.TextLength + data.Length >= this.txtcontrol.MaxLength)
                {
                    txtcontrol.Text = source.ToString();
                    txtcontrol.SelectionStart = this.txtcontrol.Text.Length;
                    txtcontrol.ScrollToCaret();
                    return;
                }

                this.txtcontrol.AppendText(data);

            }));
        }

        private void LogWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void LogWindow_Shown(object sender, EventArgs e)
        {

        }

        private void LogWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {

                // Cancelling and hiding keeps the form and its handle alive so Logger can show it
                // again.
                e.Cancel = true;
                this.Hide();
            }


        }

        private void LogWindow_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                txtcontrol.Text = source.ToString();
                txtcontrol.SelectionStart = txtcontrol.Text.Length;
                txtcontrol.ScrollToCaret();
                source.OnDataChanged += UpdateLog;
            }
            else
            {
                source.OnDataChanged -= UpdateLog;
            }
        }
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


        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogWindow));
            this.txtcontrol = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtcontrol
            // 
            this.txtcontrol.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtcontrol.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtcontrol.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtcontrol.ForeColor = System.Drawing.SystemColors.Window;
            this.txtcontrol.Location = new System.Drawing.Point(0, 0);
            this.txtcontrol.MaxLength = 1048576;
            this.txtcontrol.Multiline = true;
            this.txtcontrol.Name = "txtcontrol";
            this.txtcontrol.ReadOnly = true;
            this.txtcontrol.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.txtcontrol.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtcontrol.Size = new System.Drawing.Size(525, 340);
            this.txtcontrol.TabIndex = 0;
            // 
            // LogWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.WindowText;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(525, 339);
            this.Controls.Add(this.txtcontrol);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "LogWindow";
            this.Text = "LogWindow";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LogWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.LogWindow_FormClosed);
            this.Shown += new System.EventHandler(this.LogWindow_Shown);
            this.VisibleChanged += new System.EventHandler(this.LogWindow_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
