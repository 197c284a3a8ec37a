/*
 * Extends the settings file reader with the guif and pwra chunks and uses the settings file to
 * pass commands to a measuring board. Command rewrites the instruction in the file's cmd chunk.
 * CommandResponse calls Command and then polls the file, reopening it every second, until the
 * instruction there reads zero or the wait runs out.
 */
using System;
using System.IO;
using System.Threading;

namespace SolvoZo.Betta.GFData
{
    public class NovaSettingsStream : SettingsStream
    {
        #region CONSTRUCTORS
        public NovaSettingsStream() : base()
        {
            // Nothing special to do here.

        }

        /// <summary>
        /// Create a WaveStream object whose data is to be read from streaming source.
        /// </summary>
        public NovaSettingsStream(string fileName, FileAccess access) : base(fileName, access)
        {
            // Nothing special to do here.
        }

        /// <summary>
        /// Create a WaveStream object whose data is to be read from streaming source.
        /// </summary>
        /// <param name="stream">Input stream used to read in stream data</param>
		public NovaSettingsStream(MemoryStream stream) : base(stream)
        {
            // Nothing special to do here.
        }

		#endregion CONSTRUCTORS

        #region SERIALISATION/DESERIALISATION
        /// <summary>
        /// Stores guif and pwra under the keys gui and pwr and returns false for both, since
        /// neither is a data chunk; other names go to SettingsStream.ReadChunk.
        /// </summary>
        protected override bool ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            const bool dataChunkRead = false;
            if (chunkHeader.chunkName == "guif")
            {
                GuiFNovaChunk gui = ReadStruct<GuiFNovaChunk>(reader, chunkHeader);
                chunks.Add("gui", gui);
            }
            else if (chunkHeader.chunkName == "pwra")
            {
                PwrANovaChunk pwr = ReadStruct<PwrANovaChunk>(reader, chunkHeader);
                chunks.Add("pwr", pwr);
            }
            else
                return base.ReadChunk(reader, chunkHeader);

            return dataChunkRead;
        }

        #endregion

        #region COMMANDS
        /// <summary>
        /// Polls up to 30 times, one second apart, reading the cmd chunk's instruction and state.
        /// An instruction of 0 skips polling and returns the starting state. If the file has no cmd
        /// chunk, the pending value never changes and the call ends in TimeoutException.
        /// </summary>
        public static uint CommandResponse(string settingsFileName, uint instruction)
        {
            ResourceState state = ResourceState.READ_0_PRECENT;

            NovaSettingsStream.Command(settingsFileName, instruction);
            CmdInstruction pendingInstruction = (CmdInstruction)instruction;
            int loop = 0;
            while (((uint)pendingInstruction != 0)
                && (loop < 30))
            // wait until command is read and executed by measuring board
            {
                loop++;
                Thread.Sleep(1000);
                NovaSettingsStream novaSettings;
                try
                {
                    novaSettings = new NovaSettingsStream(settingsFileName, FileAccess.Read);
                }
                catch (IOException)
                {
                    // A second open failure after the 2-second wait propagates to the caller.
                    Thread.Sleep(2000);
                    novaSettings = new NovaSettingsStream(settingsFileName, FileAccess.Read);
                }
                if (novaSettings.Chunks.ContainsKey("cmd"))
                {
                    CmdAChunk cmd = (CmdAChunk)novaSettings.Chunks["cmd"];
                    pendingInstruction = cmd.instruction;
                    state = cmd.state;
                }
                novaSettings.Dispose();
                // For instruction 1525, the method returns the state on the first poll where the
                // instruction is still pending and is not DEVICE_REAL_SETTINGS_FORCED_ENABLED.
                if ((instruction == 1525)
                    && ((uint)pendingInstruction != 0)
                    && (pendingInstruction != CmdInstruction.DEVICE_REAL_SETTINGS_FORCED_ENABLED))
                // End of Hardware Reset, return before settings update complete
                {
                    return (uint)state;
                }
                // loop is already 30 here, so after the resend the while condition fails; the
                // resent command is not polled and the method throws TimeoutException.
                if (loop == 30)
                {
                    if ((uint)pendingInstruction != 0)
                    {
                        // send idle and retry once if timeout
                        Command(settingsFileName, CmdInstruction.IDLE);
                        Thread.Sleep(2000);
                        Command(settingsFileName, (uint)instruction);
                    }
                }
            }

            if ((uint)pendingInstruction != 0)
                throw new TimeoutException();

            return (uint)state;
        }

        /// <summary>
        /// Typed wrapper that returns the state as ResourceState instead of its numeric value.
        /// </summary>
        public static ResourceState CommandResponse(string settingsFileName, CmdInstruction instruction)
        {
            return (ResourceState)CommandResponse(settingsFileName, (uint)instruction);
        }

        /// <summary>
        /// Opens the file read-write, retrying once after one second on IOException, and updates
        /// the cmd and clk chunks before disposing it. If there is no cmd chunk, the instruction is
        /// not stored.
        /// </summary>
        public static void Command(string settingsFileName, uint instruction)
        {
            NovaSettingsStream novaSettings;
            try
            {
                novaSettings = new NovaSettingsStream(settingsFileName, FileAccess.ReadWrite);
            }
            catch (IOException)
            {
                Thread.Sleep(1000);
                novaSettings = new NovaSettingsStream(settingsFileName, FileAccess.ReadWrite);
            }
            if (novaSettings.Chunks.ContainsKey("cmd"))
            {
                CmdAChunk cmd = (CmdAChunk)novaSettings.Chunks["cmd"];
                cmd.instruction = (CmdInstruction)instruction;
                novaSettings.Chunks["cmd"] = cmd;
            }
            if (novaSettings.Chunks.ContainsKey("clk"))
            {
                ClkAChunk clk = (ClkAChunk)novaSettings.Chunks["clk"];
                clk.CurrentTime = new DateTime(1970, 1, 1);
                novaSettings.Chunks["clk"] = clk;
            }
            novaSettings.Dispose();
        }

        public static void Command(string settingsFileName, CmdInstruction instruction)
        {
            Command(settingsFileName, (uint)instruction);
        }
        #endregion
    }
}
