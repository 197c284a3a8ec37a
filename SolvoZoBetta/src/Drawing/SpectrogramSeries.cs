/*
 * Keeps a list of blocks of per-band level samples for one spectrogram series and prepares them
 * for drawing. A series owns its blocks, and each block points back to it so
 * CalculateApproximateValues can read which approximations the series supports. Series methods
 * find blocks by time, trim overlaps and pad short gaps between neighbours. Each block reduces its
 * samples per band by max or Leq to about one value per pixel. It caches the result until the mode
 * or combine count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Drawing
{
	public class SpectrogramSeries
	{
		/// <summary>
		/// RemoveOverlaps and FillGaps compare neighbours by list position without sorting, so
		/// their results depend on blocks being added in start-time order.
		/// </summary>
		internal List<OctaveTimeHistoryBlock> Blocks { get; private set; }

		public string Type { get; private set; }

		public GraphApproximationType SupportedApproximations { get; private set; }
		public GraphRecalculationType SupportedRecalculation { get; private set; }

		public SpectrogramSeries(string type, GraphApproximationType approximations, GraphRecalculationType recalculation)
		{
			Type = type;
			Blocks = new List<OctaveTimeHistoryBlock>();
			SupportedApproximations = approximations;
			SupportedRecalculation = recalculation;
		}

		/// <summary>
		/// The back-reference is set before storing, because a block without it throws when
		/// approximated.
		/// </summary>
		public void AddBlock(OctaveTimeHistoryBlock block)
		{
			block.Series = this;
			Blocks.Add(block);
		}
		public void AddBlock(DateTime time, double sampleRate, IList<IList<float>> values)
		{
			OctaveTimeHistoryBlock block = new OctaveTimeHistoryBlock(time, sampleRate, values) { Series = this };
			Blocks.Add(block);
		}
		public IList<OctaveTimeHistoryBlock> FindBlocks(DateTime start, DateTime end)
		{
			var newBlocks = new List<OctaveTimeHistoryBlock>();
			foreach (OctaveTimeHistoryBlock block in Blocks)
			{
				// Together the four tests select every block that overlaps or touches the closed
				// range from start to end, including a block that encloses it.
				if ((block.StartTime >= start && block.EndTime <= end)
					|| block.StartTime <= start && block.EndTime >= start && block.EndTime <= end
					|| block.StartTime >= start && block.StartTime <= end && block.EndTime >= end
					|| block.StartTime < start && block.EndTime > end)
					newBlocks.Add(block);
			}
			return newBlocks;
		}
		/// <summary>
		/// Returns the first block in list order whose span contains time, with both ends included,
		/// or null if none does.
		/// </summary>
		public OctaveTimeHistoryBlock FindBlock(DateTime time)
		{
			foreach (OctaveTimeHistoryBlock block in Blocks)
			{
				if (block.StartTime <= time && block.EndTime >= time)
					return block;
			}
			return null;
		}
		public void RemoveOverlaps()
		{
			if (Blocks.Count > 1)
			{
				// Removes a block lying strictly inside another, then restarts the scan at the
				// first block, repeating until no nested block is left. Blocks that share a start
				// or end time are not treated as nested.
				for (int i = 0; i < Blocks.Count; i++)
				{
					var block = Blocks.Where(x => x.StartTime > Blocks[i].StartTime && x.EndTime < Blocks[i].EndTime);
					if (block.Any())
					{
						Blocks.Remove(block.First());
						i = -1;
					}
				}

				for (int i = 0; i < Blocks.Count - 1; i++)
				{
					if (Blocks[i].EndTime > Blocks[i + 1].StartTime)
					{
						// For example, if block i ends at 10:00:05, the next starts at 10:00:03
						// and SampleRate is 2, the 2 s overlap cuts 4 samples from every band of
						// block i. This pulls its derived EndTime back to the next start.
						double overlapSeconds = Blocks[i].EndTime.Subtract(Blocks[i + 1].StartTime).TotalSeconds;
						if (overlapSeconds > 0)
						{
							int ovSamples = (int)(overlapSeconds * Blocks[i].SampleRate);
							Blocks[i].TrimValues(Blocks[i].ValuesTable[0].Count - ovSamples);
						}
					}
				}
			}
		}
		/// <summary>
		/// Pads a gap of more than zero and at most gapLength seconds by repeating each band's last
		/// value at the end of the earlier block; for example, a 1.5 s gap at SampleRate 4 appends
		/// 6 samples per band. Each band list must accept Add.
		/// </summary>
		public void FillGaps(int gapLength)
		{
			if (Blocks.Count > 1)
			{
				for (int i = 0; i < Blocks.Count - 1; i++)
				{
					double gapSeconds = Blocks[i + 1].StartTime.Subtract(Blocks[i].EndTime).TotalSeconds;
					if (gapSeconds <= gapLength && gapSeconds > 0)
					{
						for (int p = 0; p < Blocks[i].ValuesTable.Count; p++)
						{
							float lastValue = Blocks[i].ValuesTable[p][Blocks[i].ValuesTable[p].Count - 1];
							// Add the end part of the gap
							int fillSamples = (int)(gapSeconds * Blocks[i].SampleRate);
							// The sample count is truncated, so a fractional remainder of the gap
							// stays open.
							for (int j = 0; j < fillSamples; j++)
								Blocks[i].ValuesTable[p].Add(lastValue);
						}
					}
				}
			}
		}

		public override int GetHashCode()
		{
			return (((unchecked(17 * 23) + base.GetHashCode()) * 23 + (Blocks != null ? Blocks.GetHashCode() : 0)) * 23 + SupportedApproximations.GetHashCode()) * 23 + SupportedRecalculation.GetHashCode();
		}
		public bool Equals(SpectrogramSeries value)
		{
			if (value == null)
				return false;
			if (ReferenceEquals(this, value))
				return true;
			if (base.Equals(value) && Equals(Blocks, value.Blocks) && SupportedApproximations.Equals(value.SupportedApproximations) && SupportedRecalculation.Equals(value.SupportedRecalculation))
				return true;
			return false;
		}
		public override bool Equals(object obj)
		{
			return Equals(obj as SpectrogramSeries);
		}
	}

	public class OctaveTimeHistoryBlock
	{
		public SpectrogramSeries Series { get; internal set; }

		public DateTime StartTime { get; private set; }
		/// <summary>
		/// Derived from the first band's sample count; for example, 600 samples at 10 per second
		/// end 60 s after StartTime.
		/// </summary>
		public DateTime EndTime { get { return StartTime.AddSeconds(ValuesTable[0].Count / SampleRate); } }
		public double SampleRate { get; private set; }
		public IList<IList<float>> ValuesTable { get; private set; }

		public GraphApproximationType CurrentApproximation { get; set; }
		public IList<IList<float>> ApproxValuesTable { get; set; }
		public int ApproxCombineCount { get; set; }

		public bool HasData { get { return ValuesTable != null && ValuesTable.Count > 0 && ValuesTable[0].Count > 0; } }
		public double ApproximationRatio { get { return (float)ValuesTable[0].Count / ApproxValuesTable[0].Count; } }
		public double SampleRateRatio { get { return 1.0 / SampleRate; } }
		public bool IsApproximating { get { return CurrentApproximation != GraphApproximationType.None; } }

		public OctaveTimeHistoryBlock(DateTime time, double sampleRate, IList<IList<float>> values)
		{
			StartTime = time;
			SampleRate = sampleRate;
			ValuesTable = values;
			CurrentApproximation = GraphApproximationType.None;
			ApproxValuesTable = new List<IList<float>>();
			ApproxCombineCount = 1;
		}

		internal void CalculateApproximateValues(GraphApproximationType requestedApproximation, double samplesPerPixel)
		{
			if (Series == null)
				throw new ArgumentException("Series not set! Use AddBlock when adding blocks the parent Series");

			// The value is truncated and then increased by one, so 2.7 samples per pixel combine 3
			// samples and anything below 1 still combines 1.
			int combineCount = (int)samplesPerPixel + 1;

			// Skips recomputation when the cached table already matches the requested mode and
			// combine count.
			if (CurrentApproximation == requestedApproximation && ApproxCombineCount == combineCount)
				return;

			IList<IList<float>> approxValues = null;

			if (requestedApproximation == GraphApproximationType.Max)
			{
				if (!this.Series.SupportedApproximations.HasFlag(GraphApproximationType.Max))
				{
					// Falls back to the raw table with combine count 1 and mode None.
					SolvoZo.SMS.Error.Logger.Warning("Spectrogram.Warning", "Series doesnt support max approximation! This will cause performance issues.", null);
					ApproxValuesTable = ValuesTable;
					ApproxCombineCount = 1;
					CurrentApproximation = GraphApproximationType.None;
					return;
				}
				CalculateMaxApproximation(ValuesTable, out approxValues, combineCount);
				CurrentApproximation = GraphApproximationType.Max;
			}
			else if (requestedApproximation == GraphApproximationType.Leq)
			{
				if (this.Series.SupportedApproximations.HasFlag(GraphApproximationType.Leq))
				{
					CalculateLeqApproximation(ValuesTable, out approxValues, 0, combineCount);
					CurrentApproximation = GraphApproximationType.Leq;
				}
				else if (this.Series.SupportedApproximations.HasFlag(GraphApproximationType.Max))
				{
					CalculateMaxApproximation(ValuesTable, out approxValues, combineCount);
					CurrentApproximation = GraphApproximationType.Max;
				}
				else
				{
					SolvoZo.SMS.Error.Logger.Warning("Graph.Warning", "Series doesnt support approximation! This will cause performance issues.", null);
					ApproxValuesTable = ValuesTable;
					ApproxCombineCount = 1;
					CurrentApproximation = GraphApproximationType.None;
					return;
				}
			}

			ApproxValuesTable = approxValues;
			ApproxCombineCount = combineCount;
		}

		private static void CalculateMaxApproximation(IList<IList<float>> data, out IList<IList<float>> dataApprox, int combineCount)
		{
			dataApprox = new List<IList<float>>(data.Count);

			for (int i = 0; i < data.Count; i++)
			{
				IList<float> dataLevels = data[i];
				// Each run of combineCount samples becomes its maximum, and a trailing partial run
				// adds one more value, so 7 samples with combineCount 3 give 3 values.
				IList<float> newData = new List<float>((dataLevels.Count / combineCount) + 1);

				float maxId = float.MinValue;
				for (int j = 0; j < dataLevels.Count; j++)
				{
					maxId = Math.Max(maxId, dataLevels[j]);

					//calculate max approximate values for each pixel
					if ((j + 1) % combineCount == 0)
					{
						newData.Add(maxId);
						maxId = float.MinValue;
					}
				}
				// float.MinValue marks an empty run, so nothing extra is added when the samples
				// divide evenly.
				if (maxId > float.MinValue)
					newData.Add(maxId);

				dataApprox.Add(newData);
			}
		}
		private static void CalculateLeqApproximation(IList<IList<float>> data, out IList<IList<float>> dataApprox, float emptyValue, int combineCount)
		{
			dataApprox = new List<IList<float>>(data.Count);
			foreach (var dataLevels in data)
			{
				dataApprox.Add(Extra.Converter.RecalculateLeq(dataLevels, combineCount, 0, dataLevels.Count, true, null, false, emptyValue, emptyValue));
			}
		}

		/// <summary>
		/// Replaces each band list with a new list holding at most newLength leading samples; a
		/// negative length leaves the bands empty.
		/// </summary>
		internal void TrimValues(int newLength)
		{
			for (int i = 0; i < ValuesTable.Count; i++)
				ValuesTable[i] = ValuesTable[i].Take(newLength).ToList();
		}
	}
}
