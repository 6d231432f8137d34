using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;

namespace Britetec.Hardware
{
	/// <summary>
	/// Counts the bytes this machine sends and receives on its network interfaces (those up, less
	/// loopback) from a starting point: its creation, or its first reading.
	/// </summary>
	public class NetworkUsageCounter
	{
		/// <summary>Bytes sent (Tx) and received (Rx).</summary>
		public class NetworkUsageBytes : IComparable<NetworkUsageBytes>, ICloneable
		{
			public NetworkUsageBytes(long txBytes, long rxBytes)
			{
				TxBytes = txBytes;
				RxBytes = rxBytes;
			}

			public long TxBytes { get; }

			public long RxBytes { get; }

			/// <summary>By the total, then by the bytes sent; any usage comes after none (null).</summary>
			public int CompareTo(NetworkUsageBytes other)
			{
				if (other == null)
					return 1;
				int byTotal = (TxBytes + RxBytes).CompareTo(other.TxBytes + other.RxBytes);
				return byTotal != 0 ? byTotal : TxBytes.CompareTo(other.TxBytes);
			}

			public object Clone() => new NetworkUsageBytes(TxBytes, RxBytes);
		}

		private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

		private readonly object mSync = new object();
		private NetworkUsageBytes mStart;
		private bool mStarted;

		/// <summary>
		/// startNow: count from now; otherwise from the first reading (IsReady or NetworkUsage), which
		/// a caller can take off its UI thread.
		/// </summary>
		public NetworkUsageCounter(bool startNow)
		{
			if (startNow)
				Start();
		}

		/// <summary>The machine's statistics could be read at the start.</summary>
		public bool IsReady => Start() != null;

		/// <summary>The bytes since the start; null when the statistics can't be read.</summary>
		public NetworkUsageBytes NetworkUsage
		{
			get
			{
				NetworkUsageBytes start = Start(), now = ReadTotals();
				if (start == null || now == null)
					return null;
				// An interface that went away takes its bytes with it: usage never goes below 0.
				return new NetworkUsageBytes(Math.Max(0, now.TxBytes - start.TxBytes), Math.Max(0, now.RxBytes - start.RxBytes));
			}
		}

		/// <summary>Bytes in the largest unit that keeps the number at 1 or more: 1536 is "1.5 KB".</summary>
		public static string FormatBytesWithUnit(long bytes)
		{
			double value = bytes;
			int unit = 0;
			while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			return value.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[unit];
		}

		private NetworkUsageBytes Start()
		{
			lock (mSync)
			{
				if (!mStarted)
				{
					mStart = ReadTotals();
					mStarted = true;
				}
				return mStart;
			}
		}

		private static NetworkUsageBytes ReadTotals()
		{
			try
			{
				var stats = NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.Select(n => n.GetIPv4Statistics()).ToList();
				return new NetworkUsageBytes(stats.Sum(s => s.BytesSent), stats.Sum(s => s.BytesReceived));
			}
			catch (NetworkInformationException)
			{
				return null;
			}
		}
	}
}
