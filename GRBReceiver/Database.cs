using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;

namespace ALRINO.Scheduler
{
  /// <summary>
  /// The scheduler's database: an SQLite file beside the program. Each record class has a table
  /// named after it plus "s", whose columns are the class's public fields and its parent's ID.
  /// </summary>
  public class Database
  {
    const string Schema = @"
CREATE TABLE IF NOT EXISTS Users (ID INTEGER PRIMARY KEY, Name TEXT NOT NULL UNIQUE);
CREATE TABLE IF NOT EXISTS Projects (ID INTEGER PRIMARY KEY, UserID INTEGER NOT NULL REFERENCES Users(ID),
  Name TEXT, Description TEXT, Disabled INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS Plans (ID INTEGER PRIMARY KEY, ProjectID INTEGER NOT NULL REFERENCES Projects(ID),
  Name TEXT, Description TEXT, BestEfforts INTEGER, BasePriority INTEGER, RunAtTime INTEGER,
  Earliest DATETIME, Latest DATETIME, Status INTEGER);
CREATE TABLE IF NOT EXISTS Observations (ID INTEGER PRIMARY KEY, PlanID INTEGER NOT NULL REFERENCES Plans(ID),
  Name TEXT, Description TEXT, RA REAL, Dec REAL, SetCount INTEGER, ImmediatelyAfterPrevious INTEGER, Status INTEGER);
CREATE TABLE IF NOT EXISTS Images (ID INTEGER PRIMARY KEY, ObservationID INTEGER NOT NULL REFERENCES Observations(ID),
  Name TEXT, Filter TEXT, ExposureInterval REAL, RepeatCount INTEGER, Status INTEGER);
INSERT INTO Users (Name) SELECT 'Observer' WHERE NOT EXISTS (SELECT 1 FROM Users);";

    SqliteConnection m_Conn;

    /// <summary>
    /// The user ID that owns the projects added after it is set.
    /// </summary>
    public int CurrentUser;

    /// <summary>
    /// Opens the file, creating the schema and its one observer on first use.
    /// </summary>
    public void Connect()
    {
      m_Conn = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scheduler.sqlite"));
      m_Conn.Open();
      Execute(Schema);
    }

    public void Disconnect()
    {
      if (m_Conn != null)
        m_Conn.Close();
    }

    public void BeginTransaction()
    {
      Execute("BEGIN");
    }

    public void CommitTransaction()
    {
      Execute("COMMIT");
    }

    public ArrayList Users()
    {
      return Select(typeof(User), null, null);
    }

    public Project AddNewProject()
    {
      return Insert(new Project(), "UserID", CurrentUser);
    }

    public Plan AddNewPlan(int projectID)
    {
      return Insert(new Plan(), "ProjectID", projectID);
    }

    public Observation AddNewObservation(int planID)
    {
      return Insert(new Observation(), "PlanID", planID);
    }

    public Image AddNewImage(int observationID)
    {
      return Insert(new Image(), "ObservationID", observationID);
    }

    /// <summary>
    /// Inserts a row for the record, with the given parent column, and gives the record its ID.
    /// </summary>
    internal T Insert<T>(T rec, string column, object value) where T : Record
    {
      rec.DB = this;
      Command("INSERT INTO " + typeof(T).Name + "s (" + column + ") VALUES (@" + column + ")", column, value).ExecuteNonQuery();
      rec.ID = Convert.ToInt32(Command("SELECT last_insert_rowid()").ExecuteScalar());
      return rec;
    }

    /// <summary>
    /// The records of a type whose column holds the value, or all of them for a null column.
    /// </summary>
    internal ArrayList Select(Type type, string column, object value)
    {
      ArrayList list = new ArrayList();
      string sql = "SELECT * FROM " + type.Name + "s" + (column == null ? "" : " WHERE " + column + " = @" + column) + " ORDER BY ID";
      using (SqliteDataReader r = Command(sql, column, value).ExecuteReader())
      {
        while (r.Read())
        {
          Record rec = (Record)Activator.CreateInstance(type, true);
          rec.DB = this;
          foreach (FieldInfo f in type.GetFields())
            if (!r.IsDBNull(r.GetOrdinal(f.Name)))
              f.SetValue(rec, Convert.ChangeType(r[f.Name], f.FieldType));
          list.Add(rec);
        }
      }
      return list;
    }

    /// <summary>
    /// Writes every public field of the record into its row.
    /// </summary>
    internal void Write(Record rec)
    {
      FieldInfo[] fields = rec.GetType().GetFields().Where(f => f.Name != "ID").ToArray();
      SqliteCommand cmd = Command("UPDATE " + rec.GetType().Name + "s SET "
        + string.Join(", ", fields.Select(f => f.Name + " = @" + f.Name)) + " WHERE ID = @ID", "ID", rec.ID);
      foreach (FieldInfo f in fields)
      {
        object v = f.GetValue(rec);
        cmd.Parameters.AddWithValue("@" + f.Name, v is Enum ? Convert.ToInt32(v) : v);
      }
      cmd.ExecuteNonQuery();
    }

    void Execute(string sql)
    {
      Command(sql).ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, string column = null, object value = null)
    {
      SqliteCommand cmd = new SqliteCommand(sql, m_Conn);
      if (column != null)
        cmd.Parameters.AddWithValue("@" + column, value);
      return cmd;
    }
  }

  /// <summary>
  /// A row of the database; Update writes the object's public fields.
  /// </summary>
  public abstract class Record
  {
    public enum StatusValue { Scheduling }

    public int ID;
    internal Database DB;

    public void Update()
    {
      DB.Write(this);
    }

    /// <summary>
    /// Every caller passes true; it writes the fields as Update() does.
    /// </summary>
    public void Update(bool flag)
    {
      Update();
    }
  }

  public class User : Record
  {
    public string Name;

    User() { }

    /// <summary>
    /// The user of that name, added to the database when there is none yet.
    /// </summary>
    public User(string name, Database db)
    {
      ArrayList found = db.Select(typeof(User), "Name", name);
      if (found.Count > 0)
      {
        ID = ((User)found[0]).ID;
        DB = db;
      }
      else
        db.Insert(this, "Name", name);
      Name = name;
    }

    public ArrayList Projects
    {
      get { return DB.Select(typeof(Project), "UserID", ID); }
    }
  }

  public class Project : Record
  {
    public string Name;
    public string Description;
    public bool Disabled;
  }

  public class Plan : Record
  {
    public string Name;
    public string Description;
    public bool BestEfforts;
    public int BasePriority;
    public bool RunAtTime;
    public DateTime Earliest;
    public DateTime Latest;
    public StatusValue Status;
  }

  public class Observation : Record
  {
    public string Name;
    public string Description;
    public double RA;
    public double Dec;
    /// <summary>
    /// A new observation is taken as one set.
    /// </summary>
    public int SetCount = 1;
    public bool ImmediatelyAfterPrevious;
    public StatusValue Status;
  }

  public class Image : Record
  {
    public string Name;
    public string Filter;
    public float ExposureInterval;
    public short RepeatCount;
    public StatusValue Status;
  }
}
