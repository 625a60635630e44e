/*
 * Displays the event statistics as one text label in a plugin window. The plugin's timer sets the
 * six counter properties from a non-UI thread and then calls UpdateUI. UpdateUI posts the label
 * formatting to the control's Dispatcher, so the label is only touched on the UI thread. The
 * counter setters raise no change notification; only IsWindowVisible goes through Raise.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using WELNEVEL.Framework.Rawe.Core;
using System.ComponentModel;

namespace WELNEVEL.Framework.Rawe.Plugins
{
    /// <summary>
    /// Interaction logic for EventManagerStatsWindow.xaml
    /// </summary>
    [Export]
    public partial class EventManagerStatsWindow : UserControl, IPluginWindow, INotifyPropertyChanged
    {
        bool isWindowVisible;
        public event PropertyChangedEventHandler PropertyChanged;

        long _received;
        double _receivedInSecond;
        long _processed;
        double _processedInSecond;
        long _notifications;
        long _inqueue;

        public long Received { get => _received; internal set => _received = value; }

        public double ReceivedInSecond { get => _receivedInSecond; internal set => _receivedInSecond = value; }

        public long Processed { get => _processed; internal set => _processed = value; }

        public double ProcessedInSecond { get => _processedInSecond; internal set => _processedInSecond = value; }

        public long Notifications { get => _notifications; internal set => _notifications = value; }

        public long InQueue { get => _inqueue; set => _inqueue = value; }

        public EventManagerStatsWindow()
        {
            InitializeComponent();
        }
        
        public void UpdateUI()
        {
            // BeginInvoke returns at once. The delegate reads the properties when it runs, so it
            // shows the latest values set by then, not necessarily those set just before this
            // call.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)delegate
            {
                statsLabel.Content = String.Format("InQueue={0}, Received=[{1}, {2}], Processed=[{3}, {4}], Notifications={5}",
                            InQueue, Received, ReceivedInSecond, Processed, ProcessedInSecond,
                            Notifications);
            }
                );
        }

        public string Title => "Event message statistics";

        public string Description => "Debuging tool";

        public System.Windows.Media.Imaging.BitmapSource Icon => null;

        public bool IsWindowVisible { get => isWindowVisible; set => this.Raise(() => IsWindowVisible, ref isWindowVisible, value); }
        
        public bool CanUserClose => true;

        public bool CanFloat => true;
    }
}
