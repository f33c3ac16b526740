/*
 * Turns a time span into rough English such as "about two minutes" by picking the largest unit the
 * span reaches and rounding to it.
 */
using System;

namespace Pipefish.Transport.SecureTcp.Util
{
	internal sealed class Format
	{
		#region Public Interface

		/// <summary>
		/// Gives a colloquial representation of the specified interval.
		/// </summary>
		/// <param name="interval">The interval to be represented as text.</param>
		public static string Moment(TimeSpan interval)
		{
			if (interval < TimeSpan.FromSeconds(1))
				return "less than a second";

			// Each unit is used up to 90 of itself. For example, 91 seconds is 1.52 minutes, which
			// rounds to "about two minutes".
			if (interval < TimeSpan.FromSeconds(91))
				return Quantity(interval.TotalSeconds, "second");

			if (interval < TimeSpan.FromMinutes(91))
				return Quantity(interval.TotalMinutes, "minute");

			if (interval < TimeSpan.FromHours(37))
				return Quantity(interval.TotalHours, "hour");

			return Quantity(interval.TotalDays, "day");
		}

		#endregion

		#region Private Methods

		private static string Quantity(double quantity, string measure)
		{
			// Math.Round rounds halves to even, so 2.5 hours gives 2.
			var rounded = (int)Math.Round(quantity);

			if (rounded == 0)
				return "zero " + measure + "s";

			if (rounded == 1)
				return "about " + (measure == "hour" ? "an" : "a") + " " + measure;

			if (rounded == 2)
				return "about two " + measure + "s";

			return rounded + " " + measure + "s";
		}

		#endregion
	}
}
