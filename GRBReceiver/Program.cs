/*
 * Starts the receiver: builds the main form and runs it only if the form reports a good start. A
 * remoting exception during the run ends the program with an error message box.
 */
using System;
using System.Windows.Forms;

namespace ALRINO.Scheduler
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      GRBForm form = new GRBForm();
      if (form.StartupOK)
      {
        try
        {
          Application.Run(form);
        }
        catch (System.Runtime.Remoting.RemotingException)
        {
          MessageBox.Show("The connection to the scheduler has been lost", "ACP GRB Receiver", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
      }
    }
  }
}
