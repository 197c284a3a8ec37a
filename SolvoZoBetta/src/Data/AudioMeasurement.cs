using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.Serialization;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// Audio recording of a measured interval, which points to a wave file and can hold the file
	/// data in memory until it is written out.
	/// </summary>
	[Serializable]
	[DataContractAttribute(Namespace = "")]
	public class AudioMeasurement : Measurement
	{
		/// <remarks>
		/// NOTE: The JSON Serializer should ignore the data parameter if set.
		///       The data is only used temporarily when uploading.
		/// </remarks>
		private DateTime start;
		private DateTime end;
		private string fileName;
		private byte[] data;

		private AudioMeasurement()
		{
			TypeName = "Audio";
		}
		public AudioMeasurement(DateTime start, DateTime end, string fileName)
			: this()
		{
			Contract.Requires<ArgumentNullException>(fileName != null);
			Contract.Requires<ArgumentException>(fileName != "");

			this.start = start;
			this.end = end;
			this.fileName = fileName;
		}

		[DataMember]
		public DateTime StartTime { get { return start; } private set { } }
		[DataMember]
		public DateTime EndTime { get { return end; } private set { } }
		[DataMember]
		public string WaveFileName { get { return fileName; } private set { } }

		public bool HasDataInMemory { get { return data != null; } }

		/// <summary>
		/// Returns the wave file data for archiving.
		/// If the wave file was not saved to disk it assumes that the data is still in memory.
		/// If the wave file was ready saved, it reads and returns the data from the file.
		/// </summary>
		/// <returns>A byte array containing the wave file data</returns>
		public byte[] GetWaveFileData()
		{
			// Data held in memory wins over the file on disk.
			if (HasDataInMemory)
			{
				return data;
			}
			return File.ReadAllBytes(WaveFileName);
		}

		public void DeleteWaveFile()
		{
			// While the data is still only in memory there is no file to delete.
			if (HasDataInMemory)
				return; // Only if the data is not kepts temporary in memory

			try
			{
				File.Delete(WaveFileName);
			}
			catch (ArgumentException) { }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// Sets the audio file name.
		/// </summary>
		/// <param name="fileName">The file name.</param>
		public void SetWaveFileName(string fileName)
		{
			Contract.Requires<ArgumentNullException>(fileName != null);
			Contract.Requires<ArgumentException>(fileName != "");

			this.fileName = fileName;
		}
		/// <summary>
		/// Sets the wave file data, without storing it to file. The wave file data is only used temporarily to be stored to file.
		/// </summary>
		/// <param name="data">Wave file data in a byte array.</param>
		public void SetWaveFileData(byte[] data)
		{
			Contract.Requires<ArgumentNullException>(data != null);
			Contract.Requires<ArgumentException>(data.Length != 0);

			this.data = data;
		}

		public override string ToString()
		{
			return TypeName + " " + MeasurementID.ToString() + " " + StartTime.ToString() + " - " + EndTime.ToString();
		}
	}
}
