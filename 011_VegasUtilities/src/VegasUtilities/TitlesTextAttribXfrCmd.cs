/*
 * Copies the text styling and parameter values of one titles-generator event to every other event
 * on its track that is made by the same generator. The source event's ID is read from the host's
 * data exchange, and each failed step shows an error dialog and stops. The font and alignment of
 * the source's first character are applied to all of each target's text, which keeps its own
 * characters. The chosen parameters are copied by name, and each target effect is then told that
 * its parameters changed. All edits share one undo block, and any exception is shown in a dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CalsaVel.Vegas;
using CalsaVel.Vegas.VegasUtilities;

namespace VegasUtilities
{
	public partial class TitlesTextAttribXfrCmd
	{
		public TitlesTextAttribXfrCmd(Vegas vegas)
		{
			m_vegas = vegas;
			m_proj = vegas.Project;

			// The value -1 marks that no usable event ID has been read; if it is still -1 after
			// the read, the command stops.
			long idEvent = -1;

			// get TrackEvent ID info from VCL >> pass to script for Image Generator identity
			IDataExchange myData;
			Vegas.COM.GetData(out myData);
			if (myData != null)
			{
				myData.GetAndRemoveInt64("TTXFR:EventID", out idEvent);
				if (idEvent == -1)
				{
					InformationDialogBridge.ShowDialogOk("Error", "Invalid event info (1)");
					return;
				}
			}
			else
			{
				InformationDialogBridge.ShowDialogOk("Error", "Invalid event info (2)");
				return;
			}

			VideoEvent vSrcTE = GetVideoEventById(idEvent);
			if (vSrcTE == null)
			{
				InformationDialogBridge.ShowDialogOk("Error", "Event cannot be accessed.");
				return;
			}
			
			TrackEvent sTE = vSrcTE as TrackEvent;

			Effect pTandT = sTE.ActiveTake.MediaStream.Parent.Generator;
			// A null generator means the event plays ordinary media, not generated content.
			if (pTandT == null || pTandT.PlugIn.UniqueID != "{Svfx:com.vegascreativesoftware:titlesandtext}")
			{
				InformationDialogBridge.ShowDialogOk("Error", "Event is not Titles & Text.");
				return;
			}

			RichTextBox eventText = new RichTextBox();

			try
			{
				using (UndoBlock undo = new UndoBlock(m_proj, Vegas.LRZ(string.Format("{0}.{1}", "VegasUtilities", "TitlesAndTextAttributeTransfer"))))
				{
					OFXEffect sEffect = pTandT.OFXEffect;
					OFXStringParameter pText = sEffect.FindParameterByName("Text") as OFXStringParameter;

					eventText.Clear();
					eventText.Rtf = pText.Value;
					// Only the first character is selected, so its font and alignment become the
					// formatting applied to each target.
					eventText.Select(0, 1);
					Font srcFont = eventText.SelectionFont;
					HorizontalAlignment srcAlign = eventText.SelectionAlignment;


					// Get the tagged method of parameters for PlugIn
					List<OFXParameter> listParam = new List<OFXParameter>();
					// This keeps parameters that are not secret, are not page, group or invalid
					// types, and are not Text; Text is handled through the RTF step instead.
					// AnimationName is kept even when the first test rejects it, and being an else
					// branch means it is never added twice.
					foreach (OFXParameter ofxParameter in sEffect.Parameters)
					{
						if (ofxParameter.Secret == false && !IsExcludedOFXParamType(ofxParameter) && ofxParameter.Name != "Text")
						{
							listParam.Add(ofxParameter);
						}
						else if (ofxParameter.Name == "AnimationName")
						{
							listParam.Add(ofxParameter);
						}
					}

					// Only events on the source event's own track are changed.
					foreach (TrackEvent trackEvent in sTE.Track.Events)
					{
						if (trackEvent == sTE)
						{
							continue;
						}

						if (trackEvent.ActiveTake.MediaStream.Parent.Generator == null)
						{
							continue;
						}

						pTandT = trackEvent.ActiveTake.MediaStream.Parent.Generator;
						if (pTandT.PlugIn.UniqueID != "{Svfx:com.vegascreativesoftware:titlesandtext}")
						{
							continue;
						}

						sEffect = pTandT.OFXEffect;
						pText = sEffect.FindParameterByName("Text") as OFXStringParameter;

						eventText.Clear();
						eventText.Rtf = pText.Value;
						// Selecting all the text and then setting the font and alignment restyles
						// the target's whole text while keeping its characters.
						eventText.SelectAll();
						eventText.SelectionFont = srcFont;
						eventText.SelectionAlignment = srcAlign;
						pText.Value = eventText.Rtf;


						// Update all tagged parameters for PlugIn
						foreach (OFXParameter ofxParameter in listParam)
						{
							// Parameters are looked up by name, and any the target effect lacks
							// are skipped.
							OFXParameter dstParameter = sEffect.FindParameterByName(ofxParameter.Name);
							if (dstParameter != null)
							{
								CopyOFXParamValue(dstParameter, ofxParameter);
							}
						}

						// Both notifications follow the edits, so each target effect and its media
						// pick up the new values.
						sEffect.AllParametersChanged();
						trackEvent.ActiveTake.Media.RefreshNeeded();
					}
				}

				m_vegas.UpdateUI();
			}
			catch (Exception ex)
			{
				InformationDialogBridge.ShowDialogOk("Exception", ex.ToString());
				return;
			}
		}

		/// <summary>
		/// Flattens the events of all video tracks and returns the first event whose EventID
		/// matches. It returns null if none matches.
		/// </summary>
		private VideoEvent GetVideoEventById(long idTrackEvent)
		{
			if (m_vegas.Project.Tracks == null)
			{
				return null;
			}

			List<Track> Tracks = new List<Track>(m_vegas.Project.Tracks).FindAll(x=>x.IsVideo());
			List<TrackEvent> trkEvents = new List<TrackEvent>();
			Tracks.ForEach(x => trkEvents.AddRange(new List<TrackEvent>(x.Events)));
			TrackEvent srcEvt = trkEvents.Find(x => x.EventID == idTrackEvent);

			return srcEvt as VideoEvent;
		}

		/// <summary>
		/// Page, group and invalid parameters are treated as excluded, so they are not copied
		/// unless they are AnimationName.
		/// </summary>
		private bool IsExcludedOFXParamType(OFXParameter ofxParam)
		{
			switch (ofxParam.ParameterType)
			{
				case OFXParameterType.PageGroup:
				case OFXParameterType.Invalid:
				case OFXParameterType.Group:
				{
					return true;
				}

				default:
				{
					break;
				}
			}
			return false;
		}

		Vegas m_vegas;
		Project m_proj;
	}
}
