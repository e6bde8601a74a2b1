/*
 * Exercises the initialized driver on the shared rigs: head setup per model, power sequencing,
 * latch access by name, loopback switching, analog test points, calibration tables, temperature
 * reads, ABus sampling and the sequencer calls that throw. The M1741A and M1740A rigs are created
 * once and reused, so latches, tables and temperatures written by one test carry into the next;
 * each test sets the values it checks, and PowerOnAndOff builds its own rig because it closes its
 * card.
 */
using System;
using System.Linq;
using Keysight.LORROVIK.mmWave;
using Keysight.ObtPhysics.NG.E7760x;
using Stubs;
using Xunit;

namespace Tests
{
    public class HeadControlTests
    {
        [Fact]
        public void InitializeSetsUpEachHeadByItsModel()
        {
            // Reading Value connects and initializes each rig on first use, so the checks below
            // see what Initialize did for each model.
            var m1741 = Rigs.M1741A.Value;
            var m1740 = Rigs.M1740A.Value;

            Assert.Equal(2, m1741.Driver.PortsPerHead);
            // Card i carries head i, so each pass checks one card's power and the matching head's
            // port setup.
            for (int i = 0; i < 2; i++)
            {
                var head = m1741.Heads.GetRhController(i);
                Assert.False(m1741.Cards[i].DcPower);
                Assert.Equal((RhIfPortConfig.PrimaryAndDiversity, RhIfPortConfig.PrimaryAndDiversity), head.IfPorts);
                Assert.Equal(RhTxPortConfig.InternalOnly, head.TxPort);
                Assert.Null(head.LoPorts);
                // The name ends in the head index, which is how RH latches are routed to a head.
                Assert.Equal(1UL, m1741.Latch($"RH BD_ENABLE_CABLE_LOSS_OFFSET_{i}"));
            }

            Assert.True(m1740.Cards[0].DcPower);
            Assert.Equal((RhLoPortConfig.PrimaryOnlyPerm, RhLoPortConfig.PrimaryOnlyPerm), m1740.Heads.GetRhController(0).LoPorts);
            m1740.Driver.GetLatchNames(out var names);
            // M1740A heads get no cable-loss offset latch at all, so it is missing from the name
            // list rather than set to zero.
            Assert.DoesNotContain("RH BD_ENABLE_CABLE_LOSS_OFFSET_0", names);
        }

        [Fact]
        public void PowerOnAndOff()
        {
            var rig = Rigs.Connect("M9353A", 0, false, "power-a0");
            var card = rig.Cards[0];
            // 31.5 is set before PowerOn and 40 after, so the head holding 31.5 shows the value
            // came from the read made while powering on.
            card.SetTemperature(31.5);

            rig.Driver.PowerOn();
            card.SetTemperature(40);
            Assert.Equal(1, card.Registers[SimulatedCiu.RfPowerRegister]);
            Assert.Equal(31.5, rig.Heads.GetRhController(0).GetTemperatureValue(false));

            rig.Driver.PowerOff();
            Assert.Equal(0, card.Registers[SimulatedCiu.RfPowerRegister]);
            Assert.False(card.DcPower);
            Assert.False(card.IsOpen);
            // PowerOff closes the card, so any later temperature read throws
            // ObjectDisposedException.
            Assert.Throws<ObjectDisposedException>(() => rig.Driver.ReadTemperature(0));
        }

        [Fact]
        public void LatchesAreReachedByTheHeadInTheirName()
        {
            var rig = Rigs.M1741A.Value;
            var driver = rig.Driver;

            // The trailing 1 routes this write to head 1, and the value reads back both through
            // the driver and from that head's controller.
            driver.WriteLatch("RH TEST_GAIN_1", 5);
            Assert.Equal(5UL, rig.Latch("RH TEST_GAIN_1"));
            Assert.Equal(5UL, rig.Heads.GetRhController(1).GetLatch("RH TEST_GAIN_1").Value);
            driver.GetLatchNames(out var names);
            Assert.Contains("RH TEST_GAIN_1", names);

            // Once the latch is locked, the write of 9 raises no error but is not applied, so the
            // latch keeps 5.
            driver.WriteLatchLock("RH TEST_GAIN_1", true);
            driver.WriteLatch("RH TEST_GAIN_1", 9);
            driver.ReadLatchLock("RH TEST_GAIN_1", out var locked);
            Assert.True(locked);
            Assert.Equal(5UL, rig.Latch("RH TEST_GAIN_1"));

            // Offset 3 for head 1 lands in the latch whose name ends in _1.
            driver.SetAddModOffset(1, 3);
            Assert.Equal(3UL, rig.Latch("RH BD_ATT_MOD_OFFSET_1"));

            // A name with no trailing head index cannot be routed and fails with FormatException.
            Assert.Throws<FormatException>(() => driver.WriteLatch("RH TEST_GAIN", 1));
        }

        [Fact]
        public void LoopbackWritesTheModelsLatches()
        {
            var m1741 = Rigs.M1741A.Value;
            // On M1741A the loopback is a single enable latch that follows the flag: true writes 1
            // and false writes 0.
            m1741.Driver.SetInternalLoopbackPath(0, true);
            Assert.Equal(1UL, m1741.Latch("RH IF_LOOPBACK_ENABLE_0"));
            m1741.Driver.SetInternalLoopbackPath(0, false);
            Assert.Equal(0UL, m1741.Latch("RH IF_LOOPBACK_ENABLE_0"));

            var m1740 = Rigs.M1740A.Value;
            // On M1740A the generic call with false sets both IF switches to 1, and the M1740A
            // call with true clears them to 0, so the switches run opposite to the flag.
            m1740.Driver.SetInternalLoopbackPath(0, false);
            Assert.Equal(1UL, m1740.Latch("RH C_IF_TX_SW5_0"));
            Assert.Equal(1UL, m1740.Latch("RH C_IF_RX_SW4_0"));
            m1740.Driver.SetM1740AInternalLoopbackPath(0, true);
            Assert.Equal(0UL, m1740.Latch("RH C_IF_TX_SW5_0"));
            Assert.Equal(0UL, m1740.Latch("RH C_IF_RX_SW4_0"));
        }

        [Fact]
        public void AnalogTestPointsAreMeasuredOnTheirHead()
        {
            var rig = Rigs.M1741A.Value;
            // Only card 1 reads 250 mV, so getting 0.25 V for the point ending in _1 shows it is
            // measured on head 1.
            rig.Cards[1].SetDetectorMillivolts(250);

            Assert.True(rig.Driver.GetAnalogTestPoints(out var names));
            Assert.Equal(new[] { "RH_ABUS_VDET_IF_LOOP_TRIXI_0", "RH_ABUS_VDET_IF_LOOP_TRIXI_1" }, names);
            Assert.True(rig.Driver.MeasureAnalogTestPoint(names[1], out var volts));
            Assert.Equal(0.25, volts, 9);
            // An unknown point returns false instead of throwing.
            Assert.False(rig.Driver.MeasureAnalogTestPoint("RH_NO_SUCH_POINT_0", out _));
        }

        [Fact]
        public void CalibrationTablesKeepTheirValues()
        {
            var driver = Rigs.M1740A.Value.Driver;

            // Table 3 round-trips a single value at index 10 and three values over indexes 20 to
            // 22.
            Assert.True(driver.WriteCalTable(3, 10, 1.5));
            Assert.True(driver.ReadCalTable(3, 10, out var value));
            Assert.Equal(1.5, value);
            Assert.True(driver.WriteCalTable(3, 20, 22, new[] { 1.0, 2.0, 3.0 }));
            Assert.True(driver.ReadCalTable(3, 20, 22, out var values));
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, values);
            // The range 255 to 256 is refused on write, and index -1 is refused on read; both
            // return false.
            Assert.False(driver.WriteCalTable(3, 255, 256, new[] { 1.0, 2.0 }));
            Assert.False(driver.ReadCalTable(3, -1, out _));

            // Restore before any Save fails with a non-empty error, while Save reports an empty
            // string; Clear followed by Restore then brings back the 1.5 saved at index 10.
            Assert.False(driver.ManageCalTable(3, CalTableOperation.Restore, out var error));
            Assert.NotEmpty(error);
            Assert.True(driver.ManageCalTable(3, CalTableOperation.Save, out error));
            Assert.Equal(string.Empty, error);
            driver.ManageCalTable(3, CalTableOperation.Clear, out _);
            driver.ManageCalTable(3, CalTableOperation.Restore, out _);
            driver.ReadCalTable(3, 10, out value);
            Assert.Equal(1.5, value);
        }

        [Fact]
        public void ReadTemperatureReadsTheHeadNow()
        {
            var rig = Rigs.M1740A.Value;
            rig.Cards[0].SetTemperature(30);
            // Each call reads the card, so 30 and then 33.2 come straight through without any
            // caching.
            Assert.Equal(30, rig.Driver.ReadTemperature(0));
            rig.Cards[0].SetTemperature(33.2);
            Assert.Equal(33.2, rig.Driver.ReadTemperature(0), 9);
        }

        [Fact]
        public void MeasureABusReturnsTheModulesSamples()
        {
            var rig = Rigs.M1741A.Value;
            // Node values are kept per card, and only card 1 has VMON_3V3, so sampling it on head
            // 0 throws KeyNotFoundException.
            rig.Cards[1].Nodes["VMON_3V3"] = 3.28;

            Assert.Equal(Enumerable.Repeat(3.28, 4), rig.Driver.MeasureABus(1, "VMON_3V3", 10, 1, 0, 4));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => rig.Driver.MeasureABus(0, "VMON_3V3", 10, 1, 0, 4));
        }

        [Fact]
        public void SequencingIsNotImplemented()
        {
            var driver = Rigs.M1740A.Value.Driver;
            Action[] calls =
            {
                () => driver.BeginSequenceDefinition(0, SequenceConversionMode.Tx),
                () => driver.EndSequenceDefinitionAndProgram(0, default),
                () => driver.StartSequencer(0, SequenceConversionMode.Tx),
                () => driver.StopSequencer(0, SequenceConversionMode.Rx),
                () => driver.IsSequencerRunning(0, SequenceConversionMode.Tx),
                () => driver.CurrentSequencerStep(0, SequenceConversionMode.Rx),
            };
            // Every sequencer method throws CiuFaultException with the same message, whatever its
            // direction or arguments.
            foreach (var call in calls)
                Assert.Equal("Sequencing is not implemented", Assert.Throws<CiuFaultException>(call).Message);
        }
    }
}
