// Stand-in for the M9353B card driver (InstrumentFactory, IM9353B and its remote-head API): it
// opens the simulated card of the VISA resource (Stubs.SimulatedCiu) and acts on it. Not the real driver.
using Stubs;

namespace Keysight.ModularInstruments.M9353B
{
    public interface IM9353B
    {
        M9353BModule PrimaryModule { get; }
        IM9353BRemoteHeadApi GetRemoteHead(string name);
        void Close();
    }

    public interface IM9353BRemoteHeadApi
    {
        bool GetDCPowerState();
        void SetDCPowerState(bool state);
        void Close();
        void SetModemRFEnable(bool enable);
        byte[] ReadRegister(ushort reg, uint count);
        void WriteRegister(ushort reg, byte[] data);
        bool IsModemOscillatorStable();
        bool RxFifoReady(uint timeout);
        bool TxFifoReady(uint timeout);
    }

    public sealed class M9353BModule
    {
        internal M9353BModule(SimulatedCiu card)
        {
            SerialNumber = card.SerialNumber;
            Service = new M9353BService(card);
        }

        public string SerialNumber { get; }
        public M9353BService Service { get; }
    }

    public sealed class M9353BService
    {
        private readonly SimulatedCiu card;

        internal M9353BService(SimulatedCiu card) => this.card = card;

        public double[] MeasureABus(string nodeName, int samplePeriod, int averages, int ignoreN, int points) =>
            card.MeasureABus(nodeName, samplePeriod, averages, ignoreN, points);
    }
}

namespace Keysight.ModularInstruments.KtM9353B
{
    using Keysight.ModularInstruments.M9353B;

    public sealed class InstrumentFactory
    {
        public object Create(string resourceName, bool reset, string options) => new Card(SimulatedCiu.For(resourceName));

        private sealed class Card : IM9353B
        {
            private readonly SimulatedCiu card;

            public Card(SimulatedCiu card)
            {
                this.card = card;
                card.Open(this);
                PrimaryModule = new M9353BModule(card);
            }

            public M9353BModule PrimaryModule { get; }

            public IM9353BRemoteHeadApi GetRemoteHead(string name) => name == card.Name ? card : null;

            public void Close() => card.Close(this);
        }
    }
}
