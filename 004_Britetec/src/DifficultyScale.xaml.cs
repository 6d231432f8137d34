/*
 * Draws a rating row of star icons for the integer Level dependency property. When the control
 * loads, it rebuilds the grd_Stars grid: Level filled stars in a colour picked by level, then
 * outline stars up to the static stars count of five. The constructor needs the application's main
 * window to be a MainWindow, because the theme brush for outline and fallback stars is looked up
 * through it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using NLog;
using Britetec.Exceptions;

namespace Britetec
{ 
    /// <summary>Interaction logic for DifficultyScale.xaml.</summary>
    public partial class DifficultyScale : UserControl
    {
        /// <summary>The <see cref="MainWindow"/> in the root of the app.</summary>
        private readonly MainWindow mainWindow;

        /// <summary>A logger for this User Control.</summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // --------------------------------------------------- Dependency Properties --------------------------------------------------

        /// <summary>x.</summary>
        private static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(DifficultyScale));

        // ----------------------------------------------------- Static Attributes ----------------------------------------------------

        /// <summary>x.</summary>
        private static int stars = 5;

        // ------------------------------------------------- Properties & Indexers ------------------------------------------------

        /// <summary>Gets or sets the level.</summary>
        /// <value>The level.</value>
        public int Level
        {
            // Level is backed by LevelProperty, so it can be set from XAML or by binding; its
            // value is only read when the Loaded handler runs.
            get => (int)GetValue(LevelProperty);
            set => SetValue(LevelProperty, value);
        }

        // --------------------------------------------------------- Constructors -------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="DifficultyScale"/> class.</summary>
        /// <exception cref="FailureException">x.</exception>
        public DifficultyScale()
        {
            // The as cast gives null when the current main window is not set or is another Window
            // type, so the control fails here before InitializeComponent rather than later inside
            // the Loaded handler.
            mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;

            if (mainWindow == null)
            {
                throw new FailureException("Something went wrong!");
            }

            InitializeComponent();
        }

        // ------------------------------------------------- Event Listeners ---------------------------------------------------

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is cleared first so that a repeated Loaded event, such as after the control
            // is re-attached to the visual tree, rebuilds the stars instead of adding a second
            // set.
            grd_Stars.Children.Clear();

            // Get the brush based in the level.
            Brush lineColor = null;
            // Each level from 1 to 5 parses its own hex string into a new SolidColorBrush; any
            // other value is logged and falls back to the DisabledForeground theme resource.
            switch (Level)
            {
                case 1:
                    lineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#006400"));
                    break;
                case 2:
                    lineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#12883A"));
                    break;
                case 3:
                    lineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA500"));
                    break;
                case 4:
                    lineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C64500"));
                    break;
                case 5:
                    lineColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CB3301"));
                    break;
                default:
                    Logger.Error("Level has an invalid value: " + Level);
                    lineColor = mainWindow.TryFindResource("DisabledForeground") as Brush;
                    break;
            }

            // Verify brush
            if (lineColor == null)
            {
                // TryFindResource returns null when no resource has that key, so this covers a
                // missing DisabledForeground brush in the default branch.
                Logger.Error("Could not get brush value, set 'Black' as brush.");
                lineColor = Brushes.Black;
            }

            // Add the filled stars in.
            for (int i = 0; i < Level; i++)
            {
                // With Level 3, this loop adds three filled star icons, each 10 by 10 with 2 units
                // of side margin.
                PackIcon star = new PackIcon
                {
                    Kind = PackIconKind.Star,
                    Height = 10,
                    Width = 10,
                    Margin = new Thickness(2, 0, 2, 0),
                    Foreground = lineColor
                };
                grd_Stars.Children.Add(star);
            }

            // Add the unfilled stars in
            lineColor = mainWindow.TryFindResource("DisabledForeground") as Brush;
            // The outline loop starts at Level, so with Level 3 it adds two StarOutline icons,
            // giving five icons in the grid.
            for (int i = Level; i < stars; i++)
            {
                PackIcon star = new PackIcon
                {
                    Kind = PackIconKind.StarOutline,
                    Height = 10,
                    Width = 10,
                    Margin = new Thickness(2, 0, 2, 0),
                    Foreground = lineColor
                };
                grd_Stars.Children.Add(star);
            }
        }
    }
}
