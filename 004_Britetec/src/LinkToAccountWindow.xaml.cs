using Britetec.Controllers;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using Britetec.Tools;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Окно привязки устройства к личному кабинету
    /// Interaction logic for LinkToAccountWindow.xaml
    /// </summary>
    public sealed partial class LinkToAccountWindow : Window
    {
        private readonly MwProxy proxy = null;
        private bool closedIntentionally = false;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>Конструктор окна привязки устройства к личному кабинету</summary>
        /// <param name="mwProxy">Прокси для связи с устройством</param>
        /// <param name="owner">Окно, инициализирующее появление данного окна</param>
        public LinkToAccountWindow(MwProxy mwProxy, Window owner)
        {
            Owner = owner;
            // mwProxy must not be null, since its IsReady is set right away.
            proxy = mwProxy;
            // mandatory disable any connection methods 
            // until user makes connection to his account in the background
            proxy.IsReady = false;
            // Значения элементов интерфейса обязательны к инициализации до метода InitializeComponent()
            // Видимость блока с видео с камеры
            EnableVideo = !((App)Application.Current).DisableVideo;
            // String with link to autotuner account
            WelcomePanelStep3Paragraph = String.Format(Properties.Resources.WelcomePanelStep3Paragraph,
                ((MainWindow)Application.Current.MainWindow).DeviceId);
            WelcomePanelStep2Strong = String.Format(Properties.Resources.WelcomePanelStep2Strong,
                ((MainWindow)Application.Current.MainWindow).DeviceId);
            // Each resource string needs a {0} placeholder for the device id; Step1 also needs
            // {1}, which receives the master-license phrase only when the proxy is a master.
            // Application.Current.MainWindow must be a MainWindow.
            WelcomePanelStep1Paragraph = String.Format(Properties.Resources.WelcomePanelStep1Paragraph,
                ((MainWindow)Application.Current.MainWindow).DeviceId, proxy.IsMaster ? "с лицензией мастера " : "");
            // Custom branded logos
            CustomLogo2 = ((MainWindow)Application.Current.MainWindow).CustomLogo;
            // Lets the XAML bindings resolve to the dependency properties below.
            DataContext = this;
            InitializeComponent();

            // The handler runs on Closing, so it covers every close path: Proceed, a failed Ready,
            // or the title-bar close.
            Closing += OnLinkToAccountWindowClosed;
        }

        /// <summary>
        /// Показать окно модально, затемнив главное окно
        /// </summary>
        /// <returns>Результат диалога</returns>
        public bool TryShowDialog()
        {
            // Owner must be a MainWindow; the overlay cast below throws otherwise.
            if (proxy != null)
            {
                // Removed in the closing handler so the proxy stops calling into a closed window.
                proxy.Ready += OnMWProxyReady;
            }
            proxy.IsReady = false;

            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;

            // A null dialog result is reported as false.
            return ShowDialog() ?? false;
        }

        private void OnMWProxyReady(bool succeeded)
        {

            // Only a failed Ready closes the window; success leaves it open until Proceed.
            if (!succeeded)
            {
                // Set before Close so the closing handler does not shut the application down;
                // DialogResult false makes TryShowDialog return false.
                closedIntentionally = true;
                DialogResult= false;
                Close();
            }
        }

        private void OnLinkToAccountWindowClosed(object sender, EventArgs e)
        {
            // Возвращаем обработчик на место
            if (proxy != null)
            {
                // Connections are re-enabled on every close, whatever the dialog result.
                proxy.IsReady = true;
                proxy.Ready -= OnMWProxyReady;
            }

            // Убираем затемнение главного окна
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
            ((MainWindow)Application.Current.MainWindow).Activate();
            // Закрытие всего приложения, если не был произведен вход в ЛК
            if (!closedIntentionally) Application.Current.Shutdown();
        }

        private void OnWelcomeParagraphLink(object sender, RoutedEventArgs e)
        {
            // On .NET Framework, Process.Start with a URL opens the default browser. Handled stops
            // the click from bubbling further.
            Process.Start(Properties.Resources.AtmobiTunerPageLink);
            e.Handled = true;
        }

        private void OnProceedButtonClick(object sender, RoutedEventArgs e)
        {
            // Must be set before Close; otherwise the closing handler shuts the application down.
            closedIntentionally = true;
            DialogResult = true;
            Close();
        }

        private void OnProceedButtonVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves to the button when it becomes visible, so Enter or Space activates it.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(ConnetionClosureButton);
                ConnetionClosureButton.Focus();
            }
        }

        #region Public properties
        /// <summary>
        /// Registered without metadata, so the defaults are null for the image and strings and
        /// false for EnableVideo until the constructor sets them.
        /// </summary>
        private static readonly DependencyProperty CustomLogo2Property = DependencyProperty.Register("CustomLogo2", typeof(ImageSource), typeof(LinkToAccountWindow));
        private static readonly DependencyProperty EnableVideoProperty = DependencyProperty.Register("EnableVideo", typeof(bool), typeof(LinkToAccountWindow));
        private static readonly DependencyProperty WelcomePanelStep1ParagraphProperty = DependencyProperty.Register("WelcomePanelStep1Paragraph", typeof(string), typeof(LinkToAccountWindow));
        private static readonly DependencyProperty WelcomePanelStep2StrongProperty = DependencyProperty.Register("WelcomePanelStep2Strong", typeof(string), typeof(LinkToAccountWindow));
        private static readonly DependencyProperty WelcomePanelStep3ParagraphProperty = DependencyProperty.Register("WelcomePanelStep3Paragraph", typeof(string), typeof(LinkToAccountWindow));

        /// <summary>
        /// Обертка для строчного свойства Paragraph в третьем блоке текста приветственного окна
        /// </summary>
        public string WelcomePanelStep3Paragraph
        {
            get
            {
                return (string)GetValue(WelcomePanelStep3ParagraphProperty);
            }
            private set
            {
                // Setters route through the window's Dispatcher because a DependencyObject may
                // only be changed on its owning thread.
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(WelcomePanelStep3ParagraphProperty, value));
            }
        }
        /// <summary>
        /// Обертка для строчного свойства Strong во втором блоке текста приветственного окна
        /// </summary>
        public string WelcomePanelStep2Strong
        {
            get
            {
                return (string)GetValue(WelcomePanelStep2StrongProperty);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(WelcomePanelStep2StrongProperty, value));
            }
        }
        /// <summary>
        /// Обертка для строчного свойства Paragraph в первом блоке текста приветственного окна
        /// </summary>
        public string WelcomePanelStep1Paragraph
        {
            get
            {
                return (string)GetValue(WelcomePanelStep1ParagraphProperty);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(WelcomePanelStep1ParagraphProperty, value));
            }
        }

        /// <summary>
        /// Свойство для привязки изображения фирменного логотипа
        /// </summary>
        public ImageSource CustomLogo2
        {
            get
            {
                return (ImageSource)GetValue(CustomLogo2Property);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(CustomLogo2Property, value));
            }
        }
        /// <summary>
        /// Свойство для привязки видимости блока с видео с камеры
        /// </summary>
        public bool EnableVideo
        {
            get
            {
                return (bool)GetValue(EnableVideoProperty);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(EnableVideoProperty, value));
            }
        }
        #endregion
    }
}
