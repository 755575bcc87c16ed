using System;
using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;

namespace VegasUtilities
{
	/// <summary>
	/// Cuts the unwanted section marked by the time selection out of the selected events and
	/// closes the hole: each selected event under the selection is split at both edges, the middle
	/// piece is removed and the rest of its track moves left by the section's length. The two
	/// pieces are then made to overlap by a short crossfade, so the join plays smoothly.
	/// </summary>
	public class RepairAndSmoothUnwantedSectionCmd
	{
		/// <summary>
		/// Length of the crossfade at the join, in frames.
		/// </summary>
		public const int SmoothFrames = 10;

		public RepairAndSmoothUnwantedSectionCmd(Vegas vegas)
		{
			m_Vegas = vegas;
			proj = vegas.Project;

			Timecode sectionStart = vegas.Transport.SelectionStart;
			Timecode sectionLength = vegas.Transport.SelectionLength;
			if (sectionLength.Nanos < 0)
			{
				sectionStart = sectionStart + sectionLength;
				sectionLength = new Timecode() - sectionLength;
			}
			Timecode sectionEnd = sectionStart + sectionLength;
			if (sectionLength.Nanos == 0)
			{
				m_Vegas.LogEvent(LRZ("RepairAndSmooth.NoSelection"));
				return;
			}

			using (UndoBlock undo = new UndoBlock(proj, LRZ("RepairAndSmooth.title")))
			{
				foreach (Track track in proj.Tracks)
				{
					List<TrackEvent> hits = track.Events.Where(e => e.Selected && e.Start < sectionEnd && e.End > sectionStart).OrderByDescending(e => e.Start).ToList();
					foreach (TrackEvent ev in hits)
					{
						RepairEvent(track, ev, sectionStart, sectionEnd);
					}
				}
			}
		}

		private void RepairEvent(Track track, TrackEvent ev, Timecode sectionStart, Timecode sectionEnd)
		{
			// Cut the section out of the event: what is left of it and what is right of it.
			TrackEvent left = ev.Start < sectionStart ? ev : null;
			TrackEvent middle = left != null ? ev.Split(sectionStart - ev.Start) : ev;
			TrackEvent right = middle.End > sectionEnd ? middle.Split(sectionEnd - middle.Start) : null;
			Timecode cut = middle.Length;
			Timecode cutEnd = middle.End;
			track.Events.Remove(middle);

			// Close the hole: everything after it on the track moves left.
			foreach (TrackEvent later in track.Events.Where(e => e.Start >= cutEnd).ToList())
			{
				later.Start = later.Start - cut;
			}

			// Smooth the join: the left piece runs on into the right one for a short crossfade,
			// as far as its media and the right piece allow.
			if (left != null && right != null)
			{
				Timecode fade = Timecode.FromFrames(SmoothFrames);
				if (fade > right.Length) fade = right.Length;
				Take take = left.ActiveTake;
				if (take != null && take.Media != null)
				{
					Timecode available = take.AvailableLength - left.Length;
					if (available < fade) fade = available;
				}
				if (fade.Nanos > 0)
				{
					left.Length = left.Length + fade;
				}
			}
		}

		static public string LRZ(string id)
		{
			return Vegas.LRZ(string.Format("{0}.{1}", "VegasUtilities", id), null);
		}

		Vegas m_Vegas;
		Project proj;
	}
}
