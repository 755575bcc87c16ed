/*
 * Adds, for each selected event, new events that play the streams of its media that nothing in its
 * group plays yet, all inside one undo step. The constructor does all the work. For each selected
 * event it first calls HasMissingStream, which may put the event into a new group and fills the
 * shared MissingMediaStreams list. It then places an event of the same start and length for each
 * listed stream on a new video or audio track and adds it to the group. The list is cleared after
 * each event, so it must be read before the next HasMissingStream call.
 */
using CalsaVel.Vegas;
using System.Collections.Generic;

namespace VegasUtilities
{
	public class MissingStreamCmd
	{
		/// <summary>
		/// This list is filled by HasMissingStream and emptied by the constructor after each event,
		/// so it only ever holds the streams of the event being handled.
		/// </summary>
		List<MediaStream> MissingMediaStreams = new List<MediaStream>();

		public MissingStreamCmd(Vegas myVegas)
		{
			m_Vegas = myVegas;
			proj = m_Vegas.Project;

			using (UndoBlock undo = new UndoBlock(proj, LRZ("AddMissingStreams.title")))
			{
				foreach (Track track in proj.Tracks)
				{
					// These flags are reset for each scanned track, so at most one video track and
					// one audio track are added per scanned track, and later missing streams on
					// that track reuse them.
					bool VideoTrackAdded = false;
					bool AudioTrackAdded = false;

					var videotrack = new VideoTrack();
					var audiotrack = new AudioTrack();
					foreach (TrackEvent trackevent in track.Events)
					{
						if (trackevent.Selected)
						{
							if (HasMissingStream(trackevent))
							{
								//get group of missing stream track event
								var mygroup = trackevent.Group;

								foreach (MediaStream mediastream in MissingMediaStreams)
								{                    
									if (mediastream.MediaType == MediaType.Video)
									{
										if (VideoTrackAdded == false)
										{
											// The index comes from the track of the group's first
											// event, so the new video track is placed at that
											// track's position.
											videotrack = new VideoTrack(proj, trackevent.Group[0].Track.Index, "");
											proj.Tracks.Add(videotrack);
											VideoTrackAdded = true;
										}

										VideoEvent addedtrkevent = videotrack.AddVideoEvent(trackevent.Start, trackevent.Length);
										
										addedtrkevent.AddTake(mediastream, true);
										if (mygroup != null)
										{
											mygroup.Add(addedtrkevent);
										}
										addedtrkevent.SyncBySlip(false);
									}
									else if (mediastream.MediaType == MediaType.Audio)
									{
										if (AudioTrackAdded == false)
										{
											// The index is one past the track of the group's last
											// event; for example, if that event is on track 2, the
											// audio track goes to index 3.
											audiotrack = new AudioTrack(proj, trackevent.Group[trackevent.Group.Count-1].Track.Index + 1, "");
											proj.Tracks.Add(audiotrack);
											AudioTrackAdded = true;
										}
										AudioEvent addedtrkevent = audiotrack.AddAudioEvent(trackevent.Start, trackevent.Length);

										addedtrkevent.AddTake(mediastream, true);
										if (mygroup != null)
										{
											mygroup.Add(addedtrkevent);
										}
										addedtrkevent.SyncBySlip(false);
									}                                                                
								}
								// Clearing here keeps this event's streams from being added again
								// for the next selected event.
								MissingMediaStreams.Clear();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true and adds to MissingMediaStreams each stream of the active media that no
		/// event in the group plays. For example, if the media has one video and two audio streams
		/// and the group plays the video and the first audio stream, only the second audio stream
		/// is added.
		/// </summary>
		bool HasMissingStream(TrackEvent trackevent)
		{
			bool returnvalue = false;

			// An ungrouped event gets a group of its own, so the group lookup below and the later
			// group Add have a group to work with.
			if (trackevent.IsGrouped == false)
			{
				//Add the event to group 
				TrackEventGroup mygroup = new TrackEventGroup();
				proj.Groups.Add(mygroup);
				mygroup.Add(trackevent);
			}
			
			var myGroup = trackevent.Group;
			
			var mediaStreams = trackevent.ActiveTake.Media.Streams;

			List<MediaStream> myTakeStreams = new List<MediaStream>();
			foreach (TrackEvent myEvent in myGroup)
			{
				MediaStream mediaStream = myEvent.ActiveTake.MediaStream;
				if (!myTakeStreams.Contains(mediaStream))
				{
					myTakeStreams.Add(mediaStream);
				}
			}
			
			foreach (MediaStream MediaStream in mediaStreams)
			{			
				if (!myTakeStreams.Contains(MediaStream))
				{
					MissingMediaStreams.Add(MediaStream);
					returnvalue = true;
				}
			}

			return returnvalue;
		}

		static public string LRZ(string id)
		{
			return Vegas.LRZ(string.Format("{0}.{1}", "VegasUtilities", id), null);
		}

		Vegas m_Vegas;
		Project proj;
	}
}
