/*
 * A ListView that turns on double-buffered, all-in-paint drawing and asks for notification
 * messages. It forwards every notification to the base handler except message 0x14.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace telvaNex
{
    public class mt_listview : ListView
    {
        private System.ComponentModel.IContainer components = null;
        public mt_listview()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // EnableNotifyMessage makes the control call OnNotifyMessage, where the filter below
            // runs.
            SetStyle(ControlStyles.EnableNotifyMessage, true);
            InitializeComponent();
        }

        protected override void OnNotifyMessage(Message m)
        {
            //Filter out the WM_ERASEBKGND message
            if (m.Msg != 0x14)
            {
                base.OnNotifyMessage(m);
            }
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
            this.SuspendLayout();
            // 
            // mt_listview
            // 
            this.ResumeLayout(false);

        }
    }
}
