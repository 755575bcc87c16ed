/*
 * Runs a background named-pipe server that reads UTF-8 JSON arrays describing captured files and
 * imports them into the open VEGAS project. Start, or Import, launches one background thread that
 * loops in RunPipeServer and serves one client at a time through ListenForMessages. Everything
 * a client writes before closing goes to HandleCaptureFinishedEvent, which queues the work onto the WPF
 * dispatcher thread before it touches the project. There, TimelineMode chooses the import.
 * GenerateTimeline builds new tracks inside one undo block and groups each file's audio and video.
 * AddToTimeline hands each path to the editor's own AddMedia. Stop sets a flag and cancels the
 * shared token, which ends the wait for a client and then the server loop; Dispose and domain
 * unload call Stop and wait up to PipeTimeout for the thread.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
//Don't forget to add references: PresentationCore, PresentationFramework, System.Text.Json
//              System, System.Xaml, WindowsBase
//There are 2 options to import captures into the VEGAS project.
//1 - Generate a new timeline.  Videofile(s) and audiofile(s) will be added to separate tracks.
//      Video and audio of the same captured file will be grouped together.
//2 - Add to current timeline.  Captured file(s) are added through VEGAS' own AddMedia.

//Temporary respository of captured file information.
//Items have been deserialized from a JSON string and are managed by
//the VEGAS Capture Import class.
//    captureType - captured stream types: AudioOnly, VideoOnly, VideoWithAudio
//    trackName - Name to assign to the VEGAS track
//    clipName - Name to assign to the VEGAS event
//    captureFilePath - Full path to the file, including filename and extension
//          
namespace CalsaVel.Vegas.VegasUtilities
{
    public class VEGASCaptureImport : IDisposable
    {
        private const string PipeName = "VEGASCaptureImport";
        /// <summary>
        /// Each Read fills at most this many bytes; reads are collected until the client closes
        /// its end, and the whole text is then handed to HandleCaptureFinishedEvent.
        /// </summary>
        private const int PipeBufferSize = 1024;
        /// <summary>
        /// Milliseconds that Dispose and the domain-unload handler wait for the pipe thread to
        /// finish.
        /// </summary>
        private const int PipeTimeout = 5000;
        /// <summary>
        /// Checked at the top of each RunPipeServer pass; Stop sets it and Start clears it.
        /// </summary>
        private bool stopPipeServer = false;
        private bool disposed = false;
        private Thread pipeThread;
        /// <summary>
        /// Shared by every listen cycle and replaced by Start after a Stop; cancelling it ends the
        /// pending WaitForConnectionAsync.
        /// </summary>
        private CancellationTokenSource pipeCts = new CancellationTokenSource();
        private Vegas _vegas;
        /// <summary>
        /// Read when each queued import runs on the dispatcher, so changing it affects every import
        /// that has not run yet.
        /// </summary>
        public eTimelineMode TimelineMode { get; set; } = eTimelineMode.GenerateTimeline;

        /// <summary>
        /// None matches neither switch case in HandleCaptureFinishedEvent, so messages are parsed
        /// and then dropped.
        /// </summary>
        public enum eTimelineMode
        {
            None, // No import is performed.
            GenerateTimeline, // Creates new tracks for the captured file(s)
            AddToTimeline // Adds captured file(s) to current timeline.
        }

        /// <summary>
        /// Shape of one JSON array element; System.Text.Json matches property names
        /// case-sensitively by default, so the sender's keys must be spelled exactly as these
        /// properties.
        /// </summary>
        public class CaptureItem
        {
            //One of the supported types: AudioOnly, VideoOnly, VideoWithAudio
            public string captureType { get; set; }
            // Name to assign to the VEGAS track
            public string trackName { get; set; }
            // Name to assign to the VEGAS event
            public string clipName { get; set; }
            // Full path of the captured media file
            public string captureFilePath { get; set; }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~VEGASCaptureImport()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; with disposing true it stops the
        /// server and waits up to PipeTimeout for the thread, ignoring any failure of the join.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    AppDomain.CurrentDomain.DomainUnload -= HandleDomainUnload;
                    Stop();

                    if (pipeThread != null && pipeThread.IsAlive)
                    {
                        try
                        {
                            pipeThread.Join(PipeTimeout);
                        }
                        catch (Exception ex) { }
                    }
                }

                disposed = true;
            }
        }

        //Handle scripts exiting when user doesn't call Dispose. 
        //A side effect of using async I/O is that the process won't exit until 
        //the pipe is closed. This will clean up that process too.
        //This is really for interactive scripting when the user forgets to call Stop/Dispose.  
        public VEGASCaptureImport(Vegas vegas)
        {
            _vegas = vegas;
            // The handler stops the listener at domain unload even when Dispose is never called;
            // the subscription also keeps this instance reachable until Dispose removes it.
            AppDomain.CurrentDomain.DomainUnload += new EventHandler(HandleDomainUnload);
        }

        private void HandleDomainUnload(object sender, EventArgs args)
        {
            Stop();
            // The null check skips the join when no thread was ever started.
            pipeThread?.Join(PipeTimeout);
        }

        private void StartPipeServer()
        {
            try
            {
                if (pipeThread != null && pipeThread.IsAlive) { return; } // Means the processing script hasn't closed the pipe
                // IsBackground lets the process exit even while this thread is blocked waiting for
                // a pipe client.
                pipeThread = new Thread(RunPipeServer) { IsBackground = true };
                pipeThread.Start();
            } catch (Exception ex) { }
        }

        //Listen for messages.  It doesn't do anything else and assumes message received is a capture finished operation.
        private void ListenForMessages()
        {
            // A single server instance, inbound only; PipeOptions.Asynchronous lets the
            // cancellation token interrupt the wait for a client.
            using (var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Task task = server.WaitForConnectionAsync(pipeCts.Token);
                // Blocks this background thread until a client connects; cancelling pipeCts makes
                // this throw, and the exception unwinds to the catch in RunPipeServer.
                task.GetAwaiter().GetResult();

                byte[] buffer = new byte[PipeBufferSize];
                MemoryStream message = new MemoryStream();

                int bytesRead;
                // Reads until the client closes its end and Read returns 0; disposing the server
                // then frees the name, so the next loop pass can create it again.
                while ((bytesRead = server.Read(buffer, 0, buffer.Length)) > 0)
                {
                    message.Write(buffer, 0, bytesRead);
                }
                if (message.Length > 0)
                {
                    string receivedString = Encoding.UTF8.GetString(message.ToArray());
                    HandleCaptureFinishedEvent(receivedString);
                }
            }
        }

        private void RunPipeServer()
        {
            // Each pass serves exactly one client connection and then builds a fresh server for
            // the next sender; any exception, including cancellation, calls Stop, so the loop ends
            // after the first failure.
            while (true)
            {
                if (stopPipeServer) { break; }
                try
                {
                    ListenForMessages();
                }
                catch (Exception ex) 
                { 
                    Stop(); 
                }
            }
        }

        public void Start()
        {
            stopPipeServer = false;
            if (pipeCts.IsCancellationRequested) { pipeCts = new CancellationTokenSource(); }
            // StartPipeServer does nothing while the previous thread is alive, so repeated Start
            // calls still run only one listener.
            StartPipeServer();
        }

        public void Stop()
        {
            // The flag is set before cancelling, so a thread woken by the cancellation sees it
            // when it loops back.
            stopPipeServer = true;
            pipeCts.Cancel();
        }

        private void AddToTimeline(ObservableCollection<CaptureItem> captureList)
        {
            // A file that throws is skipped, and the files after it in the list are still
            // added.
            foreach(var  capture in captureList)
            {
                try
                {
                    _vegas.AddMedia(capture.captureFilePath);
                }
                catch(Exception ex)
                {

                }
            }
        }

        //Adds media to the VEGAS project and timeline
        private AudioEvent AddAudio(CaptureItem source)
        {
            AudioTrack audioTrack = null;
            try
            {
                // Adds a new track, adds the file to the media pool, and places one event at time
                // zero spanning the full media length, with the file's first audio stream as its
                // take; any failure returns null, and a track already added is removed again.
                Project project = _vegas.Project; // Gets the Project
                MediaPool mediaPool = project.MediaPool; // Gets the project's media pool;
                // Index 0 places the track above all existing tracks.
                audioTrack = new AudioTrack(0, source.trackName);
                project.Tracks.Add(audioTrack);
                Media media = mediaPool.AddMedia(source.captureFilePath); // Add the media to the project;
                MediaStreams streams = media.Streams; // Streams you'll need to add to the event
                Timecode eventLength = media.Length; // Use the media length for event length;
                Timecode eventTimecode = ProjectTimecode.FromMilliseconds(project, 0); // event is added at begining of timeline
                AudioEvent audioEvent = audioTrack.AddAudioEvent(eventTimecode, eventLength);
                audioEvent.AddTake(streams.GetItemByMediaType(MediaType.Audio, 0));
                return audioEvent;
            }
            catch (Exception ex) 
            { 
                if (audioTrack != null) { _vegas.Project.Tracks.Remove(audioTrack); }
            }
            return null;
        }

        private VideoEvent AddVideo(CaptureItem source)
        {
            VideoTrack videoTrack = null;
            try
            {
                // Same steps as AddAudio, using the first video stream; null on any failure.
                Project project = _vegas.Project; // Gets the Project
                MediaPool mediaPool = project.MediaPool; // Gets the project's media pool
                videoTrack = new VideoTrack(0, source.trackName);
                project.Tracks.Add(videoTrack); // add the new video track
                Media media = mediaPool.AddMedia(source.captureFilePath); // Add the media to the media pool
                MediaStreams streams = media.Streams; // Streams you'll need to add to the build the event
                Timecode eventLength = media.Length; // Use the media length for event length
                Timecode eventTimecode = ProjectTimecode.FromMilliseconds(project, 0); // event is added at beginning of timeline
                VideoEvent videoEvent = videoTrack.AddVideoEvent(eventTimecode, eventLength); // Add the event
                videoEvent.AddTake(streams.GetItemByMediaType(MediaType.Video, 0)); // Add media to event
                return videoEvent;
            }
            catch (Exception ex)
            {
                if (videoTrack != null) { _vegas.Project.Tracks.Remove(videoTrack); }
            }
            return null;
        }

        //Add audio or video to the project and timeline
        private void AddMedia(CaptureItem source)
        {
            // Exact, case-sensitive comparisons: any other captureType, including VideoOnly or a
            // misspelling, takes the video-only path; a null captureType throws here, and the
            // dispatcher's catch then abandons the rest of the list.
            if (source.captureType.Equals("AudioOnly"))
            {
                AddAudio(source);
            }
            else if (source.captureType.Equals("VideoWithAudio"))
            {
                // Audio is added first and video second; both tracks go to index 0, so the video
                // track ends up directly above its audio track.
                AudioEvent audioEvent = AddAudio(source);
                VideoEvent videoEvent = AddVideo(source);
                // Grouping needs both events; if either add returned null, the other event stays
                // ungrouped on its own track.
                if (videoEvent != null && audioEvent != null)
                {
                    TrackEventGroup group = new TrackEventGroup();
                    _vegas.Project.TrackEventGroups.Add(group);
                    group.Add(videoEvent);
                    group.Add(audioEvent);
                }
            }
            else
            {
                AddVideo(source);
            }
        }

        //Add captured files to timeline
        private void GenerateTimeline(ObservableCollection<CaptureItem> captureList)
        {
            Project project = _vegas.Project; // Gets the Project

            // Every track and event from one message forms a single undo step named VEGAS Capture
            // Import.
            using (new UndoBlock(project, "VEGAS Capture Import"))
            {
                foreach (CaptureItem capture in captureList)
                {
                    AddMedia(capture);
                }
            }
        }

        public void HandleCaptureFinishedEvent(string message)
        {
            //VEGAS isn't thread-safe
            Action import = new Action(() =>
            {
                // The lambda runs later on the WPF UI thread; BeginInvoke returns at once, so the
                // pipe thread keeps reading while imports queue in arrival order.
                try
                {
                    // Expects a JSON array of CaptureItem objects; text that is malformed or cut
                    // off throws, and the whole message is dropped.
                    var captureList = JsonSerializer.Deserialize<ObservableCollection<CaptureItem>>(message);
                    switch(TimelineMode)
                    {
                        case eTimelineMode.GenerateTimeline:
                            GenerateTimeline(captureList);
                            break;
                        case eTimelineMode.AddToTimeline:
                            AddToTimeline(captureList);
                            break;
                    }
                }
                catch (Exception ex)
                {
                }
            });
            RunOnUiThread(import);
        }

        /// <summary>
        /// Queues the action on the WPF dispatcher; where WPF cannot load (the stand-in host has no
        /// UI thread) it runs at once, on the calling thread.
        /// </summary>
        public static void RunOnUiThread(Action action)
        {
            try
            {
                BeginInvokeOnUiThread(action);
            }
            catch (System.IO.FileNotFoundException)
            {
                action();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void BeginInvokeOnUiThread(Action action)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(action);
        }

        //Public interface.  
        public void Import()
        {
            // Only starts the listener; imports happen later as messages arrive.
            Start();
        }
    }
}
