using System;
using ValviVik.ATR.Hardware.Hardware;

namespace RFIDKioskMachine
{
    /// <summary>
    /// The kiosk's hardware interface. The kiosk has no hardware of its own beside the RFID
    /// reader, which RFIDKiosk creates from the TagReader setting, so this keeps the crib and
    /// logs its start and end.
    /// </summary>
    [Serializable]
    public class RFIDKioskHardwareInterface : IMachineHardwareInterface
    {
        public int Crib { get; set; }

        #region IMachineHardwareInterface Members

        public void Initialize()
        {
            RFIDKiosk.Log("Hardware interface started for crib {0}", Crib);
        }

        public void Dispose()
        {
            RFIDKiosk.Log("Hardware interface disposed");
        }

        #endregion
    }
}
