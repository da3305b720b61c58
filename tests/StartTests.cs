/*
 * Checks what the kiosk reports to the host after Initialize and that an item tag then becomes a
 * transaction. Also checks that Dispose stops both the reader and the hardware interface.
 */
using System.Linq;
using AccuportHardware;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.MachineManagement;
using Xunit;

namespace RFIDKioskMachine.Tests
{
    public class StartTests : KioskTest
    {
        [Fact]
        public void StartAnswersTheHostAndJoinsTheReader()
        {
            Assert.Equal(21, Machine.CribType);
            Assert.Equal(IssueMode.Issue_and_Return, Machine.MachineIssueMode);
            // AcceptTag(null) is expected to list these four tag types in this order.
            Assert.Equal(new[] { Accuport.TagTypes.Bin, Accuport.TagTypes.Employee, Accuport.TagTypes.Issue, Accuport.TagTypes.Item },
                Machine.AcceptTag(null).Select(t => (Accuport.TagTypes)t).ToArray());

            ATRLiteManager.Global.CurrentEmployee = "E100";
            Read(ItemTag);
            Assert.Equal(1, Pending.Single().RFIDNo);
        }

        [Fact]
        public void ShutdownStopsTheReaderAndTheHardwareInterface()
        {
            Machine.Dispose();

            // The stub refuses reads once harvesting has stopped, so false here shows that Dispose
            // stopped the reader. The fixture disposes the machine again afterwards.
            Assert.False(Reader.ReportTags(new[] { ItemTag }));
            Assert.Contains("Reader disconnected", Output);
            Assert.Contains("Hardware interface disposed", Output);
        }
    }
}
