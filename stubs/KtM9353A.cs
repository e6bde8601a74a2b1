// Stand-in for the M9353A card drivers (KtM9353A and its extended session KtM9353AEx): they open
// the simulated card of the VISA resource (Stubs.SimulatedCiu) and act on it. Not the real drivers.
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace Keysight.KtM9353A
{
    public interface IKtM9353A
    {
        IEnumerable<KtM9353AModule> Modules { get; }
    }

    public sealed class KtM9353AModule
    {
        public string SerialNumber { get; internal set; }
    }

    public sealed class KtM9353A : IKtM9353A
    {
        private readonly SimulatedCiu card;

        /// <summary>
        /// The idQuery, reset and options arguments are ignored in this stub, unlike an IVI.NET
        /// driver constructor, which checks the instrument's identity when idQuery is true and
        /// resets the instrument when reset is true.
        /// </summary>
        public KtM9353A(string resourceName, bool idQuery, bool reset, string options)
        {
            card = SimulatedCiu.For(resourceName);
            card.Open(this);
        }

        public IEnumerable<KtM9353AModule> Modules => new[] { new KtM9353AModule { SerialNumber = card.SerialNumber } };

        public object GetInstance() => card;

        public void Close() => card.Close(this);
    }
}

namespace Keysight.KtM9353AEx
{
    public sealed class KtM9353AEx
    {
        private readonly SimulatedCiu card;

        public KtM9353AEx(object instance)
        {
            card = (SimulatedCiu)instance;
            card.Open(this);
            Service = new KtM9353AExService(card);
        }

        public KtM9353AExService Service { get; }

        public void Close() => card.Close(this);
    }

    public sealed class KtM9353AExService
    {
        internal KtM9353AExService(SimulatedCiu card) => PrimaryResource = new KtM9353AExResource(card);

        public KtM9353AExResource PrimaryResource { get; }
    }

    public sealed class KtM9353AExResource
    {
        internal KtM9353AExResource(SimulatedCiu card)
        {
            RemoteHeads = new KtM9353AExRemoteHeads(card);
            ABus = new KtM9353AExABus(card);
        }

        public KtM9353AExIO IO { get; } = new KtM9353AExIO();
        public KtM9353AExRemoteHeads RemoteHeads { get; }
        public KtM9353AExABus ABus { get; }
    }

    public sealed class KtM9353AExIO
    {
        public int PeekPokeBar { get; set; }
    }

    /// <summary>
    /// The card's remote heads by name; the simulated card has one.
    /// </summary>
    public sealed class KtM9353AExRemoteHeads : IEnumerable<SimulatedCiu>
    {
        private readonly SimulatedCiu[] heads;

        internal KtM9353AExRemoteHeads(SimulatedCiu card) => heads = new[] { card };

        public SimulatedCiu this[string name] => heads.First(h => h.Name == name);

        public IEnumerator<SimulatedCiu> GetEnumerator() => ((IEnumerable<SimulatedCiu>)heads).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class KtM9353AExABus
    {
        private readonly SimulatedCiu card;

        internal KtM9353AExABus(SimulatedCiu card) => this.card = card;

        public double[] Measure(string nodeName, int samplePeriod, int averages, int ignoreN, int points) =>
            card.MeasureABus(nodeName, samplePeriod, averages, ignoreN, points);
    }
}
