// Stand-in for the host kiosk program: it reads the data file named by its argument, creates
// the kiosk machine and joins it as the host does, then takes one command a line (README)
// until "quit" or the end of input, running posted UI work between commands.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using AccuportHardware;
using ImpinjRFIDReader;
using RFIDKioskMachine;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.Hardware.MachineSpecificBL;
using ValviVik.ATR.MachineManagement;

namespace KioskHost
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            HostData.Load(args[0]);
            var machine = new RFIDKiosk();
            machine.Crib = HostData.Crib;
            UIController.Global.BuildScreenFlow();
            machine.Initialize();
            Console.WriteLine("crib type {0}, issue mode {1}, accepted tags {2}", machine.CribType, machine.MachineIssueMode,
                string.Join(", ", machine.AcceptTag(null).Select(t => ((Accuport.TagTypes)t).ToString()).ToArray()));

            var admin = new ConsoleAdminController();
            var settings = Utilities.GetMachineSettings(typeof(RFIDKiosk));
            machine.DiscoveryReport += (sender, e) =>
            {
                Console.WriteLine("discovered {0} tags", e.Tags.Count);
                foreach (var tag in e.Tags)
                    Console.WriteLine("  {0}: {1} replies, last seen {2:T}, user data {3}", tag.TagNumber, tag.Reply, tag.LastSeen, tag.UserData);
            };

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                        Run(machine, words, admin, settings);
                    UIController.Global.UIThread.RunPosted();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            machine.Dispose();
            return 0;
        }

        private static void Run(RFIDKiosk machine, string[] words, IPortAdminVisitor admin, ApplicationSettingsBase settings)
        {
            var ui = UIController.Global;
            switch (words[0])
            {
                case "tags":
                    Console.WriteLine(((ImpinjReader)machine.TagReader).ReportTags(words.Skip(1)) ? "read" : "the reader is not harvesting");
                    break;
                case "scan":
                    Console.WriteLine(machine.AcceptBarCode(words[1]) ? "accepted" : "refused");
                    break;
                case "state":
                    ui.CurrentState = (UIController.States)HostData.Parse(words[1], typeof(UIController.States));
                    Console.WriteLine("state: " + ui.CurrentState);
                    break;
                case "screen":
                    ui.SwitchScreens(typeof(ReIssueItemsScreen).Assembly.GetType("ValviVik.ATR.Controls.Screens." + words[1], true));
                    break;
                case "go":
                    ui.TransitionState(ui.CurrentState, (UIController.Transitions)HostData.Parse(words[1], typeof(UIController.Transitions)));
                    break;
                case "logout":
                    ATRLiteManager.Global.CurrentEmployee = string.Empty;
                    ATRLiteManager.Global.SuspendSync = false;
                    ui.CurrentState = UIController.States.LOGIN;
                    Console.WriteLine("logged out");
                    break;
                case "pending":
                    Console.WriteLine("{0} pending transactions", ATRLiteManager.Global.PendingTransactions.Count);
                    foreach (var trans in ATRLiteManager.Global.PendingTransactions)
                        Console.WriteLine("  " + trans);
                    break;
                case "connect":
                    ATRLiteManager.Connected = words[1] == "on";
                    Console.WriteLine(ATRLiteManager.Connected ? "online" : "offline");
                    break;
                case "sync":
                    ATRLiteManager.Global.Sync();
                    break;
                case "admin":
                    machine.EnterAdminState(admin);
                    break;
                case "leave":
                    machine.LeaveAdminState(admin);
                    break;
                case "discover":
                    new Thread(machine.StartDiscovery) { IsBackground = true }.Start();
                    Console.WriteLine("discovering for 20 seconds");
                    break;
                case "settings":
                    ListSettings(settings);
                    break;
                case "set":
                    if (((IProvideSettingsChoices)settings).IsReadOnly(words[1]))
                        Console.WriteLine(words[1] + " is read-only");
                    else
                    {
                        settings[words[1]] = HostData.Parse(words[2], settings.Properties[words[1]].PropertyType);
                        Console.WriteLine("{0} = {1}, save tags locally: {2}", words[1], settings[words[1]], machine.SaveTagsLocally);
                    }
                    break;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    break;
            }
        }

        /// <summary>The kiosk's settings as the host's settings editor shows them.</summary>
        private static void ListSettings(ApplicationSettingsBase settings)
        {
            var editor = (IProvideSettingsChoices)settings;
            foreach (SettingsProperty property in settings.Properties)
            {
                string name = property.Name;
                Console.WriteLine("{0} = {1} [{2}{3}]", name, editor.IsMasked(name) ? "****" : settings[name],
                    editor.GetCategory(name), editor.IsReadOnly(name) ? ", read-only" : "");
                foreach (var choice in editor.GetChoices(name) ?? Enumerable.Empty<SettingChoice>())
                    Console.WriteLine("  choice: " + choice.Value);
            }
        }

        /// <summary>The host's admin screen: it prints what it receives.</summary>
        private class ConsoleAdminController : IPortAdminVisitor
        {
            public void TagListChanged(IRFIDTagReader reader, List<RFIDTagInfo> tags)
            {
                Console.WriteLine("admin: tags " + string.Join(" ", tags.Select(t => t.TagNumber).ToArray()));
            }

            public void AddStatusMessage(string message)
            {
                Console.WriteLine("admin: " + message);
            }
        }
    }
}
