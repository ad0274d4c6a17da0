/*
 * Parses the command line, builds one klib, switches it to CUDA only when --cuda is given and
 * hascuda agrees, then prints one line of features per image. A failing image is reported and the
 * rest still run. Exit code is 2 with no images, 1 if any image failed, else 0.
 */
using System;
using System.Globalization;
using System.Linq;
using raltador;

/// <summary>
/// Prints the 47 features of each image: example.exe [--cuda] IMAGE...
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        bool cuda = args.Contains("--cuda");
        string[] files = args.Where(a => a != "--cuda").ToArray();
        if (files.Length == 0)
        {
            Console.Error.WriteLine("usage: example.exe [--cuda] IMAGE...");
            return 2;
        }
        klib features = new klib();
        if (cuda)
            features.SetCUDA(features.hascuda());
        Console.WriteLine("back end: " + (features.CUDAEnabled ? "CUDA" : "CPU"));
        int exit = 0;
        foreach (string file in files)
        {
            try
            {
                double[] x = features.ExtractFeatures(file);
                // The "R" format with the invariant culture prints each double so that it parses
                // back to the same value, with a dot as separator in any locale.
                Console.WriteLine(file + " " + string.Join(" ", x.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(file + ": " + e.Message);
                exit = 1;
            }
        }
        return exit;
    }
}
