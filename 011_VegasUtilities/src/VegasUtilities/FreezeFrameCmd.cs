/*
 * Freezes the picture of selected video events under the playback cursor. The constructor only
 * stores the application and project. assertFreezeFrame then picks a method by product edition
 * inside one undo block. The Movie Studio path cuts out a slice at the cursor and stretches it at
 * zero speed, and the Vegas Pro path edits the velocity envelope so the speed drops to zero at the
 * cursor.
 */
using System;
using CalsaVel.Vegas;
using System.Collections.Generic;

namespace VegasUtilities
{
    /// <summary>
    /// A command that freezes a frame of the event at the cursor position
    /// </summary>
    public class FreezeFrameCmd
    {
        Vegas m_Vegas;
        Project proj;

        public FreezeFrameCmd(Vegas myVegas)
        {
            m_Vegas = myVegas;
            proj = myVegas.Project;
        }

        public void assertFreezeFrame()
        {
            using (UndoBlock undoBlock = new UndoBlock(proj, Vegas.LRZ("VegasUtilities.FreezeFrame")))
            {
                // Movie Studio is checked first and returns; if neither check passes, the undo
                // block closes without changes.
                if (Appgrade.IsMovieStudio())
                {
                    DoVMSFreezeFrame();
                    return;
                }

                if (Appgrade.IsVegasPro())
                {
                    DoProFreezeFrame();
                }
            }
        }

        private void DoVMSFreezeFrame()
        {
            long frameLength = m_Vegas.GetPreference(TPreferenceLongLongType.FreezeDuration);
            Timecode cursor = m_Vegas.Transport.CursorPosition;
            List<VideoEvent> selected = FindSelectedEventAtCursor(proj,cursor);
            foreach (VideoEvent ev in selected)
            {
                TrackEvent splitA;
                TrackEvent splitB;
                // Split takes an offset relative to the event. The returned piece starts at the
                // cursor and is split again one increment later, which isolates a short slice.
                Timecode split1 = cursor - ((TrackEvent)ev).Start;
                splitA = ((TrackEvent)ev).Split(split1);
                Timecode nextCursor = cursor;
                Timecode split2 = ++nextCursor - splitA.Start;
                splitB = splitA.Split(split2);
                // The slice is stretched to the freeze-duration preference, read as nanoseconds,
                // and the rest of the clip is moved to start where the slice ends.
                splitA.Length = Timecode.FromNanos(frameLength);
                splitB.Start = splitA.End;
                Envelope env = new Envelope(EnvelopeType.Velocity);
                ((VideoEvent)((TrackEvent)splitA)).Envelopes.Add(env);
                env.Points[0].Y = 0.0;
            }
        }

        private void DoProFreezeFrame()
        {
            Timecode cursor = m_Vegas.Transport.CursorPosition;
            List<VideoEvent> selected = FindSelectedEventAtCursor(proj, cursor);
            foreach (VideoEvent ev in selected)
            {
                // cursor position relative to track event
                cursor = m_Vegas.Transport.CursorPosition - ev.Start;
                Envelope env = null;
                Envelopes envelopes = ev.Envelopes;
                if (envelopes.HasEnvelope(EnvelopeType.Velocity))
                {
                    env = envelopes.FindByType(EnvelopeType.Velocity);
                    if (!env.ValueAt(cursor).Equals(0.0))
                    {
                        EnvelopePoints points = env.Points;
                        EnvelopePoint nextPoint = points[points.Count - 1];
                        // Picks the earliest point after the cursor and falls back to the last
                        // point. With points at 0s and 5s and the cursor at 2s, it picks the 5s
                        // point.
                        foreach (EnvelopePoint point in points)
                        {
                            if (point.X > cursor && point.X < nextPoint.X)
                            {
                                nextPoint = point;
                            }
                        }
                        nextPoint = new EnvelopePoint(nextPoint.X, nextPoint.Y);
                        if (m_Vegas.Transport.CursorPosition == ev.Start)
                        {
                            env.Points[0].Y = 0.0;
                        } else
                        {
                            // Keeps the current speed up to the cursor and then steps to zero one
                            // nanosecond later.
                            env.Points.Add(new EnvelopePoint(cursor, env.ValueAt(cursor)));
                            env.Points.Add(new EnvelopePoint(cursor + Timecode.FromNanos(1), 0.0));
                        }
                        if (nextPoint.X > cursor) 
                        {
                            // Holds zero until just before the next point, where the old shape
                            // resumes. In the example this adds 2s at the old value, then 2s+1ns
                            // at 0 and 5s−1ns at 0.
                            env.Points.Add(new EnvelopePoint(nextPoint.X - Timecode.FromNanos(1), 0.0));
                        }

                    } // otherwise do nothing because we're already at speed 0
                } 
                else 
                { 
                    // envelope not created yet so create and set
                    env = new Envelope(EnvelopeType.Velocity);
                    ev.Envelopes.Add(env);
                    if (m_Vegas.Transport.CursorPosition == ev.Start) // cursor at very beginning of video event
                    {
                        env.Points[0].Y = 0.0;
                    } else
                    {
                        env.Points.Add(new EnvelopePoint(cursor, env.Neutral));
                        env.Points.Add(new EnvelopePoint(cursor + Timecode.FromNanos(1), 0.0));
                    }
                }
            }
        }

        private List<VideoEvent> FindSelectedEventAtCursor(Project project, Timecode cursor)
        {
            List<VideoEvent> events = new List<VideoEvent>();
            foreach (Track track in project.Tracks)
            {
                foreach (TrackEvent ev in track.Events)
                {
                    // Bounds are inclusive, so an event that starts or ends exactly at the cursor
                    // is included.
                    if (ev.Selected && ev.IsVideo()
                       && cursor >= ev.Start && cursor <= ev.End)
                    {
                        events.Add((VideoEvent)ev);
                    }
                }
            }
            return events;
        }
    }
}
