/*
 * Plans how an instrument's storage card is split among eight partitions (Wave, SPL, LeqPeak,
 * Octave, Octave3, Overview, Event, Log), held in parallel arrays in that index order. Either
 * constructor takes sizes and quotas, marks partitions as used from the capability flags, and
 * turns each requested file size into a cluster-rounded physical size and the user size that fills
 * it. UpdateDataRates keeps the per-partition sample sizes and rates in step with the audio
 * quality and time-history rate. Durations and timed-measurement counts are derived from these
 * rates. OptimiseWave, OptimiseFileSize and OptimiseTime rewrite the Wave quota, the file sizes
 * and the remaining quotas.
 */
using System;

using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.Instrument
{
	public class OptimiseFileSystem
	{
		/// <summary>
		/// Together with BYTES_PER_SECTOR a cluster is 32 × 512 bytes = 16 KB, the step every
		/// physical file size is rounded up to.
		/// </summary>
		private const int SECTORS_PER_CLUSTER = 32;
		private const int BYTES_PER_SECTOR = 512;
		private const int BYTES_PER_KB = 1024;
		/// <summary>
		/// Quota units shared by all partitions; OptimiseTime hands out whatever is left of this
		/// total after the starting quotas.
		/// </summary>
		public const int TOTAL_QUOTAS = 1022;

		
		/// <summary>
		/// Partition names by index; every per-partition array here uses the same order, so index 0
		/// is Wave and index 5 is Overview.
		/// </summary>
		private string[] fileType;
		/// <summary>
		/// Quota units per partition; OptimiseTime replaces this array with a new one.
		/// </summary>
		private ushort[] quota;
		/// <summary>
		/// User file sizes in KB; the constructors overwrite used entries with the size that fills
		/// the rounded physical file.
		/// </summary>
		private ushort[] userFileSize;
		/// <summary>
		/// Usable KB per file as a float, keeping half-KB fractions that the rounded FileSize
		/// loses.
		/// </summary>
		private float[] realUserFileSize;
		private ushort[] physicalFileSize;
		private ushort[] headerSize;
		private ushort[] minWriteSizeInSectors;
		/// <summary>
		/// Total card size in sectors, the basis of GetFilesPerQuota.
		/// </summary>
		private uint CFSizeInSectors;
		public bool[] Used;


		/// <summary>
		/// Bytes per stored sample or record; UpdateDataRates overwrites the Wave entry and zeroes
		/// the Overview, Event and Log entries.
		/// </summary>
		internal ushort[] SampleSize;
		internal float[] SampleRate;
		private float timeHistoryRate;
		private AudioQuality audioQuality;


		private int timedMeasurementDuration;
		private CapAChunk capa;


		private string boardRevision;
		private Version version;


		/// <summary>
		/// Audio file size in KB used by OptimiseFileSize; on the new file system 3758 KB plus 4
		/// flush sectors fills exactly 235 clusters.
		/// </summary>
		protected virtual ushort DefaultAudioFileSize => 3758;

        /// <summary>
        /// Applied only as the floor of the Wave quota in OptimiseTime and as the fallback of
        /// OptimiseWave.
        /// </summary>
        protected virtual ushort MinimumQuotaPerPartition => 4;

        public float TimeHistoryRate
		{
			get
			{
				return this.timeHistoryRate;
			}
			set
			{
				this.timeHistoryRate = value;
				this.UpdateDataRates();
			}
		}

		public AudioQuality AudioQuality
		{
			get
			{
				return this.audioQuality;
			}
			set
			{
				this.audioQuality = value;
				this.UpdateDataRates();
			}
		}
		public int TimedMeasurementDuration
		{
			get
			{
				return timedMeasurementDuration;
			}
			set
			{
				this.timedMeasurementDuration = value;
				this.UpdateDataRates();
			}
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the internal quotas through it; a zero for any
		/// named partition is reported as 1.
		/// </summary>
		public ushort[] GetQuota
		{
			get 
			{
				ushort[] temp = new ushort[quota.Length];
				this.quota.CopyTo(temp, 0);
				for(int i = 0; i < fileType.Length; ++i)
				{
					if (fileType[i] != null && fileType[i].Length > 0)
						if(temp[i] == 0)
							temp[i] = 1;
				}
				return temp;
			}
		}

		/// <summary>
		/// Wave is partition 0 in both constructors.
		/// </summary>
		public ushort AudioQuota
		{
			set
			{
				this.quota[0] = value;
			}
			get
			{
				return this.quota[0];
			}
		}

		public ushort[] FileSize
		{
			get
			{
				return this.userFileSize;
			}
		}

		public float[] RealFileSize
		{
			get
			{
				return this.realUserFileSize;
			}
		}

		public ushort[] PhysicalFileSize
		{
			get
			{
				return this.physicalFileSize;
			}
		}

		public String[] FileType
		{
			get
			{
				return this.fileType;
			}
		}

		/// <summary>
		/// Uses System.Version ordering, where a missing component sorts below zero, so 2.4.0
		/// already counts as newer than 2.4. The Nova override also applies inside the base
		/// constructor, because virtual calls dispatch to the derived type.
		/// </summary>
		public virtual bool IsNewFileSystem
		{
			get
			{
				return this.version > new Version(2, 4);
			}
		}

		public OptimiseFileSystem(SettingsStream settings)
		{
			SysCChunk sysChunk = (SysCChunk) settings.Chunks["sys"];
			capa = (CapAChunk) settings.Chunks["cap"];
			IdAChunk idChunk = (IdAChunk) settings.Chunks["id"];

			boardRevision = idChunk.boardRevision;
			version = idChunk.FirmwareVersion;

			fileType = new String[8];
			fileType[0] = "Wave";
			fileType[1] = "SPL";
			fileType[2] = "LeqPeak";
			fileType[3] = "Octave";
			fileType[4] = "Octave3";
            fileType[5] = "Overview";
			fileType[6] = "Event";
			fileType[7] = "Log";


			headerSize = sysChunk.fsHeaderSizeInBytes;
			minWriteSizeInSectors = sysChunk.fsDataWriteSizeInSectors;
			SampleSize = sysChunk.fsTimeHistoryRecordSizeInBytes;
			quota = sysChunk.fsPartitionSize;
			userFileSize = sysChunk.fsFileSize;

			realUserFileSize = new float[8];
			
			CFSizeInSectors = sysChunk.fsTotalSize;
			
			SampleRate = new float[8];
			physicalFileSize = new ushort[8];
			Used = new bool[8];
			// At most one of Octave and Octave3 is marked used, since Octave needs its flag
			// without the third-octave flag; FixOctaveAndThird later copies the used one's quota
			// to the other.
			for (int i = 0; i < fileType.Length; ++i)
			{
				switch (fileType[i])
				{
					case "Wave":
						Used[i] = capa.basic.HasFlag(CapBasicModes.VoiceTag) || capa.basic.HasFlag(CapBasicModes.Audio);
						break;
					case "SPL":
						Used[i] = true;
						break;
					case "LeqPeak":
                        Used[i] = capa.basic.HasFlag(CapBasicModes.Integrating);
                        break;
					case "Octave":
						Used[i] = capa.octave.HasFlag(CapOctaveModes.Octave) && !capa.octave.HasFlag(CapOctaveModes.ThirdOctave);
						break;
					case "Octave3":
						Used[i] = capa.octave.HasFlag(CapOctaveModes.ThirdOctave);
						break;
                    case "Overview":
                        Used[i] = this.IsNewFileSystem;
                        break;
                    case "Event":
                        Used[i] = capa.advanced.HasFlag(CapAdvancedModes.NoiseEvents);
                        break;
					case "Log":
						Used[i] = capa.specialInstruments.HasFlag(CapSpecialInstruments.Invictus);
						break;
					default:
						Used[i] = false;
						break;
				}
			}

			// The physical size comes from the requested user size, then the real and optimized
			// sizes come from that physical size, so the user size is overwritten last. Example,
			// new-system wave: 3000 KB → 6000 + 4 sectors → 188 clusters → 3008 KB → 3006 KB.
			for (int i = 0; i < fileType.Length; ++i)
			{
				if (Used[i])
				{
					physicalFileSize[i] = this.GetPhysicalFileSize(fileType[i] == "Wave", IsNewFileSystem, userFileSize[i], headerSize[i], minWriteSizeInSectors[i]);
					realUserFileSize[i] = this.GetRealUserFileSize(fileType[i] == "Wave", IsNewFileSystem, physicalFileSize[i], headerSize[i], minWriteSizeInSectors[i]);
					userFileSize[i] = this.GetOptimizedUserFileSize(fileType[i] == "Wave", IsNewFileSystem, physicalFileSize[i], headerSize[i], minWriteSizeInSectors[i]);
				}
			}

			RecAChunk recChunk = (RecAChunk) settings.Chunks["rec"];

			// StorageInterval is divided into 1000, e.g. 125 → 8; because the division is in
			// float, a zero interval gives infinity rather than an exception.
			timeHistoryRate = 1000.0f / recChunk.StorageInterval;

			UsrBChunk usrChunk = (UsrBChunk) settings.Chunks["usr"];

			audioQuality = usrChunk.AudioQuality;

			// Runs last because it reads the audio quality and time-history rate set just above.
			this.UpdateDataRates();
		}

		/// <summary>
		/// The caller's arrays are stored, not copied, so the size calculations and UpdateDataRates
		/// write their results into fileSize and samplesize in place.
		/// </summary>
		public OptimiseFileSystem(ushort[] headerSize, ushort[] minWrite, ushort[] samplesize, ushort[] quota, ushort[] fileSize, uint totalSize, float timeHistoryRate, AudioQuality audio, string boardRevision, CapAChunk capabilities, Version version)
		{
			this.capa = capabilities;
			this.boardRevision = boardRevision;
			this.version = version;
			fileType = new String[8];
			fileType[0] = "Wave";
			fileType[1] = "SPL";
			fileType[2] = "LeqPeak";
			fileType[3] = "Octave";
			fileType[4] = "Octave3";
            fileType[5] = "Overview";
			fileType[6] = "Event";
			fileType[7] = "Log";


			this.headerSize = headerSize;
			this.minWriteSizeInSectors = minWrite;
			this.SampleSize = samplesize;
			this.quota = quota;
			this.userFileSize = fileSize;
			realUserFileSize = new float[8];
			this.CFSizeInSectors = totalSize;

			this.SampleRate = new float[8];
			this.physicalFileSize = new ushort[8];
			Used = new bool[8];
			for (int i = 0; i < fileType.Length; ++i)
			{
				switch (fileType[i])
				{
					case "Wave":
						// Unlike the settings constructor, this one counts Wave as used whatever
						// the audio and voice-tag flags say.
						this.Used[i] = true;
						break;
					case "SPL":
						this.Used[i] = true;
						break;
					case "LeqPeak":
						this.Used[i] = this.capa.basic.HasFlag(CapBasicModes.Integrating);
						break;
					case "Octave":
						this.Used[i] = this.capa.octave.HasFlag(CapOctaveModes.Octave) && !this.capa.octave.HasFlag(CapOctaveModes.ThirdOctave);
						break;
					case "Octave3":
						this.Used[i] = this.capa.octave.HasFlag(CapOctaveModes.ThirdOctave);
						break;
                    case "Overview":
                        Used[i] = this.IsNewFileSystem;
                        break;
                    case "Event":
                        this.Used[i] = this.capa.advanced.HasFlag(CapAdvancedModes.NoiseEvents);
                        break;
					case "Log":
						this.Used[i] = this.capa.specialInstruments.HasFlag(CapSpecialInstruments.Invictus);
						break;
					default:
						this.Used[i] = false;
						break;
				}
			}

			for (int i = 0; i < fileType.Length; ++i)
			{
				if (this.Used[i])
				{
					this.physicalFileSize[i] = this.GetPhysicalFileSize(fileType[i] == "Wave", this.IsNewFileSystem, this.userFileSize[i], this.headerSize[i], this.minWriteSizeInSectors[i]);
					this.realUserFileSize[i] = this.GetRealUserFileSize(fileType[i] == "Wave", this.IsNewFileSystem, this.physicalFileSize[i], this.headerSize[i], this.minWriteSizeInSectors[i]);
					this.userFileSize[i] = this.GetOptimizedUserFileSize(fileType[i] == "Wave", this.IsNewFileSystem, this.physicalFileSize[i], this.headerSize[i], this.minWriteSizeInSectors[i]);
				}
			}

			this.timeHistoryRate = timeHistoryRate;

			this.audioQuality = audio;

			this.UpdateDataRates();
		}

		/// <summary>
		/// Writes bytes per sample and samples per second for the current quality; e.g. Good gives
		/// 2 × 48000 = 96000 bytes per second. A quality not listed leaves both values unchanged.
		/// </summary>
		protected virtual void GetAudioQualityInfo(ref ushort sampleSize, ref float sampleRate)
		{

			switch (this.audioQuality)
			{
				case AudioQuality.Standard:
					sampleSize = 2;
					sampleRate = 16 * 1000;
					break;
				case AudioQuality.Studio:
					sampleSize = 4;
					sampleRate = 96 * 1000;
					break;
				case AudioQuality.Compressed:
					sampleSize = 1;
					sampleRate = 8 * 1000;
					break;
				case AudioQuality.Good:
					sampleSize = 2;
					sampleRate = 48 * 1000;
					break;
				case AudioQuality.High:
					sampleSize = 3;
					sampleRate = 48 * 1000;
					break;
			}
		}


		/// <summary>
		/// Every setter of rate, quality or duration calls this. SPL and LeqPeak follow the
		/// time-history rate, both octave types cap it at 16, and the other types get zero size and
		/// rate.
		/// </summary>
		private void UpdateDataRates()
		{
			for (int index = 0; index < this.fileType.Length; index++)
			{
				switch (this.fileType[index])
				{
					case "Wave":
						this.GetAudioQualityInfo(ref this.SampleSize[index], ref this.SampleRate[index]);
						break;
					case "SPL":
						this.SampleRate[index] = this.timeHistoryRate;
						break;
					case "LeqPeak":
						this.SampleRate[index] = this.timeHistoryRate;
						break;
					case "Octave":
						this.SampleRate[index] = Math.Min(this.timeHistoryRate, 16);
						break;
					case "Octave3":
						this.SampleRate[index] = Math.Min(this.timeHistoryRate, 16);
						break;
					default:
						this.SampleSize[index] = 0;
						this.SampleRate[index] = 0;
						break;
				}
			}
		}

		//Number of "secs per file"
		internal float GetSecondsPerFile(ushort sampleSize, float sampleRate, float realUserFileSize)
		{
			// Bytes per second; the file's KB become bytes and are divided by it, e.g. 3758 KB at
			// 2 × 16000 gives 3758 × 1024 / 32000 ≈ 120.3 s.
			float dataRate = sampleSize * sampleRate;

			return
				realUserFileSize
				* BYTES_PER_KB / dataRate;
		}

		/// <summary>
		/// Counts the files of a given physical size that fit in a quota share of the card. The
		/// card's 128-cluster groups are split into 1024 quota units, and both the share and the
		/// file size are doubled before dividing.
		/// </summary>
		internal int GetFilesPerQuota(ushort Quota, ushort physicalFileSize)
		{
			// Clusters on the card less 128; the total must exceed 4096 sectors or this unsigned
			// subtraction wraps.
			uint clusterSize = CFSizeInSectors / SECTORS_PER_CLUSTER;
			clusterSize -= 128;

			// For this exact card size the cluster count is replaced by a fixed value.
			if(this.CFSizeInSectors == 62537328)
			{
				clusterSize = 1953331;
			}


			uint totalNumberOfClusters = clusterSize / 128;
			totalNumberOfClusters--;

			uint numberOfClusterPartitions;
			uint numberOfSectorPartitions;
			// For large cards the group count is shifted right by 3 before the multiply and by 7
			// after it, which is still a division by 1024 overall; shifting first keeps the
			// product within uint.
			if (totalNumberOfClusters >= 4194304) //2^22
			{
				numberOfClusterPartitions = totalNumberOfClusters >> 3;
				numberOfSectorPartitions = ((Quota * numberOfClusterPartitions) >> 7);
			}
			else
			{
				numberOfSectorPartitions = ((Quota * totalNumberOfClusters) >> 10);
			}

			// Example: 4,000,000 sectors → 124872 clusters → 974 groups; quota 100 → 100 × 974 >>
			// 10 = 95 → 95 × 8192 − 1 = 778239.
			uint quotaSize = numberOfSectorPartitions * 128 * SECTORS_PER_CLUSTER * 2;
			if(quotaSize > 0)
				quotaSize-=1;
			
			// The shift applies after the arithmetic: 48 KB → 96 sectors → 192, plus 1 → 193, so
			// the example above holds 778239 / 193 = 4032 files.
			uint numberOfSectorsPerFile = ((uint)physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR << 1);
			numberOfSectorsPerFile += 1;

			return (int)(quotaSize / numberOfSectorsPerFile);			
		}

		public TimeSpan CalculatePartitionDuration(int partition)
		{
			return this.CalculatePartitionDuration(partition, this.quota[partition]);
		}

		/// <summary>
		/// Counts one file fewer than fit, times the seconds each file records; e.g. 4032 files of
		/// 40 KB at 16 bytes × 8 per second last 320 s each, giving 4031 × 320 s ≈ 358 hours.
		/// </summary>
		private TimeSpan CalculatePartitionDuration(int partition, ushort quota)
		{
			var filesPerQuota = this.GetFilesPerQuota(quota, this.physicalFileSize[partition]) - 1;
			var secPerFile = this.GetSecondsPerFile(this.SampleSize[partition], this.SampleRate[partition], this.realUserFileSize[partition]);
			// A zero data rate (unused or unknown type) gives an infinite seconds-per-file, or NaN
			// with no file size; it is treated as zero so the duration stays finite.
			if (!float.IsFinite(secPerFile)) secPerFile = 0;
			return TimeSpan.FromSeconds(filesPerQuota * secPerFile);
		}


		/// <summary>
		/// Physical size in KB, rounded up to whole 16 KB clusters after adding header and flush
		/// sectors. The result is cast to ushort, so it must stay below 65536 KB.
		/// </summary>
		private ushort GetPhysicalFileSize(bool wavefile, bool newFileSystem, ushort userFileSize, ushort headerSize, ushort minWriteSizeInSectors)
		{
			if (userFileSize == 0)
				return 0;

			ushort PSize;
			int flush;

			// On the new system, wave files add 4 sectors. Other files first drop to whole write
			// blocks, then add one block plus 4 sectors, e.g. with 8-sector writes 29 KB → 58 → 56
			// + 12 = 68 sectors → 3 clusters = 48 KB. minWriteSizeInSectors must be nonzero.
			if (newFileSystem)
			{
				if (wavefile)
				{
					flush = 2 + 1 + 1;

					PSize = (ushort) (Math.Ceiling((double) (((userFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) + flush) / 32f)) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR / BYTES_PER_KB);

					return PSize;
				}

				flush = 2 + minWriteSizeInSectors + 2;
				PSize = (ushort) (Math.Ceiling((double)(((userFileSize * BYTES_PER_KB / BYTES_PER_SECTOR / minWriteSizeInSectors * minWriteSizeInSectors) + flush) / 32f)) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR / BYTES_PER_KB);
				return PSize;
			}

			if (wavefile)
			{
				// Old-system wave: data sectors plus header sectors plus one, counted in clusters
				// of 512 / 16 = 32 sectors; e.g. 974 KB with a 512-byte header → 1950 sectors → 61
				// clusters = 976 KB.
				float flushedPages = ((userFileSize * BYTES_PER_KB) / BYTES_PER_SECTOR) + (headerSize / BYTES_PER_SECTOR) + 1;
				PSize = (ushort) (Math.Ceiling(flushedPages / (BYTES_PER_SECTOR / 16)) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR / BYTES_PER_KB);
				return PSize;
			}

            int toAdd = 0;

			// Old non-wave files add 2 KB for a 1 KB header or 1.5 KB for a 512-byte header, else
			// nothing, plus one write block; e.g. 29 KB, 512-byte header, 8-sector writes → 61 + 8
			// = 69 sectors → 48 KB.
			if (headerSize == BYTES_PER_KB)
				toAdd = 2 * BYTES_PER_KB;
			else if (headerSize == BYTES_PER_SECTOR)
				toAdd = 1 * BYTES_PER_KB + BYTES_PER_SECTOR;
			

			PSize = (ushort) (Math.Ceiling((double) ((minWriteSizeInSectors + ((userFileSize * BYTES_PER_KB + toAdd) / BYTES_PER_SECTOR)) / 32f)) * SECTORS_PER_CLUSTER * BYTES_PER_SECTOR / BYTES_PER_KB);
			return PSize;
		}

		/// <summary>
		/// Inverse of GetPhysicalFileSize: the whole KB of user data that fill the given physical
		/// size after the same overheads. Non-wave branches divide by minWriteSizeInSectors, which
		/// must be nonzero.
		/// </summary>
		private ushort GetOptimizedUserFileSize(bool waveFile, bool newFileSystem, ushort physicalFileSize, ushort headerSize, ushort minWriteSizeInSectors)
		{
			if (physicalFileSize == 0)
				return 0;

			if (newFileSystem)
			{
				if (waveFile)
				{
					int flushedPages = 3 + 1;

					// E.g. 3760 KB → 7520 − 4 sectors → 3758 KB.
					return (ushort)(((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - flushedPages) * 512f / 1024f);
				}
				else
				{
					int flushedPages = 2 + minWriteSizeInSectors + 2;
					// Integer division keeps whole write blocks: 48 KB with 8-sector writes → 96 −
					// 12 = 84 → 80 sectors → 40 KB. That is more than the 29 KB requested, since
					// the spare cluster space is now counted.
					return (ushort)Math.Ceiling((double)((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR - flushedPages) / minWriteSizeInSectors * minWriteSizeInSectors * 512f / 1024f));
				}
			}

			if (waveFile)
			{
				// E.g. 976 KB with a 512-byte header → 1952 − 1 − 1 = 1950 sectors → 975 KB.
				float flushedPages = (physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (headerSize / BYTES_PER_SECTOR) - 1;
				return (ushort) (flushedPages * BYTES_PER_SECTOR / BYTES_PER_KB);
			}
			else
			{
				// Three header-sized blocks and one write block are removed before keeping whole
				// blocks: 48 KB, 512-byte header, 8-sector writes → 96 − 3 − 8 = 85 → 80 sectors →
				// 40 KB.
				return (ushort) Math.Ceiling((double) (
					((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) -
					(3 * headerSize / BYTES_PER_SECTOR) - minWriteSizeInSectors)
					/ minWriteSizeInSectors
					* minWriteSizeInSectors * 512f / 1024f));
			}
		}

		/// <summary>
		/// Same formulas as GetOptimizedUserFileSize, but returned as a float without rounding up;
		/// e.g. 81 sectors gives 40.5 KB here and 41 there.
		/// </summary>
		private float GetRealUserFileSize(bool waveFile, bool newFileSystem, ushort physicalFileSize, ushort headerSize, ushort minWriteSizeInSectors)
		{
			if (physicalFileSize == 0)
				return 0;

			if (newFileSystem)
			{
				if (waveFile)
				{
					int flushedPages = 3 + 1;

					return (physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR - flushedPages) * 512f / BYTES_PER_KB;
				}
				else
				{
					int flushedPages = 2 + minWriteSizeInSectors + 2;

					return (float)((physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR - flushedPages) / minWriteSizeInSectors * minWriteSizeInSectors) * 512f / BYTES_PER_KB;
				}
			}

			if (waveFile)
			{
				// Integer arithmetic, so an odd count such as 1951 sectors gives 975 KB with no
				// half.
				int flushedPages = (physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR) - (headerSize / BYTES_PER_SECTOR) - 1;
				return flushedPages * BYTES_PER_SECTOR / BYTES_PER_KB;
			}
			else
			{
				int flushedPages = 3 * headerSize / BYTES_PER_SECTOR;
				return (physicalFileSize * BYTES_PER_KB / BYTES_PER_SECTOR - flushedPages - minWriteSizeInSectors) / minWriteSizeInSectors * minWriteSizeInSectors * 0.5f; //(== 512f / 1024f)
			}
		}

		/// <summary>
		/// Same as OptimiseTime(false), so the Overview quota is recomputed rather than kept.
		/// </summary>
		public void OptimiseTime()
		{
			this.OptimiseTime(false);
		}

		/// <summary>
		/// Hands out the leftover units one per round. If Overview is used and its total entries
		/// fall below the smallest file count of SPL, LeqPeak, Octave and Octave3, Overview gets
		/// the unit. Otherwise the measurement partition with the shortest duration gets it. E.g.
		/// Wave 935, SPL, LeqPeak and Octave at 1 and Event at 3, with the rest unused, leave 1022
		/// − 941 = 81 units.
		/// </summary>
		public void OptimiseTime(bool lockOverview)
		{

			int waveIndex = this.GetPartitionIndex("Wave");
			int overviewIndex = this.GetPartitionIndex("Overview");
			int eventIndex = this.GetPartitionIndex("Event");
			int logIndex = this.GetPartitionIndex("Log");

			ushort[] optQuotas = this.PrepareQuotasForOptimisation(lockOverview);

			// Wave gets at least the minimum, even when it is not marked used.
			if (optQuotas[waveIndex] < this.MinimumQuotaPerPartition)
				optQuotas[waveIndex] = this.MinimumQuotaPerPartition;

			int quotasLeft = OptimiseFileSystem.TOTAL_QUOTAS;

			for (int i = 0; i < optQuotas.Length; i++)
				quotasLeft -= optQuotas[i];

			int partitionToIncreaseQuota = -1;

			// The starting candidate is the first used measurement partition; both constructors
			// always mark SPL used, so this is index 1.
			for (int i = 0; i < this.Used.Length; i++)
			{
				if (this.Used[i] && this.fileType[i] != "Wave" && this.fileType[i] != "Overview" && this.fileType[i] != "Event" && this.fileType[i] != "Log")
				{
					partitionToIncreaseQuota = i;
					break;
				}
			}

			// With no measurement partition, Wave takes every remaining unit because no duration
			// can undercut it.
			if (partitionToIncreaseQuota == -1 && waveIndex != -1)
				partitionToIncreaseQuota = waveIndex;

			int minOverviewEntryPerFile = 0;

			if (this.Used[overviewIndex])
				minOverviewEntryPerFile = this.GetMinOverviewMeasEntryPerFile();

			// The loop does not run when the starting quotas already use the whole total.
			while (quotasLeft > 0)
			{
				//If there are Overview Entries, we must check if there are less than the minimum of Entries in the Overview Partirion
				if (this.Used[overviewIndex])
				{
					int[] NumberOfFiles = new int[this.Used.Length];

					// Zero doubles as "not set yet", so a partition that fits no files is replaced
					// by the next one.
					int minFiles = 0;

					for (int i = 0; i < NumberOfFiles.Length; i++)
					{
						if (this.Used[i])
						{
							NumberOfFiles[i] = this.GetFilesPerQuota(optQuotas[i], this.physicalFileSize[i]);

							if (i != waveIndex && i != overviewIndex && i != eventIndex && i != logIndex)
							{
								if (minFiles != 0)
								{
									if (NumberOfFiles[i] < minFiles)
										minFiles = NumberOfFiles[i];
								}
								else
								{
									minFiles = NumberOfFiles[i];
								}
							}
						}

					}

					// E.g. 5 entries per file in 100 Overview files give 500 entries; if the
					// smallest measurement partition holds 400 files, Overview gets no unit this
					// round.
					if ((minOverviewEntryPerFile * NumberOfFiles[overviewIndex]) < minFiles)
					{
						// If there are less Overview entries than the minimum of the others partitions, then increase Overview quota
						optQuotas[overviewIndex] = (ushort) (optQuotas[overviewIndex] + 1);
						--quotasLeft;
						continue;
					}
				}

				TimeSpan[] durations = new TimeSpan[optQuotas.Length];

				// Ties keep the earlier candidate because the comparison is strict.
				int partitionToDecreaseDuration = partitionToIncreaseQuota;

				for (int i = 0; i < this.Used.Length; i++)
					if (this.Used[i] && this.fileType[i] != "Wave" && this.fileType[i] != "Overview" && this.fileType[i] != "Event" && this.fileType[i] != "Log")
						durations[i] = CalculatePartitionDuration(i, optQuotas[i]);

				for (int i = 0; i < durations.Length; i++)
					if (this.Used[i] && this.fileType[i] != "Wave" && this.fileType[i] != "Overview" && this.fileType[i] != "Event" && this.fileType[i] != "Log")
						if (durations[i] < durations[partitionToDecreaseDuration])
							partitionToDecreaseDuration = i;

				optQuotas[partitionToDecreaseDuration] = (ushort) (optQuotas[partitionToDecreaseDuration] + 1);
				--quotasLeft;
			}
			// From here the internal quota is this new array.
			quota = optQuotas;

			this.FixOctaveAndThird();
		}

		/// <summary>
		/// Counts whole write blocks after the 4 flush sectors and one block, then halves them: 48
		/// KB with 8-sector writes → (96 − 12) / 8 = 10 → 5 entries. The float divide and multiply
		/// cancel, so only the last integer divisions round.
		/// </summary>
		public int GetMinOverviewMeasEntryPerFile()
		{
			int overviewIndex = this.GetPartitionIndex("Overview");
			return (int)((float)(this.physicalFileSize[overviewIndex] * BYTES_PER_KB / BYTES_PER_SECTOR - (2 + this.minWriteSizeInSectors[overviewIndex] + 2)) / (float)this.minWriteSizeInSectors[overviewIndex] * this.minWriteSizeInSectors[overviewIndex]) / this.minWriteSizeInSectors[overviewIndex] / 2;
		}
		/// <summary>
		/// The same block count minus one, e.g. 10 − 1 = 9 entries.
		/// </summary>
		public int GetMaxOverviewMeasEntryPerFile()
		{
			int overviewIndex = this.GetPartitionIndex("Overview");
			return (int)((float)(this.physicalFileSize[overviewIndex] * BYTES_PER_KB / BYTES_PER_SECTOR - (2 + this.minWriteSizeInSectors[overviewIndex] + 2)) / (float)this.minWriteSizeInSectors[overviewIndex] * this.minWriteSizeInSectors[overviewIndex]) / this.minWriteSizeInSectors[overviewIndex] - 1;
		}

		/// <summary>
		/// Entries per file times one file fewer than the quota holds, as in
		/// CalculatePartitionDuration.
		/// </summary>
		public int GetMinOverviewMeasEntryInPartition(ushort quota)
		{
			int overviewIndex = this.GetPartitionIndex("Overview");
			int entriesPerFile = this.GetMinOverviewMeasEntryPerFile();
			return (this.GetFilesPerQuota(quota, this.physicalFileSize[overviewIndex]) - 1) * entriesPerFile;
		}

		public int GetMaxOverviewMeasEntryInPartition(ushort quota)
		{
			int overviewIndex = this.GetPartitionIndex("Overview");
			int entriesPerFile = this.GetMaxOverviewMeasEntryPerFile();
			return (this.GetFilesPerQuota(quota, this.physicalFileSize[overviewIndex]) - 1) * entriesPerFile;
		}

		/// <summary>
		/// Returns the last matching index, or 0 (Wave's index) when no name matches.
		/// </summary>
		public int GetPartitionIndex(string name)
		{
			int partitionIndex = 0;
			for (int i = 0; i < this.fileType.Length; i++)
			{
				if (this.fileType[i] == name)
				{
					partitionIndex = i;
				}
			}
			return partitionIndex;
		}

		/// <summary>
		/// Copies the quota of whichever octave partition is used into the unused one; nothing
		/// changes when neither is used.
		/// </summary>
		private void FixOctaveAndThird()
		{
			for (int i = 0; i < this.fileType.Length; i++)
			{
				if (this.fileType[i] == "Octave3" && this.Used[i])
				{
					for (int j = 0; j < this.fileType.Length; j++)
					{
						if (this.fileType[j] == "Octave" && !this.Used[j])
						{
							this.quota[j] = this.quota[i];
							break;
						}
					}
					break;
				}
				if (this.fileType[i] == "Octave" && this.Used[i])
				{
					for (int j = 0; j < this.fileType.Length; j++)
					{
						if (this.fileType[j] == "Octave3" && !this.Used[j])
						{
							this.quota[j] = this.quota[i];
							break;
						}
					}
					break;
				}
			}
		}

		public void OptimiseTimedMeasurements()
		{
			this.OptimiseTime();
		}

		/// <summary>
		/// Counts how many timed measurements fit, each needing whole files rounded up; e.g. 3600 s
		/// at 320 s per file needs 12 files, so 4032 files give 336. Overview, Event and Log give
		/// 0.
		/// </summary>
		internal float CalculateNumberOfTimedMeasurements(int partition, ushort quota)
		{
			if (this.fileType[partition] != "Overview" && this.fileType[partition] != "Event" && this.fileType[partition] != "Log")
			{
				var filesPerQuota = this.GetFilesPerQuota(quota, this.physicalFileSize[partition]);
				var secoundsPerFile = this.GetSecondsPerFile(this.SampleSize[partition], this.SampleRate[partition], this.realUserFileSize[partition]);
				var numberOfTimedMeasurements = (int)Math.Ceiling(this.timedMeasurementDuration / secoundsPerFile);
				return filesPerQuota / (float)numberOfTimedMeasurements;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Smallest count over used partitions with a file size and a quota. Starting at 1 skips
		/// Wave, and index 5 (Overview) is also skipped; the result is -1 when nothing qualifies.
		/// </summary>
		public float TimedMeasurementsCount
		{
			get
			{
				float tempNumberOfMeasurements = -1;

				for (int i = 1; i < this.quota.Length; i++)
					if (i != 5 && this.Used[i] && FileSize[i] > 0 && quota[i] > 0 && FileType[i] != null && fileType[i].Length > 0 && fileType[i] != "Event" && fileType[i] != "Log")	// Must be used,and quota 0 < x < max,fileType must exist
					{
						float temp = this.CalculateNumberOfTimedMeasurements(i, this.quota[i]);
						if (temp < tempNumberOfMeasurements || tempNumberOfMeasurements == -1)
						{
							tempNumberOfMeasurements = temp;
						}
					}
				return tempNumberOfMeasurements;
			}
		}


		private ushort[] PrepareQuotasForOptimisation()
		{
			return this.PrepareQuotasForOptimisation(false);
		}
		/// <summary>
		/// Starting quotas: Wave keeps its value and so does a locked Overview, Event starts at 3,
		/// other used partitions at 1, unused ones at 0.
		/// </summary>
		private ushort[] PrepareQuotasForOptimisation(bool lockOverview)
		{

			ushort[] optimizedQuotas = new ushort[this.quota.Length];
			for (int i = 0; i < optimizedQuotas.Length; i++)
				if (this.Used[i])
				{
					if (this.fileType[i] == "Wave")
						optimizedQuotas[i] = this.quota[i];
					else if ((this.fileType[i] == "Overview") & lockOverview)
						optimizedQuotas[i] = this.quota[i];
					else if (this.fileType[i] == "Event")
						optimizedQuotas[i] = 3;
					else if (this.fileType[i] == "Log")
						optimizedQuotas[i] = 1;
					else
						optimizedQuotas[i] = 1;
				}
				else
				{
					optimizedQuotas[i] = 0;
				}

			return optimizedQuotas;
		}

		/// <summary>
		/// Only the user sizes are replaced; physical and real sizes keep the values computed at
		/// construction.
		/// </summary>
		public void OptimiseFileSize()
		{
			this.userFileSize = this.OptimiseFileSize(this.capa, this.boardRevision);
		}

		/// <summary>
		/// Sizes in KB by partition index. With voice tag but no audio, Wave gets 2894 KB when
		/// BoardRevision.IsRevE holds and 974 KB otherwise.
		/// </summary>
		internal ushort[] OptimiseFileSize(CapAChunk capa, string boardRevision)
		{
			ushort[] fileSize = new ushort[8];

			fileSize[0] = DefaultAudioFileSize;
			fileSize[1] = (ushort)29;
			fileSize[2] = (ushort)44;
			fileSize[3] = (ushort)60;
			fileSize[4] = (ushort)180;
			fileSize[5] = (ushort)29;
			fileSize[6] = (ushort)29;
			fileSize[7] = (ushort)29;

			if (capa.basic.HasFlag(CapBasicModes.Audio))
			{
				fileSize[0] = DefaultAudioFileSize;
			}
			else if (capa.basic.HasFlag(CapBasicModes.VoiceTag))
			{
				if (BoardRevision.IsRevE(boardRevision))
					fileSize[0] = 2894;
				else
					fileSize[0] = 974;
			}

			return fileSize;
		}

		public void OptimiseWave()
		{
			int waveIndex = this.GetPartitionIndex("Wave");

			this.quota[waveIndex] = this.OptimiseWave(capa);
		}
		/// <summary>
		/// Wave quota out of the 1022 units: with audio it is 750, 875 or 935 by octave mode; with
		/// voice tag it is 750, 875, 941 when integrating, else 987; with neither, the minimum.
		/// </summary>
		internal ushort OptimiseWave(CapAChunk capa)
		{
			if (capa.basic.HasFlag(CapBasicModes.Audio))
			{
				if (capa.octave.HasFlag(CapOctaveModes.ThirdOctave))
					return 750;

				if (capa.octave.HasFlag(CapOctaveModes.Octave))
					return 875;

				return 935;
			}
			else if (capa.basic.HasFlag(CapBasicModes.VoiceTag))
			{
				if (capa.octave.HasFlag(CapOctaveModes.ThirdOctave))
					return 750;

				if (capa.octave.HasFlag(CapOctaveModes.Octave))
					return 875;
				
				if (capa.basic.HasFlag(CapBasicModes.Integrating))
					return 941;

				return 987;
			}

			return this.MinimumQuotaPerPartition;
		}
	}

	/// <summary>
	/// Always uses the new file system, a 5625 KB default audio file, a Wave floor of 10 units and
	/// one fixed audio format.
	/// </summary>
	public class OptimiseNovaFileSystem : OptimiseFileSystem
	{
		public override bool IsNewFileSystem => true;
		protected override ushort DefaultAudioFileSize => 5625;
        protected override ushort MinimumQuotaPerPartition => 10;

        public OptimiseNovaFileSystem(NovaSettingsStream settings)
			: base(settings)
		{
		}

		public OptimiseNovaFileSystem(ushort[] headerSize, ushort[] minWrite, ushort[] samplesize, ushort[] quota, ushort[] fileSize, uint totalSize, float timeHistoryRate, AudioQuality audio, string boardRevision, CapAChunk capabilities, Version version)
			: base(headerSize, minWrite, samplesize, quota, fileSize, totalSize, timeHistoryRate, audio, boardRevision, capabilities, version)
		{
		}
		/// <summary>
		/// Ignores the audio quality: every setting gives 4 × 48000 = 192000 bytes per second.
		/// </summary>
		protected override void GetAudioQualityInfo(ref ushort sampleSize, ref float sampleRate)
		{
			sampleSize = 4;
			sampleRate = 48 * 1000;
		}
	}
}
