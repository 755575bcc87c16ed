using CalsaVel.Vegas;
using System.Collections.Generic;
using System.Linq;

namespace VegasUtilities;

/// <summary>
/// Command to automatically clean up and merge overlapping events on track(s)
/// </summary>
public class EventHealCmd
{
    /// <summary>
    /// The Vegas project we are currently in
    /// </summary>
    private readonly Project _project;
    
    /// <summary>
    /// Hash set of track events so we don't have to worry about duplicates
    /// </summary>
    private readonly HashSet<TrackEvent> _selectedTrackEvents = new();

    /// <summary>
    /// Constructor: performs the command
    /// </summary>
    public EventHealCmd(Vegas vegas)
    {
        // Get the project for convenience
        _project = vegas.Project;
        
        // This is the main command, wrapped in an undo block so the user can undo it
        using var undoBlock = new UndoBlock(_project, Vegas.LRZ("Command.EventHeal"));
        
        // If this is true, we have selected events
        var selected = IdentifySelectedEvents();
        
        // User must have selected more than one event
        if (!selected || _selectedTrackEvents.Count <= 1) return;
        
        // Get the selected events separated by their track
        var eventGroups = SeparateByTrack();
            
        // Handle all selected events in each track one-by-one
        foreach (var events in eventGroups.Values)
        {
            // Sort the selected events in this track by their start time
            var sortedEvents = events.OrderBy(e => e.Start).ToList();
                
            // The first event we encounter in this track
            var lastEvent = sortedEvents.First();
                
            // Go through the rest of events
            foreach (var trackEvent in sortedEvents.Skip(1))
            {
                // Merge overlapping events between the first event and the current one
                if (trackEvent.End.CompareTo(lastEvent.End) > 0) lastEvent.End = trackEvent.End;
                // Remove the current from the track
                trackEvent.Track.Events.Remove(trackEvent);
            }
        }
    }

    /// <summary>
    /// Identifies which events are selected in the project
    /// </summary>
    /// <returns>Whether or not events are selected</returns>
    private bool IdentifySelectedEvents()
    {
        // The media backing the first selected event, used to check if we are in a multi-stream project
        Take? firstMediaStream = null;
        
        // Assume we are only in one stream
        var oneStream = true;
        
        // Iterate over all selected track events in the project
        foreach (var trackEvent in _project.Tracks.SelectMany(track => track.Events.Where(e => e.Selected)))
        {
            // Get the media backing this event
            var activeMedia = trackEvent.ActiveTake;
            
            // Check for the first event
            if (firstMediaStream == null)
            {
                // Set the stream to the current one
                firstMediaStream = activeMedia;
                
                // Include all grouped events as well
                AddGroupEvents(trackEvent);
            }
            // If the current event's media stream is the same as the first
            else if (activeMedia?.MediaStream.Parent.Equals(firstMediaStream.MediaStream.Parent) == true)
            {
                // Include the grouped events as well
                AddGroupEvents(trackEvent);
            }
            // Multiple mediastreams are selected
            else
            {
                // Remember that more than one stream is selected
                oneStream = false;
            }
        }

        // All selected events need to be from the same mediastream as well
        return oneStream && _selectedTrackEvents.Count > 1;
    }

    /// <summary>
    /// Adds all grouped events to our selected event list as well
    /// </summary>
    /// <param name="trackEvent">The event to get groups of</param>
    private void AddGroupEvents(TrackEvent trackEvent)
    {
        // Add the event itself
        _selectedTrackEvents.Add(trackEvent);
        
        if (trackEvent.Group != null)
        {
            // Include all of the rest of the events in the group as well
            foreach (var groupEvent in trackEvent.Group)
            {
                _selectedTrackEvents.Add(groupEvent);
            }
        }
    }
    
    /// <summary>
    /// Finds all selected events and sorts them out by their track
    /// </summary>
    /// <returns>The events, separated by track</returns>
    private Dictionary<int, List<TrackEvent>> SeparateByTrack()
    {
        // Separate the events in each track 
        return _selectedTrackEvents.GroupBy(e => _project.Tracks.IndexOf(e.Track)).ToDictionary(g => g.Key, g => g.ToList());
    }
}
