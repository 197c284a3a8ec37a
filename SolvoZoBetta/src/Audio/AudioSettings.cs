namespace SolvoZo.Betta.Audio
{
    /// <summary>
    /// How the audio of measurements is stored.
    /// </summary>
    public class AudioSettings
    {
        public enum AudioStorageMode
        {
            /// <summary>
            /// Each clip is a wave file in the audio folder.
            /// </summary>
            Data
        }

        public AudioStorageMode Mode { get; set; } = AudioStorageMode.Data;
    }
}
