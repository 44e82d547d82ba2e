/*
 * Tests for the battle-speed keys: scripted keypad presses and a pause must step the speed and
 * reset it. The keys must do nothing while the feature is off or before the battle has begun.
 */
using System.Linq;
using Xunit;

namespace MelsavelWw2Tanks.Tests
{
    public class BattleTimeTests
    {
        [Fact]
        public void SpeedKeysStepByATenthLeavePausesAloneAndResetToNormal()
        {
            HostRun run = new HostRun().Run("--seconds", "5", "--config", "Battle Time/Enabled=true",
                "--unit", "Musketeer@red:0,-30", "--unit", "Musketeer@blue:0,30",
                "--key", "KeypadPlus@1.5", "--key", "KeypadPlus@2", "--key", "KeypadMinus@2.5",
                "--pause", "3+0.5", "--key", "KeypadPlus@3.2", "--key", "KeypadMultiply@4");
            // Keeps the text after the last space of each speed line, so a line ending in "1.1×"
            // yields "1.1×".
            string[] speeds = run.With("[MelsavelTime-v314] Battle speed").Select(l => l.Substring(l.LastIndexOf(' ') + 1)).ToArray();
            // Plus at 1.5 gives 1.1 and plus at 2 gives 1.2. Minus at 2.5 gives 1.1 again. Plus at
            // 3.2 falls inside the pause "3+0.5" and logs nothing. Multiply at 4 resets the speed
            // to 1.0.
            Assert.Equal(new[] { "1.1×", "1.2×", "1.1×", "1.0×" }, speeds);
            Assert.Contains("[GUI] 1.2×", run.Log);
        }

        [Fact]
        public void SpeedKeysDoNothingWhileDisabledOrBeforeTheBattle()
        {
            // "--start 2" delays the battle, so the press at 1 comes before it begins even though
            // the feature is enabled.
            HostRun run = new HostRun().Run("--seconds", "3", "--start", "2", "--config", "Battle Time/Enabled=true", "--key", "KeypadPlus@1");
            Assert.DoesNotContain("Battle speed", run.Log);
            // The second run does not set Enabled=true, so the host announces the keys as
            // disabled.
            run = new HostRun().Run("--seconds", "2", "--key", "KeypadPlus@1.5");
            Assert.Contains("Battle time keys disabled", run.Log);
            Assert.DoesNotContain("Battle speed", run.Log);
        }
    }
}
