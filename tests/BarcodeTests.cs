/*
 * Checks how the kiosk treats scanned barcodes with employee E100 logged in. AcceptBarCode returns
 * whether a barcode was taken, and accepted barcodes show up as pending transactions. Bin barcodes
 * are refused until the UI state is MANUAL_ENTRY, which the item and serial cases set first.
 */
using System.Linq;
using ValviVik.ATR.Controls;
using ValviVik.ATR.MachineManagement;
using Xunit;

namespace RFIDKioskMachine.Tests
{
    public class BarcodeTests : KioskTest
    {
        public BarcodeTests()
        {
            ATRLiteManager.Global.CurrentEmployee = "E100";
        }

        [Fact]
        public void TagNumberBarcodesKnownToTheTagTableOrInAssignModeGoToTheReader()
        {
            // Of the three tag-number barcodes, only the first is taken, and it gives the
            // transaction with RFID number 1. The all-F number is refused until AssignMode is
            // turned on.
            Assert.True(Machine.AcceptBarCode("E2000000/00000000/00000001"));
            Assert.False(Machine.AcceptBarCode("FFFFFFFFFFFFFFFFFFFFFFFF"));
            Assert.False(Machine.AcceptBarCode("e20000000000000000000002"));
            Assert.Equal(1, Pending.Single().RFIDNo);

            ATRLiteRFID.GlobalManager.AssignMode = true;
            Assert.True(Machine.AcceptBarCode("FFFFFFFFFFFFFFFFFFFFFFFF"));
        }

        [Fact]
        public void ABinScannedTwiceInManualEntryAddsItsDefaultQuantityAgain()
        {
            Assert.False(Machine.AcceptBarCode("B1-A-01"));
            UIController.Global.CurrentState = UIController.States.MANUAL_ENTRY;

            Assert.True(Machine.AcceptBarCode("B1-A-01"));
            // Both scans land in one transaction holding 10 and the item's lot, so a repeat scan
            // adds to that transaction rather than starting another. An unknown bin is refused.
            Assert.True(Machine.AcceptBarCode("B1-A-01"));

            var trans = Pending.Single();
            Assert.Equal(10, trans.Quantity);
            Assert.Equal("LOT7", trans.LotNo);
            Assert.False(Machine.AcceptBarCode("B9-Z-99"));
        }

        [Fact]
        public void AnItemBarcodeCountsOnlyWhenOneStationStocksIt()
        {
            UIController.Global.CurrentState = UIController.States.MANUAL_ENTRY;

            // The glove barcode is expected to be refused and the drill barcode to be taken into
            // bin 1-A-01.
            Assert.False(Machine.AcceptBarCode("IGLOVE-L"));
            Assert.True(Machine.AcceptBarCode("IDRILL-6MM"));
            Assert.Equal("1-A-01", Pending.Single().CribBin);
        }

        [Fact]
        public void ASerialBarcodeTakesItsBinOnlineAndNoneOffline()
        {
            UIController.Global.CurrentState = UIController.States.MANUAL_ENTRY;

            // The same serial gives two transactions of quantity 1. The online one carries its bin
            // and item, and the offline one has both empty.
            Assert.True(Machine.AcceptBarCode("SSN-002"));
            ATRLiteManager.Connected = false;
            Assert.True(Machine.AcceptBarCode("SSN-002"));

            Assert.Equal(new[] { "1-A-02", "" }, Pending.Select(t => t.CribBin).ToArray());
            Assert.Equal(new[] { "TAPE-25", "" }, Pending.Select(t => t.Item).ToArray());
            Assert.All(Pending, t => Assert.Equal(1, t.Quantity));
        }
    }
}
