using System;


namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// Maps hardware ident strings to names; comparisons are ordinal and case-sensitive.
	/// </summary>
	public static class BoardRevision
	{
		/// <summary>
		///  for rev. E
		/// </summary>
		public const string OPTIMUS_REV_E		= "A142J1E";

		/// <summary>
		/// for rev. E (other)
		/// </summary>
		public const string OPTIMUS_REV_E_OTHER = "A142K1E";

		/// <summary>
		/// for rev. F
		/// </summary>
		[Obsolete("This identifier does not seem to be used on any board.")]
		public const string OPTIMUS_REV_F		= "A142K1F";

		/// <summary>
		/// for revs. F, G, and H
		/// </summary>
		public const string OPTIMUS_REV_F_G_H	= "A142J1G";

		/// <summary>
		/// for rev. 2H
		/// </summary>
		public const string OPTIMUS_REV_2H		= "A142J2H";
		/// <summary>
		/// Shown in setup as "J3A (PTB)".
		/// </summary>
		public const string OPTIMUS_2018_PTB	= "A142J3A";

		/// <summary>
		/// Optimus+ hardware revision
		/// </summary>
		public const string OPTIMUS_PLUS_HARDWARE	= "P142J3A";

		/// <summary>
		/// invictus rev A is A152G1C
		/// </summary>
		public const string INVICTUS = "A152G1C";

		/// <summary>
		/// NoisePole needs to identify different slm board
		/// </summary>
		public const string NOISEPOLE = "A152G1N";

		/// <summary>
		/// Galactus board
		/// </summary>
		public const string GALACTUS = "A152G1G";

		/// <summary>
		/// invictus 365 board
		/// </summary>
		public const string INVICTUS_365 = "365board";

		/// <summary>
		/// Determines whether the specified board revision is rev. E.
		/// </summary>
		/// <param name="boardRevision">The board revision.</param>
		/// <returns>
		///   <c>true</c> if the specified board revision is rev. E; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsRevE( String boardRevision ) {
			// Both rev. E idents count; any other string, including null, gives false.
			return ((boardRevision == OPTIMUS_REV_E) || (boardRevision == OPTIMUS_REV_E_OTHER));
		}

        /// <summary>
        /// Gets the friendly name for use in setup.
        /// </summary>
        /// <param name="boardRevision">The hardware ident string.</param>
        /// <returns></returns>
        public static String GetFriendlyName(String boardRevision) {
			// A switch on a null string matches no case and falls to the final return.
			switch (boardRevision) {
				case OPTIMUS_REV_E_OTHER:
				case OPTIMUS_REV_E:
					return "E";

				// Obsolete ident is still mapped so older data shows a name.
				case OPTIMUS_REV_F:
					return "F";

				case OPTIMUS_REV_F_G_H:
					return "F/G/H (PTB)";

				case OPTIMUS_REV_2H:
					return "2H (LNE)";

				case OPTIMUS_2018_PTB:
					return "J3A (PTB)";

				case OPTIMUS_PLUS_HARDWARE:
					return "J3A (Opt+)";


				// INVICTUS_365 has no case and is shown as its raw ident.
				case INVICTUS:
					return "Invictus";

				case NOISEPOLE:
					return "NoisePole²";

				case GALACTUS:
					return "Galactus";
			}

			// Unknown idents, and null, are returned unchanged.
			return boardRevision;
		}
	}
}
