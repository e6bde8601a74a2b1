/*
 * Implements IPxiRhControl for an M9353A through its base driver and the extension driver built on
 * it, using a single remote head. Initialize opens both drivers, stores the name of the first
 * remote head and checks the modem. If the check fails, it reopens the drivers and checks once
 * more, then throws on a second failure. Every later call looks up the head by that stored name,
 * so Initialize must run first. Register transfers copy between the caller's unmanaged buffer and
 * managed arrays. Close switches DC power off before it closes both drivers.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Keysight.KtM9353A;
using Keysight.KtM9353AEx;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.E7760x;

namespace Keysight.ModularInstruments.MicroCiuDriver.PxiCiu
{
    public sealed class M9353AWrapper : IPxiRhControl
    {
        private readonly string mVisaResource;
        /// <summary>
        /// Base driver session; it is cast to its concrete type to reach Close and the instance
        /// that driverEx is built on.
        /// </summary>
        private IKtM9353A driver;
        private Keysight.KtM9353AEx.KtM9353AEx driverEx;
        /// <summary>
        /// Name of the first remote head, set in InitPxiDriver and used as the key for every head
        /// lookup.
        /// </summary>
        private string headName;

        public M9353AWrapper(string visaResource) => mVisaResource = visaResource;
        /// <summary>
        /// Gives the hardware two attempts: a clean check returns at once, otherwise the drivers
        /// are reopened and checked again, and a second failure throws.
        /// </summary>
        public void Initialize()
        {
            InitPxiDriver(mVisaResource);
            if (!InitMicroCiuFunctions())
            {
                return;
            }

            Trace.TraceWarning("Problem with startup");
            Trace.TraceInformation("Restarting PXI module");

            InitPxiDriver(mVisaResource);
            if (InitMicroCiuFunctions())
            {
                Trace.TraceError("Unable to initialize PXI Module");
                throw new Exception("Unable to initialize M9353A at address " + mVisaResource);
            }
        }

        public void SetDcPowerState(bool state)
        {
            // The head is looked up on every call by headName, so InitPxiDriver must have set it.
            var head = driverEx.Service.PrimaryResource.RemoteHeads[headName];
            head.SetDCPowerState(state);
        }

        public void Close()
        {
            // Power is switched off before the drivers close, because switching it goes through
            // the open extension driver.
            SetDcPowerState(false);
            ClosePxiMicroCiu();
        }
        
        #region MicroCIU Functions

        /// <summary>
        /// Reads copy dataSize bytes from the register into the caller's buffer. Writes first copy
        /// the buffer into a new array, because WriteRegister takes a managed array. The read
        /// result must hold at least dataSize bytes.
        /// </summary>
        public unsafe void ModemProxyTransferDelegate(RHHardwareControl rhHwCtrl, uint instNum, ushort reg, byte* pData, uint dataSize,
            bool isRead, uint timeout)
        {
            var head = driverEx.Service.PrimaryResource.RemoteHeads[headName];

            if (isRead)
            {
                head.ReadRegister(reg, dataSize, out var data);

                for (int i = 0; i < dataSize; i++)
                {
                    *pData++ = data[i];
                }
            }
            else
            {
                var data = new byte[dataSize];
                for (int i = 0; i < dataSize; i++)
                {
                    data[i] = *pData++;
                }

                head.WriteRegister(reg, data);
            }
        }

        public bool ModemProxyWaitDelegate(RHHardwareControl rhHwCtrl, uint instNum, bool isRxWait, uint timeout)
        {
            var head = driverEx.Service.PrimaryResource.RemoteHeads[headName];

            // Passes the timeout through and returns the head's ready flag for the receive FIFO
            // when isRxWait is true, otherwise for the transmit FIFO.
            return isRxWait ? head.RxFifoReady(timeout) : head.TxFifoReady(timeout);
        }
          
        private void InitPxiDriver(string resourceName)
        {
            // Closes any session left by an earlier attempt, so a retry from Initialize starts
            // with new driver objects.
            driverEx?.Close();
            driverEx = null;
            ((Keysight.KtM9353A.KtM9353A)driver)?.Close();
            driver = null;

            var initOptions = "QueryInstrStatus=true, Simulate=false, DriverSetup= Model=, Trace=false";
            driver = new Keysight.KtM9353A.KtM9353A(resourceName, true, true, initOptions);
            // The extension driver is built on the base driver's instance, so the base driver must
            // be created first.
            driverEx = new Keysight.KtM9353AEx.KtM9353AEx(((Keysight.KtM9353A.KtM9353A)driver).GetInstance());
            // Pauses briefly after opening, before the IO setting below is changed.
            Delay(100);
            driverEx.Service.PrimaryResource.IO.PeekPokeBar = 4;
            // Only the first remote head is used.
            headName = driverEx.Service.PrimaryResource.RemoteHeads.FirstOrDefault().Name;
        }

        private void ClosePxiMicroCiu()
        {
            driverEx?.Close();
            ((Keysight.KtM9353A.KtM9353A)driver)?.Close();
        }

        /// <summary>
        /// Initializes the MicroCIU functions, switches CIU DC power off and checks the modem.
        /// Returns true if a problem was found.
        /// </summary>
        private bool InitMicroCiuFunctions()
        {
            var head = driverEx.Service.PrimaryResource.RemoteHeads[headName];
            head.SetModemRFEnable(true);
            // Make sure CIU DC power is off
            SetDcPowerState(false);

            var hadError = false;

            // If the modem serial communication is working, there are two checks to perform
            //    1. Chip ID will be 33 for the M9353A
            //    2. Revision ID will be 17
            byte regValue = 0;
            // A read of 33 passes; any other value is logged and marks the attempt as failed, but
            // the checks go on so every problem is logged.
            ReadModemRegister(12175, out regValue);
            if (regValue == 33)
                Trace.TraceInformation("Modem Chip ID correct");
            else
            {
                Trace.TraceWarning("Modem Chip ID incorrect:  " + regValue);
                hadError = true;
            }

            ReadModemRegister(12176, out regValue);
            if (regValue == 17)
                Trace.TraceInformation("Modem Revision ID correct");
            else
            {
                Trace.TraceWarning("Modem Revision ID incorrect:  " + regValue);
                hadError = true;
            }

            // Now wait a little while for the CIU to stabilize
            // For now do a small loop until we read a valid modem oscillator status byte
            int tryCount = 0;
            var isStable = false;
            // Polls at most 10 times with no pause between polls and stops at the first stable
            // reading; for example, a stable third poll leaves tryCount at 3.
            while (!isStable && tryCount < 10)
            {
                isStable = head.IsModemOscillatorStable();
                tryCount++;
            }

            if (isStable)
                Trace.TraceInformation("Modem status byte correct");
            else
            {
                Trace.TraceWarning("Modem status byte incorrect:  " + regValue);
                hadError = true;
            }

            // True means at least one check failed; Initialize uses this to decide whether to
            // retry or throw.
            return hadError;
        }

        /// <summary>
        /// Reads a one-byte block at reg and returns its only element.
        /// </summary>
        private void ReadModemRegister(ushort reg, out byte regValue)
        {
            var head = driverEx.Service.PrimaryResource.RemoteHeads[headName];
            head.ReadRegister(reg, 1, out var regValueBlock);
            regValue = regValueBlock[0];
        }

        private static void Delay(int ms)
        {
            var timer = new Stopwatch();
            timer.Start();
            // Busy-waits on the calling thread, blocking it for at least ms milliseconds.
            do { } while (timer.ElapsedMilliseconds < ms);
        }
        #endregion

        public double[] MeasureAbus(string nodeName, int samplePeriod, int averages, int ignoreN, int points)
        {
            return driverEx.Service.PrimaryResource.ABus.Measure(nodeName, samplePeriod, averages, ignoreN, points);
        }

        #region Properties

        public string ModelNumber => "M9353A";

        /// <summary>
        /// Serial number of the first module in the base driver, which exists only after
        /// Initialize.
        /// </summary>
        public string SerialNumber => driver.Modules.First().SerialNumber;
        #endregion
        
        /// <summary>
        /// Each member is a distinct bit, so values can be combined as flags.
        /// </summary>
        public enum Errors
        {
            PowerUpFailure = 0x01,
            P12Failure = 0x02,
            P12V2Failure = 0x04,
            P12V3Failure = 0x08,
            P36VFailure = 0x10
        };
    }
}
