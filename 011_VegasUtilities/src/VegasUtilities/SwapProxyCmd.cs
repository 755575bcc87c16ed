/*
 * Replaces project media with same-named files from a folder the user picks, all inside one undo
 * step. The constructor loads the last-used folder, shows the folder dialog and indexes the pool
 * by file name without extension. For each file with a listed extension, it finds the file in the
 * pool or adds it. It then replaces the matching pool media with it and tags it with the replaced
 * key string. A file added during this run that matches nothing is removed again. A result dialog
 * lists the swaps, and the folder is saved only when the user does not cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CalsaVel.Vegas;
using System.Collections.Specialized;

namespace VegasUtilities
{
	public class SwapProxyCmd
	{
		Vegas m_Vegas;
		Project proj;
		public SwapProxyCmd(Vegas myVegas)
		{
			m_Vegas = myVegas;
			proj = m_Vegas.Project;
			MediaPool pool = m_Vegas.Project.MediaPool;
			LoadSettings();
			using (UndoBlock undo = new UndoBlock(proj, LRZ("SwapProxy.title")))
			{
				// This fixed identifier is the custom-data key under which each replacing media
				// stores the key string of the media it replaced.
				Guid ProxySwap = new Guid(0x19B1DB9B, 0xD95A, 0x4DE7, 0x94, 0xAD, 0xC6, 0xD4, 0xF7, 0x6F, 0x40, 0x39);
				string sPath = m_folderSetting.Value;
				int nCount = 0;

				List<string> ImportExtensions = new List<string>(new string[]{ ".mp4", ".mpg", ".mpeg", ".mxf", ".wmv", ".avi", ".mov", ".m2t", ".m2ts", ".mts" });

				sPath = ShowFolderBrowseDialog(LRZ("SwapProxy.description"), sPath);


				if (sPath != null)
				{
					m_folderSetting.Value = sPath;

					List<String> FilesUpdated = new List<String>();
					List<String> FilesUpdatedDetailed = new List<string>();

					List<String> FilesInPath = new List<String>(Directory.GetFiles(sPath));
					Dictionary<string, Media> missingMediaDictionary = new Dictionary<string, Media>();

					foreach (Media media in pool)
					{
						// The map is keyed by file name without extension, so when two pool items
						// share a base name, such as clip01.mxf and clip01.mov, only the later one
						// can be replaced.
						missingMediaDictionary[Path.GetFileNameWithoutExtension(media.KeyString)] = media;
							
					}

					foreach (String FilePath in FilesInPath)
					{
						// The extension is compared without regard to case, so "A.MP4" is
						// accepted.
						if (ImportExtensions.FindIndex(x => x.Equals(Path.GetExtension(FilePath), StringComparison.OrdinalIgnoreCase)) != -1)
						{
							bool bMediaAdded = false;

							Media mediaFrom = pool.Find(FilePath); // check if already in project
							if (mediaFrom == null)
							{
								mediaFrom = pool.AddMedia(FilePath); // add to project
								bMediaAdded = true;
							}

							Media mediaTo = null;
							// The match is by base name; for example, pool media "clip01.mxf" is
							// replaced by folder file "clip01.mp4". A file already in the pool
							// finds itself here, and the inequality check keeps it from replacing
							// itself.
							if (missingMediaDictionary.TryGetValue(Path.GetFileNameWithoutExtension(mediaFrom.KeyString), out mediaTo) && mediaTo != mediaFrom)
							{ 
								FilesUpdated.Add(mediaTo.KeyString);
								FilesUpdatedDetailed.Add(mediaFrom.KeyString);

								string replacedMediaKeystring = mediaTo.KeyString;
								mediaTo.ReplaceWith(mediaFrom);
								
								mediaFrom.CustomData.SetObject(ProxySwap, replacedMediaKeystring);
								nCount++;
								// Removing the entry stops a second folder file with the same base
								// name from replacing that media again.
								missingMediaDictionary.Remove(Path.GetFileNameWithoutExtension(mediaFrom.KeyString));
								m_Vegas.UpdateUI();
							}
							else if (bMediaAdded)
							{
								// Only media that this run added is removed, so media that was
								// already in the project stays.
								pool.Remove(FilePath);
								m_Vegas.UpdateUI();
							}
						}
					}

					m_Vegas.UpdateUI();
					SwapProxiesResult myResult = new SwapProxiesResult(nCount, FilesUpdated, FilesUpdatedDetailed);
					myResult.StartPosition = FormStartPosition.CenterScreen;
					myResult.ShowDialog();
					myResult.Dispose();
					SaveSettings();
				}
			}
		}

		private string ShowFolderBrowseDialog(string title, string path)
		{
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			dlg.Description = title;
			dlg.ShowNewFolderButton = false;
			// With an empty stored path, the dialog keeps its default starting folder.
			if (path.Length > 0)
				dlg.SelectedPath = path;

			// A null return tells the caller that the dialog was cancelled.
			String sPath = null;

			if (DialogResult.OK == FolderBrowserLauncher.ShowFolderBrowser(dlg, null))
			{
				sPath = dlg.SelectedPath;
			}

			return sPath;
		}
		static public string LRZ(string id)
		{
			return Vegas.LRZ(string.Format("{0}.{1}", "VegasUtilities", id), null);
		}

		private void LoadSettings()
		{
			bool selfContained = false;
			string appDataPath;
			if (m_Vegas != null)
			{
				string settingsFile;
				Vegas.COM.GetSettingsPath(SettingsPathID.PrefsSettingsPath, out settingsFile);
				// When the host reports no settings path, the stored file is not loaded and the
				// folder setting keeps its default.
				selfContained = String.IsNullOrEmpty(settingsFile);
				appDataPath = m_Vegas.GetApplicationDataPath(Environment.SpecialFolder.LocalApplicationData);
			}
			else
			{
				appDataPath = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			}

			m_settings.SettingsFile = Path.Combine(appDataPath, "ProxySwap.settings");

			if (!selfContained)
			{
				try
				{
					m_settings.Load();
				}
				catch (Exception)
				{
				}
			}

			m_settings.GetSetting(m_folderSetting);
		}

		private void SaveSettings()
		{
			m_settings.SetSetting(m_folderSetting);

			try
			{
				m_settings.Save();

				if (m_Vegas != null)
				{
					// Registering the saved file's path makes the next LoadSettings see a
					// non-empty path and load the stored folder.
					Vegas.COM.SetSettingsPath(CalsaVel.Vegas.SettingsPathID.PrefsSettingsPath, m_settings.SettingsFile);
				}
			}
			catch (Exception)
			{
			}
		}

		private XmlSettings m_settings = new XmlSettings();
		/// <summary>
		/// Its default is an empty string, so on the first run the dialog opens with no preselected
		/// folder.
		/// </summary>
		private StringSetting m_folderSetting = new StringSetting("Folders", "");
		static StringCollection log = new StringCollection();
	}
}
