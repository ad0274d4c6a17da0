// Replaces Emgu CV for this project: memory storage, contours over OpenCV's CvSeq, and the
// polyline helper that src/klib.cs uses.
namespace Emgu.CV
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using Emgu.CV.Structure;

    /// <summary>
    /// An OpenCV memory storage; contours found or approximated into it live until it is disposed.
    /// </summary>
    public class MemStorage : IDisposable
    {
        internal IntPtr Ptr;

        public MemStorage()
        {
            Ptr = CvInvoke.cvCreateMemStorage(0);
        }

        public void Dispose()
        {
            if (Ptr != IntPtr.Zero)
                CvInvoke.cvReleaseMemStorage(ref Ptr);
        }
    }

    /// <summary>
    /// A contour of T points: a CvContour in a MemStorage, linked to its siblings and children.
    /// </summary>
    public class Contour<T> where T : struct
    {
        private readonly IntPtr ptr;

        internal Contour(IntPtr seq)
        {
            ptr = seq;
        }

        private CvContour Header
        {
            get { return (CvContour)Marshal.PtrToStructure(ptr, typeof(CvContour)); }
        }

        /// <summary>
        /// The next contour on the same level, or null.
        /// </summary>
        public Contour<T> HNext
        {
            get { return Header.h_next == IntPtr.Zero ? null : new Contour<T>(Header.h_next); }
        }

        /// <summary>
        /// The first child contour, or null.
        /// </summary>
        public Contour<T> VNext
        {
            get { return Header.v_next == IntPtr.Zero ? null : new Contour<T>(Header.v_next); }
        }

        public int Total
        {
            get { return Header.total; }
        }

        public T[] ToArray()
        {
            T[] points = new T[Total];
            GCHandle pinned = GCHandle.Alloc(points, GCHandleType.Pinned);
            try
            {
                CvInvoke.cvCvtSeqToArray(ptr, pinned.AddrOfPinnedObject(), CvInvoke.CV_WHOLE_SEQ);
            }
            finally
            {
                pinned.Free();
            }
            return points;
        }

        public double Area
        {
            get { return CvInvoke.cvContourArea(ptr, CvInvoke.CV_WHOLE_SEQ, 0); }
        }

        /// <summary>
        /// The length of the closed contour.
        /// </summary>
        public double Perimeter
        {
            get { return CvInvoke.cvArcLength(ptr, CvInvoke.CV_WHOLE_SEQ, 1); }
        }

        public Rectangle BoundingRectangle
        {
            get
            {
                CvRect r = CvInvoke.cvBoundingRect(ptr, 1);
                return new Rectangle(r.x, r.y, r.width, r.height);
            }
        }

        /// <summary>
        /// Douglas-Peucker approximation of this contour alone, kept in storage.
        /// </summary>
        public Contour<T> ApproxPoly(double accuracy, MemStorage storage)
        {
            return new Contour<T>(CvInvoke.cvApproxPoly(ptr, Marshal.SizeOf(typeof(CvContour)), storage.Ptr, CvInvoke.CV_POLY_APPROX_DP, accuracy, 0));
        }
    }

    public static class PointCollection
    {
        /// <summary>
        /// The segments between consecutive points, and from the last back to the first when
        /// closed.
        /// </summary>
        public static LineSegment2D[] PolyLine(Point[] points, bool closed)
        {
            int count = closed ? points.Length : points.Length - 1;
            LineSegment2D[] lines = new LineSegment2D[count];
            for (int i = 0; i < count; i++)
                lines[i] = new LineSegment2D(points[i], points[(i + 1) % points.Length]);
            return lines;
        }
    }
}
