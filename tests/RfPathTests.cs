/*
 * Compares the driver's Tx and Rx path setup with PlatformE7760X computing the same request
 * directly, and checks the offset table each path stores in CalibrationCollection under its client
 * ID and logical path. PlatformTx and PlatformRx run the platform compensators on a fresh instance
 * and return the plan the driver is held to: IF and LO frequencies, level, spectrum inversion,
 * channel and hardware attenuation. Further tests cover M1740A bandwidth and termination, detector
 * readings per model, detector targets and the temperature cache that feeds compensation.
 */
using System;
using System.Linq;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.ObtPhysics.NG.E7760x;
using Xunit;

namespace Tests
{
    // The heads used here stay at 25 degrees, so temperature compensation changes nothing and the
    // driver's results can be set against the platform's own answer without it.
    public class RfPathTests
    {
        /// <summary>
        /// Tx reference plan for a frequency, level and linear rms factor; callers pass dB values
        /// through 10^(dB/20) first.
        /// </summary>
        private static RhUcCompensatorResult PlatformTx(double frequency, double level, double rms)
        {
            var result = new RhUcCompensatorResult();
            new PlatformE7760X().UpdateRhOutputPower(new RhUcCompensatorConfig(0, 0, frequency, level, 0, rms), result, false);
            return result;
        }

        /// <summary>
        /// Rx reference plan; the level goes both into the config and into UpdateRhGain's second
        /// argument.
        /// </summary>
        private static RhDcCompensatorResult PlatformRx(double frequency, double level)
        {
            var result = new RhDcCompensatorResult();
            new PlatformE7760X().UpdateRhGain(new RhDcCompensatorConfig(0, 0, frequency, level, 0, false, 0, 0), level, result, false);
            return result;
        }

        /// <summary>
        /// Checks 256 frequencies spanning the IF plus or minus half the bandwidth to within 1 Hz;
        /// for example, IF 3e9 with a 1.5e9 bandwidth runs from 2.25e9 to 3.75e9. Levels alternate
        /// between a value at or below zero and a zero. Entry 256, the value paired with the middle
        /// frequency, is 0, and both ends are below 0, so the curve peaks mid-band.
        /// </summary>
        private static void AssertOffsets(string clientId, string logicalPath, double ifFrequency, double bandwidth)
        {
            var offsets = CalibrationCollection.Instance.GetPortCalData(clientId, logicalPath);
            Assert.Equal(256, offsets.Frequencies.Length);
            Assert.Equal(ifFrequency - bandwidth / 2, offsets.Frequencies[0], 1.0);
            Assert.Equal(ifFrequency + bandwidth / 2, offsets.Frequencies[255], 1.0);
            Assert.Equal(0, offsets.Levels[256]);
            Assert.True(offsets.Levels[0] < 0 && offsets.Levels[510] < 0);
            Assert.All(offsets.Levels.Where((_, i) => i % 2 == 0), level => Assert.True(level <= 0));
            Assert.All(offsets.Levels.Where((_, i) => i % 2 == 1), level => Assert.Equal(0, level));
        }

        [Fact]
        public void ConfigTxPathReturnsThePlatformsPlanAndStoresOffsets()
        {
            var rig = Rigs.M1741A.Value;
            // The driver takes rms in dB and the platform takes a linear factor, so -6 becomes
            // 10^(-6/20), about 0.501.
            var expected = PlatformTx(28.2e9, -5, Math.Pow(10, -6 / 20.0));

            rig.Driver.ConfigTxPath("tx", "port0", 0, 0, 28.2e9, -5, -6, out var result, out var band);
            Assert.Equal(expected.IFActualFreq, result.IfFrequency);
            Assert.Equal(expected.LOFreq, result.LoFrequency);
            Assert.Equal(expected.IfPower, result.Level, 9);
            Assert.Equal(expected.SpectrumReversal, result.SpectrumInverted);
            Assert.Equal(expected.Channel, band);
            // The attenuation the driver leaves on head 0 must equal the platform's hardware
            // settings.
            Assert.Equal(expected.HwSettings, rig.Heads.GetRhController(0).Atten);
            AssertOffsets("tx", "port0", result.IfFrequency, 1.5e9);

            // An rms above 1 is a magnitude in dB.
            rig.Driver.ConfigTxPath("tx", "port0", 0, 0, 28.2e9, -5, 6, out var positive, out _);
            // +6 gives the same level as the -6 call above, so both produce one plan.
            Assert.Equal(result.Level, positive.Level, 9);
        }

        [Fact]
        public void ConfigTxPathLightWeightSetsTheAttenuation()
        {
            var rig = Rigs.M1741A.Value;
            rig.Driver.ConfigTxPathLightWeight(0, 0, 30e9, 3, -2);
            // The light-weight call returns nothing, so only the head's attenuation is compared,
            // with -2 dB converted to a linear factor.
            Assert.Equal(PlatformTx(30e9, 3, Math.Pow(10, -2 / 20.0)).HwSettings, rig.Heads.GetRhController(0).Atten);
        }

        [Fact]
        public void ConfigRxPathSetsGainAndTermination()
        {
            var rig = Rigs.M1741A.Value;
            var head = rig.Heads.GetRhController(0);
            // A PAPR between 0 and 1 is raised to 1.
            var expected = PlatformRx(26e9, -30 + 1);

            rig.Driver.ConfigRxPath("rx", "port1", 0, 1, 26e9, -30, 0.5, true, out var result, out var band);
            // Setting up an Rx path turns the head's Tx mode off.
            Assert.Equal(RhTxMode.Off, head.TxMode);
            Assert.Equal(expected.HwSettings, head.Atten);
            Assert.Equal(-30 + expected.RhGain, result.Level, 9);
            Assert.Equal(expected.IFActualFreq, result.IfFrequency);
            Assert.Equal(expected.LOFreq, result.LoFrequency);
            Assert.True(result.SpectrumInverted);
            Assert.Equal(expected.Channel, band);
            // Terminating the input sets this override latch on head 0 to 1, and the unterminated
            // call below clears it to 0.
            Assert.Equal(1UL, rig.Latch("RH X_B_NC_OVERRIDE_OUT1_0"));
            AssertOffsets("rx", "port1", result.IfFrequency, 1.5e9);

            rig.Driver.ConfigRxPath("rx", "port1", 0, 1, 26e9, -30, 0.5, false, out _, out _);
            Assert.Equal(0UL, rig.Latch("RH X_B_NC_OVERRIDE_OUT1_0"));
        }

        [Fact]
        public void M1740APathsUseItsBandwidthAndTermination()
        {
            var rig = Rigs.M1740A.Value;

            // On M1740A the 28 GHz Tx path stores offsets over 0.8 GHz, and the 39 GHz Rx path
            // over 1.4 GHz, instead of the 1.5 GHz used on M1741A.
            rig.Driver.ConfigTxPath("m1740", "below", 0, 0, 28e9, 0, 1, out var below, out _);
            AssertOffsets("m1740", "below", below.IfFrequency, 0.8e9);

            rig.Driver.ConfigRxPath("m1740", "above", 0, 0, 39e9, -30, 0, true, out var above, out _);
            AssertOffsets("m1740", "above", above.IfFrequency, 1.4e9);
            // Terminating the M1740A input sets this switch latch on head 0 to 1.
            Assert.Equal(1UL, rig.Latch("RH X_A_SP4T_TX_OUT_V21_CTRL_0"));

            // An M1740A head leaves the termination as it is when the input is not terminated.
            rig.Driver.ConfigRxPath("m1740", "above", 0, 0, 39e9, -30, 0, false, out _, out _);
            Assert.Equal(1UL, rig.Latch("RH X_A_SP4T_TX_OUT_V21_CTRL_0"));
        }

        [Fact]
        public void MeasureDetectorLevelByModel()
        {
            var m1741 = Rigs.M1741A.Value;
            m1741.Cards[0].SetDetectorMillivolts(600);
            // 600 mV reads as 0.6 V, and measuring Tx leaves the M1741A loopback enable at 0.
            Assert.Equal(0.6, m1741.Driver.MeasureDetectorLevel(0, Direction.Tx), 9);
            Assert.Equal(0UL, m1741.Latch("RH IF_LOOPBACK_ENABLE_0"));
            m1741.Driver.SetInternalLoopbackPath(0, true);
            // Measuring Rx keeps the loopback enabled; it is switched off afterwards so later
            // tests on the shared rig find it off.
            m1741.Driver.MeasureDetectorLevel(0, Direction.Rx);
            Assert.Equal(1UL, m1741.Latch("RH IF_LOOPBACK_ENABLE_0"));
            m1741.Driver.SetInternalLoopbackPath(0, false);

            var m1740 = Rigs.M1740A.Value;
            // On M1740A the detector reading comes from ABUS latches in millivolts: latch 9 gives
            // 1.203 V for Rx and latch 12 gives 0.8 V for Tx.
            m1740.Driver.WriteLatch("RH UW_ABUS_9_0", 1203);
            m1740.Driver.WriteLatch("RH UW_ABUS_12_0", 800);
            Assert.Equal(1.203, m1740.Driver.MeasureDetectorLevel(0, Direction.Rx), 9);
            Assert.Equal(0.8, m1740.Driver.MeasureDetectorLevel(0, Direction.Tx), 9);
        }

        [Fact]
        public void DetectorTargetsAreThePlatforms()
        {
            var driver = Rigs.M1741A.Value.Driver;
            var platform = new PlatformE7760X();
            // The long fraction makes sure both sides use the same frequency; the driver's
            // references equal the platform's rounded to three decimals, so -12.34567 would become
            // -12.346.
            const double frequency = 28.123456789e9;

            var tx = PlatformTx(frequency, -20, 1);
            var txRef = platform.GetDetectorPowerRef(new RhUcCompensatorConfig(0, 0, frequency, -20, 0, 1), tx);
            Assert.Equal(Math.Round(txRef, 3), driver.GetTargetPowerDetectorCal(0, frequency, Direction.Tx));
            var rx = PlatformRx(frequency, -20);
            var rxRef = platform.GetDetectorPowerRef(new RhDcCompensatorConfig(0, 0, frequency, -20, 0, false, 0, 0), rx);
            Assert.Equal(Math.Round(rxRef, 3), driver.GetTargetPowerDetectorCal(0, frequency, Direction.Rx));

            // Target voltages match the platform exactly, with true passed for Rx and false for
            // Tx.
            Assert.Equal(platform.GetDetectorTargetLevel(0, frequency, true), driver.GetDetectorTargetVoltageLevel(0, frequency, Direction.Rx));
            Assert.Equal(platform.GetDetectorTargetLevel(0, frequency, false), driver.GetDetectorTargetVoltageLevel(0, frequency, Direction.Tx));
        }

        [Fact]
        public void TemperatureIsReadOnceInFiveMinutesAndCompensated()
        {
            // Head 1 is configured nowhere else, so the first configuration below is its first.
            var rig = Rigs.M1741A.Value;
            var head = rig.Heads.GetRhController(1);
            // The platform plan at the heads' 25 degrees serves as the uncompensated reference.
            var uncorrected = PlatformTx(28e9, 0, 1).HwSettings;
            rig.Cards[1].SetTemperature(35);
            // This direct read of 35 does not settle the reading that configuration uses, since
            // the call below still picks up 45.
            rig.Driver.ReadTemperature(1);

            // The first configuration of the head reads it afresh and corrects for it.
            rig.Cards[1].SetTemperature(45);
            rig.Driver.ConfigTxPathLightWeight(1, 0, 28e9, 0, 1);
            Assert.Equal(45, head.GetTemperatureValue(false));
            var corrected = head.Atten;
            Assert.NotEqual(uncorrected, corrected);

            // Within five minutes the last reading is used.
            rig.Cards[1].SetTemperature(25);
            rig.Driver.ConfigTxPathLightWeight(1, 0, 28e9, 0, 1);
            Assert.Equal(corrected, head.Atten);

            // With compensation off, the attenuation equals the reference plan and the stored
            // temperature stays 45, so no read happens; the finally block turns compensation back
            // on for the shared rig.
            rig.Driver.UseTemperatureCompensation = false;
            try
            {
                rig.Driver.ConfigTxPathLightWeight(1, 0, 28e9, 0, 1);
                Assert.Equal(uncorrected, head.Atten);
                Assert.Equal(45, head.GetTemperatureValue(false));
            }
            finally
            {
                rig.Driver.UseTemperatureCompensation = true;
            }
        }
    }
}
