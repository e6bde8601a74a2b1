// The library's start: a caller's program that connects MicroCiuDriver to simulated cards
// (stubs/) and runs each job once, printing what it returns.
// Usage: dotnet run --project example -- [M9353A|M9353B] [VISA resource ...]
using System;
using System.Linq;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.LORROVIK.mmWave;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.ModularInstruments.MicroCiuDriver;
using Stubs;

var model = args.Length > 0 ? args[0] : "M9353B";
var resources = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "PXI0::2-0.0::INSTR", "PXI0::3-0.0::INSTR" };
const double frequency = 28e9;

// The bench: a voltage on one analog node of each card and a reading on each head's detector.
foreach (var resource in resources)
{
    SimulatedCiu.For(resource).Nodes["VMON_3V3"] = 3.3;
    SimulatedCiu.For(resource).SetDetectorMillivolts(420);
}

try
{
    // The driver prints the platform's hardware lines as it connects.
    var driver = new MicroCiuDriver(resources, model);
    Console.WriteLine($"IsM1740A: {driver.IsM1740A}");
    driver.Initialize();
    driver.PowerOn();
    Console.WriteLine($"Initialized and powered on, {driver.PortsPerHead} ports per head");

    driver.ConfigTxPath("example", "tx", 0, 0, frequency, -10, -3, out var tx, out var txBand);
    Print("Tx", tx, txBand);
    driver.ConfigRxPath("example", "rx", 0, 0, frequency, -40, 8, false, out var rx, out var rxBand);
    Print("Rx", rx, rxBand);
    driver.ConfigTxPathLightWeight(0, 0, frequency, -5, -3);
    Console.WriteLine($"Temperature: {driver.ReadTemperature(0)} C");
    Console.WriteLine($"Detector: {driver.MeasureDetectorLevel(0, Direction.Tx)} V, " +
        $"target power {driver.GetTargetPowerDetectorCal(0, frequency, Direction.Tx)} dBm");

    driver.WriteLatch("RH BD_ATT_MOD_OFFSET_0", 4);
    driver.ReadLatch("RH BD_ATT_MOD_OFFSET_0", out var latch);
    Console.WriteLine($"Latch RH BD_ATT_MOD_OFFSET_0: {latch}");

    driver.GetAnalogTestPoints(out var points);
    driver.MeasureAnalogTestPoint(points[0], out var volts);
    Console.WriteLine($"Test points: {string.Join(", ", points)}; {points[0]}: {volts:F3} V");

    driver.WriteCalTable(1, 5, 0.25);
    driver.ReadCalTable(1, 5, out var calValue);
    Console.WriteLine($"Cal table 1, entry 5: {calValue}");

    Console.WriteLine($"ABus VMON_3V3 on card 0: {string.Join(", ", driver.MeasureABus(0, "VMON_3V3", 10, 1, 0, 3))} V");
    driver.PowerOff();
    Console.WriteLine("Powered off");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static void Print(string path, IFrequencyConversionInfo info, int band)
{
    var offsets = CalibrationCollection.Instance.GetPortCalData("example", path.ToLower()).Levels;
    Console.WriteLine($"{path}: IF {info.IfFrequency / 1e9} GHz, LO {info.LoFrequency / 1e9} GHz, level {info.Level:F2} dBm, " +
        $"inverted {info.SpectrumInverted}, band {band}; offsets first {offsets[0]:F3}, centre {offsets[256]:F3}, last {offsets[510]:F3} dB");
}
