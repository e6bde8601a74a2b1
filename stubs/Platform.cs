// Stand-in for the remote-head platform library: the modem link to a head, head sessions, the
// platform that builds one head controller per session, and a plain compensation model computed
// from what the driver hands it. A small simulation on Stubs.SimulatedCiu; not the real platform.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Stubs;

namespace Keysight.ObtPhysics.NG.E7760x
{
    public delegate bool ModemProxyWait(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout);

    public unsafe delegate void ModemProxyTransfer(RHHardwareControl rhHwCtrl, uint instNum, ushort reg, byte* pData, uint dataSize,
        bool isRead, uint timeout);

    /// <summary>
    /// The link to one head: every register read and write waits on the modem FIFO first, then
    /// transfers through a buffer of the byte count.
    /// </summary>
    public sealed class RHHardwareControl
    {
        private const uint Timeout = 1000;
        private readonly uint deviceId;
        private readonly ModemProxyWait wait;
        private readonly ModemProxyTransfer transfer;

        public RHHardwareControl(uint deviceId, int rfLineId, ModemProxyWait waitDelegate, ModemProxyTransfer transferDelegate)
        {
            this.deviceId = deviceId;
            wait = waitDelegate;
            transfer = transferDelegate;
        }

        public int HwId { get; private set; }

        public void Init() => HwId = Read(SimulatedCiu.HwIdRegister, 1)[0];

        internal byte[] Read(ushort reg, int count)
        {
            var data = new byte[count];
            Transfer(reg, data, true);
            return data;
        }

        internal void Write(ushort reg, params byte[] data) => Transfer(reg, data, false);

        private unsafe void Transfer(ushort reg, byte[] data, bool isRead)
        {
            if (!wait(this, deviceId, isRead, Timeout))
                throw new TimeoutException($"Modem FIFO of head {deviceId} is not ready");
            fixed (byte* pData = data)
            {
                transfer(this, deviceId, reg, pData, (uint)data.Length, isRead, Timeout);
            }
        }

        public void DumpLog(RHSession session) =>
            Trace.TraceInformation($"RH session {session.Id}: hardware ID {session.hwId}");
    }

    public sealed class RHSession : IDisposable
    {
        private readonly RHHardwareControl control;
        private bool disposed;

        public RHSession(RHHardwareControl rhControl, int id, int reserved)
        {
            control = rhControl;
            Id = id;
        }

        public int Id { get; }
        public int hwId => control.HwId;
        public RHHardwareControl RhControl => disposed ? throw new ObjectDisposedException(nameof(RHSession)) : control;

        /// <summary>
        /// Reads one status byte per hwErrors slot and returns how many are nonzero; clear writes
        /// zeros back.
        /// </summary>
        public int GetStatus(uint[] hwErrors, bool clear)
        {
            var status = RhControl.Read(SimulatedCiu.StatusRegister, hwErrors.Length);
            for (int i = 0; i < hwErrors.Length; i++)
                hwErrors[i] = status[i];
            if (clear)
                RhControl.Write(SimulatedCiu.StatusRegister, new byte[hwErrors.Length]);
            return hwErrors.Count(e => e != 0);
        }

        public void Dispose() => disposed = true;
    }

    public static class HwSystemConfig
    {
        public static int MAX_RH;
    }

    public sealed class InstrumentServices
    {
        private static RHSession[] registered = new RHSession[0];
        private readonly List<RhController> controllers = new List<RhController>();

        public static void RegisterRhSessions(RHSession[] sessions) => registered = sessions;

        /// <summary>
        /// The services of the platform built last, for a test or the example to look at its heads.
        /// </summary>
        public static InstrumentServices Latest { get; private set; }

        internal IReadOnlyList<RhController> Controllers => controllers;

        public RhController GetRhController(int head) => controllers[head];

        internal void Build()
        {
            controllers.AddRange(registered.Take(HwSystemConfig.MAX_RH).Select(s => new RhController(s)));
            Latest = this;
        }
    }

    public enum RhIfPortConfig { PrimaryAndDiversity }
    public enum RhTxPortConfig { InternalOnly }
    public enum RhLoPortConfig { PrimaryOnlyPerm }
    public enum RhTxMode { Off }

    public sealed record HwSettings(double Attenuation);

    public class RhCompensatorConfig
    {
        public RhCompensatorConfig(int head, int port, double frequency, double level)
        {
            Head = head;
            Frequency = frequency;
            Level = level;
        }

        public int Head { get; }
        public double Frequency { get; }
        public double Level { get; }
    }

    // The arguments the driver passes as 0 or false are not used by this model.
    public sealed class RhUcCompensatorConfig : RhCompensatorConfig
    {
        public RhUcCompensatorConfig(int head, int port, double frequency, double level, double x, double rms)
            : base(head, port, frequency, level) => RMS = rms;

        public double RMS { get; set; }
    }

    public sealed class RhDcCompensatorConfig : RhCompensatorConfig
    {
        public RhDcCompensatorConfig(int head, int port, double frequency, double level, double x, bool flag, double y, double z)
            : base(head, port, frequency, level) { }
    }

    public interface IRhCompensatorResult { }

    /// <summary>
    /// What the Tx and Rx compensation results have in common: the frequency plan and the settings.
    /// </summary>
    public abstract class RhCompensatorResult : IRhCompensatorResult
    {
        public double IFActualFreq { get; internal set; }
        public double LOFreq { get; internal set; }
        public bool SpectrumReversal { get; internal set; }
        public int Channel { get; internal set; }
        public HwSettings HwSettings { get; internal set; }
    }

    public sealed class RhUcCompensatorResult : RhCompensatorResult
    {
        public double IfPower { get; internal set; }
    }

    public sealed class RhDcCompensatorResult : RhCompensatorResult
    {
        public double RhGain { get; internal set; }
    }

    /// <summary>
    /// A plain model: LO on a 0.5 GHz grid at least 3 GHz from the RF (below it for Tx, above for
    /// Rx), a 10 dB up-converter, a -10 dBm Rx IF target, and a level drift of 0.02 dB per degree
    /// away from 25 degrees when temperature compensation is on.
    /// </summary>
    public sealed class PlatformE7760X
    {
        private const double LoGrid = 0.5e9;
        private const double MinIf = 3e9;
        private const double UpconverterGain = 10;
        private const double MaxOutputLevel = 20;
        private const double RxIfTarget = -10;
        private const double MaxRxGain = 40;
        private const double TemperatureCoefficient = 0.02;
        private const double FlatnessBandwidth = 2e9;

        public InstrumentServices InstrumentServices { get; } = new InstrumentServices();

        public void BuildHardwarePlatform(string configFile, List<string> hardwareInfo, SourceLevels logLevel, string[] inputLogLevels,
            string logFile)
        {
            InstrumentServices.Build();
            for (int i = 0; i < InstrumentServices.Controllers.Count; i++)
                hardwareInfo.Add($"Remote head {i}: hardware ID {InstrumentServices.Controllers[i].HwId}");
        }

        public void UpdateRhOutputPower(RhUcCompensatorConfig config, RhUcCompensatorResult result, bool useTemperatureCompensation)
        {
            var level = config.Level + Drift(config.Head, useTemperatureCompensation);
            Plan(result, config.Frequency, Math.Floor((config.Frequency - MinIf) / LoGrid) * LoGrid);
            result.IfPower = level - UpconverterGain + 20 * Math.Log10(config.RMS);
            result.HwSettings = new HwSettings(MaxOutputLevel - level);
        }

        public void UpdateRhGain(RhDcCompensatorConfig config, double level, RhDcCompensatorResult result, bool useTemperatureCompensation)
        {
            Plan(result, config.Frequency, Math.Ceiling((config.Frequency + MinIf) / LoGrid) * LoGrid);
            result.RhGain = RxIfTarget - level + Drift(config.Head, useTemperatureCompensation);
            result.HwSettings = new HwSettings(MaxRxGain - result.RhGain);
        }

        /// <summary>
        /// The level at the detector: the RF level (plus the Rx gain) less a coupling that rises
        /// with frequency.
        /// </summary>
        public double GetDetectorPowerRef(RhCompensatorConfig config, IRhCompensatorResult result)
        {
            var gain = result is RhDcCompensatorResult rx ? rx.RhGain : 0;
            return config.Level + gain - (10 + config.Frequency / 1e10);
        }

        public double GetDetectorTargetLevel(int head, double frequency, bool isRx) => (isRx ? 0.5 : 0.8) + frequency / 1e11;

        /// <summary>
        /// A single-pole response around the IF centre: magnitude 1 at offset 0, falling smoothly.
        /// </summary>
        public Complex QueryFlatness(int head, IRhCompensatorResult result, int offsetHz) =>
            1 / new Complex(1, offsetHz / FlatnessBandwidth);

        private double Drift(int head, bool useTemperatureCompensation) => useTemperatureCompensation
            ? TemperatureCoefficient * (InstrumentServices.GetRhController(head).GetTemperatureValue(false) - 25)
            : 0;

        /// <summary>
        /// IF = |RF - LO|, inverted when the LO is above the RF; the band is the RF in whole GHz.
        /// </summary>
        private static void Plan(RhCompensatorResult result, double frequency, double lo)
        {
            result.LOFreq = lo;
            result.IFActualFreq = Math.Abs(frequency - lo);
            result.SpectrumReversal = lo > frequency;
            result.Channel = (int)(frequency / 1e9);
        }
    }
}

namespace Keysight.ObtPhysics.NG.Core.DspLib
{
    public static class ComplexExtensions
    {
        public static double Mag(this System.Numerics.Complex value) => value.Magnitude;
    }
}
