using System;
using System.Collections.Generic;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.VSVGPairs;

namespace AlbeRix
{
	/// <summary>
	/// Control information associated with a device
	/// </summary>
	/// <remarks>
	/// Because calls to the HomeSeer device interface are slow, this class maintains a cache of control and status information for a device.
	///
	/// Cache entries can be expired by calling Expire with the maximum age they may have.  Virtually everything else is read-only.
	/// </remarks>
	[Serializable]
	public class ControlInfo
	{
		/// <summary>
		/// Null means not yet fetched or expired; the next read of AllControls refetches. An empty
		/// shared list means fetched but the device had none.
		/// </summary>
		internal IList<CAPIControl> _AllControls;
		internal IList<CAPIControl> _SingleRangeControls;
		internal IList<VSPair> _StatusPairs;

		[NonSerialized]
		private IHSApplication _HSApplication;
		private int ReferenceId;
		
		public IList<CAPIControl> AllControls
		{
			get
			{
				if (_AllControls == null)
				{
					// The single-range list is reused as the full list only when it is already
					// cached and holds no SingleRangeEntry control. Otherwise the server is asked
					// for the full list with ranges expanded.
					var fetchFullList = true;
					if (_SingleRangeControls != null)
					{
						fetchFullList = false;
						for (var x = 0; x < _SingleRangeControls.Count; x++)
						{
							if (_SingleRangeControls[x].SingleRangeEntry)
							{
								fetchFullList = true;
								break;
							}
						}
					}

					IList<CAPIControl> fullControls;
					if (!fetchFullList)
					{
						fullControls = _SingleRangeControls;
					}
					else
					{
						fullControls = _HSApplication.CAPIGetControlEx(ReferenceId, false);
					}

					// Assigning through the setter also stamps the time Expire measures age from.
					AllControls = fullControls != null ? new List<CAPIControl>(fullControls) : EMPTY_CONTROL_LIST;
				}

				return _AllControls;
			}
			private set
			{
				_AllControls = value;
				_AllControlsLastSetTime = DateTime.UtcNow;
			}
		}

		public IList<CAPIControl> SingleRangeControls
		{
			get
			{
				if (_SingleRangeControls == null)
				{
					var array = _HSApplication.CAPIGetControlEx(ReferenceId, true);

					// A null reply from the server is cached as the shared empty list, so later
					// reads do not call the server again until Expire clears it.
					if (array != null)
						SingleRangeControls = new List<CAPIControl>(array);
					else
						SingleRangeControls = EMPTY_CONTROL_LIST;
				}

				return _SingleRangeControls;
			}
			private set
			{
				_SingleRangeControls = value;
				_SingleRangeControlsLastSetTime = DateTime.UtcNow;
			}
		}

		public IList<VSPair> StatusPairs
		{
			get
			{
				if (_StatusPairs == null)
				{
					var array = _HSApplication.DeviceVSP_GetAllStatus(ReferenceId);

					if (array != null)
						StatusPairs = new List<VSPair>(array);
					else
						StatusPairs = EMPTY_PAIRS_LIST;
				}

				return _StatusPairs;
			}
			private set
			{
				_StatusPairs = value;
				_StatusPairsLastSetTime = DateTime.UtcNow;
			}
		}

		public VSPair StatusPairForValue(double value, ePairStatusControl allowedPairTypes)
		{
			foreach (var pair in StatusPairs)
			{
				if ((pair.ControlStatus & allowedPairTypes) == 0)
				{
					continue;
				}

				if (pair.PairType == VSVGPairType.SingleValue)
				{
					// Single values match only when equal within double.Epsilon, in effect exact
					// equality.
					if (Math.Abs(pair.Value - value) < double.Epsilon)
						return pair;
				}
				else
				{
					// Both range ends are inclusive. The first allowed pair in list order that
					// matches wins.
					if (value >= pair.RangeStart && value <= pair.RangeEnd)
						return pair;
				}
			}

			return null;
		}

		public CAPIControl ControlForValue(double value)
		{
			foreach (var control in SingleRangeControls)
			{
				if (control.SingleRangeEntry && control.Range != null)
				{
					// The value is shifted by the range's status offset before the range test. For
					// example, with an offset of 10 and a range of 0 to 99, a value of 15 tests as
					// 5.
					double transformed_value = value - control.Range.RangeStatusValueOffset;
					if (control.Range.RangeStart <= transformed_value && control.Range.RangeEnd >= transformed_value)
						return control;
				}
				else
				{
					if (Math.Abs(control.ControlValue - value) < double.Epsilon)
						return control;
				}
			}

			return null;
		}

		public string StatusForValue(double value, ePairStatusControl vspType)
		{
			// Any failure or null name from the server yields an empty string rather than an
			// exception.
			try
			{
				var name = HSApplication.DeviceVSP_GetStatus(ReferenceId, value, vspType);
				return name ?? string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		internal IHSApplication HSApplication
		{
			private get => _HSApplication;

			set => _HSApplication = value;
		}

		private DateTime _AllControlsLastSetTime = DateTime.MinValue;
		private DateTime _SingleRangeControlsLastSetTime = DateTime.MinValue;
		private DateTime _StatusPairsLastSetTime = DateTime.MinValue;

		/// <summary>Construct a cached ControlInfo based on passed in data.</summary>
		/// <param name="hSApplication">Our handle to the HSApplication interface</param>
		/// <param name="referenceId">Reference-Id of the device</param>
		/// <param name="allControls">A list of CAPIControl records for the controls for the device</param>
		/// <param name="singleRangeControls">A list of CAPIControl records for the single range controls for the device</param>
		/// <param name="pairs">A list of status/value pairs for the device</param>
		public ControlInfo(IHSApplication hSApplication, int referenceId, IList<CAPIControl> allControls, IList<CAPIControl> singleRangeControls,
			IList<VSPair> pairs)
		{
			HSApplication = hSApplication;
			ReferenceId = referenceId;
			// Each list passed in is copied, and the setters stamp the current time. A null
			// argument leaves that list to be fetched on first read.
			AllControls = allControls != null ? new List<CAPIControl>(allControls) : null;
			SingleRangeControls = singleRangeControls != null ? new List<CAPIControl>(singleRangeControls) : null;
			StatusPairs = pairs != null ? new List<VSPair>(pairs) : null;
		}

		/// <summary>Returns the number of controls for the device.</summary>
		public int ControlCount
		{
			get
			{
				if (_AllControls != null)
					return AllControls.Count;

				if (_SingleRangeControls != null)
				{
					// int.MinValue marks a count not yet computed. Expire does not reset it, so a
					// count taken here can outlive the lists it came from.
					if (_ControlCount == int.MinValue)
					{
						var count = 0;
						foreach (var c in _SingleRangeControls)
						{
							if (c.SingleRangeEntry && c.Range != null)
							{
								// A range counts the whole numbers between its floored ends, both
								// ends included, as AllControls lists them. For example, 1 to 99
								// counts 99.
								count += (int) Math.Abs(Math.Floor(c.Range.RangeEnd) - Math.Floor(c.Range.RangeStart)) + 1;
							}
							else
							{
								count++;
							}
						}

						_ControlCount = count;
					}

					return _ControlCount;
				}
				else
				{
					try
					{
						if (_ControlCount == int.MinValue)
						{
							_ControlCount = HSApplication.DeviceVSP_CountControl(ReferenceId);
						}

						return _ControlCount;
					}
					catch
					{
						// A failed count returns 0 and is not cached, so the next read tries the
						// server again.
						return 0;
					}
				}
			}
		}
		private int _ControlCount = int.MinValue;

		/// <summary>Returns the number of status pairs for the device.</summary>
		public int PairCount
		{
			get
			{
				if (_StatusPairs != null)
					return StatusPairs.Count;

				try
				{
					if (_StatusCount == int.MinValue)
					{
						_StatusCount = HSApplication.DeviceVSP_CountStatus(ReferenceId);
					}

					return _StatusCount;
				}
				catch
				{
					return 0;
				}
			}
		}
		private int _StatusCount = int.MinValue;

		/// <summary>
		/// These empties are shared by every instance. Callers must not add to a list they get
		/// back.
		/// </summary>
		private static List<CAPIControl> EMPTY_CONTROL_LIST = new List<CAPIControl>();
		private static List<VSPair> EMPTY_PAIRS_LIST = new List<VSPair>();

		/// <summary>
		/// Each list is dropped only if it is older than expirationTime. A cleared list is fetched
		/// again on its next read.
		/// </summary>
		public void Expire(TimeSpan expirationTime)
		{
			if (_AllControls != null && DateTime.UtcNow - _AllControlsLastSetTime > expirationTime)
				_AllControls = null;
			if (_SingleRangeControls != null && DateTime.UtcNow - _SingleRangeControlsLastSetTime > expirationTime)
				_SingleRangeControls = null;
			if (_StatusPairs != null && DateTime.UtcNow - _StatusPairsLastSetTime > expirationTime)
				_StatusPairs = null;
		}
	}
}
