/*
 * Wraps a settings struct so it can travel as a Base64 string. The string constructor unpacks the
 * bytes into T by marshalling, Data packs the current Value back the same way, and the
 * parameterless constructor starts from new T().
 */
using System;
using System.Runtime.InteropServices;
using SolvoZo.Betta.Audio;
using Newtonsoft.Json;

namespace SolvoZo.Betta.GFData
{
    public class SettingsChunk<T> where T : new()
    {
        public SettingsChunk(string data)
        {
            value = (T)ReadStruct(Convert.FromBase64String(data), typeof(T));
        }

        public SettingsChunk()
        {
            value = new T();
        }
        private T value;

        public T Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public string Data
        {
            get
            {
                return Convert.ToBase64String(WriteStruct(value));
            }
        }

        private static object ReadStruct(byte[] data, System.Type structType)
        {
            int size = Marshal.SizeOf(structType);
            // The decoded byte count must equal the marshalled size of T exactly; any other length
            // throws ArgumentException before memory is allocated.
            if (size != data.Length)
            {
                throw new ArgumentException("Incorrect chunk size");
            }
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(data, 0, ptr, size);
            object result = Marshal.PtrToStructure(ptr, structType);
            Marshal.FreeHGlobal(ptr);
            return result;
        }

        private static byte[] WriteStruct(object structObj)
        {
            int size = Marshal.SizeOf(structObj);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // Passing false for fDeleteOld, since a block that was just allocated has no old contents.
            Marshal.StructureToPtr(structObj, ptr, false);
            byte[] data = new byte[size];
            Marshal.Copy(ptr, data, 0, size);
            Marshal.FreeHGlobal(ptr);
            return data;
        }
    }


}
