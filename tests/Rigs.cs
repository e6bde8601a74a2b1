using System;
using System.Linq;
using Keysight.ModularInstruments.MicroCiuDriver;
using Keysight.ObtPhysics.NG.E7760x;
using Stubs;
using Xunit;

// The platform and the calibration store are singletons: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public record Rig(MicroCiuDriver Driver, InstrumentServices Heads, SimulatedCiu[] Cards)
    {
        public ulong Latch(string name)
        {
            Driver.ReadLatch(name, out var value);
            return value;
        }
    }

    /// <summary>
    /// Connected and initialized drivers that tests share, since connecting waits two seconds a head.
    /// </summary>
    public static class Rigs
    {
        // Two M9353B cards with heads that are not ID 233 (M1741A type); head 1 is left to the
        // temperature test, so no other test configures it.
        public static readonly Lazy<Rig> M1741A = new Lazy<Rig>(() => Connect("M9353B", 65, true, "rig-b0", "rig-b1"));

        // One M9353A card with an ID 233 head (M1740A).
        public static readonly Lazy<Rig> M1740A = new Lazy<Rig>(() => Connect("M9353A", 233, true, "rig-a0"));

        public static Rig Connect(string model, byte hwId, bool initialize, params string[] resources)
        {
            var cards = resources.Select(SimulatedCiu.For).ToArray();
            foreach (var card in cards)
                card.Registers[SimulatedCiu.HwIdRegister] = hwId;
            var driver = new MicroCiuDriver(resources, model);
            var heads = InstrumentServices.Latest;
            if (initialize)
                driver.Initialize();
            return new Rig(driver, heads, cards);
        }
    }
}
