/*
 * Wraps a native USB transfer library so callers can list attached devices, open one by index, and
 * do blocking reads and writes through a handle kept per instance. ListDevices is static and needs
 * no instance. Open must run first, because DeviceRead, DeviceWrite and Close all reuse the handle
 * it fills. Reset only sets a flag: the device restart runs inside Close, after the handle is
 * released, through the Windows SetupAPI. Native failures surface as IOException, but the restart
 * path swallows every exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;

namespace SolvoZo.SoundSign
{
    class SiUSBXp
    {
        /// <summary>
        /// Declared as the return type of the native imports, so each member's number has to match
        /// the code the library returns; the loops and checks below only compare against
        /// SI_SUCCESS.
        /// </summary>
        private enum Status : uint
        {
            SI_SUCCESS = 0,
            SI_DEVICE_NOT_FOUND = 255,
            SI_INVALID_HANDLE = 1,
            SI_READ_ERROR = 2,
            SI_RX_QUEUE_NOT_READY = 3,
            SI_WRITE_ERROR = 4,
            SI_RESET_ERROR = 5,
            SI_INVALID_PARAMETER = 6,
            SI_INVALID_REQUEST_LENGTH = 7,
            SI_DEVICE_IO_FAILED = 8,
            SI_INVALID_BAUDRATE = 9,
            SI_FUNCTION_NOT_SUPPORTED = 10,
            SI_GLOBAL_DATA_ERROR = 11,
            SI_SYSTEM_ERROR_CODE = 12,
            SI_READ_TIMED_OUT = 13,
            SI_WRITE_TIMED_OUT = 14,
            SI_IO_PENDING = 15
        }

        /// <summary>
        /// Written by SI_Open through ref and passed unchanged to every later native call; it
        /// starts at zero until Open runs.
        /// </summary>
        uint handle;
        /// <summary>
        /// Set by Reset and cleared in Close only after ResetDevice has run, so a failed SI_Close
        /// leaves it set.
        /// </summary>
        bool resetOnClose;
        private const uint SI_RETURN_SERIAL_NUMBER = 0x00;
        private const uint SI_RETURN_DESCRIPTION = 0x01;
        private const uint SI_RX_NO_OVERRUN = 0x00;
        private const uint SI_RX_OVERRUN = 0x01;
        /// <summary>
        /// DeviceRead tests only this bit of the queue status and ignores the overrun bit.
        /// </summary>
        private const uint SI_RX_READY = 0x02;
        /// <summary>
        /// Length of the byte buffer ListDevices hands to SI_GetProductString for each device.
        /// </summary>
        private const uint SI_MAX_DEVICE_STRLEN = 256;
        protected const uint SI_MAX_READ_SIZE = 4096;
        private const uint SI_MAX_WRITE_SIZE = 4096;
        private const uint DIF_PROPERTYCHANGE = 0x12;
        private const uint DICS_PROPCHANGE = 0x00000003;
        private const uint DICS_FLAG_CONFIGSPECIFIC = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;

        [DllImport("SiUSBXp.dll")]
        private static extern Status SI_GetNumDevices(out UInt32 numDevices);
        [DllImport("SiUSBXp.dll")]
        private unsafe static extern Status SI_GetProductString(uint devId, void* devString, uint dwFlags);
        [DllImport("SiUSBXp.dll")]
        private static extern Status SI_Open(uint devId, ref uint handle);
        [DllImport("SiUSBXp.dll")]
        private static extern Status SI_Close(uint handle);
        [DllImport("SiUSBXp.dll")]
        private unsafe static extern Status SI_Read(uint handle, void* buffer, uint bytesToRead, ref uint bytesRead, int o);
        [DllImport("SiUSBXp.dll")]
        private unsafe static extern Status SI_Write(uint handle, void* buffer, uint bytesToWrite, ref uint bytesWritten, int o);
        [DllImport("SiUSBXp.dll")]
        private static extern Status SI_CheckRXQueue(uint handle, ref uint bytesInQueue, ref uint queueStatus);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr classguid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator, IntPtr hwndParent, uint Flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiDestroyDeviceInfoList(IntPtr hDevInfo);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, IntPtr ClassInstallParams, int ClassInstallParamsSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        private static extern bool SetupDiCallClassInstaller(uint InstallFunction, IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// cbSize is filled from Marshal.SizeOf of this layout, so Pack = 1 decides the size
        /// SetupAPI is told.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        public struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// Marshalled field by field, in this order, into unmanaged memory by ResetDevice before
        /// the class-install call.
        /// </summary>
        public struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }


        /// <summary>
        /// Gets the count first, then one description per index. If the count call fails, the
        /// result is an empty array. If one description call fails, that slot stays null; for
        /// example, with two devices and a failing second call, the result is the first description
        /// and then null.
        /// </summary>
        public unsafe static string[] ListDevices()
        {
            try
            {
                Status status = Status.SI_DEVICE_NOT_FOUND;
                UInt32 numDevices;
                string[] devices = new string[0];
                // attempt to get count
                status = SI_GetNumDevices(out numDevices);
                if (status == Status.SI_SUCCESS)
                {
                    devices = new string[numDevices];
                    // populate array
                    for (uint s = 0; s < numDevices; s++)
                    {
                        // A fresh zeroed buffer for each device means the text from an earlier
                        // device never leaks into a shorter later one.
                        byte[] ch = new byte[SI_MAX_DEVICE_STRLEN];
                        // Pinning keeps the array's address fixed while the native call writes
                        // through the raw pointer.
                        fixed (byte* pInt = ch)
                        {
                            // This fetches the description, not the serial number.
                            status = SI_GetProductString(s, pInt, SI_RETURN_DESCRIPTION);
                        }
                        if (status == Status.SI_SUCCESS)
                        {
                            string result = new ASCIIEncoding().GetString(ch);
                            // Trim strips the zero padding left in the unused part of the 256
                            // bytes, plus stray spaces and line breaks.
                            devices[s] = result.Trim(' ', '\0', '\r', '\n');
                        }
                    }
                }

                return devices;
            }
            catch (DllNotFoundException d)
            {
                // A missing native library is reported as NotSupportedException, and the original
                // exception is kept as the inner one.
                throw new NotSupportedException("Driver not installed", d);
            }
        }

        public void Open(uint device)
        {
            // On success the native call stores the handle in the field; on failure the status
            // name goes into the exception text.
            Status status = SI_Open(device, ref handle);
            if (status != Status.SI_SUCCESS)
            {
                throw new IOException("Failed To Open: " + status.ToString());
            }
        }

        public void Close()
        {
            // The handle is closed before any reset, so the device is released when the SetupAPI
            // restart runs.
            Status status = SI_Close(handle);
            if (status != Status.SI_SUCCESS)
            {
                throw new IOException("Failed To Close: " + status.ToString());
            }
            if (this.resetOnClose)
            {
                ResetDevice();
                this.resetOnClose = false;
            }
        }

        /// <summary>
        /// Polls the receive queue every 10 ms until the ready bit appears, then makes one native
        /// read of up to count bytes into buffer. The return can be smaller than count. count
        /// should not exceed buffer.Length, because the native side writes through the pinned
        /// pointer.
        /// </summary>
        public unsafe uint DeviceRead(byte[] buffer, uint count)
        {
            uint bytesReceived = 0;
            Status status = Status.SI_SUCCESS;
            uint inQueue = 0;
            uint queueStatus = 0;
            int timeout = 0;
            // queueStatus starts at zero, so at least one check always runs. timeout grows by 10
            // before each check, so checks happen at 0 to 1990, that is 200 polls, and the next
            // pass throws at 2000.
            while (status == Status.SI_SUCCESS && (queueStatus & SI_RX_READY) != SI_RX_READY)
            {
                if (timeout >= (2 * 1000))
                {
                    throw new IOException("Failed To Read: Queue Timeout");
                }
                timeout += 10;
                status = SI_CheckRXQueue(handle, ref inQueue, ref queueStatus);
                Thread.Sleep(10);
            }
            // A failed queue check skips the read and falls through, so the exception carries that
            // check's status.
            if (status == Status.SI_SUCCESS)
            {
                fixed (byte* pBuffer = buffer)
                {
                    status = SI_Read(handle, pBuffer, count, ref bytesReceived, 0);
                }
            }
            if (status == Status.SI_SUCCESS)
            {
                return bytesReceived;
            }

            throw new IOException("Failed To Read: " + status.ToString());
        }



        /// <summary>
        /// Makes exactly one native write with no retry. The returned count of bytes sent may be
        /// below count, and callers must resend the rest themselves.
        /// </summary>
        public unsafe uint DeviceWrite(byte[] buffer, uint count)
        {
            uint bytesSent = 0;
            Status status = Status.SI_SUCCESS;
            fixed (byte* pBuffer = buffer)
            {
                status = SI_Write(handle, pBuffer, count, ref bytesSent, 0);
            }
            if (status == Status.SI_SUCCESS)
            {
                return bytesSent;
            }
            throw new IOException("Failed To Write: " + status.ToString());
        }

        /// <summary>
        /// Only defers the restart; it takes effect on the next successful Close.
        /// </summary>
        public void Reset()
        {
            this.resetOnClose = true;
        }

        /// <summary>
        /// Lists every device under the USB enumerator across all setup classes and looks for one
        /// instance id by exact match. It then asks that device's class installer for a
        /// config-specific property change on profile 0, which makes Windows stop and restart the
        /// device. Nothing is reported back, and any exception is dropped.
        /// </summary>
        static private void ResetDevice()
        {
            try
            {
                IntPtr DiDevices = SetupDiGetClassDevs((IntPtr)0, "USB", (IntPtr)0, DIGCF_ALLCLASSES);
                SP_DEVINFO_DATA did = new SP_DEVINFO_DATA();
                uint i = 0;
                bool UDevice = false;
                did.cbSize = Marshal.SizeOf(did);
                // The post-increment starts at index 0. The loop ends when enumeration returns
                // false past the last device, or at the break, which leaves did describing the
                // match.
                while (SetupDiEnumDeviceInfo(DiDevices, i++, ref did))
                {
                    int RequiredSize = 0;
                    StringBuilder buffer = new StringBuilder(500);
                    // The result and RequiredSize are ignored; an id longer than 500 characters
                    // would not be fetched and so would not match.
                    SetupDiGetDeviceInstanceId(DiDevices, ref did, buffer, 500, out RequiredSize);
                    // Ordinal, case-sensitive equality, and only the first matching device is
                    // used.
                    if (buffer.ToString() == "USB\\VID_10C4&PID_0002\\1")
                    {
                        UDevice = true;
                        break;
                    }
                }
                if (UDevice)
                {
                    SP_PROPCHANGE_PARAMS _params = new SP_PROPCHANGE_PARAMS();
                    // cbSize holds the header's size alone, while the call below is given the size
                    // of the whole parameter block.
                    _params.ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER));
                    _params.ClassInstallHeader.InstallFunction = DIF_PROPERTYCHANGE;
                    _params.StateChange = DICS_PROPCHANGE;
                    _params.Scope = DICS_FLAG_CONFIGSPECIFIC;
                    _params.HwProfile = 0;
                    int Size = Marshal.SizeOf(_params);
                    IntPtr ptr = Marshal.AllocHGlobal(Size);

                    Marshal.StructureToPtr(_params, ptr, true);

                    if (SetupDiSetClassInstallParams(DiDevices, ref did, ptr, Marshal.SizeOf(typeof(SP_PROPCHANGE_PARAMS))))
                    {
                        // The class installer's result is ignored.
                        SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, DiDevices, ref did);
                    }

                    // Freed only after both SetupAPI calls, since they read from this memory.
                    Marshal.FreeHGlobal(ptr);
                }
                // The device list is destroyed whether or not a match was found.
                SetupDiDestroyDeviceInfoList(DiDevices);

            }
            catch (Exception)
            {

            }
        }

    }
}
