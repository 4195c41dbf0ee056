/*
 * Xunit tests that feed a command script, always Scenario.Town followed by load, through
 * Scenario.Run and check the returned text for car state, menus, save output and quit exports.
 */
using Xunit;

namespace DriveLife.Tests
{
    public class StartTests
    {
        [Fact]
        public void WorldLoadGivesHouseholdCarsFullStateAndInstallsTheMenus()
        {
            // Menu is asked for both a car and "Plaza PC", so the checks cover menus on either
            // target.
            string output = Scenario.Run(Scenario.Town + "load\nshow Sedan\nmenu \"Ann Drive\" Sedan\nmenu \"Ann Drive\" \"Plaza PC\"\n");
            Assert.Contains("NOTICE: DriveLife: vehicle data loaded.", output);
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 100% Condition: 100% Cleanliness: 100%", output);
            Assert.Contains("  Go for a Drive", output);
            Assert.Contains("Drive to Auto Center / Refuel Car", output);
            Assert.Contains("Auto Center... / Found an Auto Center on This Lot", output);
        }

        [Fact]
        public void ACarPlacedAfterLoadGetsTheSameState()
        {
            string output = Scenario.Run(Scenario.Town + "load\ncar Coupe Drive \"Maple Home\" 14 20\nplace Coupe\nshow Coupe\nmenu \"Ann Drive\" Coupe\n");
            // The owner shown here is "household Drive", not a person's name as for Sedan.
            Assert.Contains("SHOW Coupe: Owner: household Drive Fuel: 100% Condition: 100% Cleanliness: 100%", output);
            // Carriage returns are removed so the \n-only pattern matches, and any number of
            // earlier menu lines may come before "Go for a Drive".
            Assert.Matches("MENU Ann Drive -> Coupe:(\n  [^\n]*)*\n  Go for a Drive\n", output.Replace("\r", ""));
        }

        [Fact]
        public void SaveStripsTheTooltipAndPutsItBackAfter()
        {
            string output = Scenario.Run(Scenario.Town + "load\nsave\nshow Sedan\n");
            Assert.Contains("SAVED Sedan=\"Sedan\"", output);
            // Showing after save proves the full text is back.
            Assert.Contains("SHOW Sedan: Owner: Ann Drive Fuel: 100%", output);
        }

        [Fact]
        public void QuitWritesThePerformanceReportAndTheLog()
        {
            string output = Scenario.Run(Scenario.Town + "load\nquit\n");
            // The digit run lets the file-name suffix vary between runs.
            Assert.Matches("EXPORT: DriveLife_PERF__[0-9]+\\.txt", output);
            Assert.Matches("EXPORT: DriveLife__[0-9]+\\.txt", output);
        }
    }
}
