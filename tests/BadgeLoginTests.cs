/*
 * Checks what reading an employee badge does: logging in when nobody is logged in, the password
 * prompt, switching employees and the first screen shown. Password input comes from
 * TouchKeyboardControl.ReadInput, which each test replaces. The host's settings are set on
 * HostSettings.Default before the badge is read.
 */
using System;
using System.Linq;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Controls;
using ValviVik.ATR.Controls.Screens;
using ValviVik.ATR.MachineManagement;
using Xunit;
using HostSettings = ValviVik.ATR.BOL.Properties.Settings;

namespace RFIDKioskMachine.Tests
{
    public class BadgeLoginTests : KioskTest
    {
        [Fact]
        public void BadgeWithNobodyLoggedInLogsItsEmployeeIn()
        {
            // This class sets no employee, so the badge logs E100 in. The item tag read along with
            // the badge is expected not to become a pending transaction, and sync is left
            // suspended.
            Read(Badge100, ItemTag);

            Assert.Equal("E100", ATRLiteManager.Global.CurrentEmployee);
            Assert.Equal(UIController.States.TRANSDETAIL, UIController.Global.CurrentState);
            Assert.Empty(Pending);
            Assert.True(ATRLiteManager.Global.SuspendSync);
        }

        /// <summary>
        /// Rows: a wrong password (9999) leaves nobody logged in and prints the rejection, while
        /// 1234 logs E200 in. No prompt is expected when the badge counts as the PIN or when no
        /// password is required.
        /// </summary>
        [Theory]
        [InlineData(true, false, "9999", "")]
        [InlineData(true, false, "1234", "E200")]
        [InlineData(true, true, null, "E200")]
        [InlineData(false, false, null, "E200")]
        public void PasswordIsAskedOnlyWhenRequiredAndAWrongOneIsRejected(bool required, bool badgeGoodAsPin, string typed, string loggedIn)
        {
            ScreenEngine.Global.IsPasswordRequired = required;
            HostSettings.Default.BadgeGoodAsPIN = badgeGoodAsPin;
            // A null typed value marks the rows where no prompt may appear, and asking for a
            // password then throws instead of returning one.
            TouchKeyboardControl.ReadInput = prompt =>
            {
                if (typed == null)
                    throw new InvalidOperationException("no password was to be asked for");
                return typed;
            };

            Read(Badge200);

            Assert.Equal(loggedIn, ATRLiteManager.Global.CurrentEmployee);
            // "Login rejected" is expected in the output exactly when nobody ends up logged in.
            Assert.Equal(loggedIn == "", Output.Contains("message: Login rejected"));
        }

        [Fact]
        public void AnotherEmployeesBadgeSavesTheInProgressTransactionsAndSwitches()
        {
            TouchKeyboardControl.ReadInput = prompt => "1234";
            Read(Badge100);
            Read(ItemTag);
            // A second employee's badge is expected to save E100's in-progress item transaction,
            // with status Saved and still under E100, and then log E200 in.
            Read(Badge200);

            Assert.Equal("E200", ATRLiteManager.Global.CurrentEmployee);
            var saved = Pending.Single();
            Assert.Equal((byte)UpdateStatuses.Saved, saved.UpdateStatus);
            Assert.Equal("E100", saved.EmployeeID);
        }

        /// <summary>
        /// Rows: with transaction history first, the transaction screen opens. With it off, the
        /// cost centers grid opens in both remaining rows, whether cost centers first is set or
        /// neither setting nor trigger access is. The state stays LOGIN in every row.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, typeof(TransactionScreen))]
        [InlineData(false, true, true, typeof(CostCentersGridScreen))]
        [InlineData(false, false, false, typeof(CostCentersGridScreen))]
        public void LoginPicksTheFirstScreen(bool historyFirst, bool costCentersFirst, bool triggerAccess, Type screen)
        {
            HostSettings.Default.TransHistoryFirst = historyFirst;
            HostSettings.Default.CostCentersFirst = costCentersFirst;
            ATRLiteManager.Global.HasTriggerAccess = triggerAccess;

            Read(Badge100);

            Assert.IsType(screen, UIController.Global.ActiveScreen);
            Assert.Equal(UIController.States.LOGIN, UIController.Global.CurrentState);
        }
    }
}
