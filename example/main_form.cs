/*
 * Shows the device list beside a heatmap, a value map and a status panel, and draws the frames
 * that a USB-connected device sends. A 100 ms form timer asks the connected serial port for a
 * frame on each tick. The first tick that sees a new port attaches a DataReceived handler and
 * restarts the frame counter and stopwatch. That handler feeds received bytes to the shared mt_lib
 * parser and posts a copy of each finished frame to the UI thread, where draw_frame derives the
 * status values and redraws all three views.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace telvaNex.example
{
    /// <summary>
    /// Example host: a device list, and the frames of a connected USB device drawn as a heatmap, a
    /// value map and status lines.
    /// </summary>
    public class main_form : Form
    {
        // 20 x 50 readings fit in the 1010 bytes of a frame.
        private const int ROW = 20;
        private const int COL = 50;

        private mt_lib mtlib = new mt_lib();
        /// <summary>
        /// The port that already carries the frame handler; comparing against it keeps each port
        /// from getting the handler again on later ticks.
        /// </summary>
        private object hooked_port = null;
        private Stopwatch measure = new Stopwatch();
        private ulong frame_count = 0;

        private mt_devicelist mt_devicelist1;
        private mt_heatmap mt_heatmap1;
        private mt_valuemap mt_valuemap1;
        private mt_rtstate mt_rtstate1;
        private Timer timer_frame;
        private System.ComponentModel.IContainer components = null;

        [STAThread]
        public static void Main()
        {
            Application.Run(new main_form());
        }

        public main_form()
        {
            InitializeComponent();
            // The parser and both maps are set up for the same 20 × 50 grid that the handler cuts
            // from each frame.
            mtlib.init(ROW, COL);
            mt_heatmap1.init(ROW, COL, 4, 2.0);
            mt_heatmap1.clear();
            mt_valuemap1.init(ROW, COL, 2.0);
        }

        // Asks the connected USB device for a frame; a new port gets the frame handler first.
        private void timer_frame_Tick(object sender, EventArgs e)
        {
            var port = mt_devicelist1.serialPort;
            if (!mt_devicelist1.DeviceIsConnected() || port == null || !port.IsOpen) return;
            if (hooked_port != port)
            {
                hooked_port = port;
                frame_count = 0;
                measure.Restart();
                port.DataReceived += (s, ev) =>
                {
                    // This runs on the port's receive thread, not the UI thread, so it only reads
                    // and parses and leaves drawing to BeginInvoke.
                    byte[] buffer = new byte[port.BytesToRead];
                    int size = port.Read(buffer, 0, buffer.Length);
                    if (mtlib.parsing(buffer, size))
                    {
                        // A copy is taken so that later parsing into packet_buffer cannot change
                        // these bytes while the draw is still queued.
                        byte[] frame = mtlib.packet_buffer.Take(ROW * COL).ToArray();
                        BeginInvoke(new MethodInvoker(() => draw_frame(frame)));
                    }
                };
            }
            mtlib.serial_command(port);
        }

        private void draw_frame(byte[] frame)
        {
            frame_count++;
            ulong seconds = (ulong)measure.Elapsed.TotalSeconds;
            ulong[] state = new ulong[7];
            state[0] = seconds;
            state[1] = frame_count;
            // Whole frames per second over whole seconds: 250 frames after 10.7 s gives 250 / 10 =
            // 25. In the first second the divisor is 0, so the count itself is shown.
            state[2] = seconds > 0 ? frame_count / seconds : frame_count;
            state[3] = (ulong)frame.Count(v => v > 0);
            state[4] = frame.Max();
            state[5] = frame.Min();
            state[6] = (ulong)frame.Sum(v => (long)v);
            mt_heatmap1.draw(frame, 2.0);
            mt_valuemap1.draw(frame, 2.0);
            mt_rtstate1.draw(state);
        }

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
            this.components = new System.ComponentModel.Container();
            this.mt_devicelist1 = new mt_devicelist();
            this.mt_heatmap1 = new mt_heatmap();
            this.mt_valuemap1 = new mt_valuemap();
            this.mt_rtstate1 = new mt_rtstate();
            this.timer_frame = new Timer(this.components);
            this.SuspendLayout();
            // 
            // mt_devicelist1
            // 
            this.mt_devicelist1.Location = new System.Drawing.Point(10, 10);
            this.mt_devicelist1.Name = "mt_devicelist1";
            // 
            // mt_heatmap1
            // 
            this.mt_heatmap1.Location = new System.Drawing.Point(380, 10);
            this.mt_heatmap1.Name = "mt_heatmap1";
            this.mt_heatmap1.Size = new System.Drawing.Size(500, 200);
            // 
            // mt_valuemap1
            // 
            this.mt_valuemap1.Location = new System.Drawing.Point(370, 220);
            this.mt_valuemap1.Name = "mt_valuemap1";
            // 
            // mt_rtstate1
            // 
            this.mt_rtstate1.Location = new System.Drawing.Point(900, 10);
            this.mt_rtstate1.Name = "mt_rtstate1";
            // 
            // timer_frame
            // 
            this.timer_frame.Enabled = true;
            this.timer_frame.Interval = 100;
            this.timer_frame.Tick += new EventHandler(this.timer_frame_Tick);
            // 
            // main_form
            // 
            this.BackColor = System.Drawing.Color.FromArgb(37, 37, 37);
            this.ClientSize = new System.Drawing.Size(1830, 770);
            this.Controls.Add(this.mt_devicelist1);
            this.Controls.Add(this.mt_heatmap1);
            this.Controls.Add(this.mt_valuemap1);
            this.Controls.Add(this.mt_rtstate1);
            this.Name = "main_form";
            this.Text = "telvaNex example";
            this.ResumeLayout(false);
        }
    }
}
