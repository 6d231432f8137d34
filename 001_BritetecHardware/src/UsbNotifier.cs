using System;
using System.Threading;
using Britetec.Usb;

namespace Britetec.Hardware
{
	/// <summary>
	/// Hot-plug: tells when the interface arrives or leaves, by looking for it twice a second. When
	/// started it reports the interface's state once, then each change.
	/// </summary>
	public sealed class UsbNotifier : IDisposable
	{
		private const int PeriodMs = 500;

		private readonly int mVendorId, mProductId, mRelease, mInterfaceNumber;
		private readonly object mSync = new object();
		private Timer mTimer;
		private Action<bool> mConnected;
		private bool? mLastState;
		private bool mPaused;

		public UsbNotifier(int vendorId, int productId, int release, int interfaceNumber)
		{
			mVendorId = vendorId;
			mProductId = productId;
			mRelease = release;
			mInterfaceNumber = interfaceNumber;
		}

		/// <summary>
		/// connected is told of each arrival (true) and departure (false). installDriver is for a
		/// device found without its driver; the interface's library needs none, so it isn't called.
		/// </summary>
		public void StartHotPlug(Action<bool> connected, Action<string> installDriver)
		{
			lock (mSync)
			{
				mConnected = connected;
				mLastState = null;
				mPaused = false;
				mTimer?.Dispose();
				mTimer = new Timer(_ => Check(), null, 0, PeriodMs);
			}
		}

		/// <summary>Stops reporting until RestartHotPlug.</summary>
		public void PauseHotPlug()
		{
			lock (mSync)
				mPaused = true;
		}

		/// <summary>Reports again, starting with the interface's present state.</summary>
		public void RestartHotPlug()
		{
			lock (mSync)
			{
				mPaused = false;
				mLastState = null;
			}
		}

		public void StopHotPlug()
		{
			lock (mSync)
			{
				mTimer?.Dispose();
				mTimer = null;
			}
		}

		public void Dispose()
		{
			StopHotPlug();
		}

		private void Check()
		{
			Action<bool> report;
			bool state;
			lock (mSync)
			{
				if (mPaused || mTimer == null)
					return;
				state = UsbInterface.IsConnected(mVendorId, mProductId, mRelease, mInterfaceNumber);
				if (state == mLastState)
					return;
				mLastState = state;
				report = mConnected;
			}
			report?.Invoke(state);
		}
	}
}
