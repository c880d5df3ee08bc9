/*
 * Keeps the GRB receiver's settings in an XML profile file and exposes them as typed properties
 * for editing in a PropertyGrid. The constructor works out the file path from the entry assembly's
 * location and opens the file through the Xml profile object. When the file does not exist yet,
 * the constructor also writes each attributed default through the property setters. Every property
 * reads and writes one key in a named section on each access, so this class holds no setting
 * values in its own fields. Setting PollInterval also updates the owning form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using ALRINO.Profile;

namespace ALRINO.Scheduler
{
  /// <summary>
  /// DefaultProperty makes MinimumAltitude the row a PropertyGrid selects first. The number
  /// prefixes on each Category keep the grid's alphabetical category order as Observability, Filter
  /// 1, Filter 2, Receiver and Email Alerts.
  /// </summary>
  [TypeConverter(typeof(PropertySorter))]
  [DefaultProperty("MinimumAltitude")]
  public class GrbConfig
  {
    /// <summary>
    /// These are the section names in the profile. Renaming a section or a key string below makes
    /// the properties read a different entry, so values already stored in existing files would no
    /// longer be found.
    /// </summary>
    const string m_sectObs = "observability";
    const string m_sectRcvr = "receiver";
    const string m_sectF1 = "filter1";
    const string m_sectF2 = "filter2";
    const string m_sectF3 = "filter3";
    const string m_sectF4 = "filter4";
    const string m_sectReq = "observing request";
    const string m_sectEmail = "email alerts";
    /// <summary>
    /// The PollInterval setter needs this form, so the field must be assigned before SetDefaults
    /// runs.
    /// </summary>
    GRBForm frmGRB;
    /// <summary>
    /// Profile store behind every property below; each get and set goes straight through it.
    /// </summary>
    Xml P;

    /// <summary>
    /// The settings file sits beside the program, or beside the folder containing GRBReceiver/bin
    /// when run from a build tree (with the platform's directory separator).
    /// </summary>
    public GrbConfig(GRBForm frm)
    {
      frmGRB = frm;
      string path = System.Reflection.Assembly.GetEntryAssembly().Location;
      // For an entry assembly at C:\src\GRBReceiver\bin\Debug\GRBReceiver.exe, the search finds
      // the separator before GRBReceiver. The path is cut to C:\src, and the settings file becomes
      // C:\src\GRBReceiver.exe.xml.
      int lastSlashPos = path.LastIndexOf(Path.DirectorySeparatorChar + "GRBReceiver" + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar);
      if (lastSlashPos == -1)
      {
        // Otherwise cut at the last directory separator, leaving the folder that holds the executable.
        lastSlashPos = path.LastIndexOf(Path.DirectorySeparatorChar);
      }
      // Removes everything from the found separator onward, so the kept folder has no trailing
      // separator and the next step adds one. An installed C:\Apps\GRBReceiver.exe thus gives
      // C:\Apps\GRBReceiver.exe.xml.
      path = path.Remove(lastSlashPos, path.Length - lastSlashPos);
      path += Path.DirectorySeparatorChar + "GRBReceiver.exe.xml";
      // On a first run no file exists, so the defaults are written. frmGRB is already set at this
      // point, which the PollInterval setter relies on.
      if (!File.Exists(path))
      {
        P = new Xml(path);
        SetDefaults();
        return;
      }
      // An existing file is opened as it is; none of its stored values are reset.
      P = new Xml(path);
    }

    /// <summary>
    /// Uses reflection over the public properties and assigns each DefaultValue attribute's value
    /// through the normal setter, so side effects such as the form update in PollInterval run as
    /// well. ReadOnly only affects the grid, so LastAlert is reset here too. Properties without the
    /// attribute are left untouched.
    /// </summary>
    public void SetDefaults()
    {
      // Get this class' properties
      var props = GetType().GetProperties();
      for (int i = 0; i < props.Length; i++)
      {
        // check for DefaultValue attribute
        var propAttrs = props[i].GetCustomAttributes(typeof(DefaultValueAttribute), false);
        if (propAttrs.Length > 0)
        {
          DefaultValueAttribute attr = (DefaultValueAttribute)propAttrs[0];
          // Going through the setter means defaults are stored in the same format as values typed
          // into the grid, for example doubles with one decimal place.
          props[i].SetValue(this, attr.Value, null);
        }
      }
    }
    //////////////////////////////////
    // Properties
    //////////////////////////////////
    #region "Configuration Properties"
    [PropertyOrder(10)]
    [Category("1. Observability")]
    [DisplayName("Minimum Altitude")]
    [Description("The GRB must be above this altitude (degrees) to be considered for data acquisition.")]
    [DefaultValue(30.0)]
    public double MinimumAltitude
    {
      // The literal passed here matches the DefaultValue attribute above; change both together so
      // SetDefaults and this read agree.
      get { return P.GetValue(m_sectObs, "minimum altitude", 30.0); }
      // Doubles are written with one decimal place, so 30.27 is stored as 30.3 and reads back as
      // 30.3.
      set { P.SetValue(m_sectObs, "minimum altitude", value.ToString("0.0")); }
    }
    [PropertyOrder(20)]
    [Category("1. Observability")]
    [DisplayName("Maximum Age")]
    [Description("The GRB alert must be for a time within this value (minutes) of the current time.")]
    [DefaultValue(60)]
    public int MaximumAge
    {
      get { return P.GetValue(m_sectObs, "maximum age", 60); }
      set { P.SetValue(m_sectObs, "maximum age", value); }
    }
    [PropertyOrder(50)]
    [Category("2. Filter 1")]
    [DisplayName("Name")]
    [Description("The name of the first (or only) filter to use (required, default \"I\")")]
    [DefaultValue("I")]
    public string Filter1
    {
      get { return P.GetValue(m_sectF1, "name", "I"); }
      set { P.SetValue(m_sectF1, "name", value); }
    }
    [PropertyOrder(52)]
    [Category("2. Filter 1")]
    [DisplayName("Quick Exposure Count")]
    [Description("The number of exposures to take using filter 1 during the quick-look phase")]
    [DefaultValue(3)]
    public int QuickExposureCount1
    {
      get { return P.GetValue(m_sectF1, "quick exposure count", 3); }
      set { P.SetValue(m_sectF1, "quick exposure count", value); }
    }
    [PropertyOrder(54)]
    [Category("2. Filter 1")]
    [DisplayName("Quick Exposure Duration")]
    [Description("The exposure duration for filter 1 during the quick-look phase")]
    [DefaultValue(30.0)]
    public double QuickExposureInterval1
    {
      get { return P.GetValue(m_sectF1, "quick exposure duration", 30.0); }
      set { P.SetValue(m_sectF1, "quick exposure duration", value.ToString("0.0")); }
    }
    [PropertyOrder(56)]
    [Category("2. Filter 1")]
    [DisplayName("Long Exposure Count")]
    [Description("The number of exposures to take using filter 1 during the second (long) phase")]
    [DefaultValue(30)]
    public int LongExposureCount1
    {
      get { return P.GetValue(m_sectF1, "long exposure count", 30); }
      set { P.SetValue(m_sectF1, "long exposure count", value); }
    }
    [PropertyOrder(58)]
    [Category("2. Filter 1")]
    [DisplayName("Long Exposure Duration")]
    [Description("The exposure duration for filter 1 during the second (long) phase")]
    [DefaultValue(120.0)]
    public double LongExposureInterval1
    {
      get { return P.GetValue(m_sectF1, "long exposure duration", 120.0); }
      set { P.SetValue(m_sectF1, "long exposure duration", value.ToString("0.0")); }
    }
    [PropertyOrder(60)]
    [Category("3. Filter 2")]
    [DisplayName("Name")]
    [Description("The name of the second filter to use (leave blank to disable)")]
    [DefaultValue("")]
    public string Filter2
    {
      // An empty name with zero counts and durations is the default for the second filter.
      get { return P.GetValue(m_sectF2, "name", ""); }
      set { P.SetValue(m_sectF2, "name", value); }
    }
    [PropertyOrder(62)]
    [Category("3. Filter 2")]
    [DisplayName("Quick Exposure Count")]
    [Description("The number of exposures to take using filter 2 during the quick-look phase")]
    [DefaultValue(0)]
    public int QuickExposureCount2
    {
      get { return P.GetValue(m_sectF2, "quick exposure count", 0); }
      set { P.SetValue(m_sectF2, "quick exposure count", value); }
    }
    [PropertyOrder(64)]
    [Category("3. Filter 2")]
    [DisplayName("Quick Exposure Duration")]
    [Description("The exposure duration for filter 2 during the quick-look phase")]
    [DefaultValue(0.0)]
    public double QuickExposureInterval2
    {
      get { return P.GetValue(m_sectF2, "quick exposure duration", 0.0); }
      set { P.SetValue(m_sectF2, "quick exposure duration", value.ToString("0.0")); }
    }
    [PropertyOrder(66)]
    [Category("3. Filter 2")]
    [DisplayName("Long Exposure Count")]
    [Description("The number of exposures to take using filter 2 during the second (long) phase")]
    [DefaultValue(0)]
    public int LongExposureCount2
    {
      get { return P.GetValue(m_sectF2, "long exposure count", 0); }
      set { P.SetValue(m_sectF2, "long exposure count", value); }
    }
    [PropertyOrder(68)]
    [Category("3. Filter 2")]
    [DisplayName("Long Exposure Duration")]
    [Description("The exposure duration for filter 2 during the second (long) phase")]
    [DefaultValue(0.0)]
    public double LongExposureInterval2
    {
      get { return P.GetValue(m_sectF2, "long exposure duration", 0.0); }
      set { P.SetValue(m_sectF2, "long exposure duration", value.ToString("0.0")); }
    }
    [PropertyOrder(90)]
    [Category("4. Receiver")]
    [DisplayName("Poll Interval")]
    [Description("Interval (seconds) between checks of the alerter for a new GRB")]
    [DefaultValue(30)]
    public int PollInterval
    {
      get { return P.GetValue(m_sectRcvr, "poll interval", 30); }
      // The value is stored in seconds but handed to the form in milliseconds, so 30 becomes
      // 30000. The getter returns the stored seconds.
      set { P.SetValue(m_sectRcvr, "poll interval", value); frmGRB.PollInterval = value * 1000; }
    }
    [PropertyOrder(92)]
    [Category("4. Receiver")]
    [DisplayName("Alerter URI")]
    [Description("The web address of the GRB alert service (default http://grb.sonoma.edu/grb_location.php)")]
    [DefaultValue("http://grb.sonoma.edu/grb_location.php")]
    public string AlerterUri
    {
      get { return P.GetValue(m_sectRcvr, "alerter uri", "http://grb.sonoma.edu/grb_location.php"); }
      set { P.SetValue(m_sectRcvr, "alerter uri", value); }
    }
    [PropertyOrder(94)]
    [Category("4. Receiver")]
    [DisplayName("Last Alert Received")]
    [Description("The last GRB alert received from the GRB alerter service (read only)")]
    [DefaultValue("0;Nothing;00:00:00;00:00:00;2000/01/01;00:00:00")]
    [ReadOnly(true)]
    public string LastAlert
    {
      // ReadOnly only stops editing in the grid. The public setter still writes this key, and
      // SetDefaults resets it to this placeholder.
      get { return P.GetValue(m_sectRcvr, "last alert", "0;Nothing;00:00:00;00:00:00;2000/01/01;00:00:00"); }
      set { P.SetValue(m_sectRcvr, "last alert", value); }
    }
    [PropertyOrder(95)]
    [Category("5. Email Alerts")]
    [DisplayName("Send Email Alerts")]
    [Description("If set to True, an email will be sent for each observable GRB alert")]
    [DefaultValue(false)]
    public bool EnableEmailAlerts
    {
      get { return P.GetValue(m_sectEmail, "enable emails", false); }
      set { P.SetValue(m_sectEmail, "enable emails", value); }
    }
    [PropertyOrder(96)]
    [Category("5. Email Alerts")]
    [DisplayName("To Address(es)")]
    [Description("The email address(es) to which alerts will be sent - separate multiple addresses with commas")]
    [DefaultValue("your@address.here")]
    public string EmailToAddress
    {
      get { return P.GetValue(m_sectEmail, "to address", "your@address.here"); }
      set { P.SetValue(m_sectEmail, "to address", value); }
    }
    [PropertyOrder(97)]
    [Category("5. Email Alerts")]
    [DisplayName("SMTP Server")]
    [Description("The domain name or IP address of the outgoing SMTP mail server")]
    [DefaultValue("smtp.someserver.net")]
    public string EmailServer
    {
      get { return P.GetValue(m_sectEmail, "mail server", "smtp.someserver.net"); }
      set { P.SetValue(m_sectEmail, "mail server", value); }
    }
    [PropertyOrder(98)]
    [Category("5. Email Alerts")]
    [DisplayName("SMTP User Name")]
    [Description("User name needed to access the SMTP outgoing mail server (if needed). Leave blank if mail server doesn't require authentication.")]
    [DefaultValue("")]
    public string EmailUsername
    {
      get { return P.GetValue(m_sectEmail, "username", ""); }
      set { P.SetValue(m_sectEmail, "username", value); }
    }
    [PropertyOrder(99)]
    [Category("5. Email Alerts")]
    [DisplayName("SMTP Password")]
    [Description("Password needed to access the SMTP outgoing mail server (if needed)")]
    [DefaultValue("")]
    public string EmailPassword
    {
      get { return P.GetValue(m_sectEmail, "password", ""); }
      set { P.SetValue(m_sectEmail, "password", value); }
    }
    #endregion
  }
}
