/*
 * Runs scripted town scenarios through Scenario.Run and checks the printed output for the customer
 * side of the auto center. A trip parks the car on the space of its role, the car moves between
 * spaces, the customer pays at the pump, the jets or the founder, and each paid job runs for its
 * time. Most tests build their world with Center, which founds the center, can hire Cal and
 * assigns three roles. They then append Trip and Pay snippets whose waits let each step finish
 * before the next command. Menus returns each printed menu for one sim and target in the order
 * printed.
 */
using Xunit;

using static DriveLife.Tests.Scenario;

namespace DriveLife.Tests
{
    /// <summary>Customer services at the auto center: the trips, moving between spaces, paying and each paid service to its end.</summary>
    public class ServicesTests
    {
        /// <summary>
        /// Ann's Sedan at home, 2000 units from the plaza (the drive there leaves fuel 13% (12.7...), condition 56% (56.36...), cleanliness 96%);
        /// on the plaza four spaces (P1 refueling, P2 car wash, P3 repairs, P4 unassigned), a fuel pump and car wash jets,
        /// and the founder Fay of another household. MECHANIC adds Cal of a third household as permanent mechanic.
        /// </summary>
        private static string Center(int funds, string founderLot, bool mechanic)
        {
            // Builds the script one command per line: three roles are assigned after the optional
            // mechanic line, and P4 is left without one, so a plain drive to the center has a
            // space to park on.
            return "lot \"Maple Home\" 0 0 residential\nlot \"Oak Plaza\" 2000 0 community\nlot \"Far Park\" 30000 0 community\n" +
                "household Drive " + funds + " \"Maple Home\"\nsim \"Ann Drive\" Drive \"Maple Home\" female\ncar Sedan Drive \"Maple Home\" 10 20\n" +
                "object computer \"Plaza PC\" \"Oak Plaza\"\nobject parking P1 \"Oak Plaza\" 5 5\nobject parking P2 \"Oak Plaza\" 10 5\n" +
                "object parking P3 \"Oak Plaza\" 15 5\nobject parking P4 \"Oak Plaza\" 20 5\nobject pump Pump \"Oak Plaza\" 5 7\nobject wash Jets \"Oak Plaza\" 10 6\n" +
                "household Other 3000\nsim \"Fay Other\" Other \"" + founderLot + "\" female\nhousehold Crew 0\nsim \"Cal Crew\" Crew \"Oak Plaza\" male\n" +
                "active Drive\nload\nclick \"Fay Other\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\n" +
                (mechanic ? "click \"Fay Other\" \"Cal Crew\" \"Assign as Mechanic\"\n" : "") +
                "click \"Ann Drive\" P1 \"Assign: Refueling\"\nclick \"Ann Drive\" P2 \"Assign: Car Wash\"\nclick \"Ann Drive\" P3 \"Assign: Repairs\"\n";
        }

        /// <summary>
        /// The default world: §10000 for Ann's household, Fay founding while standing on the plaza,
        /// and Cal hired, so a paid job can start without further setup.
        /// </summary>
        private static string Center() { return Center(10000, "Oak Plaza", true); }

        /// <summary>
        /// Starts a trip from the car's menu item for the given service and waits 75 minutes, so
        /// the 2000-unit drive has ended before the next command inspects the spaces.
        /// </summary>
        private static string Trip(string service) { return "click \"Ann Drive\" Sedan \"" + service + "\"\nwait 75\n"; }

        /// <summary>
        /// Clicks a payment item on a target (the pump, the jets or the founder) and waits 10
        /// minutes, so the dialog and the money movement are printed before the next check.
        /// </summary>
        private static string Pay(string at, string service) { return "click \"Ann Drive\" \"" + at + "\" \"" + service + "\"\nwait 10\n"; }

        [Fact]
        public void EachTripParksTheCarOnTheSpaceOfItsRoleAndTheCustomerStays()
        {
            // Every click after the first is on a car already at the center: Drive to Auto Center
            // moves it to P4, the space with no role, and the wash and repair items then move it
            // on to P2 and P3.
            string output = Scenario.Run(Center() + Trip("Refuel Car") + "show P1\nlook \"Oak Plaza\"\n" +
                "click \"Ann Drive\" Sedan \"Drive to Auto Center\"\nwait 5\nshow P4\nclick \"Ann Drive\" Sedan \"Wash Car\"\nwait 5\nshow P2\n" +
                "click \"Ann Drive\" Sedan \"Repair Car\"\nwait 5\nshow P3\nshow P4\n");
            Assert.Contains("SHOW P1: P1 (parked: Sedan)", output);
            // The customer is still listed among the plaza's sims after the trip rather than being
            // sent home.
            Assert.Contains("LOOK Oak Plaza: sims Ann Drive, Fay Other, Cal Crew; objects Sedan,", output);
            Assert.Contains("SHOW P4: P4 (parked: Sedan)", output);
            Assert.Contains("SHOW P2: P2 (parked: Sedan)", output);
            // P4 reads free again once the car has moved on to P3, so leaving a space releases it.
            Assert.Contains("SHOW P3: P3 (parked: Sedan)\nSHOW P4: P4 (free)", Seen(output));
        }

        [Fact]
        public void TripsAreRefusedWithoutCenterOrRoleSpaceOnAnOccupiedSpaceAndAtTheReserve()
        {
            // Four refusals in one run, each reached once the previous cause is removed: no center
            // yet, then a center with no refueling space, then P1 assigned while Fay's Van stands
            // on it at 5 5, and last a visit to Far Park at 9000 units that leaves the Sedan at 2%
            // fuel.
            string output = Seen(Scenario.Run("lot \"Maple Home\" 0 0 residential\nlot \"Oak Plaza\" 2000 0 community\nlot \"Far Park\" 9000 0 community\n" +
                "household Drive 5000 \"Maple Home\"\nsim \"Ann Drive\" Drive \"Maple Home\" female\ncar Sedan Drive \"Maple Home\" 10 20\n" +
                "object computer \"Plaza PC\" \"Oak Plaza\"\nobject parking P1 \"Oak Plaza\" 5 5\nobject parking P2 \"Oak Plaza\" 10 5\nhousehold Other 3000\nsim \"Fay Other\" Other \"Oak Plaza\" female\n" +
                "car Van Other \"Oak Plaza\" 5 5\nactive Drive\nload\nclick \"Ann Drive\" Sedan \"Refuel Car\"\nwait 1\n" +
                "click \"Fay Other\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\nclick \"Ann Drive\" Sedan \"Refuel Car\"\nwait 1\n" +
                "click \"Ann Drive\" P1 \"Assign: Refueling\"\nclick \"Ann Drive\" Sedan \"Refuel Car\"\nwait 1\n" +
                "visit \"Ann Drive\" \"Far Park\"\nwait 200\nclick \"Ann Drive\" Sedan \"Drive to Auto Center\"\nwait 1\nshow Sedan\n"));
            Assert.Contains("CLICK: Ann Drive -> Refuel Car\nNOTICE: Drive Life: found an auto center first.", output);
            Assert.Contains("CLICK: Ann Drive -> Refuel Car\nNOTICE: Drive Life: assign a parking space for «Refueling».", output);
            Assert.Contains("CLICK: Ann Drive -> Refuel Car\nNOTICE: Drive Life: the space «Refueling» is occupied.", output);
            Assert.Contains("NOTICE: Drive Life: not enough fuel or the car needs repairs before traveling.\nSHOW Sedan: Owner: Ann Drive Fuel: 2% Condition: 2%", output);
        }

        [Fact]
        public void TheCarMovesBetweenSpacesButNotWhileAPaymentOrServiceIsUnderWay()
        {
            // The car first moves from P1 to P2 through its own menu. The wash is then paid, and
            // the Sedan's menu is printed one minute after payment and again ten minutes later,
            // while the wash runs, before a move to the repair garage is tried.
            string output = Scenario.Run(Center() + Trip("Refuel Car") + "click \"Ann Drive\" Sedan \"Park at Car Wash\"\nshow P1\nshow P2\n" +
                "click \"Ann Drive\" Jets \"Pay for Car Wash\"\nwait 1\nmenu \"Ann Drive\" Sedan\nwait 10\nmenu \"Ann Drive\" Sedan\n" +
                "click \"Ann Drive\" Sedan \"Park in Repair Garage\"\n");
            Assert.Contains("SHOW P1: P1 (free)\nSHOW P2: P2 (parked: Sedan)", Seen(output));
            // menus[0] and menus[1] are those two prints; neither may offer any Park item, and the
            // direct click is answered with CANNOT.
            string[] menus = Menus(output, "Ann Drive -> Sedan");
            Assert.DoesNotContain("Park", menus[0]);
            Assert.DoesNotContain("Park", menus[1]);
            Assert.Contains("CANNOT: Park in Repair Garage", output);
        }

        [Fact]
        public void PayingAtThePumpMovesThePriceFromTheCustomerToTheFounder()
        {
            // Worked prices: with 12.7...% fuel the refuel costs §437, so Ann's §10000 becomes
            // §9563 and Fay's household's §3000 becomes §3437; the whole price goes to the
            // founder's household.
            string output = Seen(Scenario.Run(Center() + Trip("Refuel Car") + "show Sedan\nmenu \"Ann Drive\" Pump\n" + Pay("Pump", "Pay for Refueling") +
                "show Drive\nshow Other\n"));
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 13%", output);
            // The pump offers payment under the Auto Center submenu while the Sedan stands on the
            // refueling space.
            Assert.Contains("MENU Ann Drive -> Pump:\n  Auto Center... / Pay for Refueling\n", output);
            // ceil((100 - 12.7...) x 5), the fuel shown as 13%
            Assert.Contains("DIALOG: Drive Life — Auto Center | Thank you for your payment! Refueling: §437. The car will be refueled within 15 Sim minutes.", output);
            Assert.Contains("SHOW Drive: funds §9563, unpaid bills §0", output);
            Assert.Contains("SHOW Other: funds §3437, unpaid bills §0", output);
        }

        [Fact]
        public void PricesOfRepairAndOfPaintBookedAfterIt()
        {
            // The repair is paid to the founder. The answer 4 is queued before the painting click,
            // so the colour picker that this click opens takes the fourth entry, Blue.
            string output = Seen(Scenario.Run(Center() + Trip("Repair Car") + Pay("Fay Other", "Pay for Repairs") + "menu \"Ann Drive\" \"Fay Other\"\n" +
                "answer 4\n" + Pay("Fay Other", "Pay for Painting After Repairs (§3500)") + "show Drive\n"));
            // ceil((100 - 56.36...) x 35), the condition shown as 56%; the paint is booked behind the repair.
            Assert.Contains("Thank you for your payment! Repairs: §1528. Repairs take 4 Sim hours.", output);
            Assert.Contains("  Auto Center... / Pay for Painting After Repairs (§3500)\n", output);
            Assert.Contains("PICKER: Choose a color — painting §3500 | 1=Red; 2=Black; 3=White; 4=Blue;", output);
            Assert.Contains("Thank you for your payment! Painting: §3500. Painting will begin after repairs and take 3 Sim hours.", output);
            // Both prices come out of the customer's funds: 10000 - 1528 - 3500 = §4972.
            Assert.Contains("SHOW Drive: funds §4972, unpaid bills §0", output);
        }

        [Fact]
        public void PaymentIsRefusedOffTheSpaceWithAFullTankWithTheFounderAwayAndWithoutMoney()
        {
            // Fay founds the center but stands on Far Park. Ann's plain drive parks on P4, where
            // the pump prints no menu items; she then parks at the pump and tries to pay Fay, who
            // is not on the lot.
            string far = Seen(Scenario.Run(Center(10000, "Far Park", true) + Trip("Drive to Auto Center") + "menu \"Ann Drive\" Pump\n" +
                "click \"Ann Drive\" Sedan \"Park at Fuel Pump\"\n" + Pay("Fay Other", "Pay for Refueling")));
            Assert.Contains("MENU Ann Drive -> Pump:\nCLICK", far);
            Assert.Contains("CLICK: Ann Drive -> Pay for Refueling\nNOTICE: Drive Life: the administrator is unavailable.", far);
            // Ann's household starts with §300, short of the §437 price. The funds command brings
            // it to §500 (the final §63 is 500 - 437), so the second payment succeeds, and after
            // 20 more minutes of refueling the third try meets a full tank.
            string output = Seen(Scenario.Run(Center(300, "Oak Plaza", true) + Trip("Refuel Car") + Pay("Pump", "Pay for Refueling") +
                "funds Drive 200\n" + Pay("Pump", "Pay for Refueling") + "wait 20\n" + Pay("Pump", "Pay for Refueling") + "show Drive\n"));
            Assert.Contains("NOTICE: Drive Life: insufficient funds. Required: §437.", output);
            Assert.Contains("NOTICE: Drive Life: the fuel tank is already 100% full.", output);
            Assert.Contains("SHOW Drive: funds §63, unpaid bills §0", output);
        }

        [Fact]
        public void RefuelAndWashRunTheirTimeWithTheJetsThenTravelComesBack()
        {
            // Ten minutes after the click the tank reads part-filled and twenty minutes after it
            // reads 100%; the car then moves to P2 and the wash is paid at the jets.
            string output = Seen(Scenario.Run(Center() + Trip("Refuel Car") + Pay("Pump", "Pay for Refueling") + "show Sedan\nwait 10\nshow Sedan\n" +
                "click \"Ann Drive\" Sedan \"Park at Car Wash\"\n" + Pay("Jets", "Pay for Car Wash") + "show Jets\nmenu \"Ann Drive\" Sedan\nwait 80\nshow Sedan\n" +
                "wait 80\nshow Jets\nwait 20\nshow Sedan\nshow Jets\nmenu \"Ann Drive\" Sedan\n"));
            Assert.Matches("SHOW Sedan: Owner: Ann Drive Fuel: [2-9][0-9]%", output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 100% Condition: 56% Cleanliness: 96%", output);
            Assert.Contains("Car wash: §400. The car wash takes 3 Sim hours.", output);
            // While the jets run the Sedan's menu prints no items, and ninety minutes after
            // payment cleanliness has climbed from 96% to 98%.
            Assert.Contains("SHOW Jets: Jets (running)\nMENU Ann Drive -> Sedan:\nSHOW Sedan: Owner: Ann Drive Fuel: 100% Condition: 56% Cleanliness: 98%", output);
            // At 170 minutes the jets still run; at 190 minutes, past the three hours, cleanliness
            // is 100%, the jets are off and the colour is unchanged.
            Assert.Contains("SHOW Jets: Jets (running)\nSHOW Sedan: Owner: Ann Drive Fuel: 100% Condition: 56% Cleanliness: 100%", output);
            Assert.Contains("Cleanliness: 100% Colour: 0.50,0.50,0.52,1.000\nSHOW Jets: Jets (off)", output);
            // The second Sedan menu, printed after the wash, offers a drive again.
            Assert.Contains("  Go for a Drive\n", Menus(output, "Ann Drive -> Sedan")[1]);
            // A car that reached the far center at its fuel reserve keeps its greyed travel items after the wash.
            string reserve = Scenario.Run(Center().Replace("\"Oak Plaza\" 2000 0", "\"Oak Plaza\" 2280 0") +
                "click \"Ann Drive\" Sedan \"Wash Car\"\nwait 120\n" + Pay("Jets", "Pay for Car Wash") + "wait 190\nmenu \"Ann Drive\" Sedan\n");
            // Moving the plaza to 2280 units makes the drive end on the 2% reserve. The 120-minute
            // wait covers the longer drive and the 190-minute wait covers the wash, so the last
            // printed menu is the one after the wash.
            string[] afterWash = Menus(reserve, "Ann Drive -> Sedan");
            Assert.Contains("  (greyed) Visit Community Lot -- Only 2% emergency fuel remains.", afterWash[afterWash.Length - 1]);
        }

        [Fact]
        public void TheMechanicRepairsAndThenPaintsTheColourPaidAfterRepairs()
        {
            // Cal is not hired at first, so the paid repair and paint sit for 300 minutes. Once
            // hired he takes up the repair within five minutes, and the cancel stops him. Later,
            // condition reaches 100% after 240 more minutes (the four-hour repair) and the new
            // colour shows after 200 more (the three-hour paint).
            string output = Seen(Scenario.Run(Center(10000, "Oak Plaza", false) + Trip("Repair Car") + Pay("Fay Other", "Pay for Repairs") +
                "answer 4\n" + Pay("Fay Other", "Pay for Painting After Repairs (§3500)") + "wait 300\nshow Sedan\n" +
                "click \"Fay Other\" \"Cal Crew\" \"Assign as Mechanic\"\nwait 5\ncancel \"Cal Crew\"\nwait 0.1\ninspect \"Cal Crew\"\nwait 240\nshow Sedan\nwait 200\nshow Sedan\n"));
            // Without a mechanic nothing moves; the paint follows the repair and brings the chosen blue.
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 13% Condition: 56% Cleanliness: 96% Colour: 0.50,0.50,0.52,1.000", output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 13% Condition: 100% Cleanliness: 96% Colour: 0.50,0.50,0.52,1.000", output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 13% Condition: 100% Cleanliness: 96% Colour: 0.08,0.18,0.83,1.000", output);
            // The player's cancel ends the mechanic's work at once; his duty takes it up again later.
            Assert.Contains("CANCEL: Cal Crew -> Repair Customer's Car\nINSPECT Cal Crew: on Oak Plaza; doing nothing;", output);
        }

        [Fact]
        public void PaintingAsksForAColourKeepsTheCustomerOnTheLotAndPutsTheColourOn()
        {
            // Paint trip: the first picker is cancelled, so nothing is charged; the second picks
            // Red and charges §3500. After Cal's work is cancelled, Ann's visit home leaves her on
            // the plaza while the paint is pending. After 170 more minutes the colour has changed,
            // and the next visit home takes her off the lot.
            string output = Seen(Scenario.Run(Center() + Trip("Paint Car") + "answer cancel\n" + Pay("Fay Other", "Pay for Car Painting (§3500)") +
                "show Drive\nanswer Red\n" + Pay("Fay Other", "Pay for Car Painting (§3500)") + "show Drive\ncancel \"Cal Crew\"\nwait 0.1\ninspect \"Cal Crew\"\nvisit \"Ann Drive\" \"Maple Home\"\nwait 30\n" +
                "look \"Oak Plaza\"\nshow Sedan\nwait 170\nshow Sedan\nvisit \"Ann Drive\" \"Maple Home\"\nwait 30\nlook \"Oak Plaza\"\n"));
            Assert.Contains("-> cancel\nSHOW Drive: funds §10000", output);
            Assert.Contains("-> Red\nBALLOON", output);
            Assert.Contains("SHOW Drive: funds §6500", output);
            Assert.Contains("CANCEL: Cal Crew -> Paint Customer's Car\nINSPECT Cal Crew: on Oak Plaza; doing nothing;", output);
            Assert.Contains("LOOK Oak Plaza: sims Ann Drive, Fay Other, Cal Crew;", output);
            Assert.Contains("Cleanliness: 96% Colour: 0.50,0.50,0.52,1.000", output);
            Assert.Contains("Cleanliness: 96% Colour: 0.88,0.08,0.05,1.000", output);
            Assert.Contains("LOOK Oak Plaza: sims Fay Other, Cal Crew;", output);
        }
    }
}
