using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    /// <summary>
    /// The stand-off AI that WW2TankRuntime.Scan gives tanks under their original names, and the
    /// runtime's keys. The tanks are custom units cloned from the stock Tank, as the host's unit
    /// creator makes them.
    /// </summary>
    public class StandOffTests
    {
        const string T34 = "T-34 (v0.3.9)=Tank@red:0,25";
        // A stock Tank held in a box of low walls, so it cannot walk in; shots pass over them.
        static readonly string[] BoxedEnemy =
        {
            "--unit", "Tank@blue:0,100", "--wall", "0,96,8,1,1", "--wall", "0,104,8,1,1",
            "--wall", "-4,100,1,8,1", "--wall", "4,100,1,8,1",
        };

        static string[] Args(params string[] more) => BoxedEnemy.Concat(more).ToArray();

        static float ReportedZ(HostRun run, string unit)
        {
            string line = run.With("[Host] unit " + unit + " |").Single();
            Match m = Regex.Match(line, @"at \([-\d.]+, [-\d.]+, ([-\d.]+)\)");
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void OriginalNamedTankClosesToItsStandOffRangeAndFires()
        {
            HostRun run = new HostRun().Run(Args("--custom", T34, "--seconds", "10", "--report"));
            Assert.Contains("[MelsavelTanksV039] Spawn found: T34 attached to Unit 'T-34 (v0.3.9)'.", run.Log);
            // It parks once its gun reaches the T-34's 62 range, and fires through its visual.
            Match park = Regex.Match(run.Log, @"\[MelsavelRange232\] T34#\d+ parked X/Z \| [a-z ]+ \| muzzle=([\d.]+) / 62");
            Assert.True(park.Success, "no range park");
            float muzzle = float.Parse(park.Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(muzzle, 55f, 62f);
            Assert.Matches(@"\[MelsavelGun246\] T34#\d+ fired range=(5\d|6[0-2])\.", run.Log);
            // It drove in from 75 away and stayed out near its range (the game's stride would
            // have carried it to 48).
            Assert.InRange(ReportedZ(run, "T-34 (v0.3.9)"), 28f, 42f);
        }

        [Fact]
        public void F7HandsTheTankBackToTheGamesOwnStride()
        {
            HostRun run = new HostRun().Run(Args("--custom", T34, "--key", "F7@0.5", "--seconds", "12", "--report"));
            Assert.Contains("[MelsavelTanksV039] Stand-off/unstuck AI OFF (F7).", run.Log);
            Assert.DoesNotContain("[MelsavelRange232] T34#", run.Log);
            // Undriven, the game walks it on to its own preferred range of 48.
            Assert.True(ReportedZ(run, "T-34 (v0.3.9)") > 46f);
        }

        [Fact]
        public void GridPathfindingRoutesRoundAWallOnlyWhileF8IsOn()
        {
            string[] scene = Args("--custom", T34, "--wall", "0,35,24,2", "--seconds", "10");
            HostRun on = new HostRun().Run(scene);
            Assert.Matches(@"\[MelsavelGlobal122\] T34 accepted \d+ hull-verified firing-route waypoints", on.Log);

            HostRun off = new HostRun().Run(scene.Concat(new[] { "--key", "F8@0.5" }).ToArray());
            Assert.Contains("[MelsavelPerf0720] Expensive grid pathfinding OFF (F8).", off.Log);
            Assert.DoesNotContain("[MelsavelGlobal12", off.Log);
        }

        [Fact]
        public void TankAgainstAWallRecoversWhileTheAllyBehindBacksAway()
        {
            // The Tiger stands nose to a wall in a narrow bay with the T-34 behind its exit.
            HostRun run = new HostRun().Run(
                "--custom", "Tiger I (v0.6.1)=Tank@red:-8,-40", "--custom", "T-34 (v0.3.9)=Tank@red:-8,-50",
                "--unit", "Tank@blue:0,50", "--wall", "-8,-39,10,1", "--wall", "-10.6,-42,1,6", "--wall", "-5.4,-42,1,6",
                "--key", "F9@0.5", "--seconds", "8");
            string[] order =
            {
                "T34: Backing away so recovering ally can reverse",
                "TigerI: Recovery #1: recent hull contact",
                "T34: Traffic reverse ended; rejoining route",
                "TigerI: Contact escaped; seeking fresh firing route",
            };
            int at = 0;
            foreach (string step in order)
            {
                int found = run.Log.IndexOf("[MelsavelNav066] " + step, at, System.StringComparison.Ordinal);
                Assert.True(found >= 0, "missing or out of order: " + step);
                at = found;
            }
        }

        [Fact]
        public void RuntimeKeysWorkTheInspectorNavTestSwitchesAndWrecks()
        {
            HostRun run = new HostRun().Run(
                "--custom", "Tiger I (v0.6.1)=Tank@red:0,-20", "--custom", "T-34 (v0.3.9)=Tank@red:10,-20",
                "--custom", "Panzer IV (v0.3.9)=Tank@blue:0,30",
                "--key", "F9@0.2", "--key", "F10@0.4", "--key", "F10@0.6", "--key", "LeftShift,F10@0.8",
                "--key", "F11@1.2", "--key", "F8@1.4", "--key", "F11@1.6", "--key", "LeftControl,LeftShift,P@1.8",
                "--key", "LeftControl,M@2.0", "--key", "Keypad4@2.2", "--key", "F6@3", "--reset", "4", "--reset", "8",
                "--seconds", "10");
            Assert.Contains("[GUI] F9 DEBUG: ON", run.Log);
            Assert.Contains("[GUI] F10 TANK INSPECTOR", run.Log);
            // The second F10 moves the collider focus on; Shift+F10 closes.
            Assert.Contains("[MelsavelCollider069] F10 selected T34 (2/3).", run.Log);
            Assert.Contains("[MelsavelNav150] F10 tank inspector CLOSED", run.Log);
            Assert.Contains("[GUI] F11 PHYSICAL NAV TEST v195 ON", run.Log);
            Assert.Contains("[MelsavelF11-v195] F8 ignored during F11 test; disable F11 first.", run.Log);
            Assert.DoesNotContain("Expensive grid pathfinding", run.Log);
            Assert.Contains("[MelsavelF11-v195] Navigation physical test DISABLED", run.Log);
            Assert.Contains("[MelsavelPzIIArcade-v290] Mobile intervals OFF", run.Log);
            Assert.Contains("[GUI] Morale: OFF (config)   |   Diagnostics: ON   [Ctrl+M]", run.Log);
            Assert.Contains("[GUI] Aircraft Diagnostics: OFF", run.Log);
            // The Panzer IV falls at once each battle: F6 clears the first wreck, the second
            // reset the one from the replayed battle.
            Assert.Contains("[MelsavelTanksV036] Cleared 1 dead tank wreck(s): F6 manual wreck cleanup", run.Log);
            Assert.Contains("[MelsavelTanksV036] Cleared 1 dead tank wreck(s): new battle unit instances detected", run.Log);
        }
    }
}
