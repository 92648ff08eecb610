/*
 * Draws a grid of byte samples as a colored heat image inside a picture box. init fixes the grid
 * size, the upsampling factor and the value scale, and it must run before draw or clear. draw
 * scales each sample, upsamples the grid with a cubic kernel and maps every value through a
 * five-band color ramp. It then swaps a freshly scaled bitmap into Image. The background color
 * read by init fills the lowest band, so a later BackColor change shows only after init runs
 * again.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace telvaNex
{
    public class mt_heatmap : PictureBox
    {
        /// <summary>
        /// Sample grid size. Incoming byte arrays need at least DATA_ROW * DATA_COL entries, which
        /// are read row by row.
        /// </summary>
        private int DATA_ROW;
        private int DATA_COL;

        /// <summary>
        /// Upsampled grid size, each data dimension times INTERPSCALE, so 24 rows at scale 4 give
        /// 96.
        /// </summary>
        private int INTERPSCALE_ROW;
        private int INTERPSCALE_COL; // interpolate scale by pixel

        /// <summary>
        /// Output pixels per sample step. A scale of 1 reproduces the samples exactly, because the
        /// fraction fed to the cubic is then always 0.
        /// </summary>
        private int INTERPSCALE = 4; // interpolate scale

        /// <summary>
        /// Multiplier applied to every raw byte before coloring. Products above 255 saturate to the
        /// top color because jet clamps them, so with 2 a raw 128 becomes 256 and is drawn as 255.
        /// </summary>
        private double ZSCALE = 2;

        /// <summary>
        /// Background channels as 0..1 fractions, copied from BackColor in init and used for values
        /// in the lowest 8% band.
        /// </summary>
        private double back_r;
        private double back_g;
        private double back_b;

        private System.ComponentModel.IContainer components = null;

        public mt_heatmap()
        {
            InitializeComponent();
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
        }

        public void init(int row, int col,int interpscale,double zscale)
        {
            INTERPSCALE = interpscale;
            DATA_ROW = row;
            DATA_COL = col;
            ZSCALE = zscale;
            // These sizes are derived only here, so changing row, col or scale needs a new init
            // call.
            INTERPSCALE_ROW = DATA_ROW * INTERPSCALE;
            INTERPSCALE_COL = DATA_COL * INTERPSCALE;
            back_r = BackColor.R / 255.0;
            back_g = BackColor.G / 255.0;
            back_b = BackColor.B / 255.0;
        }

        public void clear()
        {
            // A zero frame of the current grid size falls wholly in the lowest band, so the image
            // shows only the background color. The zscale passed has no effect on zeros.
            draw(new byte[DATA_ROW*DATA_COL],2.0);
        }

        public void draw(byte[] data, double zscale)
        {
            // ZSCALE must be set before Convert_Array2D runs, because that method reads it.
            ZSCALE = zscale;
            Draw_Heatmap(interp2D(Convert_Array2D(data)));
        }

        // Draw Thermal Image
        private void Draw_Heatmap(int[,] data)
        {
            // The last INTERPSCALE - 1 upsampled rows and columns lie past the last sample and are
            // cut off, so the image edge sits on the last sample. For example, 46 columns at scale
            // 4 give 184 - 3 = 181 pixels, which is 45 * 4 + 1.
            int buffer_row = INTERPSCALE_ROW - (INTERPSCALE - 1);
            int buffer_col = INTERPSCALE_COL - (INTERPSCALE - 1);
            Bitmap bitmap = new Bitmap(buffer_col, buffer_row);
            Rectangle rect = new Rectangle(0, 0, buffer_col, buffer_row);
            // A new Bitmap defaults to 32 bpp ARGB, stored as blue, green, red, alpha, four bytes
            // per pixel with a row stride of width * 4. That is why index steps by 4 and the RGB
            // triple is written in reverse.
            System.Drawing.Imaging.BitmapData data_bitmap = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmap.PixelFormat);
            IntPtr ptr_bitmap = data_bitmap.Scan0;
            int bitmap_size = buffer_row * buffer_col * 4;
            byte[] data_image = new byte[bitmap_size];
            // Every byte copied in is overwritten by the loop below.
            Marshal.Copy(ptr_bitmap, data_image, 0, bitmap_size);
            int index = 0;
            for (int j = 0; j < buffer_row; j++)
            {
                for (int i = 0; i < buffer_col; i++)
                {
                    index = j * (buffer_col * 4) + i * 4;
                    // jet returns red, green and blue in that order and clamps values outside
                    // 0..255.
                    int[] color = jet(0, 255, data[j, i]);
                    data_image[index] = (byte)color[2];
                    data_image[index + 1] = (byte)color[1];
                    data_image[index + 2] = (byte)color[0];
                    data_image[index + 3] = 255;
                }
            }
            // The pixels are copied back before UnlockBits so that they land in bitmap.
            Marshal.Copy(data_image, 0, ptr_bitmap, bitmap_size);
            bitmap.UnlockBits(data_bitmap);

            // The bitmap is rescaled to the current control size on every draw. Resizing the
            // control takes effect on the next frame. The frame it replaces is released.
            Image last_image = Image;
            Image = new Bitmap(bitmap, Size);
            bitmap.Dispose();
            if (last_image != null) last_image.Dispose();
        }


        // 1D array to 2D array(column first)
        private int[,] Convert_Array2D(byte[] data)
        {
            // Fills the grid row by row from consecutive bytes. Each value is multiplied by ZSCALE
            // and truncated toward zero.
            int index = 0;
            int[,] s = new int[DATA_ROW, DATA_COL];
            for (int j = 0; j < DATA_ROW; j++)
            {
                for (int i = 0; i < DATA_COL; i++)
                {
                    s[j, i] = (int)(data[index++] * ZSCALE);
                }
            }
            return s;
        }


        // Interpolate 2D Array(Bi-Cubic)
        //https://en.wikipedia.org/wiki/Bicubic_interpolation
        private int[,] interp2D(int[,] data)
        {
            int[,] result = new int[INTERPSCALE_ROW, INTERPSCALE_COL];
            double c1, c2, c3, c4;
            int x1, x2, x3, x4, y1, y2, y3, y4;
            for (int j = 0; j < INTERPSCALE_ROW; j++)
            {
                for (int i = 0; i < INTERPSCALE_COL; i++)
                {
                    // Output pixel i maps back to data coordinate i / INTERPSCALE. With scale 4, i
                    // = 5 gives 1.25, so x2 = 1, the neighbors are 0, 2 and 3, and the fraction x
                    // is 0.25.
                    double t1 = (double)i / INTERPSCALE;
                    double t2 = (double)j / INTERPSCALE;
                    x2 = (int)t1;//int
                    // Neighbors outside the grid clamp to the nearest edge sample, so edges repeat
                    // instead of reading out of range.
                    x1 = x2 - 1; if (x1 < 0) x1 = 0;
                    x3 = x2 + 1; if (x3 >= DATA_COL) x3 = DATA_COL - 1;
                    x4 = x2 + 2; if (x4 >= DATA_COL) x4 = DATA_COL - 1;

                    double x = t1 - x2;

                    y2 = (int)t2;
                    y1 = y2 - 1; if (y1 < 0) y1 = 0;
                    y3 = y2 + 1; if (y3 >= DATA_ROW) y3 = DATA_ROW - 1;
                    y4 = y2 + 2; if (y4 >= DATA_ROW) y4 = DATA_ROW - 1;

                    double y = t2 - y2;

                    // Four horizontal passes, one per neighboring row, are followed by one
                    // vertical pass over their results to give the 2D value.
                    c1 = cubicci(data[y1, x1], data[y1, x2], data[y1, x3], data[y1, x4], x);
                    c2 = cubicci(data[y2, x1], data[y2, x2], data[y2, x3], data[y2, x4], x);
                    c3 = cubicci(data[y3, x1], data[y3, x2], data[y3, x3], data[y3, x4], x);
                    c4 = cubicci(data[y4, x1], data[y4, x2], data[y4, x3], data[y4, x4], x);

                    double c_temp = cubicci(c1, c2, c3, c4, y);
                    if (c_temp < 0.0) c_temp = 0.0;//fix negative value
                    // Values above 255 are not clamped here. jet saturates them when coloring.
                    result[j, i] = (int)c_temp;
                }
            }
            return result;
        }

        // Jet Type Color Change
        //https://kr.mathworks.com/help/matlab/ref/jet.html
        private int[] jet(int min, int max, int x)
        {
            // Every channel starts at full. Each band sets only the channels it changes.
            double red = 1.0, green = 1.0, blue = 1.0;
            if (x < min)
                x = min;
            if (x > max)
                x = max;

            double dx = max - min;
            // With min 0 and max 255, values under 20.4 get the background. Up to 63.75 green
            // rises from 0.32 with blue full. Up to 127.5 blue falls to 0 with green full. Up to
            // 191.25 red rises with green full. Above that green falls to 0 at 255, leaving red.
            if (x < (min + 0.08 * dx))
            {
                red = back_r; green=back_g;blue=back_b;
            }
            else if (x < (min + 0.25 * dx))
            {
                red = 0.0;
                green = 4 * (x - min) / dx;
            }
            else if (x < (min + 0.5 * dx))
            {
                red = 0.0;
                blue = 1.0 + 4.0 * (min + 0.25 * dx - x) / dx;
            }
            else if (x < (min + 0.75 * dx))
            {
                red = 4 * (x - min - 0.5 * dx) / dx;
                blue = 0.0;
            }
            else
            {
                green = 1.0 + 4 * (min + 0.75 * dx - x) / dx;
                blue = 0.0;
            }
            int[] result = new int[3];
            // Channel fractions in 0..1 are truncated to whole 0..255 levels.
            result[0] = (int)(255.0 * red);
            result[1] = (int)(255.0 * green);
            result[2] = (int)(255.0 * blue);
            return result;
        }

        private double cubicci(double v1, double v2, double v3, double v4, double d)//value and d=normalize_x
        {
            double result;
            double c0, c1, c2, c3;

            // The polynomial passes through v2 at d = 0 and v3 at d = 1, and v1 and v4 shape the
            // curve between them. For inputs 0, 10, 20, 30 at d = 0.5 it gives 15.
            c0 = v2;
            c1 = -v1 + v3;
            c2 = 2 * v1 - 2 * v2 + v3 - v4;
            c3 = -v1 + v2 - v3 + v4;

            // Horner form of c0 + c1*d + c2*d^2 + c3*d^3.
            result = c0 + (c1 + (c2 + c3 * d) * d) * d;
            return result;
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
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // mt_heatmap
            // 
            this.Size = new System.Drawing.Size(200, 200);
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
