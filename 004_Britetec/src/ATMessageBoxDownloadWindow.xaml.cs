/*
 * Shows one download progress window at a time, kept in static fields, and tells registered
 * handlers when the user cancels. Spawn builds and shows the window on a given dispatcher. The
 * window's Activated and Closing handlers toggle the main window's blur overlay and send telemetry
 * through the shared proxy. Closing also clears the static instance, so the next Spawn builds a
 * new window. While the window is visible, a one-second timer turns Message into Speed text, or
 * shows Message as it is when Updated is set. A separate lock-guarded counter can be read, raised
 * and lowered by callers, but nothing in the window reads it.
 */
using NLog;
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using MaterialDesignThemes.Wpf;
using Britetec.Tools;
using Britetec.Controllers;
using Britetec.Models;

namespace Britetec
{
    public sealed partial class ATMessageBoxDownloadWindow : Window, IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Backs Speed and tw backs Updated; their setters pass the write to
        /// ATTools.InvokeOnDispatcher with the window's dispatcher, because a dependency property
        /// may only be written on the thread that owns it.
        /// </summary>
        public static readonly DependencyProperty tv = DependencyProperty.Register(nameof(Speed), typeof(string), typeof(ATMessageBoxDownloadWindow));
        public static readonly DependencyProperty tw = DependencyProperty.Register(nameof(Updated), typeof(bool), typeof(ATMessageBoxDownloadWindow));
        /// <summary>
        /// The one live window: Spawn sets it under instanceLock and the Closing handler clears it,
        /// so Spawn can reach at most one window at a time.
        /// </summary>
        private static ATMessageBoxDownloadWindow instance = null;
        /// <summary>
        /// Guards only counter; the window instance has its own lock.
        /// </summary>
        private static readonly object counterLock = new object();
        private static readonly object instanceLock = new object();
        /// <summary>
        /// The static event handlers read this shared state. The proxy is kept from the first
        /// window built, while protocol, body and owner dispatcher are overwritten by every
        /// construction.
        /// </summary>
        private static MwProxy mwProxy;
        private static ATProtocol currentProtocol;
        private static string currentProtocolBody;
        private static Dispatcher ownerDispatcher;
        private DispatcherTimer speedTimer;
        private string message;
        private ATMessageBoxWindowResultEventHandler resultHandler;
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr handle, Boolean revert);
        [DllImport("user32.dll")]
        private static extern Boolean DeleteMenu(IntPtr handle, Int32 index, Int32 flags);
        private void DisableCloseButton()
        {
            // GetSystemMenu with revert false returns the window menu for editing. The handle
            // exists only after SourceInitialized, which is why this runs from
            // OnSourceInitialized.
            var windowMenu = GetSystemMenu(new WindowInteropHelper(this).Handle, false);

            if (windowMenu != IntPtr.Zero)
            {
                // 0xf060 is the Win32 SC_CLOSE command and flag 0 is MF_BYCOMMAND, so the Close
                // entry is removed by its command id, which also disables the title bar close
                // button.
                DeleteMenu(windowMenu, 0xf060, 0);
            }
        }

        /// <summary>
        /// get counter
        /// </summary>
        public static int ejr()
        {
            lock (counterLock)
            {
                return counter;
            }
        }

        /// <summary>
        /// increase counter
        /// </summary>
        public static void Sound()
        {
            lock (counterLock)
            {
                counter++;
            }
        }

        /// <summary>
        /// decrease counter
        /// </summary>
        public static void Mute()
        {
            lock (counterLock)
            {
                // Never drops below zero: a Mute call at zero is ignored.
                if (counter > 0)
                {
                    counter--;
                }
            }
        }
        private static int counter = 0;

        /// <summary>
        /// Message to display.
        /// </summary>
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// speed of download
        /// </summary>
        public string Speed
        {
            // Reads the dependency property directly, so unlike the setter this getter must run on
            // the window's thread.
            get { return GetSpeed(); }

            set
            {
                ATTools.InvokeOnDispatcher(this.Dispatcher, () => this.SetValue(tv, value));
            }
        }

        /// <summary>
        /// is process done
        /// </summary>
        public bool Updated
        {
            get { return GetUpdated(); }

            set
            {
                ATTools.InvokeOnDispatcher(this.Dispatcher, () => this.SetValue(tw, value));
            }
        }

        /// <summary>
        /// Window constructor.
        /// </summary>
        public ATMessageBoxDownloadWindow(MwProxy mw, ATProtocol protocol, string protocolBody, Dispatcher parentDispatcher)
        {
            // flag to singleton
            if (instance != null)
            {
                return;
            }

            DataContext = this;
            this.InitializeComponent();           
            this.SourceInitialized += OnSourceInitialized;

            this.Activated += ATMessageBoxDownloadWindow_Activated;
            this.Closing += ATMessageBoxDownloadWindow_Closing;
            ownerDispatcher = parentDispatcher;
            // Only the first proxy passed is kept; later windows reuse it even when they are given
            // a different one.
            if (mwProxy == null)
            {
                mwProxy = mw;
            }
            currentProtocol = protocol;
            currentProtocolBody = protocolBody;

            // reset cancel button and his text
            this.us.IsEnabled = true;
            this.us.Content = Properties.Resources.Cancel;

            // init timer for speed actualizations
            speedTimer = new DispatcherTimer();
            speedTimer.Interval = TimeSpan.FromMilliseconds(1000);
            this.Updated = false;

            // tick counter
            int x = 0;

            // run timer under download visualisation
            speedTimer.Tick += (sender, e) =>
            {
                // Updated works as a one-tick flag: the next tick shows Message unchanged as Speed
                // and clears the flag, and parsing resumes on the tick after.
                if (!this.Updated)
                {
                    x++;

                    // With a one second interval, speed text appears from the third tick, three
                    // seconds after the timer starts.
                    // A separator whose hidden text is empty here splits nothing: the message
                    // stays as it was shown.
                    string separator = StringResources.GetString(-495321580);
                    if (this.Message != null && x >= 3 && !string.IsNullOrEmpty(separator))
                    {
                        // parse string, after download are mb/s
                        string[] tempStrings = Regex.Split(this.Message, separator); 
                        if (tempStrings != null && tempStrings.Count() > 1)
                        {
                            Speed = StringResources.GetString(-495321370) + tempStrings[1];
                        }
                        else
                        {
                            // Shown when the separator does not occur in Message.
                            Speed = StringResources.GetString(-495321353);
                        }
                    }
                }
                else
                {
                    Updated = false;
                    Speed = this.Message;
                }
            };
        }

        #region instance of window handling, constructor closed when this instance is not null
        /// <summary>
        /// Added (the ECU operation worker calls it): opens the download window on the
        /// dispatcher's thread with the handler that hears the user's cancel, and gives it back;
        /// while one is open, that one is given.
        /// </summary>
        public static ATMessageBoxDownloadWindow Spawn(Dispatcher dispatcher, ATMessageBoxWindowResultEventHandler handler, ATProtocol protocol, MwProxy middlewareProxy, string operation)
        {
            ATMessageBoxDownloadWindow window = null;
            // Creation, handler registration and Show all run in the delegate under instanceLock,
            // so two Spawn calls cannot both find a null instance and each create a window.
            ATTools.InvokeOnDispatcher(dispatcher, () =>
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new ATMessageBoxDownloadWindow(middlewareProxy, protocol, operation, dispatcher);
                        instance.uu(handler);
                        instance.Show();
                    }
                    // An existing window is returned as it is; the handler, protocol and operation
                    // of this call are not applied to it.
                    window = instance;
                }
            });
            return window;
        }

        /// <summary>
        /// Hides the main content and closes ATMessageBoxDownload window.
        /// </summary>
        public static void uu(Dispatcher dispatcher)
        {
            // The overlay is hidden even when no window is open.
            ATTools.InvokeOnDispatcher(dispatcher, () =>
            {
                ((System.Windows.Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = System.Windows.Visibility.Hidden;
            });

            if (instance != null)
            {
                ATTools.InvokeOnDispatcher(dispatcher, () =>
                {
                    lock (instanceLock)
                    {
                        // instance is read again inside the lock, because the Closing handler may
                        // have cleared it after the check outside.
                        var current = instance;

                        if (current == null)
                        {
                            return;
                        }

                        // Close raises Closing, whose handler takes instanceLock again on this
                        // same thread. The lock is re-entrant, so this does not block, and
                        // instance is null afterwards.
                        current.Close();
                    }
                });
            }
        }

        private static void ATMessageBoxDownloadWindow_Activated(object sender, EventArgs e)
        {
            // Activated fires each time the window regains activation, so the overlay is shown
            // again and telemetry is sent on every activation.
            ATTools.InvokeOnDispatcher(ownerDispatcher, () =>
            {
                (System.Windows.Application.Current.MainWindow as MainWindow).blurOverlay.Visibility = System.Windows.Visibility.Visible;
            });

            mwProxy.SendTelemetryAsync(currentProtocol, currentProtocolBody, StringResources.GetString(-495321388), null, null, true);
        }

        private static void ATMessageBoxDownloadWindow_Closing(object sender, CancelEventArgs e)
        {
            ATTools.InvokeOnDispatcher(ownerDispatcher, () =>
            {
                (System.Windows.Application.Current.MainWindow as MainWindow).blurOverlay.Visibility = System.Windows.Visibility.Hidden;
            });

            // Telemetry uses the static protocol fields, that is, the values from the most
            // recently constructed window.
            mwProxy.SendTelemetryAsync(currentProtocol, currentProtocolBody, StringResources.GetString(-495321409), null, null, true);

            if (instance != null)
            {
                // A new delegate for the same static method removes the one that was added,
                // because delegate equality compares method and target.
                instance.Activated -= new EventHandler(ATMessageBoxDownloadWindow_Activated);
                instance.Closing -= new CancelEventHandler(ATMessageBoxDownloadWindow_Closing);
                lock (instanceLock)
                {
                    instance = null;
                }
            }
        }
        #endregion instance of window


        /// <summary>
        /// Window result event.
        /// </summary>
        public delegate void ATMessageBoxWindowResultEventHandler(bool accepted);

        /// <summary>
        /// Registers ATMessageBoxEventHandler.
        /// </summary>
        /// <param name="eventHandler">Event handler.</param>
        public void uu(ATMessageBoxWindowResultEventHandler eventHandler)
        {
            // Handlers combine as a multicast delegate, so a handler registered twice runs twice
            // when the user cancels.
            resultHandler += eventHandler;
        }

        /// <summary>
        /// Deregisters ATMessageBoxEventHandler.
        /// </summary>
        /// <param name="eventHandler">Event handler.</param>
        public void uv(ATMessageBoxWindowResultEventHandler eventHandler)
        {
            resultHandler -= eventHandler;
        }

        /// <summary>
        /// Tells every registered handler that the user declined (false), then disables the button
        /// and changes its text, so cancel can be pressed only once per window. With no handlers
        /// registered, only the button changes.
        /// </summary>
        protected void uu(object sender, RoutedEventArgs e)
        {
            if (resultHandler != null)
            {
                resultHandler(false);
            }

            this.us.IsEnabled = false;
            this.us.Content = Properties.Resources.CancellingDownload;
        }

        /// <summary>
        /// Hides the overlay on the calling thread before Close; the Closing handler then hides it
        /// again through the owner dispatcher.
        /// </summary>
        public void Dispose()
        {
            ((System.Windows.Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = System.Windows.Visibility.Hidden;
            Close();
        }

        /// <summary>
        /// Does the same as Dispose.
        /// </summary>
        public void ejv()
        {
            ((System.Windows.Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = System.Windows.Visibility.Hidden;
            Close();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The timer runs only while the window is visible, so no parsing happens while it is
            // hidden.
            if ((bool)e.NewValue)
            {
                speedTimer.Start();
            }
            else
            {
                speedTimer.Stop();
            }
        }

        private string GetSpeed()
        {
            return (string)this.GetValue(tv);
        }

        private bool GetUpdated()
        {
            // The property is registered without metadata, so an unset value reads as false and
            // the cast to bool cannot fail.
            return (bool)this.GetValue(tw);
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            this.DisableCloseButton();
        }
    }
}
