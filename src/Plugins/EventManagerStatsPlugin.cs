/*
 * Shows the event manager's counters in the statistics window. Once imports are satisfied, a
 * 5-second timer copies each counter from the manager's Stats into the window that MEF imports,
 * then asks the window to redraw. The manager comes from _eventManager, which must be a
 * PluginEventManager for the cast to work. A separate singleton holds a browsable Rate property.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;

using System.Timers;

using NLog;
using WELNEVEL.SystemEx;

using WELNEVEL.Framework.Rawe.Core;

namespace WELNEVEL.Framework.Rawe.Plugins
{
    class EventManagerStatsPlugin : SinglePlugin
    {
        const int REFRESH_PERIOD_DEFAULT = 5000;

        [Import]
        EventManagerStatsWindow window;

        Timer _refreshTimer;

        protected override void Dispose(bool disposing)
        {
            _refreshTimer.Dispose();
        }

        public override void OnImportsSatisfied()
        {
            _refreshTimer = new Timer(REFRESH_PERIOD_DEFAULT);
            _refreshTimer.Elapsed += new ElapsedEventHandler(_refreshTimer_Elapsed);
            _refreshTimer.Enabled = true;
        }

        void _refreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            APluginEventManager.EventManagerStats stats = ((PluginEventManager)_eventManager).Stats; 
            // The counters are read one by one without a lock, so the InQueue shown can differ
            // from Received minus Processed as shown.
            window.InQueue = stats.InQueue;            
            window.Received = stats.Received;
            window.Processed = stats.Processed;
            window.ReceivedInSecond = stats.ReceivedInSecond;
            window.ProcessedInSecond = stats.ProcessedInSecond;
            window.Notifications = stats.Notifications;
            window.UpdateUI();
        }

        public override string Title
        {
            get
            {
                return "Event message statistics";
            }
        }
    }


    public class EventManagerStatsProperties : Singleton<EventManagerStatsProperties>
    {
        int _rate;

        [
            DescriptionAttribute("Průměrný počet generovaných NMEA vět za sekundu"),
            LocalizableAttribute(true),
            DisplayNameAttribute("Rate"),
            BrowsableAttribute(true)
        ]
        public int Rate
        {
            get { return _rate; }
            set { _rate = value; }
        }
    }
}
