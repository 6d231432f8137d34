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
	/// its parameters, until its end or until the worker is cancelled. The script's questions go to
	/// the user-feedback handler and its challenges to the challenge handler, whose answers go back
	/// to it; its messages come with their type. Its nested types are those of a script's questions
	/// to the user and of the user's answers.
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
		private readonly UserFeedbackHandler mUserFeedback;
		private readonly UserChallengeHandler mUserChallenge;

		/// <summary>A later parameter of the same name replaces an earlier one.</summary>
		public ScriptExecutor(string name, byte[] byteCode, IEnumerable<ATScriptParameter> parameters,
			UserFeedbackHandler userFeedback = null, UserChallengeHandler userChallenge = null)
		{
			mName = name;
			mByteCode = byteCode;
			mParameters = new Dictionary<string, string>();
			foreach (ATScriptParameter parameter in parameters ?? Enumerable.Empty<ATScriptParameter>())
				mParameters[parameter.Name] = parameter.Value;
			mUserFeedback = userFeedback;
			mUserChallenge = userChallenge;
		}

		internal void Run(UsbInterface device, BackgroundWorker worker, Action<int> progress, Action<BritetecInterface.ProgressType, string> message)
		{
			device.RunScript(mName, mByteCode, mParameters, new Host(this, worker, progress, message));
		}

		/// <summary>The program's side of a running script: the device's requests go to the handlers.</summary>
		private sealed class Host : IScriptHost
		{
			private readonly ScriptExecutor mExecutor;
			private readonly BackgroundWorker mWorker;
			private readonly Action<int> mProgress;
			private readonly Action<BritetecInterface.ProgressType, string> mMessage;

			public Host(ScriptExecutor executor, BackgroundWorker worker, Action<int> progress, Action<BritetecInterface.ProgressType, string> message)
			{
				mExecutor = executor;
				mWorker = worker;
				mProgress = progress;
				mMessage = message;
			}

			public bool Cancelled => mWorker != null && mWorker.WorkerSupportsCancellation && mWorker.CancellationPending;

			public void Progress(int percent) => mProgress(percent);

			/// <summary>A type the program doesn't know is reported as INFO.</summary>
			public void Message(string type, string text)
			{
				mMessage(Enum.TryParse(type, out BritetecInterface.ProgressType progressType) ? progressType : BritetecInterface.ProgressType.INFO, text);
			}

			/// <summary>Without a handler, nobody answers (NONE).</summary>
			public string Ask(string type, string buttons, string request, int timeoutMs, string text)
			{
				if (mExecutor.mUserFeedback == null)
					return UserFeedbackResult.NONE.ToString();
				Enum.TryParse(type, out UserFeedbackType feedbackType);
				Enum.TryParse(buttons, out UserFeedbackButton feedbackButtons);
				Enum.TryParse(request, out ServerManager.ServerRequestType requestType);
				return mExecutor.mUserFeedback(text, feedbackType, feedbackButtons, timeoutMs, requestType).ToString();
			}

			/// <summary>Without a handler, the challenge is not confirmed.</summary>
			public byte[] Challenge(string title, string message, string caption, int timeoutMs)
			{
				UserChallengeResult result = mExecutor.mUserChallenge?.Invoke(title, message, caption, default(UserChallengeType), default(UserChallengeButton), timeoutMs);
				if (result == null || result.Status != UserChallengeStatus.CONFIRMED)
					return null;
				return result.Response ?? new byte[0];
			}
		}
	}
}
