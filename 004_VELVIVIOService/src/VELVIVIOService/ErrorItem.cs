/*
 * Declares an 88-byte sequential struct; the Size attribute pads past its one long field.
 */
using System.Runtime.InteropServices;

namespace VELVIVIOService
{
	[StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 88)]
	internal struct ErrorItem
	{
		long data;
	}
}
