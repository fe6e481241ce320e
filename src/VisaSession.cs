namespace Keysight.ModularInstruments.Common.IO
{
    /// <summary>
    /// VISA session call back types.
    /// </summary>
    public static class VisaSession
    {
        /// <summary>
        /// Returns the slot number of the module.
        /// </summary>
        /// <returns>Slot number.</returns>
        public delegate short SlotNumberDelegate();

        /// <summary>
        /// Returns the software triggering bus number of the module.
        /// </summary>
        /// <returns>Trigger bus number.</returns>
        public delegate short TriggerBusNumberDelegate();
    }
}
