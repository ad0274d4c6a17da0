// Replaces Emgu CV for this project: the image and matrix types that src/klib.cs uses. Pixels live
// in managed arrays; all image work is handed on to OpenCV's C API through CvInvoke.
namespace Emgu.CV
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;

    /// <summary>
    /// An image of TColor pixels with TDepth (byte or float) channels, kept in Data[row, col,
    /// channel].
    /// </summary>
    public class Image<TColor, TDepth> : IDisposable
        where TColor : struct, IColor
        where TDepth : struct
    {
        private static readonly int Channels = new TColor().Dimension;

        public Image(int width, int height)
            : this(new TDepth[height, width, Channels])
        {
        }

        public Image(Size size)
            : this(size.Width, size.Height)
        {
        }

        /// <summary>
        /// Copies a bitmap's pixels as 24-bit B, G, R.
        /// </summary>
        public Image(Bitmap bmp)
            : this(bmp.Width, bmp.Height)
        {
            if (Channels != 3 || typeof(TDepth) != typeof(byte))
                throw new NotSupportedException("Only Image<Bgr, byte> is made from a Bitmap.");
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[Width * 3];
                for (int r = 0; r < Height; r++)
                {
                    Marshal.Copy(bits.Scan0 + r * bits.Stride, row, 0, row.Length);
                    Buffer.BlockCopy(row, 0, Data, r * row.Length, row.Length);
                }
            }
            finally
            {
                bmp.UnlockBits(bits);
            }
        }

        internal Image(TDepth[,,] data)
        {
            Data = data;
        }

        public TDepth[,,] Data { get; private set; }

        public int Width { get { return Data.GetLength(1); } }

        public int Height { get { return Data.GetLength(0); } }

        public Size Size { get { return new Size(Width, Height); } }

        /// <summary>
        /// One channel as a grey image; setting it copies a grey image into that channel.
        /// </summary>
        public Image<Gray, TDepth> this[int channel]
        {
            get
            {
                Image<Gray, TDepth> result = new Image<Gray, TDepth>(Width, Height);
                for (int r = 0; r < Height; r++)
                    for (int c = 0; c < Width; c++)
                        result.Data[r, c, 0] = Data[r, c, channel];
                return result;
            }
            set
            {
                for (int r = 0; r < Height; r++)
                    for (int c = 0; c < Width; c++)
                        Data[r, c, channel] = value.Data[r, c, 0];
            }
        }

        public TColor this[int row, int col]
        {
            get
            {
                IColor color = new TColor();
                for (int i = 0; i < Channels; i++)
                    color[i] = System.Convert.ToDouble(Data[row, col, i]);
                return (TColor)color;
            }
            set
            {
                for (int i = 0; i < Channels; i++)
                    Data[row, col, i] = (TDepth)System.Convert.ChangeType(value[i], typeof(TDepth));
            }
        }

        /// <summary>
        /// A copy in the same colour, or colour to grey by cvCvtColor; the depth stays.
        /// </summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : struct
        {
            Image<TOtherColor, TOtherDepth> result = new Image<TOtherColor, TOtherDepth>(Width, Height);
            if (typeof(TDepth) != typeof(TOtherDepth))
                throw new NotSupportedException("Convert keeps the depth.");
            if (typeof(TColor) == typeof(TOtherColor))
                Array.Copy(Data, result.Data, Data.Length);
            else if (typeof(TColor) == typeof(Bgr) && typeof(TOtherColor) == typeof(Gray))
                Run(result, (src, dst) => CvInvoke.cvCvtColor(src, dst, CvInvoke.CV_BGR2GRAY));
            else
                throw new NotSupportedException("Convert turns Bgr to Gray only.");
            return result;
        }

        public Image<TColor, TDepth> PyrDown()
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>((Width + 1) / 2, (Height + 1) / 2);
            Run(result, (src, dst) => CvInvoke.cvPyrDown(src, dst, CvInvoke.CV_GAUSSIAN_5x5));
            return result;
        }

        public Image<TColor, TDepth> PyrUp()
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Width * 2, Height * 2);
            Run(result, (src, dst) => CvInvoke.cvPyrUp(src, dst, CvInvoke.CV_GAUSSIAN_5x5));
            return result;
        }

        /// <summary>
        /// Canny edges with high threshold thresh and low threshold threshLinking, aperture 3.
        /// </summary>
        public Image<Gray, byte> Canny(double thresh, double threshLinking)
        {
            return Canny(threshLinking, thresh, 3);
        }

        internal Image<Gray, byte> Canny(double threshold1, double threshold2, int aperture)
        {
            Image<Gray, byte> result = new Image<Gray, byte>(Width, Height);
            Run(result, (src, dst) => CvInvoke.cvCanny(src, dst, threshold1, threshold2, aperture));
            return result;
        }

        /// <summary>
        /// Dilation by the default 3×3 element, iterations times.
        /// </summary>
        public Image<TColor, TDepth> Dilate(int iterations)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Width, Height);
            Run(result, (src, dst) => CvInvoke.cvDilate(src, dst, IntPtr.Zero, iterations));
            return result;
        }

        /// <summary>
        /// Erosion by the default 3×3 element, iterations times.
        /// </summary>
        public Image<TColor, TDepth> Erode(int iterations)
        {
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(Width, Height);
            Run(result, (src, dst) => CvInvoke.cvErode(src, dst, IntPtr.Zero, iterations));
            return result;
        }

        /// <summary>
        /// Contours of a copy of this image (cvFindContours changes its input), kept in storage.
        /// Returns the first contour, or null when there is none.
        /// </summary>
        public Contour<Point> FindContours(CHAIN_APPROX_METHOD method, RETR_TYPE type, MemStorage stor)
        {
            IntPtr first;
            using (CvArr copy = new Image<TColor, TDepth>((TDepth[,,])Data.Clone()).Pin())
            {
                CvInvoke.cvFindContours(copy.Ptr, stor.Ptr, out first, Marshal.SizeOf(typeof(CvContour)), (int)type, (int)method, new CvPoint());
            }
            return first == IntPtr.Zero ? null : new Contour<Point>(first);
        }

        /// <summary>
        /// A copy of the pixels inside rect, which must lie inside the image.
        /// </summary>
        public Image<TColor, TDepth> GetSubRect(Rectangle rect)
        {
            if (rect.X < 0 || rect.Y < 0 || rect.Width < 0 || rect.Height < 0 || rect.Right > Width || rect.Bottom > Height)
                throw new ArgumentOutOfRangeException("rect");
            Image<TColor, TDepth> result = new Image<TColor, TDepth>(rect.Width, rect.Height);
            int size = Buffer.ByteLength(Data) / Data.Length * Channels;
            for (int r = 0; r < rect.Height; r++)
                Buffer.BlockCopy(Data, ((rect.Y + r) * Width + rect.X) * size, result.Data, r * rect.Width * size, rect.Width * size);
            return result;
        }

        /// <summary>
        /// cvMatchTemplate of template over this image: a (W-w+1)×(H-h+1) map of scores.
        /// </summary>
        public Image<Gray, float> MatchTemplate(Image<TColor, TDepth> template, TM_TYPE method)
        {
            Image<Gray, float> result = new Image<Gray, float>(Width - template.Width + 1, Height - template.Height + 1);
            using (CvArr src = Pin())
            using (CvArr templ = template.Pin())
            using (CvArr dst = result.Pin())
            {
                CvInvoke.cvMatchTemplate(src.Ptr, templ.Ptr, dst.Ptr, (int)method);
            }
            return result;
        }

        /// <summary>
        /// The pixels are managed memory that the collector frees.
        /// </summary>
        public void Dispose()
        {
        }

        internal CvArr Pin()
        {
            int depth = typeof(TDepth) == typeof(float) ? 5 : 0;
            return new CvArr(Data, Height, Width, depth + ((Channels - 1) << 3));
        }

        private void Run<TC, TD>(Image<TC, TD> result, Action<IntPtr, IntPtr> call)
            where TC : struct, IColor
            where TD : struct
        {
            using (CvArr src = Pin())
            using (CvArr dst = result.Pin())
            {
                call(src.Ptr, dst.Ptr);
            }
        }
    }

    /// <summary>
    /// A matrix of TDepth values in Data[row, col].
    /// </summary>
    public class Matrix<TDepth> where TDepth : struct
    {
        internal Matrix(TDepth[,] data)
        {
            Data = data;
        }

        public TDepth[,] Data { get; private set; }

        public TDepth this[int row, int col]
        {
            get { return Data[row, col]; }
        }
    }
}
