using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Media;

/// <summary>
/// Represents a structure that stores chromaticity coordinates and their associated slopes.
/// </summary>
public struct Ruvt
{
    /// <summary>
    /// Mired is 1e6 divided by Kelvin, so 200 mired equals 5000 K.
    /// </summary>
    public double ReciprocalTemperature; // in mired
    public double ChromaticityU;
    public double ChromaticityV;
    public double SlopeT;

    public Ruvt(double reciprocalTemperature, double chromaticityU, double chromaticityV, double slopeT)
    {
        ReciprocalTemperature = reciprocalTemperature;
        ChromaticityU = chromaticityU;
        ChromaticityV = chromaticityV;
        SlopeT = slopeT;
    }
}

/// <summary>
/// Class to hold adjustments of temperature and tint for color spaces.
/// </summary>
public class ColorSpaceAdjustments
{
    /// <summary>
    /// Matrix approximizing daylight color temperature for color space.
    /// </summary>
    public static readonly Dictionary<ConversionMatrixRgb, TemperatureTint> ConversionMatrixRgbAdjustments = new Dictionary<ConversionMatrixRgb, TemperatureTint>
    {
        { // Source https://www.grading.wtf/reference/
            ConversionMatrixRgb.CM_ACES2065_1, new TemperatureTint {
                Temperature = 0.0,
                Tint = 0.0
            }
        },
        {
            ConversionMatrixRgb.CM_CIE_RGB_E, new TemperatureTint {
                Temperature = 0.0,
                Tint = 0.0
            } /* White balance only relevant for displaying, not for filmmaking. Use ConversionMatrixRgb.CM_sRGB_D50 instead. */
        },
        { // Source https://www.grading.wtf/reference/
            ConversionMatrixRgb.CM_CIE_RGB_D50, new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        },
        {
            ConversionMatrixRgb.CM_AdobeRGB_D50, new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        },
        {
            ConversionMatrixRgb.CM_AdobeRGB_D65, new TemperatureTint {
                Temperature = 6502.0,
                Tint = 9.76
            }
        },
        {
            ConversionMatrixRgb.CM_NTSC_RGB_C, new TemperatureTint {
                Temperature = 6774.0,
                Tint = 10.30
            }
        },
        {
            ConversionMatrixRgb.CM_NTSC_RGB_D50, new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        },
        {
            ConversionMatrixRgb.CM_PAL_RGB_D50, new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        },
        { // Source https://www.grading.wtf/reference/
            ConversionMatrixRgb.CM_PAL_RGB_D65, new TemperatureTint {
                Temperature = 6502.0,
                Tint = 9.76
            }
        },
        {
            ConversionMatrixRgb.CM_sRGB_D50, new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        },
        {
            ConversionMatrixRgb.CM_sRGB_D65, new TemperatureTint {
                Temperature = 6502.0,
                Tint = 9.76
            }
        },
        {
            ConversionMatrixRgb.CM_WideGamut_RGB_D50,  new TemperatureTint {
                Temperature = 5003.0,
                Tint = 13.45
            }
        }
    };

    /// <summary>
    /// An unknown color space throws rather than returning a neutral default.
    /// </summary>
    public static TemperatureTint GetTemperatureTintForColorSpace(ConversionMatrixRgb colorSpace)
    {
        if (ConversionMatrixRgbAdjustments.ContainsKey(colorSpace))
        {
            return ConversionMatrixRgbAdjustments[colorSpace];
        }
        throw new ArgumentException($"Color space '{colorSpace}' not found.");
    }

}

public class TemperatureTint
{
    /// <summary>
    /// Center of white balance adjustment in Kelvin, e.g., 6504
    /// </summary>
    public double Temperature { get; set; }

    /// <summary>
    /// White balance tint calculated or adjusted from 0. 
    /// </summary>
    public double Tint { get; set; }
}

/// <summary>
/// Computes white balance temperature and tint from RGB colors.
/// </summary>
public static class WhiteBalance
{
    /// <summary>
    /// Normalizes RGB components from a System.Windows.Media.Color to a range of [0, 1].
    /// Then applies inverse gamma correction to transform the gamma encoded values 
    /// to linear RGB values.
    /// </summary>
    /// <param name="color">The input color to normalize.</param>
    /// <param name="gamma">The gamma value used in the correction.</param>
    /// <returns>An array containing the normalized and linearized RGB values.</returns>
    public static double[] NormalizeRGB(System.Windows.Media.Color color, double gamma = 2.4)
    {
        double NormalizeChannel(byte channel) => channel / 255.0;
        double ToLinear(double channel)
        {
            // Apply inverse gamma correction per ICC.3:2010 Annex B / sRGB and others.
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, gamma);
        }

        double r = NormalizeChannel(color.R);
        double g = NormalizeChannel(color.G);
        double b = NormalizeChannel(color.B);

        return new double[] { ToLinear(r), ToLinear(g), ToLinear(b) };
    }

    /// <summary>
    /// Converts a linearized RGB pixel to the XYZ color space using a specified transformation matrix.
    /// </summary>
    /// <param name="conversionMatrix">Conversion matrix as enum value.</param>
    /// <param name="rgbPixel">An array representing the RGB pixel to convert.</param>
    /// <returns>An array representing the XYZ pixel in the color space after the transformation.</returns>
    public static double[] Convert_RGB_To_XYZ(double[] rgbPixel, ConversionMatrixRgb conversionMatrix = ConversionMatrixRgb.CM_sRGB_D65)
    {
        // Each matrix is row-major, three rows of three coefficients, and maps linear RGB to XYZ
        // for that space's white point.
        double[] matrix; // Source https://www.grading.wtf/reference/
        switch(conversionMatrix)
        {
            case ConversionMatrixRgb.CM_AdobeRGB_D50:
                matrix = new double[] {
                    0.6097559, 0.2052401, 0.1492240,
                    0.3111242, 0.6256560, 0.0632197,
                    0.0194811, 0.0608902, 0.7448387
                    };
                break;
            case ConversionMatrixRgb.CM_AdobeRGB_D65:
                matrix = new double[] {
                    0.5767309,  0.1855540,  0.1881852,
                    0.2973769,  0.6273491, 0.0752741, 
                    0.0270343, 0.0706872,  0.9911080
                    };
                break;
            case ConversionMatrixRgb.CM_CIE_RGB_D50:
                matrix = new double[] {
                    0.4868870, 0.3062984, 0.1710347,
                    0.1746583, 0.8247541, 0.0005877,
                    -0.0012563, 0.0169832, 0.8094831
                    };
                break;
            case ConversionMatrixRgb.CM_CIE_RGB_E:
                matrix = new double[] {
                    0.488718, 0.3106803, 0.2006017,
                    0.1762044, 0.8129847, 0.0108109,
                    0,         0.0102048, 0.9897952
                    };
                break;
            case ConversionMatrixRgb.CM_NTSC_RGB_C:
                matrix = new double[] {
                    0.6068909, 0.1735011, 0.2003480,
                    0.2989164, 0.5865990, 0.1144845,
                    0, 0.0660957, 1.1162243
                    };
                break;
            case ConversionMatrixRgb.CM_NTSC_RGB_D50:
                matrix = new double[] {
                    0.6343706, 0.1852204, 0.1446290,
                    0.3109496, 0.5915984, 0.0974520,
                    -0.0011817, 0.0555518, 0.7708399
                    };
                break;
            case ConversionMatrixRgb.CM_PAL_RGB_D50:
                matrix = new double[] {
                    0.4552773, 0.3675500, 0.1413926,
                    0.2323025, 0.7077956, 0.0599019,
                    0.0145457, 0.1049154, 0.7057489
                    };
                break;
            case ConversionMatrixRgb.CM_PAL_RGB_D65:
                matrix = new double[] {
                    0.4306190, 0.3415419, 0.1783091,
                    0.2220379, 0.7066384, 0.0713236,
                    0.0201853, 0.1295504, 0.9390944
                    };
                break;
            case ConversionMatrixRgb.CM_WideGamut_RGB_D50:
                matrix = new double[] {
                    0.7161046, 0.1009296, 0.1471858,
                    0.2581874, 0.7249378, 0.0168748,
                    0,         0.0517813, 0.7734287
                    };
                break;
            case ConversionMatrixRgb.CM_sRGB_D50:
                matrix = new double[] {
                    0.4360747, 0.3850649, 0.1430804,
                    0.2225045, 0.7168786, 0.0606169,
                    0.0139322, 0.0971045, 0.7141733
                    };
                break;
            case ConversionMatrixRgb.CM_sRGB_D65:
                matrix = new double[] {
                    0.4124564, 0.3575761, 0.1804375,
                    0.2126729, 0.7151522, 0.0721750,
                    0.0193339, 0.1191920, 0.9503041
                    };
                break;
            case ConversionMatrixRgb.CM_ACES2065_1:
            // Unlisted enum values use the ACES matrix as well.
            default:
                matrix = new double[] {
                    0.9525523959, 0.0,           0.0000936786,
                    0.3439664498, 0.7281660966, -0.0721325464,
                    0.0,          0.0,           1.0088251844
                    };
                break;
        }

        double[] xyzPixel = new double[3];

        xyzPixel[0] = matrix[0] * rgbPixel[0] + matrix[1] * rgbPixel[1] + matrix[2] * rgbPixel[2];
        xyzPixel[1] = matrix[3] * rgbPixel[0] + matrix[4] * rgbPixel[1] + matrix[5] * rgbPixel[2];
        xyzPixel[2] = matrix[6] * rgbPixel[0] + matrix[7] * rgbPixel[1] + matrix[8] * rgbPixel[2];

        return xyzPixel;
    }


    /// <summary>
    /// Converts CIE 1931 XYZ coordinates to CIE xyY chromaticity coordinates.
    /// </summary>
    /// <param name="xyzPixel">An array of doubles representing [X, Y, Z] color coordinates.</param>
    /// <returns>An array of doubles representing [x, y, Y] color coordinates, where x and y are chromaticities and Y is the luminance.</returns>
    public static double[] Convert_XYZ_To_XyY(double[] xyzPixel)
    {
        if (xyzPixel == null || xyzPixel.Length != 3)
        {
            throw new ArgumentException("Input must be an array with exactly 3 elements representing [X, Y, Z].");
        }

        double sum = xyzPixel[0] + xyzPixel[1] + xyzPixel[2];
        // Pure black sums to zero and yields chromaticity (0,0), which the temperature search then
        // treats as an ordinary point.
        if (sum == 0)
        {
            // Avoid division by zero
            return new double[] { 0, 0, 0 };
        }

        double x = xyzPixel[0] / sum;
        double y = xyzPixel[1] / sum;
        double Y = xyzPixel[1];

        return new double[] { x, y, Y };
    }

    /// <summary>
    /// The negative scale flips the sign of the perpendicular distance and converts it into tint
    /// units.
    /// </summary>
    private static double TintScale = -3000.0;

    /// <summary>
    /// Computes temperature and tint from x-y chromaticities using a lookup table of
    /// reciprocal temperatures, chromaticities and isotemperature slopes.
    /// </summary>
    /// <param name="xy">An array whose first two elements are the x and y chromaticity values.</param>
    /// <returns>The temperature in Kelvin and the tint.</returns>
    public static TemperatureTint Convert_XyY_To_TemperatureAndTint(double[] xy)
    {
        if (xy == null || xy.Length < 2)
        {
            throw new ArgumentException("Input must be an array with at least two elements representing [x, y].");
        }

        // This is the CIE 1960 u,v conversion from x,y: u = 4x/(-2x+12y+3) and v = 6y/(-2x+12y+3),
        // both divided through by 2.
        double C1 = 2 * xy[0] / (1.5 - xy[0] + 6 * xy[1]);
        double C2 = 3 * xy[1] / (1.5 - xy[0] + 6 * xy[1]);
        double precalcTemperature = 0;
        double tint = 0;
        double dt = 1, dv = 0;
        double prevDt = 1, prevDv = 0;
        double len = 0, prevNumber = 0;

        // The scan starts at 1 because each step compares entry i with entry i-1; entry 30 is the
        // last row of the table.
        for (int i = 1; i <= 30; ++i)
        {
            dt = 1;
            dv = TempTable[i].SlopeT;
            len = Math.Sqrt(1 + dv * dv);
            dt /= len;
            dv /= len;

            // Calculate distance between (u,v) is (C1,C2)(isobar) and reference (u,v)
            double dC1 = C1 - TempTable[i].ChromaticityU;
            double dC2 = C2 - TempTable[i].ChromaticityV;
            // The sign tells which side of isotemperature line i the point lies on; the first
            // non-positive value brackets it between lines i-1 and i.
            double number = -dC1 * dv + dC2 * dt;

            // Reaching i == 30 without a crossing clamps the result to the last table entry, the
            // coldest row.
            if (number <= 0 || i == 30)
            {
                // this means that the isobar is fully found
                if (number > 0) number = 0;
                number = -number;

                double weightingFactor;
                if (i == 1)
                {
                    // At i == 1 the point lies before the second line, so the weighting uses entry
                    // 1 alone.
                    weightingFactor = 0;
                }
                else
                {
                    // Weighting by distance to each line interpolates mired linearly; equal
                    // distances give the midpoint, such as 105 from 100 and 110.
                    weightingFactor = number/(prevNumber + number);
                }

                // calculate color temperature
                // in Mired
                precalcTemperature = TempTable[i - 1].ReciprocalTemperature * weightingFactor + TempTable[i].ReciprocalTemperature * (1 - weightingFactor);

                // Convert Mired to Kelvin
                precalcTemperature = 1.0e6 / precalcTemperature;

                // Get the desired reference (u,v)
                double refU = TempTable[i - 1].ChromaticityU * weightingFactor + TempTable[i].ChromaticityU * (1 - weightingFactor);
                double refV = TempTable[i - 1].ChromaticityV * weightingFactor + TempTable[i].ChromaticityV * (1 - weightingFactor);

                // Calculate distance between (u,v) is (C1,C2)(isobar) and reference (u,v)
                dC1 = C1 - refU;
                dC2 = C2 - refV;

                // slope of perpendicular lines is negative reciprocal of the original line.
                // Calculate value of vector that is perpendicular to the slope of the isotemperature line.
                // Interpolate slope and normalize
                dt = dt * (1 - weightingFactor) + prevDt * weightingFactor;
                dv = dv * (1 - weightingFactor) + prevDv * weightingFactor;
                len = Math.Sqrt(dt * dt + dv * dv);
                dt /= len;
                dv /= len;

                // Dot product is the distance from isobar
                tint = (dC1 * dt + dC2 * dv) * TintScale;
                break;
            }

            // Store the last isotemperature line
            prevDt = dt;
            prevDv = dv;
            prevNumber = number;
        }
        return new TemperatureTint() { Temperature = precalcTemperature, Tint = tint };
    }

    /// <summary>
    /// Encapsulates range of conversion from processing of RGB color data to XYZ color space.
    /// </summary>
    /// <param name="color">The RGB color to convert.</param>
    /// <param name="gamma">The gamma level used in the conversion, if applicable.</param>
    /// <returns>Temperature in Kelvin and Tint in degrees for calculated value.</returns>
    public static TemperatureTint Get_TemperatureTint(System.Windows.Media.Color color, double gamma = 2.4, ConversionMatrixRgb conversionMatrix = ConversionMatrixRgb.CM_sRGB_D65)
    {
        double[] normalizedLinearRGB = WhiteBalance.NormalizeRGB(color, gamma);

        double[] XYZ = WhiteBalance.Convert_RGB_To_XYZ(normalizedLinearRGB, conversionMatrix);

        double[] xyY = WhiteBalance.Convert_XYZ_To_XyY(XYZ);

        return WhiteBalance.Convert_XyY_To_TemperatureAndTint(xyY);
    }

    /// <summary>
    /// Rows must stay ordered by rising mired, because the search above only ever moves forward
    /// through them.
    /// </summary>
    private static Ruvt[] TempTable = new Ruvt[] {
       new Ruvt(0.0, 0.18006, 0.26352, -0.24341),
       new Ruvt(10.0, 0.18066, 0.26589, -0.25479),
       new Ruvt(20.0, 0.18133, 0.26846, -0.26876),
       new Ruvt(30.0, 0.18208, 0.27119, -0.28539),
       new Ruvt(40.0, 0.18293, 0.27407, -0.30470),
       new Ruvt(50.0, 0.18388, 0.27709, -0.32675),
       new Ruvt(60.0, 0.18494, 0.28021, -0.35156),
       new Ruvt(70.0, 0.18611, 0.28342, -0.37915),
       new Ruvt(80.0, 0.18740, 0.28668, -0.40955),
       new Ruvt(90.0, 0.18880, 0.28997, -0.44278),
       new Ruvt(100.0, 0.19032, 0.29326, -0.47888),
       new Ruvt(125.0, 0.19462, 0.30141, -0.58204),
       new Ruvt(150.0, 0.19962, 0.30921, -0.70471),
       new Ruvt(175.0, 0.20525, 0.31647, -0.84901),
       new Ruvt(200.0, 0.21142, 0.32312, -1.01820),
       new Ruvt(225.0, 0.21807, 0.32909, -1.21680),
       new Ruvt(250.0, 0.22511, 0.33439, -1.45120),
       new Ruvt(275.0, 0.23247, 0.33904, -1.72980),
       new Ruvt(300.0, 0.24010, 0.34308, -2.06370),
       new Ruvt(325.0, 0.24792, 0.34655, -2.46810),
       new Ruvt(350.0, 0.25591, 0.34951, -2.96410),
       new Ruvt(375.0, 0.26400, 0.35200, -3.58140),
       new Ruvt(400.0, 0.27218, 0.35407, -4.36330),
       new Ruvt(425.0, 0.28039, 0.35577, -5.37620),
       new Ruvt(450.0, 0.28863, 0.35714, -6.72620),
       new Ruvt(475.0, 0.29685, 0.35823, -8.59550),
       new Ruvt(500.0, 0.30505, 0.35907, -11.32400),
       new Ruvt(525.0, 0.31320, 0.35968, -15.62800),
       new Ruvt(550.0, 0.32129, 0.36011, -23.32500),
       new Ruvt(575.0, 0.32931, 0.36038, -40.77000),
       new Ruvt(600.0, 0.33724, 0.36051, -116.45000)
    };
}
