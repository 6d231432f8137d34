/*
 * Builds, once at construction, the plain-text help shown for the backup tool, and ToString
 * returns it. The text joins the caller's instructions, five numbered steps and other strings from
 * the resource file, plus a media link. When that link resource reads "n/a", the event is logged
 * and a fallback link and fixed instruction text are used instead.
 */
using System;

namespace Britetec
{
    sealed class TemplateHelpBackupUsage
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string helpBackupUsage;
        public TemplateHelpBackupUsage(string instructions)
        {

            string mediaLink = Britetec.Properties.Resources.URLHowToUseBackup;
            // Calling Equals on the literal keeps this check from throwing if the resource string
            // is null; any value other than "n/a" is used as the link unchanged.
            if ("n/a".Equals(mediaLink))
            {
                // logs that in the media link to the instructional video to use this backup tool is not available.
                logger.Info("In the TemplateHelpUsage it was determined the media link is not available: " + instructions);
                mediaLink = "https://vendor.example/support/";
                // The caller's instructions are replaced here, so the log message above is the
                // only place they still appear.
                instructions = "BACKUP_SETTINGS_ALREADY_DONE_TEXT";
            }

            // The link is inserted twice: after the video line and again after the
            // connection-check text.
            helpBackupUsage = "*** " + Britetec.Properties.Resources.BACKUP_SETTINGS_TEXT + " ***" + Environment.NewLine + Environment.NewLine +

                instructions + " " + Environment.NewLine + Environment.NewLine +
                "1. " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_STEP1_TEXT + Environment.NewLine +
                "2. " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_STEP2_TEXT + Environment.NewLine +
                "3. " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_STEP3_TEXT + Environment.NewLine +
                "4. " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_STEP4_TEXT + Environment.NewLine +
                "5. " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_STEP5_TEXT + Environment.NewLine +

                "*  " + Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_FROM_TEXT + Environment.NewLine + Environment.NewLine +

                Britetec.Properties.Resources.BACKUP_HOW_TO_YOUTUBE_TEXT + Environment.NewLine +
                mediaLink + " " + Environment.NewLine + Environment.NewLine +
                Britetec.Properties.Resources.BrowserCurrentlyOffline + Environment.NewLine + " " +
                Britetec.Properties.Resources.CheckInternetConnection +
                mediaLink + " " + Environment.NewLine + Environment.NewLine +
                "===================================================" + Environment.NewLine +
                Britetec.Properties.Resources.BACKUP_INSTRUCTIONS_FROM_TEXT;
        }
        public override string ToString()
        {
            return helpBackupUsage;
        }

    }
}
