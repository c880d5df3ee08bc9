// STAND-IN: a plain stand-in for the scheduler service, which commands an observatory and is not
// rebuilt here. It publishes one ISchedulerRemote over IPC where the GRB Receiver looks for it,
// with the machine's UTC clock and the sky of a site given on its command line.
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows.Forms;
using ALRINO.Scheduler;

namespace Stubs
{
    public class SchedulerStub : MarshalByRefObject, ISchedulerRemote
    {
        readonly double m_Latitude, m_Longitude;
        readonly bool m_DispatcherEnabled;

        public SchedulerStub(double latitude, double longitude, bool dispatcherEnabled)
        {
            m_Latitude = latitude;
            m_Longitude = longitude;
            m_DispatcherEnabled = dispatcherEnabled;
        }

        /// <summary>
        /// Usage: SchedulerStub.exe LATITUDE LONGITUDE [--dispatcher-disabled]
        /// (degrees, north and east positive).
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SchedulerStub.exe LATITUDE LONGITUDE [--dispatcher-disabled]");
                Environment.Exit(2);
            }
            Publish(new SchedulerStub(double.Parse(args[0], CultureInfo.InvariantCulture),
                double.Parse(args[1], CultureInfo.InvariantCulture), Array.IndexOf(args, "--dispatcher-disabled") < 0));
            Console.WriteLine("Stand-in scheduler at ipc://ACPSchedulerIpc/SchedulerRemote; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Registers the IPC channel (full type filtering, since clients subscribe to its event)
        /// and publishes the scheduler at the URI the receiver asks for.
        /// </summary>
        public static void Publish(SchedulerStub scheduler)
        {
            Hashtable props = new Hashtable();
            props["portName"] = "ACPSchedulerIpc";
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new IpcChannel(props, new BinaryClientFormatterSinkProvider(), server), false);
            RemotingServices.Marshal(scheduler, "SchedulerRemote");
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public event DatabaseChangeEventHandler OnDatabaseChange;

        public bool DispatcherEnabled
        {
            get { return m_DispatcherEnabled; }
        }

        /// <summary>
        /// A licence answer: the stand-in never has the multi-user licence.
        /// </summary>
        public bool MultiUserLicense
        {
            get { return false; }
        }

        public DateTime ClockUtcNow
        {
            get { return DateTime.UtcNow; }
        }

        /// <summary>
        /// True when the target's altitude at the UTC date is at least Alt.
        /// </summary>
        public bool IsObservable(double RA, double Dec, double Alt, DateTime UtcDate)
        {
            double lat = Rad(m_Latitude), dec = Rad(Dec), ha = Rad(15.0 * (LocalSiderealTime(UtcDate) - RA));
            double alt = Math.Asin(Math.Sin(dec) * Math.Sin(lat) + Math.Cos(dec) * Math.Cos(lat) * Math.Cos(ha));
            return alt * 180.0 / Math.PI >= Alt;
        }

        /// <summary>
        /// Azimuth runs from north through east; RA comes out in hours, Dec in degrees.
        /// </summary>
        public void AltAzToRaDec(double Alt, double Az, DateTime UtcDate, out double RA, out double Dec)
        {
            double lat = Rad(m_Latitude), alt = Rad(Alt), az = Rad(Az);
            double sinDec = Math.Sin(alt) * Math.Sin(lat) + Math.Cos(alt) * Math.Cos(lat) * Math.Cos(az);
            double ha = Math.Atan2(-Math.Sin(az) * Math.Cos(alt),
                Math.Cos(lat) * Math.Sin(alt) - Math.Sin(lat) * Math.Cos(alt) * Math.Cos(az));
            Dec = Math.Asin(sinDec) * 180.0 / Math.PI;
            RA = ((LocalSiderealTime(UtcDate) - ha * 12.0 / Math.PI) % 24.0 + 24.0) % 24.0;
        }

        public void InterruptDispatcher(bool StopRunningPlans)
        {
            Console.WriteLine("InterruptDispatcher(StopRunningPlans: " + StopRunningPlans + ")");
            // The receiver interrupts right after it commits a plan: tell each subscriber. One that
            // has gone away is dropped.
            DatabaseChangeEventHandler handlers = OnDatabaseChange;
            if (handlers != null)
                foreach (DatabaseChangeEventHandler handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(this, new Database.ChangeEventArgs());
                    }
                    catch (Exception)
                    {
                        OnDatabaseChange -= handler;
                    }
                }
        }

        public void PopTrayBalloon(string title, string msg, ToolTipIcon icon)
        {
            Console.WriteLine("PopTrayBalloon [" + icon + "] " + title + ": " + msg);
        }

        /// <summary>
        /// Local sidereal time in hours, from the Greenwich mean sidereal time of the UTC date.
        /// </summary>
        double LocalSiderealTime(DateTime utc)
        {
            double days = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
            double gmst = 18.697374558 + 24.06570982441908 * days;
            return ((gmst + m_Longitude / 15.0) % 24.0 + 24.0) % 24.0;
        }

        static double Rad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
