// Stand-in for the mmWave library (frequency conversion info, sequencing types, the fault
// exception and the calibration store) and the shared domain library's Direction. Plain types
// that keep what the driver hands them; not the real libraries.
using System;
using System.Collections.Generic;

namespace Keysight.InstrumentServices.Common.Domain
{
    public enum Direction { Tx, Rx }
}

namespace Keysight.LORROVIK.mmWave
{
    public enum SequenceConversionMode { Tx, Rx }

    public enum SequenceTrigger { }

    public interface IFrequencyConversionInfo
    {
        double IfFrequency { get; }
        double Level { get; }
        bool SpectrumInverted { get; }
        double LoFrequency { get; }
    }

    public sealed class FrequencyConversionInfo : IFrequencyConversionInfo
    {
        public double IfFrequency { get; set; }
        public double Level { get; set; }
        public bool SpectrumInverted { get; set; }
        public double LoFrequency { get; set; }
    }

    public sealed class CiuFaultException : Exception
    {
        public CiuFaultException(string message) : base(message) { }
    }
}

namespace Keysight.LORROVIK.mmWave.Calibration
{
    public sealed class PortOffset
    {
        public PortOffset(double[] frequencies, double[] levels)
        {
            Frequencies = frequencies;
            Levels = levels;
        }

        public double[] Frequencies { get; }
        public double[] Levels { get; }
    }

    /// <summary>
    /// Keeps the latest port offsets for each client and logical path.
    /// </summary>
    public sealed class CalibrationCollection
    {
        private readonly Dictionary<(string, string), PortOffset> offsets = new Dictionary<(string, string), PortOffset>();

        public static CalibrationCollection Instance { get; } = new CalibrationCollection();

        public void AddPortCalData(string clientId, string logicalPath, PortOffset offset)
        {
            lock (offsets)
                offsets[(clientId, logicalPath)] = offset;
        }

        public PortOffset GetPortCalData(string clientId, string logicalPath)
        {
            lock (offsets)
                return offsets.TryGetValue((clientId, logicalPath), out var offset) ? offset : null;
        }
    }
}
