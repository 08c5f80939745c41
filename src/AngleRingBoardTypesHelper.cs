/*
 * Converts an FPGA revision string into board types for the azimuth and elevation angle rings. It
 * finds each axis's revision number in the slash-separated text and tests one bit of it.
 */
using Alrinor.Scanning.Hardware;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20
{
	public static class AngleRingBoardTypesHelper
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static AngleRingBoardTypes CreateFromAngleFpgaRevision(string fpgaRevision)
		{
			string[] parts = fpgaRevision.Split(new[] { '/' });

			int azRevision = ExtractAngleRingRevision(parts, "Az Aqua HW");
			int elRevision = ExtractAngleRingRevision(parts, "El Aqua HW");

			return new AngleRingBoardTypes(CreateAngleRingBoardType(azRevision), CreateAngleRingBoardType(elRevision));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int ExtractAngleRingRevision(string[] parts, string key)
		{
			// First throws if no part contains the key. The number is the text after the first '='
			// with every ')' removed, so "...=17)" gives 17.
			string item = parts.First(part => part.Contains(key));
			return Int32.Parse(item.Split(new[] { '=' })[1].Replace(")", ""));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static AngleRingBoardType CreateAngleRingBoardType(int revision)
		{
			// Bit 0x10 picks the type: 17 (0x11) has it set and gives D_971_D1201058, while 3
			// gives B_971_D1200383.
			return (revision & 0x10) != 0x10 ? AngleRingBoardType.B_971_D1200383 : AngleRingBoardType.D_971_D1201058;
		}
	}
}
