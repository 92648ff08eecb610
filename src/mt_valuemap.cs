/*
 * Label that shows a byte matrix as a grid of numbers, with row indices down the left and column
 * indices along the top. Each value is coloured by a jet colour map of the value times a scale
 * factor. init, or the Data_Row/Data_Col setters, fix the grid dimensions and size the control to
 * fit; draw then copies a row-major buffer and repaints. When the control has been resized from
 * outside, OnPaint searches for a font that makes the grid fit, then snaps Size to what it drew.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace telvaNex
{
    public class mt_valuemap : Label
    {
        private Size grid_size;
        /// <summary>
        /// Gray used for the headers before init and for cells in the bottom 8% of the colour
        /// range, which get this colour instead of a jet colour.
        /// </summary>
        private Color main_color = Color.FromArgb(44, 43, 44);

        private int DATA_ROW = 24;
        private int DATA_COL = 46;
        /// <summary>
        /// Row-major: cell (row, col) is DATA[row * DATA_COL + col], and after init the array holds
        /// exactly DATA_ROW * DATA_COL bytes.
        /// </summary>
        private byte[] DATA;
        /// <summary>
        /// Multiplier applied to each byte before colouring. With 2.0, raw values of 128 and above
        /// already clamp to the top of the 0 to 255 range.
        /// </summary>
        private double ZSCALE = 2.0;

        private bool check_init = false;

        private IContainer components = null;

        public mt_valuemap()
        {
            InitializeComponent();
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            init(DATA_ROW, DATA_COL, 2.0);
        }

        public override bool AutoSize
        {
            set { base.AutoSize = false; }
        }

        [Category("Data_Row"), Description("데이터의 행을 입력합니다")]
        public int Data_Row
        {
            set {
                // Changing either dimension reallocates DATA to zeros and resizes the control, so
                // any values shown before are lost.
                DATA_ROW = value;
                init(DATA_ROW, DATA_COL, 2.0);
            }
            get
            {
                return DATA_ROW;
            }
        }

        [Category("Data_Col"), Description("데이터의 열을 입력합니다")]
        public int Data_Col
        {
            set
            {
                DATA_COL = value;
                init(DATA_ROW, DATA_COL, 2.0);
            }
            get
            {
                return DATA_COL;
            }
        }

        /// <summary>
        /// The layout unit is the size of one space in the current font. Headers take 3 widths on
        /// the left and 2 heights on top, and each row adds 2 heights and each column 2 widths. The
        /// default 24 x 46 grid gives 95 widths by 50 heights.
        /// </summary>
        public void init(int row, int col, double zscale) {
            DATA_ROW = row;
            DATA_COL = col;

            Size textsize = TextRenderer.MeasureText(" ", Font);
            Point point_down = new Point(0, textsize.Height * 2);
            Point point_right = new Point(textsize.Width * 3, 0);

            for (int y = 0; y < DATA_ROW; y++)
            {
                point_down.Y += textsize.Height * 2;
            }

            for (int x = 0; x < DATA_COL; x++)
            {
                point_right.X += textsize.Width * 2;
            }

            DATA = new byte[DATA_ROW * DATA_COL];
            for (int i = 0; i < DATA_ROW * DATA_COL; i++)
                DATA[i] = 0;
            grid_size = new Size(point_right.X, point_down.Y);
            Size = grid_size;
            check_init = true;
        }

        /// <summary>
        /// Besides zeroing every cell, this resets ZSCALE to 2.0.
        /// </summary>
        public void clear() {
            draw(new byte[DATA_ROW * DATA_COL], 2.0);
        }

        /// <summary>
        /// data must hold at least DATA_ROW * DATA_COL bytes in row-major order. A shorter array
        /// throws, extra bytes are ignored, and the bytes are copied, so the caller may reuse its
        /// buffer.
        /// </summary>
        public void draw(byte[] data, double zscale) {
            for (int i = 0; i < DATA_ROW*DATA_COL; i++)
            {
                DATA[i] = data[i];
            }
            ZSCALE = zscale;
            Refresh();
        }

        /// <summary>
        /// Same geometry as init, computed for a candidate font without touching the control, so
        /// OnPaint can test whether that font would fit.
        /// </summary>
        private Size Get_size(Font font) {
            Size textsize = TextRenderer.MeasureText(" ", font);
            Point point_down = new Point(0, textsize.Height * 2);
            Point point_right = new Point(textsize.Width * 3, 0);

            for (int y = 0; y < DATA_ROW; y++)
            {
                point_down.Y += textsize.Height * 2;
            }

            for (int x = 0; x < DATA_COL; x++)
            {
                point_right.X += textsize.Width * 2;
            }

            return new Size(point_right.X, point_down.Y);
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (check_init) {
                // grid_size holds the extent the grid last occupied, so the font is recalculated
                // only after the control has been resized.
                if (Size.Width != grid_size.Width || Size.Height != grid_size.Height) {
                    // Starts from the larger of the two ratios. For example, a grid_size of 200 x
                    // 100 resized to 300 x 120 gives ratios 1.5 and 1.2, so a 6.75pt font becomes
                    // about 10.1pt; the loop below then shrinks it.
                    float ratio_width = (float)Size.Width / grid_size.Width;
                    float ratio_height = (float)Size.Height / grid_size.Height;
                    Font temp_font;
                    if (ratio_width > ratio_height)
                    {
                        float temp = Font.SizeInPoints * ratio_width;
                        // A scaled size under 6pt becomes 5pt. Each new Font here is built from
                        // name and size only, so it has regular style rather than the bold set in
                        // InitializeComponent.
                        if (temp < 6.0f)
                            temp_font = new Font(Font.Name, 5.0f);
                        else
                            temp_font = new Font(Font.Name, temp);
                    }
                    else
                    {
                        float temp = Font.SizeInPoints * ratio_height;
                        if (temp < 6.0f)
                            temp_font = new Font(Font.Name, 5.0f);
                        else
                            temp_font = new Font(Font.Name, temp);
                    }

                    Size font_size = Get_size(temp_font);

                    // Shrinks by 1% per step. Stops once a step would reach 6pt or less, and keeps
                    // the current size even if the grid still overflows. Each candidate it passes
                    // over is released.
                    while (font_size.Width > Size.Width || font_size.Height > Size.Height)
                    {
                        Font last_font = temp_font;
                        float temp_ = temp_font.SizeInPoints * 0.99f;
                        if (temp_ > 6.0f)
                        {
                            temp_font = new Font(temp_font.Name, temp_);
                            font_size = Get_size(temp_font);
                        }
                        else
                        {
                            temp_font = new Font(temp_font.Name, temp_font.SizeInPoints);
                            font_size = Get_size(temp_font);
                            last_font.Dispose();
                            break;
                        }
                        last_font.Dispose();
                    }

                    // Later paints and Get_size calls measure from this font, so the search runs
                    // again only from the new size.
                    Font = temp_font;
                }
                Size textsize = TextRenderer.MeasureText(" ", Font);
                Point point_down = new Point(0, textsize.Height * 2);
                Point point_right = new Point(textsize.Width * 3, 0);
                Point temp_point = new Point(textsize.Width * 3, textsize.Height * 2);

                int num = 0;
                for (int row = 0; row < DATA_ROW; row++)
                {
                    // Indices and values are all left-padded to three characters, so numbers of
                    // one to three digits end at the same column in the Consolas font set by the
                    // designer.
                    string text = row.ToString().PadLeft(3, ' ');
                    TextRenderer.DrawText(e.Graphics, text, Font, point_down, Color.White);
                    point_down.Y += textsize.Height * 2;
                }

                for (int col = 0; col < DATA_COL; col++)
                {
                    string text = col.ToString().PadLeft(3, ' ');
                    TextRenderer.DrawText(e.Graphics, text, Font, point_right, Color.White);
                    point_right.X += textsize.Width * 2;
                }

                for (int row = 0; row < DATA_ROW; row++)
                {
                    for (int col = 0; col < DATA_COL; col++)
                    {
                        string text = DATA[num].ToString().PadLeft(3, ' ');
                        // Each cell is placed from its row and column rather than accumulated: x =
                        // 3w + 2w*col and y = 2h + 2h*row, matching the header spacing.
                        temp_point.X = textsize.Width*3 + textsize.Width * 2 * col;
                        temp_point.Y = textsize.Height*2 + textsize.Height * 2 * row;
                        // The colour comes from the scaled value, while the printed text stays the
                        // raw byte.
                        int[] color = jet(0, 255, DATA[num] * ZSCALE);
                        TextRenderer.DrawText(e.Graphics, text, Font, temp_point, Color.FromArgb(color[0], color[1], color[2]));
                        num++;
                    }
                }

                // The control snaps to the extent actually drawn. grid_size then equals Size, so
                // the next paint skips the font search unless the control is resized again.
                grid_size = new Size(point_right.X, point_down.Y);
                if (grid_size != Size)
                {
                    Size = grid_size;
                }
            }
            else
            {
                // Before init has run, only the row and column headers are drawn, in main_color,
                // with no cells.
                Size textsize = TextRenderer.MeasureText(" ", Font);
                Point point_down = new Point(0, textsize.Height * 2);
                Point point_right = new Point(textsize.Width * 3, 0);
                for (int row = 0; row < DATA_ROW; row++)
                {
                    string text = row.ToString().PadLeft(3, ' ');
                    TextRenderer.DrawText(e.Graphics, text, Font, point_down, main_color);
                    point_down.Y += textsize.Height * 2;
                }

                for (int col = 0; col < DATA_COL; col++)
                {
                    string text = col.ToString().PadLeft(3, ' ');
                    TextRenderer.DrawText(e.Graphics, text, Font, point_right, main_color);
                    point_right.X += textsize.Width * 2;
                }
            }
        }

        /// <summary>
        /// Maps x, clamped to [min, max], onto a piecewise-linear scale that runs from blue toward
        /// cyan, green, yellow and red. The lowest 8% of the range returns main_color instead. The
        /// result is R, G and B as integers from 0 to 255.
        /// </summary>
        private int[] jet(int min, int max, double x)
        {
            double r, g, b;
            int R = main_color.R; int G = main_color.G; int B = main_color.B;

            r = 1; g = 1; b = 1;
            if (x < min) x = min;
            if (x > max) x = max;
            double dx = max - min;

            // With min 0 and max 255 this band ends at 20.4, so with ZSCALE 2.0 raw bytes 0 to 10
            // are drawn in main_color.
            if (x < (min + 0.08 * dx))
            {
                r = (double)R / 255;
                g = (double)G / 255;
                b = (double)B / 255;
            }
            else if (x < (min + 0.25 * dx))
            {
                r = 0; g = 4.0 * (x - min) / dx;
            }
            else if (x < (min + 0.5 * dx))
            {
                // For example, a byte of 50 with ZSCALE 2.0 gives x = 100, which falls in this
                // band. Then b = 1 + 4*(63.75 - 100)/255 ≈ 0.43, and the colour is about (0, 255,
                // 110).
                r = 0; b = 1.0 + 4 * (min + 0.25 * dx - x) / dx;
            }
            else if (x < (min + 0.75 * dx))
            {
                r = 4 * (x - min - 0.5 * dx) / dx; b = 0;
            }
            else
            {
                // At x = max, g falls to 0, giving pure red (255, 0, 0).
                g = 1 + 4 * (min + 0.75 * dx - x) / dx; b = 0;
            }
            return new int[] { (int)(255 * r), (int)(255 * g), (int)(255 * b) };
        }

        protected override void Dispose(bool disposing) {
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
            // mt_valuemap
            // 
            this.BackColor = System.Drawing.Color.Transparent;
            this.Font = new System.Drawing.Font("Consolas", 6.75F, System.Drawing.FontStyle.Bold);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
