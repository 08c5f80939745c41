/*
 * Wraps the Lancero PCIe stream of the sensor device behind ISensorStream, so callers can open it,
 * pull scan-line bytes, wait for end of stream, query buffer statistics and close it. Open finds
 * the device through the Lancero driver, opens an FPGA stream on it and starts that stream.
 * ReadScanLine, FinalizeStream and GetStreamStatistics all work on that stream, so Open must come
 * first. Close stops the stream, returns it to the device and clears both references, and Dispose
 * calls Close. With verbose tracing enabled, a fixed set of FPGA registers is read over GeoCom and
 * traced after opening and again after stopping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;

using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.P20.Lancero;

using pVirtualDestInLane          = System.UInt32;
using pReadStartAddress_Sys_Iso32 = System.UInt32;


namespace Alrinor.Scanning.P20
{
    public class P20SensorStream : ISensorStream
    {
        private readonly TraceSource _traceSource = new TraceSource("SENSORSTREAM");


        private readonly ILanceroDriver _lancero;
        private readonly IGeoCom       _geoCom;

        private P20PCISensorStreamDevice _sensorStreamDevice; 
        private PCIeStream _fpgaStream;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20SensorStream(ILanceroDriver lancero, IGeoCom geoCom)
        {
            _lancero = lancero;
            _geoCom  = geoCom;
        }

        #region ISensorStream Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            DebugHelper.PrintMemInfo(false /* = doForceGc */);

            // FindDevice's result is cast directly, so a missing device produces the exception
            // below.
            _sensorStreamDevice = (P20PCISensorStreamDevice)_lancero.FindDevice(typeof(P20PCISensorStreamDevice));
            if (_sensorStreamDevice == null)
                throw new Exception("Failed to open Sensor stream device (Lancero)");

            _fpgaStream = _sensorStreamDevice.OpenFPGAStream(16777216);
            if (_fpgaStream == null)
                throw new Exception("Failed to open Sensor stream");

            #region Debug Code
            // The dump runs before StartStream, so it records the register state before any data
            // flows.
            DumpRoadKillStreamRegister();
            #endregion

            _fpgaStream.StartStream();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DumpRoadKillStreamRegister()
        {
            // Returns at once unless the SENSORSTREAM source traces Verbose, so the GeoCom
            // register reads happen only when that output is wanted.
            if (_traceSource.Switch.ShouldTrace(TraceEventType.Verbose) == false)
                return; 

            // we need to order them so trace output is in the same order as trace file
            var regNamesAndRegister = new List<Tuple<string, pReadStartAddress_Sys_Iso32>>();
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Nof Lns F1 Reg",  197672));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Nof Lns F2 Reg",  197676));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Nof Lns Tot Reg", 197680));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Nof Pts Reg",     197684));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Start Ln No Reg", 197688));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Curr Ln No Reg",  197732));
            regNamesAndRegister.Add(new Tuple<string, uint>("Sen Ctr/Scan Sta Reg",    197800));
            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/Nof Lns F2 Reg", 198152));
            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/Nof Lns Tot Reg", 198156));
            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/Nof Pts Reg",    198160));
            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/Start Ln No Reg", 198164));

            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/PCIe Sta Reg",    198172));
            regNamesAndRegister.Add(new Tuple<string, uint>("Ptc Adpt/PCIe Curr Line No Reg", 198176));

            foreach (var regNameAndRegister in regNamesAndRegister)
            {
                var  regName      = regNameAndRegister.Item1;
                uint regisiter    = regNameAndRegister.Item2;

                UInt32 registerValue = 0;
                _geoCom.Read_FPGA_Register_6066(regisiter, out /* u32 Value*/ registerValue);

                // Example: register 197672 holding 10 is traced as "Sen Ctr/Nof Lns F1
                // Reg(0x30428): 0xA = 10".
                _traceSource.TraceEvent(TraceEventType.Verbose, 0, "{0}(0x{1:X}): 0x{2:X} = {3}",  regName, regisiter, registerValue, registerValue);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            // Calling Close before Open or a second time does nothing, because the stream
            // reference is already null.
            if (_fpgaStream != null)
            {
                _fpgaStream.StopStream();

                // Dumping after StopStream but before CloseStream captures the registers as they
                // stand once streaming has stopped.
                DumpRoadKillStreamRegister();
                
                // The stream is handed back to the same device it came from, so the device
                // reference is cleared only after this call.
                _sensorStreamDevice.CloseStream(_fpgaStream);
                _fpgaStream = null;
                _sensorStreamDevice = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeStream(TimeSpan timeout)
        {
            // Throws unless Open has run and Close has not cleared the stream since.
            if (_fpgaStream == null)
                throw new Exception("Sensor Stream is not open");

            _fpgaStream.WaitForEOP(timeout); 
        }
         
        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe int ReadScanLine(IntPtr pData, int requestedLengthInBytes, TimeSpan timeout)
        {
            if (_fpgaStream == null)
                throw new Exception("Sensor Stream is not open");

          // Returns PCIeStream.Read's result as is. pData must point to at least
          // requestedLengthInBytes writable bytes that stay in place during the call, such as a
          // pinned buffer.
          return _fpgaStream.Read((byte*)pData, requestedLengthInBytes, timeout);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetStreamStatistics(out bool isRunning, out double highestBufferUsage, out double currentBufferUsage, out bool bufferOverflow, out bool endOfStream)
        {
            isRunning           = _fpgaStream.Running;
            // The 1.0 factor forces floating-point division. For example, 4194304 available bytes
            // in a 16777216-byte buffer gives 0.25 rather than the integer result 0.
            currentBufferUsage  = (1.0 * _fpgaStream.AvailableBytes)       / _fpgaStream.BufferSize;
            highestBufferUsage  = (1.0 * _fpgaStream.HighestUsedBufferSize) / _fpgaStream.BufferSize;
            bufferOverflow      = _fpgaStream.StreamBufferOverflow;
            endOfStream         = _fpgaStream.EndOfStream;
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            GC.SuppressFinalize(this);
            // Dispose only delegates to Close, so disposing after Close, or disposing twice, does
            // nothing further.
            Close(); 
        }
    }
}
