using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.Hardware.MachineSpecificBL;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using ValviVik.ATR.MachineManagement;
using Xunit;

namespace RFIDKioskMachine.Tests
{
    public class AdminAndDiscoveryTests : KioskTest
    {
        private class AdminController : IPortAdminVisitor
        {
            public readonly List<string> Tags = new List<string>();
            public readonly List<string> Messages = new List<string>();

            public void TagListChanged(IRFIDTagReader reader, List<RFIDTagInfo> tags)
            {
                Tags.AddRange(tags.Select(t => t.TagNumber));
            }

            public void AddStatusMessage(string message)
            {
                // Messages is locked both here and in the polling loop below. The temperature
                // message is awaited with SpinWait, so it can be added while the test thread reads
                // the count.
                lock (Messages) Messages.Add(message);
            }
        }

        private readonly AdminController _admin = new AdminController();

        public AdminAndDiscoveryTests()
        {
            ATRLiteManager.Global.CurrentEmployee = "E100";
        }

        [Fact]
        public void AdminModeTakesTheReaderUntilItIsLeft()
        {
            Read(ItemTag);
            // Entering admin mode is expected to leave no pending transactions, including the one
            // from the item read just before.
            Machine.EnterAdminState(_admin);
            Assert.Empty(Pending);

            Read(BinTag);
            Assert.Equal(new[] { BinTag }, _admin.Tags);
            Assert.Empty(Pending);

            // Leaving twice is expected to be harmless. Afterwards a bin read becomes an ordinary
            // transaction with RFID number 2 and no longer reaches the admin controller, which
            // still holds only the one bin tag.
            Machine.LeaveAdminState(_admin);
            Machine.LeaveAdminState(_admin);
            Read(BinTag);
            Assert.Equal(2, Pending.Single().RFIDNo);
            Assert.Single(_admin.Tags);
        }

        [Fact]
        public void AdminModeReportsTheReaderTemperatureInBothUnits()
        {
            Machine.EnterAdminState(_admin);

            Assert.True(SpinWait.SpinUntil(() => { lock (_admin.Messages) return _admin.Messages.Count > 0; }, 5000));
            Machine.LeaveAdminState(_admin);
            // The reader stub reports 25 °C by default, and 25 × 9 / 5 + 32 gives the 77.0 °F
            // shown first.
            Assert.Equal("Current reader temperature: 77.0 °F / 25.0 °C", _admin.Messages[0]);
        }

        [Fact]
        public void DiscoveryMergesRepeatedReadsOfATag()
        {
            DiscoveryEventArgs report = null;
            Machine.DiscoveryReport += (sender, e) => report = e;
            // StartDiscovery has returned by the time report is read. The reads are therefore sent
            // from another thread, after a one-second delay, while discovery runs.
            new Thread(() =>
            {
                Thread.Sleep(1000);
                Reader.ReportTags(new[] { ItemTag, BinTag });
                Reader.ReportTags(new[] { ItemTag });
            }).Start();

            Machine.StartDiscovery();

            Assert.Equal(new[] { ItemTag, BinTag }, report.Tags.Select(t => t.TagNumber).ToArray());
            // Each stub read carries Reply 1, so ItemTag, read in both batches, merges into one
            // entry with 2 replies. Entries keep the order in which tags were first seen, and
            // discovery makes no transactions.
            Assert.Equal(2, report.Tags[0].Reply);
            Assert.Empty(Pending);
        }
    }
}
