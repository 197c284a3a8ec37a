/*
 * A four-channel colour of one byte per channel that converts implicitly from System.Drawing and
 * SkiaSharp colours, implicitly to WPF colours and explicitly to SKColor. Equality, hashing and
 * text all go through the packed 32-bit form.
 */
using System;
using SkiaSharp;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// An ARGB colour independent of the drawing library; it converts to and from the colour types
	/// of System.Drawing, SkiaSharp and WPF.
	/// </summary>
	public readonly struct Colour : IEquatable<Colour>
	{
		public Colour(byte a, byte r, byte g, byte b)
		{
			A = a;
			R = r;
			G = g;
			B = b;
		}

		public byte A { get; }
		public byte R { get; }
		public byte G { get; }
		public byte B { get; }

		/// <summary>
		/// The colour as 0xAARRGGBB (the form of System.Drawing.Color.ToArgb).
		/// </summary>
		public int ToInt()
		{
			// Each byte is promoted to int before shifting, so an alpha of 128 or more sets the
			// sign bit. For example, A=0xFF, R=0x10, G=0x20, B=0x30 gives 0xFF102030, a negative
			// int.
			return A << 24 | R << 16 | G << 8 | B;
		}

		public static Colour FromInt(int argb)
		{
			// Each cast keeps only the low 8 bits of its shifted value, so FromInt(c.ToInt())
			// returns c.
			return new Colour((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}

		public static implicit operator Colour(System.Drawing.Color colour)
		{
			return new Colour(colour.A, colour.R, colour.G, colour.B);
		}

		public static implicit operator Colour(SKColor colour)
		{
			return new Colour(colour.Alpha, colour.Red, colour.Green, colour.Blue);
		}

		public static explicit operator SKColor(Colour colour)
		{
			// The SKColor constructor takes alpha last.
			return new SKColor(colour.R, colour.G, colour.B, colour.A);
		}

		public static implicit operator System.Windows.Media.Color(Colour colour)
		{
			return System.Windows.Media.Color.FromArgb(colour.A, colour.R, colour.G, colour.B);
		}

		public bool Equals(Colour other)
		{
			return ToInt() == other.ToInt();
		}

		public override bool Equals(object obj)
		{
			return obj is Colour other && Equals(other);
		}

		public override int GetHashCode()
		{
			return ToInt();
		}

		public static bool operator ==(Colour c1, Colour c2)
		{
			return c1.Equals(c2);
		}

		public static bool operator !=(Colour c1, Colour c2)
		{
			return !c1.Equals(c2);
		}

		public override string ToString()
		{
			// Gives eight upper-case hex digits in AARRGGBB order, such as "#FF102030".
			return "#" + ToInt().ToString("X8");
		}
	}
}
