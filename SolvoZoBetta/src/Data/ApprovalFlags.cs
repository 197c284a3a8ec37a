/*
 * Converts between a list of approval authority names and a 16-bit mask, with one bit per known
 * name in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data
{
	public static class ApprovalFlags
	{
		public static ushort StringsToInt(IList<string> approvals)
		{
			// Unknown names are ignored. For example, CMI and PTB set bits 3 and 0 and return 9,
			// and IntToStrings(9) gives PTB then CMI.
			BitArray bits = new BitArray(16);
			bits.Set(0, approvals.Contains("PTB"));
			bits.Set(1, approvals.Contains("LNE"));
			bits.Set(2, approvals.Contains("Applus"));
			bits.Set(3, approvals.Contains("CMI"));
			bits.Set(4, approvals.Contains("GUM"));
			int[] array = new int[1];
			bits.CopyTo(array, 0);
			return (ushort)array[0];
		}
		public static IList<string> IntToStrings(ushort number)
		{
			List<string> list = new List<string>();
			BitArray bits = new BitArray(new int[] { number });

			if (bits.Get(0))
				list.Add("PTB");
			if (bits.Get(1))
				list.Add("LNE");
			if (bits.Get(2))
				list.Add("Applus");
			if (bits.Get(3))
				list.Add("CMI");
			if (bits.Get(4))
				list.Add("GUM");

			return list;
		}
	}
}
