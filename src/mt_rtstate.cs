/*
 * Label that paints seven fixed "title : value" counter lines, one per text row. Callers pass new
 * counters to draw, which stores them as strings and repaints. OnPaint draws the lines and resizes
 * the control from the longest line, so its size follows the values rather than Text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace telvaNex
{
    public class mt_rtstate : Label
    {
        /// <summary>
        /// False until init has filled title and data, so a paint triggered by init's Size
        /// assignment draws nothing.
        /// </summary>
        private bool check_init = false;
        private string[] data = new string[7];
        private string[] title = new string[7];

        private System.ComponentModel.IContainer components = null;

        public mt_rtstate()
        {
            InitializeComponent();
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            init();
        }

        /// <summary>
        /// Any assigned value is ignored and false is passed instead, keeping Label's text-based
        /// autosizing off.
        /// </summary>
        public override bool AutoSize
        {
            set { base.AutoSize = false; }
        }

        private void init() {
            title[0] = "Measure Time(s) : ";
            title[1] = "Frame Count : ";
            title[2] = "Frame Rate(Hz) : ";
            title[3] = "Data Count : ";
            title[4] = "Data Max : ";
            title[5] = "Data Min : ";
            title[6] = "Data Sum : ";

            for (int i = 0; i < data.Length; i++) {
                data[i] = "0";
            }

            Size textsize = TextRenderer.MeasureText(" ", Font);
            int maxWidth = 0;

            int wid = 0;
            for (int i = 0; i < data.Length; i++) {
                string text = title[i] + data[i];
                wid = text.Length;
                if (maxWidth < wid)
                    maxWidth = wid;
            }
            // Width counts two characters per line height. The longest initial line, "Measure
            // Time(s) : 0", has 19 characters, so the width is 9 line heights after integer
            // division.
            Size = new Size((maxWidth/2) * textsize.Height, data.Length * textsize.Height);
            check_init = true;
        }

        /// <summary>
        /// value needs at least seven elements in title order, from index 0 (measure time) to 6
        /// (data sum). Shorter arrays throw, and extra elements are ignored.
        /// </summary>
        public void draw(ulong[] value) {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = value[i].ToString();
            }
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (check_init) {
                Size textsize = TextRenderer.MeasureText(" ", Font);
                Point point = new Point(0, 0);
                int maxWidth = 0;
                int temp = 0;

                for (int i = 0; i < data.Length; i++) {
                    string text = title[i] + data[i];
                    temp = text.Length;
                    if (maxWidth<temp)
                        maxWidth = temp;
                    
                    TextRenderer.DrawText(e.Graphics, title[i]+data[i], Font, point, ForeColor);
                    point.Y += textsize.Height;
                }

                // Height allows two line heights beyond the seven drawn lines, so the first paint
                // grows the control past the size init gave it.
                Size temp_size = new Size((maxWidth/2)*textsize.Height, (data.Length+2) * textsize.Height);

                if(Size!=temp_size)
                    Size = temp_size;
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

        #region 구성 요소 디자이너에서 생성한 코드

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // mt_rtstate
            // 
            this.BackColor = System.Drawing.Color.Transparent;
            this.Font = new System.Drawing.Font("Consolas", 8F);
            this.ForeColor = System.Drawing.Color.White;
            this.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
