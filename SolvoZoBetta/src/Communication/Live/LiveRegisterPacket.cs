/*
 * Packet asking for one kind of live update for one instrument: Id 1, a 4-byte instrument number,
 * then the RegistrationType as a 4-byte unsigned value, 9 bytes in all.
 */
using System;
using System.Text;

namespace SolvoZo.Betta.Communication.Live
{
    public class LiveRegisterPacket : LivePacket
    {
        private int instrument;
        private RegistrationType type;
        public enum RegistrationType : uint
        {
            Level, 
            Status,
            Alarm,
            Alert,
            Storage,
            Download,
        }

        public int Instrument { get => instrument; set => instrument = value; }
        public RegistrationType Type { get => type; set => type = value; }

        public override byte Id => 1;
        public override int Size => 9;

        public override LivePacket Decode(byte[] data)
        {
            // Creating the runtime type lets LiveUnregisterPacket, which shares this layout,
            // decode into its own class.
            LiveRegisterPacket p = (LiveRegisterPacket)Activator.CreateInstance(GetType());
            int idx = 0;
            p.Instrument = Decode<int>(data, ref idx);
            // The raw value is cast without a range check.
            p.Type = (RegistrationType)Decode<UInt32>(data, ref idx);
            return p;
        }

        public override byte[] Encode()
        {
            byte[] bytes = new byte[Size];
            bytes[0] = Id;
            int idx = 1;
            EncodeAdd(ref bytes, ref idx, BitConverter.GetBytes(Instrument));
            EncodeAdd(ref bytes, ref idx, BitConverter.GetBytes((UInt32)Type));
            return bytes;
        }
    }
}
