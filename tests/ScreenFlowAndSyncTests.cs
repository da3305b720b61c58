/*
 * Checks UI state transitions and the upload and download done by ATRLiteManager.Global.Sync, with
 * E100 logged in. Go puts the controller in a state and then fires a transition from that state.
 * The sync tests switch ATRLiteManager.Connected and SuspendSync, then read the results from
 * DataUploader.Uploaded and the local RFID cache.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.MachineManagement;
using Xunit;

namespace RFIDKioskMachine.Tests
{
    public class ScreenFlowAndSyncTests : KioskTest
    {
        public ScreenFlowAndSyncTests()
        {
            ATRLiteManager.Global.CurrentEmployee = "E100";
        }

        private void Go(UIController.States state, UIController.Transitions transition)
        {
            UIController.Global.CurrentState = state;
            UIController.Global.TransitionState(state, transition);
        }

        [Fact]
        public void CostCentersSavesWithModeZeroOnceAfterTwoHandOvers()
        {
            // The fixture has already built the flow, and this second build must not make the save
            // run twice: exactly one "saved N transactions" line is expected.
            UIController.Global.BuildScreenFlow();
            Read(ItemTag);

            Go(UIController.States.TRANSDETAIL, UIController.Transitions.CostCenters);

            var trans = Pending.Single();
            Assert.Equal((byte)UpdateStatuses.Saved, trans.UpdateStatus);
            // The item transaction is expected to be saved with mode 0, with the UI in SELECTCC.
            Assert.Equal((byte)0, trans.Mode);
            Assert.Equal(UIController.States.SELECTCC, UIController.Global.CurrentState);
            Assert.Single(Regex.Matches(Output, "saved \\d+ transactions"));
        }

        [Fact]
        public void ValidTagShowsTheDetailWithinRedFlagLimitsElseCostCenters()
        {
            // WithinRedFlagLimits is expected to start true, so a valid tag leads to the detail.
            // With it false, the same transition leads to cost center selection.
            Go(UIController.States.TAGS, UIController.Transitions.ValidTag);
            Assert.Equal(UIController.States.TRANSDETAIL, UIController.Global.CurrentState);

            UIController.Global.WithinRedFlagLimits = false;
            Go(UIController.States.TAGS, UIController.Transitions.ValidTag);
            Assert.Equal(UIController.States.SELECTCC, UIController.Global.CurrentState);

            // Login from ShowScreen is expected to leave the state unchanged and no screen active.
            Go(UIController.States.ShowScreen, UIController.Transitions.Login);
            Assert.Equal(UIController.States.ShowScreen, UIController.Global.CurrentState);
            Assert.Null(UIController.Global.ActiveScreen);
        }

        [Fact]
        public void UploadSendsTheSavedRfidThenOtherTransactionsAndClearsTheMessage()
        {
            // Both transactions are made offline and saved by the cost-centers transition. With
            // SuspendSync set, a connected Sync still uploads nothing.
            ATRLiteManager.Connected = false;
            Read(ItemTag);
            UIController.Global.CurrentState = UIController.States.MANUAL_ENTRY;
            Machine.AcceptBarCode("SSN-002");
            Go(UIController.States.TRANSDETAIL, UIController.Transitions.CostCenters);
            ATRLiteManager.Connected = true;
            ATRLiteManager.Global.SuspendSync = true;
            ATRLiteManager.Global.Sync();
            Assert.Empty(DataUploader.Uploaded);

            ATRLiteManager.Global.SuspendSync = false;
            ATRLiteManager.Global.Sync();

            // The RFID transaction is expected first, with RFID number 1, then the serial barcode
            // transaction without one. Afterwards Pending is empty and the action message shown
            // during upload is cleared.
            Assert.Equal(new int?[] { 1, null }, DataUploader.Uploaded.Select(t => t.RFIDNo).ToArray());
            Assert.Empty(Pending);
            Assert.Contains("action message: Uploading", Output);
            Assert.Equal("", ATRLiteManager.Global.ActionMessage);
        }

        [Fact]
        public void DownloadFillsTheCacheWithAllTagDataOnlyWithFullTagSync()
        {
            var cache = ATRLiteRFID.GlobalManager.LocalRFIDCache;
            ATRLiteManager.Global.Sync();
            // With FullTagSync off, the fixture's default, the download caches ItemTag but not the
            // other crib's tag. Turning FullTagSync on adds that tag.
            Assert.NotNull(cache.ReadCache(ItemTag));
            Assert.Null(cache.ReadCache(OtherCribTag));

            KioskSettings["FullTagSync"] = true;
            ATRLiteManager.Global.Sync();
            Assert.NotNull(cache.ReadCache(OtherCribTag));
        }
    }
}
