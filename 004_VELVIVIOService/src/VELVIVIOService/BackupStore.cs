/*
 * Declares a 56-byte sequential struct; the Size attribute pads past its one long field.
 */
using System.Runtime.InteropServices;

namespace VELVIVIOService
{
	[StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 56)]
	internal struct BackupStore
	{
		long data;
	}
}
