namespace Keysight.ModularInstruments.Common.IO
{
    /// <summary>
    /// VISA definitions used by the socket session.
    /// </summary>
    public static class AgVisa32
    {
        /// <summary>
        /// Model name attribute (string).
        /// </summary>
        public const int VI_ATTR_MODEL_NAME = unchecked((int)0xBFFF0077);

        /// <summary>
        /// Model code attribute (short).
        /// </summary>
        public const int VI_ATTR_MODEL_CODE = 0x3FFF00DF;

        /// <summary>
        /// Slot attribute (short).
        /// </summary>
        public const int VI_ATTR_SLOT = 0x3FFF00E8;

        /// <summary>
        /// VISA event handler.
        /// </summary>
        /// <param name="vi">Session id.</param>
        /// <param name="eventType">Event type code.</param>
        /// <param name="context">Event context.</param>
        /// <param name="userHandle">The value given to InstallHandler.</param>
        /// <returns>Status code.</returns>
        public delegate int viEventHandler(int vi, int eventType, int context, int userHandle);
    }
}
