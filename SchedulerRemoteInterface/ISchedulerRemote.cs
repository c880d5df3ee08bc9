using System;
using System.Windows.Forms;

namespace ALRINO.Scheduler
{
    /// <summary>
    /// Method prototype for database changed event handler.
    /// </summary>
    /// <param name="sender">Object for which notification is occuring.</param>
    /// <param name="e">Event arguments.</param>
    public delegate void DatabaseChangeEventHandler(object sender, Database.ChangeEventArgs e);

    /// <summary>
    /// Remoting contract between the scheduler service and its client; member signatures must stay
    /// in step on both sides.
    /// </summary>
    public interface ISchedulerRemote
    {
        /// <summary>
        /// Event that notifies ALRINO that the db changed.
        /// </summary>
        event DatabaseChangeEventHandler OnDatabaseChange;

        /// <summary>
        /// Indicates whether the plan executor is enabled.
        /// </summary>
        bool DispatcherEnabled { get; }

        /// <summary>
        /// Indicates whether the multiuser license is in use.
        /// </summary>
        /// <remarks>
        /// Used to determine whether ALRINO should handle connections.
        /// </remarks>
        bool MultiUserLicense { get; }

        /// <summary>
        /// Current UTC Date/Time.
        /// </summary>
        DateTime ClockUtcNow { get; }

        /// <summary>
        /// Determines whether a target is observable at a specified UTC date.
        /// </summary>
        /// <param name="RA">Target RA.</param>
        /// <param name="Dec">Target Dec.</param>
        /// <param name="Alt">Minimum altitude.</param>
        /// <param name="UtcDate">UTC date for evaluation (typically 11:59:59PM for visibility on UTC date).</param>
        /// <returns>True if observable, else false.</returns>
        bool IsObservable(double RA, double Dec, double Alt, DateTime UtcDate);

        /// <summary>
        /// Converts Alt/Az to RA/DEC using LST for the specified UTC date.
        /// </summary>
        /// <param name="Alt">ALT</param>
        /// <param name="Az">AZ</param>
        /// <param name="UtcDate">UTC Date</param>
        /// <param name="RA">RA</param>
        /// <param name="Dec">DEC</param>
        void AltAzToRaDec(double Alt, double Az, DateTime UtcDate, out double RA, out double Dec);

        /// <summary>
        /// Interrupts the plan dispatcher.
        /// </summary>
        /// <param name="StopRunningPlans">Indicates whether to request running plans to stop.</param>
        void InterruptDispatcher(bool StopRunningPlans);

        /// <summary>
        /// Requests the service pop a tray balloon.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="msg">Message.</param>
        /// <param name="icon">Icon.</param>
        void PopTrayBalloon(string title, string msg, ToolTipIcon icon);
    }
}
