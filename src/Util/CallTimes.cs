/*
 * Collects call counts and total durations per call id for the current process and reports them.
 * Time hands out a token whose disposal calls AddCallTime on the shared Times instance.
 * AddCallTime folds the duration into that id's count and total, then prints every total to the
 * console if ten minutes have passed since the last dump. SaveTimings writes the same report to a
 * file under the Logs folder, and PrintTimings() prints it at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AlbeRix.Util
{
	public class CallTimes
	{
		internal static readonly CallTimes Times;
		private readonly String ProcessName;
		/// <summary>
		/// Maps each call id to a pair of call count and summed milliseconds; every access happens
		/// under a lock on this dictionary.
		/// </summary>
		private readonly Dictionary<string, Tuple<long, double>> Timings;
		private DateTime LastDumpTime;
		private const int DumpMinutes = 10;

		static CallTimes()
		{
			Times = new CallTimes();
		}

		public CallTimes()
		{
			ProcessName = Process.GetCurrentProcess().ProcessName;
			Timings = new Dictionary<string, Tuple<long, double>>();
			LastDumpTime = DateTime.UtcNow;
		}

		public static CallTimeExtensions.CallTimeToken Time(String serviceName, String methodName,
			Object[] parameters)
		{
			return new CallTimeExtensions.CallTimeToken(serviceName, methodName, parameters);
		}

		internal void AddCallTime(String serviceName, String methodName, Object[] parameters, double callTime)
		{
			StringBuilder idBuilder = new StringBuilder().Append(serviceName).Append('.').Append(methodName);

			// For these two method names the id also carries leading parameters, so "Svc" with
			// "PluginFunction" and arguments "a", "b" becomes "Svc.PluginFunction:a,b".
			switch (methodName)
			{
				case "HSEvent":
					if (parameters == null || parameters.Length == 0)
					{
						break;
					}

					idBuilder.Append(':').Append(parameters[0].ToString());
					break;
				case "PluginFunction":
					if (parameters != null && parameters.Length > 1)
					{
						idBuilder.Append(':').Append(parameters[0].ToString()).Append(',')
							.Append(parameters[1].ToString());
					}

					break;
			}

			String id = idBuilder.ToString();

			lock (Timings)
			{
				Tuple<long, double> oldTiming;
				// A new id starts at count 1, so the later average division never divides by zero;
				// an existing (2, 30.0) plus 10 ms becomes (3, 40.0).
				if (!Timings.TryGetValue(id, out oldTiming))
				{
					oldTiming = new Tuple<long, double>(1L, callTime);
				}
				else
				{
					oldTiming = new Tuple<long, double>(oldTiming.Item1 + 1L, oldTiming.Item2 + callTime);
				}

				Timings[id] = oldTiming;
			}

			// Called after the lock is released, because PrintTimings takes the same lock itself.
			PrintTimings(false);
		}

		internal void SaveTimings()
		{
			lock (Timings)
			{
				// The file name comes from the process name, so each run overwrites the previous
				// report for that process.
				String timingFileName =
					Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", ProcessName + ".internaltimings");
				try
				{
					using (StreamWriter timingWriter = new StreamWriter(timingFileName))
					{
						// Sorting works on a copy so the dictionary itself is left unchanged, and
						// ordinal comparison keeps the order independent of culture.
						List<KeyValuePair<string, Tuple<long, double>>> timingList =
							new List<KeyValuePair<string, Tuple<long, double>>>(Timings);
						timingList.Sort(delegate(KeyValuePair<string, Tuple<long, double>> kvp1,
							KeyValuePair<string, Tuple<long, double>> kvp2)
						{
							return String.Compare(kvp1.Key, kvp2.Key, StringComparison.Ordinal);
						});

						timingWriter.WriteLine("Timings for {0} at {1}", ProcessName, DateTime.Now);
						foreach (KeyValuePair<string, Tuple<long, double>> kvp in timingList)
						{
							// Values are cast to long for output, so with the totals above the
							// average 13.33 ms is shown as 13.
							double averageTime = kvp.Value.Item2/kvp.Value.Item1;
							timingWriter.WriteLine("Timing: {0}.{1} Total Calls: {2} Invoke: {3:n0}ms Average: {4:n0}ms",
								ProcessName, kvp.Key, kvp.Value.Item1, (long)kvp.Value.Item2, (long)averageTime);
						}
					}
				}
				catch (DirectoryNotFoundException)
				{
				}
				catch (Exception e)
				{
					Console.WriteLine("{0} exception saving {1}: {2}", "SaveTimings", timingFileName, e);
				}
			}
		}

		internal void PrintTimings()
		{
			PrintTimings(true);
		}

		private void PrintTimings(bool forced)
		{
			// This check runs without the lock, so most calls return cheaply when the ten-minute
			// interval has not yet passed.
			if (!forced && (DateTime.UtcNow - LastDumpTime).TotalMinutes < DumpMinutes)
			{
				return;
			}

			lock (Timings)
			{
				if (!forced && (DateTime.UtcNow - LastDumpTime).TotalMinutes < DumpMinutes)
				{
					LastDumpTime = DateTime.UtcNow;
					return;
				}

				List<KeyValuePair<string, Tuple<long, double>>> timingList =
					new List<KeyValuePair<string, Tuple<long, double>>>(Timings);

				Console.WriteLine("Timings for {0} at {1}", ProcessName, DateTime.Now);

				timingList.Sort(delegate(KeyValuePair<string, Tuple<long, double>> kvp1,
					KeyValuePair<string, Tuple<long, double>> kvp2)
				{
					return String.Compare(kvp1.Key, kvp2.Key, StringComparison.Ordinal);
				});
				foreach (KeyValuePair<string, Tuple<long, double>> kvp in timingList)
				{
					double averageTime = kvp.Value.Item2/kvp.Value.Item1;
					Console.WriteLine("Timing: {0}.{1} Total Calls: {2} Invoke: {3:n0}ms Average: {4:n0}ms", ProcessName,
						kvp.Key, kvp.Value.Item1, (long)kvp.Value.Item2, (long)averageTime);
				}

				LastDumpTime = DateTime.UtcNow;
			}
		}
	}
}
