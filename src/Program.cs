/*
 * Builds a table of target XYZ colours for a display LUT. Main reads a measured panel sample file
 * of R,G,B,X,Y,Z rows and takes the Y of its last row as a brightness reference. It then either
 * checks a target file supplied with -Gamut -1, or converts each RGB input through one of three
 * RGB-to-XYZ conversions and writes R,G,B,X,Y,Z rows. Command-line flags choose the gamut, the
 * grid size, the input file and whether the grid or one of the two fixed chip tables is emitted.
 * The conversion methods keep no state; all working data lives in Main's local arrays, filled in
 * one pass.
 */
using System;
using System.Linq;
using System.IO;

namespace Gen3DLUT
{
    class Program
    {
        /// <summary>
        /// Four rings of twelve chips plus a final full white, read only by MOD 2 in row order.
        /// Each ring walks the same hue sequence, starting at blue and passing through magenta,
        /// red, yellow and green. Ring by ring, the smallest component rises from 0 to 63, 127 and
        /// 191.
        /// </summary>
        private static int[,] color_chips_H = new int[49, 3]
{ // Hue 49 
    {0, 0, 255},
    {128, 0, 255},
    {255, 0, 255},
    {255, 0, 128},
    {255, 0, 0},
    {255, 128, 0},
    {255, 255, 0},
    {128, 255, 0},
    {0, 255, 0},
    {0, 255, 128},
    {0, 255, 255},
    {0, 128, 255},
    {63, 63, 255},
    {159, 63, 255},
    {255, 63, 255},
    {255, 63, 159},
    {255, 63, 63},
    {255, 159, 63},
    {255, 255, 63},
    {159, 255, 63},
    {63, 255, 63},
    {63, 255, 159},
    {63, 255, 255},
    {63, 159, 255},
    {127, 127, 255},
    {191, 127, 255},
    {255, 127, 255},
    {255, 127, 191},
    {255, 127, 127},
    {255, 191, 127},
    {255, 255, 127},
    {191, 255, 127},
    {127, 255, 127},
    {127, 255, 191},
    {127, 255, 255},
    {127, 191, 255},
    {191, 191, 255},
    {223, 191, 255},
    {255, 191, 255},
    {255, 191, 223},
    {255, 191, 191},
    {255, 223, 191},
    {255, 255, 191},
    {223, 255, 191},
    {191, 255, 191},
    {191, 255, 223},
    {191, 255, 255},
    {191, 223, 255},
    {255, 255, 255},
};
/// <summary>
/// Four brightness levels of 53 rows each, read only by MOD 3 in row order; the largest component
/// is 255, 191, 128 and 64 in turn. Each level holds twelve hue groups of four whose smaller
/// components climb toward the maximum (at level 191: 0, 48, 96, 143). The twelve groups are
/// followed by a neutral gray at the level's maximum and four further colours.
/// </summary>
private static int[,] color_chips_L = new int[212, 3]
{ // Lightness 212*3=636
    {255, 0, 0},
    {255, 64, 64},
    {255, 128, 128},
    {255, 191, 191},

    {255, 128, 0},
    {255, 159, 64},
    {255, 191, 128},
    {255, 223, 191},

    {255, 255, 0},
    {255, 255, 64},
    {255, 255, 128},
    {255, 255, 191},

    {128, 255, 0},
    {159, 255, 64},
    {191, 255, 128},
    {223, 255, 191},

    {0, 255, 0},
    {64, 255, 64},
    {128, 255, 128},
    {191, 255, 191},

    {0, 255, 128},
    {64, 255, 159},
    {128, 255, 191},
    {191, 255, 223},

    {0, 255, 255},
    {64, 255, 255},
    {128, 255, 255},
    {191, 255, 255},

    {0, 128, 255},
    {64, 159, 255},
    {128, 191, 255},
    {191, 223, 255},

    {0, 0, 255},
    {64, 64, 255},
    {128, 128, 255},
    {191, 191, 255},

    {128, 0, 255},
    {159, 64, 255},
    {191, 128, 255},
    {223, 191, 255},

    {255, 0, 255},
    {255, 64, 255},
    {255, 128, 255},
    {255, 191, 255},

    {255, 0, 128},
    {255, 64, 159},
    {255, 128, 191},
    {255, 191, 223},

    {255, 255, 255},
    {255, 182, 151},
    {255, 198, 171},
    {115, 82, 68},
    {194, 150, 130},

    {191, 0, 0},
    {191, 48, 48},
    {191, 96, 96},
    {191, 143, 143},

    {191, 96, 0},
    {191, 119, 48},
    {191, 143, 96},
    {191, 167, 143},

    {191, 191, 0},
    {191, 191, 48},
    {191, 191, 96},
    {191, 191, 143},

    {96, 191, 0},
    {119, 191, 48},
    {143, 191, 96},
    {167, 191, 143},

    {0, 191, 0},
    {48, 191, 48},
    {96, 191, 96},
    {143, 191, 143},

    {0, 191, 96},
    {48, 191, 119},
    {96, 191, 143},
    {143, 191, 167},

    {0, 191, 191},
    {48, 191, 191},
    {96, 191, 191},
    {143, 191, 191},

    {0, 96, 191},
    {48, 119, 191},
    {96, 143, 191},
    {143, 167, 191},

    {0, 0, 191},
    {48, 48, 191},
    {96, 96, 191},
    {143, 143, 191},

    {96, 0, 191},
    {119, 48, 191},
    {143, 96, 191},
    {167, 143, 191},

    {191, 0, 191},
    {191, 48, 191},
    {191, 96, 191},
    {191, 143, 191},

    {191, 0, 96},
    {191, 48, 119},
    {191, 96, 143},
    {191, 143, 167},

    {191, 191, 191},
    {191, 137, 113},
    {191, 149, 128},
    {86, 62, 51},
    {146, 113, 98},

    {128, 0, 0},
    {128, 32, 32},
    {128, 64, 64},
    {128, 96, 96},

    {128, 64, 0},
    {128, 80, 32},
    {128, 96, 64},
    {128, 112, 96},

    {128, 128, 0},
    {128, 128, 32},
    {128, 128, 64},
    {128, 128, 96},

    {64, 128, 0},
    {80, 128, 32},
    {96, 128, 64},
    {112, 128, 96},

    {0, 128, 0},
    {32, 128, 32},
    {64, 128, 64},
    {96, 128, 96},

    {0, 128, 64},
    {32, 128, 80},
    {64, 128, 96},
    {96, 128, 112},

    {0, 128, 128},
    {32, 128, 128},
    {64, 128, 128},
    {96, 128, 128},

    {0, 64, 128},
    {32, 80, 128},
    {64, 96, 128},
    {96, 112, 128},

    {0, 0, 128},
    {32, 32, 128},
    {64, 64, 128},
    {96, 96, 128},

    {64, 0, 128},
    {80, 32, 128},
    {96, 64, 128},
    {112, 96, 128},

    {128, 0, 128},
    {128, 32, 128},
    {128, 64, 128},
    {128, 96, 128},

    {128, 0, 64},
    {128, 32, 80},
    {128, 64, 96},
    {128, 96, 112},

    {128, 128, 128},
    {128, 91, 76},
    {128, 99, 86},
    {58, 41, 34},
    {97, 75, 65},

    {64, 0, 0},
    {64, 16, 16},
    {64, 32, 32},
    {64, 48, 48},

    {64, 32, 0},
    {64, 40, 16},
    {64, 48, 32},
    {64, 56, 48},

    {64, 64, 0},
    {64, 64, 16},
    {64, 64, 32},
    {64, 64, 48},

    {32, 64, 0},
    {40, 64, 16},
    {48, 64, 32},
    {56, 64, 48},

    {0, 64, 0},
    {16, 64, 16},
    {32, 64, 32},
    {48, 64, 48},

    {0, 64, 32},
    {16, 64, 40},
    {32, 64, 48},
    {48, 64, 56},

    {0, 64, 64},
    {16, 64, 64},
    {32, 64, 64},
    {48, 64, 64},

    {0, 32, 64},
    {16, 40, 64},
    {32, 48, 64},
    {48, 56, 64},

    {0, 0, 64},
    {16, 16, 64},
    {32, 32, 64},
    {48, 48, 64},

    {32, 0, 64},
    {40, 16, 64},
    {48, 32, 64},
    {56, 48, 64},

    {64, 0, 64},
    {64, 16, 64},
    {64, 32, 64},
    {64, 48, 64},

    {64, 0, 32},
    {64, 16, 40},
    {64, 32, 48},
    {64, 48, 56},

    {64, 64, 64},
    {64, 46, 38},
    {64, 50, 43},
    {29, 21, 17},
    {49, 38, 33}
};
        /// <summary>
        /// Decodes 8-bit RGB to linear light with the piecewise sRGB curve, then applies the sRGB
        /// matrix, giving XYZ on a 0–100 scale. The Y row sums to 1, so (255,255,255) yields Y =
        /// 100. Results come back through the ref parameters; their incoming values are ignored.
        /// </summary>
        static void sRGB_to_XYZ(ref double X, ref double Y, ref double Z, int sR, int sG, int sB)
        {
            double dR, dG, dB;

            dR = sR / 255.0d;
            dG = sG / 255.0d;
            dB = sB / 255.0d;


            // Inputs up to 0.04045 (codes 0 to 10) take the linear segment. For example, 128 →
            // 0.50196 → ((0.50196+0.055)/1.055)^2.4 ≈ 0.2158, while 5 → 0.0196 → 0.0196/12.92 ≈
            // 0.00152.
            if (dR > 0.04045d)
            {
                dR = Math.Pow((dR + 0.055d) / 1.055, 2.4d);
            }
            else
            {
                dR = dR / 12.92d;
            }

            if (dG > 0.04045d)
            {
                dG = Math.Pow((dG + 0.055d) / 1.055d, 2.4d);

            }
            else
            {
                dG = dG / 12.92d;
            }

            if (dB > 0.04045d)
            {
                dB = Math.Pow((dB + 0.055d) / 1.055d, 2.4d);

            }
            else
            {
                dB = dB / 12.92d;
            }


            // Scaling to 100 puts white at Y = 100, which Main divides back out when it multiplies
            // by the panel reference Y.
            dR *= 100;
            dG *= 100;
            dB *= 100;

            X = dR * 0.412400d + dG * 0.357600d + dB * 0.180500d;
            Y = dR * 0.212600d + dG * 0.715200d + dB * 0.072200d;
            Z = dR * 0.019300d + dG * 0.119200d + dB * 0.950500d;
        }
        /// <summary>
        /// Uses the same piecewise sRGB decoding as sRGB_to_XYZ, so only the matrix differs. The Y
        /// row sums to 1.0000, so white again gives Y = 100, while X and Z reach 95.05 and 108.88.
        /// </summary>
        static void DCIP3_to_XYZ(ref double X, ref double Y, ref double Z, int sR, int sG, int sB)
        {
            double dR, dG, dB;

            dR = sR / 255.0d;
            dG = sG / 255.0d;
            dB = sB / 255.0d;


            if (dR > 0.04045d)
            {
                dR = Math.Pow((dR + 0.055d) / 1.055, 2.4d);
            }
            else
            {
                dR = dR / 12.92d;
            }

            if (dG > 0.04045d)
            {
                dG = Math.Pow((dG + 0.055d) / 1.055d, 2.4d);

            }
            else
            {
                dG = dG / 12.92d;
            }

            if (dB > 0.04045d)
            {
                dB = Math.Pow((dB + 0.055d) / 1.055d, 2.4d);

            }
            else
            {
                dB = dB / 12.92d;
            }


            dR *= 100;
            dG *= 100;
            dB *= 100;

            X = dR * 0.4866d + dG * 0.2657d + dB * 0.1982d;
            Y = dR * 0.2290d + dG * 0.6917d + dB * 0.0793d;
            Z = dR * 0.0000d + dG * 0.0451d + dB * 1.0437d;
        }
        /// <summary>
        /// Decodes with a single power of 2.19921875 and no linear segment, so 0 maps exactly to 0
        /// and 128 to about 0.2196. The matrix's Y row sums to 1.0000, keeping white at Y = 100 (X
        /// ≈ 95.04, Z ≈ 108.88).
        /// </summary>
        static void AdobeRGB_to_XYZ(ref double X, ref double Y, ref double Z, int sR, int sG, int sB)
        {
            double dR, dG, dB;

            dR = sR / 255.0d;
            dG = sG / 255.0d;
            dB = sB / 255.0d;


            dR = Math.Pow(dR, 2.19921875d);
            dG = Math.Pow(dG, 2.19921875d);
            dB = Math.Pow(dB, 2.19921875d);

            dR *= 100;
            dG *= 100;
            dB *= 100;

            X = dR * 0.57667d + dG * 0.18555d + dB * 0.18819d;
            Y = dR * 0.29738d + dG * 0.62735d + dB * 0.07527d;
            Z = dR * 0.02703d + dG * 0.07069d + dB * 0.99110d;
        }
        /// <summary>
        /// Duration() makes the gap absolute, so argument order does not matter; the seconds are
        /// formatted with three decimals in the current culture.
        /// </summary>
        private static string ExecDateDiff(System.DateTime dateBegin, System.DateTime dateEnd)
        {
            return dateBegin.Subtract(dateEnd).Duration().TotalSeconds.ToString("F3");
        }

        /// <summary>
        /// Runs the whole job in one pass: parse flags, pick file names, load the panel samples,
        /// then either validate a target file (Gamut -1) and stop, or compute and write target
        /// rows. Each checked failure prints a message and returns normally.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("\nPanel Modeling ...\n");
            int MOD = 0;
            int Gamut = 0;// sRGB
            int LUT3Dmode = 0;
            string DBVth = "";

            // Start time for the elapsed-time line, which is printed only on the write path.
            DateTime date01 = DateTime.Now;


            string PanelFileName = null;
            string TargetFileName = null;


            if (args != null)
            {
                // Flags may appear in any order and each reads the following argument as its
                // value, so a flag given last with no value throws IndexOutOfRangeException. A
                // repeated flag takes its last value. -Gamut -1 consumes two values: the number
                // and the target file name.
                for (int i = 0; i < args.Length; ++i)
                {
                    if (args[i] == "-Gamut")
                    {
                        Gamut = System.Convert.ToInt32(args[i + 1]);

                        if (Gamut == -1)
                            TargetFileName = args[i + 2];
                    }
                    if (args[i] == "-DBVTH")
                    {
                        // The suffix goes into both default file names; for example, -DBVTH 100
                        // gives lut3d_measure_sample_sRGB_DBVTH100.csv.
                        DBVth = "_DBVTH" + args[i + 1];
                    }
                    if (args[i] == "-LUTSize")
                    {
                        // Only 1 selects the 9-point grid; every other value keeps 5 points.
                        LUT3Dmode = System.Convert.ToInt32(args[i + 1]);
                    }
                    if (args[i] == "-IFN")
                    {
                        PanelFileName = args[i + 1];
                    }

                    if (args[i] == "-MOD")
                    {
                        // MOD selects the output: 0 (the default) is the RGB grid, 2 the 49 hue
                        // chips and 3 the 212 lightness chips.
                        MOD = System.Convert.ToInt32(args[i + 1]);
                    }

                }
            }

            String gamut = "sRGB";

            // Any Gamut value other than -1, 1 or 2 falls back to sRGB, both here and in the
            // conversions below.
            if (Gamut == -1)
            {
                gamut = "GamutFromFile";
                Console.WriteLine(" -->Target color gamut: specified by file - " + TargetFileName);
            }
            else if (Gamut == 1)
            {
                gamut = "DCIP3";
                Console.WriteLine(" -->Target color gamut: DCI P3");
            }
            else if (Gamut == 2)
            {
                gamut = "AdobeRGB";
                Console.WriteLine(" -->Target color gamut: Adobe RGB");
            }
            else
            {
                gamut = "sRGB";
                Console.WriteLine(" -->Target color gamut: sRGB");
            }

            // A name given by -IFN or after "-Gamut -1" is kept; only where none is given do the
            // files follow the pattern built from gamut and DBVth.
            PanelFileName ??= "lut3d_measure_sample_" + gamut + DBVth + ".csv";
            TargetFileName ??= "lut3d_target_data_" + gamut + DBVth + ".csv";

            if (LUT3Dmode == 1)
            {
                // output 9x9x9 data
                Console.WriteLine(" -->LUT size: 9x9x9");
            }
            else
            {
                // output 5x5x5 data
                Console.WriteLine(" -->LUT size: 5x5x5");
            }

            StreamReader lutReader = null;
            // The panel file is required in every mode. The target file must already exist only
            // for Gamut -1; otherwise it is created or overwritten later.
            if (!System.IO.File.Exists(PanelFileName))
            {
                Console.WriteLine(" -->The sample data file doesn't exist. Please measure the panel at first.");
                Console.WriteLine("Exit!");
                return;
            }

            if (Gamut == -1 && !System.IO.File.Exists(TargetFileName))
            {
                Console.WriteLine(" -->The target data file doesn't exist. Please specify the target color at first.");
                Console.WriteLine("Exit!");
                return;
            }

            Console.WriteLine(" -->Loading data from " + PanelFileName);
            // Holds at most 4913 (17×17×17) sample rows, each laid out as R,G,B,X,Y,Z.
            double[,] RGB_S = new double[4913, 3];

            double[,] XYZ_S = new double[4913, 3];
            lutReader = File.OpenText(PanelFileName);
            double X = 0, Y = 0, Z = 0;
            int S_49 = 0;
            string input = null;

            int i1 = 0;

            while ((input = lutReader.ReadLine()) != null)
            {
                // Fields are split on ';' first, falling back to ',' only when the line has no
                // ';'; each field is parsed with double.Parse in the current culture.
                string[] ip = input.Split(new char[] { ';' });
                if (ip.Length == 1)
                    ip = input.Split(new char[] { ',' });

                RGB_S[i1, 0] = double.Parse(ip[0]);
                RGB_S[i1, 1] = double.Parse(ip[1]);
                RGB_S[i1, 2] = double.Parse(ip[2]);

                XYZ_S[i1, 0] = double.Parse(ip[3]);
                XYZ_S[i1, 1] = double.Parse(ip[4]);
                XYZ_S[i1, 2] = double.Parse(ip[5]);

                i1++;
            }
            // S_49 ends as the index of the last row read, and that row's XYZ becomes W255. The
            // file therefore needs at least one row; only W255[1], its Y, is used later.
            S_49 = i1 - 1;
            double[] W255 = { XYZ_S[S_49, 0], XYZ_S[S_49, 1], XYZ_S[S_49, 2] };

            if (lutReader != null)
                lutReader.Close();

            // With the defaults, the 5 grid levels per axis are 0, 64, 128, 192 and 255, the last
            // being 256 clamped by Math.Min. Mode 1 gives 9 levels at step 32, ending 224, 255.
            int L_49 = 5;
            int Lut3DStep1 = 64;

            if (LUT3Dmode == 1)
            {
                L_49 = 9;
                Lut3DStep1 = 32;
            }


            // The grid holds 125 or 729 points; CIE_S is sized for the grid and reused by the chip
            // modes.
            int LUT_CUBE_S = L_49 * L_49 * L_49;

            double[,] CIE_S = new double[LUT_CUBE_S, 3];

            // Gamut -1 reads the target XYZ from file instead of computing it, checks it against
            // the grid and returns. In this mode MOD is not consulted, nothing is written and no
            // elapsed time is printed.
            if (Gamut == -1)
            {
                Console.WriteLine(" -->Loading target data from " + TargetFileName);
                StreamReader lutR_tgt = File.OpenText(TargetFileName);
                // Same R,G,B,X,Y,Z column layout as the panel file and as the rows the write path
                // produces.
                double[,] CIE_S_Gamut = new double[LUT_CUBE_S, 6];
                i1 = 0;
                while ((input = lutR_tgt.ReadLine()) != null)
                {
                    string[] ip = input.Split(new char[] { ';' });
                    if (ip.Length == 1)
                        ip = input.Split(new char[] { ',' });

                    CIE_S_Gamut[i1, 0] = double.Parse(ip[0]);
                    CIE_S_Gamut[i1, 1] = double.Parse(ip[1]);
                    CIE_S_Gamut[i1, 2] = double.Parse(ip[2]);
                    CIE_S_Gamut[i1, 3] = double.Parse(ip[3]);
                    CIE_S_Gamut[i1, 4] = double.Parse(ip[4]);
                    CIE_S_Gamut[i1, 5] = double.Parse(ip[5]);

                    i1++;
                }

                // The row count must equal the grid size exactly, 125 or 729.
                if (i1 != LUT_CUBE_S)
                {
                    Console.WriteLine(" -->The num of target colors is wrong!");
                    Console.WriteLine("Exit!");
                    return;
                }


                {
                    i1 = 0;
                    // Rows must follow grid order with red changing fastest, then green, then
                    // blue. With 5 points, row 0 is (0,0,0), row 1 (64,0,0), row 5 (0,64,0) and
                    // row 25 (0,0,64).
                    for (int z = 0; z < L_49; z++)
                    {
                        for (int y = 0; y < L_49; y++)
                        {
                            for (int x = 0; x < L_49; x++)
                            {
                                // Convert.ToInt32 rounds the file's RGB to the nearest integer,
                                // with ties to even, before it is compared with the clamped grid
                                // value.
                                int t_R = System.Convert.ToInt32(CIE_S_Gamut[i1, 0]);
                                int t_G = System.Convert.ToInt32(CIE_S_Gamut[i1, 1]);
                                int t_B = System.Convert.ToInt32(CIE_S_Gamut[i1, 2]);
                                int tR = Math.Min(x * Lut3DStep1, 255);
                                int tG = Math.Min(y * Lut3DStep1, 255);
                                int tB = Math.Min(z * Lut3DStep1, 255);

                                if ((tR != t_R) || (tG != t_G) || (tB != t_B))
                                {
                                    Console.WriteLine(" -->Error occurs in the target data file: (" + tR + " ," + tG + " ," + tB + ")");
                                    Console.WriteLine("Exit!");
                                    return;
                                }

                                {
                                    // Only the XYZ columns are kept, indexed by grid position.
                                    CIE_S[i1, 0] = CIE_S_Gamut[i1, 3];
                                    CIE_S[i1, 1] = CIE_S_Gamut[i1, 4];
                                    CIE_S[i1, 2] = CIE_S_Gamut[i1, 5];
                                }
                                i1++;
                            }
                        }
                    }
                }

                lutR_tgt.Close();
                return;

            }

            // save target color data into file
            Console.WriteLine(" -->Saving target data into " + TargetFileName);
            // Passing false truncates any existing target file; with a MOD other than 0, 2 or 3
            // the file is left empty.
            StreamWriter lutW = new StreamWriter(TargetFileName, false);

            if (MOD == 0)
            {
                i1 = 0;

                for (int z = 0; z < L_49; z++)
                {
                    for (int y = 0; y < L_49; y++)
                    {
                        for (int x = 0; x < L_49; x++)
                        {
                            // Clamping to 255 turns the last step (4×64 or 8×32 = 256) into full
                            // scale.
                            int nr = Math.Min(x * Lut3DStep1, 255);
                            int nb = Math.Min(z * Lut3DStep1, 255);
                            int ng = Math.Min(y * Lut3DStep1, 255);

                            if (Gamut == 1)
                            {

                                // 获取当前像素点在目标色域下的CIE XYZ数据
                                DCIP3_to_XYZ(ref X, ref Y, ref Z, nr, ng, nb);


                            }
                            else if (Gamut == 2)
                            {
                                // 获取当前像素点在目标色域下的CIE XYZ数据
                                AdobeRGB_to_XYZ(ref X, ref Y, ref Z, nr, ng, nb);

                            }
                            else
                            {// 获取当前像素点在目标色域下的CIE XYZ数据
                                sRGB_to_XYZ(ref X, ref Y, ref Z, nr, ng, nb);


                            }


                            // Each component is scaled by the panel reference Y over 100, so a
                            // full-white input gets Y equal to W255[1]. For example, with W255[1]
                            // = 400, sRGB (128,128,128) has Y ≈ 21.58, which becomes ≈ 86.3.
                            CIE_S[i1, 0] = W255[1] * X / 100;
                            CIE_S[i1, 1] = W255[1] * Y / 100;
                            CIE_S[i1, 2] = W255[1] * Z / 100;

                            // Rows are written as R,G,B,X,Y,Z in grid order, the same layout and
                            // order the Gamut -1 path checks when reading a target file.
                            lutW.WriteLine("{0},{1},{2},{3},{4},{5}", nr, ng, nb, CIE_S[i1, 0], CIE_S[i1, 1], CIE_S[i1, 2]);

                            i1++;
                        }
                    }
                }


            }
            else if (MOD == 2)
            {
                // L_49 is reused as the chip count; CIE_S already has at least 125 rows, enough
                // for 49 chips.
                L_49 = 49;
                i1 = 0;
                for (int y = 0; y < L_49; y++)
                {
                    int tR = Math.Min(color_chips_H[y, 0], 255);
                    int tG = Math.Min(color_chips_H[y, 1], 255);
                    int tB = Math.Min(color_chips_H[y, 2], 255);


                    if (Gamut == 1)
                    {
                        DCIP3_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }
                    else if (Gamut == 2)
                    {
                        AdobeRGB_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }
                    else
                    {
                        sRGB_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }

                    CIE_S[i1, 0] = W255[1] * X / 100;
                    CIE_S[i1, 1] = W255[1] * Y / 100;
                    CIE_S[i1, 2] = W255[1] * Z / 100;

                    lutW.WriteLine("{0},{1},{2},{3},{4},{5}", tR, tG, tB, CIE_S[i1, 0], CIE_S[i1, 1], CIE_S[i1, 2]);

                    i1++;
                }
            }
            else if (MOD == 3)
            {
                // 212 chips exceed the 125 rows of a 5×5×5 CIE_S, so it is reallocated; the
                // 729-row 9×9×9 array is kept as is.
                L_49 = 212;
                if (CIE_S.GetLength(0) < L_49)
                    CIE_S = new double[L_49, 3];
                i1 = 0;
                for (int y = 0; y < L_49; y++)
                {
                    int tR = Math.Min(color_chips_L[y, 0], 255);
                    int tG = Math.Min(color_chips_L[y, 1], 255);
                    int tB = Math.Min(color_chips_L[y, 2], 255);

                    if (Gamut == 1)
                    {
                        DCIP3_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }
                    else if (Gamut == 2)
                    {
                        AdobeRGB_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }
                    else
                    {
                        sRGB_to_XYZ(ref X, ref Y, ref Z, tR, tG, tB);
                    }

                    // Same reference-Y scaling and row layout as the grid and hue-chip paths.
                    CIE_S[i1, 0] = W255[1] * X / 100;
                    CIE_S[i1, 1] = W255[1] * Y / 100;
                    CIE_S[i1, 2] = W255[1] * Z / 100;
                    lutW.WriteLine("{0},{1},{2},{3},{4},{5}", tR, tG, tB, CIE_S[i1, 0], CIE_S[i1, 1], CIE_S[i1, 2]);

                    i1++;
                }
            }
            // Closing flushes the buffered rows to disk; the elapsed time covers loading,
            // conversion and writing.
            lutW.Close();
            Console.WriteLine(" -->Elapsed time: " + ExecDateDiff(date01, DateTime.Now) + " s");

        }
    }
}
