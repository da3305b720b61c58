// Stand-in for the host kiosk program's user interface and business layer: the screen flow
// (UIController), its UI thread, screens and password keyboard, the login (UserManager), the
// host's settings and the message texts. Screens and messages are printed on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Data;
using ValviVik.ATR.MachineManagement;

namespace ValviVik.ATR.Controls
{
    public class UIController
    {
        public enum States { LOGIN, TAGS, TAGS_ASSIGN, TRANSDETAIL, MANUAL_ENTRY, SELECTCC, ShowScreen, Settings }

        public enum Transitions { Login, ValidTag, TagOrSerialEntry, CostCenters }

        public delegate void ScreenFlowDelegate(ref Dictionary<States, Dictionary<Transitions, Action>> transitionTable);

        /// <summary>The host's own screen flow: from-state, transition, next state.</summary>
        private static readonly string[] HostFlow =
        {
            "LOGIN Login TAGS", "TAGS Login TAGS", "TAGS ValidTag TRANSDETAIL", "TAGS CostCenters SELECTCC",
            "TAGS_ASSIGN Login TAGS_ASSIGN", "TAGS_ASSIGN TagOrSerialEntry TRANSDETAIL", "TAGS_ASSIGN CostCenters SELECTCC",
            "MANUAL_ENTRY Login MANUAL_ENTRY", "MANUAL_ENTRY TagOrSerialEntry TRANSDETAIL", "MANUAL_ENTRY CostCenters SELECTCC",
            "TRANSDETAIL Login TRANSDETAIL", "TRANSDETAIL CostCenters SELECTCC",
            "SELECTCC Login SELECTCC", "SELECTCC CostCenters LOGIN",
            "ShowScreen Login ShowScreen", "Settings Login Settings"
        };

        public static UIController Global = new UIController();

        public ScreenFlowDelegate CustomScreenFlowDelegate;
        public States CurrentState = States.LOGIN;
        public object ActiveScreen;
        public bool WithinRedFlagLimits = true;
        public bool UserTableValid = true;
        public DateTime LastActivity;
        public readonly UIThreadContext UIThread = new UIThreadContext();
        private Dictionary<States, Dictionary<Transitions, Action>> _transitionTable;

        /// <summary>Builds the transition table once and hands it to the machine's hook.</summary>
        public void BuildScreenFlow()
        {
            if (_transitionTable == null)
            {
                _transitionTable = new Dictionary<States, Dictionary<Transitions, Action>>();
                foreach (var row in HostFlow.Select(r => r.Split(' ')))
                {
                    var from = (States)Enum.Parse(typeof(States), row[0]);
                    var next = (States)Enum.Parse(typeof(States), row[2]);
                    if (!_transitionTable.ContainsKey(from))
                        _transitionTable[from] = new Dictionary<Transitions, Action>();
                    _transitionTable[from][(Transitions)Enum.Parse(typeof(Transitions), row[1])] = () => MoveTo(next);
                }
            }
            if (CustomScreenFlowDelegate != null)
                CustomScreenFlowDelegate(ref _transitionTable);
        }

        public void TransitionState(States state, Transitions transition)
        {
            Dictionary<Transitions, Action> transitions;
            Action action;
            if (_transitionTable.TryGetValue(state, out transitions) && transitions.TryGetValue(transition, out action))
                action();
            else
                Console.WriteLine("no transition {0} from {1}", transition, state);
        }

        public void SwitchScreens(Type screen, bool keepHistory = false)
        {
            ActiveScreen = Activator.CreateInstance(screen);
            Console.WriteLine("screen: " + screen.Name);
        }

        public void ShowTransactionDetail()
        {
            MoveTo(States.TRANSDETAIL);
            foreach (var trans in ATRLiteManager.Global.GetPendingTransactionsInProgress())
                Console.WriteLine("  " + trans);
        }

        public bool CheckRedFlagLimits()
        {
            return WithinRedFlagLimits;
        }

        public bool UserTableValuesOk()
        {
            return UserTableValid;
        }

        public ScreenEngine GetEngine()
        {
            return ScreenEngine.Global;
        }

        public void ResetTimeoutTimer(bool captureImages, string reason)
        {
            LastActivity = DateTime.Now;
        }

        public SynchronizationContext RequestSynchronizationContext()
        {
            return UIThread;
        }

        public void UserInteractionRequest(string caption, string message, MessageBoxButtons buttons, bool modal)
        {
            Console.WriteLine("message: {0} ({1})", message, caption);
        }

        private void MoveTo(States state)
        {
            CurrentState = state;
            Console.WriteLine("state: " + state);
        }
    }

    public class ScreenEngine
    {
        public static ScreenEngine Global = new ScreenEngine();

        public bool IsPasswordRequired;
    }

    /// <summary>The host UI thread: posted work waits until the host runs it on its own thread.</summary>
    public class UIThreadContext : SynchronizationContext
    {
        private readonly Queue<Action> _posted = new Queue<Action>();

        /// <summary>
        /// Unlike the base SynchronizationContext, whose Post hands the callback to the thread
        /// pool, Post here only queues the callback. Nothing runs until RunPosted is called, and
        /// RunPosted runs it on the thread that calls it. Send is not overridden, so it keeps the
        /// base behaviour and runs the callback at once on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_posted) _posted.Enqueue(() => d(state));
        }

        public void RunPosted()
        {
            while (true)
            {
                Action work;
                lock (_posted)
                {
                    if (_posted.Count == 0)
                        return;
                    work = _posted.Dequeue();
                }
                work();
            }
        }
    }

    /// <summary>The password keyboard; ReadInput is where the typed text comes from.</summary>
    public static class TouchKeyboardControl
    {
        public static Func<string, string> ReadInput = prompt =>
        {
            Console.Write(prompt + ": ");
            return Console.ReadLine();
        };

        public static void ShowAsForm(Control target, string prompt, bool masked, int maxLength, string text)
        {
            target.Text = ReadInput(prompt);
        }
    }
}

namespace ValviVik.ATR.Controls.Screens
{
    public class TransactionScreen { }

    public class CostCentersGridScreen { }

    /// <summary>The re-issue screen: it lists the items handed to it.</summary>
    public class ReIssueItemsScreen
    {
        public readonly List<string> Items = new List<string>();

        public void HandleItem(string item, string cribBin, string serialId)
        {
            Items.Add(string.Format("{0} {1} {2}", item, cribBin, serialId));
            Console.WriteLine("re-issue: " + Items.Last());
        }
    }
}

namespace ValviVik.ATR.BOL
{
    public enum UpdateStatuses { InProgress, Saved, Uploaded }

    public enum TransModes { Issue }

    public static class ATRPasswordManager
    {
        public static bool IsPasswordNull(string employeeId, string password)
        {
            return string.IsNullOrEmpty(password);
        }
    }

    public class UserManager
    {
        public static UserManager Global = new UserManager();

        /// <summary>
        /// Logs the employee in and fires the Login transition; with a password required, the
        /// employee's password must match. On failure, type says why.
        /// </summary>
        public bool AttemptLogin(Employee user, string password, bool fromBadge, out string type, bool requirePassword, bool onLoginScreen)
        {
            if (requirePassword && !ATRPasswordManager.IsPasswordNull(user.Id, user.EmployeePassword) && user.EmployeePassword != password)
            {
                type = "Wrong password for " + user.Id;
                return false;
            }
            type = "Login";
            ATRLiteManager.Global.CurrentEmployee = user.Id;
            Console.WriteLine("logged in: " + user.Id);
            ValviVik.ATR.Controls.UIController.Global.TransitionState(ValviVik.ATR.Controls.UIController.Global.CurrentState, ValviVik.ATR.Controls.UIController.Transitions.Login);
            return true;
        }
    }
}

namespace ValviVik.ATR.BOL.Properties
{
    /// <summary>The host's own settings that the machine reads.</summary>
    public class Settings
    {
        public static Settings Default = new Settings();

        public bool TransHistoryFirst;
        public bool CostCentersFirst;
        public bool CaptureImages;
        public bool BadgeGoodAsPIN;
        public bool RFIDReportMyTagsOnly;
    }
}

namespace CommonResources
{
    public static class ATRMessage
    {
        public const string Uploading_KIOSK_Transactions = "Uploading kiosk transactions";
        public const string Current_reader_temperature_0_F_1_C = "Current reader temperature: {0:0.0} °F / {1:0.0} °C";
        public const string Enter_Password = "Enter password";
        public const string Login_rejected = "Login rejected";
    }
}
