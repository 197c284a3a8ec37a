/*
 * Packet reporting storage progress: Id 6, a 4-byte float progress, then a 200-byte UTF-8 status
 * field, 205 bytes in all. Progress has no range check.
 */
using System;
using System.Text;

namespace SolvoZo.Betta.Communication.Live
{
    public class LiveStoragePacket : LivePacket
    {
        private const int STATUS_MAX_LENGTH = 200;

        private float progress;
        private string status;

        public float Progress { get => progress; set => progress = value; }
        public string Status { get => status; set {
                // A null value throws from GetByteCount; text over 200 UTF-8 bytes loses
                // characters from its end.
                status = value;
                // Cut by characters until the UTF-8 text fits the fixed field.
                while (Encoding.UTF8.GetByteCount(status) > STATUS_MAX_LENGTH) {
                    status = status.Substring(0, status.Length - 1);
                }
            }
        }

        public override byte Id => 6;
        public override int Size => 205;

        public override LivePacket Decode(byte[] data)
        {
            LiveStoragePacket p = new LiveStoragePacket();
            int idx = 0;
            p.Progress = Decode<float>(data, ref idx);
            p.Status = Decode<string>(data, ref idx, STATUS_MAX_LENGTH);
            return p;
        }

        public override byte[] Encode()
        {
            byte[] bytes = new byte[Size];
            bytes[0] = Id;
            int idx = 1;
            EncodeAdd(ref bytes, ref idx, BitConverter.GetBytes(Progress));
            // The text is zero-padded to 200 bytes, matching the fixed field that Decode reads and
            // trims.
            EncodeAdd(ref bytes, ref idx, Encoding.UTF8.GetBytes(Status), STATUS_MAX_LENGTH);
            return bytes;
        }
    }
}
