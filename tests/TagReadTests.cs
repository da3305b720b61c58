/*
 * Checks how tag reads turn into transactions for the logged-in E100: online, offline, with the
 * downloaded cache, with RFIDReportMyTagsOnly and on the re-issue screen. LoginAgain fires the
 * Login transition from the current state. A tag read after it shows whether an already pending
 * tag is added again.
 */
using System.Linq;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement;
using ValviVik.CribMaster.Data;
using Xunit;
using HostSettings = ValviVik.ATR.BOL.Properties.Settings;

namespace RFIDKioskMachine.Tests
{
    public class TagReadTests : KioskTest
    {
        public TagReadTests()
        {
            ATRLiteManager.Global.CurrentEmployee = "E100";
        }

        private void LoginAgain()
        {
            UIController.Global.TransitionState(UIController.Global.CurrentState, UIController.Transitions.Login);
        }

        [Fact]
        public void OnlineItemAndBinTagsBecomeInProgressIssues()
        {
            Read(Badge100, ItemTag, BinTag, SerialTag, ItemOnlyTag, "FFFFFFFFFFFFFFFFFFFFFFFF", ItemTag);
            LoginAgain();
            Read(ItemTag);

            // The seven reads give four transactions: the badge, the all-F tag and both repeats of
            // ItemTag add none.
            Assert.Equal(new int?[] { 1, 2, 3, 4 }, Pending.Select(t => t.RFIDNo).ToArray());
            Assert.Equal(new[] { "1-A-01", "1-A-02", "1-B-01", "1-A-01" }, Pending.Select(t => t.CribBin).ToArray());
            // Quantities of 5, 1, 2 and 5 are expected per tag, along with ItemTag's lot and
            // SerialTag's serial.
            Assert.Equal(new[] { 5, 1, 2, 5 }, Pending.Select(t => t.Quantity).ToArray());
            Assert.Equal("LOT7", Pending[0].LotNo);
            Assert.Equal("SN-001", Pending[2].SerialID);
            Assert.All(Pending, t => Assert.Equal("E100", t.EmployeeID));
        }

        [Fact]
        public void OfflineTagsAreKeptLocallyAndCarryTheirLocalNumber()
        {
            ATRLiteManager.Connected = false;
            Read(ItemTag, "FFFFFFFFFFFFFFFFFFFFFFFF");
            LoginAgain();
            Read(ItemTag);

            // Offline, RFIDNo stays null and tags are numbered locally in read order, the all-F
            // tag included. The repeat read after login adds nothing.
            Assert.Equal(new int?[] { 1, 2 }, Pending.Select(t => t.OtherRfidNo).ToArray());
            Assert.All(Pending, t => Assert.Null(t.RFIDNo));
        }

        [Fact]
        public void FullTagSyncLooksTagsUpInTheDownloadedCache()
        {
            KioskSettings["FullTagSync"] = true;
            ATRLiteManager.Global.Sync();
            ATRLiteManager.Connected = false;

            Read(OtherCribTag);

            // While offline, the downloaded cache gives the other crib's tag its RFID number 9.
            Assert.Equal(9, Pending.Single().RFIDNo);
        }

        [Fact]
        public void MyTagsOnlySendsOtherCribsTagsToLastSeen()
        {
            HostSettings.Default.RFIDReportMyTagsOnly = true;

            Read(OtherCribTag, ItemTag);

            Assert.Equal(1, Pending.Single().RFIDNo);
            // Only ItemTag becomes a transaction, and the other crib's tag is expected to have its
            // LASTSEEN set to "Crib 1".
            Assert.Equal("Crib 1", RFID.GetFirst("RFID = {0}", "", OtherCribTag).LASTSEEN);
        }

        [Fact]
        public void TheReIssueScreenTakesTheTagsInstead()
        {
            UIController.Global.SwitchScreens(typeof(ReIssueItemsScreen));

            Read(SerialTag);

            // With the re-issue screen active, the serial tag is listed there as item, bin and
            // serial, and no transaction is made.
            Assert.Equal("GLOVE-L 1-B-01 SN-001", ((ReIssueItemsScreen)UIController.Global.ActiveScreen).Items.Single());
            Assert.Empty(Pending);
        }
    }
}
