// Stand-in for the Impinj RFID reader device: it reports the tag numbers it is handed as one
// read each, only while harvesting; a barcode handed to it is reported as a tag read, and it
// reports its sensor's temperature (Celsius) when asked.
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;

namespace ImpinjRFIDReader
{
    public class ImpinjReader : IRFIDTagReader, IInterceptBarCodes, IReportTemperature
    {
        private bool _harvesting;

        public double Celsius = 25;

        public event Action<IRFIDTagReader, List<RFIDTagInfo>> TagListChanged;

        public event Action<IReportTemperature, Temperature> TemperatureReport;

        public void Initialize()
        {
            MachineManager.OnLogEvent("READER", "Reader connected");
        }

        public void StartHarvesting()
        {
            _harvesting = true;
        }

        public void StopHarvesting()
        {
            _harvesting = false;
        }

        public void Dispose()
        {
            StopHarvesting();
            MachineManager.OnLogEvent("READER", "Reader disconnected");
        }

        /// <summary>Reports the tags as read now; false when not harvesting.</summary>
        public bool ReportTags(IEnumerable<string> tagNumbers)
        {
            var handler = TagListChanged;
            if (!_harvesting || handler == null)
                return false;
            DateTime now = DateTime.Now;
            handler(this, tagNumbers.Select(t => new RFIDTagInfo { TagNumber = t, LastSeen = now, Reply = 1 }).ToList());
            return true;
        }

        public bool AcceptBarCode(string rawBarCode)
        {
            return ReportTags(new[] { rawBarCode });
        }

        public void RequestTemperature()
        {
            var handler = TemperatureReport;
            if (handler != null)
                handler(this, new Temperature(Celsius, Temperature.Units.Celsius));
        }
    }
}
