// Stand-in for the host kiosk program's machine contracts: the interfaces a machine plug-in
// implements or calls, the tag and temperature values a reader reports, the host's log and
// reader factory (MachineManager) and its settings-editor contracts. Called members only.
using System;
using System.Collections.Generic;
using System.Configuration;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.Hardware.MachineSpecificBL;

namespace ValviVik.ATR.Hardware
{
    public enum IssueMode { Issue_and_Return }

    public enum PortState { }

    public interface IMachine : IDisposable
    {
        void Initialize();
        IMachineHardwareInterface HardwareInterface { get; set; }
        int Crib { get; set; }
        IssueMode MachineIssueMode { get; }
        int CribType { get; }
    }

    public interface IAdjust { }

    public interface ICount { }

    public interface IKiosk { }

    public interface IInterceptBarCodes
    {
        bool AcceptBarCode(string rawBarCode);
    }

    public interface IHaveTagReader
    {
        IRFIDTagReader TagReader { get; set; }
        bool SaveTagsLocally { get; }
    }

    /// <summary>One read of a tag as the reader reports it.</summary>
    public class RFIDTagInfo
    {
        public string TagNumber;
        public DateTime LastSeen;
        public int Reply;
        public string UserData;
    }

    public class MachineManager
    {
        public static MachineManager GlobalManager = new MachineManager();

        public static void OnLogEvent(string source, string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>Creates the reader from an assembly-qualified type name.</summary>
        public IRFIDTagReader InstantiateRfidReader(string typeName)
        {
            return (IRFIDTagReader)Activator.CreateInstance(Type.GetType(typeName, true));
        }
    }

    public interface ISettingsHelper
    {
        ApplicationSettingsBase GetDefaultSettings(Type machineType);
        ApplicationSettingsBase GetCribSettings(int crib, Type machineType);
    }

    public interface ITagReaderSetting { }

    /// <summary>What the host's settings editor asks a machine's settings.</summary>
    public interface IProvideSettingsChoices
    {
        string GetCategory(string propertyName);
        bool IsReadOnly(string propertyName);
        bool IsMasked(string propertyName);
        IEnumerable<SettingChoice> GetChoices(string propertyName);
    }

    public class SettingChoice
    {
        public string Name;
        public object Value;

        public SettingChoice(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}

namespace ValviVik.ATR.Hardware.Hardware
{
    public interface IMachineHardwareInterface : IDisposable
    {
        void Initialize();
    }

    public interface IRFIDTagReader : IDisposable
    {
        event Action<IRFIDTagReader, List<RFIDTagInfo>> TagListChanged;
        void Initialize();
        void StartHarvesting();
        void StopHarvesting();
    }
}

namespace ValviVik.ATR.Hardware.MachineSpecificBL
{
    public interface IPortMachine
    {
        void EnterAdminState(IPortAdminVisitor controller);
        void LeaveAdminState(IPortAdminVisitor controller);
        List<int> AcceptTag(RFIDTagInfo info);
    }

    /// <summary>The host's admin screen: it takes reader events and status lines.</summary>
    public interface IPortAdminVisitor
    {
        void TagListChanged(IRFIDTagReader reader, List<RFIDTagInfo> tags);
        void AddStatusMessage(string message);
    }

    public interface IActiveEmployee { }
}

namespace ValviVik.ATR.MachineManagement.Hardware
{
    public interface IReportTemperature
    {
        event Action<IReportTemperature, Temperature> TemperatureReport;
        void RequestTemperature();
    }

    public class Temperature
    {
        public enum Units { Celsius, Fahrenheight }

        private readonly double _value;
        private readonly Units _units;

        public Temperature(double value, Units units)
        {
            _value = value;
            _units = units;
        }

        public double ConvertTo(Units units)
        {
            if (units == _units)
                return _value;
            return units == Units.Fahrenheight ? _value * 9 / 5 + 32 : (_value - 32) * 5 / 9;
        }
    }
}

namespace ValviVik.ATR.MachineManagement.MachineSpecificBL
{
    public interface IRFIDDiscover
    {
        void StartDiscovery();
        event EventHandler<DiscoveryEventArgs> DiscoveryReport;
    }

    public class DiscoveryEventArgs : EventArgs
    {
        public List<RFIDTagInfo> Tags;
    }
}
