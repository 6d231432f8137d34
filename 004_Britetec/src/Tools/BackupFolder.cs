/*
 * Decides where backups go: a per-user registry value, BackupLocation under Software\Autotuner,
 * overrides a folder in the user's Documents. CustomPath turns a missing, blank or unreadable
 * value into null, letting CurrentPath, IsCustom and GetBackupFolder fall back to the default;
 * SetCustomPath and UseDefaultPath write or remove that value.
 */
using System;
using System.IO;
using Microsoft.Win32;
using NLog;

namespace Britetec.Tools
{
	/// <summary>
	/// The folder used for storing backups.
	/// </summary>
	public static class BackupFolder
	{
		#region Fields

		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		#endregion

		#region Runtime Methods

		/// <summary>
		/// The default path used to store backups.
		/// </summary>
		public static string DefaultPath => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Autotuner Backups"));

		/// <summary>
		/// The custom path set by the user.
		/// </summary>
		public static string CustomPath
		{
			get
			{
				try
				{
					using var key = Registry.CurrentUser.OpenSubKey(@"Software\Autotuner");

					// Absent, non-string or whitespace-only values count as unset, as does a
					// missing key.
					if (key?.GetValue("BackupLocation") is string path && !string.IsNullOrWhiteSpace(path))
						return path;
					else
						return null;
				}
				catch (Exception e)
				{
					logger.Error(e, "Can't get backup folder from Windows registry.");
					return null;
				}
			}
		}

		public static string CurrentPath => CustomPath ?? DefaultPath;

		public static bool IsCustom => CustomPath != null;

		/// <summary>
		/// Throws if the folder can't be created or the probe file can't be written or deleted; the
		/// GUID name avoids clashing with existing files.
		/// </summary>
		public static void CheckFolderIsWritable(string path)
		{
			Directory.CreateDirectory(path);
			string tmpFilePath = Path.Combine(path, $"write-test-{Guid.NewGuid()}");
			File.WriteAllBytes(tmpFilePath, new byte[] { });
			File.Delete(tmpFilePath);
		}

		public static void SetCustomPath(string path)
		{
			// Stores the absolute path; registry errors reach the caller, unlike in
			// UseDefaultPath.
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Autotuner"))
				key.SetValue("BackupLocation", Path.GetFullPath(path), RegistryValueKind.String);

			logger.Info("Backup folder path set to {path}.", path);
		}

		public static void UseDefaultPath()
		{
			try
			{
				using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Autotuner"))
					key.DeleteValue("BackupLocation", false);
			}
			catch (Exception e)
			{
				logger.Error(e, "Can't delete value from Windows registry.");
			}
			logger.Info("Use default backup folder path {path}.", DefaultPath);
		}

		public static string GetBackupFolder()
		{
			var path = CustomPath;
			if (path != null)
			{
				try
				{
					// If the custom folder can't be created, the default is used instead; a
					// failure creating the default folder propagates.
					Directory.CreateDirectory(path);
					return path;
				}
				catch (Exception exc)
				{
					logger.Warn(exc, "Could not create backup folder {0}, falling back to default location {1}.", path, DefaultPath);
				}
			}

			path = DefaultPath;
			Directory.CreateDirectory(path);
			return path;
		}


		#endregion
	}
}
