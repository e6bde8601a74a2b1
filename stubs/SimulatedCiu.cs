// Stand-in: a simulated PXI CIU card with its one remote head, the device that both card-driver
// stand-ins (KtM9353A and KtM9353B) act on. A plain simulation, not the hardware.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.M9353B;

namespace Stubs
{
    public sealed class SimulatedCiu : IM9353BRemoteHeadApi
    {
        // Head registers the platform stand-in reads and writes through the modem link.
        public const ushort HwIdRegister = 0x100;
        public const ushort StatusRegister = 0x101;
        public const ushort TemperatureRegister = 0x110;
        public const ushort RfPowerRegister = 0x112;
        public const ushort DetectorRegister = 0x114;

        private static readonly Dictionary<string, SimulatedCiu> cards = new Dictionary<string, SimulatedCiu>();
        private readonly HashSet<object> holders = new HashSet<object>();

        private SimulatedCiu(string visaResource)
        {
            SerialNumber = "SIM-" + visaResource;
            Registers[12175] = 33;
            Registers[12176] = 17;
            SetTemperature(25.0);
        }

        /// <summary>
        /// The one card behind a VISA resource name, made on first use and kept across opens.
        /// </summary>
        public static SimulatedCiu For(string visaResource)
        {
            lock (cards)
            {
                if (!cards.TryGetValue(visaResource, out var card))
                    cards[visaResource] = card = new SimulatedCiu(visaResource);
                return card;
            }
        }

        public byte[] Registers { get; } = new byte[0x10000];
        public Dictionary<string, double> Nodes { get; } = new Dictionary<string, double>();
        public string Name => "RemoteHead1";
        public string SerialNumber { get; }
        public bool IsOpen => holders.Count > 0;
        public bool DcPower { get; private set; }
        public bool ModemRfEnabled { get; private set; }

        public void SetTemperature(double degrees) =>
            BinaryPrimitives.WriteInt16LittleEndian(Registers.AsSpan(TemperatureRegister), (short)(degrees * 10));

        public void SetDetectorMillivolts(short millivolts) =>
            BinaryPrimitives.WriteInt16LittleEndian(Registers.AsSpan(DetectorRegister), millivolts);

        internal void Open(object driver) => holders.Add(driver);
        internal void Close(object driver) => holders.Remove(driver);

        public bool GetDCPowerState() => DcPower;
        public void SetDCPowerState(bool state) => DcPower = state;
        public void SetModemRFEnable(bool enable) => ModemRfEnabled = enable;
        public bool IsModemOscillatorStable() => ModemRfEnabled;
        public bool RxFifoReady(uint timeout) => true;
        public bool TxFifoReady(uint timeout) => true;

        // The simulated head holds no handle of its own; the card is released by its driver.
        public void Close() { }

        public byte[] ReadRegister(ushort reg, uint count) => Registers.AsSpan(reg, (int)count).ToArray();
        public void ReadRegister(ushort reg, uint count, out byte[] data) => data = ReadRegister(reg, count);
        public void WriteRegister(ushort reg, byte[] data) => data.CopyTo(Registers, reg);

        public double[] MeasureABus(string nodeName, int samplePeriod, int averages, int ignoreN, int points) =>
            Enumerable.Repeat(Nodes[nodeName], points).ToArray();
    }
}
