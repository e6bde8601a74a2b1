using System;
using Keysight.ModularInstruments.M9353B;
using Keysight.ModularInstruments.KtM9353B;
using System.Diagnostics;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ModularInstruments.MicroCiuDriver.PxiCiu
{
    /// <summary>
    /// Wraps an M9353B card behind IPxiRhControl, reaching a single head named "RemoteHead1"
    /// through headApi.
    /// </summary>
    public sealed class M9353BWrapper : IPxiRhControl
    {
        private readonly string mVisaResource;
        private IM9353B driver;
        private IM9353BRemoteHeadApi headApi;

        public M9353BWrapper(string visaResource) => mVisaResource = visaResource;

        public void Close()
        {
            // DC power is switched off when the head reports power on; the head handle is always
            // released.
            if (headApi != null)
            {
                if (headApi.GetDCPowerState())
                    headApi.SetDCPowerState(false);
                headApi.Close();
                headApi = null;
            }

            driver?.Close();
        }

        public void Initialize()
        {
            InitPxiDriver(mVisaResource);
            
            // True from the checks means a problem was found; on false the first attempt
            // succeeded.
            if (!InitMicroCiuFunctions())
            {
                return;
            }
            
            Trace.TraceWarning("Problem with startup");
            Trace.TraceInformation("Restarting PXI module");

            // One driver reopen and recheck is allowed; a second failure throws.
            InitPxiDriver(mVisaResource);
            if (!InitMicroCiuFunctions())
            {
                return;
            }

            Trace.TraceError("Unable to initialize PXI Module");
            throw new Exception("Unable to initialize M9353B at address " + mVisaResource);
        }

        public void SetDcPowerState(bool state) => headApi.SetDCPowerState(state);
             
        /// <summary>
        /// Initializes the MicroCIU functions, switches CIU DC power off and checks the modem.
        /// Returns true if a problem was found.
        /// </summary>
        private bool InitMicroCiuFunctions()
        {
            headApi.SetModemRFEnable(true);

            // Make sure CIU DC power is off
            headApi.SetDCPowerState(false);

            var hadError = false;

            // If the modem serial communication is working, there are two checks to perform
            //    1. Chip ID will be 33 for 9353A
            //    2. Revision ID will be 17
            var regValue = headApi.ReadRegister(12175, 1);
          
            if (regValue[0] != 33)
            {
                Trace.TraceWarning("Modem Chip ID incorrect:  " + regValue[0]);
                hadError = true;
            }

            regValue = headApi.ReadRegister(12176, 1);
            if (regValue[0] != 17)
            {
                Trace.TraceWarning("Modem Revision ID incorrect:  " + regValue[0]);
                hadError = true;
            }

            // Now wait a little while for the CIU to stabilize
            // For now do a small loop until we read a valid modem oscillator status byte
            int tryCount = 0;
            bool isStable;
            // The do-while calls the stability check up to 11 times: once, then again while
            // ++tryCount stays at or below 10.
            do
            {
                isStable = headApi.IsModemOscillatorStable();
                if (isStable)
                {
                    break;
                }
            }
            while (++tryCount <= 10);

            if (!isStable)
            {
                Trace.TraceWarning("Modem status byte incorrect:  " + regValue[0]);
                hadError = true;
            }

            return hadError;
        }
        private void InitPxiDriver(string resourceName)
        {
            // Both handles are released and cleared before a new driver is created, so a retry
            // starts from a fresh session.
            if (driver != null)
            {
                headApi?.Close();
                driver.Close();                
                driver = null;
                headApi = null;
            }

            // If the factory does not return an IM9353B, the cast fails and names the type it got.
            driver = (IM9353B)new InstrumentFactory().Create(resourceName, false, string.Empty);
            headApi = driver?.GetRemoteHead("RemoteHead1");
        }

        /// <summary>
        /// pData must hold at least dataSize bytes. The read result is copied byte by byte; a write
        /// is copied into a new array first.
        /// </summary>
        public unsafe void ModemProxyTransferDelegate(RHHardwareControl rhHwCtrl, uint instNum, ushort reg, byte* pData, uint dataSize,
            bool isRead, uint timeout)
        {
            if (isRead)
            {
                var newData = headApi.ReadRegister(reg, dataSize);
                
                for (int i = 0; i < dataSize; i++)
                {
                    *pData++ = newData[i];
                }
            }
            else
            {
                var data = new byte[dataSize];
                for (int i = 0; i < dataSize; i++)
                {
                    data[i] = *pData++;
                }
                
                headApi.WriteRegister(reg, data);
            }
        }

        public bool ModemProxyWaitDelegate(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout) 
            => isRxWait ? headApi.RxFifoReady(timeout) : headApi.TxFifoReady(timeout);

        public double[] MeasureAbus(string nodeName, int samplePeriod, int averages, int ignoreN, int points)
        {
            return driver.PrimaryModule.Service.MeasureABus(nodeName, samplePeriod, averages, ignoreN, points);
        }

        public string ModelNumber => "M9353B";

        public string SerialNumber => driver.PrimaryModule.SerialNumber;        
    }
}
