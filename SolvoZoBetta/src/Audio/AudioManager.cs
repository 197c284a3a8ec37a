using System;
using System.IO;
using System.Threading.Tasks;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Audio
{
    /// <summary>
    /// The store of the measurements' audio clips: wave files in the audio folder, named as the
    /// Audio table's Filename column names them.
    /// </summary>
    public class AudioManager
    {
        private string audioPath;

        public AudioSettings Settings { get; private set; } = new AudioSettings();

        public bool IsOpen { get; private set; }

        public Task Initialise(string audioPath, DBConnection connection)
        {
            this.audioPath = audioPath;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens the store; for writing, the audio folder is made if it is missing.
        /// </summary>
        public void Open(bool write)
        {
            if (write)
                Directory.CreateDirectory(audioPath);
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Copies a wave file into the store under its own name.
        /// </summary>
        public async Task Add(string fileName)
        {
            string target = GetPath(Path.GetFileName(fileName));
            if (string.Equals(Path.GetFullPath(fileName), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return;
            using (FileStream source = File.OpenRead(fileName))
            using (FileStream destination = File.Create(target))
                await source.CopyToAsync(destination);
        }

        public bool Exists(AudioSnippet snippet)
        {
            return File.Exists(GetPath(snippet.FileName));
        }

        public void Export(AudioSnippet snippet, string fileName)
        {
            File.Copy(GetPath(snippet.FileName), fileName, true);
        }

        public T GetStream<T>(AudioSnippet snippet, bool write) where T : WaveStream, new()
        {
            T wave = new T();
            wave.Open(new FileStream(GetPath(snippet.FileName), write ? FileMode.OpenOrCreate : FileMode.Open,
                write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read));
            return wave;
        }

        private string GetPath(string fileName)
        {
            return Path.Combine(audioPath, Path.GetFileName(fileName));
        }
    }
}
