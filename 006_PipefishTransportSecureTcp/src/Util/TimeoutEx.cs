using System;

namespace Pipefish.Transport.SecureTcp.Util
{
	internal static class TimeoutEx
	{
		public static readonly TimeSpan InfiniteTimeSpan = TimeSpan.FromMilliseconds(-1);
	}
}
