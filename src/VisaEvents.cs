namespace Keysight.ModularInstruments.Common.IO
{
    /// <summary>
    /// VISA event types.
    /// </summary>
    public enum VisaEvents
    {
        /// <summary>
        /// PXI interrupt (VI_EVENT_PXI_INTR).
        /// </summary>
        PxiInterrupt = 0x3FFF2022
    }
}
