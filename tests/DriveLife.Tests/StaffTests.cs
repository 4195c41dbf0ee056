using System.Text.RegularExpressions;
using Xunit;

using static DriveLife.Tests.Scenario;

namespace DriveLife.Tests
{
    /// <summary>The auto center's staff at work: protection, the founder at the desk, wages, uniforms and who may be on the lot.</summary>
    public class StaffTests
    {
        /// <summary>
        /// The town with Bob of Ann's household and Cal (an adult) of another on the plaza; Ann founds the center from home,
        /// makes Cal the permanent mechanic, and Bob is hired as the player mechanic. EXTRA comes before the world loads.
        /// </summary>
        private static string Center(string extra)
        {
            return Scenario.Town + "lot \"Pine Home\" 400 0 residential\nsim \"Bob Drive\" Drive \"Oak Plaza\" male\n" +
                "household Other 3000 \"Pine Home\"\nsim \"Cal Other\" Other \"Oak Plaza\" male Adult\n" + extra + "load\n" +
                "click \"Ann Drive\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\nclick \"Ann Drive\" \"Cal Other\" \"Assign as Mechanic\"\n" +
                "click \"Bob Drive\" \"Ann Drive\" \"Apply for a Mechanic Job\"\n";
        }

        private const string Project = "object projectcar Fixer \"Oak Plaza\" 20 20\n";
        private const string BodyWork = "click \"Bob Drive\" Fixer \"Work on Car Body\"\nwait 65\n";

        /// <summary>Each INSPECT line of the sim, in order.</summary>
        private static string[] Inspected(string output, string sim)
        {
            MatchCollection found = Regex.Matches(Seen(output), "^INSPECT " + Regex.Escape(sim) + ": (.*)$", RegexOptions.Multiline);
            string[] lines = new string[found.Count];
            for (int i = 0; i < found.Count; i++) lines[i] = found[i].Groups[1].Value;
            return lines;
        }

        [Fact]
        public void FounderAndMechanicKeepFullNeedsTheirAgeAndLifeAndAreProtectedAgainAfterEachEvent()
        {
            string output = Scenario.Run(Center("") + "wait 60\ninspect \"Ann Drive\"\ninspect \"Cal Other\"\ninspect \"Bob Drive\"\n" +
                "age \"Cal Other\" Elder\ndie \"Cal Other\"\ninspect \"Cal Other\"\nreset \"Cal Other\"\ninspect \"Cal Other\"\nwait 1\ninspect \"Cal Other\"\nautonomy \"Cal Other\"\n" +
                "click \"Ann Drive\" \"Cal Other\" \"Remove Mechanic\"\ninspect \"Cal Other\"\n");
            Assert.EndsWith("YoungAdult, not aging; needs 100 100 100 100 100 100; free will off", Inspected(output, "Ann Drive")[0]);
            string[] cal = Inspected(output, "Cal Other");
            Assert.EndsWith("Adult, not aging; needs 100 100 100 100 100 100; free will off", cal[0]);
            // The player mechanic stays a regular sim: its needs fall and it may go home.
            Assert.EndsWith("YoungAdult; needs 40 40 40 40 40 40; GoHome motive", Inspected(output, "Bob Drive")[0]);
            // The age transition and the death are undone at once.
            Assert.EndsWith("Adult, not aging; needs 100 100 100 100 100 100; free will off", cal[1]);
            // A reset sim comes back with fresh needs and the pull of home; the instantiation event protects it again.
            Assert.EndsWith("needs 100 100 100 100 100 100; free will off", cal[2]);
            Assert.StartsWith("on Oak Plaza;", cal[3]);
            Assert.EndsWith("Adult, not aging; needs 100 100 100 100 100 100; free will off", cal[3]);
            Assert.Contains("AUTONOMY: Cal Other -> nothing", output);
            // Dismissed, the reset mechanic gets its free will back.
            Assert.EndsWith("Adult; needs 100 100 100 100 100 100; GoHome motive", cal[4]);
        }

        [Fact]
        public void DismissalUndoesTheProtectionAndTheUniformAndTheFormerMechanicIsSentHome()
        {
            string output = Scenario.Run(Center("") + "wait 5\nclick \"Ann Drive\" \"Cal Other\" \"Remove Mechanic\"\ninspect \"Cal Other\"\nwait 60\ninspect \"Cal Other\"\n");
            string[] cal = Inspected(output, "Cal Other");
            Assert.Contains("wears Cal hair, Cal top, Cal trousers, Cal shoes; Adult; needs 100 100 100 100 100 100; GoHome motive", cal[0]);
            Assert.Equal("on Pine Home; doing nothing; queued nothing; wears Cal hair, Cal top, Cal trousers, Cal shoes; Adult; needs 90 90 90 90 90 90; GoHome motive", cal[1]);
        }

        [Fact]
        public void FounderOffTheLotIsBroughtBackAndStaysAtTheComputer()
        {
            string output = Scenario.Run(Center("") + "inspect \"Ann Drive\"\nwait 10\ninspect \"Ann Drive\"\nwait 60\nvisit \"Ann Drive\" \"Maple Home\"\nwait 1\ninspect \"Ann Drive\"\n");
            string[] ann = Inspected(output, "Ann Drive");
            Assert.StartsWith("on Maple Home; doing nothing; queued VisitCommunityLot Oak Plaza;", ann[0]);
            Assert.StartsWith("on Oak Plaza; doing BrowseWeb Plaza PC; queued nothing;", ann[1]);
            // Sent home by the player, the founder does not leave: the trip is cancelled and she is back at the desk.
            Assert.StartsWith("on Oak Plaza; doing BrowseWeb Plaza PC; queued nothing;", ann[2]);
        }

        [Fact]
        public void RepairWorkOnTheCenterLotEarnsTwoHundredPerTwoHoursIntoTheWorkersOwnHousehold()
        {
            // Cal repairs the project car on his own; Bob stands by and Ann is at the desk: being there earns nothing.
            string output = Scenario.Run(Center(Project) + "wait 135\nshow Other\nshow Drive\n");
            Assert.Contains("SHOW Other: funds §3200, unpaid bills §0", output);
            Assert.Contains("SHOW Drive: funds §5000, unpaid bills §0", output);
        }

        [Fact]
        public void WagesCountOnlyTheMinutesOfRepairAndPayEachWholeTwoHours()
        {
            string output = Seen(Scenario.Run(Center(Project) + "click \"Ann Drive\" \"Cal Other\" \"Remove Mechanic\"\n" +
                BodyWork + BodyWork + "show Drive\n" + BodyWork + "show Drive\n"));
            // Two hour-long sessions count a minute short each (a session's first minute only starts the count), and the
            // break between them counts nothing: no wage yet. The third session completes the two hours.
            Assert.Contains("SHOW Drive: funds §5000, unpaid bills §0\nCLICK: Bob Drive -> Work on Car Body", output);
            Assert.Contains("NOTICE: Drive Life: repair wages §200.\nSHOW Drive: funds §5200, unpaid bills §0", output);
        }

        [Fact]
        public void MechanicsWearTheRepairmanUniformOverTheirOwnOutfitOnlyOnTheCenterLot()
        {
            string output = Scenario.Run(Center("") + "wait 1\ninspect \"Cal Other\"\ninspect \"Bob Drive\"\ninspect \"Ann Drive\"\n" +
                "visit \"Bob Drive\" \"Maple Home\"\nwait 20\ninspect \"Bob Drive\"\nvisit \"Bob Drive\" \"Oak Plaza\"\nwait 20\ninspect \"Bob Drive\"\n" +
                "click \"Bob Drive\" \"Ann Drive\" \"Quit Job\"\nwait 2\ninspect \"Bob Drive\"\n");
            Assert.Contains("wears Cal hair, repairman shirt, repairman trousers, work boots;", Inspected(output, "Cal Other")[0]);
            // The founder never wears it.
            Assert.Contains("wears Ann hair, Ann top, Ann trousers, Ann shoes;", Inspected(output, "Ann Drive")[0]);
            string[] bob = Inspected(output, "Bob Drive");
            Assert.StartsWith("on Oak Plaza; doing nothing; queued nothing; wears Bob hair, repairman shirt, repairman trousers, work boots;", bob[0]);
            Assert.StartsWith("on Maple Home; doing nothing; queued nothing; wears Bob hair, Bob top, Bob trousers, Bob shoes;", bob[1]);
            Assert.StartsWith("on Oak Plaza; doing nothing; queued nothing; wears Bob hair, repairman shirt", bob[2]);
            Assert.StartsWith("on Oak Plaza; doing nothing; queued nothing; wears Bob hair, Bob top, Bob trousers, Bob shoes;", bob[3]);
        }

        [Fact]
        public void SimsWithoutAccessAreSentHomeFromTheCenterLotAndTheirVisitsThereCancelled()
        {
            string output = Scenario.Run(Center("sim \"Dee Other\" Other \"Oak Plaza\" female\nsim \"Eve Drive\" Drive \"Oak Plaza\" female\n" +
                "sim \"Fay Other\" Other \"Pine Home\" female\n") + "wait 2\nvisit \"Fay Other\" \"Oak Plaza\"\nwait 60\n" +
                "inspect \"Dee Other\"\ninspect \"Eve Drive\"\ninspect \"Fay Other\"\ninspect \"Cal Other\"\n");
            // Dee, of another household and without a role, is sent home; Fay's visit is stopped on the way.
            Assert.StartsWith("on Pine Home; doing nothing; queued nothing;", Inspected(output, "Dee Other")[0]);
            Assert.StartsWith("on no lot; doing nothing; queued nothing;", Inspected(output, "Fay Other")[0]);
            // A sim of the player's household and the staff stay.
            Assert.StartsWith("on Oak Plaza;", Inspected(output, "Eve Drive")[0]);
            Assert.StartsWith("on Oak Plaza;", Inspected(output, "Cal Other")[0]);
        }

        [Fact]
        public void ACustomerWhoJustArrivedIsNotSentHomeByItsOwnFreeWillFor45Minutes()
        {
            string output = Scenario.Run("lot \"Maple Home\" 0 0 residential\nlot \"Oak Plaza\" 2000 0 community\nhousehold Drive 10000 \"Maple Home\"\n" +
                "sim \"Ann Drive\" Drive \"Maple Home\" female\ncar Sedan Drive \"Maple Home\" 10 20\nobject computer \"Plaza PC\" \"Oak Plaza\"\n" +
                "object parking P4 \"Oak Plaza\" 20 5\nhousehold Other 3000\nsim \"Fay Other\" Other \"Oak Plaza\" female\nactive Drive\nload\n" +
                "click \"Fay Other\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\nclick \"Ann Drive\" Sedan \"Drive to Auto Center\"\nwait 75\n" +
                "autonomy \"Ann Drive\"\nwait 10\ninspect \"Ann Drive\"\nwait 40\nautonomy \"Ann Drive\"\nwait 30\ninspect \"Ann Drive\"\n");
            string[] ann = Inspected(output, "Ann Drive");
            // Her free will sends her home both times; only the second, after the guard's 45 minutes, is let go.
            Assert.Equal(2, Regex.Matches(output, "AUTONOMY: Ann Drive -> GoHome Maple Home").Count);
            Assert.StartsWith("on Oak Plaza; doing nothing;", ann[0]);
            Assert.StartsWith("on Maple Home;", ann[1]);
        }
    }
}
