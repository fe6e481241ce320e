namespace Keysight.ModularInstruments.Common.IO
{
    /// <summary>
    /// VISA event mechanisms.
    /// </summary>
    public enum EventMechanism
    {
        /// <summary>
        /// Events are queued for WaitOnEvent (VI_QUEUE).
        /// </summary>
        Queue = 1,

        /// <summary>
        /// Events call the installed handler (VI_HNDLR).
        /// </summary>
        Handler = 2
    }
}
