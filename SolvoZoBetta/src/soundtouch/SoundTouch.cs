    using System;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace soundtouch
{
  /// <summary>
  /// Owns one native SoundTouch instance through handle. Every call that uses the handle takes
  /// SyncRoot, so threads never enter the native object at the same time.
  /// </summary>
  public sealed class SoundTouch : IDisposable
    {
        /// <summary>
        /// DllImport loads this file only on the first native call, so a missing library surfaces
        /// in the constructor or in a probe, not when the assembly loads.
        /// </summary>
        internal const string SoundTouchLibrary = "SoundTouch.dll";
        private bool IsDisposed = false;
        private IntPtr handle;
        /// <summary>
        /// Private lock object, so outside code cannot lock on it and stall the native calls.
        /// </summary>
        private readonly object SyncRoot = new object();
        /// <summary>
        /// The numbers are cast to int and passed straight to the native getter and setter. They
        /// must match the library's setting ids.
        /// </summary>
        public enum Setting
        {
            UseAntiAliasFilter = 0,

            AntiAliasFilterLength = 1,

            UseQuickSeek = 2,

            /// <summary>Time-Stretch sequence length. Suggested 5..100 ms.</summary>
            SequenceMilliseconds = 3,

            /// <summary>Time-Stretch seekwindow length. Suggested 10..30 ms.</summary>
            SeekWindowMilliseconds = 4,

            /// <summary>Time-Stretch overlap length. Suggested 5..20Xms.</summary>
            OverlapMilliseconds = 5,

            /// <summary>Audio latency in input samples (for audio exact read/write calls).</summary>
            NominalInputSequence = 6,

            /// <summary>Audio latency in output samples (for audio exact read/write calls).</summary>
            NominalOutputSequence = 7,

            /// <summary>Calculated initial input latency.</summary>
            InitialLatency = 8
        }

        /// <summary>
        ///   Constructs a new <see cref="SoundTouch"/>
        /// </summary>
        ///
        public SoundTouch()
        {
            // The native instance exists from here on. It is released by Dispose, or by the
            // finalizer if Dispose is never called.
            this.handle = NativeMethods.CreateInstance();
        }

        /// <summary>
        /// Fallback for instances that are never disposed. It runs the same release path, so the
        /// native memory is not leaked.
        /// </summary>
        ~SoundTouch()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Gets the version of the underlying SoundTouch library.
        /// </summary>
        ///
        public static string Version
        {
            // The ANSI text is copied into a managed string. The native pointer is not freed here.
            get { return Marshal.PtrToStringAnsi(NativeMethods.GetVersionString()); }
        }

        /// <summary>
        /// Gets whether the SoundTouch native library is available
        /// on the current system.
        /// </summary>
        public static bool IsAvailable
        {
            get
            {
                // Any failure to load or bind counts as unavailable, for example
                // DllNotFoundException or EntryPointNotFoundException. A version id of zero also
                // counts as unavailable.
                try
                {
                    int r = NativeMethods.GetVersionId();
                    return r != 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Gets the number of samples currently available. 
        /// <para>
        /// Remark: Apparently it is not possible to tell exactly how many 
        /// output samples the SoundTouch processing pipeline will output 
        /// from given amount of input samples, instead you'll need to try 
        /// poll the SoundTouch object about how many output samples are 
        /// available in its output pipeline:</para>
        /// </summary>
        public uint AvailableSampleCount
        {
            // Poll this after PutSamples to size the next ReceiveSamples call. Output lags input,
            // so this can be zero after samples were put.
            get { lock (SyncRoot) { return NativeMethods.NumSamples(this.handle); } }
        }

        /// <summary>
        /// get number of unprocessed (i.e. input samples) in the pipeline.
        /// </summary>
        public uint UnprocessedSampleCount
        {
            get { lock (SyncRoot) { return NativeMethods.NumUnprocessedSamples(this.handle); } }
        }

        /// <summary>
        /// Gets whether there are samples still in the pipeline.
        /// </summary>
        public int IsEmpty
        {
            // Passes on the native int unchanged. No conversion to bool is done here.
            get { lock (SyncRoot) { return NativeMethods.IsEmpty(this.handle); } }
        }

        /// <summary>
        /// Sets number of channels, 1 = mono, 2 = stereo. 
        /// </summary>
        public uint Channels
        {
            // Write-only. Set it before putting samples, because the channel count decides how the
            // flat sample arrays are split into frames.
            set { lock (SyncRoot) { NativeMethods.SetChannels(this.handle, value); } }
        }

        /// <summary>
        /// Sets the sampling rate of the sound clip.
        /// </summary>
        public uint SampleRate
        {
            // Write-only, like Channels. It describes the input stream and should be set before
            // samples are put.
            set { lock (SyncRoot) { NativeMethods.SetSampleRate(this.handle, value); } }
        }

        /// <summary>
        /// Sets new tempo. Normal tempo = '1.0'
        ///  * 
        ///  * Tempo value 1.0 equals 100% - difference of 0.01 equals 1% change in speed. Accepted tempo value 
        ///  * range is between 0.25 ... 4.0
        /// </summary>
        public float Tempo
        {
            // Changes the time scale only. Pitch and rate have their own setters.
            set { lock (SyncRoot) { NativeMethods.SetTempo(this.handle, value); } }
        }

        /// <summary>
        /// Sets tempo change in percents.
        ///  *
        ///  * Tempo change value 0.0 means unchanged tempo, -50.0 to halve the tempo (i.e. process audio 50% slower)
        ///  * or +100.0 to double the tempo (i.e. process audio 100% faster).
        /// </summary>
        public float TempoChange
        {
            set { lock (SyncRoot) { NativeMethods.SetTempoChange(this.handle, value); } }
        }

        /// <summary>
        ///  Sets new rate.
        ///  * 
        ///  * Rate value 1.0 equals to normal playback rate, values allowed are between 0.25...4.0
        /// 
        ///  * Speed up audio playback WITHOUT affecting tone pitch
        ///  * (can be used to make band sound faster or slower WITHOUT 
        ///  * changing the pitch, or the other way round (i.e. band possible sounds
        ///  * lower without changing the time).
        /// </summary>
        public float Rate
        {
            set { lock (SyncRoot) { NativeMethods.SetRate(this.handle, value); } }
        }

        /// <summary>
        ///  Sets new rate control value as a difference in percents compared
        ///  * to the original rate (-50 .. +100 %). 
        /// </summary>
        public float RateChange
        {
            set { lock (SyncRoot) { NativeMethods.SetRateChange(this.handle, value); } }
        }

        /// <summary>
        /// Adjusts song key pitch without changing the tempo.
        /// </summary>
        public float Pitch
        {
            set { lock (SyncRoot) { NativeMethods.SetPitch(this.handle, value); } }
        }

        /// <summary>
        ///  * Sets pitch change in octaves compared to the original pitch 
        ///  * (-1.00 .. +1.00).
        /// </summary>
        public float PitchOctaves
        {
            set { lock (SyncRoot) { NativeMethods.SetPitchOctaves(this.handle, value); } }
        }

        /// <summary>
        ///  * Sets pitch change in semi-tones compared to the original pitch
        ///  * (-12 .. +12)
        /// </summary>
        public float PitchSemiTones
        {
            set { lock (SyncRoot) { NativeMethods.SetPitchSemiTones(this.handle, value); } }
        }

        /// <summary>
        ///  * Flushes the last samples from the processing pipeline to the output. 
        ///  * Clears also the internal processing buffers. 
        ///   *
        ///   * Note: This function is meant for extracting the last samples of a sound
        ///   * stream. This function may introduce additional blank samples in the end
        ///   * of the sound stream, and thus it's not recommended to call this function
        ///   * in the middle of a sound stream.
        /// </summary>
        public void Flush()
        {
            // Takes the lock, so it cannot interleave with a concurrent PutSamples or
            // ReceiveSamples.
            lock (SyncRoot) { NativeMethods.Flush(this.handle); }
        }

        /// <summary>
        ///  Clears all the samples in the object's output and internal processing
        ///  * buffers.
        ///  * 
        ///  * This function is intended for discarding samples in the middle of a sound
        ///  * stream, for example if seeking to a new position.
        /// </summary>
        public void Clear()
        {
            lock (SyncRoot) { NativeMethods.Clear(this.handle); }
        }

        /// <summary>
        ///   * Adds 'numSamples' pcs of samples from the 'samples' memory position into
        ///   * the input of the object. The sample rate of the 'samples' parameter can be
        ///   * modified using the 'setInputSampleRate' function, and the object will
        ///   * automatically take care of the resampling procedure within the processing.
        /// </summary>
        public void PutSamples(float[] samples, uint numSamples)
        {
            // numSamples counts frames, not array elements. With 2 channels, 1024 frames need 2048
            // floats, so the array must hold numSamples × channels values.
            lock (SyncRoot) { NativeMethods.PutSamples(this.handle, samples, numSamples); }
        }

        /// <summary>
        ///   * Adds 'numSamples' pcs of 16 bit samples from the 'samples' memory position into
        ///   * the input of the object. The sample rate of the 'samples' parameter can be
        ///   * modified using the 'setInputSampleRate' function, and the object will
        ///   * automatically take care of the resampling procedure within the processing.
        /// </summary>
        public void PutSamplesI16(short[] samples, uint numSamples)
        {
            // Same frame rule as PutSamples, using 16-bit samples.
            lock (SyncRoot) { NativeMethods.PutSamples_i16(this.handle, samples, numSamples); }
        }

        /// <summary>
        ///   * Output samples from beginning of the sample buffer. Copies requested samples to 
        ///   * output buffer and removes them from he sample buffer. If there are less than 
        ///   * 'numsample' samples in the buffer, returns all that available.
        /// </summary>
        /// <param name="outBuffer">Samples are copied to this</param>
        /// <param name="maxSamples">Max number of samples</param>
        /// <returns>Number of samples copied to output samples variable.</returns>
        public uint ReceiveSamples(float[] outBuffer, uint maxSamples)
        {
            // Returns the number of frames copied, which may be fewer than maxSamples. outBuffer
            // must hold maxSamples × channels values. Call it in a loop until it returns zero to
            // drain the output.
            lock (SyncRoot) { return NativeMethods.ReceiveSamples(this.handle, outBuffer, maxSamples); }
        }

        /// <summary>
        ///   * Output samples from beginning of the sample buffer. Copies requested samples to 
        ///   * output buffer and removes them from he sample buffer. If there are less than 
        ///   * 'numsample' samples in the buffer, returns all that available.
        /// </summary>
        /// <param name="outBuffer">Samples are copied to this</param>
        /// <param name="maxSamples">Max number of samples</param>
        /// <returns>Number of samples copied to output samples variable.</returns>
        public uint ReceiveSamplesI16(short[] outBuffer, uint maxSamples)
        {
            // Same frame and buffer-size rule as ReceiveSamples, using 16-bit samples.
            lock (SyncRoot) { return NativeMethods.ReceiveSamples_i16(this.handle, outBuffer, maxSamples); }
        }

        /// <summary>
        ///  * Adjusts setting value. Look at list of 'setting_id' from the source documentation.
        /// </summary>
        public int this[Setting settingId]
        {
            // The enum value is cast to the native setting id. Both get and set hold the lock.
            get { lock (SyncRoot) { return NativeMethods.GetSetting(this.handle, (int)settingId); } }
            set { lock (SyncRoot) { NativeMethods.SetSetting(this.handle, (int)settingId, value); } }
        }


        /// <summary>
        /// Releases the currently allocated <see cref="SoundTouch"/>
        /// instance and all associated resources.
        /// </summary>
        public void Dispose()
        {
            // Releases the native instance first, then suppresses the finalizer so it does not
            // release the instance a second time.
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(bool alsoManaged)
        {
            // This flag makes repeated calls a no-op, so DestroyInstance runs at most once per
            // instance.
            lock (SyncRoot)
            {
                if (!IsDisposed)
                {
                    NativeMethods.DestroyInstance(this.handle);
                    handle = IntPtr.Zero;
                    IsDisposed = true;
                }
            }
        }

        /// <summary>
        /// All entry points are cdecl. The EntryPoint strings must match the names the library
        /// exports, or the first call throws EntryPointNotFoundException.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Also used by IsAvailable as a cheap probe that needs no instance.
            /// </summary>
            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_getVersionId", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetVersionId();

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_createInstance", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr CreateInstance();

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_destroyInstance", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DestroyInstance(IntPtr h);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_getVersionString", CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr GetVersionString();

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setRate", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetRate(IntPtr h, float newRate);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setTempo", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetTempo(IntPtr h, float newTempo);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setRateChange", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetRateChange(IntPtr h, float newRate);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setTempoChange", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetTempoChange(IntPtr h, float newTempo);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setPitch", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetPitch(IntPtr h, float newPitch);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setPitchOctaves", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetPitchOctaves(IntPtr h, float newPitch);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setPitchSemiTones", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetPitchSemiTones(IntPtr h, float newPitch);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setChannels", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetChannels(IntPtr h, uint numChannels);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setSampleRate", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SetSampleRate(IntPtr h, uint srate);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_flush", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Flush(IntPtr h);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_putSamples", CallingConvention = CallingConvention.Cdecl)]
            public static extern void PutSamples(IntPtr h, float[] samples, uint numSamples);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_putSamples_i16", CallingConvention = CallingConvention.Cdecl)]
            public static extern void PutSamples_i16(IntPtr h, short[] samples, uint numSamples);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_clear", CallingConvention = CallingConvention.Cdecl)]
            public static extern void Clear(IntPtr h);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_setSetting", CallingConvention = CallingConvention.Cdecl)]
            public static extern int SetSetting(IntPtr h, int settingId, int value);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_getSetting", CallingConvention = CallingConvention.Cdecl)]
            public static extern int GetSetting(IntPtr h, int settingId);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_numUnprocessedSamples", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint NumUnprocessedSamples(IntPtr h);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_receiveSamples", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint ReceiveSamples(IntPtr h, float[] outBuffer, uint maxSamples);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_receiveSamples_i16", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint ReceiveSamples_i16(IntPtr h, short[] outBuffer, uint maxSamples);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_numSamples", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint NumSamples(IntPtr h);

            [DllImport(SoundTouch.SoundTouchLibrary, EntryPoint = "soundtouch_isEmpty", CallingConvention = CallingConvention.Cdecl)]
            public static extern int IsEmpty(IntPtr h);
        }

    }

}
