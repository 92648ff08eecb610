/*
 * Draws a flat, bordered button by hand: a background, an optional border and centred text, each
 * in either the normal or the hover colours. Mouse enter and leave flip a single hover flag and
 * invalidate, and OnPaint reads that flag to pick the colour pair. Every appearance setter stores
 * its value and invalidates, so a change shows at the next paint.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace telvaNex
{
    /// <summary>
    /// Flat button with a border. Its text is drawn centred, in the Leave colours normally and in
    /// the Hover colours while the mouse is over it.
    /// </summary>
    public class mt_btn2 : UserControl
    {
        private string content = "";
        /// <summary>
        /// True only between a mouse enter and the following leave; OnPaint chooses both background
        /// and text colour from it.
        /// </summary>
        private bool check_hover = false;

        private Color border_color = Color.FromArgb(100, 100, 100);
        private int border_size = 1;
        private Color leave_color = Color.FromArgb(37, 37, 37);
        private Color leave_fontcolor = Color.FromArgb(250, 250, 250);
        private Color hover_color = Color.FromArgb(58, 58, 58);
        private Color hover_fontcolor = Color.FromArgb(250, 250, 250);
        private Font text_font;

        private IContainer components = null;

        public mt_btn2()
        {
            InitializeComponent();
            // User painting with AllPaintingInWmPaint and double buffering has OnPaint draw
            // everything off-screen with no separate background erase, so changing the hover state
            // does not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        }

        [Category("Content"), Description("버튼의 글자를 입력합니다")]
        public string Content
        {
            set { content = value; Invalidate(); }
            get { return content; }
        }

        // The same value as Content, under the name the handlers read and write.
        [Browsable(false)]
        public string text
        {
            set { Content = value; }
            get { return Content; }
        }

        [Category("Border_Color"), Description("테두리 색을 입력합니다")]
        public Color Border_Color
        {
            set { border_color = value; Invalidate(); }
            get { return border_color; }
        }

        [Category("Border_Size"), Description("테두리 두께를 입력합니다")]
        public int Border_Size
        {
            set { border_size = value; Invalidate(); }
            get { return border_size; }
        }

        [Category("Leave_Color"), Description("배경 색을 입력합니다")]
        public Color Leave_Color
        {
            set { leave_color = value; Invalidate(); }
            get { return leave_color; }
        }

        [Category("Leave_fontColor"), Description("글자 색을 입력합니다")]
        public Color Leave_fontColor
        {
            set { leave_fontcolor = value; Invalidate(); }
            get { return leave_fontcolor; }
        }

        [Category("Hover_Color"), Description("마우스가 위에 있을 때의 배경 색을 입력합니다")]
        public Color Hover_Color
        {
            set { hover_color = value; Invalidate(); }
            get { return hover_color; }
        }

        [Category("Hover_fontColor"), Description("마우스가 위에 있을 때의 글자 색을 입력합니다")]
        public Color Hover_fontColor
        {
            set { hover_fontcolor = value; Invalidate(); }
            get { return hover_fontcolor; }
        }

        [Category("Text_Font"), Description("글자 폰트를 입력합니다")]
        public Font Text_Font
        {
            set { text_font = value; Invalidate(); }
            // With no font set, or after setting null, the control's own Font is returned, so
            // painting always has a font to draw with.
            get { return text_font ?? Font; }
        }

        protected override void OnMouseEnter(System.EventArgs e)
        {
            check_hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(System.EventArgs e)
        {
            check_hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clear fills the whole surface with the current state's background, replacing
            // everything the previous paint left.
            e.Graphics.Clear(check_hover ? hover_color : leave_color);
            // A border size of zero or less draws no border at all.
            if (border_size > 0)
            {
                // The pen is centred on the rectangle, so it is inset by half its width to stay
                // inside the control.
                using (Pen pen = new Pen(border_color, border_size))
                {
                    float half = border_size / 2.0f;
                    // For Border_Size 2 on the default 86 × 36 control, the rectangle runs from 1
                    // to 85 across and 1 to 35 down. The 2-pixel pen then covers 0 to 86 and 0 to
                    // 36, exactly the control's edges.
                    e.Graphics.DrawRectangle(pen, half, half, Width - border_size, Height - border_size);
                }
            }
            // The text is centred on the whole client area, so a thick border does not move it,
            // and it is drawn last so it stays above the border.
            TextRenderer.DrawText(e.Graphics, content, Text_Font, ClientRectangle, check_hover ? hover_fontcolor : leave_fontcolor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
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
            // mt_btn2
            // 
            this.Name = "mt_btn2";
            this.Size = new System.Drawing.Size(86, 36);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
