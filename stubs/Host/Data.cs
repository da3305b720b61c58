// Stand-in for the host's data layer: the mapper base class and the rows of the kiosk's local
// database (ValviVik.ATR.Data) and of the central database (ValviVik.CribMaster.Data), kept in
// memory in HostData.Rows and filled from the data file. A central query throws while the host
// is offline, as an unreachable database would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ValviVik.ATR.MachineManagement;
using ValviVik.CribMaster.Data;

namespace Csla.WORMapper
{
    /// <summary>
    /// Queries the rows of type T. A filter is "Column = {0}" with one value; a row's key, for
    /// Get, is its first column.
    /// </summary>
    public class WORMapperBusinessBase<T> where T : class
    {
        public static T Get(object key)
        {
            return Where(typeof(T).GetFields()[0].Name, key).FirstOrDefault();
        }

        public static T GetFirst(string filter, string orderBy, params object[] values)
        {
            var rows = Where(filter.Split('=')[0].Trim(), values[0]);
            if (!string.IsNullOrEmpty(orderBy))
                rows = rows.OrderBy(r => HostData.Read(r, orderBy));
            return rows.FirstOrDefault();
        }

        public static int Count(string filter, params object[] values)
        {
            return Where(filter.Split('=')[0].Trim(), values[0]).Count();
        }

        public static List<T> GetReadOnlyList(IEnumerable<string> values, string column)
        {
            return Rows().Where(r => values.Any(v => string.Equals(HostData.Read(r, column), v, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private static IEnumerable<T> Where(string column, object value)
        {
            return GetReadOnlyList(new[] { Convert.ToString(value, CultureInfo.InvariantCulture) }, column);
        }

        private static IEnumerable<T> Rows()
        {
            if (typeof(T).Namespace == typeof(RFID).Namespace)
                HostData.RequireConnection();
            return HostData.Rows.OfType<T>();
        }
    }
}

namespace ValviVik.ATR.Data
{
    public class STATION : Csla.WORMapper.WORMapperBusinessBase<STATION>
    {
        public string CribBin;
        public string Item;
        public int EffectiveDefaultQty = 1;
        public string StationLotNo;
    }

    public class Employee : Csla.WORMapper.WORMapperBusinessBase<Employee>
    {
        public string Id;
        public string EmployeePassword;
        public string Badge;
    }

    public class WO
    {
        public int WONo;
    }

    /// <summary>A pending transaction of the kiosk.</summary>
    public class AtrLiteTrans
    {
        public int Crib;
        public int? RFIDNo;
        public int? OtherRfidNo;
        public string EmployeeID;
        public string Item;
        public string CribBin;
        public string SerialID;
        public string LotNo;
        public int Quantity;
        public byte? Mode;
        public byte UpdateStatus;
        public DateTime TransTime;
        public int? WONo;
        public string User1, User2, User3, User4, User5, User6;

        public static AtrLiteTrans Create()
        {
            return new AtrLiteTrans();
        }

        public override string ToString()
        {
            return string.Format("item {0} bin {1} serial {2} qty {3} lot {4} rfid {5} local tag {6} mode {7} status {8} employee {9}",
                Item, CribBin, SerialID, Quantity, LotNo, RFIDNo, OtherRfidNo, Mode, (ValviVik.ATR.BOL.UpdateStatuses)UpdateStatus, EmployeeID);
        }
    }

    /// <summary>A tag in the kiosk's local cache: downloaded tag data, or a tag read offline.</summary>
    public class LocalRFID
    {
        public string RFID;
        public int LocalRFIDNo;
        public VRFIDSTATUS Status;

        /// <summary>Badge lookup in the local employee table.</summary>
        public static bool IsEmployeeTag(string tag, out string employeeId)
        {
            Employee employee = Employee.GetFirst("Badge = {0}", "", tag);
            employeeId = employee == null ? string.Empty : employee.Id;
            return employee != null;
        }

        public static string FindItemCribBin(string item)
        {
            STATION station = STATION.GetFirst("Item = {0}", "CribBin", item);
            return station == null ? string.Empty : station.CribBin;
        }
    }
}

namespace ValviVik.CribMaster.Data
{
    /// <summary>The central tag table.</summary>
    public class RFID : Csla.WORMapper.WORMapperBusinessBase<RFID>
    {
        public enum TagTypes { Item, Bin, Employee }

        public string Rfid;
        public int? RFIDNO;
        public TagTypes TAGTYPE;
        public string ITEMNUMBER;
        public string CRIBBIN;
        public string SERIALID;
        public int? CRIB;
        public int? HOMECRIB;
        public string LASTSEEN;
    }

    /// <summary>The tag status view: each tag row with its serial's bin.</summary>
    public class VRFIDSTATUS : RFID
    {
        public string SERIALIDCRIBBIN
        {
            get
            {
                var serial = HostData.Rows.OfType<ItemSerial>().FirstOrDefault(s => s.SerialID == SERIALID);
                return serial == null ? string.Empty : serial.CribBin;
            }
        }
    }

    public class ItemSerial : Csla.WORMapper.WORMapperBusinessBase<ItemSerial>
    {
        public string SerialID;
        public string CribBin;
        public string ItemNumber;
    }
}

namespace ValviVik.CribMaster.BOL.Util
{
    /// <summary>Splits a barcode into its kind (the first letter: I, B or S) and its value.</summary>
    public static class BarCodeResolver
    {
        public static string GetBarCodeID(string rawBarCode, out string parsed)
        {
            parsed = rawBarCode.Length > 1 ? rawBarCode.Substring(1) : string.Empty;
            return rawBarCode.Length > 1 ? rawBarCode.Substring(0, 1) : string.Empty;
        }
    }

    public static class LocalDateTimeHelper
    {
        public static DateTime CurrentTime
        {
            get { return DateTime.Now; }
        }
    }
}
