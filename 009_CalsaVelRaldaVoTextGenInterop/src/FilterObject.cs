/*
 * Adapts one filter node to caller-supplied pixel buffers and to COM stream-based state handling.
 * A Titler filter renders itself straight into the destination bitmap. Other filters draw through
 * the node with the source buffer fed in by a child image node. Saving, loading and interpolating
 * state go through the FilterFactory3 stream helpers, and lock(this) guards reads and swaps of the
 * node's StandardFilter.
 */
using System;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using System.Runtime.InteropServices;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using System.Drawing;
using System.Drawing.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace CalsaVel.RaldaVo.TextGen.Interop
{
	/// <summary>
	/// Summary description for FilterObject.
	/// </summary>
	public class FilterObject:IFilterObject, IFilterFloatFormatExecute
	{
		/// <summary>
		/// This node is supplied by the caller and is never replaced. Only its StandardFilter is
		/// swapped, by Deserialize.
		/// </summary>
		private FilterNode fnode;
		/// <summary>
		/// This child node carries the source pixels into the filter during Execute. It holds an
		/// image only while a draw is in progress.
		/// </summary>
		private ImageNode image;

		/// <summary>
		/// The image node is added as a child so the filter draws it as its input.
		/// </summary>
		public FilterObject(FilterNode fnode)
		{
			this.fnode=fnode;
			image = new ImageNode();
			fnode.Visible=true;
			image.Visible=true;
			fnode.Add(image);
		}

		/// <summary>
		/// Both buffers are read as 32bpp premultiplied ARGB with the given strides. The
		/// destination is cleared to fully transparent before rendering.
		/// </summary>
		public void Execute(IntPtr scanDst, int cbScanDst, IntPtr scanSrc, int cbScanSrc, int width, int height,double pixelAspect, double progress)
		{
			try
			{
				if (fnode.StandardFilter is Titler)   // Titler requires special treatment
				{
					Titler t=(Titler)fnode.StandardFilter;
					// Timeline time is the range scaled by progress; for example, a range of 10 at
					// progress 0.5 gives time 5. An infinite range leaves the time unchanged.
					if (!double.IsInfinity(t.AnimationTimeline.Range))
					{
						t.AnimationTimeline.UpdateTime(t.AnimationTimeline.Range*progress,true);
					}
					using (Bitmap dstImage=new Bitmap(width,height,cbScanDst,PixelFormat.Format32bppPArgb, scanDst))
					{
						using (ImageLock dstData=ImageManager.Instance.ConvertToImageLock(ImageManager.LockType.Write, dstImage,false))
						{
							CalsaVel.RaldaVo.TextGen.CoreGraphics.Composite.Fill(dstData,Color.FromArgb(0,0,0,0));
							RenderSettings s=new RenderSettings(width,height,pixelAspect, 1.0);
							s.Background=Color.FromArgb(0,0,0,0);
							t.RenderTo(dstData,s);
						}
					}
				}
				else
				{
					using (Bitmap dstImage = new Bitmap(width, height, cbScanDst, PixelFormat.Format32bppPArgb, scanDst))
					{
						using (Graphics graphics = Graphics.FromImage(dstImage))
						{
							GraphicsState gstate = new GraphicsState(graphics);
							gstate.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
							using (Bitmap srcImage = new Bitmap(width, height, cbScanSrc, PixelFormat.Format32bppPArgb, scanSrc))
							{
								// The source bitmap lives only inside this using block, so Image
								// is set back to null after drawing and the node keeps no
								// reference to it.
								image.AutoDispose = false;
								image.Image = srcImage;
								image.RectfSrc = new RectangleF(0f, 0f, (float)width, (float)height);
								image.RectfDst = new RectangleF(0f, 0f, (float)width, (float)height);
								gstate.PixelAspect = pixelAspect;
								fnode.OnDraw(gstate);
								gstate.PopCompositingMode();
								image.Image = null;
							}
						}
					}
				}

			}
			catch(Exception exc)
			{
				throw exc;
			}
		}

		/// <summary>
		/// The stream is decoded as the current filter's type. The new filter replaces the old one
		/// under the lock, and the COM stream is released in every case.
		/// </summary>
		public void Deserialize(System.Runtime.InteropServices.ComTypes.IStream stream, int cbStream)
		{
			try
			{
				object obj=FilterFactory3.Deserialize(fnode.StandardFilter.GetType(),stream,cbStream);
				lock(this)
				{
					fnode.StandardFilter=(StandardFilter)obj;
				}
			}
			catch(Exception exc)
			{
				throw exc;
			}
			finally
			{
				Marshal.ReleaseComObject(stream);
			}
		}

		/// <summary>
		/// The from and to states are both decoded as the current filter's type. The from state is
		/// moved toward the to state by progress and written to strmOut. The node's own filter is
		/// not changed, and all three streams are released.
		/// </summary>
		public void Interpolate(System.Runtime.InteropServices.ComTypes.IStream strmOut, System.Runtime.InteropServices.ComTypes.IStream strmFrom, int cbStreamFrom, System.Runtime.InteropServices.ComTypes.IStream strmTo, int cbStreamTo,double progress)
		{
			try
			{
				lock(this)
				{
					System.Type sfType=fnode.StandardFilter.GetType();
					StandardFilter sfFrom=(StandardFilter)FilterFactory3.Deserialize(sfType,strmFrom,cbStreamFrom);
					StandardFilter sfTo=(StandardFilter)FilterFactory3.Deserialize(sfType,strmTo,cbStreamTo);
					sfFrom.Interpolate(sfTo,progress);
					FilterFactory3.Serialize(sfFrom,strmOut);
				}
			}
			catch(Exception exc)
			{
				throw exc;
			}
			finally
			{
				Marshal.ReleaseComObject(strmOut);
				Marshal.ReleaseComObject(strmFrom);
				Marshal.ReleaseComObject(strmTo);
			}
		}

		/// <summary>
		/// Writes the current filter under the lock so it cannot be swapped mid-write. The stream
		/// is released afterwards.
		/// </summary>
		public void Serialize(System.Runtime.InteropServices.ComTypes.IStream stream)
		{
			try
			{
				lock(this)
				{
					FilterFactory3.Serialize(fnode.StandardFilter,stream);
				}
			}
			catch(Exception exc)
			{
				throw exc;
			}
			finally
			{
				Marshal.ReleaseComObject(stream);
			}
		}

        /// <summary>
        /// Both buffers are wrapped as Float16 bitmaps. The filter processes a read lock on the
        /// source, and the result is copied into a write lock on the destination.
        /// </summary>
        public  void FloatFormatExecute(IntPtr scanDst, int cbScanDst, IntPtr scanSrc, int cbScanSrc, int width, int height, double pixelAspect, double progress)
        {
            try
            {
                RawBitmap srcBitmap = new RawBitmap(scanSrc, cbScanSrc, width, height, CalsaVel.RaldaVo.TextGen.CoreGraphics.PixelFormat.Float16);
                RawBitmap dstBitmap = new RawBitmap(scanDst, cbScanDst, width, height, CalsaVel.RaldaVo.TextGen.CoreGraphics.PixelFormat.Float16);
                using (ImageLock imgDst = new ImageLock(srcBitmap, ImageManager.LockType.Read,null))
                {
                    using (ImageLock imgResult = fnode.StandardFilter.Process(imgDst,pixelAspect))
                    {
                        using (ImageLock imNew = new ImageLock(dstBitmap, ImageManager.LockType.Write, null))
                        {
                            imNew.Copy(imgResult);
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

    }
}
