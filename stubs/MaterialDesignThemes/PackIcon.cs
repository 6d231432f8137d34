// Stand-in for MaterialDesignThemes.Wpf (not served by NuGet here): only what Britetec uses.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// An icon chosen by <see cref="Kind"/>. This stand-in holds no glyph drawings: its template
    /// (Themes/Generic.xaml) shows the kind's name scaled to the icon's size.
    /// </summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon), new FrameworkPropertyMetadata(default(PackIconKind)));

        static PackIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }

    /// <summary>The icon kinds Britetec names, in C# and in XAML.</summary>
    public enum PackIconKind
    {
        Account, AccountGroup, Alert, AlertCircle, ApplicationImport, Autorenew, Backup,
        BatteryPositiveNegative, Checkmark, ClipboardCheck, Clock, CloudUpload, Cog, ContentCopy, ContentSave, DataMatrixFilter, Delete,
        DownloadOutline, FileDocumentBoxCheck, FileDownload, FilterVariant, FloppyOutline, Folder, FolderOpen,
        Help, HelpCircle, InformationOutline, Lock, LockOpen, Motion, MotionOutline, Note, OpenInNew,
        PlayCircleOutline, Plus, Refresh, Restore, Run, RunFast, Select, Send, Star, StarOff, StarOutline,
        Stop, StopCircleOutline, UploadMultipleOutline, VolumeHigh, VolumeOff, WeatherNight, WeatherSunny, Web
    }
}
