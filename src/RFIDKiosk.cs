/*
 * Runs an RFID kiosk crib: a tag reader feeds batches of tag numbers into CreateTransFromTags,
 * which logs in employees from badge tags and turns item, bin and other tags into in-progress
 * pending transactions for the current employee. Bar codes take a second path: long hex strings go
 * to the reader as tags, while item, bin and serial codes typed in manual entry build or grow
 * issue transactions directly. The class also patches the global screen transition table once, and
 * hooks into sync to upload and download kiosk data. Admin mode and discovery temporarily take the
 * reader's TagListChanged event away from the normal handler and give it back when they finish.
 * Tag and ignore lists are guarded by their own locks because reader events and UI calls run on
 * different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValviVik.ATR.Hardware.MachineSpecificBL;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement.Hardware;
using Csla.WORMapper;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Data;
using System.Threading;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.BOL;
using AccuportHardware;
using ValviVik.CribMaster.BOL.Util;
using ValviVik.CribMaster.Data;
using System.Windows.Forms;
using ValviVik.ATR.Controls;
using System.Timers;
using STATION = ValviVik.ATR.Data.STATION;


namespace RFIDKioskMachine
{
    [Serializable]
    public class RFIDKiosk : IMachine, IDisposable, IAdjust, ICount, IPortMachine, IKiosk, IInterceptBarCodes, IRFIDDiscover, IHaveTagReader
    {
        /// <summary>
        /// Shortest string AcceptBarCode will treat as an RFID tag, counted after '/' characters
        /// are stripped and the string is trimmed; 19 characters fails IsGoodLength.
        /// </summary>
        public const int MinRfidLength = 20;

        #region Private Data
        /// <summary>
        /// Holds the crib number and is disposed with the machine; the HardwareInterface setter
        /// casts into this field, so assigning any other interface type throws
        /// InvalidCastException.
        /// </summary>
        private RFIDKioskHardwareInterface _machineInterface;
        /// <summary>
        /// Latest RFIDTagInfo per tag number, replaced on each read and emptied on login and on
        /// entering admin mode; always accessed under _tagSync.
        /// </summary>
        private Dictionary<string, RFIDTagInfo> _currentTags = new Dictionary<string, RFIDTagInfo>();
        private object _tagSync = new object();
        /// <summary>
        /// Tag numbers that have already produced work in this session, so a tag the reader keeps
        /// reporting makes at most one transaction until the list is cleared; guarded by
        /// _ignoreForNowLock.
        /// </summary>
        private List<string> _ignoreForNow = new List<string>();
        private object _ignoreForNowLock = new object();
        /// <summary>
        /// Guards CustomScreenLogic so the transition table is patched only once, even if the
        /// delegate is called again.
        /// </summary>
        private bool _alreadyFired;
        private IRFIDTagReader _reader;
        /// <summary>
        /// Set only while in admin mode; other code reads null as "normal kiosk operation", which
        /// decides where tag events and temperature reports go.
        /// </summary>
        private IPortAdminVisitor _currentController;
        private string _rfidEmployee = string.Empty;
        #endregion

        #region Constructor, Destructor
        /// <summary>
        /// Only wires this instance into global managers; the reader is not created until
        /// Initialize, so members that touch _reader fail before then.
        /// </summary>
        public RFIDKiosk()
        {
            _machineInterface = new RFIDKioskHardwareInterface();
            ATRLiteManager.Global.Syncing += Global_Syncing;
            UIController.Global.CustomScreenFlowDelegate = CustomScreenLogic;
        }

        /// <summary>
        /// Supplies the work sync should run for each phase: an upload action, the RfidMerge
        /// download, or null for any other state so nothing extra runs.
        /// </summary>
        private Action Global_Syncing(ATRLiteManager manager, ATRLiteManager.SyncState state)
        {
            switch (state)
            {
                case ATRLiteManager.SyncState.Upload: return () =>
                    {
                        // The status message is cleared with an empty string once both uploads
                        // return, so it stays visible for the whole upload.
                        ATRLiteManager.Global.OnActionMessage(CommonResources.ATRMessage.Uploading_KIOSK_Transactions);
                        DataUploader.UploadPendingRfidTransactions(true);
                        DataUploader.UploadNonRfidPendingTransactions();
                        ATRLiteManager.Global.OnActionMessage("");
                    };
                case ATRLiteManager.SyncState.Download: return RfidMerge;
            }

            return null;
        }

        /// <summary>
        /// Downloads everything for this kiosk's crib, passing the FullTagSync setting.
        /// </summary>
        private void RfidMerge()
        {
            Log("KIOSK custom dowload");
            AccuportMachine.DownloadEverything(Crib, Properties.Settings.Default.FullTagSync);
        }

        /// <summary>
        /// Rewrites entries in the shared transition table in place: Login goes to the kiosk login
        /// flow, tag entry goes straight to transaction detail, a Login on ShowScreen is only
        /// logged, and each CostCenters action is wrapped to save pending work first.
        /// </summary>
        void CustomScreenLogic(ref Dictionary<UIController.States, Dictionary<UIController.Transitions, Action>> transitionTable)
        {
            if (_alreadyFired)
                return;

            _alreadyFired = true;
            Log("Adding custom screen flow logic");

            //From LOGIN to LOGIN.
            var loginStates = new List<UIController.States>(transitionTable.Where(o => o.Value.ContainsKey(UIController.Transitions.Login)).Select(o => o.Key));
            // Every state that has a Login transition gets the same handler, whatever it did
            // before.
            foreach (var state in loginStates)
            {
                transitionTable[state][UIController.Transitions.Login] = KioskLoginAccepted;
            }

            //From TAGS or TAGS_ASSIGN to TRANSDETAIL.
            var tagStates = new List<UIController.States>(transitionTable.Where(o => o.Value.ContainsKey(UIController.Transitions.ValidTag) ||
                o.Value.ContainsKey(UIController.Transitions.TagOrSerialEntry)).Select(o => o.Key));
            foreach (var state in tagStates)
            {
                // A state can hold either or both tag transitions, so each key is checked and
                // replaced separately.
                if (transitionTable[state].ContainsKey(UIController.Transitions.ValidTag))
                {
                    transitionTable[state][UIController.Transitions.ValidTag] = ShowTransactionDetail;
                }

                if (transitionTable[state].ContainsKey(UIController.Transitions.TagOrSerialEntry))
                {
                    transitionTable[state][UIController.Transitions.TagOrSerialEntry] = ShowTransactionDetail;
                }
            }

            //From Show Screen.
            transitionTable[UIController.States.ShowScreen][UIController.Transitions.Login] = () =>
            {
                Log("Login accepted while on Show Screen...that's ok!");
            };

            //From SELECTCC to LOGIN.
            var costCenterStates = new List<UIController.States>(transitionTable.Where(o => o.Value.ContainsKey(UIController.Transitions.CostCenters)).Select(o => o.Key));
            foreach (var state in costCenterStates)
            {
                // The old action is read inside the loop, so each wrapper calls the action that
                // belonged to its own state.
                var prevCostCenterAction = transitionTable[state][UIController.Transitions.CostCenters];
                transitionTable[state][UIController.Transitions.CostCenters] = () =>
                {
                    //remove pending transactions in progress.
                    var wips = ATRLiteManager.Global.GetPendingTransactionsInProgress();
                    // In-progress transactions without a mode are given mode 0 so they can be
                    // saved before the cost center screen takes over.
                    foreach (var wip in wips)
                    {
                        if (!wip.Mode.HasValue)
                            wip.Mode = 0;
                    }
                    ATRLiteManager.Global.SavePendingTranses(Crib, ATRLiteManager.Global.CurrentEmployee);

                    // Runs only after the save, so the original cost center behaviour sees the
                    // stored transactions.
                    prevCostCenterAction();
                };
            }
        }

        /// <summary>
        /// Empties both tag lists first so that tags read before this login can make transactions
        /// for the new employee, then picks the first screen: history if TransHistoryFirst is set,
        /// else cost centers if that option is set or user values or trigger access fail, else
        /// transaction detail.
        /// </summary>
        private void KioskLoginAccepted()
        {
            ClearCurrentTags();

            if (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                // Sync is held off once someone is logged in.
                ATRLiteManager.Global.SuspendSync = true;

                if (ValviVik.ATR.BOL.Properties.Settings.Default.TransHistoryFirst)
                {
                    Log("Login accepted: showing trans *history* based on TransHistoryFirst option");
                    UIController.Global.SwitchScreens(typeof(TransactionScreen));
                }
                else if (ValviVik.ATR.BOL.Properties.Settings.Default.CostCentersFirst || !UIController.Global.UserTableValuesOk() || !ATRLiteManager.Global.CheckTriggerAccess(false))
                {
                    Log("Login accepted: showing cost centers");
                    UIController.Global.SwitchScreens(typeof(CostCentersGridScreen), true);
                }
                else
                {
                    Log("Login accepted: showing current tag transactions");
                    ShowTransactionDetail();
                }
            }
        }

        /// <summary>
        /// Shows the detail screen only when the red flag check passes; otherwise fires the
        /// CostCenters transition from the current state, which runs the wrapped save-then-switch
        /// action set up in CustomScreenLogic.
        /// </summary>
        private void ShowTransactionDetail()
        {
            if (UIController.Global.CheckRedFlagLimits())
                UIController.Global.ShowTransactionDetail();
            else
                UIController.Global.TransitionState(UIController.Global.CurrentState, UIController.Transitions.CostCenters);
        }
        #endregion

        #region Logging
        /// <summary>
        /// Each log line is tagged with the source name and the managed thread id, which helps when
        /// reader events and UI calls interleave.
        /// </summary>
        internal static void Log(string msg)
        {
            ValviVik.ATR.Hardware.MachineManager.OnLogEvent("KIOSK",
                string.Format("KIOSK: {0} on thread {1}", msg, Thread.CurrentThread.ManagedThreadId));
        }

        /// <summary>
        /// Formats the message first; a bad format string, for example a lone '{', is caught and
        /// the raw format is logged with the error instead of throwing into the caller.
        /// </summary>
        internal static void Log(string format, params object[] args)
        {
            try
            {
                Log(string.Format(format, args));
            }
            catch (Exception e)
            {
                Log("Error logging: " + format + "\r\n" + e.Message + "\r\n" + e.StackTrace);
            }
        }
        #endregion

        #region IMachine Members

        /// <summary>
        /// Order matters: hardware first, then the reader named by the TagReader setting is
        /// created, its tag event subscribed and the reader initialized before harvesting starts,
        /// so lists raised once harvesting begins reach _reader_TagListChanged.
        /// </summary>
        public void Initialize()
        {
            if (HardwareInterface != null)
                HardwareInterface.Initialize();

            _reader = MachineManager.GlobalManager.InstantiateRfidReader(Properties.Settings.Default.TagReader);
            _reader.TagListChanged += _reader_TagListChanged;
            _reader.Initialize();

            // Temperature reporting is optional; readers without IReportTemperature simply produce
            // no temperature messages.
            if (_reader is IReportTemperature)
                ((IReportTemperature)_reader).TemperatureReport += _reader_TemperatureReport;

            _reader.StartHarvesting();
        }

        /// <summary>
        /// Formats one reading in both Fahrenheit and Celsius; the text is shown only in admin
        /// mode, when an admin controller is set, and is dropped otherwise.
        /// </summary>
        void _reader_TemperatureReport(IReportTemperature reader, Temperature temperature)
        {
            string temp = string.Format(
                    global::CommonResources.ATRMessage.Current_reader_temperature_0_F_1_C,
                    temperature.ConvertTo(Temperature.Units.Fahrenheight),
                    temperature.ConvertTo(Temperature.Units.Celsius));

            if (_currentController != null)
                _currentController.AddStatusMessage(temp);
        }

        /// <summary>
        /// Runs on the reader's event thread; any exception is logged here so a bad batch does not
        /// escape into the reader.
        /// </summary>
        void _reader_TagListChanged(IRFIDTagReader reader, List<RFIDTagInfo> tags)
        {
            try
            {
                AddToCurrentTags(tags);
                OnTagsAdded(tags);
            }
            catch (Exception ex)
            {
                Log("Unable to add tags: {0}\r\n{1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// The body is an iterator, so tags are stored or replaced under _tagSync only as the
        /// returned sequence is enumerated; a later read of the same tag number overwrites the
        /// earlier RFIDTagInfo.
        /// </summary>
        private IEnumerable<RFIDTagInfo> AddToCurrentTags(IEnumerable<RFIDTagInfo> tags)
        {
            foreach (var tag in tags)
            {
                string key = tag.TagNumber;
                lock (_tagSync)
                {
                    if (!_currentTags.ContainsKey(key))
                        _currentTags.Add(key, tag);
                    else
                        _currentTags[key] = tag;
                }
                yield return tag;
            }
        }

        /// <summary>
        /// An empty batch does nothing; a non-empty one builds transactions and resets the screen
        /// timeout.
        /// </summary>
        private void OnTagsAdded(IEnumerable<RFIDTagInfo> tags)
        {
            if (tags.Count() > 0)
            {
                CreateTransFromTags(tags);
                UIController.Global.ResetTimeoutTimer(ValviVik.ATR.BOL.Properties.Settings.Default.CaptureImages, "TAG ADDED");
            }
        }

        private void ClearCurrentTags()
        {
            lock (_tagSync) _currentTags.Clear();
            lock (_ignoreForNowLock) _ignoreForNow.Clear();
        }

        /// <summary>
        /// Turns one batch of tag numbers into work: unseen tags are marked in _ignoreForNow, badge
        /// tags log an employee in, and the rest become in-progress pending transactions when
        /// someone is logged in. Example: batches {A,B} then {A,C} process A and B, then only C.
        /// </summary>
        private void CreateTransFromTags(IEnumerable<RFIDTagInfo> tags)
        {
            var newTags = new List<string>();
            // Filtering and marking happen under one lock, so two overlapping batches cannot both
            // claim the same new tag.
            lock (_ignoreForNowLock)
            {
                newTags.AddRange(tags
                    .Where(o => !_ignoreForNow.Contains(o.TagNumber))
                    .Select(o => o.TagNumber)
                    .Distinct());

                foreach (var t in newTags)
                    _ignoreForNow.Add(t);
            }

            string empId = string.Empty;
            Func<string, bool> empTagLogger = (t) =>
            {
                Log(string.Format("Employee tag found: {0}", t));
                return true;
            };

            // empId is written by the lambda for each tag tested, so after this list is built it
            // holds whatever the last IsEmployeeTag call left in it.
            List<string> empTags = new List<string>(
                newTags
                    .Where(o => LocalRFID.IsEmployeeTag(o, out empId) && empTagLogger(o))
                    .Distinct());

            //if we have some good badge scans, we need this empId regardless of whats in the list
            if (empTags != null && empTags.Count > 0 && string.IsNullOrEmpty(empId) && LocalRFID.IsEmployeeTag(empTags[0], out empId)) { }

            //Kick out the employee tags and log in the employee.
            newTags = new List<string>(newTags
                .Where(o => !empTags
                    .Any(s => o.Equals(s))));
            // Only a badge for someone other than the current employee starts a login; rereading
            // the logged-in badge does nothing here.
            if (!string.IsNullOrEmpty(empId) &&
                (string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) || empId != ATRLiteManager.Global.CurrentEmployee))
            {
                // Leaving the current screen through CostCenters runs the wrapped action that
                // saves the previous employee's pending work before the login.
                if (UIController.Global.CurrentState != UIController.States.LOGIN && UIController.Global.CurrentState != UIController.States.Settings)
                    UIController.Global.TransitionState(UIController.Global.CurrentState,
                        UIController.Transitions.CostCenters);

                // Authenticate only posts the login to the UI context; the password flag is true
                // unless BadgeGoodAsPIN is set.
                Authenticate(empId, !ValviVik.ATR.BOL.Properties.Settings.Default.BadgeGoodAsPIN);
                lock (_ignoreForNowLock)
                {
                    // After a new badge login the ignore list keeps only badge tags, so item tags
                    // read earlier in the session can make transactions again.
                    _ignoreForNow.Clear();
                    foreach (var empTag in empTags)
                    {
                        if (LocalRFID.IsEmployeeTag(empTag, out empId))
                            _ignoreForNow.Add(empTag);
                    }
                }
            }

            // Transactions are built only while someone is logged in; otherwise non-badge tags
            // stay in the ignore list and make nothing until it is cleared.
            if (!string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee))
            {
                var tagValues = newTags.Distinct();
                IEnumerable<AccuportMachine.TempTagHolder> tempTags = null;
                // With FullTagSync the tag details come from the local cache; without it they come
                // from a server query, and only while connected.
                if (RFIDKioskMachine.Properties.Settings.Default.FullTagSync)
                {
                    var oneTags = ATRLiteRFID.GlobalManager.LocalRFIDCache.GetCacheContents(false);
                    tempTags = oneTags.Where(r => tagValues.Contains(r.RFID)).Select(r => new AccuportMachine.TempTagHolder(r));
                }
                else
                {
                    if (ATRLiteManager.Connected)
                    {
                        try
                        {
                            var statuses = WORMapperBusinessBase<VRFIDSTATUS>.GetReadOnlyList(tagValues, "RFID");
                            tempTags = statuses.Select(r => new AccuportMachine.TempTagHolder(r));
                        }
                        catch (Exception ex)
                        {
                            // A failed query marks the manager disconnected and leaves tempTags
                            // null, which becomes an empty list below.
                            ATRLiteManager.SetDisconnected(ex);
                        }
                    }
                }

                if (tempTags == null)
                    tempTags = new List<AccuportMachine.TempTagHolder>();

                var goodTags = newTags.Distinct();

                foreach (var goodTag in goodTags)
                {
                    Log(string.Format("Processing tag: {0}", goodTag));
                    int? rfidNo = -1;
                    int otherRfidNo = -1;
                    string item = string.Empty;
                    string cribBin = string.Empty;
                    string serialId = string.Empty;

                    // Tag numbers are matched without regard to case.
                    var tagHolder = tempTags
                        .Where(o => o.RFID.Equals(goodTag, StringComparison.CurrentCultureIgnoreCase))
                        .FirstOrDefault();

                    // While connected a tag needs a known, non-employee record to go on; while
                    // disconnected every tag goes on and is handled by the branches below.
                    bool transSaved = (tagHolder != null && AccuportMachine.GetTagType(tagHolder) != RFID.TagTypes.Employee) ||
                        !ATRLiteManager.Connected;
                    if (!transSaved)
                        continue;

                    // Offline without full sync, the tag is added to the local cache if missing,
                    // and its LocalRFIDNo is later stored as OtherRfidNo instead of RFIDNo.
                    if (!ATRLiteManager.Connected && !RFIDKioskMachine.Properties.Settings.Default.FullTagSync)
                    {
                        Log("Not connected saving tag locally");
                        LocalRFID localTag = ATRLiteRFID.GlobalManager.LocalRFIDCache.ReadCache(goodTag);
                        if (localTag == null)
                        {
                            localTag = ATRLiteRFID.GlobalManager.LocalRFIDCache.AddNew(goodTag);
                            Log("Tag {0} saved locally", goodTag);
                        }
                        else
                        {
                            Log("Tag {0} already exists locally...retrieved successfully!", goodTag);
                        }

                        if (localTag != null)
                            otherRfidNo = localTag.LocalRFIDNo;
                    }
                    else if (tagHolder != null && AccuportMachine.GetTagType(tagHolder) != RFID.TagTypes.Employee)
                    {
                        rfidNo = tagHolder.RFIDNO;
                        item = tagHolder.ITEMNUMBER;

                        // Bin is taken from the first non-empty source: CRIBBIN, then
                        // SERIALIDCRIBBIN, then a lookup by item number. Example: CRIBBIN empty,
                        // SERIALIDCRIBBIN "A1" gives "A1".
                        cribBin = !string.IsNullOrEmpty(tagHolder.CRIBBIN) ? tagHolder.CRIBBIN :
                            !string.IsNullOrEmpty(tagHolder.SERIALIDCRIBBIN) ? tagHolder.SERIALIDCRIBBIN :
                            !string.IsNullOrEmpty(tagHolder.ITEMNUMBER) ? LocalRFID.FindItemCribBin(tagHolder.ITEMNUMBER) : string.Empty;

                        serialId = tagHolder.SERIALID;

                        // With RFIDReportMyTagsOnly, item and bin tags are checked against the
                        // server record: if neither CRIB nor HOMECRIB equals this crib (crib 5
                        // against CRIB 7 and HOMECRIB 9), the tag is booked into last seen instead
                        // of becoming a transaction.
                        if (ValviVik.ATR.BOL.Properties.Settings.Default.RFIDReportMyTagsOnly)
                        {
                            bool notMyCrib = false;
                            var tagType = AccuportMachine.GetTagType(tagHolder);
                            if (tagType == RFID.TagTypes.Item || tagType == RFID.TagTypes.Bin)
                            {
                                if (ATRLiteManager.Connected)
                                {
                                    try
                                    {
                                        VRFIDSTATUS status = WORMapperBusinessBase<VRFIDSTATUS>.GetFirst("RFID = {0}", "", tagHolder.RFID);
                                        if (status != null &&
                                            status.CRIB.GetValueOrDefault() != Crib &&
                                            status.HOMECRIB.GetValueOrDefault() != Crib)
                                        {
                                            notMyCrib = true;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ATRLiteManager.SetDisconnected(ex);
                                    }
                                }
                            }

                            //tags that belong to another crib go into last seen
                            if (notMyCrib && ATRLiteManager.Connected)
                            {
                                transSaved = false;
                                ATRLiteRFID.CheckIntoLastSeen(tagHolder.RFIDNO.GetValueOrDefault(-1), string.Format("Crib {0}", Crib));
                            }
                        }
                    }

                    // On the reissue screen the tag is handed to that screen and no pending
                    // transaction is made.
                    if (UIController.Global.ActiveScreen is ReIssueItemsScreen)
                    {
                        var issueScreen = UIController.Global.ActiveScreen as ReIssueItemsScreen;
                        issueScreen.HandleItem(item, cribBin, serialId);
                        transSaved = false;
                    }

                    if (transSaved)
                    {
                        AtrLiteTrans transTemp = AtrLiteTrans.Create();
                        transTemp.Crib = Crib;
                        // rfidNo wins over otherRfidNo; if both are still -1 the transaction
                        // carries neither number.
                        if (rfidNo != -1)
                            transTemp.RFIDNo = rfidNo;
                        else if (otherRfidNo != -1)
                            transTemp.OtherRfidNo = otherRfidNo;
                        // Falls back to the default employee when no one is logged in.
                        transTemp.EmployeeID = string.IsNullOrEmpty(ATRLiteManager.Global.CurrentEmployee) ? ATRLiteManager.DefaultEmployee : ATRLiteManager.Global.CurrentEmployee;
                        transTemp.Item = item;
                        transTemp.CribBin = cribBin;
                        transTemp.SerialID = serialId;
                        transTemp.TransTime = LocalDateTimeHelper.CurrentTime;
                        transTemp.UpdateStatus = (byte)UpdateStatuses.InProgress;
                        transTemp.User1 = ATRLiteManager.Global.CurrentUser1;
                        transTemp.User2 = ATRLiteManager.Global.CurrentUser2;
                        transTemp.User3 = ATRLiteManager.Global.CurrentUser3;
                        transTemp.User4 = ATRLiteManager.Global.CurrentUser4;
                        transTemp.User5 = ATRLiteManager.Global.CurrentUser5;
                        transTemp.User6 = ATRLiteManager.Global.CurrentUser6;
                        transTemp.WONo = ATRLiteManager.Global.CurrentWO == null ? (int?)null : ATRLiteManager.Global.CurrentWO.WONo;
                        STATION station = null;
                        // A known station supplies the default quantity and lot; otherwise
                        // quantity is 1 and no lot is set.
                        if (!string.IsNullOrEmpty(cribBin))
                            station = STATION.Get(cribBin);

                        if (station != null)
                        {
                            transTemp.Quantity = station.EffectiveDefaultQty;
                            transTemp.LotNo = station.StationLotNo;
                        }
                        else
                        {
                            transTemp.Quantity = 1;
                        }

                        var wips = ATRLiteManager.Global.GetPendingTransactionsInProgress();
                        // Skips the tag if an in-progress transaction already carries the same
                        // number. Example: rfidNo 42 with a pending trans whose RFIDNo is 42 adds
                        // nothing.
                        if (!wips.Any(tr => 
                            (tr.RFIDNo.HasValue && tr.RFIDNo.Value == rfidNo) || 
                            (tr.OtherRfidNo.HasValue && tr.OtherRfidNo.Value == otherRfidNo)))
                        {
                            Log("About to add a pending trans: {0}", transTemp);
                            ATRLiteManager.Global.AddPendingTransaction(transTemp);
                        }
                    }
                } // End foreach (var goodTag in goodTags)
            }
        }

        /// <summary>
        /// Packs both arguments into one object array for the posted callback; if no
        /// synchronization context is returned, the login attempt is silently dropped.
        /// </summary>
        private void Authenticate(string employee, bool requirePassword)
        {
            Log("Authenticating: {0}", employee);
            object eParm = new object[] { employee, requirePassword };

            SynchronizationContext context = UIController.Global.RequestSynchronizationContext();
            if (context != null)
                context.Post(AuthenticateCallback, eParm);
        }

        /// <summary>
        /// Runs on the UI context; a password is asked for only when the engine requires one, the
        /// caller asked for one, and the employee has a password set.
        /// </summary>
        private void AuthenticateCallback(object state)
        {
            object[] eParm = state as object[];
            bool requirePassword = UIController.Global.GetEngine().IsPasswordRequired && (bool)eParm[1];
            string newEmployee = (string)eParm[0];
            // The employee may already have been logged in by the time the posted call runs, so a
            // repeat is ignored.
            if (newEmployee.Equals(ATRLiteManager.Global.CurrentEmployee))
                return;

            Employee user = Employee.Get(newEmployee);
            string password = null;
            if (requirePassword && !ATRPasswordManager.IsPasswordNull(user.Id, user.EmployeePassword))
            {
                // The keyboard form writes the typed text into this control's Text, which becomes
                // the password.
                Control c = new Control();
                TouchKeyboardControl.ShowAsForm(c, CommonResources.ATRMessage.Enter_Password, true, 0, "");
                password = c.Text;
            }

            string type;
            // On failure the rejection message is shown with the type that AttemptLogin returned.
            if (UserManager.Global.AttemptLogin(user, password, true, out type, requirePassword, UIController.Global.CurrentState == UIController.States.LOGIN))
            {
                Log("Employee {0} authenticated", user.Id);
            }
            else   //The previous code is dealing with KIOSK with RFID only, so that each badge should have credentials 
            {
                UIController.Global.UserInteractionRequest(type,
                    CommonResources.ATRMessage.Login_rejected, MessageBoxButtons.OK, true);
            }
        }


        public IMachineHardwareInterface HardwareInterface
        {
            get
            {
                return _machineInterface;
            }
            set
            {
                _machineInterface = (RFIDKioskHardwareInterface)value;
            }
        }

        /// <summary>
        /// Crib number is kept on the hardware interface, not on this class.
        /// </summary>
        public int Crib
        {
            get
            {
                return _machineInterface.Crib;
            }
            set
            {
                _machineInterface.Crib = value;
            }
        }

        public IssueMode MachineIssueMode
        {
            get
            {
                return IssueMode.Issue_and_Return;
            }
        }

        /// <summary>
        /// This is the identification value that represents this specific type of crib machine. The machine
        /// type surfaces for purposes of reporting with SYSTRANLOG.
        /// </summary>
        public int CribType
        {
            get { return 21; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Harvesting stops before the reader is disposed; each part is skipped if it was never
        /// created.
        /// </summary>
        public void Dispose()
        {
            if (_reader != null)
            {
                _reader.StopHarvesting();
                _reader.Dispose();
            }

            if (_machineInterface != null)
                _machineInterface.Dispose();
        }
        #endregion

        #region IAdjust Members

        /// <summary>
        /// Accepts every adjustment without changing anything.
        /// </summary>
        public bool Adjust(string cribBin, int newQuantity)
        {
            return true;
        }


        public PortState CurrentPortState
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }   
        }

        #endregion

        #region IRFIDVisible Members

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        public IEnumerable<string> GetCurrentlyVisibleTags()
        {
            throw new NotSupportedException();
        }

        #endregion


        #region IPortMachine Members

        /// <summary>
        /// Takes the reader away from the kiosk flow: the normal handler is removed, pending
        /// transactions for the crib and both tag lists are cleared, and tag events go to the admin
        /// controller. A null controller only clears state and rewires the normal handler.
        /// </summary>
        public void EnterAdminState(IPortAdminVisitor controller)
        {
            Log("Entering admin state");

            // Removing the controller's handler first keeps a repeated call from subscribing it
            // twice.
            _reader.TagListChanged -= _reader_TagListChanged;
            ATRLiteManager.Global.ClearPendingTransactions(Crib, true);
            ClearCurrentTags();

            _currentController = controller;
            if (controller != null)
            {
                //1. Clear the crib and pending transaction table.
                //2. unwire _reader.TagListChanged
                //3. Wire the admin visitor table to be the current view.
                _reader.TagListChanged -= controller.TagListChanged;
                _reader.TagListChanged += controller.TagListChanged;

                if (_reader is IReportTemperature)
                {
                    // Asks the reader for a temperature each second; the timer stops itself once
                    // admin mode ends.
                    System.Timers.Timer aTimer = new System.Timers.Timer(1000);
                    // Hook up the Elapsed event for the timer. 
                    aTimer.Elapsed += new ElapsedEventHandler(tempTimer_Elapsed);
                    // Start the timer
                    aTimer.Start();
                }
            }
            else
            {
                _reader.TagListChanged += _reader_TagListChanged;
            }
        }

        /// <summary>
        /// Each tick requests a reading, which comes back through _reader_TemperatureReport; when
        /// _currentController is null the timer stops and disposes itself.
        /// </summary>
        private void tempTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_currentController != null)
            {
                ((IReportTemperature)_reader).RequestTemperature();
            }
            else
            {
                var t = sender as System.Timers.Timer;
                t.Stop();
                t.Dispose();
            }
        }

        /// <summary>
        /// Clearing _currentController first also stops the temperature timer on its next tick.
        /// </summary>
        public void LeaveAdminState(IPortAdminVisitor controller)
        {
            Log("Leaving admin state");
            _currentController = null;

            if (controller != null)
            {
                //1. unwire the admin visitor table.
                //2. Wire the default _reader.TagListChanged method to the reader.
                _reader.TagListChanged -= controller.TagListChanged;
            }

            // Remove then add leaves exactly one subscription of the normal handler, even if
            // EnterAdminState(null) had already added it.
            _reader.TagListChanged -= _reader_TagListChanged;
            _reader.TagListChanged += _reader_TagListChanged;
        }

        /// <summary>
        /// Returns the same four accepted tag types for every tag; info is not examined.
        /// </summary>
        public List<int> AcceptTag(ValviVik.ATR.Hardware.RFIDTagInfo info)
        {
            return new List<int>(new int[] { (int)AccuportHardware.Accuport.TagTypes.Bin, 
                    (int)AccuportHardware.Accuport.TagTypes.Employee,
                    (int)AccuportHardware.Accuport.TagTypes.Issue,
                    (int)AccuportHardware.Accuport.TagTypes.Item });
        }

        public bool DualPort { get; set; }

        /// <summary>
        /// Yields a single null element rather than an empty sequence.
        /// </summary>
        public IEnumerable<IActiveEmployee> GetEmployeesCurrentlyInsidePort()
        {
            yield return null;
        }

        /// <summary>
        /// No-op that reports success.
        /// </summary>
        public bool RemoveEmployeeInsidePort(string id)
        {
            return true;
        }

        #endregion

        #region IBarCodeTag Members

        /// <summary>
        /// Works only when the reader can take bar codes. A cleaned string that is hex, at least
        /// MinRfidLength long and either in assign mode or passing IsInRfidTable is sent to the
        /// reader as a tag; otherwise, only in manual entry, the code ID picks item, bin or serial
        /// handling, and anything else returns false.
        /// </summary>
        public bool AcceptBarCode(string rawBarCode)
        {
            if (_reader is IInterceptBarCodes)
            {
                string data = rawBarCode.Replace("/", "").Trim();
                if (IsHex(data) && IsGoodLength(data) && (ATRLiteRFID.GlobalManager.AssignMode || IsInRfidTable(data)))
                    return ((IInterceptBarCodes)_reader).AcceptBarCode(data);

                if (UIController.Global.CurrentState == UIController.States.MANUAL_ENTRY)
                {
                    string parsed = null;
                    string codeID = BarCodeResolver.GetBarCodeID(rawBarCode, out parsed);
                    if (codeID.Equals("I", StringComparison.CurrentCultureIgnoreCase))
                        return ItemBarCode(parsed);
                    if (codeID.Equals("B", StringComparison.CurrentCultureIgnoreCase))
                        return BinBarCode(parsed);
                    if (codeID.Equals("S", StringComparison.CurrentCultureIgnoreCase))
                        return SerialBarCode(parsed);
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds one issue transaction per serial scan; when offline or the lookup fails, bin and
        /// item stay empty and quantity is 1, but the transaction is still added.
        /// </summary>
        private bool SerialBarCode(string serialId)
        {
            string cribBin = string.Empty;
            string item = string.Empty;

            if (ATRLiteManager.Connected)
            {
                try
                {
                    ValviVik.CribMaster.Data.ItemSerial ser = ValviVik.CribMaster.Data.ItemSerial.Get(serialId);
                    if (ser != null)
                    {
                        cribBin = ser.CribBin;
                        item = ser.ItemNumber;
                    }
                }
                catch (Exception ex)
                {
                    ATRLiteManager.SetDisconnected(ex);
                }

            }

            AtrLiteTrans temp = AtrLiteTrans.Create();

            temp.Crib = Crib;
            temp.CribBin = cribBin;
            temp.EmployeeID = ATRLiteManager.Global.CurrentEmployee;
            temp.Item = item;
            temp.Mode = (byte)TransModes.Issue;
            temp.SerialID = serialId;
            STATION station = null;
            if (!string.IsNullOrEmpty(cribBin))
                station = STATION.Get(cribBin);

            if (station != null)
            {
                temp.Quantity = station.EffectiveDefaultQty;
                temp.LotNo = station.StationLotNo;
            }
            else
            {
                temp.Quantity = 1;
            }
            temp.UpdateStatus = (byte)UpdateStatuses.InProgress;
            temp.User1 = ATRLiteManager.Global.CurrentUser1;
            temp.User2 = ATRLiteManager.Global.CurrentUser2;
            temp.User3 = ATRLiteManager.Global.CurrentUser3;
            temp.User4 = ATRLiteManager.Global.CurrentUser4;
            temp.User5 = ATRLiteManager.Global.CurrentUser5;
            temp.User6 = ATRLiteManager.Global.CurrentUser6;
            temp.WONo = ATRLiteManager.Global.CurrentWO == null ? (int?)null : ATRLiteManager.Global.CurrentWO.WONo;
            temp.TransTime = LocalDateTimeHelper.CurrentTime;

            //transaction is modified by DB insert trigger, so we need the 
            //AtrLiteTrans.RFIDNo to get the real transaction back.
            ATRLiteManager.Global.AddPendingTransaction(temp);

            return true;
        }

        /// <summary>
        /// Succeeds only when exactly one station holds the item; zero or several matches return
        /// false.
        /// </summary>
        private bool ItemBarCode(string item)
        {
            if (STATION.Count("Item = {0}", item) == 1)
            {
                STATION station = STATION.GetFirst("Item = {0}", "", item);
                return BinBarCode(station);
            }
            return false;
        }

        private bool BinBarCode(string cribBin)
        {
            STATION station = STATION.Get(cribBin);
            return BinBarCode(station);
        }

        /// <summary>
        /// A scan for a bin that already has an in-progress transaction adds the station's default
        /// quantity to it instead of creating another. Example: default 2 on an existing quantity
        /// of 2 gives 4.
        /// </summary>
        private bool BinBarCode(STATION station)
        {
            if (station != null)
            {
                var wips = ATRLiteManager.Global.GetPendingTransactionsInProgress();
                // CribBin is called on each pending transaction, so every pending transaction
                // needs a non-null bin here.
                AtrLiteTrans trans = wips.FirstOrDefault(o => o.CribBin.Equals(station.CribBin));
                if (trans != null)
                {
                    //associate bar code and KISS screen transaction buffer items...
                    trans.Quantity += station.EffectiveDefaultQty;
                }
                else
                {
                    trans = AtrLiteTrans.Create();

                    //create temp trans.
                    trans.Crib = Crib;
                    trans.CribBin = station.CribBin;
                    trans.EmployeeID = ATRLiteManager.Global.CurrentEmployee;
                    trans.Item = station.Item;
                    trans.Mode = (byte)TransModes.Issue;
                    trans.Quantity = station.EffectiveDefaultQty;
                    trans.UpdateStatus = (byte)UpdateStatuses.InProgress;
                    trans.User1 = ATRLiteManager.Global.CurrentUser1;
                    trans.User2 = ATRLiteManager.Global.CurrentUser2;
                    trans.User3 = ATRLiteManager.Global.CurrentUser3;
                    trans.User4 = ATRLiteManager.Global.CurrentUser4;
                    trans.User5 = ATRLiteManager.Global.CurrentUser5;
                    trans.User6 = ATRLiteManager.Global.CurrentUser6;
                    trans.TransTime = LocalDateTimeHelper.CurrentTime;
                    trans.WONo = ATRLiteManager.Global.CurrentWO == null ? (int?)null : ATRLiteManager.Global.CurrentWO.WONo;
                    trans.LotNo = station.StationLotNo;

                    //transaction is modified by DB insert trigger, so we need the 
                    //AtrLiteTrans.RFIDNo to get the real transaction back.
                    ATRLiteManager.Global.AddPendingTransaction(trans);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares each character's code: 48–57 are the ASCII digits and 65–70 are 'A'–'F', so
        /// lowercase hex letters fail.
        /// </summary>
        private bool IsHex(string data)
        {
            return data.Select(o => (byte)o).All(bit =>
                (bit >= 48 && bit <= 57) || (bit >= 65 && bit <= 70));
        }

        private bool IsGoodLength(string data)
        {
            return data.Length >= MinRfidLength;
        }

        /// <summary>
        /// Only a connected, successful lookup that finds no row rejects the data; employee tags,
        /// offline mode and lookup errors all count as present.
        /// </summary>
        private bool IsInRfidTable(string data)
        {
            string empTag;
            bool set = LocalRFID.IsEmployeeTag(data, out empTag);
            if (!set)
            {
                if (ATRLiteManager.Connected)
                {
                    try
                    {
                        RFID first = RFID.GetFirst("RFID = {0}", "RFID", data);
                        set = first != null;
                    }
                    catch (Exception ex)
                    {
                        ATRLiteManager.SetDisconnected(ex);
                        set = true;
                    }
                }
                else set = true;
            }
            return set;
        }

        #endregion

        #region IRFIDDiscover Members

        /// <summary>
        /// Blocks the calling thread for 20 seconds while it collects distinct tags and counts
        /// repeat replies. Then the collecting handler is removed, the normal handler is added
        /// back unless admin mode holds the reader, and harvesting starts again.
        /// </summary>
        public void StartDiscovery()
        {
            List<RFIDTagInfo> tags = new List<RFIDTagInfo>();
            _reader.StopHarvesting();

            int interval = 20000;

            _reader.TagListChanged -= _reader_TagListChanged;
            // Merges replies by tag number: the first read is stored as given, and each later read
            // of that tag updates LastSeen, adds one to Reply and keeps the old UserData when the
            // new one is empty.
            Action<IRFIDTagReader, List<RFIDTagInfo>> collect = (reader, list) =>
            {
                foreach (var tag in list)
                {
                    var existing = tags.Where(o => o.TagNumber == tag.TagNumber).FirstOrDefault();
                    if (existing != null)
                    {
                        existing.LastSeen = tag.LastSeen;
                        existing.Reply = existing.Reply + 1;
                        existing.UserData = string.IsNullOrEmpty(tag.UserData) ?
                            existing.UserData : tag.UserData;
                    }
                    else
                    {
                        tags.Add(tag);
                    }
                }
            };
            _reader.TagListChanged += collect;
            _reader.StartHarvesting();

            // Blocks the calling thread for the whole interval; the collected list is read only
            // after harvesting stops and the handler is removed.
            Thread.Sleep(interval);
            _reader.StopHarvesting();
            _reader.TagListChanged -= collect;
            // The normal handler is not restored while an admin controller holds the reader, so
            // admin mode keeps receiving tags.
            if (_currentController == null)
                _reader.TagListChanged += _reader_TagListChanged;
            _reader.StartHarvesting();

            OnDiscoveryReport(tags);
        }

        public event EventHandler<DiscoveryEventArgs> DiscoveryReport;

        /// <summary>
        /// Raises the event synchronously on the calling thread; with no subscribers the collected
        /// list is discarded.
        /// </summary>
        private void OnDiscoveryReport(List<RFIDTagInfo> tags)
        {
            if (DiscoveryReport != null)
            {
                var ea = new DiscoveryEventArgs();
                ea.Tags = tags;
                DiscoveryReport(this, ea);
            }
        }

        #endregion



        /// <summary>
        /// The setter replaces the reader without moving any event subscriptions to the new one.
        /// </summary>
        public IRFIDTagReader TagReader
        {
            get
            {
                return _reader;
            }
            set
            {
                _reader = value;
            }
        }

        public bool SaveTagsLocally
        {
            get
            {
                // Reads FullTagSync from the settings stored for this crib and machine type, not
                // from the default settings object the rest of this class uses.
                return ((Properties.Settings)Properties.Settings.Default.GetCribSettings(Crib, GetType())).FullTagSync;
            }
        }
    }
}
