using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using ALRINO.Scheduler;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs GRBReceiver.exe's Program.Main in an AppDomain of its own, as a user starts it (so the
/// receiver is the entry assembly and keeps its files beside itself), and drives its form there.
/// The stand-in scheduler runs in the test's own domain.
/// </summary>
public sealed class Receiver : IDisposable
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly Stubs.SchedulerStub Default = new Stubs.SchedulerStub(35.0, -110.0, true);
    static Stubs.SchedulerStub s_Scheduler = Default;
    readonly AppDomain m_Domain;
    readonly Thread m_Main;
    public readonly Driver Drive;

    static Receiver()
    {
        Stubs.SchedulerStub.Publish(Default);
    }

    /// <summary>
    /// Publishes another stand-in scheduler, or with null none, until the receiver is disposed.
    /// </summary>
    public static void UseScheduler(Stubs.SchedulerStub scheduler)
    {
        if (s_Scheduler != null)
            RemotingServices.Disconnect(s_Scheduler);
        if (scheduler != null)
            RemotingServices.Marshal(scheduler, "SchedulerRemote");
        s_Scheduler = scheduler;
    }

    /// <summary>
    /// Starts the receiver, by default with new settings and database and the stand-in scheduler.
    /// </summary>
    public Receiver(bool fresh = true)
    {
        if (fresh)
            foreach (string f in new[] { "GRBReceiver.exe.xml", "Scheduler.sqlite" })
                File.Delete(Path.Combine(Dir, f));
        m_Domain = AppDomain.CreateDomain("receiver", null, new AppDomainSetup { ApplicationBase = Dir });
        m_Main = new Thread(() => m_Domain.ExecuteAssembly(Path.Combine(Dir, "GRBReceiver.exe")));
        m_Main.IsBackground = true;
        m_Main.Start();
        Drive = (Driver)m_Domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
        Until(() => Drive.Started || !m_Main.IsAlive);
    }

    /// <summary>
    /// Waits up to ten seconds for the condition, answering message boxes meanwhile.
    /// </summary>
    public bool Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++)
        {
            Drive.AnswerBoxes();
            Thread.Sleep(50);
        }
        return done();
    }

    public bool Running
    {
        get { return m_Main.IsAlive; }
    }

    /// <summary>
    /// The rows that the query finds in the receiver's database, each as its values joined by '|'.
    /// </summary>
    public static string[] Query(string sql)
    {
        using (SqliteConnection c = new SqliteConnection("Data Source=" + Path.Combine(Dir, "Scheduler.sqlite")))
        {
            c.Open();
            List<string> rows = new List<string>();
            using (SqliteDataReader r = new SqliteCommand(sql, c).ExecuteReader())
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(string.Join("|", row));
                }
            return rows.ToArray();
        }
    }

    public void Dispose()
    {
        if (Drive.Started)
            Drive.Run("ctxMenuTrayExit_Click");
        m_Main.Join(10000);
        AppDomain.Unload(m_Domain);
        if (s_Scheduler != Default)
            UseScheduler(Default);
    }
}

/// <summary>
/// Lives in the receiver's domain: calls GRBForm's members on its UI thread, answers its message
/// boxes and reports what they and the tray balloons said.
/// </summary>
public class Driver : MarshalByRefObject
{
    /// <summary>
    /// The texts of the message boxes answered so far, each with its caption.
    /// </summary>
    public List<string> Boxes = new List<string>();
    /// <summary>
    /// The button that answers a message box.
    /// </summary>
    public string Answer = "OK";

    GRBForm Form
    {
        get { return Application.OpenForms.OfType<GRBForm>().FirstOrDefault(); }
    }

    public bool Started
    {
        get { return Form != null; }
    }

    /// <summary>
    /// The tray balloons on show, each as its title and text.
    /// </summary>
    public string[] Balloons
    {
        get { return Forms("BalloonWindow").Select(f => Private(f, "title") + ": " + f.Text).ToArray(); }
    }

    static object Private(Form f, string field)
    {
        return f.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    static Form[] Forms(string type)
    {
        return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == type).ToArray();
    }

    /// <summary>
    /// Answers the message boxes on show, noting what each said.
    /// </summary>
    public void AnswerBoxes()
    {
        foreach (Form box in Forms("MessageBoxForm"))
        {
            Boxes.Add(box.Text + ": " + Private(box, "msgbox_text"));
            box.Invoke(new Action(() => box.Controls.OfType<Button>().First(b => b.Text == Answer).PerformClick()));
        }
    }

    /// <summary>
    /// Closes the balloons on show, then calls one of the form's event handlers on its UI thread,
    /// answering message boxes until it returns.
    /// </summary>
    public void Run(string handler)
    {
        GRBForm form = Form;
        foreach (Form b in Forms("BalloonWindow"))
            b.Invoke(new Action(b.Close));
        MethodInfo m = typeof(GRBForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
        IAsyncResult call = form.BeginInvoke(new Action(() => m.Invoke(form, new object[] { null, EventArgs.Empty })));
        while (!call.IsCompleted)
        {
            AnswerBoxes();
            Thread.Sleep(50);
        }
        form.EndInvoke(call);
    }

    /// <summary>
    /// The settings as the property grid is handed them: category and name, in that order.
    /// </summary>
    public string[] GridProperties()
    {
        object conf = Walk("propGrid.SelectedObject", null, false);
        return System.ComponentModel.TypeDescriptor.GetConverter(conf).GetProperties(conf)
            .Cast<System.ComponentModel.PropertyDescriptor>().Select(p => p.Category + "/" + p.DisplayName).ToArray();
    }

    /// <summary>
    /// Reads a field or property of the form, or with a dotted path, of one of its members.
    /// </summary>
    public object Get(string path)
    {
        return Form.Invoke(new Func<object>(() => Walk(path, null, false)));
    }

    /// <summary>
    /// Sets a property as a property grid does: through its property descriptor.
    /// </summary>
    public void Set(string path, object value)
    {
        Form.Invoke(new Action(() => Walk(path, value, true)));
    }

    object Walk(string path, object value, bool set)
    {
        object o = Form;
        string[] names = path.Split('.');
        for (int i = 0; i < names.Length; i++)
        {
            if (set && i == names.Length - 1)
            {
                System.ComponentModel.TypeDescriptor.GetProperties(o)[names[i]].SetValue(o, value);
                return null;
            }
            const BindingFlags all = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            FieldInfo f = o.GetType().GetField(names[i], all);
            o = f != null ? f.GetValue(o) : o.GetType().GetProperty(names[i], all).GetValue(o, null);
        }
        return o;
    }
}
