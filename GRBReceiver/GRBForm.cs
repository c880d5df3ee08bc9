/*
 * Polls an alert service on a timer and parses each alert as six semicolon-separated fields. When
 * an alert is new, recent and observable, it writes a plan with quick-look and long-exposure
 * observations into the scheduler database and wakes the dispatcher. At startup the form connects
 * to the running scheduler over IPC remoting, then to the database, and finds or creates a "GRB
 * Followups" project; StartupOK is false if either connection failed. Each timer tick starts the
 * next download and acts on the text from the previous one, so results are handled one tick later.
 * A fake alert picked from the toolbar is queued and replaces the download path on the next tick,
 * and outcomes go to tray balloons and, optionally, email.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.Remoting.Channels.Ipc;
using System.Net;
using System.Net.Mail;
using System.Threading;

using ALRINO;
using ALRINO.Scheduler;


namespace ALRINO.Scheduler {
/// <summary>
/// Summary description for GRBForm.
/// </summary>
public class GRBForm : System.Windows.Forms.Form {

    /// <summary>
    /// One parsed alert: trigger, name, position and UTC time. It is built from an alert string,
    /// either downloaded, stored in the configuration or generated by GenFakeAlert.
    /// </summary>
    public class GrbInfo {
        public string Trigger;
        public string Name;
        public double RA;
        public double Dec;
        public System.DateTime UtcDate;
        private double SexaToDouble( string sx ) {
            string[] toks = sx.Split(':');
            double hr = Convert.ToDouble( toks[0].Trim() );
            double mn = Convert.ToDouble( toks[1].Trim() );
            double sc = Convert.ToDouble( toks[2].Trim() );
            return hr + (sc / 60 + mn) / 60 + hr;
        }
        /// <summary>
        /// Fewer than six fields throw IndexOutOfRangeException; date and time are joined with a
        /// space and parsed with the invariant culture, so the year is Gregorian on every machine.
        /// </summary>
        public GrbInfo( string grb ) {
            string[] toks = grb.Split(';');
            Trigger = toks[0].Trim();
            Name = toks[1].Trim();
            // RA and Dec are both read by Sexagesimal.Parse, and the resulting values are passed
            // unchanged to IsObservable and to the observations.
            RA = Sexagesimal.Parse( toks[2].Trim() );
            Dec = Sexagesimal.Parse( toks[3].Trim() );
            UtcDate = Convert.ToDateTime( toks[4].Trim() + " " + toks[5].Trim(), System.Globalization.CultureInfo.InvariantCulture );
        }
    }

    /// <summary>
    /// Configuration shown in the property grid; it also keeps the last handled alert string in
    /// LastAlert.
    /// </summary>
    private GrbConfig c_Conf;
    private IpcClientChannel c_Channel;
    /// <summary>
    /// Remote proxy to the scheduler. It is null when startup failed, and then StartupOK is false.
    /// </summary>
    private ISchedulerRemote c_App;
    private System.Net.WebClient c_WebClient;
    /// <summary>
    /// Newest alert already acted on; only downloaded alerts with a later UtcDate are scheduled.
    /// </summary>
    private GrbInfo c_LastGRB;

    private Database c_DB;
    private User c_User;
    private Project c_Project;
    /// <summary>
    /// Pending fake alert text, or empty when none; the next tick takes it and clears it.
    /// </summary>
    private string c_FakeAlert;

    private string c_EmailSubj;
    private string c_EmailMsg;
    private Thread c_EmailThread;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// True when no download is in flight, so a tick may start another.
    /// </summary>
    private bool c_DownloadComplete;
    /// <summary>
    /// Text of the last completed download, or empty after a failure or a bad parse.
    /// </summary>
    private string c_RetrievedGRB;

    private System.Random c_RandGen;

    private System.Windows.Forms.Timer   tmrAlert;
    private System.Windows.Forms.NotifyIcon ntiTray;
    private System.Windows.Forms.PropertyGrid propGrid;
    private System.Windows.Forms.ContextMenu ctxMenuTray;
    private System.Windows.Forms.MenuItem ctxMenuTrayRestore;
    private System.Windows.Forms.MenuItem ctxMenuTrayExit;
    private System.Windows.Forms.ContextMenu ctxMenuGrid;
    private System.Windows.Forms.MenuItem ctxMenuGridResetDefaults;
    private System.Windows.Forms.ToolStrip toolStrip;
    private System.Windows.Forms.ToolStripComboBox cbGenFake;

    public GRBForm() {
        //
        // Required for Windows Form Designer support
        //
        InitializeComponent();

        c_RandGen = new Random();

        // default
        c_DB = null;

        // Initialize remoting
        c_Channel = new IpcClientChannel();
        // The channel must be registered before the proxy below can reach the scheduler's IPC
        // server.
        System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(c_Channel,false);
        try {
            c_App = (ISchedulerRemote)Activator.GetObject( typeof(ISchedulerRemote), "ipc://ACPSchedulerIpc/SchedulerRemote");
            // Activator.GetObject only builds a proxy, so this remote property read is what shows
            // whether the scheduler is actually reachable.
            _ = c_App.ClockUtcNow;
        } catch ( Exception ) {
            MessageBox.Show( "The Scheduler is not running", "GRB Receiver", MessageBoxButtons.OK, MessageBoxIcon.Error );
            c_App = null;
            // Returning here leaves the rest of the form unset; the caller should check StartupOK
            // before showing it.
            return;
        }

        // Initialize database
        try {
            c_DB = new Database();
            c_DB.Connect();
        } catch ( System.Exception x ) {
            MessageBox.Show( "Failed to connect to database: " + x.Message, "GRB Receiver", MessageBoxButtons.OK, MessageBoxIcon.Error );
            c_DB = null;
            // Clearing c_App also makes StartupOK false when only the database failed.
            c_App = null;
            return;
        }

        // Intialize GUI elements
        c_FakeAlert = "";
        c_Conf = new GrbConfig(this);
        propGrid.SelectedObject = c_Conf;
        propGrid.ContextMenu = ctxMenuGrid;
        ntiTray.ContextMenu = ctxMenuTray;
        cbGenFake.SelectedIndex = 0;

        // Setup alert check machinery
        tmrAlert.Interval = c_Conf.PollInterval*1000;	// convert seconds to milliseconds

        // Initialize WebClient
        c_WebClient = new System.Net.WebClient();
        this.c_WebClient.DownloadStringCompleted += new System.Net.DownloadStringCompletedEventHandler(this.DownloadCompleteEvent);
        // Starting as complete lets the first tick begin a download.
        this.c_DownloadComplete = true;
        this.c_RetrievedGRB = "";

        // Record the alert time of the last GRB received - from record stored in config
        this.c_LastGRB = new GrbInfo( c_Conf.LastAlert );


        // Create a user for scheduler interactions
        if ( c_App.MultiUserLicense ) {
            // Multi-user licences get a dedicated user; otherwise the first database user is
            // reused.
            c_User = new User( "GRB Observer", c_DB );
        } else {
            // single user - no name necessary
            c_User = (User)c_DB.Users()[0];
        }
        
        // Create project so we can set lock priorities. We also need to set
        // the current user because locks are checked
        c_DB.CurrentUser = c_User.ID;
        c_Project = null;
    
        // Check for existing project
        ArrayList pl = c_User.Projects;
        // Matching is by exact name among this user's projects, so the project is created only
        // once per user.
        foreach ( Project p in pl ) {
            if ( p.Name == "GRB Followups" ) {
                c_Project = p;
                break;
            }
        }

        // Create or update the project
        if ( c_Project == null ) {
            this.c_Project = c_DB.AddNewProject();
            c_Project.Name = "GRB Followups";
            c_Project.Description = "For GRB followups initiated by the GRB Receiver";
            c_Project.Update();
        }
    }

    /// <summary>
    /// The finalizer disconnects the database and unregisters the remoting channel registered in
    /// the constructor.
    /// </summary>
    ~GRBForm() {
        // cleanup remoting
        if ( c_DB != null ) {
            c_DB.Disconnect();
        }
        c_App = null;
        System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(c_Channel);
    }

    public bool StartupOK {
        get { return (c_App!=null); }
    }

    public int PollInterval {
        set {
            // The value is used as milliseconds as given, unlike the constructor, which multiplies
            // seconds by 1000.
            tmrAlert.Interval = value;
        }
    }

    #region Windows Form Designer generated code
    
    protected override void Dispose( bool disposing ) {
        if( disposing ) {
            if (components != null) {
                components.Dispose();
            }
        }
        base.Dispose( disposing );
    }

    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GRBForm));
        this.tmrAlert = new System.Windows.Forms.Timer(this.components);
        this.ntiTray = new System.Windows.Forms.NotifyIcon(this.components);
        this.propGrid = new System.Windows.Forms.PropertyGrid();
        this.ctxMenuTray = new System.Windows.Forms.ContextMenu();
        this.ctxMenuTrayRestore = new System.Windows.Forms.MenuItem();
        this.ctxMenuTrayExit = new System.Windows.Forms.MenuItem();
        this.ctxMenuGrid = new System.Windows.Forms.ContextMenu();
        this.ctxMenuGridResetDefaults = new System.Windows.Forms.MenuItem();
        this.toolStrip = new System.Windows.Forms.ToolStrip();
        this.cbGenFake = new System.Windows.Forms.ToolStripComboBox();
        this.toolStrip.SuspendLayout();
        this.SuspendLayout();
        // 
        // tmrAlert
        // 
        this.tmrAlert.Enabled = true;
        this.tmrAlert.Interval = 10000;
        this.tmrAlert.Tick += new System.EventHandler(this.tmrAlert_Tick);
        // 
        // ntiTray
        // 
        this.ntiTray.Icon = ((System.Drawing.Icon)(resources.GetObject("ntiTray.Icon")));
        this.ntiTray.Text = "GRB Receiver";
        this.ntiTray.Visible = true;
        this.ntiTray.DoubleClick += new System.EventHandler(this.ctxMenuTrayRestore_Click);
        // 
        // propGrid
        // 
        this.propGrid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.propGrid.Location = new System.Drawing.Point(0, 25);
        this.propGrid.Name = "propGrid";
        this.propGrid.Size = new System.Drawing.Size(314, 375);
        this.propGrid.TabIndex = 1;
        // 
        // ctxMenuTray
        // 
        this.ctxMenuTray.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.ctxMenuTrayRestore,
            this.ctxMenuTrayExit});
        // 
        // ctxMenuTrayRestore
        // 
        this.ctxMenuTrayRestore.Index = 0;
        this.ctxMenuTrayRestore.Text = "Restore GRB Receiver";
        this.ctxMenuTrayRestore.Click += new System.EventHandler(this.ctxMenuTrayRestore_Click);
        // 
        // ctxMenuTrayExit
        // 
        this.ctxMenuTrayExit.Index = 1;
        this.ctxMenuTrayExit.Text = "Exit GRB Receiver";
        this.ctxMenuTrayExit.Click += new System.EventHandler(this.ctxMenuTrayExit_Click);
        // 
        // ctxMenuGrid
        // 
        this.ctxMenuGrid.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.ctxMenuGridResetDefaults});
        // 
        // ctxMenuGridResetDefaults
        // 
        this.ctxMenuGridResetDefaults.Index = 0;
        this.ctxMenuGridResetDefaults.Text = "Reset all to defaults";
        this.ctxMenuGridResetDefaults.Click += new System.EventHandler(this.ctxMenuGridResetDefaults_Click);
        // 
        // toolStrip
        // 
        this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cbGenFake});
        this.toolStrip.Location = new System.Drawing.Point(0, 0);
        this.toolStrip.Name = "toolStrip";
        this.toolStrip.Size = new System.Drawing.Size(314, 25);
        this.toolStrip.TabIndex = 2;
        this.toolStrip.Text = "toolStrip1";
        // 
        // cbGenFake
        // 
        this.cbGenFake.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbGenFake.Items.AddRange(new object[] {
            "Generate Fake GRB",
            "Now and observable",
            "Now but too low",
            "2 hours old"});
        this.cbGenFake.Name = "cbGenFake";
        this.cbGenFake.Size = new System.Drawing.Size(135, 25);
        this.cbGenFake.ToolTipText = "Use this for testing";
        this.cbGenFake.SelectedIndexChanged += new System.EventHandler(this.cbGenFake_SelectedIndexChanged);
        // 
        // GRBForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
        this.ClientSize = new System.Drawing.Size(314, 400);
        this.Controls.Add(this.propGrid);
        this.Controls.Add(this.toolStrip);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.MaximizeBox = false;
        this.Name = "GRBForm";
        this.Text = "ACP Scheduler GRB Alert Receiver";
        this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.GRBForm_FormClosed);
        this.Resize += new System.EventHandler(this.GRBForm_Resize);
        this.toolStrip.ResumeLayout(false);
        this.toolStrip.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    /// <summary>
    /// Runs on the form's timer. It picks an alert, applies the age, observability, dispatcher and
    /// quick-exposure checks in order, reports the first that fails, and otherwise builds the plan
    /// in one transaction. Losing the scheduler connection closes the form.
    /// </summary>
    private void tmrAlert_Tick(object sender, EventArgs e) {

        // ensure scheduler is still connected
        try {
            // Remote read used as a liveness probe; a lost connection throws RemotingException,
            // caught at the end.
            _ = c_App.MultiUserLicense;

            GrbInfo grb;
            string fake;
            // The fake alert is swapped out under the same lock the toolbar handler takes, so it
            // is consumed at most once.
            lock (this.c_FakeAlert) {
                fake = this.c_FakeAlert;
                this.c_FakeAlert = "";
            }
            if (fake == "") {
                if (c_DownloadComplete) {
                    // Kick off next retrieval
                    try {
                        c_DownloadComplete = false;
                        // DownloadStringAsync only starts the request. The code below still sees
                        // the previous result, which DownloadCompleteEvent stored.
                        c_WebClient.DownloadStringAsync(new Uri(c_Conf.AlerterUri));
                    }
                    catch (Exception x) {
                        ntiTray.ShowBalloonTip(5000, "GRB Receiver", x.Message, ToolTipIcon.Warning);
                        c_DownloadComplete = true;
                        return;
                    }
                    // If we haven't got anything, just return
                    if (c_RetrievedGRB == "") {
                        // Nothing has arrived yet, or the last download failed.
                        return;
                    }
                    // Parse the retrieved GRB info
                    try {
                        grb = new GrbInfo(c_RetrievedGRB);
                    } catch (Exception x) {
                        ntiTray.ShowBalloonTip(5000, "GRB Receiver", "Bad alert: " + x.Message, ToolTipIcon.Warning);
                        // Clearing stops the same bad text from raising the balloon again on every
                        // tick.
                        c_RetrievedGRB = "";
                        return;
                    }
                    // Is this GRB old news?
                    if (grb.UtcDate <= c_LastGRB.UtcDate) {
                        // c_RetrievedGRB is not cleared, so the same alert keeps returning here
                        // until a newer one arrives.
                        return;
                    }
                    // We have a new GRB
                    c_Conf.LastAlert = c_RetrievedGRB;
                    // The stored string is reparsed so c_LastGRB holds the same alert that was
                    // just saved in the configuration.
                    c_LastGRB = new GrbInfo(c_RetrievedGRB);
                }
                else {
                    // A download is still in flight, so this tick does nothing.
                    return;
                }
            }
            else {
                // reconstruct the fake GRB
                grb = new GrbInfo(fake);
            }
            string info = "Alert received for " + grb.Name + " ";

            // Check age
            if ((c_App.ClockUtcNow - grb.UtcDate).TotalMinutes > c_Conf.MaximumAge) {
                info = info + "but it is too old.";
                ntiTray.ShowBalloonTip(5000, "GRB Alert", info, ToolTipIcon.Info);
                if (c_Conf.EnableEmailAlerts)
                    SendEmail("GRB Alert", info);
                return;
            }

            // Check observable
            if (!c_App.IsObservable(grb.RA, grb.Dec, c_Conf.MinimumAltitude, c_App.ClockUtcNow)) {
                info = info + "but it is not observable.";
                ntiTray.ShowBalloonTip(5000, "GRB Alert", info, ToolTipIcon.Info);
                if (c_Conf.EnableEmailAlerts)
                    SendEmail("GRB Alert", info);
                return;
            }

            // Check that dispatcher is enabled
            if (c_App.DispatcherEnabled == false) {
                info = info + "is observable but the scheduler is disabled!";
                ntiTray.ShowBalloonTip(5000, "GRB Alert", info, ToolTipIcon.Warning);
                if (c_Conf.EnableEmailAlerts)
                    SendEmail("GRB Alert", info);
                return;
            }

            // Check that quick exposure time is non-zero
            if (c_Conf.QuickExposureCount1 == 0 || c_Conf.QuickExposureInterval1 == 0) {
                info = info + "is observable but zero Quick Look Filter 1 images configured!";
                ntiTray.ShowBalloonTip(5000, "GRB Alert", info, ToolTipIcon.Warning);
                if (c_Conf.EnableEmailAlerts)
                    SendEmail("GRB Alert", info);
                return;
            }

            // Schedule the observation
            info = info + "- Scheduling observations!";
            // A successful alert uses the scheduler's own tray balloon, while the rejections above
            // use this form's icon.
            c_App.PopTrayBalloon("GRB ALert", info, ToolTipIcon.Info);
            if (c_Conf.EnableEmailAlerts)
                SendEmail("GRB Alert", info);

            // Set current user
            c_DB.CurrentUser = c_User.ID;
            // Every database change up to CommitTransaction is grouped in this transaction.
            c_DB.BeginTransaction();

            // Enable project
            c_Project.Disabled = false;
            // The project may have been disabled earlier, so it is re-enabled for each scheduled
            // alert.
            c_Project.Update();

            // Create new plan - name it after the GRB
            Plan plan = c_DB.AddNewPlan( c_Project.ID );
            plan.Name = grb.Name;
            plan.Description = "GCN alert occurred at "+ grb.UtcDate.ToString("dd-MMM-yyyy HH:mm:ss") + " UTC";
            plan.BestEfforts = true;	// don't fail, in case we lose it
            plan.BasePriority = 0;		// can't do better than highest
            plan.RunAtTime = true;		// to restrict to one window attempt
            // Together with Latest, this gives a window from one hour before the scheduler clock
            // to one hour after it.
            plan.Earliest = c_App.ClockUtcNow.AddHours(-1.0);	// allow enough retries to hit telescope window
            plan.Latest = plan.Earliest.AddHours(2.0);	// but one should be sufficient
            plan.Status = Plan.StatusValue.Scheduling;
            plan.Update(true);

            // Create initial observation
            Observation o1 = c_DB.AddNewObservation( plan.ID );
            o1.Name = grb.Name + "-Quick";
            o1.Description = "Initial data acquisition";
            o1.RA = grb.RA;
            o1.Dec = grb.Dec;
            o1.Status = Observation.StatusValue.Scheduling;
            o1.Update(true);

            // Add all applicable images
            Image i1 = c_DB.AddNewImage( o1.ID );
            i1.Name = c_Conf.Filter1;
            i1.ExposureInterval = (float)c_Conf.QuickExposureInterval1;
            i1.Filter = c_Conf.Filter1;
            i1.RepeatCount = (short)c_Conf.QuickExposureCount1;
            i1.Status = Image.StatusValue.Scheduling;
            i1.Update(true);
            // Total quick-look time in seconds, for example 5 × 30 = 150; it is replaced below
            // before any use.
            float t = i1.RepeatCount*i1.ExposureInterval;

            if (c_Conf.Filter2 != "") {
                Image i2 = c_DB.AddNewImage(o1.ID);
                i2.Name = c_Conf.Filter2;
                i2.ExposureInterval = (float)c_Conf.QuickExposureInterval2;
                i2.Filter = c_Conf.Filter2;
                i2.RepeatCount = (short)c_Conf.QuickExposureCount2;
                i2.Status = Image.StatusValue.Scheduling;
                i2.Update(true);
                t = t + i2.RepeatCount*i2.ExposureInterval;
            }


            // Decide on long exposure

            // Figure out how much time we want, and divide it up into 10 minute chunks
            t = (float)(c_Conf.LongExposureCount1 *c_Conf.LongExposureInterval1
                      + c_Conf.LongExposureCount2 *c_Conf.LongExposureInterval2 );
            // The long exposure is split into chunks of up to 600 seconds, rounded up. For 20 × 60
            // s plus 10 × 10 s, t = 1300, so n = 2 and then 3 for the 100 s remainder.
            int n = (int) (t / 600);	// number of 10 minute chunks
            // The remainder is truncated to an int first, so less than one second of excess adds
            // no chunk.
            if ((int)(t % 600) != 0) {
                n = n + 1;
            }

            // Create a long exposure observation
            if (n > 0) {
                Observation o2 = c_DB.AddNewObservation(plan.ID);
                o2.Name = grb.Name + "-Long";
                o2.Description = "Acquire " + ((int)(t / 60)).ToString() + " minutes of data";
                o2.RA = grb.RA;
                o2.Dec = grb.Dec;
                // Each of the n sets repeats the image list below, so the per-image counts are
                // divided by n, rounded up so no configured image is lost.
                o2.SetCount = n;	// beak it up into chunks
                o2.ImmediatelyAfterPrevious = true;	// don't allow and of the chunks to be skipped
                o2.Status = Observation.StatusValue.Scheduling;
                o2.Update(true);

                // Add all applicable images
                Image i3 = c_DB.AddNewImage(o2.ID);
                i3.Name = c_Conf.Filter1;
                i3.ExposureInterval = (float)c_Conf.LongExposureInterval1;
                i3.Filter = c_Conf.Filter1;
                // Rounded up: 20 images over n = 3 sets gives 7 per set.
                i3.RepeatCount = (short)((c_Conf.LongExposureCount1 + n - 1) / n);	// shared between the chunks
                i3.Status = Image.StatusValue.Scheduling;
                i3.Update(true);

                if (c_Conf.Filter2 != "") {
                    Image i4 = c_DB.AddNewImage(o2.ID);
                    i4.Name = c_Conf.Filter2;
                    i4.ExposureInterval = (float)c_Conf.LongExposureInterval2;
                    i4.Filter = c_Conf.Filter2;
                    // Same rounding up as the Filter1 images, applied to the second filter's long
                    // count.
                    i4.RepeatCount = (short)((c_Conf.LongExposureCount2 + n - 1) / n);
                    i4.Status = Image.StatusValue.Scheduling;
                    i4.Update(true);
                }
            }

            // Go!
            c_DB.CommitTransaction();
            // The dispatcher is woken only after the commit, so it sees the complete plan.
            c_App.InterruptDispatcher(true);
        } catch (System.Runtime.Remoting.RemotingException) {
            MessageBox.Show( "The connection to the scheduler has been lost", "ACP GRB Receiver", MessageBoxButtons.OK,MessageBoxIcon.Error);
            Close();
        }

    }

    /// <summary>
    /// Shows the hidden form, which GRBForm_Resize hides on minimise, and disables Restore while
    /// the window is normal.
    /// </summary>
    private void ctxMenuTrayRestore_Click(object sender, System.EventArgs e) {
        if ( this.WindowState == FormWindowState.Minimized ) {
            Show();
            this.WindowState = FormWindowState.Normal;
            ctxMenuTrayRestore.Enabled = false;
        }
        Activate();
        Focus();
    }

    private void ctxMenuTrayExit_Click(object sender, System.EventArgs e) {
        Close();
    }

    private void ctxMenuGridResetDefaults_Click(object sender, System.EventArgs e) {
        DialogResult res = MessageBox.Show( this,
            "Are you sure you want to reset everything to default values?", "GRB Receiver",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question );
        if ( res == DialogResult.Yes ) {
            c_Conf.SetDefaults();
        }
    }

    private void GRBForm_FormClosed(object sender, FormClosedEventArgs e) {
        tmrAlert.Enabled = false;
        if ( c_DB != null ) {
            c_DB.Disconnect();
        }
    }

    /// <summary>
    /// Queues a fake alert for the next tick, then sets the combo back to its first entry. That
    /// reset calls this handler again, which returns at default.
    /// </summary>
    private void cbGenFake_SelectedIndexChanged(object sender, EventArgs e) {
        lock (this.c_FakeAlert) {
            // wind back time to ensure horizon check passes
            System.DateTime when = c_App.ClockUtcNow.AddSeconds(-30);
            switch (cbGenFake.SelectedIndex) {
            case 1:
                // Azimuth 90 at 10 degrees above the minimum altitude should pass the
                // observability check; case 2 is 10 degrees below it and should fail.
                c_FakeAlert = GenFakeAlert(c_Conf.MinimumAltitude + 10.0, 90.0, when, when);
                break;
            case 2:
                c_FakeAlert = GenFakeAlert(c_Conf.MinimumAltitude - 10.0, 90.0, when, when);
                break;
            case 3:
                // Only the alert time is moved back, by MaximumAge + 1 minutes, so the age check
                // rejects it while the position stays observable.
                c_FakeAlert = GenFakeAlert(c_Conf.MinimumAltitude + 10.0, 90.0, when, when.AddMinutes(-(c_Conf.MaximumAge + 1.0)));
                break;
            default:
                return;
            }
        }
        cbGenFake.SelectedIndex = 0;
    }

    /// <summary>
    /// Converts the given altitude/azimuth to RA/Dec using the scheduler and formats a six-field
    /// alert string that the GrbInfo constructor accepts. Date and time are its last two fields, in
    /// invariant culture.
    /// </summary>
    private string GenFakeAlert(double Alt, double Az, System.DateTime CoordUtcDate, System.DateTime AlertUtcDate) {
        double ra, dec;
        c_App.AltAzToRaDec(Alt, Az, CoordUtcDate, out ra, out dec);
        // A random six-digit suffix makes each fake name, and so each plan name, differ.
        return "123;FAKE" + c_RandGen.Next(999999).ToString("000000") + ";"
                + Sexagesimal.FormatHMS(ra) + ";" + Sexagesimal.FormatHMS(dec) + ";"
                + AlertUtcDate.ToString("yyyy/MM/dd;HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Minimising hides the window so only the tray icon remains, and enables the tray's Restore
    /// item.
    /// </summary>
    private void GRBForm_Resize(object sender, System.EventArgs e) {
        if ( this.WindowState == FormWindowState.Minimized ) {
            Visible = false;
            ctxMenuTrayRestore.Enabled = true;
        }
    }

    /// <summary>
    /// Stores the downloaded alert text for the next tick to parse, or clears it after an error,
    /// then allows another download.
    /// </summary>
    public void DownloadCompleteEvent( Object sender, DownloadStringCompletedEventArgs e) {
        if ( !e.Cancelled && e.Error == null ) {
            c_RetrievedGRB = e.Result;
        } else {
            ntiTray.ShowBalloonTip( 5000, "GRB Receiver", "Failed to contact GRB alerting service. " + e.Error.Message, ToolTipIcon.Warning );
            c_RetrievedGRB = "";
        }
        c_DownloadComplete = true;
    }

    // Email sender
    private void SendEmail( string subj, string msg ) {
        // Stash the params so they can be accesses by worker thread
        c_EmailSubj = subj;
        c_EmailMsg = msg;

        // A new thread per message keeps the SMTP exchange off the timer's thread.
        c_EmailThread = new Thread( new ThreadStart( SendEmailWorker ) );
        c_EmailThread.Start();
    }

    /// <summary>
    /// Sends c_EmailSubj and c_EmailMsg to every address in the comma-separated EmailToAddress list
    /// through EmailServer. Credentials are added only when a user name is set, and any exception
    /// is shown as a tray balloon.
    /// </summary>
    private void SendEmailWorker() {

        // Try to send via specified email server. We do this in a worker thread 
        // so we don't become unresponsive in the GRB received thread.

        // Break up comma-delimited list of email addresses
        string[] elist = c_Conf.EmailToAddress.Split(',');

        // Create message
        System.Net.Mail.MailMessage email = new System.Net.Mail.MailMessage();
        email.From = new MailAddress( "grb@noreply.net", "ACP GRB Receiver" );
        // An empty or malformed address throws, so it is reported like a failed send.
        try {
            foreach ( string a in elist ) {
                email.To.Add( a.Trim() );
            }
            email.Subject = c_EmailSubj;
            email.Body = c_EmailMsg;

            // create transport
            SmtpClient transport = new SmtpClient( c_Conf.EmailServer );
            // An empty user name means the server is contacted without credentials.
            if ( c_Conf.EmailUsername != "" ) {
                System.Net.ICredentialsByHost cred = new NetworkCredential( c_Conf.EmailUsername, c_Conf.EmailPassword );
                transport.Credentials = cred;
            }

            // Send
            transport.Send( email );
        } catch ( Exception x ) {
            // Shown from the form's thread: under Mono a balloon belongs to the thread that makes it.
            BeginInvoke( new Action( () => ntiTray.ShowBalloonTip( 5000, "Email Alert Failed", x.Message, ToolTipIcon.Warning ) ) );
        }
    }
}
}
