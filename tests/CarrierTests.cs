using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class CarrierTests
    {
        const string Carrier = "Melsavel Sd.Kfz. 251/1 Ausf. D (v93.12.99)";

        /// <summary>
        /// The halftrack (a custom unit cloned from the stock unit Main registers it on, with its
        /// health) takes up seven of the eight soldiers beside it, drives them toward three enemy
        /// musketeers, unloads them, and they fight again; its MG fires and musket balls on its
        /// hull do a tenth of their damage.
        /// </summary>
        [Fact]
        public void CarrierBoardsSevenDrivesUnloadsAndTheRidersFightAgain()
        {
            var args = new List<string> { "--seconds", "20", "--custom", Carrier + "=Peasant#1000@red:0,-30" };
            string[] soldiers = { "-4,-34", "-2,-35", "0,-36", "2,-35", "4,-34", "-4,-37", "0,-38", "4,-37" };
            for (int i = 0; i < soldiers.Length; i++) args.AddRange(new[] { "--custom", "R" + (i + 1) + "=Musketeer@red:" + soldiers[i] });
            foreach (string x in new[] { "-3", "0", "3" }) args.AddRange(new[] { "--custom", "B" + x + "=Musketeer@blue:" + x + ",40" });
            HostRun run = new HostRun().Run(args.ToArray());
            string[] lines = run.Lines;
            int Line(string part) => Array.FindIndex(lines, l => l.Contains(part));

            // Boarding: a gunner and six passengers; the eighth soldier stays out.
            string gunner = Regex.Match(run.Log, @"MG gunner assigned from nearby friendly infantry: (R\d)").Groups[1].Value;
            string[] passengers = run.With("Passenger boarded: ").Select(l => Regex.Match(l, @"boarded: (R\d)").Groups[1].Value).ToArray();
            Assert.NotEqual("", gunner);
            Assert.Equal(6, passengers.Distinct().Count());
            Assert.DoesNotContain(gunner, passengers);
            Assert.DoesNotContain("occupants=8", run.Log);
            int departure = Line("departing with 7 aboard; passengers=6");
            Assert.True(departure > 0, run.Log);

            // The drive ends in an unload of all six, each handed back to the game.
            int unload = Line("unloading at");
            Assert.True(unload > departure, run.Log);
            Assert.Equal(6, run.With("[Melsavel251-v294] Passenger dismount stable").Count());

            // Unloaded riders fight again: an enemy dies to a passenger after the unload.
            Assert.Contains(lines.Skip(unload), l => Regex.IsMatch(l, @"\(Blue\) died to (R\d)\.") &&
                passengers.Contains(Regex.Match(l, @"died to (R\d)").Groups[1].Value));

            // The crew MG fires; a 75-damage musket ball on the hull does 7.5.
            Assert.True(run.Has("v293 mounted MG opened fire on B"), run.Log);
            Assert.True(run.Has("[Melsavel251-112] Bullet armor: 75.0 incoming -> 7.5 HP"), run.Log);
        }

        /// <summary>Without its model the carrier hands the unit back to the game: it walks and bullets reach it.</summary>
        [Fact]
        public void WithoutItsModelTheCarrierLeavesTheUnitToTheGame()
        {
            var run = new HostRun();
            File.Delete(Path.Combine(run.Root, "BepInEx", "plugins", "MelsavelWw2Tanks", "Models", "SdKfz251AusfD.obj"));
            run.Run("--seconds", "15", "--report", "--custom", Carrier + "=Peasant#1000@red:0,-30", "--unit", "Musketeer@blue:0,30");
            string carrier = run.With("[Host] unit " + Carrier).Single();
            Assert.DoesNotContain("health 1000", carrier);
            Assert.DoesNotContain("at (0.0, 0.5, -30.0)", carrier);
        }
    }
}
