/*
 * Forwards remote button events to a virtual joystick. When the window is activated it checks the
 * virtual joystick driver and acquires device #1. On the first activation it may connect
 * automatically through a ServiceProxy built from settings loaded from RemoteClient.conf. Each
 * received "BUTTON.n.PRESS|RELEASE" event sets that button on device 1. myLog sends every message
 * both to the on-screen list, which scrolls itself, and to NLog. Closing the window shuts the
 * proxy, releases the device and writes the settings back to the file.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using NLog;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace RemoteJoystick
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private const string NOT_CONNECTED = "not connected";
        private const string CONNECTED = "connected";
        private const string ERROR = "ERROR";
        private ServiceProxy SpadNextService;
        private bool inClose = false;

        private DispatcherTimer timer;

        /// <summary>
        /// Read in the constructor and rewritten when the window closes.
        /// </summary>
        private static string _SettingsFile = System.IO.Path.Combine(App.ApplicationDataDirectory, "RemoteClient.conf");
        private static NLog.Logger logger = LogManager.GetLogger("Main");

        private ClientSettings _Settings = new ClientSettings();
        public ClientSettings Settings
        {
            get { return _Settings; }
            set
            {
                // Raises no notification when the new value equals the current one.
                if (object.Equals(_Settings, value)) return;
                _Settings = value;
                OnPropertyChanged("Settings");
            }
        }

        private ObservableCollection<string> _listLog = new ObservableCollection<string>();
        public ObservableCollection<string> listLog
        {
            get { return _listLog; }
            set
            {
                if (object.Equals(_listLog, value)) return;
                _listLog = value;
                OnPropertyChanged("listLog");
            }
        }

        private bool _IsDisconnected = true;
        public bool IsDisconnected
        {
            get
            {
                return _IsDisconnected;
            }
            set
            {
                if (_IsDisconnected == value)
                    return;
                _IsDisconnected = value;
                OnPropertyChanged("IsDisconnected");
            }
        }

       private string statusText = NOT_CONNECTED;
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                // Unlike the other setters, this logs and notifies on every assignment, even when
                // the value does not change.
                myLog($"ConnectionStatus: {value}");
                statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        /// <summary>
        /// NaN until a measurement is assigned.
        /// </summary>
        private Double roundTrip = Double.NaN;
        public Double RoundTrip
        {
            get
            {
                return roundTrip;
            }
            set
            {
                myLog($"RoundTripTime: {value}ms");
                roundTrip = value;
                OnPropertyChanged("RoundTrip");
            }
        }

        /// <summary>
        /// Activated fires each time the window regains focus. This flag limits the "acquired"
        /// message and the auto-connect to the first activation.
        /// </summary>
        bool firstActivate = true;
        vJoyInterfaceWrap.vJoy virtualJoystick = new vJoyInterfaceWrap.vJoy();

        public MainWindow()
        {

            InitializeComponent();
            // If the file is missing or empty, the default ClientSettings stays in place, and a
            // null deserialisation result is also replaced with defaults.
            if( File.Exists(_SettingsFile) )
            {
                var content = File.ReadAllText(_SettingsFile);
                if (!string.IsNullOrEmpty(content))
                    Settings = myExtensions.DeserializeObject<ClientSettings>(content);
                if (Settings == null)
                    Settings = new ClientSettings();
            }
            // Lets the XAML bindings resolve against this window's own properties.
            this.DataContext = this;
            this.Closed += MainWindow_Closed;
            this.Activated += MainWindow_Activated;
            timer = new DispatcherTimer(DispatcherPriority.Background);
            timer.Interval = TimeSpan.FromSeconds(10);
            timer.Tick += Timer_Tick;

            //Scroll to Bottom
            listLog.CollectionChanged += ListLog_CollectionChanged;
        }
        /// <summary>
        /// Stays 0 until acquisition succeeds; Closed releases the device only when it is nonzero.
        /// </summary>
        private uint joyNumber = 0;

        private void ListLog_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Selects the last entry and scrolls to it, so the newest message stays visible.
            this.Dispatcher.Invoke(() =>
            {
                lbLog.SelectedIndex = (listLog.Count - 1);
                lbLog.ScrollIntoView(lbLog.SelectedItem);
            });
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
        }

        private void myLog(string msg)
        {
            // Invoke runs the add on the UI thread, so myLog can be called from any thread,
            // including the remote event callbacks.
            this.Dispatcher.Invoke(() =>
            {
                listLog.Add(msg);
            });
            logger.Info(msg);
        }


        private void MainWindow_Activated(object sender, EventArgs e)
        {
            if (!virtualJoystick.vJoyEnabled())
            {
                myLog($"vJoy not enabled or installed!");
                myLog($"Please install https://github.com/shauleiz/vJoy/releases/latest");
                myLog($"and configure virtual joystick #1 according to your needs. Only Buttons are supported as of now!");
                IsDisconnected = false;
            }
            // On failure, the handler returns before joyNumber is set, so the device is not
            // released on close.
            if (!virtualJoystick.AcquireVJD(1))
            {
                myLog($"Virtual Joystick #1 could not be accquired!");
                IsDisconnected = false;
                return;
            }
            if (!virtualJoystick.AcquireVJD(1))
            {
                myLog($"Virtual Joystick #1 could not be accquired2!");
                IsDisconnected = false;
                return;
            }

            joyNumber = 1;

            if( firstActivate )
                myLog($"Virtual Joystick #1 accquired!");

            // Auto-connects only on first activation, only when the setting is on, and only while
            // the window is still disconnected.
            if( firstActivate && Settings.AutoConnect && IsDisconnected )
            {
                ConnectToServer();
            }

            firstActivate = false;
        }
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                timer.Stop();
                // Set before teardown so that later Connect clicks are ignored.
                inClose = true;
                SpadNextService?.Close();
                SpadNextService = null;
                if( joyNumber > 0) virtualJoystick.RelinquishVJD(joyNumber);
                // The whole teardown shares one try, so an exception at any step silently skips
                // the steps after it, including saving the settings.
                File.WriteAllText(_SettingsFile, Settings.SerializeObject());
            }
            catch { }
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (inClose)
                return;
            ConnectToServer();
        }

        public void ConnectToServer()
        {
            try
            {
                // Closes any previous proxy before replacing it. The event handler is subscribed
                // before TryToConnect, so events arriving from the start are received. On an
                // exception, the message is logged, shown in a dialog and the status becomes
                // ERROR.
                SpadNextService?.Close();
                SpadNextService = new ServiceProxy(Settings);
                SpadNextService.RemoteEventReceived += SpadNextService_RemoteEventReceived;
                SpadNextService.TryToConnect();
            }
            catch (Exception ex)
            {
                logger.Warn(ex.Message);
                MessageBox.Show(ex.Message, "Connection failed");
                StatusText = ERROR;
            }
        }

        private void SpadNextService_RemoteEventReceived(object sender, string eventName)
        {
            myLog($"Event: {eventName}");
            // Example: "BUTTON.3.PRESS" splits into ["BUTTON","3","PRESS"], which presses button 3
            // on device 1. Any third part other than PRESS releases the button. Events with a
            // different first part are only logged.
            string[] evnts = eventName.Split('.');

            if (evnts[0] == "BUTTON")
            {
                //Button Event has form "BUTTON.{button}.{PRESS|RELEASE}"
                uint button = Convert.ToUInt32(evnts[1]);
                var pressed = evnts[2] == "PRESS";
                virtualJoystick.SetBtn(pressed, 1, button);
            }
        }

        #region INotifyPropertyChanged implementation


        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local first, so a subscriber removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
