/*
 * Draws a five-slot star rating. When the control loads, it fills its star grid with Level filled
 * stars in a colour chosen by Level, then adds outline stars until there are five. The constructor
 * requires the application's main window to be a MainWindow, because the paper brush used as a
 * fallback and for the outline stars is looked up in that window's resources. Level is a
 * dependency property, so it can be set from XAML before the load handler reads it.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Britetec.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour DifficultyScale.xaml
    /// </summary>
    public sealed partial class DifficultyScale : UserControl
    {
        #region Themes
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        #endregion Themes

        /// <summary>
        /// Kept from construction so OnLoad can look up the MaterialDesignPaper brush in this
        /// window's resources.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Level property
        /// </summary>
        private static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
            nameof(Level), typeof(int), typeof(DifficultyScale));

        /// <summary>
        /// Total number of star slots; the outline loop adds stars until the grid holds this many.
        /// </summary>
        private static int _max = 5;

        /// <summary>
        /// Level of the difficulty scale (min 1, max 5)
        /// </summary>
        public int Level
        {
            get { return (int)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public DifficultyScale()
        {
            _mainWindow = Application.Current.MainWindow as MainWindow;
            if (_mainWindow == null)
            {
                // Stops construction here rather than letting OnLoad dereference a null window
                // when it looks up resources.
                throw new FailureException("Invalid main window");
            }
            InitializeComponent();
        }

        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // Clearing first keeps a repeated load from adding a second row of stars.
            _starGrid.Children.Clear();
            Brush brush = null;
            // Levels 1 to 5 each get a fixed brush. Any other value is logged and falls back to
            // the paper brush from the main window.
            switch (Level)
            {
                case 1:
                    brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#51BF9D"));
                    break;
                case 2:
                    brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0AD4E"));
                    break;
                case 3:
                    brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80837E"));
                    break;
                case 4:
                    brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D75453"));
                    break;
                case 5:
                    brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C90D13"));
                    break;
                default:
                    Log.Error("Invalid star value: " + Level.ToString());
                    brush = _mainWindow.TryFindResource("MaterialDesignPaper") as Brush;
                    break;
            }
            // The paper brush may not be found, so black is used to make sure the filled stars
            // still get a colour.
            if (brush == null)
            {
                Log.Error("Couldn't find MaterialDesignPaper");
                brush = System.Windows.Media.Brushes.Black;
            }

            // Example: Level 3 adds three filled stars here and two outline stars below. Level 0
            // adds none here and five below.
            for (int i = 0; i < Level; i++)
            {
                PackIcon packIcon = new PackIcon
                {
                    Kind = PackIconKind.Star,
                    Height = 10,
                    Width = 10,
                    Margin = new Thickness(2, 0, 2, 0),
                    Foreground = brush
                };
                _starGrid.Children.Add(packIcon);
            }

            // Outline stars use the paper brush at every level, not the level colour chosen above.
            brush = _mainWindow.TryFindResource("MaterialDesignPaper") as Brush;
            for (int i = Level; i < _max; i++)
            {
                PackIcon packIcon = new PackIcon
                {
                    Kind = PackIconKind.StarOutline,
                    Height = 10,
                    Width = 10,
                    Margin = new Thickness(2, 0, 2, 0),
                    Foreground = brush
                };
                _starGrid.Children.Add(packIcon);
            }
        }
    }
}
