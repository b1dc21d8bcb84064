/*
 * Times a block of code: the token records the UTC start time when created, and disposing it
 * reports the elapsed milliseconds to the shared CallTimes.Times collector.
 */
using System;

namespace AlbeRix.Util
{
	public static class CallTimeExtensions
	{
		public struct CallTimeToken : IDisposable
		{
			private readonly string ServiceName;
			private readonly string MethodName;
			private readonly object[] Parameters;
			private readonly DateTime Start;

			internal CallTimeToken(String serviceName, String methodName, object[] parameters)
			{
				ServiceName = serviceName;
				MethodName = methodName;
				Parameters = parameters;
				Start = DateTime.UtcNow;
			}

			public void Dispose()
			{
				DateTime end = DateTime.UtcNow;
				// Durations use UtcNow at both ends, so local clock changes such as daylight
				// saving do not skew them.
				CallTimes.Times.AddCallTime(ServiceName, MethodName, Parameters, (end - Start).TotalMilliseconds);
			}
		}
	}
}
