using System;

namespace Loupedeck.SPADPlugin
{
    // Roll our own event handler capable of including the sender of the event.
    public delegate void EventHandler<TSenderArg, TEventArgs>(TSenderArg sender, TEventArgs e);

    // Loupedeck logging levels
    public enum LogLevels
    {
        // Defines the possible logging levels for the plugin.  Each represents a different level of verbosity.
        Error = 0,
        /// <summary>
        /// Higher values mean more verbose output.
        /// </summary>
        Warning = 1,
        Info = 2,
        Verbose = 3,
        Debug = 4
    }
}
