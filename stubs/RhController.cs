// Stand-in for the remote-head platform's head controller, its latches and its diagnostics
// (test points, calibration tables, latches by name). A plain simulation that keeps what the
// driver sets and reads the head's registers through the modem link; not the real platform.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Keysight.ObtPhysics.NG.Core.IO;
using Stubs;

namespace Keysight.ObtPhysics.NG.E7760x
{
    public interface IHwController
    {
        string GetAssemblyHeader();
    }

    public class RhController
    {
        private readonly RHSession session;
        private readonly Dictionary<string, Latch> latches = new Dictionary<string, Latch>();
        private double? temperature;

        internal RhController(RHSession session) => this.session = session;

        public int HwId => session.hwId;
        internal IEnumerable<string> LatchNames => latches.Keys;
        public (RhIfPortConfig, RhIfPortConfig)? IfPorts { get; private set; }
        public RhTxPortConfig? TxPort { get; private set; }
        public (RhLoPortConfig, RhLoPortConfig)? LoPorts { get; private set; }
        public RhTxMode? TxMode { get; private set; }
        public HwSettings Atten { get; private set; }

        public void ConfigureIfPort(RhIfPortConfig primary, RhIfPortConfig diversity) => IfPorts = (primary, diversity);
        public void ConfigureTxPort(RhTxPortConfig port) => TxPort = port;
        public void ConfigureLoPort(RhLoPortConfig primary, RhLoPortConfig diversity) => LoPorts = (primary, diversity);
        public void SetTxMode(RhTxMode mode) => TxMode = mode;
        public void SetAtten(HwSettings settings) => Atten = settings;

        public void SetInitialState()
        {
            TxMode = null;
            Atten = null;
        }

        public void SetRfPower(bool on) => session.RhControl.Write(SimulatedCiu.RfPowerRegister, (byte)(on ? 1 : 0));

        public Latch GetLatch(string name)
        {
            if (!latches.TryGetValue(name, out var latch))
                latches[name] = latch = new Latch();
            return latch;
        }

        /// <summary>
        /// Reads the head's temperature when forced or never read before; otherwise the last reading.
        /// </summary>
        public double GetTemperatureValue(bool forceUpdate)
        {
            if (forceUpdate || temperature == null)
                temperature = ReadShort(SimulatedCiu.TemperatureRegister) / 10.0;
            return temperature.Value;
        }

        internal double ReadDetectorVolts() => ReadShort(SimulatedCiu.DetectorRegister) / 1000.0;

        private short ReadShort(ushort reg) => BinaryPrimitives.ReadInt16LittleEndian(session.RhControl.Read(reg, 2));
    }

    public enum CalTableOperation { Clear, Save, Restore }

    public sealed class ServerDebugSupport
    {
        private const string TestpointPrefix = "RH_ABUS_VDET_IF_LOOP_TRIXI_";
        private const int CalTableLength = 256;
        private readonly PlatformE7760X platform;
        private readonly Dictionary<int, double[]> tables = new Dictionary<int, double[]>();
        private readonly Dictionary<int, double[]> saved = new Dictionary<int, double[]>();

        public ServerDebugSupport(PlatformE7760X platform) => this.platform = platform;

        private IReadOnlyList<RhController> Heads => platform.InstrumentServices.Controllers;

        public bool GetTestpointNames(out string[] names)
        {
            names = Enumerable.Range(0, Heads.Count).Select(i => TestpointPrefix + i).ToArray();
            return true;
        }

        public bool ReadTestpoint(string name, out double value)
        {
            GetTestpointNames(out var names);
            var head = Array.IndexOf(names, name);
            value = head < 0 ? 0 : Heads[head].ReadDetectorVolts();
            return head >= 0;
        }

        public bool GetLatchNames(out string[] names)
        {
            names = Heads.SelectMany(h => h.LatchNames).ToArray();
            return true;
        }

        public bool WriteLatch(string name, ulong value)
        {
            var latch = FindLatch(name);
            latch?.Write(value);
            return latch != null;
        }

        public bool ReadLatch(string name, out ulong value)
        {
            var latch = FindLatch(name);
            value = latch?.Value ?? 0;
            return latch != null;
        }

        /// <summary>
        /// The latch of the head that the name's trailing number gives; null without one.
        /// </summary>
        private Latch FindLatch(string name)
        {
            var digits = string.Concat(name.Reverse().TakeWhile(char.IsDigit).Reverse());
            return int.TryParse(digits, out var head) && head < Heads.Count ? Heads[head].GetLatch(name) : null;
        }

        public bool ReadCalTable(int table, int index, out double value)
        {
            var ok = ReadCalTable(table, index, index, out var values);
            value = ok ? values[0] : 0;
            return ok;
        }

        /// <summary>
        /// Reads entries startIndex to endIndex, both included.
        /// </summary>
        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            var ok = InRange(startIndex, endIndex);
            values = ok ? Table(table)[startIndex..(endIndex + 1)] : null;
            return ok;
        }

        public bool WriteCalTable(int table, int index, double value) => WriteCalTable(table, index, index, new[] { value });

        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            if (!InRange(startIndex, endIndex) || values.Length != endIndex - startIndex + 1)
                return false;
            values.CopyTo(Table(table), startIndex);
            return true;
        }

        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            errStr = null;
            switch (operation)
            {
                case CalTableOperation.Clear:
                    Array.Clear(Table(table));
                    return true;
                case CalTableOperation.Save:
                    saved[table] = (double[])Table(table).Clone();
                    return true;
                default:
                    if (!saved.TryGetValue(table, out var copy))
                    {
                        errStr = $"Cal table {table} has no saved copy to restore";
                        return false;
                    }
                    copy.CopyTo(Table(table), 0);
                    return true;
            }
        }

        private static bool InRange(int startIndex, int endIndex) => 0 <= startIndex && startIndex <= endIndex && endIndex < CalTableLength;

        private double[] Table(int table) => tables.TryGetValue(table, out var values) ? values : tables[table] = new double[CalTableLength];
    }
}

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// One named head setting; a write is ignored while the latch is locked.
    /// </summary>
    public sealed class Latch
    {
        public ulong Value { get; private set; }
        public bool Lock { get; set; }

        public void Write(ulong value)
        {
            if (!Lock)
                Value = value;
        }

        public void Write(int value) => Write((ulong)value);
    }
}
