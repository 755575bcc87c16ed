/*
 * Builds filter nodes by name for COM callers, optionally swaps in a preset version of the node's
 * filter, and wraps the result as a FilterObject or a UIObject editor. It also reports how many
 * presets a filter has and looks up a display name for each one. The static helpers move bytes
 * between COM IStream objects and in-memory streams so SerializerCache can serialize and
 * deserialize filter state; FilterObject calls them to save, load and interpolate.
 */
using System;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.Primitives;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Text;


/// <summary>
/// This class implements IFilterFactory
/// </summary>
namespace CalsaVel.RaldaVo.TextGen.Interop
{
	/// <summary>
	/// Summary description for FilterFactory.
	/// </summary>
	[ComVisible(true),Guid("FB34C5E7-E08C-42ad-8027-9FF0C8F7DFBD")]
	public class FilterFactory3:IFilterFactory
	{
		/// <summary>
		/// Returns null if anything throws. A negative preset, a null description list or an index
		/// past its end keeps the default filter; for example, preset 2 with three descriptions
		/// uses descr[2].
		/// </summary>
		private CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary.FilterNode CreateFilterNode(string filter, int preset)
		{
			try
			{
				FilterNode fnode= new FilterNode(filter);
				if (preset>=0)
				{
					string[] descr=fnode.StandardFilter.PresetDescriptions;
					if (null!=descr && preset<descr.Length)
					{
						// The current filter's runtime type is passed so the replacement is the
						// same kind of filter; a null result leaves the default in place.
						StandardFilter sf=StandardFilter.CreateFromPreset(fnode.StandardFilter.GetType(),preset,descr[preset]);
						if (null!=sf)
						{
							fnode.StandardFilter=sf;
						}
					}
				}
				// These flags are set after any preset swap so they apply to whichever filter
				// instance ends up on the node.
				fnode.Visible=true;
				fnode.StandardFilter.Enabled=true;
				fnode.StandardFilter.ExpandBoundingBox=false;
				return fnode;
			}
			catch (Exception)
			{}
			return null;
		}

		public IFilterObject CreateFilterEx(string filter,int preset)
		{
			FilterNode fnode= CreateFilterNode(filter, preset);
			if (null!=fnode)
			{                                                                                                                                                                                       
				return new FilterObject(fnode);
			}
			return null;
		}

		public IFilterObject CreateFilter(string filter)
		{
			// A preset of -1 means no preset is applied.
			return CreateFilterEx(filter,-1);
		}

		public IUIObject CreateEditor(string filter, int preset, string referencePage)
		{
			try
			{
				FilterNode fnode = CreateFilterNode(filter, preset);
				// If node creation failed, reading PrimaryObject throws, and the catch makes this
				// return null.
				return new UIObject(fnode.PrimaryObject, referencePage); ;
			}
			catch( Exception e)
			{}
			return null;
		}

		public int PresetCount(string filter)
		{
			FilterNode fnode= new FilterNode(filter);
			if (null==fnode.StandardFilter.PresetDescriptions)
			{
				return 0;
			}
			return fnode.StandardFilter.PresetDescriptions.Length;

		}

		/// <summary>
		/// Builds a resource key from the description. "Soft Glow" becomes "_Soft_Glow", and if
		/// that lookup still starts with an underscore the key becomes "_preset_Soft_Glow".
		/// Descriptions that already start with "_" are used as keys directly.
		/// </summary>
		public string PresetDescription(string filter, int preset)
		{
			FilterNode fnode= new FilterNode(filter);
			string resstr=fnode.StandardFilter.PresetDescriptions[preset];
			if (!resstr.StartsWith("_"))
			{
				resstr="_"+resstr.Replace(' ','_');
				if (ResManager.GetDisplayString(fnode.StandardFilter.GetType(),resstr).StartsWith("_"))
					resstr="_preset"+resstr;
			}
			return ResManager.GetDisplayString(fnode.StandardFilter.GetType(),resstr);
		}

		/// <summary>
		/// Reads at most cbStream bytes in 4096-byte chunks and stops early on a read of zero
		/// bytes. For example, 10000 bytes arrive as 4096, 4096 and 1808.
		/// </summary>
		static internal object Deserialize(System.Type type,System.Runtime.InteropServices.ComTypes.IStream stream, int cbStream)
		{
			object obj=null;
			try
			{
				System.IO.Stream stream1=new System.IO.MemoryStream();
				long sizeLeft=cbStream;
				byte[] buf=new byte[4096];
				while (sizeLeft>0)
				{
					int cbRead=(int)Math.Min(sizeLeft,buf.Length);
					// The COM Read reports the actual byte count through unmanaged memory, which
					// is allocated and freed on every pass.
					IntPtr pcbRead=Marshal.AllocHGlobal(sizeof(int));
					try
					{
						stream.Read(buf,cbRead,pcbRead);
						cbRead=Marshal.ReadInt32(pcbRead);
					}
					finally
					{
						Marshal.FreeHGlobal(pcbRead);
					}
					if (cbRead<1)
					{
						break;
					}
					sizeLeft-=cbRead;
					stream1.Write(buf,0,cbRead);
				}
				// Writing left the position at the end, so the stream must be rewound before the
				// deserializer reads it.
				stream1.Seek(0,SeekOrigin.Begin);
				obj = SerializerCache.Deserialize(stream1,true,type);
			}
			catch(Exception exc)
			{
				throw exc;
			}
			return obj;
        }

		/// <summary>
		/// Copies from the current position, or from the start when asked, up to the end. A zero
		/// pointer is passed so the written count is not returned.
		/// </summary>
		static internal void CopyStream(System.Runtime.InteropServices.ComTypes.IStream streamTarget, System.IO.Stream streamSrc, bool seekSrcToOrigin)
		{
			try
			{
				if (seekSrcToOrigin)
				{
					streamSrc.Seek(0,SeekOrigin.Begin);
				}
				long sizeLeft=streamSrc.Length-streamSrc.Position;
				byte[] buf=new byte[4096];
				while (sizeLeft>0)
				{   
					int cbRead=streamSrc.Read(buf,0,(int)Math.Min(sizeLeft,buf.Length));
					sizeLeft-=cbRead;
					if (cbRead<1)
					{
						break;
					}
					streamTarget.Write(buf,cbRead,new IntPtr(0));
				}
			}
			catch(Exception exc)
			{
				throw exc;
			}
		}

		/// <summary>
		/// The object is serialized into memory first, and that stream is closed whether or not the
		/// copy succeeds.
		/// </summary>
		static internal void Serialize(Object obj, System.Runtime.InteropServices.ComTypes.IStream stream)
		{
			System.IO.Stream strmAux=null;
			try
			{
				strmAux=new System.IO.MemoryStream();
				SerializerCache.Serialize(obj,strmAux);
				CopyStream(stream,strmAux,true);
			}
			catch(Exception exc)
			{
				throw exc;
			}
			finally
			{
				if (strmAux!=null)
				{
					strmAux.Close();
				}
			}
        }
    }
}
