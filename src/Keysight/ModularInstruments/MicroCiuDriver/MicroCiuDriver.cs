/*
 * Drives a set of remote heads, each reached through one VISA resource. The constructor creates
 * one controller and one RH session per resource, registers the sessions, and builds the platform.
 * From then on, per-head work goes through the platform's InstrumentServices controllers, indexed
 * the same way as the sessions. Calls are meant to run in this order: construct, Initialize,
 * PowerOn, then path configuration and measurements, and PowerOff last, since it disposes the
 * sessions. ConfigTxPath and ConfigRxPath compute a compensation, apply its attenuator settings
 * and store a 256-point flatness table in CalibrationCollection. Test points, cal tables and
 * latches are forwarded to ServerDebugSupport or written to latches directly.
 */
using Keysight.LORROVIK.mmWave;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.ModularInstruments.MicroCiuDriver.PxiCiu;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.Core;
using Keysight.ObtPhysics.NG.Core.DspLib;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.E7760x;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Keysight.ModularInstruments.MicroCiuDriver
{
	public class MicroCiuDriver
	{
		private ServerDebugSupport DiagnosticsSupport { get; }

		/// <summary>
		/// Only used by Bandwidth for M1740A heads: below this frequency the bandwidth is 0.8e9, at
		/// or above it 1.4e9.
		/// </summary>
		private const double M1740A_CBW_CUTOFF_FREQ = 30.4e9;

		/// <summary>
		/// Filled slot by slot by InitSession while the constructor builds the sessions, so index i
		/// here and in sessions refers to the same resource.
		/// </summary>
		private readonly IPxiRhControl[] controllers;

		private readonly RHSession[] sessions;
		private readonly PlatformE7760X platform;

		public bool IsM1740A { get; }

		/// <summary>
		/// Taken only by ConfigTxPath, ConfigTxPathLightWeight and ConfigRxPath. It keeps each
		/// temperature read, compensation and attenuator write for a head from interleaving with
		/// another configuration call.
		/// </summary>
		readonly object rrhLock = new object();

		/// <summary>
		/// One timestamp per head for ForceTemperatureUpdate. MinValue makes the first check for
		/// every head return true, and a head index above 7 throws IndexOutOfRangeException there.
		/// </summary>
		readonly DateTime[] lastMeasurement = new DateTime[8] { DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue };

		/// <summary>
		/// Keys 0 to 8 all start as null, and no shown method sets a value. So the Tx and Rx checks
		/// in the configuration methods see null and add nothing to the result lists, while a head
		/// index outside 0 to 8 makes those lookups throw KeyNotFoundException.
		/// </summary>
		public readonly Dictionary<int, SequenceConversionMode?> mSequenceDefinition = new Dictionary<int, SequenceConversionMode?>(16)
		{
			{ 0, null }, { 1, null }, { 2, null }, { 3, null }, { 4, null }, { 5, null }, { 6, null }, { 7, null }, { 8, null }
		};

		readonly Dictionary<int, int[]> mTxSeqStepOffsets = new Dictionary<int, int[]>(8);
		/// <summary>
		/// Per-head compensation results, appended to by ConfigTxPath only when that head's entry
		/// in mSequenceDefinition equals Tx; mRxSeqCompResults is used the same way by ConfigRxPath
		/// for Rx.
		/// </summary>
		readonly Dictionary<int, List<IRhCompensatorResult>> mTxSeqCompResults = new Dictionary<int, List<IRhCompensatorResult>>(8);

		readonly Dictionary<int, int[]> mRxSeqStepOffsets = new Dictionary<int, int[]>(8);
		readonly Dictionary<int, List<IRhCompensatorResult>> mRxSeqCompResults = new Dictionary<int, List<IRhCompensatorResult>>(8);

		/// <summary>
		/// Every failure is printed to the console and rethrown unchanged, so a partly built driver
		/// is never returned.
		/// </summary>
		public MicroCiuDriver(IReadOnlyCollection<string> visaResources, string ciuModel)
		{
			try
			{
				// The array must exist before the Select below, because InitSession stores each
				// controller into it by index.
				this.controllers = new IPxiRhControl[visaResources.Count];
				// ToArray runs InitSession at once, one resource at a time in collection order, so
				// the controllers and sessions are complete before the platform is built.
				this.sessions = visaResources.Select((t, i) => this.InitSession(i, t, ciuModel)).ToArray();

				// Register the sessions in our singleton
				Keysight.ObtPhysics.NG.E7760x.InstrumentServices.RegisterRhSessions(this.sessions);

				// The head count comes from the resource count, e.g. three VISA resources give
				// MAX_RH = 3.
				HwSystemConfig.MAX_RH = this.sessions.Length;

				var hardwareInfo = new List<string>();
				var inputLogLevels = new string[0];
				// microCIU initialization
				this.platform = new PlatformE7760X();
				// hardwareInfo is passed in empty and printed line by line after the call.
				this.platform.BuildHardwarePlatform(string.Empty, hardwareInfo, SourceLevels.Information, inputLogLevels, "");
				this.DiagnosticsSupport = new ServerDebugSupport(this.platform);
				// Only the first session's log is dumped; with an empty resource collection this
				// index throws.
				this.sessions[0].RhControl.DumpLog(this.sessions[0]);
				for (int i = 0; i < hardwareInfo.Count; i++)
				{
					Console.WriteLine(hardwareInfo[i]);
				}
				UseTemperatureCompensation = true;
				// The model is decided from the first head only; Bandwidth, the loopback switches
				// and path termination then treat every head as that model.
				this.IsM1740A = this.sessions[0].hwId == 233;
			}
			catch (Exception ex) { Console.WriteLine(ex); throw; }
		}

		public int PortsPerHead { get; set; }

		public bool UseTemperatureCompensation { get; set; }

		/// <summary>
		/// Per head: heads whose HwId is not 233 have the DC power that InitSession switched on
		/// turned off again, followed by a 2 s wait each. Then IF and Tx ports are configured.
		/// Last, non-233 heads enable their cable-loss offset latch, while 233 heads set the LO
		/// port instead.
		/// </summary>
		public void Initialize()
		{
			PortsPerHead = 2;

			for (int i = 0; i < this.sessions.Length; i++)
			{
				var rrhController = this.platform.InstrumentServices.GetRhController(i);
				if (rrhController.HwId != 233)
				{
					controllers[i].SetDcPowerState(false);
					Thread.Sleep(2000);
				}
				rrhController.ConfigureIfPort(RhIfPortConfig.PrimaryAndDiversity, RhIfPortConfig.PrimaryAndDiversity);
				rrhController.ConfigureTxPort(RhTxPortConfig.InternalOnly);
				if (rrhController.HwId != 233)
					rrhController.GetLatch($"RH BD_ENABLE_CABLE_LOSS_OFFSET_{i}").Write(1);
				else
					rrhController.ConfigureLoPort(RhLoPortConfig.PrimaryOnlyPerm, RhLoPortConfig.PrimaryOnlyPerm);
			}
		}

		/// <summary>
		/// Turns RF power on, applies the initial state and forces a temperature reading on each
		/// head in turn.
		/// </summary>
		public void PowerOn()
		{
			for (int i = 0; i < this.sessions.Length; i++)
			{
				var rrhController = this.platform.InstrumentServices.GetRhController(i);
				rrhController.SetRfPower(true);
				rrhController.SetInitialState();
				rrhController.GetTemperatureValue(true);
			}
		}

		/// <summary>
		/// Returns true at most once per five minutes per head, and moves that head's timestamp
		/// when it does. For example, with a stamp at t, a call at t+4 min returns false and a call
		/// at t+5 min 1 s returns true. It always returns false while temperature compensation is
		/// off.
		/// </summary>
		private bool ForceTemperatureUpdate(int headIndex)
		{
			if (!UseTemperatureCompensation) return false;

			if (DateTime.Now <= lastMeasurement[headIndex] + TimeSpan.FromMinutes(5)) return false;

			lastMeasurement[headIndex] = DateTime.Now;
			return true;
		}

		public void SetAddModOffset(int headIndex, int offset)
		{
			string latchName = $"RH BD_ATT_MOD_OFFSET_{headIndex}";
			// A negative offset wraps through the unsigned cast, e.g. -1 becomes
			// 0xFFFFFFFFFFFFFFFF.
			ulong value = (ulong)offset;
			var controller = this.platform.InstrumentServices.GetRhController(headIndex);
			controller.GetLatch(latchName).Write(value);
		}

		public bool GetAnalogTestPoints(out string[] names)
		{
			return this.DiagnosticsSupport.GetTestpointNames(out names);
		}

		/// <summary>
		/// Averages ten readings. On the first failed read it stops and returns false, but the
		/// divisor stays 10, e.g. three readings of 1.0 then a failure give value = 0.3.
		/// </summary>
		public bool MeasureAnalogTestPoint(string name, out double value)
		{
			bool success = true;
			double sum = 0;
			for (int i = 1; i <= 10; ++i)
			{
				double reading;
				success = this.DiagnosticsSupport.ReadTestpoint(name, out reading);
				if (!success)
					break;

				sum += reading;
			}

			value = sum / 10;
			return success;
		}

		public bool ReadCalTable(int table, int index, out double value)
		{
			return this.DiagnosticsSupport.ReadCalTable(table, index, out value);
		}
		
		public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
		{
			return this.DiagnosticsSupport.ReadCalTable(table, startIndex, endIndex, out values);
		}

		public bool WriteCalTable(int table, int index, double value)
		{
			return this.DiagnosticsSupport.WriteCalTable(table, index, value);
		}

		public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
		{
			return this.DiagnosticsSupport.WriteCalTable(table, startIndex, endIndex, values);
		}

		public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
		{
			bool status = this.DiagnosticsSupport.ManageCalTable(table, operation, out errStr);

			// A null error string from the diagnostics layer is turned into an empty string.
			if (string.IsNullOrEmpty(errStr))
				errStr = string.Empty;

			return status;
		}

		public void GetLatchNames(out string[] names)
		{
			this.DiagnosticsSupport.GetLatchNames(out names);
		}

		/// <summary>
		/// This and the next three latch methods take the head index from the last character of the
		/// name. Only heads 0 to 9 can be reached, and a name not ending in a digit throws
		/// FormatException.
		/// </summary>
		public void WriteLatchLock(string latchName, bool state)
		{
			int head = int.Parse(latchName.Substring(latchName.Length - 1));
			this.platform.InstrumentServices.GetRhController(head).GetLatch(latchName).Lock = state;
		}

		public void WriteLatch(string latchName, ulong value)
		{
			int head = int.Parse(latchName.Substring(latchName.Length - 1));
			this.platform.InstrumentServices.GetRhController(head).GetLatch(latchName).Write(value);
		}

		public void ReadLatchLock(string latchName, out bool state)
		{
			int head = int.Parse(latchName.Substring(latchName.Length - 1));
			Latch latch = this.platform.InstrumentServices.GetRhController(head).GetLatch(latchName);
			state = latch.Lock;
		}

		public void ReadLatch(string latchName, out ulong value)
		{
			int head = int.Parse(latchName.Substring(latchName.Length - 1));
			Latch latch = this.platform.InstrumentServices.GetRhController(head).GetLatch(latchName);
			value = latch.Value;
		}

		public double MeasureDetectorLevel(int headIndex, Keysight.InstrumentServices.Common.Domain.Direction direction)
		{
			if (!IsM1740A)
				return MeasureM1741ADetectorLevel(headIndex, direction);
			else
				return MeasureM1740ADetectorLevel(headIndex, direction);
		}


		/// <summary>
		/// The direction argument is not read here.
		/// </summary>
		private double MeasureM1741ADetectorLevel(int headIndex, Keysight.InstrumentServices.Common.Domain.Direction direction)
		{
			string nodeName = $"RH_ABUS_VDET_IF_LOOP_TRIXI_{headIndex}";

			// Enable IF loopback path if it isn't already enabled
			bool forcedLoopback = !this.IsM1741AInLoopbackPath(headIndex);
			try
			{
				this.SetInternalLoopbackPath(headIndex, true);

				double voltsSum = 0;
				for (int i = 0; i < 3; i++)
				{
					double volts;
					if (!this.DiagnosticsSupport.ReadTestpoint(nodeName, out volts))
						throw new Exception($"Unable to read testpoint {nodeName}");
					voltsSum += volts;
				}
				// Plain mean of three test-point readings, e.g. 0.30, 0.31 and 0.32 give 0.31.
				voltsSum /= 3;
				return voltsSum;
			}
			finally
			{
				if (forcedLoopback)
				{
					// Restore Loopback to NOT
					this.SetInternalLoopbackPath(headIndex, false);
				}
			}
		}



		/// <summary>
		/// Direction picks the analog bus node: 9 for Rx, 12 otherwise.
		/// </summary>
		private double MeasureM1740ADetectorLevel(int headIndex, Keysight.InstrumentServices.Common.Domain.Direction direction)
		{
			string nodeName;
			if (direction == Keysight.InstrumentServices.Common.Domain.Direction.Rx)
				nodeName = $"RH UW_ABUS_9_{headIndex}";
			else
				nodeName = $"RH UW_ABUS_12_{headIndex}";

			double voltsSum = 0;
			for (int i = 0; i < 3; i++)
			{
				Latch latch = this.platform.InstrumentServices.GetRhController(headIndex).GetLatch(nodeName);

				voltsSum += latch.Value;
			}

			// The raw latch values are averaged and then divided by 1000, e.g. 1200, 1210 and 1190
			// give 1.2.
			voltsSum = voltsSum / 3 / 1000;

			return voltsSum;
		}
		

		/// <summary>
		/// Runs a compensation at the given frequency with a -20 level and an RMS of 1 (10^(0/20)).
		/// It uses the Tx output-power path or the Rx gain path, and returns the detector reference
		/// power rounded to three decimals.
		/// </summary>
		public double GetTargetPowerDetectorCal(int headIndex, double frequency, Keysight.InstrumentServices.Common.Domain.Direction direction)
		{
			RhCompensatorConfig compConfig;
			IRhCompensatorResult compResult;
			if (direction == Keysight.InstrumentServices.Common.Domain.Direction.Tx)
			{
				compConfig = new RhUcCompensatorConfig(headIndex, 0, frequency, -20, 0, 1) { RMS = Math.Pow(10, 0 / 20.0) };
				compResult = new RhUcCompensatorResult();
				platform.UpdateRhOutputPower((RhUcCompensatorConfig)compConfig, (RhUcCompensatorResult)compResult, UseTemperatureCompensation);
			}
			else
			{
				compConfig = new RhDcCompensatorConfig(headIndex, 0, frequency, -20, 0, false, 0, 0);
				compResult = new RhDcCompensatorResult();
				platform.UpdateRhGain((RhDcCompensatorConfig)compConfig, -20, (RhDcCompensatorResult)compResult, UseTemperatureCompensation);
			}
			return Math.Round(platform.GetDetectorPowerRef(compConfig, compResult), 3);
		}

		public double GetDetectorTargetVoltageLevel(int headIndex, double frequency, Keysight.InstrumentServices.Common.Domain.Direction direction)
		{
			var isRx = direction == Keysight.InstrumentServices.Common.Domain.Direction.Rx;
			return platform.GetDetectorTargetLevel(headIndex, frequency, isRx);
		}

		public void SetInternalLoopbackPath(int headIndex, bool loopback)
		{
			if (IsM1740A)			
				SetM1740AInternalLoopbackPath(headIndex, loopback);						
			else			
				SetM1741AInternalLoopbackPath(headIndex, loopback);						
		}		

		private void SetM1741AInternalLoopbackPath(int headIndex, bool loopback)
		{
			string latchName = $"RH IF_LOOPBACK_ENABLE_{headIndex}";
			// The M1741A loopback is a single enable latch: 1 for loopback, 0 for the normal path.
			this.DiagnosticsSupport.WriteLatch(latchName, (ulong)(loopback ? 1 : 0));
		}

		private bool IsM1741AInLoopbackPath(int headIndex)
		{
			string latchName = $"RH IF_LOOPBACK_ENABLE_{headIndex}";
			ulong latchVal;
			this.DiagnosticsSupport.ReadLatch(latchName, out latchVal);
			return latchVal != 0;
		}


		public void SetM1740AInternalLoopbackPath(int headIndex, bool loopback)
		{
			// The M1740A switch sense is inverted: both IF switches get 0 for loopback and 1 for
			// the normal path.
			platform.InstrumentServices.GetRhController(headIndex).GetLatch($"RH C_IF_TX_SW5_{headIndex}").Write(loopback ? 0 : 1);
			platform.InstrumentServices.GetRhController(headIndex).GetLatch($"RH C_IF_RX_SW4_{headIndex}").Write(loopback ? 0 : 1);
		}

		/// <summary>
		/// Three stages run in order: RF off, DC off, then closing the controllers. An exception in
		/// any of them is swallowed, and the sessions are disposed after all three.
		/// </summary>
		public void PowerOff()
		{
			try
			{
				try
				{
					for (int i = 0; i < this.sessions.Length; i++)
					{
						platform.InstrumentServices.GetRhController(i).SetRfPower(false);
					}
				}
				catch
				{ }

				// The DC power loop and the close loop run even if RF power-off failed on a head.
				// Any exception is swallowed, but the sessions are still disposed afterwards.
				foreach (var controller in this.controllers)
				{
					controller.SetDcPowerState(false);
				}

				foreach (var controller in this.controllers)
				{
					controller.Close();
				}
			}
			catch
			{ }

			// A Dispose that throws here is not caught and leaves the following sessions
			// undisposed.
			foreach (var session in this.sessions)
			{
				session.Dispose();
			}
		}
	
		/// <summary>
		/// The rms argument is normalized to a linear factor. A negative value is read as dB, e.g.
		/// -6 gives 10^(-0.3) ≈ 0.501. A value above 1 is read as a positive dB back-off, so 6
		/// gives the same 0.501. Values from 0 to 1 are kept as linear.
		/// </summary>
		public void ConfigTxPath(string clientId, string logicalPath, int headIndex, int portIndex, double rfFrequency, double txOutputLevel, double rms, out IFrequencyConversionInfo result, out int band)
		{
			if (rms < 0)
				rms = Math.Pow(10, rms / 20);
			else if (rms > 1)
				rms = Math.Pow(10, -1.0 * rms / 20);

			var bandwidth = Bandwidth(rfFrequency);
			// The grid covers the bandwidth around the IF centre in 256 points. For example, with
			// 1.5e9 it starts at -0.75e9 with steps of about 5.88e6 and ends at +0.75e9.
			var startFrequency = -1.0 * bandwidth / 2;
			var stepSizeFrequency = bandwidth / 255;
			// Only even slots get a level, so the odd slots of this 512-entry array stay 0.
			double[] offsetsLevel = new double[512];
			double[] offsetsFrequency = new double[256];

			double corrLvl;

			lock (this.rrhLock)
			{
				var compConfig = new RhUcCompensatorConfig(headIndex, portIndex, rfFrequency, txOutputLevel, 0, rms);
				var compResult = new RhUcCompensatorResult();

				var rrhController = this.platform.InstrumentServices.GetRhController(headIndex);

				rrhController.ConfigureTxPort(RhTxPortConfig.InternalOnly);
				// A fresh temperature reading is forced only when ForceTemperatureUpdate allows
				// it; otherwise the controller is asked without forcing.
				rrhController.GetTemperatureValue(this.ForceTemperatureUpdate(headIndex));
				platform.UpdateRhOutputPower(compConfig, compResult, UseTemperatureCompensation);
				// The attenuators can only be set after UpdateRhOutputPower has filled HwSettings.
				rrhController.SetAtten(compResult.HwSettings);

				if (this.mSequenceDefinition[headIndex] == SequenceConversionMode.Tx)
					this.mTxSeqCompResults[headIndex].Add(compResult);

				result = new FrequencyConversionInfo()
				{
					IfFrequency = compResult.IFActualFreq,
					Level = compResult.IfPower,
					SpectrumInverted = compResult.SpectrumReversal,
					LoFrequency = compResult.LOFreq
				};
				band = compResult.Channel;

				for (int count = 0; count < 256; count++)
					offsetsLevel[2 * count] = 20.0 * Math.Log10(platform.QueryFlatness(headIndex, compResult, (int)(startFrequency + count * stepSizeFrequency)).Mag());

				// Slot 256 holds point 128, the grid point nearest the centre (start + 128 × step
				// ≈ +2.94e6 for a 1.5e9 bandwidth). Every level is then made relative to it, so
				// that point reads 0 dB.
				corrLvl = offsetsLevel[256];

				for (int count = 0; count < 256; count++)
					offsetsLevel[2 * count] -= corrLvl;

				for (int count = 0; count < 256; count++)
					offsetsFrequency[count] = result.IfFrequency + startFrequency + count * stepSizeFrequency;

			}

			// The table is stored after the lock is released, keyed by client id and logical path.
			CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath, new PortOffset(offsetsFrequency, offsetsLevel));
		}

		/// <summary>
		/// Same rms normalization and hardware steps as ConfigTxPath, but it returns nothing and
		/// computes or stores no flatness table.
		/// </summary>
		public void ConfigTxPathLightWeight(int headIndex, int portIndex, double rfFrequency, double txOutputLevel, double rms)
		{
			if (rms < 0)
				rms = Math.Pow(10, rms / 20);
			else if (rms > 1)
				rms = Math.Pow(10, -1.0 * rms / 20);

			lock (this.rrhLock)
			{
				var compConfig = new RhUcCompensatorConfig(headIndex, portIndex, rfFrequency, txOutputLevel, 0, rms);
				var compResult = new RhUcCompensatorResult();

				var rrhController = this.platform.InstrumentServices.GetRhController(headIndex);

				rrhController.ConfigureTxPort(RhTxPortConfig.InternalOnly);
				rrhController.GetTemperatureValue(this.ForceTemperatureUpdate(headIndex));
				this.platform.UpdateRhOutputPower(compConfig, compResult, UseTemperatureCompensation);
				rrhController.SetAtten(compResult.HwSettings);
			}
		}

		public void ConfigRxPath(string clientId, string logicalPath, int headIndex, int portIndex, double rfFrequency, double rxInputLevel, double papr, bool terminateInput, out IFrequencyConversionInfo result, out int band)
		{
			// Only a papr strictly between 0 and 1 is raised to 1. Zero, negative values and
			// values of 1 or more pass unchanged, and the sum rxInputLevel + papr is the level
			// handed to the compensation.
			if (papr > 0 && papr < 1)
				papr = 1.0;
			RhDcCompensatorConfig compConfig = new RhDcCompensatorConfig(headIndex, portIndex, rfFrequency, rxInputLevel + papr, 0, false, 0, 0);
			RhDcCompensatorResult compResult = new RhDcCompensatorResult();

			var bandwidth = Bandwidth(rfFrequency);
			var startFrequency = -1.0 * bandwidth / 2;
			var stepSizeFrequency = bandwidth / 255;
			double[] offsetsLevel = new double[512];
			double[] offsetsFrequency = new double[256];
			double corrLvl;

			lock (this.rrhLock)
			{
				var rrhController = this.platform.InstrumentServices.GetRhController(headIndex);
				// Tx mode is switched off before the receive gain is computed and applied.
				rrhController.SetTxMode(RhTxMode.Off);
				rrhController.GetTemperatureValue(this.ForceTemperatureUpdate(headIndex));
				platform.UpdateRhGain(compConfig, rxInputLevel + papr, compResult, UseTemperatureCompensation);
				rrhController.SetAtten(compResult.HwSettings);

				if (this.mSequenceDefinition[headIndex] == SequenceConversionMode.Rx)
					this.mRxSeqCompResults[headIndex].Add(compResult);

				// The reported level is the input level plus the computed head gain, without the
				// papr added above.
				result = new FrequencyConversionInfo()
				{
					IfFrequency = compResult.IFActualFreq,
					LoFrequency = compResult.LOFreq,
					Level = rxInputLevel + compResult.RhGain,
					SpectrumInverted = compResult.SpectrumReversal,
				};
				band = compResult.Channel;

				// Port 0 selects the A-side latch and every other port index the B side.
				// Terminating writes 1 on either model; when not terminating, only M1741A heads
				// get their override latch written back to 0.
				if (terminateInput)
				{
					string latchName;
					if (IsM1740A)
					{
						if (portIndex == 0)
						{
							latchName = $"RH X_A_SP4T_TX_OUT_V21_CTRL_{headIndex}";
						}
						else
						{
							latchName = $"RH X_B_SP4T_TX_OUT_V21_CTRL_{headIndex}";
						}
						this.WriteLatch(latchName, 1);
					}
					else
					{
						if (portIndex == 0)
						{
							latchName = $"RH X_A_NC_OVERRIDE_OUT1_{headIndex}";
						}
						else
						{
							latchName = $"RH X_B_NC_OVERRIDE_OUT1_{headIndex}";
						}
						this.WriteLatch(latchName, 1);
					}
				}
				else
				{
					if (!IsM1740A)
					{
						string latchName;
						if (portIndex == 0)
						{
							latchName = $"RH X_A_NC_OVERRIDE_OUT1_{headIndex}";
						}
						else
						{
							latchName = $"RH X_B_NC_OVERRIDE_OUT1_{headIndex}";
						}
						this.WriteLatch(latchName, 0);
					}

				}
			}
			// Unlike ConfigTxPath, this flatness sampling runs after the lock is released; the
			// grid and normalization to point 128 are the same.
			for (int count = 0; count < 256; count++)
				offsetsLevel[2 * count] = 20.0 * Math.Log10(platform.QueryFlatness(headIndex, compResult, (int)(startFrequency + count * stepSizeFrequency)).Mag());

			corrLvl = offsetsLevel[256];

			for (int count = 0; count < 256; count++)
				offsetsLevel[2 * count] -= corrLvl;

			for (int count = 0; count < 256; count++)
				offsetsFrequency[count] = result.IfFrequency + startFrequency + count * stepSizeFrequency;

			CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath, new PortOffset(offsetsFrequency, offsetsLevel));
		}

		/// <summary>
		/// Example: an M1740A head returns 0.8e9 at 28e9 and 1.4e9 at 39e9, while other models
		/// always return 1.5e9.
		/// </summary>
		double Bandwidth(double frequency)
		{
			if (IsM1740A)
				return frequency < M1740A_CBW_CUTOFF_FREQ ? 0.8e9 : 1.4e9;
			else
				return 1.5e9;
		}

		private string GetSerialNumber(int id)
		{
			// Returns the fourth comma-separated field of the assembly header, or an empty string
			// when there are fewer than four fields.
			var components = ((IHwController)platform.InstrumentServices.GetRhController(id)).GetAssemblyHeader().Split(',');
			return components.Length >= 4 ? components[3] : string.Empty;
		}

		/// <summary>
		/// The model string picks the controller wrapper, and any other model throws.
		/// Initialization errors are rethrown with the VISA resource in the message.
		/// </summary>
		private unsafe RHSession InitSession(int id, string visaResource, string ciuModel)
		{
			switch (ciuModel)
			{
				case "M9353A":
					controllers[id] = new M9353AWrapper(visaResource);
					break;

				case "M9353B":
					controllers[id] = new M9353BWrapper(visaResource);
					break;

				default:
					throw new Exception($"Unknown MicroCiu Model {ciuModel}");
			}

			try
			{
				controllers[id].Initialize();
			}
			catch (Exception ex)
			{
				throw new Exception($"Error creating connection to VISA resource {visaResource}:  {ex.Message}");
			}

			// The hardware control sends its traffic through the wrapper's modem-proxy delegates,
			// and its device id is the resource index.
			var hardwareControl = new RHHardwareControl(
				deviceId: (uint)id,
				rfLineId: 1,
				waitDelegate: controllers[id].ModemProxyWaitDelegate,
				transferDelegate: controllers[id].ModemProxyTransferDelegate);

			hardwareControl.Init();

			var session = new RHSession(hardwareControl, id, 0);

			if (session == null)
				throw new Exception($"Error creating RHSession for VISA resource {visaResource}");

			// DC power is switched on and given 2 s before the status query, so building each
			// session takes at least that long.
			controllers[id].SetDcPowerState(true);
			Thread.Sleep(2000);

			uint[] hwErrors = new uint[5];
			// Only the return code is checked: any nonzero value throws, and the five error words
			// filled into hwErrors are not inspected.
			int rval = session.GetStatus(hwErrors, true);
			if (rval != 0)
				throw new Exception($"Error communicating to RRH for VISA resource {visaResource}:  {rval}");

			return session;
		}

		public double ReadTemperature(int headIndex)
		{
			return this.platform.InstrumentServices.GetRhController(headIndex).GetTemperatureValue(true);
		}

		public double[] MeasureABus(int moduleIndex, string nodeName, int samplePeriod, int averages, int ignoreN, int points)
		{
			// moduleIndex indexes the controller array directly instead of going through the
			// platform.
			return this.controllers[moduleIndex].MeasureAbus(nodeName, samplePeriod, averages, ignoreN, points);
		}

		/// <summary>
		/// This and the other sequencing methods always throw, which is why mSequenceDefinition
		/// keeps its null entries.
		/// </summary>
		public void BeginSequenceDefinition(int headIndex, SequenceConversionMode mode)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}

		public void EndSequenceDefinitionAndProgram(int headIndex, SequenceTrigger trigger)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}

		public void StartSequencer(int headIndex, SequenceConversionMode mode)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}

		public void StopSequencer(int headIndex, SequenceConversionMode mode)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}

		public bool IsSequencerRunning(int headIndex, SequenceConversionMode mode)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}

		public int CurrentSequencerStep(int headIndex, SequenceConversionMode mode)
		{
			throw new CiuFaultException("Sequencing is not implemented");
		}
	}

}
