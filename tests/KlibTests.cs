using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using raltador;
using Xunit;

/// <summary>
/// One klib for all tests: its tables take a while to build, and its extractors keep per-file
/// images in fields, so the tests of this class run one after another. The drawn images go to a
/// temp folder that is removed at the end.
/// </summary>
public class KlibFixture : IDisposable
{
    public readonly klib Features = new klib();
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "klib-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }
}

public class KlibTests : IClassFixture<KlibFixture>
{
    private readonly klib features;
    private readonly string folder;

    public KlibTests(KlibFixture fixture)
    {
        features = fixture.Features;
        folder = fixture.Folder;
        features.SetCUDA(false);
    }

    /// <summary>
    /// Draws a 500×500 image (the width the period rules assume) and saves it as a PNG.
    /// </summary>
    private string Draw(Color background, Action<Graphics> paint)
    {
        string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
        using (Bitmap bitmap = new Bitmap(500, 500))
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(background);
            paint(g);
            bitmap.Save(file, ImageFormat.Png);
        }
        return file;
    }

    /// <summary>
    /// Nine black 100×100 squares on white: 9·10000 of 250000 pixels are black.
    /// </summary>
    private string LargeSquares()
    {
        return Draw(Color.White, g =>
        {
            for (int y = 20; y < 500; y += 160)
                for (int x = 20; x < 500; x += 160)
                    g.FillRectangle(Brushes.Black, x, y, 100, 100);
        });
    }

    private static double Sum(double[] x, int from, int count)
    {
        return x.Skip(from).Take(count).Sum();
    }

    [Fact]
    public void CpuBackEndExtractsTheFeaturesOfAnImage()
    {
        double[] x = features.ExtractFeatures(LargeSquares());

        Assert.Equal(47, x.Length);
        // Each square's edge ring gives an outer and an inner four-cornered contour of area over
        // 500 that is not 3 times longer than wide: 18 large rectangles make category 3.
        Assert.Equal(3, x[0]);
        // Every membership column sums to 1, so each fuzzy histogram does too.
        Assert.Equal(1, Sum(x, 1, 10), 9);
        Assert.Equal(1, Sum(x, 11, 10), 9);
        Assert.Equal(1, Sum(x, 21, 10), 9);
        Assert.Equal(1, Sum(x, 31, 15), 9);
        // Black (L 0, a 0, b 0) fires rule 0 alone, the first name; white (L 100) rule 23 alone.
        Assert.Equal(0.36, x[31], 6);
        Assert.Equal(0.64, x[44], 6);
    }

    [Fact]
    public void CudaBackEndGivesTheSameFeaturesAsTheCpu()
    {
        string file = LargeSquares();
        double[] cpu = features.ExtractFeatures(file);
        Assert.False(features.CUDAEnabled);
        Assert.True(features.hascuda());

        features.SetCUDA(features.hascuda());
        Assert.True(features.CUDAEnabled);
        double[] cuda = features.ExtractFeatures(file);
        Assert.True(features.CUDAEnabled);

        // Category 3, so the repeat period is computed too.
        Assert.Equal(3, cuda[0]);
        Assert.Equal(cpu, cuda);
    }

    public static TheoryData<string, int> Drawings = new TheoryData<string, int>
    {
        // 400 squares of 15×15: four-cornered contours of area 50..500, more than 120 of them.
        { "medium squares", 2 },
        // 12 strokes 3 px wide and 460 long: each edge ring collapses to fewer than four corners
        // and is at least 5 times longer than wide and 150 long, worth 30 points; 360 or more
        // points make at least 12 units, and 10 or more make category 5.
        { "long strokes", 5 },
    };

    [Theory]
    [MemberData(nameof(Drawings))]
    public void ShapeCategoryFollowsTheContours(string drawing, int category)
    {
        string file = Draw(Color.White, g =>
        {
            if (drawing == "medium squares")
                for (int y = 5; y < 500; y += 25)
                    for (int x = 5; x < 500; x += 25)
                        g.FillRectangle(Brushes.Black, x, y, 15, 15);
            else if (drawing == "long strokes")
                for (int x = 10; x < 500; x += 40)
                    g.FillRectangle(Brushes.Black, x, 20, 3, 460);
        });

        double[] values = features.ExtractFeatures(file);

        Assert.Equal(category, values[0]);
    }

    /// <summary>
    /// Black stripes every n px. One starts at the last column and one ends at the first, so no
    /// left or right band that is matched is flat. A shift of n matches at overlap 500 - n, stored
    /// at index 498 - n; peaks also stand at the shifts 2n, 3n and near the right end, and
    /// FindPeaks drops the first and the last.
    /// </summary>
    [Theory]
    // Peaks left at 138, 258, 378: three, with equal gaps of 120.
    [InlineData(120, 120)]
    // Peaks left at 198, 348: two, 150 apart, which is 160 or less, so 500 - 348.
    [InlineData(150, 152)]
    // One peak left at 298: 500 - 298.
    [InlineData(200, 202)]
    public void RepeatPeriodOfVerticalStripes(int n, int period)
    {
        int width = n - 499 % n + 1;
        string file = Draw(Color.White, g =>
        {
            for (int x = 499 % n - 5 * n; x < 500; x += n)
                g.FillRectangle(Brushes.Black, x, 0, width, 500);
        });

        double[] values = features.ExtractFeatures(file);

        // The stripes' edge rings are long rectangles: four or more of them make category 4.
        Assert.Equal(4, values[0]);
        Assert.Equal(period, values[46]);
    }

    /// <summary>
    /// Stripes 30 px wide at gaps of 140, 80, 70, 70 and 60 from the last column, and one ending at
    /// the first. The peaks left stand at 218, 278, 358 and 428: gaps of 60, 80 and 70, more than
    /// 5 apart, so each gap is a group of one. The first group wins, and 60 × 1 ≤ 100 gives no
    /// period (1500) on both back ends.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void IrregularStripesHaveNoRepeatPeriod(bool cuda)
    {
        string file = Draw(Color.White, g =>
        {
            foreach (int x in new[] { 499, 359, 279, 209, 139, 79, -29 })
                g.FillRectangle(Brushes.Black, x, 0, 30, 500);
        });
        features.SetCUDA(cuda);

        double[] values = features.ExtractFeatures(file);

        Assert.Equal(4, values[0]);
        Assert.Equal(1500, values[46]);
    }

    [Theory]
    // L 100, a 0, b 0: rule 23 (white, a and b in the middle).
    [InlineData(255, 255, 255, 44)]
    // L 0, a 0, b 0: rule 0 (black, a and b in the middle).
    [InlineData(0, 0, 0, 31)]
    // L 53.2, a 80.1, b 67.2: a is past the reddish range, so only rule 6 (grey, red, not blue).
    [InlineData(255, 0, 0, 34)]
    public void PureColourGetsOneColourName(int red, int green, int blue, int index)
    {
        double[] x = features.ExtractFeatures(Draw(Color.FromArgb(red, green, blue), g => { }));

        Assert.Equal(1, x[index], 6);
        Assert.Equal(1, Sum(x, 31, 15), 9);
        // No edges, so only the frame's contours; every strip matches the middle one (a flat
        // template scores 1), so the vertical score is far above 30 and the deviation 0: category
        // 1, which has no repeat period.
        Assert.Equal(1, x[0]);
        Assert.Equal(0, x[46]);
    }

    [Fact]
    public void MissingFileThrows()
    {
        Assert.ThrowsAny<Exception>(() => features.ExtractFeatures(Path.Combine(folder, "missing.png")));
    }
}
