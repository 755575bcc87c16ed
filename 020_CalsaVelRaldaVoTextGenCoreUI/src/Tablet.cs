/*
 * Wraps native tablet functions in one shared instance: the private constructor initializes the
 * native layer and records whether a tablet exists, and the finalizer uninitializes it. Callers
 * register a window handle and then read that window's queued packets, either all of them or up to
 * the first one with button value 1. Each native record is copied into a read-only Packet.
 */
using System;
using System.Collections;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
	#region Wintab

	public class Tablet
	{
		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern bool Tablet_Initialize();

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern void Tablet_Uninitialize();

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern bool Tablet_Exists();

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern bool Tablet_Register(System.IntPtr hwnd);

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern bool Tablet_Unregister(System.IntPtr hwnd);

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern bool Tablet_GetPacket(System.IntPtr hwnd, out NativePacket packet);

		[System.Runtime.InteropServices.DllImport("CoreGraphics.Native.dll")]
		private static extern void Tablet_FlushPackets(System.IntPtr hwnd);

		/// <summary>
		/// Set once in the constructor, so a tablet attached later is not reflected here.
		/// </summary>
		private bool found;

		private Tablet()
		{
			Tablet_Initialize();
			found = Tablet_Exists();
		}

		/// <summary>
		/// The static field in StaticConstructor keeps this instance reachable, so this runs no
		/// earlier than when that reference goes away, such as at shutdown.
		/// </summary>
		~Tablet()
		{
			Tablet_Uninitialize();
		}

		public static Tablet Instance
		{
			get
			{
				return StaticConstructor.Instance;
			}
		}

		public bool Found
		{
			get
			{
				return found;
			}
		}

		public void Register(System.IntPtr hwnd)
		{
			Tablet_Register(hwnd);
		}

		public void Unregister(System.IntPtr hwnd)
		{
			Tablet_Unregister(hwnd);
		}

		public void FlushPackets(System.IntPtr hwnd)
		{
			Tablet_FlushPackets(hwnd);
		}

		/// <summary>
		/// Reads until the native call returns false; an empty queue gives an empty array, not
		/// null.
		/// </summary>
		public Packet[] GetPackets(System.IntPtr hwnd)
		{
			ArrayList arr = new ArrayList();

			NativePacket p;
			while(Tablet_GetPacket(hwnd, out p))
			{
				arr.Add(new Packet(p.x, p.y, p.pressure, p.eraser, p.buttons, p.time));
			}

			return (Packet[])arr.ToArray(typeof(Packet));
		}

		/// <summary>
		/// Packets before the match are consumed and lost, and null is returned if none matches;
		/// with buttons 0, 0, 1, 1 queued, the third packet is returned and the fourth stays
		/// queued.
		/// </summary>
		public Packet FirstLbuttonPacket(System.IntPtr hwnd)
		{
			NativePacket p;
			while(Tablet_GetPacket(hwnd, out p))
			{
				if(p.buttons == 1)
				{
					return new Packet(p.x, p.y, p.pressure, p.eraser, p.buttons, p.time);
				}
			}

			return null;
		}

		public class Packet
		{
			public readonly int X;
			public readonly int Y;
			public readonly float Pressure;
			public readonly bool Eraser;
			public readonly uint Buttons;
			public readonly uint Time;

			public Packet(int x, int y, float pressure, bool eraser, uint buttons, uint time)
			{
				X = x;
				Y = y;
				Pressure = pressure;
				Eraser = eraser;
				Buttons = buttons;
				Time = time;
			}
		}

		/// <summary>
		/// The static constructor runs once, on first read of Instance, so the tablet is created
		/// then.
		/// </summary>
		private class StaticConstructor
		{
			static internal readonly Tablet Instance;

			static StaticConstructor()
			{
				Instance = new Tablet();
			}
		}

		/// <summary>
		/// Field order and types must match the native packet layout that Tablet_GetPacket fills.
		/// </summary>
		private struct NativePacket
		{
			public int x;
			public int y;
			public float pressure;
			public bool eraser;
			public uint buttons;
			public uint time;
		}
	}

	#endregion
}
