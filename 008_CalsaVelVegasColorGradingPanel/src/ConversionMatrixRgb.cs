/// <summary>
/// Numbers twelve RGB colour-space variants with explicit values 0 to 11, so each keeps a fixed
/// integer.
/// </summary>
public enum ConversionMatrixRgb
{
    CM_ACES2065_1 = 0,
    CM_CIE_RGB_E = 1,
    CM_CIE_RGB_D50 = 2,
    CM_AdobeRGB_D50 = 3,
    CM_AdobeRGB_D65 = 4,
    CM_NTSC_RGB_C = 5,
    CM_NTSC_RGB_D50 = 6,
    CM_PAL_RGB_D50 = 7,
    CM_PAL_RGB_D65 = 8,
    CM_sRGB_D50 = 9,
    CM_sRGB_D65 = 10,
    CM_WideGamut_RGB_D50 = 11,
}
