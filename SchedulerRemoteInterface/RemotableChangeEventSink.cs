/*
 * Abstract base that receives database change events by reference across remoting boundaries and
 * hands each event to a subclass's handler.
 */
using System;
using Database;

namespace ALRINO.Scheduler
{
    [Serializable()]
    public abstract class RemotableChangeEventSink : System.MarshalByRefObject
    {
        protected abstract void InternalChangeEvent(object sender, ChangeEventArgs e);

        /// <summary>
        /// Public remote entry point that forwards each event unchanged to the subclass override.
        /// </summary>
        public void RemotableChangeEvent(object sender, ChangeEventArgs e)
        {
            this.InternalChangeEvent(sender, e);
        }
    }
}
