/*
 * Names the PTZ moves, stops and preset store NvrClient accepts.
 */
namespace welraVio
{
	sealed partial class NvrClient
	{
		public enum PtzAction { UP, DOWN, CLEFT, CRIGHT, ZIN, ZOUT, STOP, CSTOP, ZSTOP, CSET }
	}
}
