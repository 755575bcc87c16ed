using System;
using System.IO;

namespace VegasUtilities
{
	public class NextClipFilenameBuilder
	{
		public NextClipFilenameBuilder WithMediaFileSourcePath(string sourcePath)
		{
			if (!IsValidFilePath(sourcePath))
			{
				throw new ArgumentException("Media file source path is not valid");
			}

			var extension = Path.GetExtension(sourcePath);
			mediaType = StockContentMapper.GetMediaType(extension);

			this.sourcePath = sourcePath;

			return this;
		}

		public NextClipFilenameBuilder WithMediaFileFolderPath(string folderPath)
		{
			if (string.IsNullOrEmpty(folderPath))
			{
				throw new ArgumentException("Media file folder path is not valid");
			}

			this.folderPath = folderPath;

			return this;
		}

		public NextClipFilenameBuilder WithClipName(string clipName)
		{
			if (string.IsNullOrEmpty(clipName))
			{
				throw new ArgumentException("Clip name is not valid");
			}

			this.clipName = clipName;

			return this;
		}

		public string Build()
		{
			if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(folderPath) || mediaType == StockContentMapper.eMediaType.None)
			{
				throw new ArgumentException("Invalid or missing path elements");
			}

			if (string.IsNullOrEmpty(clipName))
			{
				clipName = mediaType == StockContentMapper.eMediaType.Audio ? "AudioClip" : "VideoClip";
			}

			// Get today's date in the format yyyyMMdd for the basic clip name
			DateTime now = DateTime.Now;
			string dateBaseClipName = string.Format("{0}{1:0#}{2:0#}", now.Year, now.Month, now.Day);

			// Get the file exension of the source path to use in the next clip name
			string extension = Path.GetExtension(sourcePath);

			// default filename
			string nextClipFilename = string.Empty;

			// iterate to find the next available file based on the clip name, date stamp and iterations
			for (int i = 1; i < 99999; i++)
			{
				nextClipFilename = Path.Combine(folderPath, string.Format("{0}{1}-{2}{3}", clipName,  dateBaseClipName, i, extension));
				
				if (!File.Exists(nextClipFilename))
				{
					break;
				}
			}
						
			return nextClipFilename;
		}

		private bool IsValidFilePath(string path)
		{
			return !String.IsNullOrEmpty(path) && Path.IsPathRooted(path) && Path.HasExtension(path);
		}

		private string sourcePath = string.Empty;
		private string folderPath = string.Empty;
		private string clipName = string.Empty;
		StockContentMapper.eMediaType mediaType;
	}
}
