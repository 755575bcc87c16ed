/*
 * Copies one OFX parameter's value onto another, choosing the copy by the source's ParameterType.
 */
using CalsaVel.Vegas;

namespace VegasUtilities
{
	public partial class TitlesTextAttribXfrCmd
	{
		/// <summary>
		/// Copies the value of a source parameter onto the destination parameter of the same
		/// name, when both are of the same kind; other kinds are left alone.
		/// </summary>
		private static void CopyOFXParamValue(OFXParameter dst, OFXParameter src)
		{
			// Each case copies only when both parameters are the matching class. A destination of
			// another class, or a type not listed, keeps its value.
			switch (src.ParameterType)
			{
				case OFXParameterType.Boolean:
					if (dst is OFXBooleanParameter dBool && src is OFXBooleanParameter sBool) dBool.Value = sBool.Value;
					break;
				case OFXParameterType.Choice:
					// A null source choice is skipped. The destination's choice is found by Index,
					// not by reference, and when no destination choice has that index the ?? keeps
					// the current value. For example, source index 2 against destination choices 0
					// and 1 changes nothing.
					if (dst is OFXChoiceParameter dChoice && src is OFXChoiceParameter sChoice && sChoice.Value != null)
						dChoice.Value = System.Array.Find(dChoice.Choices, c => c.Index == sChoice.Value.Index) ?? dChoice.Value;
					break;
				case OFXParameterType.Double:
					if (dst is OFXDoubleParameter dDouble && src is OFXDoubleParameter sDouble) dDouble.Value = sDouble.Value;
					break;
				case OFXParameterType.Double2D:
					if (dst is OFXDouble2DParameter dDouble2D && src is OFXDouble2DParameter sDouble2D) dDouble2D.Value = sDouble2D.Value;
					break;
				case OFXParameterType.Double3D:
					if (dst is OFXDouble3DParameter dDouble3D && src is OFXDouble3DParameter sDouble3D) dDouble3D.Value = sDouble3D.Value;
					break;
				case OFXParameterType.Integer:
					if (dst is OFXIntegerParameter dInt && src is OFXIntegerParameter sInt) dInt.Value = sInt.Value;
					break;
				case OFXParameterType.Integer2D:
					if (dst is OFXInteger2DParameter dInt2D && src is OFXInteger2DParameter sInt2D) dInt2D.Value = sInt2D.Value;
					break;
				case OFXParameterType.Integer3D:
					if (dst is OFXInteger3DParameter dInt3D && src is OFXInteger3DParameter sInt3D) dInt3D.Value = sInt3D.Value;
					break;
				case OFXParameterType.RGB:
					if (dst is OFXRGBParameter dRGB && src is OFXRGBParameter sRGB) dRGB.Value = sRGB.Value;
					break;
				case OFXParameterType.RGBA:
					if (dst is OFXRGBAParameter dRGBA && src is OFXRGBAParameter sRGBA) dRGBA.Value = sRGBA.Value;
					break;
				case OFXParameterType.String:
					if (dst is OFXStringParameter dString && src is OFXStringParameter sString) dString.Value = sString.Value;
					break;
				case OFXParameterType.Custom:
					if (dst is OFXCustomParameter dCustom && src is OFXCustomParameter sCustom) dCustom.Value = sCustom.Value;
					break;
			}
		}
	}
}
