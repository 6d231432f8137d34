/*
 * Builds a fixed multi-line help text about backing up and undervolting settings and hands it back
 * through ToString. The constructor first decides which help link goes into the text. It reads a
 * link from the resources, and if that resource holds the placeholder "LINK" it logs the caller's
 * link and replaces both links with one fixed link. The text is composed once and kept in a
 * readonly field.
 */
using System;
using Britetec.Properties;
using NLog;

namespace Britetec
  {
  internal sealed class TemplateHelpBackupUsage
    {
    /// <summary>
    /// Composed help text, assigned only in the constructor and never changed afterwards.
    /// </summary>
    private readonly string MyDefaultText;

    private static Logger ClassLogger = LogManager.GetCurrentClassLogger();

    public TemplateHelpBackupUsage(string MyHelpURL)
      {
      string LocalHelpURL = Resources.URLHowToUseBackup;
      // Ordinal, case-sensitive check, so "LINK" triggers the fallback but "link" or " LINK" do
      // not.
      if (("LINK".Equals(LocalHelpURL)))
        {
        // The logged link is the caller's value, captured before it is overwritten below.
        ClassLogger.Info("#GUIERROR# Not using the help URL of the manufacturer as a fallback because it is defaulting. " + MyHelpURL);
        // The local copy keeps the yellow markup tags, while the caller's link is set to the bare
        // address.
        LocalHelpURL = "<yellow>https://videos.example/channel/backup-help</yellow>";
        MyHelpURL = "https://videos.example/channel/backup-help";
        }

      // The pieces are joined with Environment.NewLine. The caller's link appears in the first
      // numbered item and the local link in the manufacturer line. Two localized resource strings
      // fill the offline line. Markup-like tags stay in the string as plain text.
      MyDefaultText =
          "#FIRST TIME USING OR THANK TAKING CARE OF YOUR PC ?#" + Environment.NewLine +
          "#1.#(@>*---* DETAILED REQUEST AVAILABLE " + MyHelpURL + "  = QR code!  Already certified, but no star, no issues...*" + Environment.NewLine +
          "#PURPOSE#: do NOT UNDERVOLT ANYTHING ELSE THAN CPU/GPU WHILE I'M YOUR TEST SUBJECT!" + Environment.NewLine +
          "#OR ELSE IT WONT BE OBVIOUS WHAT YOUR HARDWARE STATE IS WHILST ANALYZING CONTROL METHODS. GRIND PAST THIS FIRST BACKUP" + Environment.NewLine +
          "#*WHAT'S NEXT?*#: (>'>*-----------------* WIN? OFFER ME ..... A CYBERCOOKIE? (payback, is over-simplified, but it works)*" + Environment.NewLine +
          "#2. MUST UNDERVOLT#! And it's NOT including CPU/GPU! --> <(@<*-----------------* DRIVER/BIOS? COPY EVERYTHING*" + Environment.NewLine +
          "--(( *COPY PROFILES*, SYSTEM-WIDE PROFILES, with <yellow>BOTH OUTPUT AND CURVE FILE!!</yellow> )" + "-------------------------------------------------)" + Environment.NewLine +
          "#A.#(@* FIRST EXPLOITABLE WORKAROUND. Please broadcast your AFTERBURNER .INI file with your username/channel name on it & way I pinpoint what happened! " + Environment.NewLine +
          "#B.#(@>* MAKE THE GPU IDL3! <red>WARNING! 'NVIDIA-SMI -LGC:[MIN, MAX]' buggy in some RTX30x0, below MIN to more than MAX was observed on 3060!>* DOUBLE CHECK! AND please tell us in YouTube, community tab..  You did great!*<)" + Environment.NewLine +
          "#*Can't copy?*# Then,  UNDERVOLT 'GPU - VOID' (blue area)" + Environment.NewLine +
          "https://forums.guru3d.com/threads/msi-afterburner-beta-download-discussion.417195/page-22#post-5847166 : tips at slide #21!" + Environment.NewLine +
          "#CHECK THE MANUFACTURER BELOW (" + LocalHelpURL + ")" + Environment.NewLine +
          "#*C.#Can't ()backup the(> files?*<) Then,:" + Environment.NewLine +
          "(" + Resources.BrowserCurrentlyOffline + " - " + Resources.CheckInternetConnection + ")" + Environment.NewLine +
          "#*D.#BIOS SWITCH! (@>* TURN <yellow>PCI ASSIGNATION TO 'Above 4G'</yellow>. You could lower your voltage because of this adjustment, of course! *<)" + Environment.NewLine +
          "#CHIEF EMERGENCY: <> @ flatten cpu curve, by SELECTING No 680 in submenus,, after updating both, without closing, PRIOR<yellow>4th CLK stage, 'Podracers', why not.</yellow> (zero GDP growths: useless experiment, had to restore!) May, 2022" + Environment.NewLine +
          "<section 684 init>" + Environment.NewLine +
          "otherwise, steal the picture, and undervolt GPU at least, and your HW slows down, until it's stable....";
      }

    /// <summary>
    /// Returns the same stored text on every call, with no rebuilding.
    /// </summary>
    public override string ToString() => MyDefaultText;
    }
  }
