// Replaces Emgu CV for this project: the calls into Debian's OpenCV 4.6 C API that the other
// files of this replacement make, with the structs of types_c.h that they read or pass.
namespace Emgu.CV
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Holds the P/Invoke declarations into OpenCV's core and imgproc C libraries, the constants
    /// passed to them, and sequential-layout copies of the C structs they read or return. CvArr
    /// ties these to managed images: it pins a pixel array, allocates unmanaged memory for a CvMat
    /// header and initialises that header over the pinned pixels with automatic row step. Dispose
    /// frees the header and unpins the array, so Ptr is valid only until then.
    /// </summary>
    internal static class CvInvoke
    {
        private const string Imgproc = "libopencv_imgproc.so.406";
        private const string Core = "libopencv_core.so.406";

        internal const int CV_AUTOSTEP = 0x7fffffff;
        internal const int CV_GAUSSIAN_5x5 = 7;
        internal const int CV_BGR2GRAY = 6;
        internal const int CV_POLY_APPROX_DP = 0;
        internal const int CV_CANNY_L2_GRADIENT = 1 << 31;
        internal static readonly CvSlice CV_WHOLE_SEQ = new CvSlice { start_index = 0, end_index = 0x3fffffff };

        [DllImport(Core)]
        internal static extern IntPtr cvInitMatHeader(IntPtr mat, int rows, int cols, int type, IntPtr data, int step);
        [DllImport(Core)]
        internal static extern IntPtr cvCreateMemStorage(int block_size);
        [DllImport(Core)]
        internal static extern void cvReleaseMemStorage(ref IntPtr storage);
        [DllImport(Core)]
        internal static extern IntPtr cvCvtSeqToArray(IntPtr seq, IntPtr elements, CvSlice slice);

        [DllImport(Imgproc)]
        internal static extern void cvCvtColor(IntPtr src, IntPtr dst, int code);
        [DllImport(Imgproc)]
        internal static extern void cvPyrDown(IntPtr src, IntPtr dst, int filter);
        [DllImport(Imgproc)]
        internal static extern void cvPyrUp(IntPtr src, IntPtr dst, int filter);
        [DllImport(Imgproc)]
        internal static extern void cvCanny(IntPtr image, IntPtr edges, double threshold1, double threshold2, int aperture_size);
        [DllImport(Imgproc)]
        internal static extern void cvDilate(IntPtr src, IntPtr dst, IntPtr element, int iterations);
        [DllImport(Imgproc)]
        internal static extern void cvErode(IntPtr src, IntPtr dst, IntPtr element, int iterations);
        [DllImport(Imgproc)]
        internal static extern void cvMatchTemplate(IntPtr image, IntPtr templ, IntPtr result, int method);
        [DllImport(Imgproc)]
        internal static extern int cvFindContours(IntPtr image, IntPtr storage, out IntPtr first_contour, int header_size, int mode, int method, CvPoint offset);
        [DllImport(Imgproc)]
        internal static extern IntPtr cvApproxPoly(IntPtr src_seq, int header_size, IntPtr storage, int method, double eps, int recursive);
        [DllImport(Imgproc)]
        internal static extern double cvContourArea(IntPtr contour, CvSlice slice, int oriented);
        [DllImport(Imgproc)]
        internal static extern double cvArcLength(IntPtr curve, CvSlice slice, int is_closed);
        [DllImport(Imgproc)]
        internal static extern CvRect cvBoundingRect(IntPtr points, int update);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CvMat
    {
        public int type;
        public int step;
        public IntPtr refcount;
        public int hdr_refcount;
        public IntPtr data;
        public int rows;
        public int cols;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CvSlice
    {
        public int start_index;
        public int end_index;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CvPoint
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CvRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }

    /// <summary>
    /// CvContour: the CvSeq tree and sequence fields followed by the contour's own.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CvContour
    {
        public int flags;
        public int header_size;
        public IntPtr h_prev;
        public IntPtr h_next;
        public IntPtr v_prev;
        public IntPtr v_next;
        public int total;
        public int elem_size;
        public IntPtr block_max;
        public IntPtr ptr;
        public int delta_elems;
        public IntPtr storage;
        public IntPtr free_blocks;
        public IntPtr first;
        public CvRect rect;
        public int color;
        public int reserved0;
        public int reserved1;
        public int reserved2;
    }

    /// <summary>
    /// A managed pixel array pinned for one native call, with a CvMat header over it.
    /// </summary>
    internal sealed class CvArr : IDisposable
    {
        private GCHandle pixels;
        public readonly IntPtr Ptr;

        public CvArr(Array data, int rows, int cols, int type)
        {
            pixels = GCHandle.Alloc(data, GCHandleType.Pinned);
            Ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CvMat)));
            CvInvoke.cvInitMatHeader(Ptr, rows, cols, type, pixels.AddrOfPinnedObject(), CvInvoke.CV_AUTOSTEP);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(Ptr);
            pixels.Free();
        }
    }
}
