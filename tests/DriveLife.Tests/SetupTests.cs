/*
 * Runs scenarios that found the auto center and checks its setup through notices, menus, the
 * status dialog and the lot description. Center extends Scenario.Town with three spaces five units
 * apart in a row, two more Drive sims and Cal of another household, and Found and Status from
 * Scenario are appended to scripts. The blueprint tests share one saved plaza tag built lazily.
 * They put it into another town's garage description, found a center there, and decode the tag
 * left on the lot with Blueprint.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

using static DriveLife.Tests.Scenario;

namespace DriveLife.Tests
{
    /// <summary>The auto center's setup: founding, status, mechanics, parking roles and the lot blueprint.</summary>
    public class SetupTests
    {
        /// <summary>The town with three parking spaces in a row on the plaza, two more sims of Ann's household and a sim of another household.</summary>
        private const string Center = Scenario.Town +
            "object parking P1 \"Oak Plaza\" 5 5\nobject parking P2 \"Oak Plaza\" 10 5\nobject parking P3 \"Oak Plaza\" 15 5\n" +
            "sim \"Bob Drive\" Drive \"Oak Plaza\" male\nsim \"Dee Drive\" Drive \"Oak Plaza\" male\n" +
            "household Other 3000\nsim \"Cal Other\" Other \"Oak Plaza\" male\nload\n";


        /// <summary>The blueprint tag in the output's last lot description, decoded.</summary>
        private static string Blueprint(string output)
        {
            // Captures the base64 payload between the DLAC1 prefix and the closing bracket of
            // every tag in the output.
            MatchCollection tags = Regex.Matches(output, @"\[DLAC1:([^\]]*)\]");
            // Fails the test when no tag was printed at all, before any decoding is attempted.
            Assert.NotEmpty(tags);
            // The last match is decoded, which in these scripts comes from the final show of the
            // lot; the payload is turned from base64 into bytes and then read as UTF-8 text.
            return Encoding.UTF8.GetString(Convert.FromBase64String(tags[tags.Count - 1].Groups[1].Value));
        }

        [Fact]
        public void FoundingRecordsLotAndFounderAndInstallsTheMenus()
        {
            // Every menu is requested after Found, so each first entry already holds the installed
            // items: the founder on another sim, a sim of her household on the founder, and a
            // parking space each get their own submenu.
            string output = Scenario.Run(Center + Found + "menu \"Ann Drive\" \"Cal Other\"\nmenu \"Bob Drive\" \"Ann Drive\"\nmenu \"Ann Drive\" P1\n");
            Assert.Contains("NOTICE: Drive Life: auto center founded on lot «Oak Plaza». Founder: Ann Drive.", output);
            Assert.Contains("Auto Center... / Founder... / Assign as Mechanic", Menus(output, "Ann Drive -> Cal Other")[0]);
            Assert.Contains("Auto Center... / Apply for a Mechanic Job", Menus(output, "Bob Drive -> Ann Drive")[0]);
            Assert.Contains("Parking Assignment... / Assign: Refueling", Menus(output, "Ann Drive -> P1")[0]);
        }

        [Fact]
        public void StatusShowsLotFounderMechanicParkingMoneyAndSales()
        {
            // Ann is founder, Cal becomes permanent mechanic and P2 gets the car wash role, and
            // the dialog then reports presence, mechanic, which roles have a space, the
            // recipient's funds and sales.
            string output = Scenario.Run(Center + Found + "click \"Ann Drive\" \"Cal Other\" \"Assign as Mechanic\"\nclick \"Ann Drive\" P2 \"Assign: Car Wash\"\nwait 30\n" + Status);
            Assert.Contains("DIALOG: Drive Life — Auto Center | DRIVE LIFE AUTO CENTER Lot: Oak Plaza Founder: Ann Drive Founder on the lot: yes, at the computer/on the lot " +
                "Permanent mechanic: Cal Other Mechanic on the lot: yes Mechanic status: on duty", output);
            Assert.Contains("Parking assignments: Refueling: unassigned; Car wash: assigned; Repairs: unassigned", output);
            // The §5000 is Ann's household funds unchanged, since no sale has been confirmed.
            Assert.Contains("Finances: recipient: Ann Drive; household funds §5000 (active household) Sales: no confirmed sales", output);
        }

        [Fact]
        public void FounderAssignsAndRemovesThePermanentMechanic()
        {
            // The menu is printed after the assignment, so its first entry shows Remove Mechanic
            // in place of Assign; the Status after removal confirms the permanent slot is empty.
            string output = Scenario.Run(Center + Found + "click \"Ann Drive\" \"Cal Other\" \"Assign as Mechanic\"\nmenu \"Ann Drive\" \"Cal Other\"\n" +
                "click \"Ann Drive\" \"Cal Other\" \"Remove Mechanic\"\n" + Status);
            Assert.Contains("NOTICE: Cal Other is now the auto center's permanent mechanic.", output);
            Assert.Contains("Founder... / Remove Mechanic", Menus(output, "Ann Drive -> Cal Other")[0]);
            Assert.DoesNotContain("Assign as Mechanic", Menus(output, "Ann Drive -> Cal Other")[0]);
            Assert.Contains("NOTICE: Cal Other is no longer the auto center's permanent mechanic.", output);
            Assert.Contains("Permanent mechanic: not assigned", output);
        }

        [Fact]
        public void PlayerSimAppliesForTheMechanicJobAndQuits()
        {
            // Bob, of the founder's household, applies on Ann herself and is approved at once;
            // Status is printed once after hiring and once after quitting.
            string output = Scenario.Run(Center + Found + "click \"Bob Drive\" \"Ann Drive\" \"Apply for a Mechanic Job\"\n" + Status +
                "click \"Bob Drive\" \"Ann Drive\" \"Quit Job\"\n" + Status);
            Assert.Contains("DIALOG: Drive Life — Auto Center | Founder Ann Drive has approved your application! Bob Drive, you have been hired", output);
            Assert.Contains("Active mechanic: Bob Drive", output);
            Assert.Contains("NOTICE: Bob Drive no longer works as a mechanic at the auto center.", output);
            // Taking the output from the Quit Job click onward ties the check to the second Status
            // only.
            Assert.Contains("Active mechanic: not assigned", output.Substring(output.IndexOf("CLICK: Bob Drive -> Quit Job")));
        }

        [Fact]
        public void ParkingRolesAreSavedOneSpaceEachAndRemovedOnlyWhereSet()
        {
            // P1's menu is printed once before Found and once after the assignments. Refueling is
            // set first on P1 and then on P2, which moves it, and the removal is done on P2, where
            // the role now sits.
            string output = Scenario.Run(Center + "menu \"Ann Drive\" P1\n" + Found + "menu \"Ann Drive\" \"Home Spot\"\n" +
                "click \"Ann Drive\" P1 \"Assign: Refueling\"\nclick \"Ann Drive\" P2 \"Assign: Refueling\"\nmenu \"Ann Drive\" P1\nmenu \"Ann Drive\" P2\n" +
                "click \"Ann Drive\" P2 \"Remove Assignment\"\n" + Status);
            // No roles before founding, nor on a lot that is not the center's.
            Assert.DoesNotContain("Parking Assignment", Menus(output, "Ann Drive -> P1")[0]);
            Assert.DoesNotContain("Parking Assignment", Menus(output, "Ann Drive -> Home Spot")[0]);
            Assert.Contains("NOTICE: Drive Life — parking: Refueling. Assignment saved.", output);
            // The role moved to P2: only P2 offers its removal.
            Assert.Contains("Assign: Repairs", Menus(output, "Ann Drive -> P1")[1]);
            Assert.DoesNotContain("Remove Assignment", Menus(output, "Ann Drive -> P1")[1]);
            Assert.Contains("Parking Assignment... / Remove Assignment", Menus(output, "Ann Drive -> P2")[0]);
            // Removing the role saves the space as Unassigned, leaving no role on any space.
            Assert.Contains("NOTICE: Drive Life — parking: Unassigned. Assignment saved.", output);
            Assert.Contains("Parking assignments: Refueling: unassigned; Car wash: unassigned; Repairs: unassigned", output);
        }

        /// <summary>The plaza's blueprint with refueling on P1 (205, 5) and repairs on P3 (215, 5), all facing +z.</summary>
        private static readonly Lazy<string> sPlazaTag = new Lazy<string>(delegate ()
        {
            // Built once and shared by every transfer test: roles go on P1 and P3 only and P2
            // keeps none, the settings are saved from the plaza computer, and the show prints the
            // description that carries the tag.
            string output = Scenario.Run(Center + Found + "click \"Ann Drive\" P1 \"Assign: Refueling\"\nclick \"Ann Drive\" P3 \"Assign: Repairs\"\n" +
                "click \"Ann Drive\" \"Plaza PC\" \"Save Lot Settings for Transfer\"\nshow \"Oak Plaza\"\n");
            Assert.Contains("NOTICE: Drive Life: parking and repair bay settings saved. You can now save the lot for transfer.", output);
            // The whole tag, brackets included, is returned so it can be pasted unchanged into
            // another lot's description.
            return Regex.Match(output, @"\[DLAC1:[^\]]*\]").Value;
        });

        /// <summary>Another town: the garage lot carries the plaza's blueprint and has its own spaces; Ann founds there.</summary>
        private static string Transfer(string spaces)
        {
            // Elm Garage lies at x 400, so spaces given at local 8 12 appear at 408 12. Ann founds
            // from its computer, then the status and the lot's description are printed and the
            // output is passed through Lf.
            return Lf(Scenario.Run("lot \"Maple Home\" 0 0 residential\nlot \"Elm Garage\" 400 0 community \"An old garage. " + sPlazaTag.Value + "\"\n" +
                "household Drive 5000 \"Maple Home\"\nsim \"Ann Drive\" Drive \"Elm Garage\" female\nobject computer \"Elm PC\" \"Elm Garage\" 15 15\n" + spaces +
                "active Drive\nload\nclick \"Ann Drive\" \"Elm PC\" \"Found an Auto Center on This Lot\"\nclick \"Ann Drive\" \"Elm PC\" \"Auto Center Status\"\nshow \"Elm Garage\"\n"));
        }

        [Fact]
        public void SavedBlueprintPutsTheRolesBackOnTheSameLayoutOnAnotherLot()
        {
            // Substring(7, Length - 8) drops the seven characters of "[DLAC1:" and the final "]".
            // Each P entry holds x, 0, z, the role as the assignments show it (1 refueling on P1,
            // 0 for the unassigned P2, 3 repairs on P3) and the facing 0,1.
            Assert.Equal("v2;P,205,0,5,1,0,1;P,210,0,5,0,0,1;P,215,0,5,3,0,1", Encoding.UTF8.GetString(Convert.FromBase64String(sPlazaTag.Value.Substring(7, sPlazaTag.Value.Length - 8))));
            // Same row, same five-unit spacing and same facing as the plaza, only moved, so E1 to
            // E3 take the places of P1 to P3.
            string output = Transfer("object parking E1 \"Elm Garage\" 8 12\nobject parking E2 \"Elm Garage\" 13 12\nobject parking E3 \"Elm Garage\" 18 12\n");
            Assert.Contains("NOTICE: Drive Life: auto center founded on lot «Elm Garage».", output);
            Assert.Contains("Parking assignments: Refueling: assigned; Car wash: unassigned; Repairs: assigned", output);
            Assert.Contains("SHOW Elm Garage: description \"An old garage.\n[DLAC1:", output);
            // After founding, the tag is rewritten with the garage's coordinates (408, 413 and 418
            // at z 12) and the roles are carried over unchanged.
            Assert.Equal("v2;P,408,0,12,1,0,1;P,413,0,12,0,0,1;P,418,0,12,3,0,1", Blueprint(output));
        }

        [Theory]
        [InlineData(90, "v2;P,412,0,8,3,1,0;P,412,0,13,0,1,0;P,412,0,18,1,1,0")]
        [InlineData(270, "v2;P,412,0,8,1,-1,0;P,412,0,13,0,-1,0;P,412,0,18,3,-1,0")]
        public void BlueprintFitsTheLayoutTurnedAQuarter(int degrees, string expected)
        {
            // The row runs along z at x 12 with every space turned by the given angle. At 90
            // degrees the facing becomes 1,0 and repairs lands on E1 at z 8; at 270 degrees the
            // facing is -1,0 and refueling lands on E1, so the turn decides which end takes which
            // role.
            string output = Transfer("object parking E1 \"Elm Garage\" 12 8 " + degrees + "\nobject parking E2 \"Elm Garage\" 12 13 " + degrees +
                "\nobject parking E3 \"Elm Garage\" 12 18 " + degrees + "\n");
            Assert.Equal(expected, Blueprint(output));
        }

        [Theory]
        [InlineData("object parking E1 \"Elm Garage\" 8 12\nobject parking E2 \"Elm Garage\" 14 12\nobject parking E3 \"Elm Garage\" 20 12\n")]
        [InlineData("object parking E1 \"Elm Garage\" 12 8\nobject parking E2 \"Elm Garage\" 12 13\nobject parking E3 \"Elm Garage\" 12 18\n")]
        [InlineData("object parking E1 \"Elm Garage\" 8 12\nobject parking E2 \"Elm Garage\" 13 12\nobject parking E3 \"Elm Garage\" 18 12\nobject parking E4 \"Elm Garage\" 23 12\n")]
        public void BlueprintIsRefusedWhenTheLayoutDoesNotFit(string spaces)
        {
            // Spaced wider, turned without turning the spaces, or one space more.
            string output = Transfer(spaces);
            Assert.Contains("Parking assignments: Refueling: unassigned; Car wash: unassigned; Repairs: unassigned", output);
            // A refused layout leaves every role unassigned and the lot's tag as the plaza wrote
            // it, still with the 205 to 215 coordinates.
            Assert.Equal("v2;P,205,0,5,1,0,1;P,210,0,5,0,0,1;P,215,0,5,3,0,1", Blueprint(output));
        }

        [Fact]
        public void LotSettingsAreSavedOnlyFromTheCenterLotAndOnlyWithARole()
        {
            // Home PC stands on Ann's home lot, so its menu lacks the save item. The save on the
            // plaza computer is tried with no role assigned, and no tag appears in the lot's
            // description.
            string output = Scenario.Run(Center + "object computer \"Home PC\" \"Maple Home\"\n" + Found + "menu \"Ann Drive\" \"Home PC\"\n" +
                "click \"Ann Drive\" \"Plaza PC\" \"Save Lot Settings for Transfer\"\nshow \"Oak Plaza\"\n");
            Assert.DoesNotContain("Save Lot Settings", Menus(output, "Ann Drive -> Home PC")[0]);
            Assert.Contains("NOTICE: Drive Life: lot settings could not be saved. Check the parking assignments.", output);
            Assert.DoesNotContain("[DLAC1:", output);
        }

        [Fact]
        public void OnlyTheFounderAssignsMechanicsAndOnlyOnePlayerMechanicAtATime()
        {
            // Menus are printed for Ann on herself, Bob on Cal and Cal on Ann. Dee's menu on Ann
            // is printed once while Bob is the player mechanic and again after Ann assigns him as
            // mechanic.
            string output = Scenario.Run(Center + Found + "menu \"Ann Drive\" \"Ann Drive\"\nmenu \"Bob Drive\" \"Cal Other\"\nmenu \"Cal Other\" \"Ann Drive\"\n" +
                "click \"Bob Drive\" \"Ann Drive\" \"Apply for a Mechanic Job\"\nmenu \"Dee Drive\" \"Ann Drive\"\n" +
                "click \"Ann Drive\" \"Bob Drive\" \"Assign as Mechanic\"\nmenu \"Dee Drive\" \"Ann Drive\"\n" + Status);
            // Not on herself, not by another sim; a sim outside the player's household cannot apply.
            Assert.DoesNotContain("Mechanic", Menus(output, "Ann Drive -> Ann Drive")[0]);
            Assert.DoesNotContain("Mechanic", Menus(output, "Bob Drive -> Cal Other")[0]);
            Assert.DoesNotContain("Apply", Menus(output, "Cal Other -> Ann Drive")[0]);
            // While Bob is the player mechanic Dee cannot apply; once he is made permanent mechanic the place is free.
            string[] dee = Menus(output, "Dee Drive -> Ann Drive");
            Assert.DoesNotContain("Apply for a Mechanic Job", dee[0]);
            Assert.Contains("Apply for a Mechanic Job", dee[1]);
            Assert.Contains("Permanent mechanic: Bob Drive", output);
            Assert.Contains("Active mechanic: not assigned", output);
        }
    }
}
