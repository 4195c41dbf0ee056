using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DriveLife.Tests
{
    /// <summary>Runs a scenario through the host program, in a process of its own as the README's start command does.</summary>
    internal static class Scenario
    {
        public static string Run(string scenario)
        {
            string folder = Path.Combine(Path.GetTempPath(), "drivelife-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "scenario.txt");
            File.WriteAllText(file, scenario);
            string host = typeof(DriveLifeHost.Host).Assembly.Location;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + host + "\" \"" + file + "\" \"" + Path.Combine(folder, "exports") + "\"");
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "the scenario did not finish");
                Directory.Delete(folder, true);
                Assert.DoesNotContain("SCRIPT ERROR", output);
                return output;
            }
        }

        /// <summary>The output without its EXPORT lines, so that what the player sees can be read in order.</summary>
        public static string Seen(string output)
        {
            return Regex.Replace(output.Replace("\r", ""), "^EXPORT: .*\n", "", RegexOptions.Multiline);
        }

        public static string Lf(string output) { return output.Replace("\r", ""); }

        /// <summary>The items of each menu the actor opened on the target, in order.</summary>
        public static string[] Menus(string output, string actorToTarget)
        {
            MatchCollection found = Regex.Matches(Seen(output), "MENU " + Regex.Escape(actorToTarget) + ":\n((?:  .*\n)*)");
            string[] menus = new string[found.Count];
            for (int i = 0; i < found.Count; i++) menus[i] = found[i].Groups[1].Value;
            return menus;
        }

        public const string Found = "click \"Ann Drive\" \"Plaza PC\" \"Found an Auto Center on This Lot\"\n";
        public const string Status = "click \"Ann Drive\" \"Plaza PC\" \"Auto Center Status\"\n";

        /// <summary>The Drive household at home with its car, and a community lot.</summary>
        public const string Town =
            "lot \"Maple Home\" 0 0 residential\n" +
            "lot \"Oak Plaza\" 200 0 community\n" +
            "household Drive 5000 \"Maple Home\"\n" +
            "sim \"Ann Drive\" Drive \"Maple Home\" female\n" +
            "car Sedan Drive \"Maple Home\" 10 20\n" +
            "object parking \"Home Spot\" \"Maple Home\" 10 24\n" +
            "object computer \"Plaza PC\" \"Oak Plaza\"\n" +
            "active Drive\n";
    }
}
