/*
 * A start-up test that runs the host for one second with --list and two setting overrides. It
 * checks the roster and install lines and that every section was written to the single config
 * file. It also checks that the tank faction menu keeps registration order.
 */
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartInstallsTheHooksWritesTheConfigAndRegistersTheRosterInOrder()
        {
            HostRun run = new HostRun().Run("--seconds", "1", "--list",
                "--config", "Infantry Morale/Enabled=true", "--config", "Infantry MG Posture/StandingMachineGuns=true");
            Assert.Contains("[MelsavelPublicRoster060] tanks=21/21; emplacements=2/2; tank faction units=21; emplacement faction units=2", run.Log);
            Assert.Contains("[MelsavelArmor-v147] ACTIVE", run.Log);
            Assert.Contains("[MelsavelSpawn030] Native spawn observers=1", run.Log);
            Assert.Contains("[MelsavelMorale227] Individual infantry morale active", run.Log);
            // No line anywhere in the log may contain "unavailable".
            Assert.DoesNotContain("unavailable", run.Log);
            // run.Config reads the one .cfg file, so each section header must appear in that file.
            foreach (string section in new[] { "Tank Possession", "Aircraft Test", "Aircraft Teamwork", "Aircraft Anti-Stalemate", "Battle Time", "Infantry Morale", "Infantry MG Posture" })
                Assert.Contains("[" + section + "]", run.Config);
            Assert.Contains("FasterKey = KeypadPlus", run.Config);
            // The menu lists the tanks in registration order, not by cost: the cheap BT-7 comes after the Firefly.
            string[] tanks = run.Lines.SkipWhile(l => l != "[Host] faction Ww2 Tanks").Skip(1).TakeWhile(l => l.StartsWith("[Host]   ") || !l.StartsWith("[Host]")).Where(l => l.StartsWith("[Host]   ")).ToArray();
            // TakeWhile stops at the next unindented "[Host]" header; lines without the prefix
            // pass through but are then filtered out. 21 matches the roster count, and index 14 is
            // the 15th tank.
            Assert.Equal(21, tanks.Length);
            Assert.StartsWith("[Host]   Panzer II Ausf. F | health 1000 | cost 1750", tanks[0]);
            Assert.StartsWith("[Host]   BT-7 Light Tank", tanks[14]);
        }
    }
}
