using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.Data
{
	[Serializable]
	public class AudioSnippet : IComparable
	{
		private long id;
		private DateTime startTime;
		private DateTime endTime;
		private string fileName;
		private int[] thumbnail;
		private bool isCached;
		private bool notDownloaded;

		public long Id { get { return id; } set { id = value; } }
		public DateTime StartTime { get { return startTime; } set { startTime = value; } }
		public DateTime EndTime { get { return endTime; } set { endTime = value; } }
		public TimeSpan Duration { get { return EndTime.Subtract(StartTime); } }
		public string FileName { get { return fileName; } set { fileName = value; } }
		/// <summary>
		/// Returns the audio snippet sample wave values. Each value has a range from -100 to 100.
		/// </summary>
		public int[] Thumbnail { get { return thumbnail; } set { thumbnail = value; } }
		public bool ThumbnailNeedsUpdate { get; set; }
		public int BitsPerSample { get; set; }
		public int SampleRate { get; set; }

		/// <summary>
		/// Whether the audio snippet has been cached to a local file.
		/// </summary>
		public bool IsCached { get { return isCached; } set { isCached = value; } }
		/// <summary>
		/// Whether the audio snippet has not been downloaded.
		/// </summary>
		public bool NotDownloaded { get { return notDownloaded; } set { notDownloaded = value; } }
		/// <summary>
		/// Whether the audio snippet has been downloaded.
		/// </summary>
		public bool IsDownloaded { get { return !NotDownloaded; } }
		public bool NotAvailable { get; set; }
		/// <summary>
		/// Default constructor.
		/// </summary>
		public AudioSnippet() { }

		public override string ToString()
		{
			return startTime.ToLongTimeString() + " - " + endTime.ToLongTimeString();
		}
		/// <summary>
		/// When either file name is null only the times are compared, so a snippet without a file
		/// equals any snippet with the same times.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is AudioSnippet))
				return false;

			if (fileName == null || ((AudioSnippet)obj).fileName == null)
				return startTime.Equals(((AudioSnippet)obj).startTime) && endTime.Equals(((AudioSnippet)obj).endTime);
			return startTime.Equals(((AudioSnippet)obj).startTime) && endTime.Equals(((AudioSnippet)obj).endTime) && fileName.Equals(((AudioSnippet)obj).fileName);
		}
		/// <summary>
		/// OR-combines the time hashes; an equal snippet without a file name may give a different
		/// hash than one with it.
		/// </summary>
		public override int GetHashCode()
		{
			if (fileName == null)
				return startTime.GetHashCode() | endTime.GetHashCode();
			return startTime.GetHashCode() | endTime.GetHashCode() | fileName.GetHashCode();
		}

		public void CreateFakeThumbnail(int samplesPerPixel)
		{
			// Create a fake maximum sample signal to show while graph is being created
			int count = (int)endTime.Subtract(startTime).TotalSeconds / samplesPerPixel;
			thumbnail = new int[count];
			for (int i = 0; i < count; i++)
				thumbnail[i] = (int)(100 * AudioTools.Window(WindowType.Cosine, i, count));
		}
		/// <summary>
		/// Compares the start times of the audio snippet, for sorting.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj is AudioSnippet)
				return startTime.CompareTo(((AudioSnippet)obj).startTime);

			throw new InvalidOperationException("Must compare with an AudioSnippet");
		}

		/// <summary>
		/// This method joins a collection of <see cref="AudioSnippet"/>s in chronological order into a single wav file.
		/// The corresponding cached wav files are used as source.
		/// </summary>
		/// <param name="snippets">The audio snippets collection.</param>
		/// <param name="files">A dictionary containing the cached snippets files. The key is the audio snippet and the value the file path.</param>
		/// <param name="earliest">Time of the start of the first snippet.</param>
		/// <param name="latest">Time of the end of the last snippet.</param>
		public static string JoinAudioSnippets(IList<AudioSnippet> snippets, IDictionary<AudioSnippet, string> files, out DateTime earliest, out DateTime latest)
		{
			// Create a list ordered by time
			List<AudioSnippet> orderedList = new List<AudioSnippet>(snippets);
			orderedList.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));

			string newFile = Path.GetTempPath() + @"CurrentEvent.wav";
			// Throws when the list is empty. Every snippet needs an entry in files.
			earliest = orderedList[0].StartTime;
			latest = orderedList[0].EndTime;
			// The output takes its format from this file only; every snippet is assumed to share
			// that format.
			GFWaveStream tempWave1 = GFWaveStream.OpenRead(files[snippets[0]]);
			WaveStream.FormatChunk format = tempWave1.FMTChunk;
			tempWave1.Dispose();

			// Iterate through the snippets, furthest away from current time to closest, for fast seeking
			// merge files into one file
			long current = 0;
			byte[] buffer = new byte[1 * 1024 * 1024]; // Audio chunks not larger than 1MB
			GFWaveStream newWave = new GFWaveStream();
			newWave.AllowCheckBackupHeaders = false;
			newWave.Open(File.Open(newFile, FileMode.Create));
			newWave.FMTChunk = format;
			newWave.Flush();

			foreach (AudioSnippet snippet in orderedList)
			{
				GFWaveStream ws = GFWaveStream.OpenRead(files[snippet]);
				// A silent gap since the previous end becomes skipped bytes; for example 0.5 s at
				// 8000 Hz with 2 bytes per sample gives 8000 bytes. Overlaps give a negative
				// value, which is ignored.
				int extra = (int)(snippet.StartTime.Subtract(latest).TotalSeconds * ws.SampleRate * ws.BytesPerSample);
				if (extra > 0)
				{
					extra -= extra % ws.BytesPerSample;
					current += extra;
					// Grows the file first so the seek lands inside it.
					newWave.SetLength(current);
					newWave.Seek(extra, SeekOrigin.Current);
				}
				int count = ws.Read(buffer, 0, buffer.Length);
				while (count > 0)
				{
					newWave.Write(buffer, 0, count);
					count = ws.Read(buffer, 0, buffer.Length);
				}
				current += ws.Length;
				ws.Dispose();
				newWave.SetLength(current);
				newWave.Flush();
				latest = snippet.EndTime;
			}
			newWave.SetLength(current);
			newWave.Flush();
			newWave.Dispose();

			return newFile;
		}
	}
}
