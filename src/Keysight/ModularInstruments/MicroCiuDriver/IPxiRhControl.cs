/*
 * Defines one PXI remote-head module's controls: setup and teardown, DC power, modem register
 * transfers and FIFO waits, and analog bus measurement.
 */
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ModularInstruments.MicroCiuDriver
{
    public interface IPxiRhControl
    {
        void Initialize();
        void Close();
        void SetDcPowerState(bool state);
        bool ModemProxyWaitDelegate(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout);

        /// <summary>
        /// pData must address at least dataSize bytes.
        /// </summary>
        unsafe void ModemProxyTransferDelegate(RHHardwareControl rhHwCtrl, uint instNum, ushort reg, byte* pData, uint dataSize,
            bool isRead, uint timeout);

        double[] MeasureAbus(string nodeName, int samplePeriod, int averages, int ignoreN, int points);

        string ModelNumber { get; }
        string SerialNumber { get; }
    }
}
