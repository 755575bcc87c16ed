using System;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
	/// <summary>
	/// Handles export of transition parameters for fade and dissolve operations.
	/// Transitions are exported both as standard fade effects and with custom metadata in VegasMode.
	/// </summary>
	public class TransitionExporter
	{
		private readonly ExportContext context;
		private readonly XmlDocument doc;
		private readonly Vegas vegas;
		private readonly FcpXResources resources;

		public TransitionExporter(ExportContext context, XmlDocument doc, Vegas vegas, FcpXResources resources)
		{
			this.context = context;
			this.doc = doc;
			this.vegas = vegas;
			this.resources = resources;
		}

		/// <summary>
		/// Constructor without FcpXResources. Transitions created this way carry
		/// no reference to the Cross Dissolve effect resource.
		/// </summary>
		public TransitionExporter(ExportContext context, XmlDocument doc, Vegas vegas)
			: this(context, doc, vegas, null)
		{
		}

		/// <summary>
		/// Export transition parameter if transition is not null.
		/// Called in VegasMode to preserve transition state.
		/// </summary>
		public void ExportTransitionEffect(XmlElement transitionElement, CalsaVel.Vegas.Effect transitionEffect)
		{
			if (transitionEffect == null || context.Mode != FcpXmlCompatibilityMode.VegasMode)
				return;

			try
			{
				var metadata = GetOrCreateMetadata(transitionElement);

				// Export transition plugin information
				AddMetadataEntry(metadata, "vegas.transition.pluginName", transitionEffect.PlugIn.Name);
				AddMetadataEntry(metadata, "vegas.transition.uniqueId", transitionEffect.PlugIn.UniqueID);
				AddMetadataEntry(metadata, "vegas.transition.bypass", transitionEffect.Bypass ? "1" : "0");
				AddMetadataEntry(metadata, "vegas.transition.owner", "IncomingFadeIn");
				// Current preset name, if any.
				try
				{
					var preset = transitionEffect.CurrentPreset;
					if (preset != null && !string.IsNullOrEmpty(preset.Name))
						AddMetadataEntry(metadata, "vegas.transition.preset", preset.Name);
				}
				catch
				{
				}

				// Export OFX parameters if available
				if (transitionEffect.IsOFX && transitionEffect.OFXEffect != null)
				{
					AddMetadataEntry(metadata, "vegas.transition.isOFX", "1");
					ExportOFXTransitionParameters(metadata, transitionEffect.OFXEffect);
					context.Diagnostics.AddInfo(
						FcpXmlLocalizedText.Export("Diagnostic_Export_A773F97827D5", transitionEffect.PlugIn.Name));
				}
				else
				{
					AddMetadataEntry(metadata, "vegas.transition.isOFX", "0");

					var encodedState = FcpXCommon.EncodeNativeGeneratorState(transitionEffect);
					if (!string.IsNullOrEmpty(encodedState))
					{
						AddMetadataEntry(metadata, "vegas.transition.nativeStateFormat", "vegas-native-effect-v1");
						AddMetadataEntry(metadata, "vegas.transition.nativeState", encodedState);
					}

					context.Diagnostics.AddInfo(
						FcpXmlLocalizedText.Export("Diagnostic_Export_C9D97BD3A233", transitionEffect.PlugIn.Name));
				}
			}
			catch (Exception ex)
			{
				context.Diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_C15B31D4555F", ex.Message),
					FcpXmlLocalizedText.Export("Diagnostic_Export_DC5E471B5373"));
			}
		}

		/// <summary>
		/// Export OFX transition parameters (curve, gain, etc.).
		/// </summary>
		private void ExportOFXTransitionParameters(XmlElement metadata, OFXEffect ofxEffect)
		{
			foreach (OFXParameter param in ofxEffect.Parameters)
			{
			try
			{
				var key = $"vegas.transition.param.{param.Name}";
				var value = FcpXClipExporter.OFXValueToString(param);

				AddMetadataEntry(metadata, key, value);

				// Check if parameter is animated
				if (FcpXClipExporter.IsParameterAnimated(param))
				{
					ExportAnimatedParameter(metadata, key, param);
				}
			}
			catch (Exception ex)
			{
				context.Diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_3D584D1EDEFE", param.Name, ex.Message),
					FcpXmlLocalizedText.Export("Diagnostic_Export_8D845A5B2A9F"));
			}
			}
		}

		/// <summary>
		/// Export animated parameter keyframes.
		/// Called when an OFX parameter has animation (keyframes).
		/// </summary>
		private void ExportAnimatedParameter(XmlElement metadata, string paramKey, OFXParameter param)
		{
			var animElement = metadata.OwnerDocument.CreateElement("param");
			FcpXClipExporter.ExportAnimatedParameter(animElement, param, context, "transition");

			if (animElement.HasAttribute("keyTimes") && animElement.HasAttribute("keyValues"))
			{
				AddMetadataEntry(metadata, $"{paramKey}.animated", "1");
				AddMetadataEntry(metadata, $"{paramKey}.keyTimes", animElement.GetAttribute("keyTimes"));
				AddMetadataEntry(metadata, $"{paramKey}.keyValues", animElement.GetAttribute("keyValues"));
			}
		}

		/// <summary>
		/// Export a fade in as a &lt;transition&gt; element named "Cross Dissolve",
		/// placed before the clip it belongs to.
		/// </summary>
		public XmlElement ExportFadeIn(TrackEvent trackEvent, XmlElement parentElement)
		{
			if (trackEvent.FadeIn.Length.FrameCount == 0)
				return null;

			var transition = CreateCrossDissolveTransition(
				trackEvent,
				parentElement,
				trackEvent.Start.Nanos,
				trackEvent.FadeIn.Length.Nanos,
				insertBeforeReferenceClip: true);

			if (context != null && context.Mode == FcpXmlCompatibilityMode.VegasMode)
			{
				var metadata = GetOrCreateMetadata(transition);
				AddMetadataEntry(metadata, "vegas.transition.type", "FadeIn");
				AddMetadataEntry(metadata, "vegas.transition.curve", trackEvent.FadeIn.Curve.ToString());
				AddMetadataEntry(metadata, "vegas.transition.gain", trackEvent.FadeIn.Gain.ToString());
				if (trackEvent.FadeIn.Transition != null)
					ExportTransitionEffect(transition, trackEvent.FadeIn.Transition);
				context.Diagnostics.AddInfo(
					FcpXmlLocalizedText.Export("Diagnostic_Export_34FDE0E763D7", trackEvent.FadeIn.Curve));
			}

			return transition;
		}

		/// <summary>
		/// Export a fade out as a "Cross Dissolve" transition element.
		/// </summary>
		public XmlElement ExportFadeOut(TrackEvent trackEvent, XmlElement parentElement)
		{
			if (trackEvent.FadeOut.Length.FrameCount == 0)
				return null;

			var fadeOutStart = trackEvent.Start.Nanos + trackEvent.Length.Nanos - trackEvent.FadeOut.Length.Nanos;
			if (fadeOutStart < 0)
				fadeOutStart = 0;
			
			var transition = CreateCrossDissolveTransition(
				trackEvent,
				parentElement,
				fadeOutStart,
				trackEvent.FadeOut.Length.Nanos,
				insertBeforeReferenceClip: false);

			if (context != null && context.Mode == FcpXmlCompatibilityMode.VegasMode)
			{
				var metadata = GetOrCreateMetadata(transition);
				AddMetadataEntry(metadata, "vegas.transition.type", "FadeOut");
				AddMetadataEntry(metadata, "vegas.transition.curve", trackEvent.FadeOut.Curve.ToString());
				AddMetadataEntry(metadata, "vegas.transition.gain", trackEvent.FadeOut.Gain.ToString());
				context.Diagnostics.AddInfo(
					FcpXmlLocalizedText.Export("Diagnostic_Export_B957758F1982", trackEvent.FadeOut.Curve));
			}

			return transition;
		}

		/// <summary>
		/// Creates a &lt;transition&gt; element named "Cross Dissolve" that references
		/// the Cross Dissolve effect resource when one is available, and attaches it
		/// to the spine.
		/// </summary>
		private XmlElement CreateCrossDissolveTransition(
			TrackEvent trackEvent,
			XmlElement parentElement,
			long offsetNanos,
			long durationNanos,
			bool insertBeforeReferenceClip)
		{
			// Use the shared resource resolution so the transition effect id
			// always matches the <effect id="r..."> declared in <resources>.
			var crossDissolveRef = resources != null ? resources.EnsureCrossDissolveEffectResource() : null;

			const string transitionName = "Cross Dissolve";

			var transition = doc.CreateElement("transition");
			transition.SetAttribute("name", transitionName);
			transition.SetAttribute("offset", FcpXCommon.GetPreciseDuration(offsetNanos));
			if (!string.IsNullOrEmpty(crossDissolveRef))
				transition.SetAttribute("ref", crossDissolveRef);
			else if (context != null && context.Diagnostics != null)
				context.Diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_5330BC31D8D5"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_DC5E471B5373"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_4B626979A453"));
			transition.SetAttribute("duration", FcpXCommon.GetPreciseDuration(durationNanos));

			// Child filter: filter-audio for audio events, filter-video otherwise.
			var filterVideo = doc.CreateElement(trackEvent.IsAudio() ? "filter-audio" : "filter-video");
			filterVideo.SetAttribute("name", transitionName);
			if (!string.IsNullOrEmpty(crossDissolveRef))
				filterVideo.SetAttribute("ref", crossDissolveRef);
			transition.AppendChild(filterVideo);

			AttachTransitionToSpine(transition, parentElement, insertBeforeReferenceClip);

			return transition;
		}

		private static void AttachTransitionToSpine(XmlElement transitionElement, XmlElement parentElement, bool insertBeforeReferenceClip)
		{
			if (parentElement == null)
				return;

			if (IsClipLikeElement(parentElement))
			{
				var parentSpine = parentElement.ParentNode as XmlElement;
				if (parentSpine == null)
					return;

				if (insertBeforeReferenceClip)
					parentSpine.InsertBefore(transitionElement, parentElement);
				else
					parentSpine.InsertAfter(transitionElement, parentElement);

				return;
			}

			parentElement.AppendChild(transitionElement);
		}

		private static bool IsClipLikeElement(XmlElement element)
		{
			return element.Name == "video" ||
				   element.Name == "audio" ||
				   element.Name == "clip" ||
				   element.Name == "ref-clip" ||
				   element.Name == "asset-clip" ||
				   element.Name == "mc-clip";
		}

		/// <summary>
		/// Get or create metadata element.
		/// </summary>
		private XmlElement GetOrCreateMetadata(XmlElement transitionElement)
		{
			var metadata = transitionElement["metadata"];
			if (metadata == null)
			{
				metadata = doc.CreateElement("metadata");
				transitionElement.AppendChild(metadata);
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
