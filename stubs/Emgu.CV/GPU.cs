// Replaces Emgu CV for this project. A plain stand-in for the CUDA device, which these machines do
// not have: a GpuImage keeps its pixels in host memory, and GpuInvoke runs the same OpenCV calls as
// the CPU image. The stand-in device is always there.
namespace Emgu.CV.GPU
{
    using System;
    using System.Drawing;
    using Emgu.CV.Structure;

    /// <summary>
    /// A CUDA stream; the stand-in runs every call at once, so callers pass null.
    /// </summary>
    public class Stream
    {
    }

    public class GpuImage<TColor, TDepth> : IDisposable
        where TColor : struct, IColor
        where TDepth : struct
    {
        internal Image<TColor, TDepth> Host;

        public GpuImage()
        {
        }

        /// <summary>
        /// Uploads a copy of image.
        /// </summary>
        public GpuImage(Image<TColor, TDepth> image)
        {
            Host = image.Convert<TColor, TDepth>();
        }

        public Size Size
        {
            get { return Host.Size; }
        }

        /// <summary>
        /// One grey image per channel.
        /// </summary>
        public GpuImage<Gray, TDepth>[] Split(Stream stream)
        {
            GpuImage<Gray, TDepth>[] channels = new GpuImage<Gray, TDepth>[Host.Data.GetLength(2)];
            for (int i = 0; i < channels.Length; i++)
                channels[i] = new GpuImage<Gray, TDepth> { Host = Host[i] };
            return channels;
        }

        public GpuImage<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : struct
        {
            return new GpuImage<TOtherColor, TOtherDepth> { Host = Host.Convert<TOtherColor, TOtherDepth>() };
        }

        /// <summary>
        /// Downloads a copy of the pixels.
        /// </summary>
        public Image<TColor, TDepth> ToImage()
        {
            return Host.Convert<TColor, TDepth>();
        }

        /// <summary>
        /// Downloads a one-channel image as a matrix.
        /// </summary>
        public Matrix<TDepth> ToMatrix()
        {
            TDepth[,] data = new TDepth[Host.Height, Host.Width];
            Buffer.BlockCopy(Host.Data, 0, data, 0, Buffer.ByteLength(data));
            return new Matrix<TDepth>(data);
        }

        public void Dispose()
        {
        }
    }

    public static class GpuInvoke
    {
        public static bool HasCuda
        {
            get { return true; }
        }

        /// <summary>
        /// cvCanny of src into dst, which may be the same image.
        /// </summary>
        public static void Canny(GpuImage<Gray, byte> src, GpuImage<Gray, byte> dst, double thresh1, double thresh2, int aperture, bool l2gradient)
        {
            dst.Host = src.Host.Canny(thresh1, thresh2, aperture | (l2gradient ? CvInvoke.CV_CANNY_L2_GRADIENT : 0));
        }
    }
}
