/*
 * Checks DriveLife's driving rules in two ways: scenario tests run a text script through the host
 * program and match lines of its output, and rule tests call DriveLifeController directly on a
 * fresh CarOwnable. The scenarios cover a drive down to the 2% fuel reserve and the trip home, a
 * cancelled drive, speed changes, an everyday trip and the greyed travel items at the reserve. The
 * rule tests set fuel, condition and cleanliness through SetTestValues, then read the reserve
 * checks and the block reason. Because RuleCar sets the static Simulator.ExportFolder, these tests
 * sit in a collection that does not run in parallel.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Sims3.Gameplay.Objects.Vehicles;
using Sims3.SimIFace;
using VelvaLia.DriveLife;
using Xunit;

namespace DriveLife.Tests
{
    /// <summary>The rules below run the mod in this process; they share its state, so nothing runs beside them.</summary>
    [CollectionDefinition("Driving", DisableParallelization = true)]
    public class DrivingCollection { }

    [Collection("Driving")]
    public class DrivingTests : IDisposable
    {
        /// <summary>
        /// Every rule car exports here; Dispose deletes the folder after each test so no export
        /// outlives it.
        /// </summary>
        private static readonly string RuleExports = Path.Combine(Path.GetTempPath(), "drivelife-driving-rules");

        public void Dispose()
        {
            if (Directory.Exists(RuleExports)) Directory.Delete(RuleExports, true);
        }

        /// <summary>
        /// Loads the town, sends Ann on a drive in the Sedan and lets two minutes pass so she is in
        /// the car before the next step.
        /// </summary>
        private const string Drive = "load\nclick \"Ann Drive\" Sedan \"Go for a Drive\"\nwait 2\n";
        private const string ShowSedan = "show Sedan\n";

        private static string Speed(int level, int percent)
        {
            // Builds the menu item text exactly as the mod shows it, for example Speed(3, 50)
            // gives "Switch to Speed 3 (50%)"; any other text would not match the click.
            return "click \"Ann Drive\" Sedan \"Switch to Speed " + level + " (" + percent + "%)\"\n";
        }

        /// <summary>The fuel of each "SHOW Sedan" line, in order.</summary>
        private static int[] Fuel(string output)
        {
            // Only whole-number fuel values are captured, one for each SHOW line in output order,
            // so index 0 is the first show in the script.
            MatchCollection found = Regex.Matches(output, "SHOW Sedan: Owner: Ann Drive Fuel: ([0-9]+)%");
            int[] fuel = new int[found.Count];
            for (int i = 0; i < found.Count; i++) fuel[i] = int.Parse(found[i].Groups[1].Value);
            return fuel;
        }

        [Fact]
        public void ADriveRunsToTheFuelReserveThenTheCarComesHomeAndParks()
        {
            string output = Scenario.Run(Scenario.Town + Drive + Speed(3, 50) + "wait 5\n" + ShowSedan + "wait 80\n" + ShowSedan +
                "show \"Home Spot\"\nmenu \"Ann Drive\" Sedan\n");
            // Getting in takes 45 of the first 2 minutes, so about 60 units go at speed 2, all the rest at speed 3 (1.75 x).
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 74% Condition: 87% Cleanliness: 99%", output);
            // The trip home starts at 2%, the same floor that GetFuel reaches in the rule test
            // below.
            Assert.Contains("NOTICE: DriveLife: only 2% fuel remains. The car is returning home.", output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 2% Condition: 3% Cleanliness: 90%", output);
            Assert.Contains("SHOW Home Spot: Home Spot (parked: Sedan)", output);
            // Reaching the reserve greys the drive item on the Sedan and gives the reason for it.
            Assert.Contains("  (greyed) Go for a Drive -- Only 2% emergency fuel remains. Refuel the car first.", output);
        }

        [Fact]
        public void ACancelledDriveGoesHomeChargedOnceAndWithoutParkingTheCarGoesToTheFamilyInventory()
        {
            // Ten minutes at speed 1 before the cancel and ten on the way home wear the car alike: the
            // ride charges its way home, the everyday sampler does not charge it again.
            string town = Scenario.Town.Replace("object parking \"Home Spot\" \"Maple Home\" 10 24\n", "");
            string output = Scenario.Run(town + Drive + Speed(1, 10) + "wait 10\n" + ShowSedan + "wait 10\n" + ShowSedan +
                "cancel \"Ann Drive\"\nwait 1\n" + ShowSedan + "wait 10\n" + ShowSedan + "wait 120\nshow Drive\nlook \"Maple Home\"\n");
            Assert.Contains("CANCEL: Ann Drive -> Go for a Drive", output);
            int[] fuel = Fuel(output);
            // fuel[0]-fuel[1] is the ten minutes of driving before the cancel, and fuel[2]-fuel[3]
            // is the ten minutes on the way home; equal ranges show that the ride home was charged
            // only once.
            Assert.InRange(fuel[0] - fuel[1], 6, 8);
            Assert.InRange(fuel[2] - fuel[3], 6, 8);
            Assert.Contains("SHOW Drive: family inventory Sedan", output);
            // From the LOOK of Maple Home onward nothing may name the Sedan, so the car is not
            // parked on the lot.
            Assert.DoesNotContain("Sedan", output.Substring(output.IndexOf("LOOK Maple Home")));
        }

        [Fact]
        public void TheSpeedItemsMarkTheLevelAndTheCarDrivesAndWearsAtIt()
        {
            string output = Scenario.Run(Scenario.Town + Drive + "menu \"Ann Drive\" Sedan\n" + Speed(3, 50) + "menu \"Ann Drive\" Sedan\n" +
                ShowSedan + "wait 10\n" + ShowSedan + Speed(1, 10) + ShowSedan + "wait 10\n" + ShowSedan);
            // Carriage returns are removed so that the menu block matches on any platform; the
            // tick marks speed 2 as the level before any switch.
            Assert.Contains("  Switch to Speed 1 (10%)\n  ✓ Switch to Speed 2 (25%)\n  Switch to Speed 3 (50%)\n", output.Replace("\r", ""));
            Assert.Contains("NOTICE: DriveLife: drive speed — 3 (50%).", output);
            Assert.Contains("  Switch to Speed 1 (10%)\n  Switch to Speed 2 (25%)\n  ✓ Switch to Speed 3 (50%)\n", output.Replace("\r", ""));
            Assert.Contains("NOTICE: DriveLife: drive speed — 1 (10%).", output);
            // Ten minutes at 50% of a speed of 2 cover 600 units, at 1.75 x 0.0439% a unit; at 10%, 120 units at 1.35 x.
            int[] fuel = Fuel(output);
            // 600 x 1.75 x 0.0439 gives about 46.1% fuel, hence 44 to 48.
            Assert.InRange(fuel[0] - fuel[1], 44, 48);
            // 120 x 1.35 x 0.0439 gives about 7.1% fuel, hence 6 to 8.
            Assert.InRange(fuel[2] - fuel[3], 6, 8);
        }

        [Fact]
        public void AnEverydayTripWearsTheCarOnceByTheDistanceItDrove()
        {
            // About 977 of the 987 units to the far plaza's curb are sampled (the last 10, driven after the last quarter-minute sample, are not).
            string output = Scenario.Run(Scenario.Town + "lot \"Far Plaza\" 1000 0 community\nload\nanswer \"Far Plaza\"\n" +
                "click \"Ann Drive\" Sedan \"Visit Community Lot\"\nwait 20\n" + ShowSedan + "look \"Far Plaza\"\n");
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 57% Condition: 79% Cleanliness: 98%", output);
            Assert.Contains("LOOK Far Plaza: sims Ann Drive;", output);
        }

        [Fact]
        public void AtTheReserveTheCarsTravelItemsAreGreyedWithTheReasonUntilItIsRefuelled()
        {
            // The script drives to the reserve, tries Go Shopping, walks home, puts the fuel can
            // in Ann's inventory, tops up, and drives again until the condition reaches its own
            // reserve.
            string output = Scenario.Run(Scenario.Town + "object fuelcan Can \"Maple Home\" 12 12\n" + Drive + Speed(3, 50) + "wait 80\n" +
                "menu \"Ann Drive\" Sedan\nclick \"Ann Drive\" Sedan \"Go Shopping\"\nvisit \"Ann Drive\" \"Maple Home\"\nwait 2\n" +
                "click \"Ann Drive\" Can \"Put in Inventory\"\nwait 2\nclick \"Ann Drive\" Sedan \"Top Up Fuel\"\nwait 5\nmenu \"Ann Drive\" Sedan\n" +
                "click \"Ann Drive\" Sedan \"Go for a Drive\"\nwait 60\nmenu \"Ann Drive\" Sedan\n").Replace("\r", "");
            const string fuel = "Only 2% emergency fuel remains. Refuel at the auto center first.";
            Assert.Contains("  (greyed) Visit Community Lot -- " + fuel + "\n  (greyed) Go Shopping -- " + fuel + "\n", output);
            Assert.Contains("CANNOT: Go Shopping -- " + fuel, output);
            // After Top Up Fuel the travel items are no longer greyed.
            Assert.Contains("  Top Up Fuel\n  Visit Community Lot\n  Go Shopping\n", output);
            Assert.Contains("NOTICE: DriveLife: car condition is 2%. The car is returning home and needs repairs.", output);
            Assert.Contains("  (greyed) Go for a Drive -- Car condition is 2%. Repair the car first.", output);
            // When only the condition is at the reserve, the travel items give the repair reason.
            Assert.Contains("  (greyed) Go Shopping -- The car's condition is 2%. Have it repaired at the auto center first.", output);
        }

        private static CarOwnable RuleCar()
        {
            // Simulator.ExportFolder is static, which is why these tests must not run at the same
            // time.
            Simulator.ExportFolder = RuleExports;
            CarOwnable car = new CarOwnable();
            // Each rule car gets a new unique catalog name, so no two of them share a name.
            car.CatalogName = "Rule car " + Guid.NewGuid().ToString("N");
            return car;
        }

        [Fact]
        public void FuelAndConditionStopAtTheReserveWhereNoTripStarts()
        {
            CarOwnable car = RuleCar();
            // The arguments are fuel 3, condition 2.5 and cleanliness 50, in the same order the
            // assertions read them back.
            DriveLifeController.SetTestValues(car, 3f, 2.5f, 50f);
            // 1000 units is far more than the small fuel and condition left, so both stop at 2 and
            // do not drop below it.
            DriveLifeController.ConsumeVehicleByDistance(car, 1000f);
            Assert.Equal(2f, DriveLifeController.GetFuel(car));
            Assert.Equal(2f, DriveLifeController.GetCondition(car));
            // Cleanliness has no such floor: 50 - 1000 x 0.0021956821 is about 47.804, compared to
            // three decimals.
            Assert.Equal(50f - 1000f * 0.0021956821f, DriveLifeController.GetOrCreateState(car).Cleanliness, 3);
            Assert.True(DriveLifeController.IsFuelAtEmergencyReserve(car));
            Assert.False(DriveLifeController.CanStartNormalTrip(car));
            // A value just above 2 still counts as the reserve.
            DriveLifeController.SetTestValues(car, 2.0005f, 50f, 50f);
            Assert.True(DriveLifeController.IsFuelAtEmergencyReserve(car));
            // At 2.01 neither fuel nor condition is at the reserve, so a normal trip may start.
            DriveLifeController.SetTestValues(car, 2.01f, 2.01f, 50f);
            Assert.False(DriveLifeController.IsFuelAtEmergencyReserve(car));
            Assert.False(DriveLifeController.IsConditionAtEmergencyReserve(car));
            Assert.True(DriveLifeController.CanStartNormalTrip(car));
        }

        [Fact]
        public void TheBlockReasonNamesFuelConditionOrBothAndGoesAboveTheReserve()
        {
            CarOwnable car = RuleCar();
            DriveLifeController.SetTestValues(car, 2f, 50f, 50f);
            Assert.Equal("Only 2% emergency fuel remains. Refuel at the auto center first.", DriveLifeController.GetCriticalTravelBlockReason(car));
            DriveLifeController.SetTestValues(car, 50f, 2f, 50f);
            Assert.Equal("The car's condition is 2%. Have it repaired at the auto center first.", DriveLifeController.GetCriticalTravelBlockReason(car));
            DriveLifeController.SetTestValues(car, 2f, 2f, 50f);
            Assert.Equal("Fuel and condition are critically low at 2%. Only the auto center is available.", DriveLifeController.GetCriticalTravelBlockReason(car));
            DriveLifeController.SetTestValues(car, 2.01f, 2.01f, 50f);
            // An empty reason means nothing blocks travel.
            Assert.Equal("", DriveLifeController.GetCriticalTravelBlockReason(car));
        }
    }
}
