// Replaces Emgu CV for this project: the colour types, the line segment and the OpenCV constants
// that src/klib.cs uses.
namespace Emgu.CV.Structure
{
    using System;
    using System.Drawing;

    /// <summary>
    /// A pixel colour: Dimension channels, read and written by index in the image's channel order.
    /// </summary>
    public interface IColor
    {
        int Dimension { get; }
        double this[int channel] { get; set; }
    }

    /// <summary>
    /// A colour pixel, channels 0, 1 and 2 being blue, green and red.
    /// </summary>
    public struct Bgr : IColor
    {
        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }

        public int Dimension { get { return 3; } }

        public double this[int channel]
        {
            get { return channel == 0 ? Blue : channel == 1 ? Green : Red; }
            set
            {
                if (channel == 0) Blue = value;
                else if (channel == 1) Green = value;
                else Red = value;
            }
        }
    }

    /// <summary>
    /// A grey pixel of one channel.
    /// </summary>
    public struct Gray : IColor
    {
        public Gray(double intensity) : this()
        {
            Intensity = intensity;
        }

        public double Intensity { get; set; }

        public int Dimension { get { return 1; } }

        public double this[int channel]
        {
            get { return Intensity; }
            set { Intensity = value; }
        }
    }

    /// <summary>
    /// The segment from P1 to P2.
    /// </summary>
    public struct LineSegment2D
    {
        public LineSegment2D(Point p1, Point p2) : this()
        {
            P1 = p1;
            P2 = p2;
        }

        public Point P1 { get; set; }
        public Point P2 { get; set; }

        /// <summary>
        /// The signed turn in degrees, in (-180, 180], from the other segment's direction to this
        /// one's.
        /// </summary>
        public double GetExteriorAngleDegree(LineSegment2D otherLine)
        {
            double x1 = otherLine.P2.X - otherLine.P1.X, y1 = otherLine.P2.Y - otherLine.P1.Y;
            double x2 = P2.X - P1.X, y2 = P2.Y - P1.Y;
            double angle = Math.Atan2(x1 * y2 - y1 * x2, x1 * x2 + y1 * y2) * 180 / Math.PI;
            return angle <= -180 ? angle + 360 : angle;
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum TM_TYPE
    {
        CV_TM_CCOEFF_NORMED = 5
    }

    public enum CHAIN_APPROX_METHOD
    {
        CV_CHAIN_APPROX_SIMPLE = 2
    }

    public enum RETR_TYPE
    {
        CV_RETR_TREE = 3
    }
}
