/*
 * Turns an image file into a 47-value feature vector, computed either on the CPU (kcpu) or with
 * CUDA through Emgu CV (kgpu); both extractors use the same thresholds and the same output layout.
 * The klib constructor first clusters the bin positions of L*, a* and b* histograms with a
 * one-dimensional fuzzy clustering and hands the three membership matrices to both extractors.
 * klib.ExtractFeatures then forwards each file to the extractor chosen by the last SetCUDA call.
 * Inside an extractor, ExtractFeatures stores the image in a field and calls Shape, Histolab,
 * histomam and rapboy in that order, and rapboy depends on the category Shape produced. The image
 * field is disposed before ExtractFeatures returns, so the helpers only have an image to work on
 * during that call.
 */
namespace raltador
{
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.GPU;
    using Emgu.CV.Structure;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Owns the three membership matrices and both extractors. Construction is costly because the
    /// clustering runs to convergence three times before either extractor exists.
    /// </summary>
    public class klib
    {
        /// <summary>
        /// Membership of each of 10 clusters for each of the 101 integer L* bins (0..100), filled
        /// by Matr in the constructor and read by Histolab as rows i and columns j.
        /// </summary>
        private double[,] u1;
        /// <summary>
        /// Same layout for the 185 shifted a* bins.
        /// </summary>
        private double[,] u2;
        /// <summary>
        /// Same layout for the 203 shifted b* bins.
        /// </summary>
        private double[,] u3;
        private kgpu gp;
        private kcpu cp;
        /// <summary>
        /// Ten starting centres for the L* clustering. Matr receives them by ref and overwrites
        /// them with the converged centres.
        /// </summary>
        private double[] v1 = new double[10];
        /// <summary>
        /// Points to cluster: the integer bin positions 0..100, filled in the constructor.
        /// </summary>
        private double[] X1 = new double[101];
        /// <summary>
        /// Starting centres for the a* clustering, rewritten in place by Matr.
        /// </summary>
        private double[] v2 = new double[10];
        /// <summary>
        /// Points 0..184 for the a* clustering, one per shifted a* bin.
        /// </summary>
        private double[] X2 = new double[185];
        /// <summary>
        /// Starting centres for the b* clustering, rewritten in place by Matr.
        /// </summary>
        private double[] v3 = new double[10];
        /// <summary>
        /// Points 0..202 for the b* clustering, one per shifted b* bin.
        /// </summary>
        private double[] X3 = new double[203];
        /// <summary>
        /// Chooses the extractor used by ExtractFeatures. It stays false, so the CPU path is used,
        /// until SetCUDA(true) is called.
        /// </summary>
        private bool CUDA = false;

        /// <summary>
        /// Runs fuzzy c-means on the one-dimensional points X with fuzzifier m, starting from the
        /// centres in v and updating v in place. Membership u[i,j] is (1/d_ij^2)^(1/(m-1)) divided
        /// by the same term summed over all centres, so each column of u sums to 1. Passes repeat
        /// until the Euclidean norm of the change in the clusters' mean memberships is at most er.
        /// The returned matrix is the membership set from the last pass.
        /// </summary>
        private double[,] Matr(double m, double er, double[] X, ref double[] v)
        {
            int r;
            int c = X.Length;
            r = v.Length;
            double[] vm1 = new double[r];
            double[] vm = new double[r];
            double[,] u = new double[r, c];
            for (int i = 0; i < r; i++)
            {
                for (int j = 0; j < c; j++)
                {
                    double u9 = 0;
                    double t6 = 0;
                    double t7 = 0;
                    // A point lying exactly on centre i gets membership 1. For the other centres
                    // the inner loop then divides by zero, which in double arithmetic gives
                    // infinity, so u9 becomes infinite and their membership becomes 0, and the
                    // column still sums to 1. Example: X = 9 lies on the first starting centre of
                    // v2.
                    if ((X[j] - v[i]) == 0)
                    {
                        u[i, j] = 1;
                    }
                    else
                    {
                        // With m = 2 the exponent 1/(m-1) is 1, so t7 is simply 1/d^2. Example
                        // from the constructor: X = 0 with centres 5, 15, ..., 95 gives t7 = 1/25
                        // = 0.04 and u9 ≈ 0.0483, so u[0,0] ≈ 0.83.
                        t7 = Math.Pow((X[j] - v[i]), 2);
                        t7 = Math.Pow((1 / t7), 1 / (m - 1));

                        for (int k = 0; k < r; k++)
                        {
                            t6 = Math.Pow((X[j] - v[k]), 2);
                            t6 = 1 / t6;
                            u9 = u9 + Math.Pow(t6, 1 / (m - 1));
                        }

                        u[i, j] = t7 / u9;
                    }
                }
            }
            // Mean membership of each cluster over all points. These averages, not the centres,
            // are what the loop compares between passes to decide when to stop.
            for (int i = 0; i < r; i++)
            {
                vm1[i] = 0;
                for (int j = 0; j < c; j++)
                {
                    vm1[i] = vm1[i] + u[i, j];
                }
                vm1[i] = vm1[i] / c;
            }
            // Starting at 100 forces at least one pass whenever er is below 100, as it is for
            // every call in the constructor.
            double er1 = 100;
            while (er1 > er)
            {
                // Keeps the previous means so the change can be measured at the end of this pass.
                for (int i = 0; i < r; i++)
                {
                    vm[i] = vm1[i];
                }
                // Centre update: the mean of the points, weighted by membership raised to m.
                // Example with m = 2: memberships 1 on X = 4 and 0.5 on X = 6 give (1·4 +
                // 0.25·6)/1.25 = 4.4.
                for (int i = 0; i < r; i++)
                {
                    double t9 = 0;
                    double t10 = 0;
                    for (int j = 0; j < c; j++)
                    {
                        t9 = t9 + (Math.Pow(u[i, j], m) * X[j]);
                        t10 = t10 + Math.Pow(u[i, j], m);
                    }
                    v[i] = t9 / t10;
                }
                // Memberships are recomputed from the new centres with the same formula and the
                // same rule for a point lying exactly on a centre as in the first pass.
                for (int i = 0; i < r; i++)
                {
                    for (int j = 0; j < c; j++)
                    {
                        double u9 = 0;
                        double t6 = 0;
                        double t7 = 0;
                        if ((X[j] - v[i]) == 0)
                        {
                            u[i, j] = 1;
                        }
                        else
                        {
                            t7 = Math.Pow((X[j] - v[i]), 2);
                            t7 = Math.Pow((1 / t7), 1 / (m - 1));
                            for (int k = 0; k < r; k++)
                            {
                                t6 = Math.Pow((X[j] - v[k]), 2);
                                t6 = 1 / t6;
                                u9 = u9 + Math.Pow(t6, 1 / (m - 1));
                            }
                            u[i, j] = t7 / u9;
                        }
                    }
                }
                for (int i = 0; i < r; i++)
                {
                    vm1[i] = 0;
                    for (int j = 0; j < c; j++)
                    {
                        vm1[i] = vm1[i] + u[i, j];
                    }
                    vm1[i] = vm1[i] / c;
                }
                // Euclidean distance between the old and new mean memberships. The loop ends once
                // it is at most er, which the constructor passes as 1e-10.
                double er2 = 0;
                for (int i = 0; i < r; i++)
                {
                    er2 = er2 + Math.Pow((vm1[i] - vm[i]), 2);
                }
                er1 = Math.Sqrt(er2);
            }
	    return u;
        }

        /// <summary>
        /// Only stores the flag, which the next ExtractFeatures reads to pick kgpu or kcpu. Whether
        /// CUDA is present is reported separately by hascuda.
        /// </summary>
        public void SetCUDA(bool status)
        {
            if (status)
            {
                CUDA = true;
            }
            else
            {
                CUDA = false;
            }
        }

        /// <summary>
        /// Reports the flag set by SetCUDA, not whether a CUDA device exists.
        /// </summary>
        public bool CUDAEnabled
        {
            get
            {
                return CUDA;
            }
        }

        /// <summary>
        /// Builds the bin positions and evenly spaced starting centres (L*: 5, 15, ..., 95; a*: 9,
        /// 27, ..., 171; b*: 10, 30, ..., 190). It then clusters each set with m = 2 and tolerance
        /// 1e-10 and passes the same three matrices to both extractors, so both paths project their
        /// histograms onto identical memberships.
        /// </summary>
        public klib()
        {
            for (int i = 0; i < X1.Length; i++)
                X1[i] = i;
            for (int i = 0; i < v1.Length; i++)
                v1[i] = 5 + 10 * i;
            for (int i = 0; i < X2.Length; i++)
                X2[i] = i;
            for (int i = 0; i < v2.Length; i++)
                v2[i] = 9 + 18 * i;
            for (int i = 0; i < X3.Length; i++)
                X3[i] = i;
            for (int i = 0; i < v3.Length; i++)
                v3[i] = 10 + 20 * i;
            // Matr also rewrites v1, v2 and v3 in place with the converged centres.
            u1 = Matr(2.0, 0.0000000001, X1, ref v1);
            u2 = Matr(2.0, 0.0000000001, X2, ref v2);
            u3 = Matr(2.0, 0.0000000001, X3, ref v3);
            cp = new kcpu(u1, u2, u3);
            gp = new kgpu(u1, u2, u3);
        }

        /// <summary>
        /// Dispatches on the CUDA flag and returns the extractor's 47 values: [0] shape category,
        /// [1..30] Histolab, [31..45] histomam, [46] rapboy. A full garbage collection runs after
        /// every call.
        /// </summary>
        public double[] ExtractFeatures(string FileName)
        {
            double[] z;
            if (CUDA)
            {
                z = gp.ExtractFeatures(FileName);
            }
            else
            {
                z = cp.ExtractFeatures(FileName);
            }
            GC.Collect();
            return z;
        }

        /// <summary>
        /// Returns Emgu CV's GpuInvoke.HasCuda. The result does not depend on the flag set by
        /// SetCUDA.
        /// </summary>
        public bool hascuda()
        {
            return GpuInvoke.HasCuda;
        }

        /// <summary>
        /// Extractor that splits channels and runs Canny on the GPU. Pyramid blurring, contour
        /// search and template matching run on host copies downloaded with ToImage or ToMatrix. Its
        /// thresholds and decision rules match kcpu's, so a numeric change made here has a twin in
        /// kcpu.
        /// </summary>
        class kgpu
        {

            /// <summary>
            /// Membership matrices shared with klib and kcpu. Only Histolab reads them, and nothing
            /// here writes them.
            /// </summary>
            private double[,] u1;
            private double[,] u2;
            private double[,] u3;
            /// <summary>
            /// GPU image of the file being processed, set by ExtractFeatures and disposed at its
            /// end. Shape, Histolab, histomam and rapboy read it directly, so calls on one instance
            /// must not overlap.
            /// </summary>
            GpuImage<Bgr, byte> simg2;
            Image<Bgr, byte> img3;
            Image<Gray, byte> gray3;
            Image<Gray, byte> gray0;
            Image<Gray, byte> gray1;
            Image<Gray, byte> gray2;
            Image<Gray, byte> gimg;
            Image<Gray, byte> gimg2;
            Image<Gray, byte> gimg3;
            GpuImage<Gray, byte> gray0gup;
            GpuImage<Gray, byte> gray1gup;
            GpuImage<Gray, byte> gray2gup;
            GpuImage<Gray, byte> agimggup;
            GpuImage<Gray, byte> agimg2gup;
            GpuImage<Gray, byte> agimg3gup;

            public kgpu(double[,] v1, double[,] v2, double[,] v3)
            {
                u1 = v1;
                u2 = v2;
                u3 = v3;
            }

            /// <summary>
            /// Flattens the contour tree from FindContours into term by depth-first recursion: it
            /// adds the node, then everything reached through VNext, then everything through HNext.
            /// Recursion depth grows with both nesting and the length of an HNext sibling chain.
            /// </summary>
            private List<Contour<Point>> CalcContour(Contour<Point> contour, List<Contour<Point>> term)
            {
                term.Add(contour);
                if (contour.VNext != null)
                {
                    term = CalcContour(contour.VNext, term);
                }
                if (contour.HNext != null)
                {
                    term = CalcContour(contour.HNext, term);
                }
                return term;
            }

            /// <summary>
            /// Sorts contours into five tallies by polygon shape, area and elongation, then maps
            /// the tallies to a category string "1" to "5" through an ordered chain of thresholds
            /// in which the first matching rule wins. Each contour gets a coarse approximation
            /// (tolerance 5% of the perimeter) and a fine one (1%), and the coarse one is tested
            /// first.
            /// </summary>
            private string ClassifyContours(Contour<Point>[] contours)
            {
                int CircleCount = 0;
                int TriangleCount = 0;
                int SetengahCount = 0;
                int ClockCount = 0;
                int BlockCount = 0;
                for (int it = 0; it < contours.Length; it++)
                {
                    // A fresh MemStorage per contour holds both approximations and is disposed at
                    // the end of the iteration, so approximations never outlive their contour's
                    // pass.
                    MemStorage storage = new MemStorage();
                    Contour<Point> c = contours[it];

                    if (c != null)
                    {
                        bool IsRec = true;
                        Contour<Point> approxrec = c.ApproxPoly(c.Perimeter * 0.05, storage);
                        Contour<Point> approxcir = c.ApproxPoly(c.Perimeter * 0.01, storage);
                        // A coarse four-vertex polygon counts as a rectangle only if every
                        // corner's exterior angle lies within 80 to 100 degrees. The modulo pairs
                        // the last edge with the first. Example: a corner of 95 degrees passes,
                        // while one of 105 sets IsRec false and ends the check.
                        if (approxrec.Total == 4)
                        {
                            Point[] pts = approxrec.ToArray();
                            LineSegment2D[] edges = PointCollection.PolyLine(pts, true);
                            for (int i = 0; i < edges.Length; i++)
                            {
                                double angle = Math.Abs(edges[(i + 1) % edges.Length].GetExteriorAngleDegree(edges[i]));
                                if (angle < 80 || angle > 100)
                                {
                                    IsRec = false;
                                    break;
                                }
                            }
                            if (IsRec)
                            {
                                // Area bands for accepted rectangles: (10, 50] adds to BlockCount,
                                // (50, 500] to SetengahCount, and above 500 to CircleCount or
                                // TriangleCount. The first test is a separate if, but the bands do
                                // not overlap, so one rectangle adds to at most one tally.
                                if (approxrec.Area > 10 && approxrec.Area <= 50)
                                {
                                    BlockCount++;
                                }
                                if ((approxrec.Area > 50) && (approxrec.Area <= 500))
                                {
                                    SetengahCount++;
                                }
                                else if (approxrec.Area > (500))
                                {
                                    // Width and Height are ints, so the ratio uses integer
                                    // division, and it divides the fine approximation's long side
                                    // by the contour's own short side. Example: a 300-wide box
                                    // over a short side of 80 gives 300/80 = 3 with 300 ≥ 200, so
                                    // CircleCount grows. A 299-wide box over 100 gives 2 and goes
                                    // to TriangleCount.
                                    if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 3) && (Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 200))
                                    {
                                        CircleCount++;
                                    }
                                    else
                                    {
                                        TriangleCount++;
                                    }
                                }
                            }
                        }
                        else if (approxcir.Total == 4)
                        {
                            // When only the fine approximation has four vertices, the corner
                            // tolerance widens to 70 to 110 degrees, and only areas above 500
                            // count, all of them toward CircleCount.
                            Point[] pts = approxcir.ToArray();
                            LineSegment2D[] edges = PointCollection.PolyLine(pts, true);
                            for (int i = 0; i < edges.Length; i++)
                            {
                                double angle = Math.Abs(edges[(i + 1) % edges.Length].GetExteriorAngleDegree(edges[i]));
                                if (angle < 70 || angle > 110)
                                {
                                    IsRec = false;
                                    break;
                                }
                            }
                            if (IsRec)
                            {
                                if (approxcir.Area > 500)
                                {
                                    CircleCount++;
                                }
                            }
                        }
                        else
                        {
                            // Other shapes add elongation points when the long-to-short ratio is
                            // at least 5. A long side of 150 or more adds 30, 100 to 149 adds 10,
                            // and 30 to 99 adds 1. Shorter or stubbier contours add nothing.
                            if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 150)
                            {
                                ClockCount = 30 + ClockCount;
                            }
                            else if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 100)
                            {
                                ClockCount = 10 + ClockCount;
                            }
                            else if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 30)
                            {
                                ClockCount = 1 + ClockCount;
                            }
                        }
                    }
                    storage.Dispose();
                }
                System.GC.Collect();
                // Integer division turns elongation points into whole units of 30. Example: three
                // contours worth 10 each give 30, which becomes 1; five contours worth 1 each give
                // 5, which becomes 0.
                ClockCount = ClockCount / 30;
                // Example: TriangleCount 9 and SetengahCount 100 give 9·15 = 135 > 100, so the
                // result is "3". With SetengahCount 200 the test fails and the chain moves on.
                if ((TriangleCount > 8) && (TriangleCount * 15 > (SetengahCount)))
                {
                    return "3";
                }
                else if (SetengahCount > 120)
                {
                    return "2";
                }
                else if ((CircleCount + ClockCount >= 4) && CircleCount * 8 > ClockCount)
                {
                    return "4";
                }
                else if ((ClockCount < 10) && ClockCount >= 4)
                {
                    return "4";
                }
                else if (ClockCount >= 10)
                {
                    return "5";
                }
                else
                {
                    // Fallback: many small and mid-size rectangles together (600 or more) still
                    // give "2"; otherwise the result is "1".
                    if ((BlockCount + SetengahCount) >= 600)
                    {
                        return "2";
                    }
                    else
                    {
                        return "1";
                    }
                }
            }

            /// <summary>
            /// Measures how uneven a band of hor rows starting at the middle row is. For each
            /// colour channel it blurs with a pyramid down/up, takes the band's mean, and adds
            /// every band pixel's absolute distance from that mean into one sum shared by all three
            /// channels. The sum is divided by a fixed 2500, truncated, and returned as text for
            /// Shape to parse.
            /// </summary>
            private string MiddleBandDeviation(GpuImage<Bgr, byte> simg2, int hor)
            {
                int temp;
                // Each channel is split on the GPU, converted, downloaded for the pyramid blur on
                // the host, and uploaded again. ToMatrix below brings it back as a host matrix
                // indexed [row, column].
                agimggup = new GpuImage<Gray, byte>(simg2.Split(null)[0].Convert<Gray, byte>().ToImage().PyrDown().PyrUp());
                agimg2gup = new GpuImage<Gray, byte>(simg2.Split(null)[1].Convert<Gray, byte>().ToImage().PyrDown().PyrUp());
                agimg3gup = new GpuImage<Gray, byte>(simg2.Split(null)[2].Convert<Gray, byte>().ToImage().PyrDown().PyrUp());
                double tot = 0;
                double avg = 0;
                Matrix<byte> mat = agimggup.ToMatrix();
                Matrix<byte> mat2 = agimg2gup.ToMatrix();
                Matrix<byte> mat3 = agimg3gup.ToMatrix();
                for (int i = 0; i < agimggup.Size.Width; i++)
                {
                    for (int j = agimggup.Size.Height / 2; j < agimggup.Size.Height / 2 + hor; j++)
                    {
                        tot = tot + mat[j, i];
                    }
                }
                // Mean over this channel's band only. tot is reset before the next channel, while
                // avg keeps accumulating across all three.
                tot = tot / (agimggup.Size.Width * hor);
                for (int i = 0; i < agimggup.Size.Width; i++)
                {
                    for (int j = agimggup.Size.Height / 2; j < agimggup.Size.Height / 2 + hor; j++)
                    {
                        avg = avg + Math.Abs(tot - mat[j, i]);
                    }
                }
                tot = 0;
                for (int i = 0; i < agimg2gup.Size.Width; i++)
                {
                    for (int j = agimg2gup.Size.Height / 2; j < agimg2gup.Size.Height / 2 + hor; j++)
                    {
                        tot = tot + mat2[j, i];
                    }
                }
                tot = tot / (agimg2gup.Size.Width * hor);
                for (int i = 0; i < agimg2gup.Size.Width; i++)
                {
                    for (int j = agimg2gup.Size.Height / 2; j < agimg2gup.Size.Height / 2 + hor; j++)
                    {
                        avg = avg + Math.Abs(tot - mat2[j, i]);
                    }
                }
                tot = 0;
                for (int i = 0; i < agimg3gup.Size.Width; i++)
                {
                    for (int j = agimg3gup.Size.Height / 2; j < agimg3gup.Size.Height / 2 + hor; j++)
                    {
                        tot = tot + mat3[j, i];
                    }
                }
                tot = tot / (agimg3gup.Size.Width * hor);
                for (int i = 0; i < agimg3gup.Size.Width; i++)
                {
                    for (int j = agimg3gup.Size.Height / 2; j < agimg3gup.Size.Height / 2 + hor; j++)
                    {
                        avg = avg + Math.Abs(tot - mat3[j, i]);
                    }
                }
                // The divisor is fixed, so the score grows with image width. Example: width 100,
                // hor 10, and every pixel 20 away from its channel mean give 3 × 1000 × 20 =
                // 60000, and 60000 / 2500 = 24.
                avg = avg / 2500;
                temp = (int)avg;
                return temp.ToString();
            }
            /// <summary>
            /// Scores how closely horizontal strips down the image match the strip at the middle
            /// row. For each channel, the hor rows from the middle row form the template. Strips
            /// start at row 8 and step by hor while the start is below Height − 8, and each adds
            /// its absolute normalised correlation, a value in [0, 1]. The three channels' sums are
            /// added and truncated. Example: height 100 with hor 10 gives strips at 8, 18, ..., 88,
            /// nine per channel, so the result is at most 27.
            /// </summary>
            private string Vertical(GpuImage<Bgr, byte> simg2, int hor)
            {
                int temp;
                double tot = 0;
                gimg = simg2.Split(null)[0].Convert<Gray, byte>().ToImage().PyrDown().PyrUp();
                gimg2 = gimg.GetSubRect(new Rectangle(0, (gimg.Size.Height / 2), gimg.Size.Width, hor));
                for (int i = 8; i < simg2.Size.Height - 8; i += hor)
                {
                    gimg3 = gimg.GetSubRect(new Rectangle(0, i, gimg.Size.Width, hor));
                    // CV_TM_CCOEFF_NORMED on two images of the same size yields a single value,
                    // read at [0,0,0]. Taking the absolute value makes a strongly inverted pattern
                    // score as high as a matching one.
                    float[,,] matches3 = gimg2.MatchTemplate(gimg3, TM_TYPE.CV_TM_CCOEFF_NORMED).Data;
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                gimg = (simg2.Split(null)[1].Convert<Gray, byte>().ToImage().PyrDown().PyrUp());
                gimg2 = gimg.GetSubRect(new Rectangle(0, (gimg.Size.Height / 2), gimg.Size.Width, hor));
                for (int i = 8; i < simg2.Size.Height - 8; i += hor)
                {
                    gimg3 = gimg.GetSubRect(new Rectangle(0, i, gimg.Size.Width, hor));
                    float[,,] matches3 = gimg2.MatchTemplate(gimg3, TM_TYPE.CV_TM_CCOEFF_NORMED).Data;
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                gimg = (simg2.Split(null)[2].Convert<Gray, byte>().ToImage().PyrDown().PyrUp());
                gimg2 = gimg.GetSubRect(new Rectangle(0, (gimg.Size.Height / 2), gimg.Size.Width, hor));
                for (int i = 8; i < simg2.Size.Height - 8; i += hor)
                {
                    gimg3 = gimg.GetSubRect(new Rectangle(0, i, gimg.Size.Width, hor));
                    float[,,] matches3 = gimg2.MatchTemplate(gimg3, TM_TYPE.CV_TM_CCOEFF_NORMED).Data;
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                temp = (int)(tot);
                GC.Collect();
                return temp.ToString();
            }
            /// <summary>
            /// Builds an edge map, finds contours and classifies them, then may turn category "1"
            /// into "6". Each channel is blurred on the host, run through GPU Canny (thresholds 100
            /// and 50, aperture 3) and downloaded. A pixel of img3 becomes white if any channel has
            /// an edge there or if it lies in the outer two-pixel frame. A dilate then erode closes
            /// small gaps, contours are retrieved with their full hierarchy, and CalcContour
            /// flattens that tree for ClassifyContours.
            /// </summary>
            private string Shape()
            {
                MemStorage storage = new MemStorage();
                Bgr color = new Bgr();
                string temp = null;
                Contour<Point> contours;
                List<Contour<Point>> contour = new List<Contour<Point>>();
                img3 = simg2.ToImage();
                gray0 = img3[0].Convert<Gray, byte>().PyrDown().PyrUp();
                gray1 = img3[1].Convert<Gray, byte>().PyrDown().PyrUp();
                gray2 = img3[2].Convert<Gray, byte>().PyrDown().PyrUp();  
                gray0gup = new GpuImage<Gray, byte>(gray0);
                gray1gup = new GpuImage<Gray, byte>(gray1);
                gray2gup = new GpuImage<Gray, byte>(gray2);
                img3.Dispose();
                // img3 is replaced by a blank image of the same size, which the loop below paints.
                img3 = new Image<Bgr, byte>(simg2.Size);

                GpuInvoke.Canny(gray0gup, gray0gup, 100, 50, 3, false);
                GpuInvoke.Canny(gray1gup, gray1gup, 100, 50, 3, false);
                GpuInvoke.Canny(gray2gup, gray2gup, 100, 50, 3, false);
                Matrix<byte> blm = gray0gup.ToMatrix();
                Matrix<byte> grm = gray1gup.ToMatrix();
                Matrix<byte> rem = gray2gup.ToMatrix();
                // Row indices for Parallel.ForEach, which paints at most four rows at a time. Each
                // row writes only its own pixels.
                int[] arr = new int[img3.Size.Height];
                for (int i = 0; i < arr.Length; ++i)
                {
                    arr[i] = i;
                }

                ParallelOptions opr = new ParallelOptions();
                opr.MaxDegreeOfParallelism = 4;
                Parallel.ForEach(arr, opr, x =>
                {
                    for (int y = 0; y < img3.Size.Width; ++y)
                    {
                        // Interior pixels with no edge in any channel stay black. The frame
                        // condition paints a white border two pixels wide, so the image outline
                        // itself forms a contour. Example for height 100: rows 0, 1, 98 and 99 are
                        // painted whatever their edge values.
                        if (blm[x, y] == 0 && grm[x, y] == 0 && rem[x, y] == 0)
                        {
                            if (x > 1 && y > 1 && x < img3.Size.Height - 2 && y < img3.Size.Width - 2)
                            {
                                continue;
                            }
                        }
                        color.Blue = 255;
                        color.Green = 255;
                        color.Red = 255;
                        img3[x, y] = color;
                    }
                });

                // One dilate followed by one erode closes small gaps between edge fragments before
                // contours are traced.
                gray3 = img3.Convert<Gray, byte>();  
                gray3 = gray3.Dilate(1);
                gray3 = gray3.Erode(1);
                // CV_RETR_TREE returns nested contours. A null result leaves the list empty, and
                // ClassifyContours then returns "1" because all its tallies are zero.
                contours = gray3.FindContours(CHAIN_APPROX_METHOD.CV_CHAIN_APPROX_SIMPLE, RETR_TYPE.CV_RETR_TREE, storage);
                if (contours != null)
                    contour = CalcContour(contours, contour);
                Contour<Point>[] contourarray = contour.ToArray();
                temp = ClassifyContours(contourarray);

                // Category 1 becomes 6 when rows barely repeat vertically (score ≤ 30).
                // MiddleBandDeviation runs only when the first test fails, as && short-circuits.
                if ((temp == "1") && double.Parse(Vertical(simg2, 10)) <= 30)
                {
                    temp = "6";
                }
                else if ((temp == "1") && (double.Parse(MiddleBandDeviation(simg2, 10)) >= 75))
                {
                    temp = "6";
                }

                // Disposes the host images and GPU buffers created here. simg2 stays alive for the
                // later feature steps.
                gray0.Dispose();
                gray1.Dispose();
                gray2.Dispose();
                gray3.Dispose();
                img3.Dispose();
                gray0gup.Dispose();
                gray1gup.Dispose();
                gray2gup.Dispose();
                storage.Dispose();
                System.GC.Collect();
                return temp;
            }

            /// <summary>
            /// Builds normalised histograms of rounded L*, a* and b* over all pixels and projects
            /// each one onto the ten fuzzy memberships from klib: fy[i] = Σ ky[j]·u1[i,j], and
            /// likewise for a* and b*. The 30 results are laid out as L* in [0..9], a* in [10..19]
            /// and b* in [20..29]. Each membership column sums to 1 and each histogram sums to 1,
            /// so each group of ten sums to about 1.
            /// </summary>
            private double[] Histolab()
            {
                double[] y = new double[30];
                double[] ky = new double[101];
                double[] fy = new double[10];
                double[] kba = new double[185];
                double[] fba = new double[10];
                double[] kgr = new double[203];
                double[] fgr = new double[10];
                for (int i = 0; i < (ky.Length); i++)
                {
                    ky[i] = 0;
                }
                for (int i = 0; i < (kba.Length); i++)
                {
                    kba[i] = 0;
                }
                for (int i = 0; i < (kgr.Length); i++)
                {
                    kgr[i] = 0;
                }
                for (int i = 0; i < (fy.Length); i++)
                {
                    fy[i] = 0;
                    fba[i] = 0;
                    fgr[i] = 0;
                }
                // Channels come back in B, G, R order. Each is downloaded to a host matrix, and
                // its GPU copy is disposed before the pixel loop.
                GpuImage<Gray, byte>[] channels = simg2.Split(null);
                Matrix<byte> blm = channels[0].ToMatrix();
                Matrix<byte> grm = channels[1].ToMatrix();
                Matrix<byte> rem = channels[2].ToMatrix();
                foreach (GpuImage<Gray, byte> channel in channels)
                    channel.Dispose();
                for (int i = 0; (i < simg2.Size.Height); i++)
                {
                    for (int j = 0; (j < simg2.Size.Width); j++)
                    {
                        double[] LAB = XYZtoLAB(RGBtoXYZ(blm.Data[i,j], grm.Data[i,j], rem.Data[i,j]));

                        // Convert.ToInt32 rounds to the nearest integer with halves going to even,
                        // so L* 50.5 lands in bin 50 and 51.5 in bin 52. For 8-bit input this
                        // conversion keeps L* between 0 and 100, the range of the 101 bins.
                        ky[Convert.ToInt32(LAB[0])] = ky[Convert.ToInt32(LAB[0])] + 1;

                        // a* is shifted by 86.2 before rounding, so bin k holds a* values near k −
                        // 86.2 and negative a* gets a non-negative index.
                        kba[Convert.ToInt32(LAB[1] + 86.2)] = kba[Convert.ToInt32(LAB[1] + 86.2)] + 1;

                        // b* is shifted by 107.86 the same way, so bin k holds b* values near k −
                        // 107.86.
                        kgr[Convert.ToInt32(LAB[2] + 107.86)] = kgr[Convert.ToInt32(LAB[2] + 107.86)] + 1;
                    }
                }
                // Dividing by the pixel count turns counts into fractions, so each histogram sums
                // to 1.
                for (int i = 0; (i < ky.Length); i++)
                {
                    ky[i] = ky[i] / (simg2.Size.Height * simg2.Size.Width);
                }
                for (int i = 0; (i < kba.Length); i++)
                {
                    kba[i] = kba[i] / (simg2.Size.Height * simg2.Size.Width);
                }
                for (int i = 0; (i < kgr.Length); i++)
                {
                    kgr[i] = kgr[i] / (simg2.Size.Height * simg2.Size.Width);
                }
                // Each bin adds its fraction times its membership in cluster i. Example: if every
                // pixel fell in bin 0 and u1[0,0] were 0.8, fy[0] would be 0.8.
                for (int i = 0; (i < fy.Length); i++)
                {
                    for (int j = 0; (j < ky.Length); j++)
                    {
                        fy[i] = fy[i] + (ky[j] * u1[i, j]);
                    }
                }
                for (int i = 0; (i < fba.Length); i++)
                {

                    for (int j = 0; (j < kba.Length); j++)
                    {
                        fba[i] = fba[i] + (kba[j] * u2[i, j]);
                    }
                }
                for (int i = 0; (i < fgr.Length); i++)
                {
                    for (int j = 0; (j < kgr.Length); j++)
                    {
                        fgr[i] = fgr[i] + (kgr[j] * u3[i, j]);
                    }
                }
                for (int i = 0; i < 10; i++)
                {
                    y[i] = fy[i];
                    y[i + 10] = fba[i];
                    y[i + 20] = fgr[i];
                }
                return y;
            }
            /// <summary>
            /// Converts 8-bit sRGB, passed in B, G, R order as Emgu stores it, to CIE XYZ scaled to
            /// 0..100. Each channel is linearised with the sRGB transfer curve, using the linear
            /// segment at or below 0.04045, and then mixed with the sRGB D65 matrix. Example: white
            /// gives (95.05, 100, 108.9), exactly the divisors XYZtoLAB uses, so it becomes L* 100,
            /// a* 0, b* 0.
            /// </summary>
            double[] RGBtoXYZ(double B, double G, double R)
            {
                double[] XYZ = new double[3];
                double r = R / 255.0;
                double g = G / 255.0;
                double b = B / 255.0;
                if (r > 0.04045)
                    r = Math.Pow(((r + 0.055) / 1.055), 2.4);
                else
                    r = r / 12.92;
                if (g > 0.04045)
                    g = Math.Pow(((g + 0.055) / 1.055), 2.4);
                else
                    g = g / 12.92;
                if (b > 0.04045)
                    b = Math.Pow(((b + 0.055) / 1.055), 2.4);
                else
                    b = b / 12.92;
                r = r * 100;
                g = g * 100;
                b = b * 100;
                XYZ[0] = (r * 0.4124) + (g * 0.3576) + (b * 0.1805);
                XYZ[1] = (r * 0.2126) + (g * 0.7152) + (b * 0.0722);
                XYZ[2] = (r * 0.0193) + (g * 0.1192) + (b * 0.9505);

                return XYZ;
            }
            /// <summary>
            /// Converts XYZ to CIE L*a*b*. Each component is divided by the white-point value, then
            /// mapped through the cube root, or through 7.787t + 16/116 at or below 0.008856.
            /// Example: black gives 16/116 for all three, so L*, a* and b* are all 0.
            /// </summary>
            double[] XYZtoLAB(double[] XYZ)
            {
                double[] LAB = new double[3];
                double x = XYZ[0] / 95.05;
                double y = XYZ[1] / 100.0;
                double z = XYZ[2] / 108.9;

                if (x > 0.008856)
                    x = Math.Pow(x, 1.0 / 3.0);
                else
                    x = 7.787 * x + 16.0 / 116.0;

                if (y > 0.008856)
                    y = Math.Pow(y, 1.0 / 3.0);
                else
                    y = 7.787 * y + 16.0 / 116.0;

                if (z > 0.008856)
                    z = Math.Pow(z, 1.0 / 3.0);
                else
                    z = 7.787 * z + 16.0 / 116.0;

                LAB[0] = 116 * y - 16;
                LAB[1] = 500 * (x - y);
                LAB[2] = 200 * (y - z);

                return LAB;
            }

            /// <summary>
            /// Averages a 15-value fuzzy colour description over all pixels. Each pixel's Lab
            /// values go through rules, cons and norm, and the per-pixel vectors are summed and
            /// divided by the pixel count. Rows run in parallel; each pixel writes only its own
            /// slot of ma (row·width + column), so no two threads write the same slot.
            /// </summary>
            private double[] histomam()
            {
                double[] rl = new double[15];
                // One slot per pixel, filled by the parallel loop before the summation reads it.
                double[][] ma = new double[simg2.Size.Height * simg2.Size.Width][];
                for (int i = 0; i < rl.Length; i++)
                {
                    rl[i] = 0;
                }
                // The split channels are downloaded as host matrices and their GPU copies
                // disposed, so the parallel loop reads host memory only.
                GpuImage<Gray, byte>[] channels = simg2.Split(null);
                Matrix<byte> blm = channels[0].ToMatrix();
                Matrix<byte> grm = channels[1].ToMatrix();
                Matrix<byte> rem = channels[2].ToMatrix();
                foreach (GpuImage<Gray, byte> channel in channels)
                    channel.Dispose();
                var arr = Enumerable.Range(0, simg2.Size.Height);

                Parallel.ForEach(arr, x =>
                {
                    for (int y = 0; y < simg2.Size.Width; y++)
                    {
                        double[] LAB = XYZtoLAB(RGBtoXYZ(blm.Data[x,y], grm.Data[x,y], rem.Data[x,y]));
                        double[] con = norm(cons(rules(LAB[0], LAB[1], LAB[2])));
                        ma[(x * simg2.Size.Width) + y] = con;
                    }
                });

                // The summation runs on one thread after Parallel.ForEach has returned, so every
                // slot has been written by then.
                for (int i = 0; i < ma.Length; i++)
                {
                    for (int j = 0; j < rl.Length; j++)
                    {
                        rl[j] = rl[j] + ma[i][j];
                    }
                }
                for (int i = 0; i < rl.Length; i++)
                {
                    rl[i] = rl[i] / (simg2.Size.Width * simg2.Size.Height);
                }
                return rl;
            }
            /// <summary>
            /// Evaluates 39 fuzzy rule strengths for one Lab colour, using min for AND and max for
            /// OR over the membership functions below. Rules 26 to 32 and 34 to 36 apply only
            /// inside the boxes tested and stay 0 elsewhere. Example: L* 30, a* 0, b* 0 gives black
            /// 0.25, gray 0.5, amid 1 and bmid 1, so ru[0] = 0.25 and ru[16] = 0.5.
            /// </summary>
            double[] rules(double l, double a, double b)
            {
                double[] ru = new double[39];
                ru[0] = Math.Min(bmid(b), Math.Min(black(l), amid(a)));
                ru[1] = Math.Min(black(l), blueish(b));
                ru[2] = Math.Min(gray(l), Math.Min((1 - green(a)), blue(b)));
                ru[3] = Math.Min(white(l), Math.Min(amid(a), blueish(b)));
                ru[4] = Math.Min(white(l), Math.Min(greenish(a), blueish(b)));
                ru[5] = Math.Min(black(l), Math.Min(reddish(a), blue(b)));
                ru[6] = Math.Min(gray(l), Math.Min(red(a), (1 - blue(b))));
                ru[7] = Math.Min(gray(l), Math.Min(reddish(a), bmid(b)));
                ru[8] = Math.Min(black(l), Math.Min(reddish(a), yellowish(b)));
                ru[9] = Math.Min(gray(l), Math.Min(reddish(a), yellow(b)));
                ru[10] = Math.Min(white(l), Math.Min(amid(a), yellow(b)));
                ru[11] = Math.Min(white(l), Math.Min(greenish(a), yellow(b)));
                ru[12] = Math.Min(gray(l), Math.Min(reddish(a), blueish(b)));
                ru[13] = Math.Min(white(l), Math.Min(reddish(a), blueish(b)));
                ru[14] = Math.Min(gray(l), Math.Min(amid(a), yellowish(b)));
                ru[15] = Math.Min(white(l), Math.Min(reddish(a), yellow(b)));
                ru[16] = Math.Min(gray(l), Math.Min(amid(a), bmid(b)));
                ru[17] = Math.Min(gray(l), Math.Min(greenish(a), yellow(b)));
                ru[18] = Math.Min(white(l), Math.Min(green(a), yellowish(b)));
                ru[19] = Math.Min(gray(l), Math.Min(greenish(a), bmid(b)));
                ru[20] = Math.Min(gray(l), Math.Min(green(a), blue(b)));
                ru[21] = Math.Min(white(l), Math.Min(red(a), yellow(b)));
                ru[22] = Math.Min(white(l), Math.Min(reddish(a), bmid(b)));
                ru[23] = Math.Min(white(l), Math.Min(amid(a), bmid(b)));
                ru[24] = Math.Min(white(l), Math.Min(greenish(a), bmid(b)));
                ru[25] = Math.Min(white(l), Math.Min(green(a), blueish(b)));
                // ru[33], ru[37] and ru[38] are not reset because they are assigned
                // unconditionally below. The others in 26 to 36 keep 0 unless their box test
                // passes.
                ru[26] = 0; ru[27] = 0; ru[28] = 0; ru[29] = 0; ru[30] = 0; ru[31] = 0; ru[32] = 0;
                ru[34] = 0; ru[35] = 0; ru[36] = 0;

                // Box: L* ≤ 10, a* in [−20, 0], b* in [0, 15]. Terms such as 0.55 − greenish(a)
                // can be negative, so these rule strengths are not limited to [0, 1].
                if (l <= 10 && a >= -20 && a <= 0 && b >= 0 && b <= 15)
                {
                    ru[26] = Math.Max(Math.Min(black(l), greenish(a)), yellowish(b));
                    ru[27] = Math.Min(black(l), Math.Min((0.55 - greenish(a)), yellowish(b)));
                    ru[28] = Math.Min(black(l), Math.Min(greenish(a), (0.35 - yellowish(b))));
                    ru[29] = (0.5) * (ru[26] + ru[27] + ru[28]);
                }
                // Box: L* in (10, 90], a* in [−30, −8], b* in [8, 33.785]. ru[32] gets a tenth of
                // the other two rules' sum.
                if (l > 10 && l <= 90 && a >= -30 && a <= -8 && b >= 8 && b <= 33.785)
                {
                    ru[30] = Math.Min(Math.Max(yellowish(b), greenish(a)), gray(l));
                    ru[31] = Math.Min(gray(l), Math.Min((1 - greenish(a)), yellowish(b)));
                    ru[32] = 0.1 * (ru[30] + ru[31]);
                }
                ru[33] = Math.Min(white(l), Math.Min(greenish(a), yellowish(b)));
                // When this box applies, ru[32] is overwritten with 0.05·ru[34], replacing the
                // earlier box's value if both matched, which happens at a* exactly −30.
                if (l > 10 && l <= 90 && a <= -30 && b >= 8 && b <= 33.785)
                {
                    ru[34] = Math.Min(gray(l), Math.Min(greenish(a), yellowish(b)));
                    ru[32] = 0.05 * ru[34];
                }
                // Box for L* above 60 with a* and b* at or beyond the ends of greenish and
                // yellowish, where green and yellow rise toward and past 1.
                if (l > 60 && a <= -67.7454 && b >= 74.253)
                {
                    ru[35] = Math.Min(white(l), Math.Min(green(a), yellow(b)));
                    ru[36] = 0.2 * ru[35];
                }
                ru[37] = Math.Min(gray(l), Math.Min(reddish(a), yellowish(b)));
                ru[38] = Math.Min(gray(l), Math.Min(greenish(a), blueish(b)));
                double temp = 0;
                for (int i = 0; i < ru.Length; i++)
                {
                    temp = temp + ru[i];
                }
                // If the rule strengths sum to zero, the colour is given full weight in ru[36],
                // which cons maps to output 13, so the pixel still contributes. The test is on the
                // sum, which can include negative terms.
                if (temp == 0)
                {
                    ru[36] = 1;
                }
                return ru;
            }

            /// <summary>
            /// Aggregates the 39 rules into 15 outputs by taking the largest rule assigned to each
            /// output (fuzzy OR). Example: output 1 is the strongest of rules 38, 28, 1, 2, 3 and
            /// 4, while outputs 2, 9, 10, 11 and 12 each copy a single rule.
            /// </summary>
            double[] cons(double[] rule)
            {
                return new double[] { Math.Max(rule[29], rule[0]), Math.Max(rule[38], Math.Max(rule[28], Math.Max(rule[1], Math.Max(rule[2], Math.Max(rule[3], rule[4]))))), rule[5], Math.Max(rule[27], Math.Max(rule[6], Math.Max(rule[7], rule[8]))), Math.Max(rule[9], Math.Max(rule[10], rule[11])), Math.Max(rule[12], rule[13]), Math.Max(rule[37], Math.Max(rule[31], Math.Max(rule[14], rule[15]))), Math.Max(rule[32], rule[16]), Math.Max(rule[35], Math.Max(rule[34], Math.Max(rule[30], Math.Max(rule[26], Math.Max(rule[17], rule[18]))))), rule[19], rule[20], rule[21], rule[22], Math.Max(rule[36], Math.Max(rule[33], rule[23])), Math.Max(rule[24], rule[25]) };
            }
            /// <summary>
            /// Scales the vector so it sums to 1. When the sum is exactly 0 it returns all zeros
            /// instead of dividing. Example: (0.2, 0.6, 0) becomes (0.25, 0.75, 0).
            /// </summary>
            double[] norm(double[] con)
            {
                double[] res = new double[con.Length];
                double temp = 0;
                for (int i = 0; i < con.Length; i++)
                {
                    temp += con[i];
                }
                if (temp != 0)
                {
                    for (int i = 0; i < con.Length; i++)
                    {
                        res[i] = (con[i] / temp);
                    }
                }
                return res;
            }
            /// <summary>
            /// Falls linearly from 1 at L* 0 to 0 at L* 40, and is 0 above that. Example: L* 10
            /// gives 0.75.
            /// </summary>
            double black(double l)
            {
                double temp = 0;
                if (l <= 40)
                {
                    temp = (40 - l) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Triangle that rises from 0 at L* 10 to 1 at 50 and falls back to 0 at 90. Example:
            /// L* 70 gives 0.5.
            /// </summary>
            double gray(double l)
            {
                double temp = 0;
                if ((l >= 10) && (l < 50))
                {
                    temp = (l - 10) / 40;
                }
                else if ((l >= 50) && (l <= 90))
                {
                    temp = (90 - l) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Rises from 0 at L* 60 and is not clamped, reaching 1 at 100. Example: L* 80 gives
            /// 0.5.
            /// </summary>
            double white(double l)
            {
                double temp = 0;
                if (l >= 60)
                {
                    temp = (l - 60) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Equals 1 at a* −86.1884 and falls to 0 at −30.8594. It is not clamped, so a* below
            /// −86.1884 gives more than 1.
            /// </summary>
            double green(double a)
            {
                double temp = 0;
                if ((a <= -30.8594))
                {
                    temp = decr(-86.1884, -30.8594, a);
                }
                return temp;
            }
            /// <summary>
            /// Triangle on a*: 0 at −67.7454, 1 at −30.8594, and 0 again at 0.
            /// </summary>
            double greenish(double a)
            {
                double temp = 0;
                if ((a >= -67.7454) && (a <= -30.8594))
                {
                    temp = incr(-67.7454, -30.8594, a);
                }
                else if ((a > -30.8594) && (a <= 0))
                {
                    temp = decr(-30.8594, 0, a);
                }
                return temp;
            }
            /// <summary>
            /// Triangle centred on a* 0 with feet at ±8. Example: a* 2 gives 0.75.
            /// </summary>
            double amid(double a)
            {
                double temp = 0;
                if ((a >= -8) && (a <= 0))
                {
                    temp = incr(-8, 0, a);
                }
                else if ((a > 0) && (a <= 8))
                {
                    temp = decr(0, 8, a);
                }
                return temp;
            }
            /// <summary>
            /// Triangle on a*: 0 at 0, 1 at 42.9126, and 0 at 79.7986.
            /// </summary>
            double reddish(double a)
            {
                double temp = 0;
                if ((a >= 0) && (a <= 42.9126))
                {
                    temp = incr(0, 42.9126, a);
                }
                else if ((a > 42.9126) && (a <= 79.7986))
                {
                    temp = decr(42.9126, 79.7986, a);
                }
                return temp;
            }
            /// <summary>
            /// Rises from 0 at a* 42.9126 to 1 at 98.25 and is not clamped above that.
            /// </summary>
            double red(double a)
            {
                double temp = 0;
                if (a >= 42.9126)
                {
                    temp = incr(42.9126, 98.25, a);
                }
                return temp;
            }
            /// <summary>
            /// Used on b*: 1 at −107.853, falling to 0 at −47.151, and not clamped below.
            /// </summary>
            double blue(double a)
            {
                double temp = 0;
                if (a <= -47.151)
                {
                    temp = decr(-107.853, -47.151, a);
                }
                return temp;
            }
            /// <summary>
            /// Triangle on b*: 0 at −87.619, 1 at −47.151, and 0 at 0.
            /// </summary>
            double blueish(double a)
            {
                double temp = 0;
                if ((a >= -87.619) && (a <= -47.151))
                {
                    temp = incr(-87.619, -47.151, a);
                }
                else if ((a > -47.151) && (a <= 0))
                {
                    temp = decr(-47.151, 0, a);
                }
                return temp;
            }
            /// <summary>
            /// Same shape as amid, applied to b*.
            /// </summary>
            double bmid(double a)
            {
                double temp = 0;
                if ((a >= -8) && (a <= 0))
                {
                    temp = incr(-8, 0, a);
                }
                else if ((a > 0) && (a <= 8))
                {
                    temp = decr(0, 8, a);
                }
                return temp;
            }
            /// <summary>
            /// Triangle on b*: 0 at 0, 1 at 33.785, and 0 at 74.253.
            /// </summary>
            double yellowish(double a)
            {
                double temp = 0;
                if ((a >= 0) && (a <= 33.785))
                {
                    temp = incr(0, 33.785, a);
                }
                else if ((a > 33.785) && (a <= 74.253))
                {
                    temp = decr(33.785, 74.253, a);
                }
                return temp;
            }
            /// <summary>
            /// Rises from 0 at b* 33.785 to 1 at 94.4877 and is not clamped above that.
            /// </summary>
            double yellow(double a)
            {
                double temp = 0;
                if (a >= 33.785)
                {
                    temp = incr(33.785, 94.4877, a);
                }
                return temp;
            }
            /// <summary>
            /// Piecewise a* membership: straight pieces on [−30, −6.353) and (6.7429, 20] with
            /// amid's slopes in between. The pieces meet: at −6.353 both sides give about 0.206,
            /// and at 6.7429 both give about 0.157.
            /// </summary>
            double amid2(double a)
            {
                double temp = 0;
                if ((a >= -30) && (a < -6.353))
                {
                    temp = (0.00872 * a + 0.2612);
                }
                else if ((a >= -6.353) && (a <= 0))
                {
                    temp = incr(-8, 0, a);
                }
                else if ((a > 0) && (a <= 6.7429))
                {
                    temp = decr(0, 8, a);
                }
                else if ((a > 6.7429) && (a <= 20))
                {
                    temp = (-0.0118 * a + 0.2370);
                }
                return temp;
            }
            /// <summary>
            /// Like amid but with the left foot at −11. Example: a* −5.5 gives 0.5.
            /// </summary>
            double amid4(double a)
            {
                double temp = 0;
                if ((a >= -11) && (a <= 0))
                {
                    temp = incr(-11, 0, a);
                }
                else if ((a > 0) && (a <= 8))
                {
                    temp = decr(0, 8, a);
                }
                return temp;
            }
            /// <summary>
            /// Linear ramp that is 0 at a and 1 at b. It does no clamping, so x outside [a, b]
            /// yields values below 0 or above 1, and most callers restrict x by range first.
            /// Example: incr(0, 40, 10) = 0.25.
            /// </summary>
            double incr(double a, double b, double x)
            {
                x = ((x - a) / (b - a));
                return x;
            }
            /// <summary>
            /// Mirror ramp that is 1 at a and 0 at b. Example: decr(0, 8, 2) = 0.75.
            /// </summary>
            double decr(double a, double b, double x)
            {
                x = (b - x) / (b - a);
                return x;
            }
            /// <summary>
            /// Maps the shape category to a horizontal distance feature. Categories 1 and 6, and
            /// any value outside 1 to 6, give 0. Categories 2 to 5 run the self-match profile
            /// through peak picking with windows of 10, 20 and 30 and let choose pick one of the
            /// three results.
            /// </summary>
            private int rapboy(double cat)
            {
                int temp = 0;
                if ((cat == 1) || (cat == 6))
                {
                    temp = 0;
                }
                else if ((cat == 2) || (cat == 3) || (cat == 4) || (cat == 5))
                {
                    var fp = Horizontalsmoothpre(simg2);
                    int period10 = boy(FindPeaks(fp, 10));
                    int period20 = boy(FindPeaks(fp, 20));
                    int period30 = boy(FindPeaks(fp, 30));
                    temp = choose(period10, period20, period30);
                }
                System.GC.Collect();
                return temp;
            }
            /// <summary>
            /// Adds the self-match profiles of the blue, green and red channels element by element,
            /// so each value lies between −3 and 3, then smooths the sum.
            /// </summary>
            private IList<double> Horizontalsmoothpre(GpuImage<Bgr, byte> img)
            {
                GpuImage<Gray, Byte>[] channels = img.Split(null);
                GpuImage<Gray, Byte> blue = channels[0];
                GpuImage<Gray, Byte> green = channels[1];
                GpuImage<Gray, Byte> red = channels[2];
                double[] peakb = Horizontaltek(blue);
                double[] peakg = Horizontaltek(green);
                double[] peakr = Horizontaltek(red);
                foreach (GpuImage<Gray, Byte> channel in channels)
                    channel.Dispose();
                double[] peak = new double[peakb.Length];
                for (int i = 0; i < (peak.Length); ++i)
                {
                    peak[i] = peakb[i] + peakg[i] + peakr[i];
                }
                peak = smooth(peak);
                return peak.ToList();
            }

            /// <summary>
            /// For each overlap width i from 2 to Width − 2, correlates the leftmost i columns with
            /// the rightmost i columns and stores the score at pea[i − 2]. pea has Width + 1 slots
            /// but only 0..Width − 4 are written, so the last four stay 0. Example: width 10 fills
            /// pea[0..6] for widths 2 to 8.
            /// </summary>
            private double[] Horizontaltek(GpuImage<Gray, byte> channel)
            {
                // ToImage downloads the channel to a host image, and all matching below runs on
                // the CPU.
                Image<Gray, byte> gray = channel.ToImage();
                double[] pea = new double[gray.Width + 1];
                int numOfIterations = gray.Width;
                int[] arr = new int[numOfIterations - 1];
                for (int i = 0; i < arr.Length; ++i)
                {
                    arr[i] = i;
                }

                ParallelOptions opr = new ParallelOptions();
                opr.MaxDegreeOfParallelism = 4;
                // Up to four widths are matched at once. Each iteration writes only its own pea
                // slot and disposes its sub-images and result.
                Parallel.ForEach(arr, opr, i =>
                {
                    if ((i - 2) < pea.Length && (i - 2) >= 0)
                    {
                        var gram = gray.GetSubRect(new Rectangle(0, 0, i, gray.Height));
                        var gram2 = gray.GetSubRect(new Rectangle(gray.Width - i, 0, i, gray.Height));
                        var score = gram.MatchTemplate(gram2, TM_TYPE.CV_TM_CCOEFF_NORMED);
                        pea[i - 2] = score.Data[0, 0, 0];
                        score.Dispose();
                        gram.Dispose();
                        gram2.Dispose();
                        GC.Collect();
                    }
                });

                System.GC.Collect();
                return pea;
            }
            /// <summary>
            /// One pass that damps falls in the profile. A negative input becomes a tenth of the
            /// previous output, an input below 80% of the previous input becomes 80% of the
            /// previous output, and other values pass through. Example: 0.9, 0.5, 0.6 becomes 0.9,
            /// 0.72, 0.6.
            /// </summary>
            double[] smooth(double[] a)
            {
                double[] y = new double[a.Length];
                y[0] = a[0];
                for (int i = 1; i < (a.Length); i++)
                {
                    if (a[i] < 0)
                        y[i] = (0.1) * y[i - 1];
                    else if (a[i] < (a[i - 1] * 0.8))
                        y[i] = (0.8) * y[i - 1];
                    else
                        y[i] = a[i];
                }
                return y;
            }
            /// <summary>
            /// Finds local maxima of at least 0.3, each the largest value in its window of
            /// rangeOfPeaks values. It then drops the first and last maxima and any at index 498,
            /// and if more than one remains, keeps only the height group Elem chooses. The returned
            /// values are profile indices, so index k stands for overlap width k + 2.
            /// </summary>
            private IList<int> FindPeaks(IList<double> values, int rangeOfPeaks)
            {
                List<int> peaks = new List<int>();
                List<int> fpeaks = new List<int>();
                List<double> allpeaks = new List<double>();
                List<double> fallpeaks = new List<double>();
                var rangeOfPeaksInOneDirection = rangeOfPeaks / 2;
                for (int i = 0; i < values.Count; i++)
                {
                    var value = values[i];
                    IEnumerable<double> s = values;
                    // The window starts at i − rangeOfPeaks/2, or at 0 near the start, and holds
                    // rangeOfPeaks values. Example with range 10: i = 3 looks at 0..9 and i = 12
                    // at 7..16. Equal values on a flat top each count as a peak.
                    if (i > rangeOfPeaksInOneDirection)
                    {
                        s = s.Skip(i - rangeOfPeaksInOneDirection);
                    }
                    s = s.Take(rangeOfPeaks);
                    if (s.Count() > 0 && value == s.Max() && value >= 0.3)
                    {
                        allpeaks.Add(value);
                        peaks.Add(i);
                    }
                }
                // Skips peaks[0] and the final peak, so three raw peaks leave one.
                for (int i = 1; i < peaks.Count - 1; i++)
                {
                    if (peaks[i] != 498)
                    {
                        fallpeaks.Add(allpeaks[i]);
                        fpeaks.Add(peaks[i]);
                    }
                }
                if (fpeaks.Count > 1)
                {
                    fpeaks = Elem(fpeaks, fallpeaks);
                }
                return fpeaks;
            }
            /// <summary>
            /// Groups peak positions by height and returns the group whose tallest member is
            /// highest. Needs at least two entries, which FindPeaks ensures. The first group starts
            /// with peak 0, or with peak 1 if that is at least 0.18 taller, in which case peak 0 is
            /// dropped. Each later peak joins the existing group nearest in height if it is at most
            /// 0.18 below or 0.5 above that group; otherwise it starts a new group. Example:
            /// heights 0.5, 0.8, 0.75, 0.4 return peaks 1 and 2.
            /// </summary>
            private static List<int> Elem(List<int> peaks, List<double> highs)
            {
                List<double> high = new List<double>();
                List<List<int>> elem = new List<List<int>>();
                int first = 0;
                List<int> ele = new List<int>();
                if (highs[0] <= (highs[1] - 0.18))
                {
                    high.Add(highs[1]);
                    ele.Add(peaks[1]);
                    elem.Add(ele);
                    first = 1;
                }
                else
                {
                    high.Add(highs[0]);
                    ele.Add(peaks[0]);
                    elem.Add(ele);
                    first = 0;
                }
                int isthere = 0;
                for (int i = first + 1; i < peaks.Count; i++)
                {
                    List<double> diff = new List<double>();
                    isthere = 0;
                    for (int j = 0; j < high.Count; j++)
                    {
                        if (((high[j] - highs[i]) <= 0.18 && highs[i] - high[j] <= 0.5))
                        {
                            isthere = 1;
                            diff.Add(Math.Abs(high[j] - highs[i]));
                        }
                        else
                        {
                            diff.Add(1000);
                        }
                    }
                    if (isthere == 0)
                    {
                        high.Add(highs[i]);
                        List<int> ele1 = new List<int>();
                        ele1.Add(peaks[i]);
                        elem.Add(ele1);
                    }
                    else
                    {
                        // Groups that failed the test carry 1000, so IndexOf(Min) lands on the
                        // closest qualifying group, and on a tie the first one.
                        int smallest = diff.IndexOf(diff.Min());
                        elem[smallest].Add(peaks[i]);
                        if (highs[i] > high[smallest])
                            high[smallest] = highs[i];
                    }
                }
                // A tie on height goes to the earliest group.
                int idx = high.IndexOf(high.Max());
                return elem[idx];
            }

            /// <summary>
            /// Turns sorted peak positions into one distance. 1500 is the value choose treats as
            /// unset, and 500 caps the shorter cases. With more than three peaks, gaps between
            /// consecutive peaks (from the first 15 peaks at most) are grouped by running mean. The
            /// mean of the most populated group is returned unless mean × count ≤ 100. Example:
            /// peaks 100, 150, 201, 250, 400 give gaps 50, 51, 49 in one group with mean 50, and
            /// 150, so the result is 50.
            /// </summary>
            private int boy(IList<int> peaks)
            {
                int[] peak = peaks.ToArray();
                List<int> counts = new List<int>();
                List<double> dist = new List<double>();
                int fullest = 0;
                int final = 0;
                if (peak.Length > 3)
                {
                    counts.Add(1);
                    dist.Add(peak[1] - peak[0]);
                    for (int i = 2; i < 15 && i < peak.Length; ++i)
                    {
                        // A gap joins the first group it fits, or else starts a new group once.
                        bool joined = false;
                        for (int j = 0; j < dist.Count && !joined; ++j)
                        {
                            if (Math.Abs(peak[i] - peak[i - 1] - dist[j]) <= 5)
                            {
                                // Running-mean update. Example: a group with mean 50.5 from two
                                // gaps plus a gap of 49 becomes (2·50.5 + 49)/3 = 50.
                                dist[j] = (((counts[j]) * (dist[j])) + peak[i] - peak[i - 1]) / ((counts[j]) + 1);
                                counts[j]++;
                                joined = true;
                            }
                        }
                        if (!joined)
                        {
                            dist.Add(peak[i] - peak[i - 1]);
                            counts.Add(1);
                        }
                    }
                    // A tie goes to the earliest group, and the int cast truncates the mean.
                    // Example: three gaps averaging 50 give 150 > 100, so 50 stands; two gaps
                    // averaging 40 give 80, so the result becomes 1500.
                    fullest = counts.IndexOf(counts.Max());
                    final = (int)(dist[fullest]);
                    if ((final * (counts.Max())) <= 100)
                        final = 1500;
                }
                else if (peak.Length == 3)
                {
                    // Three peaks: gaps within 7 of each other are averaged with integer division,
                    // a first gap at most a fifth of the second is merged with it, and otherwise
                    // the second gap is used. Results of 90 or less become 1500, and 250 or more
                    // become 500. Example: 100, 110, 210 give gaps 10 and 100; 10 ≤ 20, so the
                    // result is 110.
                    int numberpreceding = peak[1] - peak[0];
                    int numberfollowing = peak[2] - peak[1];
                    if (Math.Abs(numberpreceding - numberfollowing) <= 7)
                    {
                        final = (numberpreceding + numberfollowing) / 2;
                    }
                    else if (numberpreceding <= (numberfollowing * 0.2))
                    {
                        final = (numberpreceding + numberfollowing);
                    }
                    else
                    {
                        final = numberfollowing;
                    }
                    if (final <= 90)
                        final = 1500;
                    else if (final >= 250)
                        final = 500;
                }
                else if (peak.Length == 2)
                {
                    // Two peaks: a gap above 160 is used as it is. Otherwise the distance from the
                    // second peak to 500 is used, with 120 or less set to 1500, and values of 250
                    // or more then become 500. Example: peaks 100 and 200 give gap 100, then 500 −
                    // 200 = 300, capped to 500.
                    final = peak[1] - peak[0];
                    if (final <= 160)
                    {
                        final = 500 - peak[1];
                        if (final <= 120)
                            final = 1500;
                    }
                    if (final >= 250)
                        final = 500;
                }
                else if (peak.Length == 1)
                {
                    // One peak: the distance from the peak to 500, with the same limits. Example:
                    // a peak at 300 gives 200.
                    final = 500 - peak[0];
                    if (final <= 120)
                        final = 1500;
                    else if (final >= 250)
                        final = 500;
                }
                else
                {
                    // With no peaks there is no distance, so the result is 1500.
                    final = 1500;
                }
                return final;
            }
            /// <summary>
            /// Prefers the window-20 result, then the window-30 result, and otherwise falls back to
            /// the window-10 result even if that is 1500 too. Example: (80, 1500, 120) returns 120.
            /// </summary>
            private int choose(int a, int b, int c)
            {
                int dura = 0;
                if (b != 1500)
                    dura = b;
                else if (c != 1500)
                    dura = c;
                else
                    dura = a;
                return dura;
            }

            /// <summary>
            /// Loads the file, uploads it to the GPU as simg2, and fills the 47 features in a fixed
            /// order. Shape must run first because rapboy reads its category from X[0]. Histolab's
            /// 30 values go to X[1..30] and histomam's 15 to X[31..45]. simg2 and the host copies
            /// are disposed before returning, and the next call replaces simg2.
            /// </summary>
            public double[] ExtractFeatures(string FileName)
            {
                Bitmap bitmap = new Bitmap(FileName);
                Image<Bgr, Byte> image = new Image<Bgr, byte>(bitmap);
                simg2 = new GpuImage<Bgr, byte>(image);
                double[] X = new double[47];
                // Shape returns a digit string "1" to "6", which is parsed to a double.
                X[0] = double.Parse(Shape());
                double[] fy = Histolab();
                double[] rl = histomam();
                for (int i = 0; i < fy.Length; ++i)
                {
                    X[i + 1] = fy[i];
                }
                for (int i = 0; i < rl.Length; ++i)
                {
                    X[i + 31] = rl[i];
                }
                X[46] = rapboy(X[0]);
                simg2.Dispose();
                image.Dispose();
                bitmap.Dispose();
                GC.Collect();
                return X;
            }
        };
        /// <summary>
        /// CPU version of the same feature pipeline, working on host Emgu images and reading pixels
        /// by index. Its thresholds, rules and output layout match kgpu's.
        /// </summary>
        class kcpu
        {

            private double[,] u1;
            private double[,] u2;
            private double[,] u3;
            /// <summary>
            /// Image of the file being processed, set by ExtractFeatures and disposed at its end.
            /// The helpers read it directly, so calls on one instance must not overlap.
            /// </summary>
            Image<Bgr, byte> simg;
            Image<Gray, byte> gray0;
            Image<Gray, byte> gray1;
            Image<Gray, byte> gray2;
            Image<Bgr, byte> img3;
            Image<Gray, byte> gray3;
            /// <summary>
            /// Scratch images for Vertical and MiddleBandDeviation. Each method assigns and
            /// disposes its own set within one call.
            /// </summary>
            Image<Gray, byte> gimg;
            Image<Gray, byte> gimg2;
            Image<Gray, byte> gimg3;
            Image<Gray, float> gimg4;
            Image<Gray, byte> bgimg;
            Image<Gray, byte> bgimg2;
            Image<Gray, byte> bgimg3;
            Image<Gray, float> bgimg4;
            Image<Gray, byte> cgimg;
            Image<Gray, byte> cgimg2;
            Image<Gray, byte> cgimg3;
            Image<Gray, float> cgimg4;
            Image<Gray, byte> agimg;
            Image<Gray, byte> agimg2;
            Image<Gray, byte> agimg3;

            public kcpu(double[,] v1, double[,] v2, double[,] v3)
            {
                u1 = v1;
                u2 = v2;
                u3 = v3;
            }

            /// <summary>
            /// Same depth-first flattening as in kgpu: the node, then its VNext subtree, then its
            /// HNext chain.
            /// </summary>
            private List<Contour<Point>> CalcContour(Contour<Point> contour, List<Contour<Point>> term)
            {
                term.Add(contour);
                if (contour.VNext != null)
                {
                    term = CalcContour(contour.VNext, term);
                }
                if (contour.HNext != null)
                {
                    term = CalcContour(contour.HNext, term);
                }
                return term;
            }

            /// <summary>
            /// Same counting and category chain as kgpu.ClassifyContours, but without the forced
            /// collection at the end. A threshold changed in one copy has a twin in the other.
            /// </summary>
            private string ClassifyContours(Contour<Point>[] contours)
            {
                int CircleCount = 0;
                int TriangleCount=0;
                int SetengahCount=0;
                int ClockCount = 0;
                int BlockCount = 0;
                for (int it = 0; it < contours.Length; it++)
                {
                    MemStorage storage = new MemStorage();
                    Contour<Point> c = contours[it];

                    if (c != null)
                    {
                        bool IsRec = true;
                        // Both approximations share the per-contour storage and are released with
                        // it at the end of the iteration.
                        Contour<Point> approxrec = c.ApproxPoly(c.Perimeter * 0.05, storage);
                        Contour<Point> approxcir = c.ApproxPoly(c.Perimeter * 0.01, storage);
                        if (approxrec.Total == 4)
                        {
                            Point[] pts = approxrec.ToArray();
                            LineSegment2D[] edges = PointCollection.PolyLine(pts, true);
                            for (int i = 0; i < edges.Length; i++)
                            {
                                double angle = Math.Abs(edges[(i + 1) % edges.Length].GetExteriorAngleDegree(edges[i]));
                                if (angle < 80 || angle > 100)
                                {
                                    IsRec = false;
                                    break;
                                }
                            }
                            if (IsRec)
                            {
                                if (approxrec.Area > 10 && approxrec.Area <= 50)
                                {
                                    BlockCount++;
                                }
                                if ((approxrec.Area > 50) && (approxrec.Area <= 500))
                                {
                                    SetengahCount++;
                                }
                                else if (approxrec.Area > (500))
                                {
                                    // Integer ratio again. Example: a 600-wide approximation box
                                    // over a contour short side of 250 gives 2, so even with a
                                    // long side of 600 the contour counts toward TriangleCount.
                                    if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 3) && (Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 200))
                                    {
                                        CircleCount++;
                                    }
                                    else
                                    {
                                        TriangleCount++;
                                    }
                                }
                            }
                        }
                        else if (approxcir.Total == 4)
                        {
                            Point[] pts = approxcir.ToArray();
                            LineSegment2D[] edges = PointCollection.PolyLine(pts, true);
                            for (int i = 0; i < edges.Length; i++)
                            {
                                double angle = Math.Abs(edges[(i + 1) % edges.Length].GetExteriorAngleDegree(edges[i]));
                                if (angle < 70 || angle > 110)
                                {
                                    IsRec = false;
                                    break;
                                }
                            }
                            if (IsRec)
                            {
                                if (approxcir.Area > 500)
                                {
                                    CircleCount++;
                                }
                            }
                        }
                        else
                        {
                            // Example with both boxes 160×20: the ratio is 8 and the long side is
                            // 160, so 30 points are added. A 40×10 box adds 1, and a 40×20 box
                            // (ratio 2) adds nothing.
                            if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 150)
                            {
                                ClockCount = 30 + ClockCount;
                            }
                            else if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >= 5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 100)
                            {
                                ClockCount = 10 + ClockCount;
                            }
                            else if ((Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) / Math.Min(c.BoundingRectangle.Width, c.BoundingRectangle.Height) >=5) && Math.Max(approxcir.BoundingRectangle.Width, approxcir.BoundingRectangle.Height) >= 30)
                            {
                                ClockCount = 1 + ClockCount;
                            }
                        }
                    }
                    storage.Dispose();
                }
                // Example: 65 elongation points become 2 after integer division.
                ClockCount = ClockCount / 30;
                if ((TriangleCount > 8) && (TriangleCount * 15 > (SetengahCount)))
                {
                    return "3";
                }
                else if (SetengahCount > 120)
                {
                    // Example: 121 mid-size rectangles give "2" unless the triangle rule matched
                    // first.
                    return "2";
                }
                else if ((CircleCount + ClockCount >= 4) && CircleCount * 8 > ClockCount)
                {
                    return "4";
                }
                else if ((ClockCount < 10) && ClockCount >= 4)
                {
                    return "4";
                }
                else if (ClockCount >= 10)
                {
                    return "5";
                }
                else
                {
                    if ((BlockCount + SetengahCount) >= 600)
                    {
                        return "2";
                    }
                    else
                    {
                        return "1";
                    }
                }
            }
            /// <summary>
            /// Same score as kgpu.Vertical, but each band is copied pixel by pixel into a new image
            /// instead of being taken as a sub-rectangle. For each channel the hor rows from the
            /// middle row form the template, and strips starting at 8, 8 + hor and so on are copied
            /// and matched against it. The absolute scores of all channels are summed and
            /// truncated.
            /// </summary>
            private string Vertical(Image<Bgr, byte> simg, int hor)
            {
                int temp;
                double tot = 0;
                gimg = simg[0].Convert<Gray, byte>().PyrDown().PyrUp();
                gimg2 = new Image<Gray, byte>(gimg.Width, hor);
                for (int i = 0; i < hor; i++)
                {
                    for (int j = 0; j < gimg.Width; j++)
                    {
                        // Template row i copies source row Height/2 + i. Example: height 101 with
                        // hor 10 copies rows 50 to 59.
                        gimg2[i, j] = gimg[((gimg.Height / 2) + i), j];
                    }
                }
                gimg.Dispose();
                // The blurred channel is rebuilt after disposing the copy used for the template,
                // and the strips below read from this new copy.
                gimg = simg[0].Convert<Gray, byte>().PyrDown().PyrUp();
                for (int p = 8; p < simg.Height - 8; p += hor)
                {
                    gimg3 = new Image<Gray, byte>(gimg.Width, hor);
                    for (int i = 0; i < hor; i++)
                    {
                        for (int j = 0; j < gimg.Width; j++)
                        {
                            gimg3[i, j] = gimg[i + p, j];
                        }
                    }
                    // Images of the same size give a 1×1 float result.
                    gimg4 = gimg2.MatchTemplate(gimg3, TM_TYPE.CV_TM_CCOEFF_NORMED);

                    var matches3 = gimg4.Data;
                    gimg3.Dispose();
                    gimg4.Dispose();
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                gimg.Dispose();
                gimg2.Dispose();
                // Green channel, with the same template and strip steps.
                bgimg = simg[1].Convert<Gray, byte>().PyrDown().PyrUp();
                bgimg2 = new Image<Gray, byte>(bgimg.Width, hor);
                for (int i = 0; i < hor; i++)
                {
                    for (int j = 0; j < bgimg.Width; j++)
                    {
                        bgimg2[i, j] = bgimg[((bgimg.Height / 2) + i), j];
                    }
                }
                bgimg.Dispose();
                bgimg = simg[1].Convert<Gray, byte>().PyrDown().PyrUp();
                for (int p = 8; p < simg.Height - 8; p += hor)
                {
                    bgimg3 = new Image<Gray, byte>(bgimg.Width, hor);
                    for (int i = 0; i < hor; i++)
                    {
                        for (int j = 0; j < bgimg.Width; j++)
                        {
                            bgimg3[i, j] = bgimg[i + p, j];
                        }
                    }
                    bgimg4 = bgimg2.MatchTemplate(bgimg3, TM_TYPE.CV_TM_CCOEFF_NORMED);

                    var matches3 = bgimg4.Data;
                    bgimg3.Dispose();
                    bgimg4.Dispose();
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                bgimg.Dispose();
                bgimg2.Dispose();
                // Red channel, with the same template and strip steps.
                cgimg = simg[2].Convert<Gray, byte>().PyrDown().PyrUp();
                cgimg2 = new Image<Gray, byte>(cgimg.Width, hor);
                for (int i = 0; i < hor; i++)
                {
                    for (int j = 0; j < cgimg.Width; j++)
                    {
                        cgimg2[i, j] = cgimg[((cgimg.Height / 2) + i), j];
                    }
                }
                cgimg.Dispose();
                cgimg = simg[2].Convert<Gray, byte>().PyrDown().PyrUp();
                for (int p = 8; p < simg.Height - 8; p += hor)
                {
                    cgimg3 = new Image<Gray, byte>(cgimg.Width, hor);
                    for (int i = 0; i < hor; i++)
                    {
                        for (int j = 0; j < cgimg.Width; j++)
                        {
                            cgimg3[i, j] = cgimg[i + p, j];
                        }
                    }
                    cgimg4 = cgimg2.MatchTemplate(cgimg3, TM_TYPE.CV_TM_CCOEFF_NORMED);

                    var matches3 = cgimg4.Data;
                    cgimg3.Dispose();
                    cgimg4.Dispose();
                    tot += Math.Abs((matches3[0, 0, 0]));
                }
                cgimg.Dispose();
                cgimg2.Dispose();
                // The cast truncates: a total of 12.9 returns "12".
                temp = (int)(tot);
                GC.Collect();
                return temp.ToString();
            }

            /// <summary>
            /// Same deviation score as kgpu.MiddleBandDeviation, read through Intensity on host
            /// images. The band covers rows Height/2 to Height/2 + hor − 1 of the first channel's
            /// blurred image, and those rows and the divisor are reused for all three channels.
            /// </summary>
            private string MiddleBandDeviation(Image<Bgr, byte> simg, int hor)
            {
                int temp;
                agimg = simg[0].Convert<Gray, byte>().PyrDown().PyrUp();
                agimg2 = simg[1].Convert<Gray, byte>().PyrDown().PyrUp();
                agimg3 = simg[2].Convert<Gray, byte>().PyrDown().PyrUp();
                double tot = 0;
                double avg = 0;
                for (int i = 0; i < agimg.Width; i++)
                {
                    for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                    {
                        tot = tot + agimg[j, i].Intensity;
                    }
                }
                // Example: a band whose pixels are 100 and 120 in equal numbers has mean 110 and
                // adds 10 per pixel to avg.
                tot = tot / (agimg.Width * hor);
                    for (int i = 0; i < agimg.Width; i++)
                    {
                        for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                        {
                            avg = avg + Math.Abs(tot - agimg[j, i].Intensity);
                        }
                    }
                    tot = 0;
                    for (int i = 0; i < agimg2.Width; i++)
                    {
                        for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                        {
                            tot = tot + agimg2[j, i].Intensity;
                        }
                    }
                    tot = tot / (agimg.Width * hor);
                    for (int i = 0; i < agimg2.Width; i++)
                    {
                        for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                        {
                            avg = avg + Math.Abs(tot - agimg2[j, i].Intensity);
                        }
                    }
                    tot = 0;
                    for (int i = 0; i < agimg3.Width; i++)
                    {
                        for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                        {
                            tot = tot + agimg3[j, i].Intensity;
                        }
                    }
                    tot = tot / (agimg.Width * hor);
                    for (int i = 0; i < agimg3.Width; i++)
                    {
                        for (int j = agimg.Height / 2; j < agimg.Height / 2 + hor; j++)
                        {
                            avg = avg + Math.Abs(tot - agimg3[j, i].Intensity);
                        }
                    }
                    // Example: a 50-pixel-wide image with hor 10 and every pixel 50 from its mean
                    // in each channel gives 3 × 500 × 50 / 2500 = 30.
                    avg = avg / 2500;
                    temp = (int)avg;

                agimg.Dispose();
                agimg2.Dispose();
                agimg3.Dispose();
                return temp.ToString();
            }

            /// <summary>
            /// CPU counterpart of kgpu.Shape. The Canny output (thresholds 100 and 50) of each
            /// blurred channel goes straight into one BGR image. That image is painted white on
            /// edges and on the two-pixel frame, closed with dilate and erode, and passed through
            /// contour extraction and ClassifyContours.
            /// </summary>
            private string Shape()
            {
                Bgr color;
                string temp = null;
                MemStorage storage = new MemStorage();
                Contour<Point> contours;
                List<Contour<Point>> contour = new List<Contour<Point>>();

                gray0 = simg[0].Convert<Gray, byte>().PyrDown().PyrUp();
                gray1 = simg[1].Convert<Gray, byte>().PyrDown().PyrUp();
                gray2 = simg[2].Convert<Gray, byte>().PyrDown().PyrUp();
                img3 = new Image<Bgr, byte>(simg.Size);

                // Assigning to img3[k] writes the Canny output into colour channel k of img3.
                img3[0] = gray0.Canny(100, 50);
                img3[1] = gray1.Canny(100, 50);
                img3[2] = gray2.Canny(100, 50);

                for (int i = 0; i < img3.Height; i++)
                {
                    for (int j = 0; j < img3.Width; j++)
                    {
                        // A pixel counts as an edge if the Canny output of any channel is nonzero
                        // there.
                        color = img3[i, j];
                        if ( color.Blue==0 && color.Green==0 && color.Red==0 )
                        {
                            if (i > 1 && j > 1 && i < img3.Height - 2 && j < img3.Width - 2)
                            {
                                continue;
                            }
                        }
                        color.Blue = 255;
                        color.Green = 255;
                        color.Red = 255;
                        img3[i, j] = color;
                    }
                }
                gray3 = img3.Convert<Gray, byte>();
                gray3 = gray3.Dilate(1);
                gray3 = gray3.Erode(1);
                // The full contour hierarchy is kept so that CalcContour can walk into nested
                // contours as well as siblings.
                contours = gray3.FindContours(CHAIN_APPROX_METHOD.CV_CHAIN_APPROX_SIMPLE, RETR_TYPE.CV_RETR_TREE, storage);
                if (contours != null)
                    contour = CalcContour(contours, contour);
                Contour<Point>[] contourarray = contour.ToArray();
                temp = ClassifyContours(contourarray);

                // MiddleBandDeviation is evaluated only when the first test fails.
                if ((temp == "1") && double.Parse(Vertical(simg, 10)) <= 30)
                {
                    temp = "6";
                }
                else if ((temp == "1") && (double.Parse(MiddleBandDeviation(simg, 10)) >= 75))
                {
                    temp = "6";
                }

                // simg is not disposed here, because Histolab, histomam and rapboy still read it.
                gray0.Dispose();
                gray1.Dispose();
                gray2.Dispose();
                gray3.Dispose();
                img3.Dispose();
                storage.Dispose();
                GC.Collect();
                return temp;
            }

            /// <summary>
            /// Same fuzzy clustering routine as klib.Matr, with identical update and stopping
            /// rules, also updating v in place.
            /// </summary>
            private double[,] Matr(double m, double er, double[] X, ref double[] v)
            {
                int r;
                int c = X.Length;
                r = v.Length;
                double[] vm1 = new double[r];
                double[] vm = new double[r];
                double[,] u = new double[r, c];
                for (int i = 0; i < r; i++)
                {
                    for (int j = 0; j < c; j++)
                    {
                        double u9 = 0;
                        double t6 = 0;
                        double t7 = 0;
                        // A point exactly on centre i gets membership 1. The infinite sums in the
                        // other centres' terms drive their memberships to 0.
                        if ((X[j] - v[i]) == 0)
                        {
                            u[i, j] = 1;
                        }
                        else
                        {
                            t7 = Math.Pow((X[j] - v[i]), 2);
                            t7 = Math.Pow((1 / t7), 1 / (m - 1));

                            for (int k = 0; k < r; k++)
                            {
                                t6 = Math.Pow((X[j] - v[k]), 2);
                                t6 = 1 / t6;
                                u9 = u9 + Math.Pow(t6, 1 / (m - 1));
                            }

                            u[i, j] = t7 / u9;
                        }
                    }
                }
                for (int i = 0; i < r; i++)
                {
                    vm1[i] = 0;
                    for (int j = 0; j < c; j++)
                    {
                        vm1[i] = vm1[i] + u[i, j];
                    }
                    vm1[i] = vm1[i] / c;
                }
                // Starting above any small er guarantees at least one update pass.
                double er1 = 100;
                while (er1 > er)
                {
                    for (int i = 0; i < r; i++)
                    {
                        vm[i] = vm1[i];
                    }
                    for (int i = 0; i < r; i++)
                    {
                        double t9 = 0;
                        double t10 = 0;
                        for (int j = 0; j < c; j++)
                        {
                            // Weights are memberships raised to m, so points with low membership
                            // barely move the centre.
                            t9 = t9 + (Math.Pow(u[i, j], m) * X[j]);
                            t10 = t10 + Math.Pow(u[i, j], m);
                        }
                        v[i] = t9 / t10;
                    }
                    for (int i = 0; i < r; i++)
                    {
                        for (int j = 0; j < c; j++)
                        {
                            double u9 = 0;
                            double t6 = 0;
                            double t7 = 0;
                            if ((X[j] - v[i]) == 0)
                            {
                                u[i, j] = 1;
                            }
                            else
                            {
                                t7 = Math.Pow((X[j] - v[i]), 2);
                                t7 = Math.Pow((1 / t7), 1 / (m - 1));
                                for (int k = 0; k < r; k++)
                                {
                                    t6 = Math.Pow((X[j] - v[k]), 2);
                                    t6 = 1 / t6;
                                    u9 = u9 + Math.Pow(t6, 1 / (m - 1));
                                }
                                u[i, j] = t7 / u9;
                            }
                        }
                    }
                    for (int i = 0; i < r; i++)
                    {
                        vm1[i] = 0;
                        for (int j = 0; j < c; j++)
                        {
                            vm1[i] = vm1[i] + u[i, j];
                        }
                        vm1[i] = vm1[i] / c;
                    }
                    double er2 = 0;
                    for (int i = 0; i < r; i++)
                    {
                        er2 = er2 + Math.Pow((vm1[i] - vm[i]), 2);
                    }
                    // The loop repeats until this norm is at most er.
                    er1 = Math.Sqrt(er2);
                }
                return u;
            }

            /// <summary>
            /// Same 30-value Lab histogram projection as kgpu.Histolab, reading pixels through
            /// simg[i, j] in B, G, R order.
            /// </summary>
            private double[] Histolab()
            {
                double[] y = new double[30];
                double[] ky = new double[101];
                double[] fy = new double[10];
                double[] kba = new double[185];
                double[] fba = new double[10];
                double[] kgr = new double[203];
                double[] fgr = new double[10];
                for (int i = 0; i < (ky.Length); i++)
                {
                    ky[i] = 0;
                }
                for (int i = 0; i < (kba.Length); i++)
                {
                    kba[i] = 0;
                }
                for (int i = 0; i < (kgr.Length); i++)
                {
                    kgr[i] = 0;
                }
                for (int i = 0; i < (fy.Length); i++)
                {
                    fy[i] = 0;
                    fba[i] = 0;
                    fgr[i] = 0;
                }
                for (int i = 0; i < (simg.Height); i++)
                {
                    for (int j = 0; j < (simg.Width); j++)
                    {
                        double[] LAB = XYZtoLAB(RGBtoXYZ(simg[i,j].Blue, simg[i,j].Green, simg[i,j].Red));

                        // Example: a neutral gray has a* and b* near 0 and lands in a* bin 86 and
                        // b* bin 108 after the shifts in the next two statements.
                        ky[Convert.ToInt32(LAB[0])] = ky[Convert.ToInt32(LAB[0])] + 1;

                        kba[Convert.ToInt32(LAB[1] + 86.2)] = kba[Convert.ToInt32(LAB[1] + 86.2)] + 1;

                        kgr[Convert.ToInt32(LAB[2] + 107.86)] = kgr[Convert.ToInt32(LAB[2] + 107.86)] + 1;
                    }
                }
                // Example: a 100×50 image has 5000 pixels, so a bin holding 250 becomes 0.05.
                for (int i = 0; i < (ky.Length); i++)
                {
                    ky[i] = ky[i] / (simg.Height * simg.Width);
                }
                for (int i = 0; i < (kba.Length); i++)
                {
                    kba[i] = kba[i] / (simg.Height * simg.Width);
                }
                for (int i = 0; i < (kgr.Length); i++)
                {
                    kgr[i] = kgr[i] / (simg.Height * simg.Width);
                }
                // Ten cluster weights per channel, indexed like the rows of u1, u2 and u3.
                for (int i = 0; i < (fy.Length); i++)
                {
                    for (int j = 0; j < (ky.Length); j++)
                    {
                        fy[i] = fy[i] + (ky[j] * u1[i, j]);
                    }
                }
                for (int i = 0; i < (fba.Length); i++)
                {

                    for (int j = 0; j < (kba.Length); j++)
                    {
                        fba[i] = fba[i] + (kba[j] * u2[i, j]);
                    }
                }
                for (int i = 0; i < (fgr.Length); i++)
                {
                    for (int j = 0; j < (kgr.Length); j++)
                    {
                        fgr[i] = fgr[i] + (kgr[j] * u3[i, j]);
                    }
                }
                // Interleaving by i keeps the three groups in blocks of ten: y[3], y[13] and y[23]
                // hold cluster 3 of L*, a* and b*.
                for (int i = 0; i < 10; i++)
                {
                    y[i] = fy[i];
                    y[i + 10] = fba[i];
                    y[i + 20] = fgr[i];
                }
                return y;
            }

            /// <summary>
            /// Same sRGB-to-XYZ conversion as in kgpu. Example: a channel value of 10 scales to
            /// 0.0392, which is below 0.04045, so it is linearised as 0.0392/12.92 ≈ 0.00304.
            /// </summary>
            double[] RGBtoXYZ(double B, double G, double R)
            {
                double[] XYZ = new double[3];
                double r = R / 255.0;
                double g = G / 255.0;
                double b = B / 255.0;
                if (r > 0.04045)
                    r = Math.Pow(((r + 0.055) / 1.055), 2.4);
                else
                    r = r / 12.92;
                if (g > 0.04045)
                    g = Math.Pow(((g + 0.055) / 1.055), 2.4);
                else
                    g = g / 12.92;
                if (b > 0.04045)
                    b = Math.Pow(((b + 0.055) / 1.055), 2.4);
                else
                    b = b / 12.92;
                r = r * 100;
                g = g * 100;
                b = b * 100;
                XYZ[0] = (r * 0.4124) + (g * 0.3576) + (b * 0.1805);
                XYZ[1] = (r * 0.2126) + (g * 0.7152) + (b * 0.0722);
                XYZ[2] = (r * 0.0193) + (g * 0.1192) + (b * 0.9505);

                return XYZ;
            }
            /// <summary>
            /// Same Lab conversion. Example: mid gray with Y = 18.4 gives y ≈ 0.184 and a cube root
            /// of about 0.569, so L* ≈ 116·0.569 − 16 ≈ 50.
            /// </summary>
            double[] XYZtoLAB(double[] XYZ)
            {
                double[] LAB = new double[3];
                double x = XYZ[0] / 95.05;
                double y = XYZ[1] / 100.0;
                double z = XYZ[2] / 108.9;

                if (x > 0.008856)
                    x = Math.Pow(x, 1.0 / 3.0);
                else
                    x = 7.787 * x + 16.0 / 116.0;

                if (y > 0.008856)
                    y = Math.Pow(y, 1.0 / 3.0);
                else
                    y = 7.787 * y + 16.0 / 116.0;

                if (z > 0.008856)
                    z = Math.Pow(z, 1.0 / 3.0);
                else
                    z = 7.787 * z + 16.0 / 116.0;

                LAB[0] = 116 * y - 16;
                LAB[1] = 500 * (x - y);
                LAB[2] = 200 * (y - z);

                return LAB;
            }

            /// <summary>
            /// Same 15-value fuzzy colour average as kgpu.histomam, reading pixels straight from
            /// simg inside the parallel row loop.
            /// </summary>
            private double[] histomam()
            {
                double[] rl = new double[15];
                double[][] ma = new double[simg.Height * simg.Width][];
                for (int i = 0; i < rl.Length; i++)
                {
                    rl[i] = 0;
                }
                var arr = Enumerable.Range(0, simg.Height);

                Parallel.ForEach(arr, x =>
                {
                    for (int y = 0; y < simg.Width; y++)
                    {
                        double[] LAB = XYZtoLAB(RGBtoXYZ(simg[x,y].Blue, simg[x,y].Green, simg[x,y].Red));
                        double[] con = norm(cons(rules(LAB[0], LAB[1], LAB[2])));
                        // Slot row·Width + column is unique per pixel, so concurrent rows never
                        // write the same element.
                        ma[(x * simg.Width) + y] = con;
                    }
                });

                    for (int i = 0; i < ma.Length; i++)
                    {
                        for (int j = 0; j < rl.Length; j++)
                        {
                            rl[j] = rl[j] + ma[i][j];
                        }
                    }
                    for (int i = 0; i < rl.Length; i++)
                    {
                        // Example: if half the pixels give output 13 = 1 and the rest give output
                        // 0 = 1, rl[13] and rl[0] end at 0.5.
                        rl[i] = rl[i] / (simg.Width * simg.Height);
                    }
                    return rl;
            }

            /// <summary>
            /// Same 39 rule strengths as kgpu.rules. Example: L* 80, a* 0, b* 40 give white 0.5,
            /// gray 0.25, amid 1, yellow ≈ 0.10 and yellowish ≈ 0.85, so ru[10] ≈ 0.10 and ru[14] =
            /// 0.25.
            /// </summary>
            double[] rules(double l, double a, double b)
            {
                double[] ru = new double[39];
                ru[0] = Math.Min(bmid(b), Math.Min(black(l), amid(a)));
                ru[1] = Math.Min(black(l), blueish(b));
                ru[2] = Math.Min(gray(l), Math.Min((1 - green(a)), blue(b)));
                ru[3] = Math.Min(white(l), Math.Min(amid(a), blueish(b)));
                ru[4] = Math.Min(white(l), Math.Min(greenish(a), blueish(b)));
                ru[5] = Math.Min(black(l), Math.Min(reddish(a), blue(b)));
                ru[6] = Math.Min(gray(l), Math.Min(red(a), (1 - blue(b))));
                ru[7] = Math.Min(gray(l), Math.Min(reddish(a), bmid(b)));
                ru[8] = Math.Min(black(l), Math.Min(reddish(a), yellowish(b)));
                ru[9] = Math.Min(gray(l), Math.Min(reddish(a), yellow(b)));
                ru[10] = Math.Min(white(l), Math.Min(amid(a), yellow(b)));
                ru[11] = Math.Min(white(l), Math.Min(greenish(a), yellow(b)));
                ru[12] = Math.Min(gray(l), Math.Min(reddish(a), blueish(b)));
                ru[13] = Math.Min(white(l), Math.Min(reddish(a), blueish(b)));
                ru[14] = Math.Min(gray(l), Math.Min(amid(a), yellowish(b)));
                ru[15] = Math.Min(white(l), Math.Min(reddish(a), yellow(b)));
                ru[16] = Math.Min(gray(l), Math.Min(amid(a), bmid(b)));
                ru[17] = Math.Min(gray(l), Math.Min(greenish(a), yellow(b)));
                ru[18] = Math.Min(white(l), Math.Min(green(a), yellowish(b)));
                ru[19] = Math.Min(gray(l), Math.Min(greenish(a), bmid(b)));
                ru[20] = Math.Min(gray(l), Math.Min(green(a), blue(b)));
                ru[21] = Math.Min(white(l), Math.Min(red(a), yellow(b)));
                ru[22] = Math.Min(white(l), Math.Min(reddish(a), bmid(b)));
                ru[23] = Math.Min(white(l), Math.Min(amid(a), bmid(b)));
                ru[24] = Math.Min(white(l), Math.Min(greenish(a), bmid(b)));
                ru[25] = Math.Min(white(l), Math.Min(green(a), blueish(b)));
                ru[26] = 0; ru[27] = 0; ru[28] = 0; ru[29] = 0; ru[30] = 0; ru[31] = 0; ru[32] = 0;
                ru[34] = 0; ru[35] = 0; ru[36] = 0;

                // Within this box ru[29], half the sum of rules 26 to 28, feeds output 0 through
                // cons, while rules 26, 27 and 28 also feed outputs 8, 3 and 1.
                if (l <= 10 && a >= -20 && a <= 0 && b >= 0 && b <= 15)
                {
                    ru[26] = Math.Max(Math.Min(black(l), greenish(a)), yellowish(b));
                    ru[27] = Math.Min(black(l), Math.Min((0.55 - greenish(a)), yellowish(b)));
                    ru[28] = Math.Min(black(l), Math.Min(greenish(a), (0.35 - yellowish(b))));
                    ru[29] = (0.5) * (ru[26] + ru[27] + ru[28]);
                }
                if (l > 10 && l <= 90 && a >= -30 && a <= -8 && b >= 8 && b <= 33.785)
                {
                    ru[30] = Math.Min(Math.Max(yellowish(b), greenish(a)), gray(l));
                    ru[31] = Math.Min(gray(l), Math.Min((1 - greenish(a)), yellowish(b)));
                    ru[32] = 0.1 * (ru[30] + ru[31]);
                }
                ru[33] = Math.Min(white(l), Math.Min(greenish(a), yellowish(b)));
                if (l > 10 && l <= 90 && a <= -30 && b >= 8 && b <= 33.785)
                {
                    ru[34] = Math.Min(gray(l), Math.Min(greenish(a), yellowish(b)));
                    ru[32] = 0.05 * ru[34];
                }
                if (l > 60 && a <= -67.7454 && b >= 74.253)
                {
                    ru[35] = Math.Min(white(l), Math.Min(green(a), yellow(b)));
                    ru[36] = 0.2 * ru[35];
                }
                ru[37] = Math.Min(gray(l), Math.Min(reddish(a), yellowish(b)));
                ru[38] = Math.Min(gray(l), Math.Min(greenish(a), blueish(b)));
                double temp = 0;
                for (int i = 0; i < ru.Length; i++)
                {
                    temp = temp + ru[i];
                }
                if (temp == 0)
                {
                    ru[36] = 1;
                }
                return ru;
            }

            /// <summary>
            /// Same 15-way max aggregation. Example: if ru[12] = 0.3 and ru[13] = 0.6, output 5 is
            /// 0.6.
            /// </summary>
            double[] cons(double[] rule)
            {
                return new double[] { Math.Max(rule[29], rule[0]), Math.Max(rule[38], Math.Max(rule[28], Math.Max(rule[1], Math.Max(rule[2], Math.Max(rule[3], rule[4]))))), rule[5], Math.Max(rule[27], Math.Max(rule[6], Math.Max(rule[7], rule[8]))), Math.Max(rule[9], Math.Max(rule[10], rule[11])), Math.Max(rule[12], rule[13]), Math.Max(rule[37], Math.Max(rule[31], Math.Max(rule[14], rule[15]))), Math.Max(rule[32], rule[16]), Math.Max(rule[35], Math.Max(rule[34], Math.Max(rule[30], Math.Max(rule[26], Math.Max(rule[17], rule[18]))))), rule[19], rule[20], rule[21], rule[22], Math.Max(rule[36], Math.Max(rule[33], rule[23])), Math.Max(rule[24], rule[25]) };
            }
            /// <summary>
            /// Same normalisation to a sum of 1; a zero sum leaves the result all zeros.
            /// </summary>
            double[] norm(double[] con)
            {
                double[] res = new double[con.Length];
                double temp = 0;
                for (int i = 0; i < con.Length; i++)
                {
                    temp += con[i];
                }
                if (temp != 0)
                {
                    for (int i = 0; i < con.Length; i++)
                    {
                        res[i] = (con[i] / temp);
                    }
                }
                return res;
            }
            /// <summary>
            /// Example: L* 0 gives 1 and L* 40 gives 0.
            /// </summary>
            double black(double l)
            {
                double temp = 0;
                if (l <= 40)
                {
                    temp = (40 - l) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Example: L* 30 gives 0.5 and L* 90 gives 0.
            /// </summary>
            double gray(double l)
            {
                double temp = 0;
                if ((l >= 10) && (l < 50))
                {
                    temp = (l - 10) / 40;
                }
                else if ((l >= 50) && (l <= 90))
                {
                    temp = (90 - l) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Example: L* 70 gives 0.25.
            /// </summary>
            double white(double l)
            {
                double temp = 0;
                if (l >= 60)
                {
                    temp = (l - 60) / 40;
                }
                return temp;
            }
            /// <summary>
            /// Example: a* −58.5239 gives 0.5.
            /// </summary>
            double green(double a)
            {
                double temp = 0;
                    if ((a <= -30.8594))
                    {
                        temp = decr(-86.1884, -30.8594, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* −15.4297 gives 0.5.
            /// </summary>
            double greenish(double a)
            {
                double temp = 0;
                    if ((a >= -67.7454) && (a <= -30.8594))
                    {
                        temp = incr(-67.7454, -30.8594, a);
                    }
                    else if ((a > -30.8594) && (a <= 0))
                    {
                        temp = decr(-30.8594, 0, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* −4 gives 0.5.
            /// </summary>
            double amid(double a)
            {
                double temp = 0;
                    if ((a >= -8) && (a <= 0))
                    {
                        temp = incr(-8, 0, a);
                    }
                    else if ((a > 0) && (a <= 8))
                    {
                        temp = decr(0, 8, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* 21.4563 gives 0.5.
            /// </summary>
            double reddish(double a)
            {
                double temp = 0;
                    if ((a >= 0) && (a <= 42.9126))
                    {
                        temp = incr(0, 42.9126, a);
                    }
                    else if ((a > 42.9126) && (a <= 79.7986))
                    {
                        temp = decr(42.9126, 79.7986, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* 70.5813 gives about 0.5.
            /// </summary>
            double red(double a)
            {
                double temp = 0;
                    if (a >= 42.9126)
                    {
                        temp = incr(42.9126, 98.25, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: b* −77.502 gives 0.5.
            /// </summary>
            double blue(double a)
            {
                double temp = 0;
                    if (a <= -47.151)
                    {
                        temp = decr(-107.853, -47.151, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: b* −23.5755 gives 0.5.
            /// </summary>
            double blueish(double a)
            {
                double temp = 0;
                    if ((a >= -87.619) && (a <= -47.151))
                    {
                        temp = incr(-87.619, -47.151, a);
                    }
                    else if ((a > -47.151) && (a <= 0))
                    {
                        temp = decr(-47.151, 0, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: b* 6 gives 0.25.
            /// </summary>
            double bmid(double a)
            {
                double temp = 0;
                    if ((a >= -8) && (a <= 0))
                    {
                        temp = incr(-8, 0, a);
                    }
                    else if ((a > 0) && (a <= 8))
                    {
                        temp = decr(0, 8, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: b* 16.8925 gives 0.5.
            /// </summary>
            double yellowish(double a)
            {
                double temp = 0;
                    if ((a >= 0) && (a <= 33.785))
                    {
                        temp = incr(0, 33.785, a);
                    }
                    else if ((a > 33.785) && (a <= 74.253))
                    {
                        temp = decr(33.785, 74.253, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: b* 64.13635 gives 0.5.
            /// </summary>
            double yellow(double a)
            {
                double temp = 0;
                    if (a >= 33.785)
                    {
                        temp = incr(33.785, 94.4877, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* 10 falls in the last piece and gives −0.118 + 0.237 = 0.119.
            /// </summary>
            double amid2(double a)
            {
                double temp = 0;
                    if ((a >= -30) && (a < -6.353))
                    {
                        temp = (0.00872 * a + 0.2612);
                    }
                    else if ((a >= -6.353) && (a <= 0))
                    {
                        temp = incr(-8, 0, a);
                    }
                    else if ((a > 0) && (a <= 6.7429))
                    {
                        temp = decr(0, 8, a);
                    }
                    else if ((a > 6.7429) && (a <= 20))
                    {
                        temp = (-0.0118 * a + 0.2370);
                    }
                return temp;
            }
            /// <summary>
            /// Example: a* 4 gives 0.5.
            /// </summary>
            double amid4(double a)
            {
                double temp = 0;
                    if ((a >= -11) && (a <= 0))
                    {
                        temp = incr(-11, 0, a);
                    }
                    else if ((a > 0) && (a <= 8))
                    {
                        temp = decr(0, 8, a);
                    }
                return temp;
            }
            /// <summary>
            /// Example: incr(−8, 0, −6) = 0.25.
            /// </summary>
            double incr(double a, double b, double x)
            {
                x = ((x - a) / (b - a));
                return x;
            }
            /// <summary>
            /// Example: decr(42.9126, 79.7986, 79.7986) = 0.
            /// </summary>
            double decr(double a, double b, double x)
            {
                x = (b - x) / (b - a);
                return x;
            }
            /// <summary>
            /// Same category gate and three-window peak search as kgpu.rapboy, run on the host
            /// image.
            /// </summary>
            private int rapboy(double cat)
            {
                int temp = 0;
                if ((cat == 1) || (cat == 6))
                {
                    temp = 0;
                }
                else if ((cat == 2) || (cat == 3) || (cat == 4) || (cat == 5))
                {
                    var fp = Horizontalsmoothpre(simg);
                    int period10 = boy(FindPeaks(fp, 10));
                    int period20 = boy(FindPeaks(fp, 20));
                    int period30 = boy(FindPeaks(fp, 30));
                    temp = choose(period10, period20, period30);
                }
                GC.Collect();
                return temp;
            }
            /// <summary>
            /// Indexing img[k] yields channel k as a separate gray image. The three profiles are
            /// summed and smoothed as in kgpu.
            /// </summary>
            private IList<double> Horizontalsmoothpre(Image<Bgr, byte> img)
            {
                Image<Gray, Byte> blue = img[0];
                Image<Gray, Byte> green = img[1];
                Image<Gray, Byte> red = img[2];
                double[] peakb = Horizontaltek(blue);
                double[] peakg = Horizontaltek(green);
                double[] peakr = Horizontaltek(red);
                double[] peak = new double[peakb.Length];
                for (int i = 0; i < (peak.Length); ++i)
                {
                    peak[i] = peakb[i] + peakg[i] + peakr[i];
                }
                peak = smooth(peak);
                return peak.ToList();
            }

            /// <summary>
            /// Same left-versus-right overlap scoring as kgpu.Horizontaltek, on a host image.
            /// Example: for width 200, pea[98] is the score of columns 0..99 against columns
            /// 100..199.
            /// </summary>
            private double[] Horizontaltek(Image<Gray, byte> gray)
            {
                double[] pea = new double[gray.Width + 1];
                var numOfIterations = gray.Width;
                int[] arr = new int[numOfIterations - 1];
                for (int i = 0; i < arr.Length; ++i)
                {
                    arr[i] = i;
                }

                ParallelOptions opr = new ParallelOptions();
                opr.MaxDegreeOfParallelism = 4;
                Parallel.ForEach(arr, opr, i =>
                {
                    {
                        if ((i - 2) < pea.Length && (i - 2) >= 0)
                        {
                            // GetSubRect returns views into gray, which are disposed right after
                            // the score is read.
                            var gram = gray.GetSubRect(new Rectangle(0, 0, i, gray.Height));
                            var gram2 = gray.GetSubRect(new Rectangle(gray.Width - i, 0, i, gray.Height));
                            var score = gram.MatchTemplate(gram2, TM_TYPE.CV_TM_CCOEFF_NORMED);
                            pea[i - 2] = score.Data[0, 0, 0];
                            score.Dispose();
                            gram.Dispose();
                            gram2.Dispose();
                            GC.Collect();
                        }
                    }
                });
                GC.Collect();
                return pea;
            }
            /// <summary>
            /// Example: inputs 0.5, −0.2, 0.4 give 0.5, 0.05, 0.4.
            /// </summary>
            double[] smooth(double[] a)
            {
                double[] y = new double[a.Length];
                y[0] = a[0];
                for (int i = 1; i < (a.Length); i++)
                {
                    if (a[i] < 0)
                        y[i] = (0.1) * y[i - 1];
                    else if (a[i] < (a[i - 1] * 0.8))
                        y[i] = (0.8) * y[i - 1];
                    else
                        y[i] = a[i];
                }
                return y;
            }
            /// <summary>
            /// Same peak search. Example with range 20: a point counts only if it is the largest in
            /// its 20-value window and at least 0.3.
            /// </summary>
            private IList<int> FindPeaks(IList<double> values, int rangeOfPeaks)
            {
                List<int> peaks = new List<int>();
                List<int> fpeaks = new List<int>();
                List<double> allpeaks = new List<double>();
                List<double> fallpeaks = new List<double>();
                var rangeOfPeaksInOneDirection = rangeOfPeaks / 2;
                for (int i = 0; i < values.Count; i++)
                {
                    var value = values[i];
                    IEnumerable<double> s = values;
                    if (i > rangeOfPeaksInOneDirection)
                    {
                        s = s.Skip(i - rangeOfPeaksInOneDirection);
                    }
                    s = s.Take(rangeOfPeaks);
                    if (s.Count() > 0 && value == s.Max() && value >= 0.3)
                    {
                        allpeaks.Add(value);
                        peaks.Add(i);
                    }
                }
                // Example: raw peaks at 40, 120, 200, 498 and 560 keep 120 and 200.
                for (int i = 1; i < peaks.Count - 1; i++)
                {
                    if (peaks[i] != 498)
                    {
                        fallpeaks.Add(allpeaks[i]);
                        fpeaks.Add(peaks[i]);
                    }
                }
                if (fpeaks.Count > 1)
                {
                    fpeaks = Elem(fpeaks, fallpeaks);
                }
                return fpeaks;
            }
            /// <summary>
            /// Same grouping. Example: heights 0.9 and 0.5 start separate groups because 0.9 − 0.5
            /// &gt; 0.18, and the 0.9 group is returned.
            /// </summary>
            private static List<int> Elem(List<int> peaks, List<double> highs)
            {
                List<double> high = new List<double>();
                List<List<int>> elem = new List<List<int>>();
                int first = 0;
                List<int> ele = new List<int>();
                if (highs[0] <= (highs[1] - 0.18))
                {
                    high.Add(highs[1]);
                    ele.Add(peaks[1]);
                    elem.Add(ele);
                    first = 1;
                }
                else
                {
                    high.Add(highs[0]);
                    ele.Add(peaks[0]);
                    elem.Add(ele);
                    first = 0;
                }
                int isthere = 0;
                for (int i = first + 1; i < peaks.Count; i++)
                {
                    List<double> diff = new List<double>();
                    isthere = 0;
                    for (int j = 0; j < high.Count; j++)
                    {
                        if (((high[j] - highs[i]) <= 0.18 && highs[i] - high[j] <= 0.5))
                        {
                            isthere = 1;
                            diff.Add(Math.Abs(high[j] - highs[i]));
                        }
                        else
                        {
                            diff.Add(1000);
                        }
                    }
                    if (isthere == 0)
                    {
                        high.Add(highs[i]);
                        List<int> ele1 = new List<int>();
                        ele1.Add(peaks[i]);
                        elem.Add(ele1);
                    }
                    else
                    {
                        int smallest = diff.IndexOf(diff.Min());
                        elem[smallest].Add(peaks[i]);
                        if (highs[i] > high[smallest])
                            high[smallest] = highs[i];
                    }
                }
                int idx = high.IndexOf(high.Max());
                return elem[idx];
            }

            /// <summary>
            /// Same distance rules as kgpu.boy. Example with three peaks 50, 150, 260: the gaps 100
            /// and 110 differ by 10, and 100 &gt; 22, so the second gap, 110, is used.
            /// </summary>
            private int boy(IList<int> peaks)
            {
                    int[] peak = peaks.ToArray();
                    List<int> counts = new List<int>();
                    List<double> dist = new List<double>();
                    int fullest = 0;
                    int final = 0;
                    if (peak.Length > 3)
                    {
                        counts.Add(1);
                        dist.Add(peak[1] - peak[0]);
                        // Only gaps between the first 15 peaks are considered.
                        for (int i = 2; i < 15 && i < peak.Length; ++i)
                        {
                            // Example: with group means 50 and 54, a gap of 53 joins the 50 group
                            // because that group is checked first.
                            bool joined = false;
                            for (int j = 0; j < dist.Count && !joined; ++j)
                            {
                                if (Math.Abs(peak[i] - peak[i - 1] - dist[j]) <= 5)
                                {
                                    dist[j] = (((counts[j]) * (dist[j])) + peak[i] - peak[i - 1]) / ((counts[j]) + 1);
                                    counts[j]++;
                                    joined = true;
                                }
                            }
                            if (!joined)
                            {
                                dist.Add(peak[i] - peak[i - 1]);
                                counts.Add(1);
                            }
                        }
                        fullest = counts.IndexOf(counts.Max());
                        final = (int)(dist[fullest]);
                        if ((final * (counts.Max())) <= 100)
                            final = 1500;
                    }
                    else if (peak.Length == 3)
                    {
                        int numberpreceding = peak[1] - peak[0];
                        int numberfollowing = peak[2] - peak[1];
                        if (Math.Abs(numberpreceding - numberfollowing) <= 7)
                        {
                            final = (numberpreceding + numberfollowing) / 2;
                        }
                        else if (numberpreceding <= (numberfollowing * 0.2))
                        {
                            final = (numberpreceding + numberfollowing);
                        }
                        else
                        {
                            final = numberfollowing;
                        }
                        if (final <= 90)
                            final = 1500;
                        else if (final >= 250)
                            final = 500;
                    }
                    else if (peak.Length == 2)
                    {
                        final = peak[1] - peak[0];
                        if (final <= 160)
                        {
                            final = 500 - peak[1];
                            if (final <= 120)
                                final = 1500;
                        }
                        if (final >= 250)
                            final = 500;
                    }
                    else if (peak.Length == 1)
                    {
                        final = 500 - peak[0];
                        if (final <= 120)
                            final = 1500;
                        else if (final >= 250)
                            final = 500;
                    }
                    else
                    {
                        final = 1500;
                    }

                return final;
            }
            /// <summary>
            /// Example: (1500, 1500, 1500) returns 1500, taken from the window-10 result.
            /// </summary>
            private int choose(int a, int b, int c)
            {
                    int dura = 0;
                    if (b != 1500)
                        dura = b;
                    else if (c != 1500)
                        dura = c;
                    else
                        dura = a;
                return dura;
            }

            /// <summary>
            /// Loads the file into simg and fills the same 47-value layout as kgpu.ExtractFeatures.
            /// Shape runs first so that rapboy can read the category from X[0].
            /// </summary>
            public double[] ExtractFeatures(string FileName)
            {
                Bitmap bitmap = new Bitmap(FileName);
                simg = new Image<Bgr, byte>(bitmap);
                double[] X = new double[47];
                X[0] = double.Parse(Shape());
                double[] fy = Histolab();
                double[] rl = histomam();
                for (int i = 0; i < fy.Length; ++i)
                {
                    X[i + 1] = fy[i];
                }
                for (int i = 0; i < rl.Length; ++i)
                {
                    X[i + 31] = rl[i];
                }
                X[46] = rapboy(X[0]);
                // Disposing simg ends its use, and the next call loads a new image.
                bitmap.Dispose();
                simg.Dispose();
                GC.Collect();
                return X;
            }
        };
    }
}
