// Stand-in for the host kiosk program's machine management: the kiosk session and its pending
// transactions and sync (ATRLiteManager), the local tag cache (ATRLiteRFID), the uploader, the
// settings helpers, the tag download (AccuportMachine) and the host's data file (HostData).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Data;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.CribMaster.Data;

namespace ValviVik.ATR.MachineManagement
{
    public class ATRLiteManager
    {
        public enum SyncState { Upload, Download, Complete }

        public static ATRLiteManager Global = new ATRLiteManager();
        public static bool Connected = true;
        public static string DefaultEmployee;

        /// <summary>Raised once per sync phase; each handler returns the work to run, or null.</summary>
        public event Func<ATRLiteManager, SyncState, Action> Syncing;

        public string CurrentEmployee = string.Empty;
        public string CurrentUser1, CurrentUser2, CurrentUser3, CurrentUser4, CurrentUser5, CurrentUser6;
        public WO CurrentWO;
        public bool SuspendSync;
        public bool HasTriggerAccess = true;
        public string ActionMessage = string.Empty;
        public readonly List<AtrLiteTrans> PendingTransactions = new List<AtrLiteTrans>();

        public static void SetDisconnected(Exception ex)
        {
            Connected = false;
            MachineManager.OnLogEvent("HOST", "Disconnected: " + ex.Message);
        }

        public void OnActionMessage(string message)
        {
            ActionMessage = message;
            Console.WriteLine(message.Length == 0 ? "action message cleared" : "action message: " + message);
        }

        public bool CheckTriggerAccess(bool showMessage)
        {
            return HasTriggerAccess;
        }

        public void AddPendingTransaction(AtrLiteTrans trans)
        {
            lock (PendingTransactions) PendingTransactions.Add(trans);
        }

        public List<AtrLiteTrans> GetPendingTransactionsInProgress()
        {
            lock (PendingTransactions) return PendingTransactions.Where(t => t.UpdateStatus == (byte)UpdateStatuses.InProgress).ToList();
        }

        /// <summary>Saves the crib's in-progress transactions for the employee.</summary>
        public void SavePendingTranses(int crib, string employee)
        {
            var saving = GetPendingTransactionsInProgress().Where(t => t.Crib == crib).ToList();
            foreach (var trans in saving)
            {
                trans.EmployeeID = employee;
                trans.UpdateStatus = (byte)UpdateStatuses.Saved;
            }
            Console.WriteLine("saved {0} transactions for {1}", saving.Count, employee);
        }

        public void ClearPendingTransactions(int crib, bool inProgressOnly)
        {
            lock (PendingTransactions)
                PendingTransactions.RemoveAll(t => t.Crib == crib && (!inProgressOnly || t.UpdateStatus == (byte)UpdateStatuses.InProgress));
        }

        /// <summary>The host's sync: each phase in turn, skipped while SuspendSync is set.</summary>
        public void Sync()
        {
            if (SuspendSync || Syncing == null)
            {
                Console.WriteLine("sync skipped");
                return;
            }
            foreach (SyncState phase in Enum.GetValues(typeof(SyncState)))
            {
                foreach (Func<ATRLiteManager, SyncState, Action> handler in Syncing.GetInvocationList())
                {
                    Action work = handler(this, phase);
                    if (work != null)
                        work();
                }
            }
        }
    }

    public class ATRLiteRFID
    {
        public static ATRLiteRFID GlobalManager = new ATRLiteRFID();

        public LocalRFIDCache LocalRFIDCache = new LocalRFIDCache();
        public bool AssignMode;

        public static void CheckIntoLastSeen(int rfidNo, string location)
        {
            RFID tag = RFID.GetFirst("RFIDNO = {0}", "", rfidNo);
            if (tag != null)
                tag.LASTSEEN = location;
            MachineManager.OnLogEvent("HOST", string.Format("Tag {0} last seen at {1}", rfidNo, location));
        }
    }

    /// <summary>The kiosk's local tags; local tags are numbered from 1 as they are added.</summary>
    public class LocalRFIDCache
    {
        private readonly List<LocalRFID> _tags = new List<LocalRFID>();

        public IEnumerable<LocalRFID> GetCacheContents(bool includeLocalTags)
        {
            lock (_tags) return _tags.Where(t => includeLocalTags || t.Status != null).ToList();
        }

        public LocalRFID ReadCache(string tag)
        {
            lock (_tags) return _tags.FirstOrDefault(t => string.Equals(t.RFID, tag, StringComparison.OrdinalIgnoreCase));
        }

        public LocalRFID AddNew(string tag)
        {
            lock (_tags)
            {
                var local = new LocalRFID { RFID = tag, LocalRFIDNo = _tags.Count + 1 };
                _tags.Add(local);
                return local;
            }
        }

        public void Fill(IEnumerable<VRFIDSTATUS> rows)
        {
            foreach (var row in rows)
                (ReadCache(row.Rfid) ?? AddNew(row.Rfid)).Status = row;
        }
    }

    /// <summary>Moves saved pending transactions into the central database's uploaded table.</summary>
    public static class DataUploader
    {
        public static readonly List<AtrLiteTrans> Uploaded = new List<AtrLiteTrans>();

        public static void UploadPendingRfidTransactions(bool resolveLocalTags)
        {
            Upload(t => t.RFIDNo.HasValue || t.OtherRfidNo.HasValue, resolveLocalTags);
        }

        public static void UploadNonRfidPendingTransactions()
        {
            Upload(t => !t.RFIDNo.HasValue && !t.OtherRfidNo.HasValue, false);
        }

        private static void Upload(Func<AtrLiteTrans, bool> which, bool resolveLocalTags)
        {
            HostData.RequireConnection();
            var pending = ATRLiteManager.Global.PendingTransactions;
            foreach (var trans in pending.Where(t => t.UpdateStatus == (byte)UpdateStatuses.Saved && which(t)).ToList())
            {
                if (resolveLocalTags && trans.OtherRfidNo.HasValue && !trans.RFIDNo.HasValue)
                {
                    var local = ATRLiteRFID.GlobalManager.LocalRFIDCache.GetCacheContents(true).FirstOrDefault(l => l.LocalRFIDNo == trans.OtherRfidNo);
                    RFID tag = local == null ? null : RFID.GetFirst("RFID = {0}", "", local.RFID);
                    if (tag != null)
                        trans.RFIDNo = tag.RFIDNO;
                }
                trans.UpdateStatus = (byte)UpdateStatuses.Uploaded;
                lock (pending) pending.Remove(trans);
                Uploaded.Add(trans);
                Console.WriteLine("uploaded: " + trans);
            }
        }
    }

    public static class Utilities
    {
        /// <summary>The tag reader types loaded in the program, as setting choices.</summary>
        public static IEnumerable<SettingChoice> GetAvailableTagReaders()
        {
            return from assembly in AppDomain.CurrentDomain.GetAssemblies()
                   where !assembly.IsDynamic
                   from type in LoadableTypes(assembly)
                   where type.IsClass && !type.IsAbstract && typeof(IRFIDTagReader).IsAssignableFrom(type)
                   select new SettingChoice(type.FullName, type.AssemblyQualifiedName);
        }

        /// <summary>The settings of a machine, as the host's settings editor reaches them.</summary>
        public static ApplicationSettingsBase GetMachineSettings(Type machineType)
        {
            Type helper = machineType.Assembly.GetTypes().First(t => typeof(ISettingsHelper).IsAssignableFrom(t));
            return ((ISettingsHelper)Activator.CreateInstance(helper, true)).GetDefaultSettings(machineType);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }

    /// <summary>
    /// The host's database and start-up values, read from the data file: a row a line, a type
    /// name and then Name=Value pairs. A type with a static Global or Default instance, or a
    /// static class, takes the values itself; any other type adds a row.
    /// </summary>
    public static class HostData
    {
        public static readonly List<object> Rows = new List<object>();
        public static int Crib;

        public static void Load(string path)
        {
            Reset();
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                Type type = typeof(HostData).Assembly.GetTypes().Single(t => t.Name == words[0]);
                FieldInfo single = type.GetField("Global", BindingFlags.Public | BindingFlags.Static) ?? type.GetField("Default", BindingFlags.Public | BindingFlags.Static);
                object target = single != null ? single.GetValue(null) : type.IsAbstract ? null : Activator.CreateInstance(type);
                foreach (var pair in words.Skip(1).Select(w => w.Split(new[] { '=' }, 2)))
                {
                    FieldInfo field = Column(type, pair[0]);
                    field.SetValue(target, Parse(pair[1], field.FieldType));
                }
                if (single == null && target != null)
                    Rows.Add(target);
            }
        }

        /// <summary>Starts the host afresh: no rows, online, nobody logged in.</summary>
        public static void Reset()
        {
            Rows.Clear();
            DataUploader.Uploaded.Clear();
            ATRLiteManager.Global = new ATRLiteManager();
            ATRLiteManager.Connected = true;
            ATRLiteRFID.GlobalManager = new ATRLiteRFID();
            UIController.Global = new UIController();
            ScreenEngine.Global = new ScreenEngine();
            ValviVik.ATR.BOL.Properties.Settings.Default = new ValviVik.ATR.BOL.Properties.Settings();
        }

        public static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        public static string Read(object row, string column)
        {
            return Convert.ToString(Column(row.GetType(), column).GetValue(row), CultureInfo.InvariantCulture);
        }

        public static void RequireConnection()
        {
            if (!ATRLiteManager.Connected)
                throw new InvalidOperationException("The database cannot be reached: the host is offline");
        }

        private static FieldInfo Column(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase);
        }
    }
}

namespace AccuportHardware
{
    public class Accuport
    {
        public enum TagTypes { Item, Bin, Employee, Issue }
    }

    public class AccuportMachine
    {
        /// <summary>A tag's data for one lookup, from the tag status view or the local cache.</summary>
        public class TempTagHolder
        {
            internal readonly VRFIDSTATUS Row;

            public TempTagHolder(VRFIDSTATUS row)
            {
                Row = row;
            }

            public TempTagHolder(LocalRFID tag)
                : this(tag.Status)
            {
            }

            public string RFID { get { return Row.Rfid; } }
            public int? RFIDNO { get { return Row.RFIDNO; } }
            public string ITEMNUMBER { get { return Row.ITEMNUMBER; } }
            public string CRIBBIN { get { return Row.CRIBBIN; } }
            public string SERIALID { get { return Row.SERIALID; } }
            public string SERIALIDCRIBBIN { get { return Row.SERIALIDCRIBBIN; } }
        }

        public static RFID.TagTypes GetTagType(TempTagHolder tag)
        {
            return tag.Row.TAGTYPE;
        }

        /// <summary>Fills the local tag cache with the crib's tag data, or with all of it.</summary>
        public static void DownloadEverything(int crib, bool allTags)
        {
            HostData.RequireConnection();
            var rows = HostData.Rows.OfType<VRFIDSTATUS>().Where(r => allTags || r.CRIB == crib || r.HOMECRIB == crib).ToList();
            ATRLiteRFID.GlobalManager.LocalRFIDCache.Fill(rows);
            Console.WriteLine("downloaded {0} tags", rows.Count);
        }
    }
}
