/*
 * Serializable enumeration of three channels, each with a fixed numeric value.
 */
using System;

namespace SolvoZo.SMS.Data
{
	[Serializable]
	public enum Channel
	{
		/// <summary>
		/// Explicit values keep the stored numbers the same even if members are reordered.
		/// </summary>
		Release = 0, Beta = 1, RnD = 2
	}
}
