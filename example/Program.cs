// The library's start: a caller's program that connects MicroCiuDriver to simulated cards.
// Usage: dotnet run --project example -- [M9353A|M9353B] [VISA resource ...]
using System;
using System.Linq;
using Keysight.ModularInstruments.MicroCiuDriver;

var model = args.Length > 0 ? args[0] : "M9353B";
var resources = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "PXI0::2-0.0::INSTR", "PXI0::3-0.0::INSTR" };

try
{
    // The driver prints the platform's hardware lines as it connects.
    var driver = new MicroCiuDriver(resources, model);
    Console.WriteLine($"IsM1740A: {driver.IsM1740A}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
