// The CR203 logger's protocol over the USBXpress link (the SiUSBXp base class).
// Each exchange is one request, written with DeviceWrite, and one reply, read with DeviceRead
// (in pieces of at most 4096 bytes). A reply begins with its request's command byte. Numbers are
// little-endian.
//   'C'            read the configuration  -> 'C' + record
//   'W' + record   write the configuration -> 'W'
//                  The logger keeps its own serial number and unread flag. Going from Stopped to
//                  Normal or DelayStart begins a new recording: the stored levels are dropped.
//   'D'            read the stored levels  -> 'D' + count (uint32) + count levels (float32, dB,
//                  oldest first). The logger then clears its unread flag.
// The record (388 bytes):
//   state (byte: 0 Normal, 1 DelayStart, 2 Stopped), unread data (byte: 0 or 1),
//   seconds between levels (uint16), seconds from the write to the first level (int32; 1 is at
//   once), start time (int64, Unix seconds), trigger level (float32, dB),
//   then texts in UTF-8, padded with NUL: serial number (16), name (32), location (64), notes (256).
// A logger in DelayStart turns Normal by itself once its start time has come.
using System;
using System.IO;
using System.Text;

namespace SolvoZo.SoundSign
{
	class CR203 : SiUSBXp
	{
		public enum LoggerState : byte
		{
			Normal,
			DelayStart,
			Stopped
		}

		private const int RECORD_SIZE = 388;

		public LoggerState State { get; set; }
		public bool UnreadData { get; private set; }
		/// <summary>
		/// Seconds between two levels.
		/// </summary>
		public int SampleRate { get; set; }
		/// <summary>
		/// Seconds from writing the configuration to the first level; 1 means at once.
		/// </summary>
		public int StartTimeOffset { get; set; }
		public DateTime StartTime { get; set; }
		public float TriggerLevel { get; set; }
		public string SerialNumber { get; private set; }
		public string Name { get; set; }
		public string Location { get; set; }
		public string Notes { get; set; }

		public void ReadConfiguration()
		{
			BinaryReader reader = Exchange('C', new byte[0], RECORD_SIZE);
			State = (LoggerState)reader.ReadByte();
			UnreadData = reader.ReadByte() != 0;
			SampleRate = reader.ReadUInt16();
			StartTimeOffset = reader.ReadInt32();
			StartTime = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64()).LocalDateTime;
			TriggerLevel = reader.ReadSingle();
			SerialNumber = ReadText(reader, 16);
			Name = ReadText(reader, 32);
			Location = ReadText(reader, 64);
			Notes = ReadText(reader, 256);
		}

		public void WriteConfiguration()
		{
			MemoryStream record = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(record);
			writer.Write((byte)State);
			writer.Write(UnreadData);
			writer.Write((ushort)SampleRate);
			writer.Write(StartTimeOffset);
			writer.Write(new DateTimeOffset(StartTime).ToUnixTimeSeconds());
			writer.Write(TriggerLevel);
			WriteText(writer, SerialNumber, 16);
			WriteText(writer, Name, 32);
			WriteText(writer, Location, 64);
			WriteText(writer, Notes, 256);
			Exchange('W', record.ToArray(), 0);
		}

		public float[] ReadData()
		{
			float[] levels = new float[Exchange('D', new byte[0], 4).ReadUInt32()];
			BinaryReader reader = new BinaryReader(new MemoryStream(Receive(levels.Length * 4)));
			for (int i = 0; i < levels.Length; i++)
			{
				levels[i] = reader.ReadSingle();
			}
			return levels;
		}

		/// <summary>
		/// Sends a request and returns a reader over the first <paramref name="length"/> bytes of
		/// its reply after the command byte.
		/// </summary>
		private BinaryReader Exchange(char command, byte[] payload, int length)
		{
			byte[] request = new byte[1 + payload.Length];
			request[0] = (byte)command;
			payload.CopyTo(request, 1);
			DeviceWrite(request, (uint)request.Length);
			byte[] reply = Receive(1 + length);
			if (reply[0] != command)
			{
				throw new IOException("Failed To Read: unexpected reply");
			}
			return new BinaryReader(new MemoryStream(reply, 1, length));
		}

		private byte[] Receive(int length)
		{
			byte[] data = new byte[length];
			byte[] piece = new byte[SI_MAX_READ_SIZE];
			int received = 0;
			try
			{
				while (received < length)
				{
					uint count = DeviceRead(piece, Math.Min(SI_MAX_READ_SIZE, (uint)(length - received)));
					Array.Copy(piece, 0, data, received, count);
					received += (int)count;
				}
			}
			catch (IOException)
			{
				// A logger that stops answering is restarted when it is closed.
				Reset();
				throw;
			}
			return data;
		}

		private static string ReadText(BinaryReader reader, int size)
		{
			return Encoding.UTF8.GetString(reader.ReadBytes(size)).TrimEnd('\0');
		}

		private static void WriteText(BinaryWriter writer, string text, int size)
		{
			byte[] field = new byte[size];
			byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
			Array.Copy(bytes, field, Math.Min(size, bytes.Length));
			writer.Write(field);
		}
	}
}
