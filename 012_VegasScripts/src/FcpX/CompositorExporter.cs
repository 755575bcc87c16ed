using System;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
	/// <summary>
	/// Handles export of video compositing modes (Add, Alpha, Difference, etc.).
	/// </summary>
	public class CompositorExporter
	{
		private readonly ExportContext context;
		private readonly XmlDocument doc;

		public CompositorExporter(ExportContext context, XmlDocument doc)
		{
			this.context = context;
			this.doc = doc;
		}

		/// <summary>
		/// Export compositor metadata for a video event.
		/// Called in VegasMode to preserve compositing information.
		/// </summary>
		public void ExportCompositorMetadata(XmlElement clipElement, VideoEvent videoEvent)
		{
			if (context.Mode != FcpXmlCompatibilityMode.VegasMode)
				return;

			try
			{
				var videoTrack = (VideoTrack)videoEvent.Track;
				bool exported = false;

				var metadata = GetOrCreateMetadata(clipElement);
				
				TryExportCompositeMode(metadata, videoTrack);

				if (videoTrack != null)
				{
					AddMetadataEntry(metadata, "vegas.compositor.trackLevel", videoTrack.CompositeLevel.ToString("G6"));
					exported = true;
				}

				if (exported)
				{
					context.Diagnostics.AddInfo(
						FcpXmlLocalizedText.Export("Diagnostic_Export_08E2590C70FE", videoEvent.Start));
				}
			}
			catch (Exception ex)
			{
				context.Diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_9D9AD3623AB4", ex.Message),
					FcpXmlLocalizedText.Export("Diagnostic_Export_24949E2FD010"));
			}
		}

		/// <summary>
		/// Try to export the composite mode from a video track.
		/// </summary>
		private void TryExportCompositeMode(XmlElement metadata, VideoTrack videoTrack)
		{
			try
			{
				// Use reflection to read compositing-related properties safely
				var trackType = videoTrack.GetType();
				var properties = trackType.GetProperties();

				foreach (var prop in properties)
				{
					if (prop.Name.ToLower().Contains("composite") || prop.Name.ToLower().Contains("blend"))
					{
						try
						{
							var value = prop.GetValue(videoTrack, null);
							if (value != null)
							{
								AddMetadataEntry(metadata, $"vegas.compositor.{prop.Name}", value.ToString());
								context.Diagnostics.AddInfo(
									FcpXmlLocalizedText.Export("Diagnostic_Export_E6343AA0FB8F", prop.Name));
							}
						}
						catch
						{
							// Property access failed, skip this one
						}
					}
				}
			}
			catch
			{
				// Reflection failed, skip compositor export
			}
		}

		/// <summary>
		/// Get or create metadata element.
		/// </summary>
		private XmlElement GetOrCreateMetadata(XmlElement clipElement)
		{
			var metadata = clipElement["metadata"];
			if (metadata == null)
			{
				metadata = doc.CreateElement("metadata");
				clipElement.AppendChild(metadata);
			}
			return metadata;
		}

		/// <summary>
		/// Add a metadata entry.
		/// </summary>
		private void AddMetadataEntry(XmlElement metadata, string key, string value)
		{
			var md = doc.CreateElement("md");
			md.SetAttribute("key", key);
			md.SetAttribute("value", value);
			metadata.AppendChild(md);
		}
	}
}
