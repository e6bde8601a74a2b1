/*
 * Checks how MicroCiuDriver connects to simulated CIU cards by model: connection alone powers up
 * an M9353A card and flags its ID 233 head as M1740A, an M9353B opens every resource and prints
 * each head's hardware ID, a closed wrapper initializes again, and a bad model, chip ID or status
 * byte raises an exception naming it. SimulatedCiu.For keys each card by resource name, so each
 * test uses its own names to keep register state apart.
 */
using System;
using System.IO;
using Keysight.ModularInstruments.MicroCiuDriver;
using Keysight.ModularInstruments.MicroCiuDriver.PxiCiu;
using Stubs;
using Xunit;

namespace Tests
{
    public class ConnectTests
    {
        [Fact]
        public void M9353AConnectsAnM1740AHead()
        {
            // With initialize false only the constructor runs, so the asserts below show what
            // connecting by itself leaves on the card and head.
            var rig = Rigs.Connect("M9353A", 233, false, "connect-a0");

            Assert.True(rig.Driver.IsM1740A);
            Assert.True(rig.Cards[0].IsOpen && rig.Cards[0].ModemRfEnabled && rig.Cards[0].DcPower);
            Assert.Equal(233, rig.Heads.GetRhController(0).HwId);
        }

        [Fact]
        public void M9353BConnectsEachResourceAndPrintsItsHeads()
        {
            // Only the second card gets ID 7; the first keeps 0, which gives the two lines
            // expected below.
            SimulatedCiu.For("connect-b1").Registers[SimulatedCiu.HwIdRegister] = 7;
            var console = Console.Out;
            var output = new StringWriter();
            // The console is swapped only around the constructor and restored in finally, so a
            // failing assert cannot leave later output going to this writer.
            Console.SetOut(output);
            try
            {
                var driver = new MicroCiuDriver(new[] { "connect-b0", "connect-b1" }, "M9353B");
                Assert.False(driver.IsM1740A);
            }
            finally
            {
                Console.SetOut(console);
            }

            // ReplaceLineEndings turns each newline into a bar, so the comparison holds whatever
            // line ending the platform uses.
            Assert.Equal("Remote head 0: hardware ID 0|Remote head 1: hardware ID 7",
                output.ToString().Trim().ReplaceLineEndings("|"));
            Assert.True(SimulatedCiu.For("connect-b1").IsOpen && SimulatedCiu.For("connect-b1").DcPower);
        }

        [Fact]
        public void M9353BWrapperConnectsAgainAfterClose()
        {
            var wrapper = new M9353BWrapper("reopen-b0");
            wrapper.Initialize();
            wrapper.SetDcPowerState(true);
            wrapper.Close();

            wrapper.Initialize();
            Assert.True(SimulatedCiu.For("reopen-b0").IsOpen);
        }

        [Fact]
        public void ConnectErrorsNameTheCause()
        {
            var model = Assert.Throws<Exception>(() => new MicroCiuDriver(new[] { "error-model" }, "M9353C"));
            Assert.Equal("Unknown MicroCiu Model M9353C", model.Message);

            // The chip ID stays wrong across the one reopen.
            SimulatedCiu.For("error-chip").Registers[12175] = 32;
            var chip = Assert.Throws<Exception>(() => new MicroCiuDriver(new[] { "error-chip" }, "M9353A"));
            Assert.Contains("Unable to initialize M9353A at address error-chip", chip.Message);

            SimulatedCiu.For("error-status").Registers[SimulatedCiu.StatusRegister + 3] = 1;
            var status = Assert.Throws<Exception>(() => new MicroCiuDriver(new[] { "error-status" }, "M9353B"));
            // The two spaces before the status value are part of the expected message.
            Assert.Equal("Error communicating to RRH for VISA resource error-status:  1", status.Message);
        }
    }
}
