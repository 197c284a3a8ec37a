/*
 * Packet carrying a text status for one instrument: Id 4, a 4-byte instrument number, then a
 * 200-byte UTF-8 field, 205 bytes in all.
 */
using System;
using System.Text;

namespace SolvoZo.Betta.Communication.Live
{
    public class LiveStatusPacket : LivePacket
    {
        private const int STATUS_MAX_LENGTH = 200;
        private int instrument;
        private string status;

        public int Instrument { get => instrument; set => instrument = value; }
        /// <summary>
        /// Longer text is cut to fit STATUS_MAX_LENGTH bytes of UTF-8 rather than rejected.
        /// </summary>
        public string Status { get => status; set {
                // A null value throws from GetByteCount, so Status must be set before Encode.
                // Example: 199 ASCII characters plus "é" count 201 bytes, so "é" is dropped,
                // leaving 199.
                status = value;
                // Cut by characters until the UTF-8 text fits the fixed field.
                while (Encoding.UTF8.GetByteCount(status) > STATUS_MAX_LENGTH) {
                    status = status.Substring(0, status.Length - 1);
                }
            }
        }

        public override byte Id => 4;
        public override int Size => 205;

        public override LivePacket Decode(byte[] data)
        {
            LiveStatusPacket p = new LiveStatusPacket();
            int idx = 0;
            p.Instrument = Decode<int>(data, ref idx);
            p.Status = Decode<string>(data, ref idx, STATUS_MAX_LENGTH);
            return p;
        }

        public override byte[] Encode()
        {
            byte[] bytes = new byte[Size];
            bytes[0] = Id;
            int idx = 1;
            EncodeAdd(ref bytes, ref idx, BitConverter.GetBytes(Instrument));
            // The text is zero-padded to the full 200 bytes, and Decode trims that padding.
            EncodeAdd(ref bytes, ref idx, Encoding.UTF8.GetBytes(Status), STATUS_MAX_LENGTH);
            return bytes;
        }
    }
}
