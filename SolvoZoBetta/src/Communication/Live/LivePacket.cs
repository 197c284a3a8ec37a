/*
 * Base for fixed-size binary packets whose first byte is the packet Id and whose Size counts that
 * byte. Subclasses build bytes with EncodeAdd, walking a shared index, and read them back with
 * Decode<T>, which moves the same index past each field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolvoZo.Betta.Communication.Live
{
    public abstract class LivePacket
    {
        public abstract byte Id { get; }
        public abstract int Size { get; }
        public abstract byte[] Encode();
        public abstract LivePacket Decode(byte[] data);
        /// <summary>
        /// Consumes the Id byte before checking it, so on a mismatch that byte is already gone from
        /// the queue. It then takes exactly Size - 1 bytes and passes this payload, without the Id,
        /// to Decode(byte[]). Too few bytes makes Dequeue throw.
        /// </summary>
        public virtual LivePacket Decode(Queue<byte> buffer)
        {
            byte id = buffer.Dequeue();
            if (id == this.Id)
            {
                byte[] data = new byte[this.Size - 1];
                for (int i = 0; i < data.Length; i++)
                    data[i] = buffer.Dequeue();
                return this.Decode(data);
            }
            throw new FormatException(string.Format("Incorrect Packet Id:{0} expected Id:{1}", id, this.Id));
        }


        protected void EncodeAdd(ref byte[] data, ref int idx, byte[] toAdd)
        {
            EncodeAdd(ref data, ref idx, toAdd, 0);
        }

        /// <summary>
        /// size is a minimum field width: shorter data leaves the rest of the field as the array's
        /// zeros, which string decoding trims.
        /// </summary>
        protected void EncodeAdd(ref byte[] data, ref int idx, byte[] toAdd, int size)
        {
            toAdd.CopyTo(data, idx);
            idx += Math.Max(toAdd.Length, size);
        }

        protected T Decode<T>(byte[] data, ref int idx)
        {
            return Decode<T>(data, ref idx, 0);
        }
        /// <summary>
        /// Numbers use BitConverter, so the byte order is that of the running machine and both ends
        /// must agree. Strings read exactly length bytes of UTF-8 and drop trailing NUL padding.
        /// Any other type throws NotSupportedException.
        /// </summary>
        protected T Decode<T>(byte[] data, ref int idx, int length)
        {
            if (typeof(T) == typeof(int))
            {
                T res = (T)(object)BitConverter.ToInt32(data, idx);
                idx += 4;
                return res;
            }
            else if (typeof(T) == typeof(Int64))
            {
                T res = (T)(object)BitConverter.ToInt64(data, idx);
                idx += 8;
                return res;
            }
            else if (typeof(T) == typeof(UInt32))
            {
                T res = (T)(object)BitConverter.ToUInt32(data, idx);
                idx += 4;
                return res;
            }
            else if (typeof(T) == typeof(float))
            {
                T res = (T)(object)BitConverter.ToSingle(data, idx);
                idx += 4;
                return res;
            }
            else if (typeof(T) == typeof(bool))
            {
                T res = (T)(object)BitConverter.ToBoolean(data, idx);
                idx += 1;
                return res;
            }
            else if (typeof(T) == typeof(string))
            {
                T res = (T)(object)Encoding.UTF8.GetString(data, idx, length).TrimEnd((char)0);
                idx += length;
                return res;
            }
            else
            {
                throw new NotSupportedException(string.Format("Type {0} cannot be decoded", typeof(T)));
            }
        }
    }
}
