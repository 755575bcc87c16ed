/*
 * Carries out editing actions against the open project: recording and moving the timeline cursor,
 * creating a project, adding a title, adding media to the pool, and importing clips from a local
 * file or by download. Each action method queues its project work on the main window's dispatcher
 * and returns a completed task at once, so callers cannot await the effect, and failures are
 * caught and logged inside the queued work. Timeline positions are per-action offsets from the
 * cursor base stored by RecordTimelineCursorPosition, so that call is expected to run first.
 * Remote imports place placeholder events tagged with the content id, remember them in a
 * concurrent map, start one download per file, and swap the real media into the placeholders as
 * each download completes.
 */
using log4net;
using Belrinor.Hub.UI;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VegasUtilities;

namespace CalsaVel.Vegas.ChatEDT
{
	class ActionProcessor
	{
		private MainWindow _mainWindow;
		private readonly Vegas _vegas;
		private readonly ILog _logger;
		private readonly Config _config;
		private readonly VegasUtils _vegasUtils;
		/// <summary>
		/// Base position for every relative placement; written by RecordTimelineCursorPosition and
		/// read by SetTimelineCursorPosition, Title, placeholder creation and local clip import.
		/// </summary>
		private Timecode _cursorPosition;
		/// <summary>
		/// Folder that receives downloaded clips and the shared silent placeholder audio file.
		/// </summary>
		private string _downloadFolder = "";
		/// <summary>
		/// Placeholder events keyed by content id, written when placeholders are created and
		/// removed once the HiRes file has replaced them; a second import with the same content id
		/// overwrites the earlier entry.
		/// </summary>
		private ConcurrentDictionary<string, DownloadInfo> _downloadInfo = new ConcurrentDictionary<string, DownloadInfo>();
		/// <summary>
		/// Placeholder events created for one content id; either field may be null, for example the
		/// video field for an audio-only import.
		/// </summary>
		public class DownloadInfo
		{
			public VideoEvent placeholderVideoEvent;
			public AudioEvent placeholderAudioEvent;
		};
		/// <summary>
		/// Key under which the content id is stored in each placeholder event's custom data, so
		/// placeholders can be found again by scanning the project.
		/// </summary>
		public static Guid _guidCustomDataContentId = new Guid("AB6B5ACC-5DDC-471D-A6D0-C96CB94E39A0");
		/// <summary>
		/// Key under which the clip name of a text-to-speech audio event is stored in its custom
		/// data.
		/// </summary>
		public static Guid _guidCustomDataTTSText = new Guid("1D2E69FD-A951-4FF5-A425-233ACC279DBB");
		private static BlockingCollection<Belrinor.Hub.UI.ImportClipAction> _downloadItems = new BlockingCollection<Belrinor.Hub.UI.ImportClipAction>();
		public ActionProcessor(MainWindow mainWindow, Config config, string downloadFolder, Vegas vegas, ILog logger)
		{
			_mainWindow = mainWindow;
			_config = config;
			_downloadFolder = downloadFolder;
			_vegas = vegas;
			_logger = logger;
			_vegasUtils = new VegasUtils(_vegas, _logger);
		}
		/// <summary>
		/// Stores the base that later relative positions are added to: the live transport cursor
		/// for cursor-relative placement, otherwise zero so offsets become absolute times.
		/// </summary>
		public Task RecordTimelineCursorPosition(Belrinor.Hub.UI.RecordTimelineCursorPosition action)
		{
			_logger.Debug("ChatEDT: ChatEDT_ExecuteAction_RecordTimelineCursorPosition");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					if (action.placement == Belrinor.Hub.UI.Placement.RelativeToCursor)
					{
						_cursorPosition = _vegas.Transport.CursorPosition;
					}
					else
					{
						_cursorPosition = Timecode.FromMilliseconds(0);
					}
				}
				catch (Exception ex)
				{
					_logger.Error("Error in ChatEDT_ExecuteAction_RecordTimelineCursorPosition. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Moves the transport cursor to the action's millisecond position, either as an absolute
		/// time or as an offset from the recorded base.
		/// </summary>
		public Task SetTimelineCursorPosition(Belrinor.Hub.UI.SetTimelineCursorPosition action)
		{
			_logger.Debug("ChatEDT: ChatEDT_ExecuteAction_SetTimelineCursorPosition");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					Timecode newCursorPosition;
					newCursorPosition = Timecode.FromMilliseconds(action.cursorPosition);
					// For example, a recorded base of 5000 ms and a cursorPosition of 1500 ms
					// gives 6500 ms when relative, and 1500 ms otherwise.
					if (action.placement == Belrinor.Hub.UI.Placement.RelativeToCursor)
					{
						newCursorPosition = _cursorPosition + newCursorPosition;
					}
					_vegas.Transport.CursorPosition = newCursorPosition;
					// Refreshes the application UI so the moved cursor is shown.
					_vegas.UpdateUI();
				}
				catch (Exception ex)
				{
					_logger.Error("Error in ChatEDT_ExecuteAction_SetTimelineCursorPosition. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Resets the current project in place: removes every track, applies the requested video
		/// and audio format, and, when a title is given, creates the predefined tracks and saves
		/// under the new name.
		/// </summary>
		public Task CreateProject(Belrinor.Hub.UI.CreateProjectAction action)
		{
			_logger.Debug("ChatEDT: ChatEDT_ExecuteAction_CreateProject");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					// All changes made inside this block form a single undo step; an exception
					// thrown inside leaves the block early and is logged by the outer catch.
					using (new UndoBlock(_vegas.Project, "Create new ChatEDT Project"))
					{
						// remove all tracks in vegas.Project
						_vegas.Project.Tracks.Clear();
						// set project properties
						_vegas.Project.Video.Width = action.Resolution.Width;
						_vegas.Project.Video.Height = action.Resolution.Height;
						_vegas.Project.Video.FrameRate = (double)action.Framerate;
						// Maps the UI interlacing value to the field order; any value not matched
						// falls back to progressive scan.
						if (action.Interlacing == Belrinor.Hub.UI.Interlacing.ProgressiveScan)
						{
							_vegas.Project.Video.FieldOrder = VideoFieldOrder.ProgressiveScan;
						}
						else if (action.Interlacing == Belrinor.Hub.UI.Interlacing.LowerFieldFirst)
						{
							_vegas.Project.Video.FieldOrder = VideoFieldOrder.LowerFieldFirst;
						}
						else if (action.Interlacing == Belrinor.Hub.UI.Interlacing.UpperFieldFirst)
						{
							_vegas.Project.Video.FieldOrder = VideoFieldOrder.UpperFieldFirst;
						}
						else
						{
							_vegas.Project.Video.FieldOrder = VideoFieldOrder.ProgressiveScan;
						}
						_vegas.Project.Video.PixelAspectRatio = 1.0;
						_vegas.Project.Audio.SampleRate = (uint)action.AudioFormat.SampleRate;
						_vegas.Project.Audio.BitDepth = (uint)action.AudioFormat.BitDepth;
						_vegas.Project.Audio.MasterBusMode = AudioBusMode.Stereo;
						// Without a title the project only gets its new settings; predefined
						// tracks are created and the file is saved only in this branch.
						if (!string.IsNullOrWhiteSpace(action.Title))
						{
							var fileName = action.Title + ".veg";
							var projectFolder = "";
							var currentProjectFilePath = _vegas.Project.FilePath;
							// An unsaved project has no usable path, so a null path or one shorter
							// than three characters puts the new file in the temporary folder.
							if (currentProjectFilePath == null || currentProjectFilePath.Length < 3)
							{
								projectFolder = Path.GetTempPath();
							}
							else
							{
								projectFolder = Path.GetDirectoryName(currentProjectFilePath);
							}
							// The title must not move the file out of the project folder: with
							// folder C:\Proj and title ..\Other the full path is C:\Other.veg,
							// whose folder C:\ differs from C:\Proj, so the action is refused;
							// separators are trimmed and case is ignored before comparing.
							var newProjectFilePath = Path.GetFullPath(Path.Combine(projectFolder, fileName));
							var projectFolderFullPath = Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
							var newProjectFolder = (Path.GetDirectoryName(newProjectFilePath) ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
							if (!string.Equals(newProjectFolder, projectFolderFullPath, StringComparison.OrdinalIgnoreCase))
							{
								throw new Exception("Invalid project title '" + action.Title + "'");
							}
							_vegasUtils.CreatePredefinedTracksForTimeline(_vegas.Project);
							_vegas.Project.SaveProject(newProjectFilePath);
						}

					}
				}
				catch (Exception ex)
				{
					_logger.Error("Error in ChatEDT_ExecuteAction_CreateProject. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Inserts a dash and suffix before the extension, for example C:\dl\clip.mp4 with suffix
		/// Proxy becomes C:\dl\clip-Proxy.mp4.
		/// </summary>
		private static string AppendSuffixToFileName(string filePath, string suffix)
		{
			var directory = Path.GetDirectoryName(filePath);
			var filenameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
			var extension = Path.GetExtension(filePath);
			return Path.Combine(directory, filenameWithoutExtension + "-" + suffix + extension);
		}
		/// <summary>
		/// Imports an existing local file directly; otherwise treats FilePath as an absolute URL,
		/// derives a local target name in the download folder, places a placeholder, and starts a
		/// download for each entry in DownloadFiles.
		/// </summary>
		public async Task ImportClip(Belrinor.Hub.UI.ImportClipAction action)
		{
			string filePath = action.FilePath;
			_logger.Debug("Stock Content: PerformProjectAndTimelineActions");
			try
			{
				if (File.Exists(filePath))
				{
					await PerformMediaPoolActions_ImportLocalClip(action);
				}
				else
				{
					var mainFileLocalPath = string.Empty;
					Uri uri;
					// A FilePath that is neither an existing file nor an absolute URI is reported
					// to the UI as an import error and the import stops.
					if (Uri.TryCreate(action.FilePath, UriKind.Absolute, out uri))
					{
						try
						{
							// The local file name is built from the download folder and the path
							// part of the URL; if building it fails, the UI gets an error progress
							// report and nothing is placed.
							var filenameBuilder = new global::VegasUtilities.NextClipFilenameBuilder()
								.WithMediaFileFolderPath(_downloadFolder)
								.WithMediaFileSourcePath(uri.LocalPath);

							mainFileLocalPath = filenameBuilder.Build();
							_logger.Info($"ImportClip: importClipAction id '{action.Id}' to be downloaded to '{mainFileLocalPath}'");
						}
						catch (Exception ex)
						{
							_logger.Error("Error in ImportClip trying to generate clip name; Exception: " + ex.Message);
							var dummyTaskResult = _mainWindow.InvokeImportProgressCallback(action.Id, ImportProgress.Error, false);
							return;
						}
					}
					else
					{
						_logger.Error("Failure in generating URI for '" + action.FilePath + "'");
						var dummyTaskResult = _mainWindow.InvokeImportProgressCallback(action.Id, Belrinor.Hub.UI.ImportProgress.Error, false);
						return;
					}

						// The placeholder records its events in the map by content id, which later
						// lets ProcessDownloadItem replace them when a file arrives.
						await PerformMediaPoolActions_AddPlaceholderEvent(action, mainFileLocalPath);
					
					var mainFileLocalName = Path.GetFileName(mainFileLocalPath);
					// Pop empties the collection as it goes; each entry pairs a URL with a file
					// type, and entries whose URL is not absolute are skipped without a report.
					while (action.DownloadFiles.Count > 0)
					{
						var downloadFile = action.DownloadFiles.Pop();
						var url = downloadFile.Item1;
						var fileType = downloadFile.Item2;
						if (Uri.TryCreate(url, UriKind.Absolute, out uri))
						{
							var localPath = mainFileLocalPath;
							// Only the HiRes file keeps the main local name; other types get their
							// type name as suffix so several resolutions can sit side by side in
							// the download folder.
							if (fileType != "HiRes") // do this for all lower resolution files
							{
								localPath = AppendSuffixToFileName(mainFileLocalPath, fileType);
							}
							await ProcessDownloadItem(action, mainFileLocalName, uri, localPath, fileType);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error executing ChatEDT_ExecuteAction_ImportClip. Exception: " + ex.Message);
			}
			return;
		}
		/// <summary>
		/// Adds a text title event on the titles track at the recorded base plus StartPosition,
		/// lasting Duration milliseconds, using the Titles &amp; Text generator.
		/// </summary>
		public Task Title(Belrinor.Hub.UI.TitleAction action)
		{
			_logger.Debug("ChatEDT: ChatEDT_ExecuteAction_Title");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					using (new UndoBlock(_vegas.Project, "Add ChatEDT Title"))
					{
						// Both values are in milliseconds; for example a base of 2000 ms and
						// StartPosition 500 ms places the title at 2500 ms.
						var position = _cursorPosition + Timecode.FromMilliseconds(action.StartPosition);
						var duration = Timecode.FromMilliseconds(action.Duration);

						// Find the Titles & Text generator
						var generatorPlugIn = _vegas.Generators.FindChildByName("Titles & Text");
						if (generatorPlugIn == null)
						{
							throw new Exception("Text generator not found");
						}

						var videoTitleTrack = _vegasUtils.GetOrCreateVideoTrackOfType(_vegas.Project, TrackType.Titles);
						if (videoTitleTrack == null)
						{
							throw new Exception("Could not create/find track for title");
						}

						// Create a Media instance from the generator
						var media = new Media(generatorPlugIn);
						// Obtain the video stream by index
						var videoStream = media.GetVideoStreamByIndex(0);

						// A generator-backed media shows nothing until a take from its first video
						// stream is added to the event, which is why the take is added before
						// reading the effect.
						var videoEvent = videoTitleTrack.AddVideoEvent(position, duration);
						// add take to event (makes Effect visible)
						var take = videoEvent.AddTake(videoStream);
						// Get the VegasEffect for the new event
						var effect = videoEvent.ActiveTake.Media.Generator;

						var ofxEffect = effect.OFXEffect;
						// The generator's Text parameter holds rich text, so the plain title text
						// is converted to RTF below.
						var textChangeParameter = (OFXStringParameter)ofxEffect.FindParameterByName("Text");

						// Change the title's font
						using (RichTextBox box = new RichTextBox())
						using (var titleFont = new System.Drawing.Font("Times New Roman", 24, FontStyle.Bold))
						{
							// The RichTextBox serves only to produce RTF markup with the whole
							// text set to bold 24-point Times New Roman; it is disposed once the
							// markup is assigned.
							box.Text = action.TitleText;
							box.SelectAll();
							box.SelectionFont = titleFont;
							//Update the title rendering
							textChangeParameter.Value = box.Rtf;
						}
					}
				}
				catch (Exception ex)
				{
					_logger.Error("Error executing ChatEDT_ExecuteAction_Title. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		public async Task AddToProjectMedia(Belrinor.Hub.UI.AddToProjectMediaAction action)
		{
			try
			{
				await PerformMediaPoolActions_AddToProjectMedia(action);
			}
			catch (Exception ex)
			{
				_logger.Error("Error executing ChatEDT_ExecuteAction_AddToProjectMedia. Exception: " + ex.Message);
			}
			return;
		}

		private Task PerformMediaPoolActions_AddPlaceholderEvent(Belrinor.Hub.UI.ImportClipAction action, string destinationPath)
		{
			_logger.Debug("ChatEDT: PerformMediaPoolActions_AddPlaceholderEvent");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					using (new UndoBlock(_vegas.Project, "Add Placeholder Event"))
					{
						bool addToSelectedTrack = false;
						Timecode position = _cursorPosition + Timecode.FromMilliseconds(action.StartPosition);
						// Length falls back to the clip's own length when no positive proposed
						// length is given; for example ProposedDuration 0 and ClipDuration 8000
						// gives an 8-second placeholder.
						Timecode duration = Timecode.FromMilliseconds(action.ProposedDuration > 0 ? action.ProposedDuration : action.ClipDuration);
						bool addVideo = false;
						bool addAudio = false;
						bool isVideoOrStock = false;
						bool isAudio = false;
						// Video and stock video become video placeholders; audio, stock audio and
						// TTS audio become audio placeholders; any other type reaches the final
						// else and throws.
						if (action.Type == Belrinor.Hub.UI.ClipType.Video || action.Type == Belrinor.Hub.UI.ClipType.StockVideo)
						{
							isVideoOrStock = true;
							addVideo = true;
						}
						else if (action.Type == Belrinor.Hub.UI.ClipType.Audio || action.Type == Belrinor.Hub.UI.ClipType.StockAudio  || action.Type == Belrinor.Hub.UI.ClipType.TtsAudio )
						{
							isAudio = true;
							addAudio = true;
						}
						VideoEvent placeholderVideoEvent = null;
						AudioEvent placeholderAudioEvent = null;

						if (isVideoOrStock)
						{
							int videoTrackIndex = -1;
							if (addVideo)
							{
								VideoTrack videoTrack = null;
								if (addToSelectedTrack)
								{
									videoTrack = _vegasUtils.GetSelectedVideoTrack(_vegas.Project);
								}
								else
								{
									videoTrack = _vegasUtils.GetOrCreateVideoTrackOfType(_vegas.Project, TrackType.StockVideo);
								}
								videoTrackIndex = videoTrack.Index;
								placeholderVideoEvent = videoTrack.AddVideoEvent(position, duration);
								if (placeholderVideoEvent == null)
								{
									throw new Exception("creation of new video event failed.");
								}
								// Tagging the event with the content id lets FindPlaceholderEvents
								// recover it from the project if the map entry is missing.
								CustomDataContainer placeholderVideoEventCustomData = placeholderVideoEvent.CustomData;
								placeholderVideoEventCustomData.SetObject(_guidCustomDataContentId, action.ContentId);
								PlugInNode solidColor = _vegas.Generators.GetChildByName("Solid Color");
								if (solidColor == null)
								{
									throw new Exception("Solid Video Generator not found.");
								}
								// The Solid Color generator provides visible media for the
								// placeholder until the real file arrives.
								Media placeholderMedia = Media.CreateInstance(_vegas.Project, solidColor);
								// add take to event (makes Effect visible)
								Take placeholderVideoClipTake = placeholderVideoEvent.AddTake(placeholderMedia.GetVideoStreamByIndex(0));
								// The take name shows the user which file is still downloading.
								placeholderVideoClipTake.Name = "Downloading " + Path.GetFileName(destinationPath);
								if (placeholderVideoClipTake == null)
								{
									throw new Exception("creation of new video take failed.");
								}
							}
							if (addAudio)
							{
								AudioTrack audioTrack = null;
								if (addToSelectedTrack)
								{
									audioTrack = _vegasUtils.GetOrCreateAudioTrack(_vegas.Project, true);
								}
								else
								{
									audioTrack = _vegasUtils.GetOrCreateAudioTrackOfType(_vegas.Project, TrackType.AudioForStockVideo);
								}
								string fileName = Path.Combine(_downloadFolder, "silent.wav");
								if (!File.Exists(fileName))
								{
									CreateSilentAudioFile(fileName);
								}
								if (!File.Exists(fileName))
								{
									throw new Exception("Silent audio file not found");
								}
								Media placeholderMedia = new Media(fileName);
								placeholderAudioEvent = audioTrack.AddAudioEvent(position, duration);
								if (placeholderAudioEvent == null)
								{
									throw new Exception("create of new audio event failed.");
								}
								CustomDataContainer placeholderAudioEventCustomData = placeholderAudioEvent.CustomData;
								placeholderAudioEventCustomData.SetObject(_guidCustomDataContentId, action.ContentId);
								Take placeholderAudioClipTake = placeholderAudioEvent.AddTake(placeholderMedia.GetAudioStreamByIndex(0));
								placeholderAudioClipTake.Name = "Downloading " + Path.GetFileName(destinationPath);
							}
							if (addVideo && addAudio)
							{
								TrackEventGroup group = new TrackEventGroup();
								_vegas.Project.TrackEventGroups.Add(group);
								group.Add(placeholderVideoEvent);
								group.Add(placeholderAudioEvent);
							}
							string contentID = action.ContentId;
							DownloadInfo info = new DownloadInfo();
							info.placeholderVideoEvent = placeholderVideoEvent;
							info.placeholderAudioEvent = placeholderAudioEvent;
							// Stored by content id so the replacement step can reach these exact
							// events without scanning the project.
							_downloadInfo[contentID] = info;
						}
						else if (isAudio)
						{
							if (addAudio)
							{
								// TTS audio goes to its own track type; all other audio types go
								// to the stock audio track.
								TrackType trackType = TrackType.StockAudio;
								if (action.Type == Belrinor.Hub.UI.ClipType.TtsAudio)
								{
									trackType = TrackType.TTS;
								}
								AudioTrack audioTrack = null;
								if (addToSelectedTrack)
								{
									audioTrack = _vegasUtils.GetOrCreateAudioTrack(_vegas.Project, false);
								}
								else
								{
									audioTrack = _vegasUtils.GetOrCreateAudioTrackOfType(_vegas.Project, trackType);
								}
								// The silent file is written once into the download folder and
								// reused by later audio placeholders; the second existence check
								// turns a failed write into a logged error.
								string fileName = Path.Combine(_downloadFolder, "silent.wav");
								if (!File.Exists(fileName))
								{
									CreateSilentAudioFile(fileName);
								}
								if (!File.Exists(fileName))
								{
									throw new Exception("Silent audio file not found");
								}
								Media placeholderMedia = new Media(fileName);
								placeholderAudioEvent = audioTrack.AddAudioEvent(position, duration);
								if (placeholderAudioEvent == null)
								{
									throw new Exception("create of new audio event failed.");
								}
								CustomDataContainer placeholderAudioEventCustomData = placeholderAudioEvent.CustomData;
								placeholderAudioEventCustomData.SetObject(_guidCustomDataContentId, action.ContentId);
								Take placeholderAudioClipTake = placeholderAudioEvent.AddTake(placeholderMedia.GetAudioStreamByIndex(0));
								placeholderAudioClipTake.Name = "Downloading " + Path.GetFileName(destinationPath);
								string contentID = action.ContentId;
								DownloadInfo info = new DownloadInfo();
								info.placeholderAudioEvent = placeholderAudioEvent;
								_downloadInfo[contentID] = info;
							}
						}
						else
						{
							throw new Exception("unable to find valid stream in media");
						}
						_vegas.UpdateUI();
					}
				}
				catch (Exception ex)
				{
					// Errors in this method go to the application's event log rather than to the
					// logger.
					_vegas.LogEvent("Eror - exception: " + ex.ToString());
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Scans every event on every track for custom data matching the content id, filling the
		/// video or audio out parameter by track kind; for a grouped match the first event of its
		/// group fills the other kind. If several events match, the last one scanned wins.
		/// </summary>
		private bool FindPlaceholderEvents(Project project, string contentId, out VideoEvent placeholderVideoEvent, out AudioEvent placeholderAudioEvent)
		{
			placeholderVideoEvent = null;
			placeholderAudioEvent = null;
			bool group = false;
			foreach (Track track in project.Tracks)
			{
				foreach (TrackEvent currentEvent in track.Events)
				{
					CustomDataContainer customData = currentEvent.CustomData;
					string eventContentId = customData.GetObject(_guidCustomDataContentId) as string;
					// Events without a stored content id yield null here and so match only a null
					// content id.
					if (eventContentId == contentId)
					{
						// we found the event which was remembered for the content id
						if (track.IsVideo())
						{
							placeholderVideoEvent = currentEvent as VideoEvent;
						}
						else if (track.IsAudio())
						{
							placeholderAudioEvent = currentEvent as AudioEvent;
						}
						if (currentEvent.IsGrouped)
						{
							TrackEvent[] eventsInGroup = _vegasUtils.FindCorrespondingGroupedEvents(project, currentEvent);
							// For now we only support 1 event in a group; this is consistent with
							// current operation (add a placeholder to both tracks and replace content on both tracks and group for VO)
							if (eventsInGroup.Count() > 0)
							{
								if (track.IsVideo())
								{
									placeholderAudioEvent = eventsInGroup[0] as AudioEvent;
								}
								else if (track.IsAudio())
								{
									placeholderVideoEvent = eventsInGroup[0] as VideoEvent;
								}
							}
						}
					}
				}
			}
			return group;
		}
		/// <summary>
		/// Runs when a downloaded file is on disk: adds it to the media pool and moves its first
		/// video and audio streams into the placeholder events for the content id, replacing their
		/// takes.
		/// </summary>
		private Task PerformMediaPoolActions_ReplacePlaceholderEvent(Belrinor.Hub.UI.ImportClipAction action, string localMediaPath, string fileType)
		{
			_logger.Debug("ChatEDT: PerformMediaPoolActions_ReplacePlaceholderEvent");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					// A missing file skips the replacement but still refreshes the UI.
					if (File.Exists(localMediaPath))
					{
						using (new UndoBlock(_vegas.Project, "Replace Placeholder Event"))
						{

							Media newMedia = _vegas.Project.MediaPool.Find(localMediaPath);
							// Only media newly added to the pool replaces placeholders; if the
							// path is already in the pool, the replacement block is skipped
							// entirely.
							if (newMedia == null)
							{
								newMedia = _vegas.Project.MediaPool.AddMedia(localMediaPath);
								if (newMedia == null)
								{
									throw new Exception("add media failed.");
								}
								newMedia.Comment = action.ClipName;
								MediaStream addedMediaVideoStream = newMedia.GetVideoStreamByIndex(0);
								MediaStream addedMediaAudioStream = newMedia.GetAudioStreamByIndex(0);
								string contentID = action.ContentId;
								try
								{
									VideoEvent placeholderVideoEvent = null;
									AudioEvent placeholderAudioEvent = null;
									// Any file type can use the map entry, so a lower-resolution
									// file arriving first fills the placeholder and the HiRes file
									// later replaces it again.
									if (_downloadInfo.ContainsKey(contentID))
									{
										DownloadInfo info = _downloadInfo[contentID];
										if (info.placeholderVideoEvent != null)
										{
											placeholderVideoEvent = info.placeholderVideoEvent;
										}
										if (info.placeholderAudioEvent != null)
										{
											placeholderAudioEvent = info.placeholderAudioEvent;
										}
									}
									else if (fileType == "HiRes")
									{
										// Scanning the project is done only for the HiRes file, so
										// a lower-resolution file that finds no map entry leaves
										// the events unchanged.
										_logger.Warn("ChatEDT: no entry found for '" + contentID + "' in _downloadInfo, len=" + _downloadInfo.Count.ToString());
										// If for some reason our contentId was lost, recover it from the project
										FindPlaceholderEvents(_vegas.Project, action.ContentId, out placeholderVideoEvent, out placeholderAudioEvent);
									}
									if (placeholderVideoEvent != null)
									{
										CustomDataContainer placeholderVideoEventCustomData = placeholderVideoEvent.CustomData;
										string placeholderVideoEventContentID = placeholderVideoEventCustomData.GetObject(_guidCustomDataContentId) as string;
										// Clearing the takes first leaves the new media as the
										// event's only take.
										placeholderVideoEvent.Takes.Clear();
										placeholderVideoEvent.AddTake(addedMediaVideoStream);
									}
									if (placeholderAudioEvent != null)
									{
										CustomDataContainer placeholderAudioEventCustomData = placeholderAudioEvent.CustomData;
										string placeholderAudioEventContentId = placeholderAudioEventCustomData.GetObject(_guidCustomDataContentId) as string;
										placeholderAudioEvent.Takes.Clear();
										placeholderAudioEvent.AddTake(addedMediaAudioStream);
									}
									// The entry is dropped only after HiRes, so a lower-resolution
									// file that completes later finds no entry and does not
									// overwrite the HiRes media.
									if (fileType == "HiRes")
									{
										var result = _downloadInfo.TryRemove(contentID, out _); // don't bother looking at result. only hi-res files are recorded anyway
									}
								}
								catch (Exception ex)
								{
									_logger.Error("Inner Error in PerformMediaPoolActions_ReplacePlaceholderEvent. Exception: " + ex.Message);
								}
							}
							// Called after each replacement attempt, including when the media was
							// already in the pool.
							_vegas.Project.MediaPool.RemoveUnusedMedia();
						}
					}
					_vegas.UpdateUI();
				}
				catch (Exception ex)
				{
					_logger.Error("Error in PerformMediaPoolActions_ReplacePlaceholderEvent. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Places an existing local file at the recorded base plus StartPosition: video files go to
		/// the stock video track with their audio on the matching audio track and the two events
		/// grouped, and audio-only files go to a stock audio or TTS track.
		/// </summary>
		private Task PerformMediaPoolActions_ImportLocalClip(Belrinor.Hub.UI.ImportClipAction action)
		{
			_logger.Debug("PerformMediaPoolActions_ImportLocalClip: name='" + action.ClipName + "', path='" + action.FilePath);
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					string localMediaPath = action.FilePath;
					if (File.Exists(localMediaPath))
					{
						using (new UndoBlock(_vegas.Project, "Add Local Media"))
						{
							bool addToSelectedTrack = false;
							Timecode position = _cursorPosition + Timecode.FromMilliseconds(action.StartPosition);
							// Same length rule as placeholders: a positive ProposedDuration wins,
							// otherwise ClipDuration is used.
							Timecode duration = Timecode.FromMilliseconds(action.ProposedDuration > 0 ? action.ProposedDuration : action.ClipDuration);

							Media newMedia = _vegas.Project.MediaPool.Find(localMediaPath);
							// Media already in the pool is only warned about; the existing entry
							// is reused and still placed on the timeline.
							if (newMedia != null)
							{
								_logger.Warn($"Failed to add media {action.Id} as already present in mediapool");
							}
							else
							{
								newMedia = _vegas.Project.MediaPool.AddMedia(localMediaPath);
								if (newMedia == null)
								{
									_logger.Error("Failed to add media '" + action.FilePath + "' to mediapool");
									throw new Exception("add media failed.");
								}
							}
							newMedia.Comment = action.ClipName;
							MediaStream addedMediaVideoStream = newMedia.GetVideoStreamByIndex(0);
							MediaStream addedMediaAudioStream = newMedia.GetAudioStreamByIndex(0);
							bool addVideo = addedMediaVideoStream != null;
							// A file with both streams takes the video path, which also handles
							// its audio; the audio-only path runs only when there is no video
							// stream.
							bool addAudio = addedMediaVideoStream == null && addedMediaAudioStream != null;
							if (addVideo)
							{
								VideoEvent videoEvent = null;
								AudioEvent audioEvent = null;
								int videoTrackIndex = -1;
								if (addedMediaVideoStream != null)
								{
									var trackName = VegasUtils.LRZ("Content.VideoClip.Trackname");
									VideoTrack videoTrack = null;
									if (addToSelectedTrack)
									{
										videoTrack = _vegasUtils.GetSelectedVideoTrack(_vegas.Project);
									}
									else
									{
										videoTrack = _vegasUtils.GetOrCreateVideoTrackOfType(_vegas.Project, TrackType.StockVideo);
									}
									videoTrackIndex = videoTrack.Index;
									videoEvent = _vegasUtils.AddVideoEvent(videoTrack, position, duration, action.ClipName);
									if (videoEvent == null)
									{
										_logger.Error($"Failed to create video event for media '{action.ClipName}' being added to track {videoTrackIndex} at position {position} and with length {duration}");
										throw new Exception("creation of new video event failed.");
									}
									// add take to event (makes source media visible)
									Take stockVideoClipTake = videoEvent.AddTake(addedMediaVideoStream, true, action.ClipName);
									if (stockVideoClipTake == null)
									{
										_logger.Error("Failed to create take for video event for '" + action.ClipName + "'");
										throw new Exception("creation of new video take failed.");
									}
									_logger.Info($"Created video event for media '{action.ClipName}' to track {videoTrackIndex} at position {position} and with length {duration}");
								}
								if (addedMediaAudioStream != null)
								{
									AudioTrack audioTrack = null;
									if (addToSelectedTrack)
									{
										audioTrack = _vegasUtils.GetOrCreateAudioTrack(_vegas.Project, true);
									}
									else
									{
										audioTrack = _vegasUtils.GetOrCreateAudioTrackOfType(_vegas.Project, TrackType.AudioForStockVideo);
									}
									audioEvent = _vegasUtils.AddAudioEvent(audioTrack, position, duration, action.ClipName);
									if (audioEvent == null)
									{
										_logger.Error($"Failed to create audio event for media '{action.ClipName}' being added to track {audioTrack.Index} at position {position} and with length {duration}");
										throw new Exception("create of new audio event failed.");
									}
									// add take to event (makes source media visible)
									Take placeholderAudioClipTake = audioEvent.AddTake(addedMediaAudioStream, true, action.ClipName);
									if (placeholderAudioClipTake == null)
									{
										_logger.Error("Failed to create take for audio event for '" + action.ClipName + "'");
										throw new Exception("create of new audio take failed.");
									}
									_logger.Info($"Created associated audio event for media '{action.ClipName}' to track {videoTrackIndex} at position {position} and with length {duration}");
								}

								// Grouping keeps the video and its audio together when the user
								// moves or trims either one.
								if (addedMediaVideoStream != null && addedMediaAudioStream != null)
								{
									TrackEventGroup group = new TrackEventGroup();
									_vegas.Project.TrackEventGroups.Add(group);
									group.Add(videoEvent);
									group.Add(audioEvent);
								}
							}
							else if (addAudio)
							{
								if (addedMediaAudioStream != null)
								{
									TrackType trackType = TrackType.StockAudio;
									// TTS clips are kept on their own track type and additionally
									// store their clip name in the event's custom data.
									if (action.Type == Belrinor.Hub.UI.ClipType.TtsAudio)
									{
										trackType = TrackType.TTS;
									}
									AudioTrack audioTrack = null;
									AudioEvent audioEvent = null;
									if (addToSelectedTrack)
									{
										audioTrack = _vegasUtils.GetOrCreateAudioTrack(_vegas.Project, false);
									}
									else
									{
										audioTrack = _vegasUtils.GetOrCreateAudioTrackOfType(_vegas.Project, trackType);
									}
									audioEvent = _vegasUtils.AddAudioEvent(audioTrack, position, duration, action.ClipName);
									if (audioEvent == null)
									{
										_logger.Error($"Failed to create audio event for media '{action.ClipName}' being added to track {audioTrack.Index} at position {position} and with length {duration}");
										throw new Exception("create of new audio event failed.");
									}
									// add take to event(makes source media visible)
									Take placeholderAudioClipTake = audioEvent.AddTake(addedMediaAudioStream, true, action.ClipName);
									if (placeholderAudioClipTake == null)
									{
										_logger.Error("Failed to create take for audio event for '" + action.ClipName + "'");
										throw new Exception("create of new audio take failed.");
									}
									if (trackType == TrackType.TTS)
									{
										CustomDataContainer placeholderAudioEventCustomData = audioEvent.CustomData;
										placeholderAudioEventCustomData.SetObject(_guidCustomDataTTSText, action.ClipName);
									}
									_logger.Info($"Created audio event for media '{action.ClipName}' to track {audioTrack.Index} at position {position} and with length {duration}");
								}
							}
							else
							{
								throw new Exception("unable to find valid stream in media");
							}
							_vegas.UpdateUI();
						}
					}
					else
					{
						// A missing file is logged and nothing is placed or reported to the UI.
						_logger.Error($"Failed to add media {action.FilePath} as it is not present on file system");
					}
				}
				catch (Exception ex)
				{
					_logger.Error("Error in PerformMediaPoolActions_ImportLocalClip. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Adds a local file to the project's media pool without creating any timeline event; a
		/// missing file is skipped without a log entry.
		/// </summary>
		private Task PerformMediaPoolActions_AddToProjectMedia(Belrinor.Hub.UI.AddToProjectMediaAction action)
		{
			_logger.Debug("ChatEDT: PerformMediaPoolActions_AddToProjectMedia");
			_mainWindow.GetDispatcher().InvokeAsync(() =>
			{
				try
				{
					if (File.Exists(action.FilePath))
					{
						using (new UndoBlock(_vegas.Project, "ChatEDT Import Clip"))
						{
							Media media = _vegas.Project.MediaPool.Find(action.FilePath);
							if (media != null)
							{
								_logger.Warn("Failed to add media " + action.FilePath + " as already present in mediapool");
							}
							else
							{
								media = _vegas.Project.MediaPool.AddMedia(action.FilePath);
								if (media == null)
								{
									_logger.Error("Failed to add media '" + action.FilePath + "' to mediapool");
									throw new Exception("add media failed.");
								}
								// Pool entries added here get an empty comment, unlike imported
								// clips, which store the clip name.
								media.Comment = "";
							}
						}
					}
				}
				catch (Exception ex)
				{
					_logger.Error("Error in PerformMediaPoolActions_AddToProjectMedia. Exception: " + ex.Message);
				}
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Starts one download and returns at once, so the returned task does not track the
		/// transfer; completion is handled by the event handler, which reports to the UI and
		/// triggers the placeholder replacement.
		/// </summary>
		private Task ProcessDownloadItem(Belrinor.Hub.UI.ImportClipAction action, string mainFileName, Uri downloadUri, string destinationPath, string fileType)
		{
			// Each file gets its own client because the completion handler disposes it.
			WebClient webClient = new WebClient();
			int lastReportedProgress = 0;
			webClient.DownloadFileCompleted += async (sender, e) =>
			{
				// Disposing first happens before every outcome, error, cancellation or success.
				webClient.Dispose();
				// Handle download completed
				if (e.Error != null)
				{
					_logger.Error("Download error for file: " + destinationPath + " of type '" + fileType + "'; error = '" + e.Error.ToString() + "'");
					await _mainWindow.InvokeImportProgressCallback(action.Id, ImportProgress.Error, false);
				}
				else if (e.Cancelled)
				{
					_logger.Info("Download was cancelled.");
					await _mainWindow.InvokeImportProgressCallback(action.Id, ImportProgress.Error, false);
				}
				else
				{
					_logger.Info("File downloaded successfully to " + destinationPath);
					// Only the HiRes file sends the Done report; lower-resolution files replace
					// placeholders silently.
					if (fileType == "HiRes")
					{
						// only send progress for hi-res level (this is what triggers the need for the user to confirm with "OK")
						await _mainWindow.InvokeImportProgressCallback(action.Id, ImportProgress.Done, false);
					}
					await PerformMediaPoolActions_ReplacePlaceholderEvent(action, destinationPath, fileType);
				}
			};

			webClient.DownloadProgressChanged += (sender, e) =>
			{
				// The counter is local to this call, so progress is tracked separately for each
				// download.
				int lastProgress = Interlocked.CompareExchange(ref lastReportedProgress, 0, 0); // Atomic read of the last reported progress

				// Only rising percentages are logged, and only exact multiples of ten, so 37 then
				// 40 logs 40, while a jump from 38 to 41 logs nothing for that decade.
				if (e.ProgressPercentage > lastReportedProgress)
				{
					// Atomic exchange to update the last reported progress
					Interlocked.Exchange(ref lastReportedProgress, e.ProgressPercentage);

					// Log the progress every 10%
					if (e.ProgressPercentage % 10 == 0)
					{
						_logger.Debug($"Download progress: {e.ProgressPercentage}%");
					}
				}
			};
			// Runs the transfer in the background and raises the handlers above as it progresses
			// and finishes.
			webClient.DownloadFileAsync(downloadUri, destinationPath);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Writes a stereo 16-bit 44.1 kHz PCM WAV file holding two minutes of silence, overwriting
		/// any existing file; write errors propagate to the caller.
		/// </summary>
		public bool CreateSilentAudioFile(string silentAudioFilePath)
		{
			// Parameters for the audio file
			var sampleRate = 44100; // Hz
			var bitsPerSample = (short)16;
			var channels = (short)2; // Stereo
			int durationInSeconds = 120; // Silence duration in seconds

			// Calculate sizes
			var numSamples = sampleRate * durationInSeconds;
			// Two channels of 16 bits give 4 bytes per frame, so the byte rate is 176,400 per
			// second and the block alignment is 4.
			var byteRate = sampleRate * channels * bitsPerSample / 8;
			var blockAlign = (short)(channels * bitsPerSample / 8);

			// Create and write to the file
			using (var fileStream = new FileStream(silentAudioFilePath, FileMode.Create))
			{
				using (var writer = new BinaryWriter(fileStream))
				{
					// Write the WAV header
					writer.Write("RIFF".ToCharArray());
					// Data size is 5,292,000 frames times 4 bytes, 21,168,000; the RIFF size adds
					// the 36 header bytes after this field, giving 21,168,036.
					writer.Write(36 + (numSamples * blockAlign)); // ChunkSize
					writer.Write("WAVE".ToCharArray());
					writer.Write("fmt ".ToCharArray());
					writer.Write(16); // Subchunk1Size
					writer.Write((short)1); // AudioFormat (1 for PCM)
					writer.Write(channels);
					writer.Write(sampleRate);
					writer.Write(byteRate);
					writer.Write(blockAlign);
					writer.Write(bitsPerSample);
					writer.Write("data".ToCharArray());
					writer.Write(numSamples * blockAlign); // Subchunk2Size

					// Write the samples (silence)
					for (int i = 0; i < numSamples * channels; i++)
					{
						// The loop writes frames times channels, 10,584,000 zero shorts, exactly
						// the 21,168,000 data bytes declared above.
						writer.Write((short)0); // Silence is a value of 0
					}
				}
			}

			return true;
		}
	}
}
