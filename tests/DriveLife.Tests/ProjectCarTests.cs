using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

using static DriveLife.Tests.Scenario;

namespace DriveLife.Tests
{
    /// <summary>The Fixer Upper project car: the mechanics' work on it, its sale to a townie and the bay's refill.</summary>
    public class ProjectCarTests
    {
        /// <summary>The town with the project car on the plaza, Bob of Ann's household there, and the Other household:
        /// Eve at home on Pine Home with her car, Cal on the plaza.</summary>
        private const string Center = Scenario.Town +
            "object projectcar Project \"Oak Plaza\" 20 20\nsim \"Bob Drive\" Drive \"Oak Plaza\" male\n" +
            "lot \"Pine Home\" 0 100 residential\nhousehold Other 3000 \"Pine Home\"\n" +
            "sim \"Eve Other\" Other \"Pine Home\" female\ncar Coupe Other \"Pine Home\" 10 20\nsim \"Cal Other\" Other \"Oak Plaza\" male\n";
        private const string Master = "click \"Ann Drive\" \"Cal Other\" \"Assign as Mechanic\"\n";
        private const string Hire = "click \"Bob Drive\" \"Ann Drive\" \"Apply for a Mechanic Job\"\n";
        private const int kStep = 5;


        private static List<string> Looks(string output, string lot)
        {
            List<string> looks = new List<string>();
            foreach (Match m in Regex.Matches(Lf(output), "^LOOK " + Regex.Escape(lot) + ": (.*)$", RegexOptions.Multiline)) looks.Add(m.Groups[1].Value);
            return looks;
        }

        private static int Progress(string look)
        {
            return int.Parse(Regex.Match(look, @"Project \((\d+)% repaired\)").Groups[1].Value);
        }

        /// <summary>Game minutes pass in steps; after each the plaza and Pine Home are looked at.</summary>
        private static string Watch(int minutes)
        {
            StringBuilder lines = new StringBuilder();
            for (int m = 0; m < minutes; m += kStep) lines.Append("wait " + kStep + "\nlook \"Oak Plaza\"\nlook \"Pine Home\"\n");
            return lines.ToString();
        }

        /// <summary>The index of the first look from start on that matches.</summary>
        private static int First(List<string> looks, int start, Predicate<string> match)
        {
            for (int i = start; i < looks.Count; i++) if (match(looks[i])) return i;
            return -1;
        }

        [Fact]
        public void PlayerMechanicWorksTheCarThroughTheEmployeeItems()
        {
            string output = Scenario.Run(Center + "load\nmenu \"Bob Drive\" Project\n" + Found + Hire + "menu \"Bob Drive\" Project\nmenu \"Ann Drive\" Project\n" +
                "click \"Bob Drive\" Project \"Work on Car Body\"\nmenu \"Bob Drive\" Project\nwait 60\nlook \"Oak Plaza\"\n");
            string[] bob = Menus(output, "Bob Drive -> Project");
            // The car's own work items, until the center takes them over for its mechanic.
            Assert.Contains("  WorkOnBody\n", bob[0]);
            Assert.Equal("  RevEngine\n  Work on Car Engine\n  Work on Car Body\n", bob[1]);
            Assert.Equal("  RevEngine\n", Menus(output, "Ann Drive -> Project")[0]);
            Assert.Contains("  (greyed) Work on Car Body -- This job is already in your queue.", bob[2]);
            // An hour of body work alone: 3600 of the car's 16384 seconds of work.
            int progress = Progress(Looks(output, "Oak Plaza")[0]);
            Assert.InRange(progress, 18, 22);
        }

        [Fact]
        public void PermanentMechanicWorksEngineThenBodyAndWaxesTheRestoredCar()
        {
            string output = Scenario.Run(Center + "load\n" + Found + Master + Hire + "wait 30\nmenu \"Bob Drive\" Project\n" + Status +
                "wait 60\nmenu \"Bob Drive\" Project\nwait 220\nlook \"Oak Plaza\"\n");
            string[] bob = Menus(output, "Bob Drive -> Project");
            Assert.Contains("(greyed) Work on Car Engine -- Another mechanic is already doing this job.", bob[0]);
            Assert.Contains("  Work on Car Body\n", bob[0]);
            Assert.Contains("Mechanic status: repairing the service Fixer Upper Car", output);
            // His next turn is the body, which leaves the engine to the player mechanic.
            Assert.Contains("  Work on Car Engine\n", bob[1]);
            Assert.Contains("(greyed) Work on Car Body -- Another mechanic is already doing this job.", bob[1]);
            Assert.Contains("Project (restored, waxed)", Looks(output, "Oak Plaza")[0]);
        }

        [Fact]
        public void EngineAndBodyAreSharedButNotTheSameJob()
        {
            string output = Scenario.Run(Center + "load\n" + Found + Master + Hire + "wait 5\nclick \"Bob Drive\" Project \"Work on Car Engine\"\n" +
                "click \"Bob Drive\" Project \"Work on Car Body\"\nwait 55\nlook \"Oak Plaza\"\n");
            Assert.Contains("CANNOT: Work on Car Engine -- Another mechanic is already doing this job. Choose another part of the car.", output);
            // Both work at once: twice the progress of one mechanic's hour.
            Assert.InRange(Progress(Looks(output, "Oak Plaza")[0]), 38, 44);
        }

        /// <summary>The permanent mechanic alone restores the car; then it is sold and the bay refilled, watched every five minutes.</summary>
        private static readonly Lazy<string> sSale = new Lazy<string>(delegate ()
        {
            return Scenario.Run(Center + "load\n" + Found + Master + Watch(1400) + Status + "show \"Ann Drive\"\n");
        });

        [Fact]
        public void BuyerFromAnotherHouseholdBuysTheRestoredCar()
        {
            string output = sSale.Value;
            List<string> plaza = Looks(output, "Oak Plaza"), home = Looks(output, "Pine Home");
            int sold = First(plaza, First(plaza, 0, l => l.Contains("Project (restored")), l => !l.Contains("Project"));
            Assert.True(sold > 0, "the restored car was not sold");
            // Eve drove over for it and went home again.
            Assert.True(home.FindIndex(l => !l.Contains("Eve Other")) >= 0, "the buyer never left home");
            Assert.Contains("Eve Other", home[home.Count - 1]);
            Assert.Contains("SHOW Ann Drive: funds §40000", output);
            Assert.Matches("Sales: last sale: §35000 to founder [0-9]+; funds §5000 → §40000", output);
        }

        [Fact]
        public void BayGetsANewBrokenCarAfterTheSale()
        {
            List<string> plaza = Looks(sSale.Value, "Oak Plaza");
            int refill = First(plaza, 0, l => l.Contains("FixerCar ("));
            Assert.True(refill > 0, "no new project car");
            Assert.DoesNotContain("Project", plaza[refill]);
            // The permanent mechanic takes up the new car too.
            Assert.True(Regex.IsMatch(plaza[plaza.Count - 1], @"FixerCar \([1-9]\d*% repaired\)"), plaza[plaza.Count - 1]);
        }

        [Fact]
        public void SaleComesThreeToFourHoursAfterTheRepairAndTheRefillTwelveHoursAfterTheSale()
        {
            List<string> plaza = Looks(sSale.Value, "Oak Plaza");
            int restored = First(plaza, 0, l => l.Contains("Project (restored"));
            int sold = First(plaza, restored, l => !l.Contains("Project"));
            int refill = First(plaza, sold, l => l.Contains("FixerCar ("));
            // Seen restored within a step of the repair; the buyer needs a few minutes to drive in.
            Assert.InRange((sold - restored) * kStep, 180 - kStep, 240 + 3 * kStep);
            Assert.InRange((refill - sold) * kStep, 720 - kStep, 720 + 2 * kStep);
        }

        [Fact]
        public void NoSaleWithoutAnAdultOfAnotherHouseholdWithAHome()
        {
            // A teen, a sim of no home and one of the player's household are no buyers.
            string output = Scenario.Run(Scenario.Town + "object projectcar Project \"Oak Plaza\" 20 20\nlot \"Pine Home\" 0 100 residential\n" +
                "household Other 3000 \"Pine Home\"\nsim \"Tia Other\" Other \"Pine Home\" female Teen\nsim \"Cal Other\" Other \"Oak Plaza\" male\n" +
                "household Road 100\nsim \"Dan Road\" Road \"Pine Home\" male\nsim \"Dee Drive\" Drive \"Maple Home\" female\nload\n" +
                Found + Master + "wait 600\nlook \"Oak Plaza\"\n" + Status);
            Assert.Contains("Project (restored, waxed)", Looks(output, "Oak Plaza")[0]);
            Assert.Contains("Sales: no confirmed sales", output);
        }
    }
}
