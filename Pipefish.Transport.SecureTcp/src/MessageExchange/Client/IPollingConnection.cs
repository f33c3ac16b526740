/*
 * Declares a contract for setting and reading back an ordered list of polling intervals.
 */
using System;
using System.Collections.Generic;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
	public interface IPollingConnection
	{
		void SetPollingSequence(IList<TimeSpan> pollingSequence);
		
		IList<TimeSpan> GetPollingSequence();
	}
}
