/*
 * Maps a file extension to audio, video or None through a fixed lookup table, for callers that
 * need to know what kind of media a file holds.
 */
using System.Collections.Generic;

namespace VegasUtilities
{
	public static class StockContentMapper
	{
		public enum eMediaType
		{
			 None,
			 Audio,
			 Video
		}

		/// <summary>
		/// Keys are matched with the default case-sensitive comparer, so ".MP4" is not found and is
		/// treated as None.
		/// </summary>
		private static Dictionary<string, eMediaType> typeMapper = new Dictionary<string, eMediaType>
										{
											{ ".wav",  eMediaType.Audio },
											{ ".mp3",  eMediaType.Audio },
											{ ".m4a",  eMediaType.Audio },
											{ ".wma",  eMediaType.Audio },
											{ ".flac", eMediaType.Audio },
											{ ".ogg",  eMediaType.Audio },
											{ ".opus", eMediaType.Audio },
											{ ".webm", eMediaType.Audio },
											{ ".aac",  eMediaType.Audio },
											{ ".ac3",  eMediaType.Audio },
											{ ".eac3", eMediaType.Audio },
											{ ".mp4",  eMediaType.Video },
											{ ".mov",  eMediaType.Video },
											{ ".avi",  eMediaType.Video },
											{ ".wmv",  eMediaType.Video },
											{ ".m4v",  eMediaType.Video },
											{ ".mkv",  eMediaType.Video },
											{ ".jpg",  eMediaType.Video },
                                        };

		public static eMediaType GetMediaType(string extension)
		{
			// An extension that is not listed, including an empty one, gives None; a null
			// extension makes TryGetValue throw ArgumentNullException.
			if (typeMapper.TryGetValue(extension, out eMediaType mediaType))
			{
				return mediaType;
			}

			return eMediaType.None;
		}
	}
}
