// The project's codes for panel sub-objects, as DialerVM and ExtinctionsVM read them from the cloud payloads.
namespace PriviRo.ViewModels
{
    // Bits of FirePanel.DiallerCallDisabled (FireData.cs: alarm 0x01, fault 0x02, other 0x04)
    public enum DiallerCallSector : byte
    {
        ALARM = 0x01,
        FAULT = 0x02,
        INFO = 0x04
    }

    // WS Payload.Point of an extinguisher alert: 0 extinguisher, 2 manual, 3 automatic
    public enum AlertPoint : uint
    {
        BackOnline = 0,
        Fault = 2,
        Alarm = 3
    }
}
