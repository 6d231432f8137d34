using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Britetec.Hardware.Models;
using Britetec.Usb;

namespace Britetec.Hardware.Scripts
{
	/// <summary>
	/// Runs one script on the interface: its byte code, or a script the device holds by name, with
	/// its parameters, until its end or until the worker is cancelled. Its nested types are those
	/// of a script's questions to the user and of the user's answers.
	/// </summary>
	public sealed class ScriptExecutor
	{
		public enum UserFeedbackType
		{
			UNKNOWN,
			INFO,
			IMPORTANT,
			WARNING,
			ERROR
		}

		public enum UserFeedbackButton
		{
			LEFT,
			LEFT_RIGHT,
			YES_NO,
			YES_NO_CANCEL
		}

		/// <summary>The user's answer: OK is LEFT, Yes RIGHT, No NO and Cancel LEFT_RIGHT.</summary>
		public enum UserFeedbackResult
		{
			NONE,
			LEFT,
			RIGHT,
			NO,
			LEFT_RIGHT
		}

		public enum UserChallengeType
		{
		}

		public enum UserChallengeButton
		{
		}

		public enum UserChallengeStatus
		{
			CONFIRMED,
			NOT_CONFIRMED
		}

		/// <summary>The user's answer to a challenge and the bytes entered.</summary>
		public sealed class UserChallengeResult
		{
			public UserChallengeResult(UserChallengeStatus status, byte[] response)
			{
				Status = status;
				Response = response;
			}

			public UserChallengeStatus Status { get; }

			public byte[] Response { get; }
		}

		public delegate UserFeedbackResult UserFeedbackHandler(string message, UserFeedbackType type, UserFeedbackButton buttons,
			int timeoutMs, ServerManager.ServerRequestType requestType);

		public delegate UserChallengeResult UserChallengeHandler(string title, string message, string caption,
			UserChallengeType type, UserChallengeButton buttons, int timeoutMs);

		private readonly string mName;
		private readonly byte[] mByteCode;
		private readonly Dictionary<string, string> mParameters;

		/// <summary>A later parameter of the same name replaces an earlier one.</summary>
		public ScriptExecutor(string name, byte[] byteCode, IEnumerable<ATScriptParameter> parameters)
		{
			mName = name;
			mByteCode = byteCode;
			mParameters = new Dictionary<string, string>();
			foreach (ATScriptParameter parameter in parameters ?? Enumerable.Empty<ATScriptParameter>())
				mParameters[parameter.Name] = parameter.Value;
		}

		internal void Run(UsbInterface device, BackgroundWorker worker, Action<int> progress, Action<string> message)
		{
			device.RunScript(mName, mByteCode, mParameters, progress, message,
				() => worker != null && worker.WorkerSupportsCancellation && worker.CancellationPending);
		}
	}
}
