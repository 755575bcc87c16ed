/*
 * Declares the COM contract between a native host and the managed filters. IFilterFactory creates
 * filter objects and editor UIs from a filter name and preset, and reports preset descriptions and
 * counts. IFilterObject processes raw scan buffers and saves, loads and interpolates its settings
 * through COM streams. IUIObject hosts an editor window whose changes come back through
 * IUIChangeNotify, and ISfFormatTimecode turns ruler times into text and back. Every interface
 * derives only from IUnknown, so callers bind by vtable order and members must keep their declared
 * order.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CalsaVel.RaldaVo.TextGen.Interop;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Scripting;

namespace CalsaVel.RaldaVo.TextGen.Interop
{
	/// <summary>
	/// Each filter name crosses the boundary as a null-terminated UTF-16 string (LPWStr).
	/// </summary>
	[ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("90BB05B3-C1B8-4cdc-84F0-4B17A944D81F")]
    public interface IFilterFactory
    {
        IFilterObject CreateFilter([In, MarshalAs(UnmanagedType.LPWStr)]string filter);

        IFilterObject CreateFilterEx([In, MarshalAs(UnmanagedType.LPWStr)]string filter, int preset);

		IUIObject CreateEditor([In, MarshalAs(UnmanagedType.LPWStr)]string filter, int preset,
			[In, MarshalAs(UnmanagedType.LPWStr)]string referencePage);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string PresetDescription([In, MarshalAs(UnmanagedType.LPWStr)] string filter, int index);

        int PresetCount([In, MarshalAs(UnmanagedType.LPWStr)]string filter);

    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("653EDC7D-6D4F-4a52-B763-59A46F296325")]
    public interface IFilterObject
    {
        /// <summary>
        /// Pixel data arrives as raw pointers with a byte count for each of the destination and
        /// source buffers, plus frame width, height, pixel aspect and a progress value.
        /// </summary>
        void Execute(IntPtr scanDst, int cbScanDst, IntPtr scanSrc, int cbScanSrc,
			int width, int height, double pixelAspect, double progress);

        void Deserialize([In, MarshalAs(UnmanagedType.Interface)] IStream stream, int cbStream);

        void Serialize([In, MarshalAs(UnmanagedType.Interface)] IStream stream);

        /// <summary>
        /// Takes two serialized states, each with its byte count, plus a progress value, and writes
        /// the interpolated state to strmOut.
        /// </summary>
        void Interpolate([In, MarshalAs(UnmanagedType.Interface)] IStream strmOut,
                        [In, MarshalAs(UnmanagedType.Interface)] IStream strmFrom, int cbStreamFrom,
                        [In, MarshalAs(UnmanagedType.Interface)] IStream strmTo, int cbStreamTo,
                        double progress);
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("966771EA-9B43-4520-8D27-BD6A16B3A04E")]
    public interface IFilterFloatFormatExecute
    {
        /// <summary>
        /// Takes exactly the same arguments as IFilterObject.Execute, as a second processing entry
        /// point.
        /// </summary>
        void FloatFormatExecute(IntPtr scanDst, int cbScanDst, IntPtr scanSrc, int cbScanSrc,
			int width, int height, double pixelAspect, double progress);
    };

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("D2BBA8D2-7072-435f-9C5C-729C4A0804D9")]
    public interface IUIObject
    {
        IntPtr GetHandle();

        int GetRecommendedWidth();

        int GetHeight(int width);

        void Deserialize([In, MarshalAs(UnmanagedType.Interface)] IStream stream, int cbStream);

        void Serialize([In, MarshalAs(UnmanagedType.Interface)] IStream stream);

        /// <summary>
        /// Unlike Serialize, this takes state that is already serialized in a managed Stream and
        /// copies it to the COM target. The final flag says whether the callee closes that stream
        /// afterwards.
        /// </summary>
        void SerializeEx([In, MarshalAs(UnmanagedType.Interface)] IStream streamTarget,
            Stream preserializedStream, bool closePreserializedStream);

        void SetChangeNotification([In, MarshalAs(UnmanagedType.Interface)] IUIChangeNotify notify);

        void SetFormatTimecodeService([In, MarshalAs(UnmanagedType.Interface)] ISfFormatTimecode service);

        void SetRulerFormat(int eFormat, uint dwSampleRate, double dFrameRate, double dTempo,
            short wBeatValue, short wBeatsPerMeasure, int cTicksPerBeat);

        /// <summary>
        /// The length uses the same host time units as ISfFormatTimecode.
        /// </summary>
        void SetRulerLength(long nanoLength);

        void SetDisplayAspect(int width, int height, double pixelAspect);

        void SetHelpInfo([In, MarshalAs(UnmanagedType.LPWStr)]string helppath, int topicid);
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1A7B5BCA-0497-41df-956B-FFAD4EFBC36C")]
    public interface IUIChangeNotify
    {
        void UIChanged();
        /// <summary>
        /// Passes a pre-serialized copy of the new state, plus a flag telling the host whether to
        /// create an undo hint.
        /// </summary>
        void ChangedEx(Stream preSerializedStream, [MarshalAs(UnmanagedType.Bool)] bool createUndoHint);
        void RequestUndoRedo([MarshalAs(UnmanagedType.Bool)] bool redo);
    }


    /// <summary>
    /// Unlike the other interfaces here, this one is marked ComVisible(false). It keeps its
    /// IUnknown layout and Guid for calls made on an object that the host supplies.
    /// </summary>
    [ComVisible(false)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3C142471-72C9-49cc-AACC-C5ADC5C4D66F")]
    public interface ISfFormatTimecode
    {
        /// <summary>
        /// isLength tells whether the text is read as a length rather than a position. Results come
        /// back through out parameters.
        /// </summary>
        void StringToNanos([In] string timecode, [In, MarshalAs(UnmanagedType.Bool)] bool isLength, out long nanos);

        void NanosToString([In] long nanos, [In, MarshalAs(UnmanagedType.Bool)] bool isLength, [In, MarshalAs(UnmanagedType.Bool)] bool truncateDecimal, out string timecode);

        void GetRecommendedRulerSpacing([In] long nanos, [In] double nanosToPixelScaler,
            out double nanosMajor, out uint minorTicks, out double dFPSQuantize,
            [Out, MarshalAs(UnmanagedType.Bool)] out bool truncateDecimal);
    }
}
