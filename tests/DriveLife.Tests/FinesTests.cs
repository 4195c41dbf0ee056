/*
 * Checks DriveLife's money rules: the dirty car fine, the debt kept when funds fall short, and
 * taxi fares. FarTown sets the household's funds and adds a community lot 33000 units away plus
 * two taxis; the scenarios then match the dialogs, notices and SHOW lines in the host's output.
 * One test calls DirtyCarFineIsDue directly on a VehicleState to pin the 30% threshold and the
 * one-day repeat.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using VelvaLia.DriveLife;
using Xunit;

using static DriveLife.Tests.Scenario;

namespace DriveLife.Tests
{
    public class FinesTests
    {
        /// <summary>The Drive household's Sedan and a community lot far enough that the drive there wears cleanliness below 30.</summary>
        private static string FarTown(int funds)
        {
            // Only the funds of the Drive household change; the distant lot makes the drive there
            // long enough to bring cleanliness to 30 or below.
            return Scenario.Town.Replace("household Drive 5000", "household Drive " + funds) +
                "lot \"Far Plaza\" 33000 0 community\nobject taxi Cab \"Maple Home\" 5 5\nobject taxi Cab2 \"Maple Home\" 8 5\nload\n";
        }

        /// <summary>
        /// Three hundred minutes is enough time for the long drive.
        /// </summary>
        private const string DriveFar = "visit \"Ann Drive\" \"Far Plaza\"\nwait 300\n";
        /// <summary>
        /// The pipe and the dots are escaped for the regex; group 1 captures the cleanliness shown
        /// in the dialog.
        /// </summary>
        private const string FineDialog = @"DIALOG: Drive Life — Dirty Car Fines \| Dirty car fine: §250\. Car: Sedan\. Cleanliness: ([0-9.]+)%\. ";

        [Fact]
        public void ADirtyCarDrivenOffItsLotIsFinedAndPaysAtOnce()
        {
            string output = Scenario.Run(FarTown(5000) + DriveFar + "show Drive\n");
            // With §5000 the whole §250 fine is paid at once, leaving §4750.
            Match fine = Regex.Match(output, FineDialog + @"Fines paid now: §250\. Household debt: §0\. This car cannot receive another fine for at least 24 Sim hours\.");
            Assert.True(fine.Success, output);
            Assert.True(float.Parse(fine.Groups[1].Value, CultureInfo.InvariantCulture) <= 30f);
            Assert.Contains("SHOW Drive: funds §4750, unpaid bills §0", output);
        }

        [Fact]
        public void AFineTheFundsCannotCoverIsKeptAsDebtAndCollectedAsFundsRise()
        {
            // From §100, the fine takes §100 and leaves §150 of debt; funds of §60 then pay §60,
            // leaving §90, and funds of §500 pay the last §90, leaving §410.
            string output = Scenario.Run(FarTown(100) + DriveFar + "show Drive\nfunds Drive 60\nwait 1\nfunds Drive 500\nwait 1\nshow Drive\n");
            Assert.Matches(FineDialog + @"Fines paid now: §100\. Household debt: §150\.", output);
            Assert.Contains("SHOW Drive: funds §0, unpaid bills §0", output);
            Assert.Contains("DIALOG: Drive Life — Dirty Car Fines | Paying outstanding dirty car fines. Paid: §60. Remaining debt: §90.", output);
            Assert.Contains("DIALOG: Drive Life — Dirty Car Fines | Paying outstanding dirty car fines. Paid: §90. Remaining debt: §0.", output);
            Assert.Contains("SHOW Drive: funds §410, unpaid bills §0", output);
        }

        [Fact]
        public void ATaxiRideChargesTheFareOrBillsItWhenFundsAreShort()
        {
            string output = Scenario.Run(FarTown(300) + "taxi \"Ann Drive\" Cab\nshow Drive\ntaxi \"Ann Drive\" Cab2\nshow Drive\n");
            // §300 - §250 leaves §50 after the first ride; that is less than the second fare, so
            // the second fare goes to unpaid bills and funds stay at §50.
            Assert.Contains("NOTICE: Drive Life: taxi fare — §250.\nSHOW Drive: funds §50, unpaid bills §0", Seen(output));
            Assert.Contains("NOTICE: Drive Life: §250 for the taxi has been added to unpaid bills (insufficient funds).\nSHOW Drive: funds §50, unpaid bills §250", Seen(output));
        }

        [Fact]
        public void AFineIsDueAtOrBelowThirtyAndRepeatsAfterAFullDay()
        {
            // The fine is due at or below 30% cleanliness.
            const long day = 86400;
            VehicleState state = new VehicleState();
            state.Cleanliness = 30.01f;
            Assert.False(DriveLifeController.DirtyCarFineIsDue(state, 1000, day));
            state.Cleanliness = 30f;
            Assert.True(DriveLifeController.DirtyCarFineIsDue(state, 1000, day));
            state.DirtyFineIssued = true;
            state.LastDirtyFineTick = 1000;
            // Once a fine is issued, another is due only when the whole day has passed since
            // LastDirtyFineTick, that is from tick 1000 + day, and not at a tick before the last
            // fine.
            Assert.False(DriveLifeController.DirtyCarFineIsDue(state, 1000 + day - 1, day));
            Assert.True(DriveLifeController.DirtyCarFineIsDue(state, 1000 + day, day));
            Assert.False(DriveLifeController.DirtyCarFineIsDue(state, 999, day));
        }

        [Fact]
        public void ARepeatTaxiEventWithinThreeSecondsIsFreeAndOnlyTheActiveHouseholdPays()
        {
            // The Other household is not the active one, so Bob's ride leaves its §1000 untouched.
            string output = Scenario.Run(FarTown(750) + "lot \"Elm Home\" 100 0 residential\nhousehold Other 1000 \"Elm Home\"\n" +
                "sim \"Bob Other\" Other \"Elm Home\" male\ntaxi \"Bob Other\" Cab\nshow Other\n" +
                "taxi \"Ann Drive\" Cab\ntaxi \"Ann Drive\" Cab2\nshow Drive\nwait 0.034\ntaxi \"Ann Drive\" Cab\nshow Drive\nwait 0.017\ntaxi \"Ann Drive\" Cab\nshow Drive\n");
            // A wait of 0.034 minutes is about 2.04 seconds, and a further 0.017 brings the total
            // to about 3.06, past the three-second window.
            Assert.Contains("SHOW Other: funds §1000, unpaid bills §0", output);
            // Two taxis at once are two fares; the same taxi again after 2 seconds is free; after 3 it is
            // a new fare, paid from funds that are exactly the fare.
            Assert.Contains("SHOW Drive: funds §250, unpaid bills §0\nSHOW Drive: funds §250, unpaid bills §0\nNOTICE: Drive Life: taxi fare — §250.\nSHOW Drive: funds §0, unpaid bills §0", Seen(output));
        }
    }
}
