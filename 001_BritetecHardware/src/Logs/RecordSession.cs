using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec.Hardware.Logs
{
	/// <summary>One value of one measure, as the interface logged it.</summary>
	public class PollingSample
	{
		public PollingSample(ushort measureId, float value)
		{
			MeasureId = measureId;
			Value = value;
		}

		public ushort MeasureId { get; }

		public float Value { get; }
	}

	/// <summary>
	/// A datalog session on the interface: the measures it logs and the samples polled while it runs,
	/// each kept for its measure until read. A recording lasts at most MaxDurationValue ms; a
	/// monitoring session has no limit (InfiniteTime).
	/// </summary>
	public class RecordSession
	{
		/// <summary>Bytes a sample takes in raw form: the measure id and the value.</summary>
		private const int RawSampleSize = sizeof(ushort) + sizeof(float);

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly BritetecInterface mInterface;
		private readonly List<ATDatalogMeasure> mMeasures = new List<ATDatalogMeasure>();
		private readonly Dictionary<ushort, Queue<PollingSample>> mPending = new Dictionary<ushort, Queue<PollingSample>>();
		private readonly List<PollingSample> mRecorded = new List<PollingSample>();
		private readonly Stopwatch mClock = new Stopwatch();
		private bool mRecording;

		public RecordSession(BritetecInterface itf)
		{
			mInterface = itf;
		}

		public long MaxDurationValue => 600000;

		public long InfiniteTime => long.MaxValue;

		public long RawDataSize => mRecorded.Count * RawSampleSize;

		public void AddMeasure(ATDatalogMeasure measure)
		{
			mMeasures.Add(measure);
		}

		public IEnumerable<ATDatalogMeasure> Measures() => mMeasures;

		/// <summary>Added: the samples kept while recording, in the order they were polled.</summary>
		public IEnumerable<PollingSample> RecordedSamples() => mRecorded;

		/// <summary>Starts keeping samples: a recording (true) or a monitoring session (false).</summary>
		public void Start(bool recording)
		{
			mRecording = recording;
			mClock.Restart();
		}

		public void Stop()
		{
			mClock.Stop();
		}

		public void ClearSamples()
		{
			mPending.Clear();
			mRecorded.Clear();
		}

		public bool HasNext(ushort did) => mPending.TryGetValue(did, out Queue<PollingSample> queue) && queue.Count > 0;

		public PollingSample GetNext(ushort did) => mPending[did].Dequeue();

		/// <summary>Writes the recorded samples to the log in raw form: measure id and value bytes.</summary>
		public void ShowRawFormatSamples()
		{
			foreach (PollingSample sample in mRecorded)
				Logger.Info("{0:X4} {1}", sample.MeasureId, BitConverter.ToString(BitConverter.GetBytes(sample.Value)));
		}

		/// <summary>
		/// Keeps the samples while the session runs; false when there were none. A recording past
		/// its time throws LogSessionDurationExceededException.
		/// </summary>
		internal bool Add(IEnumerable<PollingSample> samples)
		{
			if (!mClock.IsRunning)
				return false;
			if (mRecording && mClock.ElapsedMilliseconds > MaxDurationValue)
				throw new LogSessionDurationExceededException("The recording has run its full time");
			bool any = false;
			foreach (PollingSample sample in samples)
			{
				if (!mPending.TryGetValue(sample.MeasureId, out Queue<PollingSample> queue))
					mPending[sample.MeasureId] = queue = new Queue<PollingSample>();
				queue.Enqueue(sample);
				if (mRecording)
					mRecorded.Add(sample);
				any = true;
			}
			return any;
		}
	}
}
