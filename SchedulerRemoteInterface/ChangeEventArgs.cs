using System;

namespace Database
{
    /// <summary>
    /// Arguments of a database change notification. It crosses remoting by value, so it is
    /// serializable.
    /// </summary>
    [Serializable()]
    public class ChangeEventArgs : EventArgs
    {
    }
}
