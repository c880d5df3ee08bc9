// Example: a client of the scheduler that hears of its database changes through
// RemotableChangeEventSink.
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ALRINO.Scheduler;
using Database;

namespace Example
{
    /// <summary>
    /// Prints a line for each database change that the scheduler reports.
    /// </summary>
    class PrintingSink : RemotableChangeEventSink
    {
        protected override void InternalChangeEvent(object sender, ChangeEventArgs e)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " The scheduler's database has changed");
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    static class ChangeListener
    {
        static void Main()
        {
            // A channel with a port of its own, so that the scheduler can call the sink back.
            Hashtable props = new Hashtable();
            props["portName"] = "ChangeListener" + Process.GetCurrentProcess().Id;
            BinaryServerFormatterSinkProvider server = new BinaryServerFormatterSinkProvider();
            server.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new IpcChannel(props, new BinaryClientFormatterSinkProvider(), server), false);

            ISchedulerRemote scheduler = (ISchedulerRemote)Activator.GetObject(typeof(ISchedulerRemote), "ipc://ACPSchedulerIpc/SchedulerRemote");
            scheduler.OnDatabaseChange += new PrintingSink().RemotableChangeEvent;
            Console.WriteLine("Listening for the scheduler's database changes; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
