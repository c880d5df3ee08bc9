/*
 * Drives the GRB Receiver's form through the Receiver harness and checks what each job leaves
 * behind: tray balloons, message boxes, settings and rows in the SQLite database. A static HTTP
 * server plays the alert web service and returns whatever Alert holds. Record builds alerts whose
 * positions come from the same SchedulerStub site that Receiver publishes by default. Poll and
 * Fake are the two ways a tick reaches the scheduling code, and ChangeEventTests reuses Fake and
 * Plans.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The GRB Receiver's jobs, each run through its form as Program.Main starts it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Serves the text in Alert at AlerterUri, as the alert web service does.
    /// </summary>
    static string Alert;
    /// <summary>
    /// Chosen once when the class loads, so the listener and the tests agree on one address.
    /// </summary>
    static readonly string AlerterUri = "http://127.0.0.1:" + FreePort() + "/";

    /// <summary>
    /// A background thread answers every request, whatever its path, with the current Alert as
    /// ASCII, and it does not keep the test process alive.
    /// </summary>
    static JobTests()
    {
        HttpListener http = new HttpListener();
        http.Prefixes.Add(AlerterUri);
        http.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                byte[] body = System.Text.Encoding.ASCII.GetBytes(Alert);
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is then released. A URI on such
    /// a port finds no listener.
    /// </summary>
    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// An alert record, dated a minute ago, for a burst now 60 degrees up in the east.
    /// </summary>
    static string Record(string name)
    {
        // Azimuth 90 is due east. The site matches the default SchedulerStub, so the receiver's
        // observability check sees the burst 60 degrees up.
        double ra, dec;
        DateTime now = DateTime.UtcNow;
        new Stubs.SchedulerStub(35.0, -110.0, true).AltAzToRaDec(60.0, 90.0, now, out ra, out dec);
        return "7;" + name + ";" + ALRINO.Scheduler.Sexagesimal.FormatHMS(ra) + ";" + ALRINO.Scheduler.Sexagesimal.FormatHMS(dec)
            + ";" + now.AddMinutes(-1.0).ToString("yyyy/MM/dd;HH:mm:ss");
    }

    /// <summary>
    /// One poll: a tick that starts the download, then one that judges what it brought.
    /// </summary>
    static string[] Poll(Receiver r)
    {
        r.Drive.Run("tmrAlert_Tick");
        // A download that does not complete within Until's wait fails the test, instead of letting
        // the second tick judge nothing.
        Assert.True(r.Until(() => (bool)r.Drive.Get("c_DownloadComplete")));
        r.Drive.Run("tmrAlert_Tick");
        return r.Drive.Balloons;
    }

    /// <summary>
    /// Picks an entry of the form's cbGenFake list and ticks once. In these tests entry 1 gives an
    /// observable burst, entry 2 one that is not observable, and entry 3 one that is too old.
    /// </summary>
    internal static string[] Fake(Receiver r, int item)
    {
        r.Drive.Set("cbGenFake.SelectedIndex", item);
        r.Drive.Run("tmrAlert_Tick");
        return r.Drive.Balloons;
    }

    internal static string[] Plans()
    {
        return Receiver.Query("SELECT Name FROM Plans");
    }

    [Fact]
    public void PollingJudgesEachNewAlertOnceAndReportsBadRecordsAndAnUnreachableService()
    {
        using (Receiver r = new Receiver())
        {
            r.Drive.Set("c_Conf.AlerterUri", AlerterUri);
            Alert = Record("GRB261213A");
            Poll(r);
            // The alert text is kept as LastAlert, and the second poll of the same text must add
            // no second plan.
            Assert.Equal(Alert, r.Drive.Get("c_Conf.LastAlert"));
            Poll(r);
            Assert.Equal(new[] { "GRB261213A" }, Plans());

            Alert = "8;GRB261213B;12:00:00;+20:00:00;2026/12/13";
            Assert.StartsWith("GRB Receiver: Bad alert: ", Poll(r).Single());

            // A fresh free port has no listener, so the download fails.
            r.Drive.Set("c_Conf.AlerterUri", "http://127.0.0.1:" + FreePort() + "/");
            Poll(r);
            Assert.StartsWith("GRB Receiver: Failed to contact GRB alerting service. ", r.Drive.Balloons.Single());
        }
    }

    [Fact]
    public void AlertRecordsReadTheSameWhateverTheMachinesCulture()
    {
        System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // de-DE writes decimals with a comma and th-TH uses the Thai Buddhist calendar, so
            // parsing that followed the thread's culture would misread the seconds or the year.
            foreach (string name in new[] { "de-DE", "th-TH" })
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
                // 12h 30m 36.5s in hours is 12 + 0.5 + 0.0101389 = 12.5101389, compared to nine
                // decimal places.
                double ra = 12.0 + 30.0 / 60.0 + 36.5 / 3600.0;
                ALRINO.Scheduler.GRBForm.GrbInfo grb = new ALRINO.Scheduler.GRBForm.GrbInfo("7;GRB261213A;12:30:36.5;+20:00:00;2026/12/13;10:00:00");
                Assert.Equal(ra, grb.RA, 9);
                Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0), grb.UtcDate);
                Assert.Equal(ra, ALRINO.Scheduler.Sexagesimal.Parse(ALRINO.Scheduler.Sexagesimal.FormatHMS(ra, 1)), 9);
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void EachRefusingCheckGivesItsBalloonAndSchedulesNothing()
    {
        using (Receiver r = new Receiver())
        {
            Assert.EndsWith("but it is too old.", Fake(r, 3).Single());
            Assert.EndsWith("but it is not observable.", Fake(r, 2).Single());
            r.Drive.Set("c_Conf.QuickExposureCount1", 0);
            Assert.EndsWith("is observable but zero Quick Look Filter 1 images configured!", Fake(r, 1).Single());
            // Swaps in a SchedulerStub whose dispatcher is disabled, and Dispose publishes the
            // default one again.
            Receiver.UseScheduler(new Stubs.SchedulerStub(35.0, -110.0, false));
            Assert.EndsWith("is observable but the scheduler is disabled!", Fake(r, 1).Single());
            Assert.Empty(Plans());
        }
    }

    [Fact]
    public void FakeObservableAlertSchedulesQuickAndLongObservationsAndInterruptsTheScheduler()
    {
        // The SchedulerStub runs in this test's domain, so its InterruptDispatcher line lands in
        // this writer.
        StringWriter console = new StringWriter();
        Console.SetOut(console);
        using (Receiver r = new Receiver())
        {
            Fake(r, 1);
            string name = Plans().Single();
            // Status = 0 is StatusValue.Scheduling, its first member, and SQLite yields 1 when all
            // three conditions hold.
            Assert.Equal(new[] { "1" }, Receiver.Query("SELECT Status = 0 AND BestEfforts AND RunAtTime FROM Plans"));
            // Filter 2 blank: 3 x 30 s quick; 30 x 120 s = 60 min long, in six 10-minute sets of 5.
            Assert.Equal(new[] { name + "-Quick|1|I|3|30", name + "-Long|6|I|5|120" },
                Receiver.Query("SELECT o.Name, SetCount, Filter, RepeatCount, ExposureInterval FROM Observations o JOIN Images i ON o.ID = ObservationID ORDER BY i.ID"));
            Assert.Contains("InterruptDispatcher(StopRunningPlans: True)", console.ToString());

            // Filter 2 named: 3900 s long in seven sets, the per-set counts rounded up so none is lost.
            r.Drive.Set("c_Conf.Filter2", "R");
            r.Drive.Set("c_Conf.QuickExposureCount2", 2);
            r.Drive.Set("c_Conf.LongExposureCount2", 10);
            r.Drive.Set("c_Conf.LongExposureInterval2", 30.0);
            Fake(r, 1);
            // Observations 1 and 2 belong to the first plan, so ID 4 is the second plan's long
            // one: 30 x 120 s plus 10 x 30 s is 3900 s, or 65 minutes.
            Assert.Equal(new[] { "Acquire 65 minutes of data|7" }, Receiver.Query("SELECT Description, SetCount FROM Observations WHERE ID = 4"));
            // Per-set counts over seven sets: 30 / 7 is 4.3, rounded up to 5, and 10 / 7 is 1.4,
            // rounded up to 2.
            Assert.Equal(new[] { "I|3", "R|2", "I|5", "R|2" }, Receiver.Query("SELECT Filter, RepeatCount FROM Images WHERE ObservationID > 2 ORDER BY ID"));
        }
    }

    [Fact]
    public void SettingsShowInOrderApplyAtOnceSurviveARestartAndResetToDefaults()
    {
        using (Receiver r = new Receiver())
        {
            string[] grid = r.Drive.GridProperties();
            Assert.Equal(new[] { "1. Observability/Minimum Altitude", "1. Observability/Maximum Age", "2. Filter 1/Name" }, grid.Take(3));
            Assert.Equal("5. Email Alerts/SMTP Password", grid.Last());
            r.Drive.Set("c_Conf.Filter2", "R");
            r.Drive.Set("c_Conf.PollInterval", 5);
            // PollInterval in seconds becomes the timer's interval in milliseconds, so 5 gives
            // 5000.
            Assert.Equal(5000, r.Drive.Get("tmrAlert.Interval"));
        }
        // false keeps the settings file and the database, so this start reads what the previous
        // run saved.
        using (Receiver r = new Receiver(false))
        {
            Assert.Equal("R", r.Drive.Get("c_Conf.Filter2"));
            Assert.Equal(5000, r.Drive.Get("tmrAlert.Interval"));
            // The reset asks for confirmation, and answering Yes lets it proceed.
            r.Drive.Answer = "Yes";
            r.Drive.Run("ctxMenuGridResetDefaults_Click");
            Assert.Equal("", r.Drive.Get("c_Conf.Filter2"));
            Assert.Equal(30000, r.Drive.Get("tmrAlert.Interval"));
        }
    }

    [Fact]
    public void EmailAlertGoesToEachAddressAndABadAddressOrAFailureGivesItsBalloon()
    {
        // Python's smtpd DebuggingServer prints each message it receives. The -u flag unbuffers
        // that output, so the lines reach mail promptly.
        Process smtp = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:25") { UseShellExecute = false, RedirectStandardOutput = true });
        System.Text.StringBuilder mail = new System.Text.StringBuilder();
        smtp.OutputDataReceived += (s, e) => { lock (mail) mail.AppendLine(e.Data); };
        smtp.BeginOutputReadLine();
        using (Receiver r = new Receiver())
        {
            r.Drive.Set("c_Conf.EnableEmailAlerts", true);
            r.Drive.Set("c_Conf.EmailServer", "127.0.0.1");
            // Waits until the server accepts connections before any mail is sent.
            Assert.True(r.Until(() => { try { new TcpClient("127.0.0.1", 25).Close(); return true; } catch (SocketException) { return false; } }));
            // A trailing comma leaves an empty address: a failure balloon, and the receiver runs on.
            r.Drive.Set("c_Conf.EmailToAddress", "a@example.org,");
            Fake(r, 3);
            Assert.True(r.Until(() => r.Drive.Balloons.Any(b => b.StartsWith("Email Alert Failed: "))));
            r.Drive.Set("c_Conf.EmailToAddress", "a@example.org, b@example.org");
            // The balloon text after its prefix must appear in the received mail.
            string text = Fake(r, 3).Single().Substring("GRB Alert: ".Length);
            Assert.True(r.Until(() => { lock (mail) return mail.ToString().Contains(text); }));
            Assert.Contains("To: a@example.org, b@example.org", mail.ToString());
            smtp.Kill();
            smtp.WaitForExit();
            Fake(r, 3);
            Assert.True(r.Until(() => r.Drive.Balloons.Any(b => b.StartsWith("Email Alert Failed: "))));
        }
    }

    [Fact]
    public void TrayRestoresAndHidesTheWindowExitsAndALostSchedulerClosesTheReceiver()
    {
        using (Receiver r = new Receiver())
        {
            // Restoring shows the window and disables the restore item. Minimizing hides the
            // window again and re-enables the item.
            r.Drive.Run("ctxMenuTrayRestore_Click");
            Assert.True((bool)r.Drive.Get("Visible"));
            Assert.False((bool)r.Drive.Get("ctxMenuTrayRestore.Enabled"));
            r.Drive.Set("WindowState", FormWindowState.Minimized);
            Assert.True(r.Until(() => !(bool)r.Drive.Get("Visible")));
            Assert.True((bool)r.Drive.Get("ctxMenuTrayRestore.Enabled"));
            r.Drive.Run("ctxMenuTrayExit_Click");
            Assert.True(r.Until(() => !r.Running));
        }
        using (Receiver r = new Receiver())
        {
            // With no scheduler published, the next tick cannot reach it, so the receiver shows
            // one box and closes.
            Receiver.UseScheduler(null);
            r.Drive.Run("tmrAlert_Tick");
            Assert.Equal(new[] { "ACP GRB Receiver: The connection to the scheduler has been lost" }, r.Drive.Boxes);
            Assert.True(r.Until(() => !r.Running));
        }
    }
}
