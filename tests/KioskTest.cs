using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using ImpinjRFIDReader;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Data;
using ValviVik.ATR.MachineManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFIDKioskMachine.Tests
{
    /// <summary>
    /// A kiosk joined to the host stand-in on the sample data file, as the console host joins
    /// it; what the host prints is kept in Output.
    /// </summary>
    public abstract class KioskTest : IDisposable
    {
        /// <summary>
        /// The tests expect Badge100 and Badge200 to log in E100 and E200, and ItemTag to carry
        /// RFID number 1.
        /// </summary>
        protected const string Badge100 = "300000000000000000000100";
        protected const string Badge200 = "300000000000000000000200";
        protected const string ItemTag = "E20000000000000000000001";
        protected const string BinTag = "E20000000000000000000002";
        protected const string SerialTag = "E20000000000000000000003";
        protected const string ItemOnlyTag = "E20000000000000000000004";
        protected const string OtherCribTag = "E20000000000000000000009";

        protected readonly RFIDKiosk Machine;
        protected readonly ImpinjReader Reader;
        protected readonly ApplicationSettingsBase KioskSettings;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        protected KioskTest()
        {
            // The console is redirected first, so whatever loading and start-up print also lands
            // in Output.
            Console.SetOut(_output);
            HostData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kiosk.txt"));
            KioskSettings = Utilities.GetMachineSettings(typeof(RFIDKiosk));
            // This is set before Initialize, so each test starts without full tag sync; individual
            // tests turn it on.
            KioskSettings["FullTagSync"] = false;
            Machine = new RFIDKiosk();
            Machine.Crib = HostData.Crib;
            UIController.Global.BuildScreenFlow();
            Machine.Initialize();
            Reader = (ImpinjReader)Machine.TagReader;
        }

        protected string Output
        {
            get { return _output.ToString(); }
        }

        protected List<AtrLiteTrans> Pending
        {
            get { return ATRLiteManager.Global.PendingTransactions; }
        }

        /// <summary>The reader reports the tags; then the host UI thread runs what was posted.</summary>
        protected void Read(params string[] tags)
        {
            // The stub refuses reads when it is not harvesting or has no listener, so this assert
            // fails if the kiosk has not started the reader.
            Assert.True(Reader.ReportTags(tags));
            UIController.Global.UIThread.RunPosted();
        }

        public void Dispose()
        {
            // Some tests have already disposed the machine, so this second call must be tolerated.
            Machine.Dispose();
            Console.SetOut(_console);
        }
    }
}
