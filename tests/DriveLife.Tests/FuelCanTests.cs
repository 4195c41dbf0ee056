/*
 * Runs the mod through Scenario scripts of commands such as click, wait, menu, answer and show,
 * then asserts on lines of the text output. Center sets up a town and founds the auto center. Put,
 * TopUp and Buy append command snippets, and Stack builds the inventory line a stack of cans
 * prints. Each test joins snippets in order, because later commands rely on state left by earlier
 * ones, such as a can already in the inventory or the Sedan parked on the plaza.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace DriveLife.Tests
{
    /// <summary>Fuel cans: bought from the founder, put in the inventory, poured into the sim's own car.</summary>
    public class FuelCanTests
    {
        private const string Can = "ATS3 - Auto Garage - Jerrican";

        /// <summary>Ann founds the center on the plaza (driving the Sedan there); Dee of her household is at home
        /// with two cans lying by the house, one more lies on the plaza, and the plaza has a refueling space.</summary>
        private const string Center = Scenario.Town +
            "sim \"Dee Drive\" Drive \"Maple Home\" male\nsim \"Bob Drive\" Drive \"Maple Home\" male\n" +
            "object fuelcan Can1 \"Oak Plaza\" 20 20\nobject fuelcan Can3 \"Maple Home\" 22 20\nobject fuelcan Can4 \"Maple Home\" 24 20\n" +
            "object parking P1 \"Oak Plaza\" 5 5\nhousehold Other 3000\nsim \"Cal Other\" Other \"Maple Home\" male\nload\n" +
            "click \"Ann Drive\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\nwait 30\n";

        /// <summary>
        /// Five minutes of waiting lets the sim walk to the can and pick it up before the next
        /// command runs.
        /// </summary>
        private static string Put(string sim, string can) { return "click \"" + sim + "\" " + can + " \"Put in Inventory\"\nwait 5\n"; }
        private const string TopUp = "click \"Dee Drive\" Sedan \"Top Up Fuel\"\nwait 20\n";
        /// <summary>The player switches to the Other household, whose Cal buys a can from Ann.</summary>
        private const string Buy = "click \"Cal Other\" \"Ann Drive\" \"Buy Fuel (§150)\"\nwait 30\nshow \"Cal Other\"\n";

        /// <summary>
        /// Builds the printed form of a stack, for example Stack("200", 2) gives the quoted name
        /// with "(200%, 2 items)" followed by x2; the percent is the sum over all cans in the
        /// stack.
        /// </summary>
        private static string Stack(string percent, int count) { return "\"" + Can + " (" + percent + "%, " + count + " items)\" x" + count; }

        [Fact]
        public void BuyingACanMovesThePriceToTheFounderAndPutsAFullCanInTheInventory()
        {
            // The buyer's household becomes the active one, and the queued "answer yes" accepts
            // the dialog that Buy opens.
            string output = Scenario.Run(Center + "active Other\nanswer yes\n" + Buy + "show \"Ann Drive\"\n");
            Assert.Contains("ASK: Buy a full fuel can for §150? The can is 100% full and will appear in this Sim's inventory. -> accept", output);
            Assert.Contains("DIALOG: Drive Life — Auto Center | Thank you for your payment! Fuel can: §150. It is now in the Sim's inventory. Fuel remaining: 100%.", output);
            // 3000 starting funds minus the 150 price leaves 2850.
            Assert.Contains("SHOW Cal Other: funds §2850", output);
            Assert.Contains("SHOW Cal Other: inventory " + Stack("100", 1), output);
            // The founder's 5000 grows by the 150 paid, to 5150.
            Assert.Contains("SHOW Ann Drive: funds §5150", output);
        }

        [Fact]
        public void NothingIsChargedWhenTheBuyerSaysNoOrCannotPay()
        {
            // The first Buy is declined; the funds change then drops 3000 to 100, below the 150
            // price, for the second Buy.
            string output = Scenario.Run(Center + "active Other\nanswer no\n" + Buy + "funds Other -2900\n" + Buy);
            Assert.Contains("ASK: Buy a full fuel can for §150?", output);
            Assert.Contains("-> cancel", output);
            Assert.Contains("SHOW Cal Other: funds §3000", output);
            // With §100 left the purchase stops before the dialog.
            Assert.Contains("NOTICE: Drive Life: insufficient funds. A full fuel can costs §150.", output);
            Assert.Contains("SHOW Cal Other: funds §100", output);
            // Only the declined attempt reaches the question, so exactly one ASK line appears.
            Assert.Single(Regex.Matches(output, "ASK:"));
            // Each Buy ends with a show, and neither attempt added a can, so the empty inventory
            // is printed twice.
            Assert.Equal(2, Regex.Matches(output, "SHOW Cal Other: inventory empty").Count);
        }

        [Fact]
        public void CansOnTheSimsLotGoIntoTheInventoryAsOneStack()
        {
            // Menus are listed for both cans first, so only the can on Dee's own lot offers Put in
            // Inventory.
            string output = Scenario.Run(Center + "menu \"Dee Drive\" Can1\nmenu \"Dee Drive\" Can3\n" + Put("Dee Drive", "Can3") + "show \"Dee Drive\"\n" +
                Put("Dee Drive", "Can4") + "show \"Dee Drive\"\n");
            // Can1 lies on the plaza, not on Dee's lot.
            Assert.Contains("MENU Dee Drive -> Can1:\nMENU Dee Drive -> Can3:\n  Put in Inventory\n", output.Replace("\r", ""));
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("100", 1), output);
            // The second can joins the first stack: 100% plus 100% prints as 200% over 2 items.
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("200", 2), output);
        }

        [Fact]
        public void ACanPickedUpMeanwhileStaysWithTheSimWhoPickedItUp()
        {
            // Bob queues Can3 after Can4; Dee takes Can3 first.
            string output = Scenario.Run(Center + "click \"Bob Drive\" Can4 \"Put in Inventory\"\nclick \"Bob Drive\" Can3 \"Put in Inventory\"\n" +
                Put("Dee Drive", "Can3") + "show \"Dee Drive\"\nshow \"Bob Drive\"\n");
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("100", 1), output);
            Assert.Contains("SHOW Bob Drive: inventory " + Stack("100", 1), output);
        }

        [Fact]
        public void TopUpWalksToTheCarAndPoursFromTheCan()
        {
            // The Sedan stands on the plaza after the founding trip; Dee walks there from home.
            string output = Scenario.Run(Center + "menu \"Dee Drive\" Sedan\n" + Put("Dee Drive", "Can3") + "menu \"Dee Drive\" Sedan\n" + TopUp +
                "show \"Dee Drive\"\nshow Sedan\n");
            // Splitting on the menu header gives the text before any menu at index 0, then the
            // Sedan menu before and after a can is in the inventory.
            string[] menus = Regex.Split(output, "MENU Dee Drive -> Sedan:");
            Assert.DoesNotContain("Top Up Fuel", menus[1]);
            Assert.Contains("  Top Up Fuel", menus[2]);
            Match added = Regex.Match(output, @"NOTICE: Drive Life: added ([\d.]+)%\. Fuel in the car: 100%\.");
            Assert.True(added.Success, output);
            // The amount poured is read from the notice, because the drive to the plaza used a
            // variable share of fuel. For example, added 37.5 leaves "62.5" in the can.
            string left = (100 - double.Parse(added.Groups[1].Value, CultureInfo.InvariantCulture)).ToString("0.##", CultureInfo.InvariantCulture);
            Assert.Contains("SHOW Dee Drive: inventory " + Stack(left, 1), output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 100%", output);
        }

        [Fact]
        public void LeastFullCanIsPouredFirstAndEmptiedCansAreDestroyed()
        {
            // The drive ends at the 2% reserve: the first can keeps 2%. A trip then needs more than that.
            string output = Scenario.Run(Center + Put("Dee Drive", "Can3") + "click \"Dee Drive\" Sedan \"Go for a Drive\"\nwait 120\n" + TopUp +
                "show \"Dee Drive\"\n" + TopUp + Put("Dee Drive", "Can4") + "show \"Dee Drive\"\nvisit \"Dee Drive\" \"Oak Plaza\"\nwait 60\n" + TopUp +
                "show \"Dee Drive\"\nshow Can3\nshow Can4\n");
            Assert.Contains("NOTICE: Drive Life: added 98%. Fuel in the car: 100%.", output);
            // The 120-minute drive drains the tank to the 2% reserve, so topping up pours 98% and
            // leaves 2% in the first can.
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("2", 1), output);
            Assert.Contains("NOTICE: Drive Life: the fuel tank is already 100% full.", output);
            // The second can joins the 2% one: 2 plus 100 gives 102% over 2 items.
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("102", 2), output);
            // The 2% can (Can3) was emptied first and destroyed: it keeps its last name; Can4 holds the rest alone.
            Match last = Regex.Match(output, "SHOW Dee Drive: inventory \"" + Can + @" \((9\d(\.\d+)?)%, 1 items\)"" x1");
            Assert.True(last.Success, output);
            // The destroyed can prints the stack name it carried when it was emptied.
            Assert.Contains("SHOW Can3: " + Can + " (102%, 2 items)", output);
            Assert.Contains("SHOW Can4: " + Can + " (" + last.Groups[1].Value + "%, 1 items)", output);
        }

        [Fact]
        public void TopUpIsRefusedWhileTheCarIsDrivenOrBeingRefueled()
        {
            string driven = Scenario.Run(Center + Put("Bob Drive", "Can3") + "click \"Dee Drive\" Sedan \"Go for a Drive\"\nwait 3\n" +
                "click \"Bob Drive\" Sedan \"Top Up Fuel\"\nwait 1\nshow \"Bob Drive\"\n");
            // Three minutes into the drive the car still has a driver, so the top-up is refused.
            Assert.Contains("NOTICE: Drive Life: stop the car and get out first.", driven);
            // The refused top-up leaves the can untouched at 100%.
            Assert.Contains("SHOW Bob Drive: inventory " + Stack("100", 1), driven);

            string refueled = Scenario.Run(Center + "click \"Ann Drive\" P1 \"Assign: Refueling\"\n" + Put("Dee Drive", "Can3") +
                "click \"Dee Drive\" Sedan \"Refuel Car\"\nwait 30\nclick \"Dee Drive\" \"Ann Drive\" \"Pay for Refueling\"\nwait 10\n" + TopUp + "show \"Dee Drive\"\n");
            // Paying for refueling queues the job, and the pending refuel blocks the top-up that
            // follows.
            Assert.Contains("The car will be refueled within 15 Sim minutes.", refueled);
            Assert.Contains("NOTICE: Drive Life: finish the current payment or refueling first.", refueled);
            Assert.Contains("SHOW Dee Drive: inventory " + Stack("100", 1), refueled);
        }
    }
}
