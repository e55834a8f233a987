/*
 * A borderless, topmost form that pings a host four times and lists console-style output in an
 * owner-drawn list box. PerformPing resolves the address on the caller's thread, then sends the
 * echo requests on a background thread. Every line reaches the list through AddListBoxItem, which
 * marshals to the UI thread. After the statistics, the worker shows the prompt label and sets
 * _timerOn; the one-second timer then appends dots and closes the form. A key press or mouse click
 * closes it sooner.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.Net.Sockets;

using QuadeVex.BravaTia.Shared;

namespace QuadeVex.BravaTia.Client
{
	public class PingForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox lstPing;
		private System.Windows.Forms.Label lblPress;

		private System.Windows.Forms.Timer _timer;
		/// <summary>
		/// Set by the worker thread once all output is written; read by Timer_Tick on the UI
		/// thread.
		/// </summary>
		private bool _timerOn;

		/// <summary>
		/// Counts ticks after _timerOn is set; the form closes once this passes 5, that is on the
		/// sixth tick.
		/// </summary>
		private int _timerCounter;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.lstPing = new System.Windows.Forms.ListBox();
            this.lblPress = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lstPing
            // 
            this.lstPing.BackColor = System.Drawing.Color.Black;
            this.lstPing.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lstPing.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lstPing.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lstPing.ForeColor = System.Drawing.Color.White;
            this.lstPing.FormattingEnabled = true;
            this.lstPing.ItemHeight = 16;
            this.lstPing.Location = new System.Drawing.Point(0, 0);
            this.lstPing.Name = "lstPing";
            this.lstPing.Size = new System.Drawing.Size(456, 256);
            this.lstPing.TabIndex = 2;
            this.lstPing.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.lstPing_DrawItem);
            this.lstPing.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lstPing_MouseDown);
            this.lstPing.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstPing_KeyDown);
            // 
            // lblPress
            // 
            this.lblPress.AutoSize = true;
            this.lblPress.BackColor = System.Drawing.Color.Black;
            this.lblPress.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.lblPress.ForeColor = System.Drawing.Color.White;
            this.lblPress.Location = new System.Drawing.Point(-3, 229);
            this.lblPress.Name = "lblPress";
            this.lblPress.Size = new System.Drawing.Size(209, 20);
            this.lblPress.TabIndex = 3;
            this.lblPress.Text = "Press any key to cotinue ";
            this.lblPress.Visible = false;
            // 
            // PingFrom
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(456, 258);
            this.Controls.Add(this.lblPress);
            this.Controls.Add(this.lstPing);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "PingFrom";
            this.Text = "PingFrom";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.PingForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
        

		public PingForm()
		{
			InitializeComponent();

			// No row starts selected; AddListBoxItem clears the selection again after each add.
			lstPing.SelectedIndex = -1;

			_timerOn = false;
			_timerCounter = 0;

			// The timer ticks from construction on but does nothing until _timerOn is set.
			_timer = new System.Windows.Forms.Timer();
			_timer.Interval = 1000;
			_timer.Tick += new EventHandler(Timer_Tick);
            _timer.Start();
        }
		private void Timer_Tick(object sender, EventArgs e)
		{
			if (_timerOn)
			{
				lblPress.Text += ".";
				_timerCounter++;
				if (_timerCounter > 5)
				{
					_timer.Stop();
					_timer.Dispose();					
					Close();
				}
			}
		}
		private void PingForm_Load(object sender, EventArgs e)
		{
			CenterToParent();       
		}
		#region Ping
		public void PerformPing(string address)
		{
			PrepareToPing(address);
		}
		#region Ping a specified host
		private void PrepareToPing(string address)
		{
			// When offline, only a message is shown and _timerOn is never set, so the form stays
			// open until a key or click.
			if (WinAPIs.IsOffline())
			{
				AddListBoxItem("No internet connection detected.");
				return;
			}
			IPAddress ip = null;
			try
			{
				 // Uses the first address the lookup returns; only a SocketException becomes a
				 // list message.
				 ip = Dns.GetHostEntry(address).AddressList[0];
			}
			catch (SocketException e)
			{
				AddListBoxItem("DNS Error: " + e.Message);
				return;
			}
			AddListBoxItem("Pinging "+address+" ["+ip.ToString()+"] with 32 bytes of data:");
			AddListBoxItem("");
			// The four requests, each waiting up to 1000 ms, run off the UI thread so the form
			// stays responsive.
			Thread pingThread = new Thread(new ParameterizedThreadStart(StartPing));
			pingThread.Start(ip);
		}	
		#endregion

		#region Start Ping
		private void StartPing(object argument)
		{
			IPAddress ip = (IPAddress)argument;
			/*   Initialize Ping Variables   */
			PingOptions pingOptions = new PingOptions(128, true);
			Ping pingSender = new Ping();
			// 32 zero bytes, matching the size printed in the header line.
			byte[] buffer = new byte[32];

			int packetsReceived = 0;
			List<long> roundTrips = new List<long>();
			/*   Send Ping 4 Times   */
			for(int count=0;count<4;count++)
			{
				PingReply pingReply=pingSender.Send(ip, 1000, buffer,pingOptions);
				if (pingReply == null)
				{
					AddListBoxItem("Ping failed for an unknown reason");
					continue;
				}
				switch (pingReply.Status)
				{
					case IPStatus.Success:
					{
						AddListBoxItem("Reply from " + pingReply.Address + ": bytes=" +
						pingReply.Buffer.Length + " time=" + pingReply.RoundtripTime +
						"ms TTL=" + pingReply.Options.Ttl);
						packetsReceived++;
						roundTrips.Add(pingReply.RoundtripTime);
						break;
					}
					case IPStatus.TimedOut:
					{
						AddListBoxItem("Request timed out.");
						break;
					}
					default:
					{
						AddListBoxItem("Ping failed " + pingReply.Status.ToString());
						break;
					}
				}
			}
			/*   Calculate Details   */
			long totalTime = -1;
			long minTime = 0;
			long maxTime = 0;
			for (int count=0; count < roundTrips.Count; count++)
			{
				if (count == 0)
				{
					totalTime = 0;
					minTime = roundTrips[count];
					maxTime = roundTrips[count];
				}
				else 
				{
					if (roundTrips[count] > maxTime)
					{
						maxTime = roundTrips[count];
					}
					if (roundTrips[count] < minTime)
					{
						minTime = roundTrips[count];
					}
				}
				totalTime +=  roundTrips[count];
			}
			AddListBoxItem("");
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("Ping statistics for {0}:", ip.ToString());
			AddListBoxItem(sb.ToString());
			sb = new StringBuilder();
			// Integer arithmetic, so 1 reply gives (3*100)/4 = 75% loss.
			sb.AppendFormat("   Packets: Sent = 4, Received = {0}, Lost = {1} <{2}% loss>,", packetsReceived, 4 - packetsReceived, Convert.ToInt32(((4 - packetsReceived) * 100) / 4));
			AddListBoxItem(sb.ToString());
			sb = new StringBuilder();
			sb.Append("Approximate round trip times in milli-seconds:");
			AddListBoxItem(sb.ToString());
			// Skipped when no reply succeeded, which also keeps the average from dividing by a
			// packetsReceived of zero.
			if (totalTime != -1)
			{
				sb = new StringBuilder();
				sb.AppendFormat("    Minimum = {0}ms, Maximum = {1}ms, Average = {2}ms",minTime,maxTime,totalTime/packetsReceived);
				AddListBoxItem(sb.ToString());
			}
			
			// The label is requested first; once the flag is set, the timer starts counting toward
			// closing.
			ShowLabel();
			_timerOn = true;
		}
		private delegate void AddListBoxItemDelegate(string text);
		/// <summary>
		/// When called from the worker thread, re-invokes itself on the list's UI thread with the
		/// same text and returns.
		/// </summary>
		private void AddListBoxItem(string text)
		{
			if (lstPing.IsDisposed)
			{
				return;
			}
			if (lstPing.InvokeRequired)
			{
				try
				{
					lstPing.Invoke(new AddListBoxItemDelegate(AddListBoxItem),new object[]{text});
				}
				catch (InvalidOperationException)
				{
					// The form was closed while pinging; nothing is left to update.
				}
				return;
			}
			lstPing.Items.Add(text);
			lstPing.SelectedIndex = -1;
		}
		private delegate void ShowLabelDelegate();
		/// <summary>
		/// Same marshalling pattern as AddListBoxItem, for making the prompt visible.
		/// </summary>
		private void ShowLabel()
		{
			if (lblPress.IsDisposed)
			{
				return;
			}
			if (lblPress.InvokeRequired)
			{
				try
				{
					lblPress.Invoke(new ShowLabelDelegate(ShowLabel));
				}
				catch (InvalidOperationException)
				{
					// The form was closed while pinging; nothing is left to update.
				}
				return;
			}
			lblPress.Visible = true;			
		}
		#endregion		
		#endregion

		#region lstPing Event /Draw Item
		private void lstPing_DrawItem(object sender, DrawItemEventArgs e)
		{
			// Every row is drawn in white with the list's font over the default background.
			string s = (string) lstPing.Items[e.Index];
			e.DrawBackground();
						
			using (StringFormat format = new StringFormat())
			{
				format.Alignment = StringAlignment.Near;
				e.Graphics.DrawString(s,lstPing.Font,Brushes.White,e.Bounds,format);
			}
		}
		#endregion
		#region Form Event

		
		/// <summary>
		/// Any key or mouse button closes the form at once, even mid-ping; later worker updates
		/// then meet the IsDisposed checks or the caught exception.
		/// </summary>
		private void lstPing_KeyDown(object sender, KeyEventArgs e)
		{
			Close();
		}

		private void lstPing_MouseDown(object sender, MouseEventArgs e)
		{
			Close();
		}
		#endregion
	}
}
