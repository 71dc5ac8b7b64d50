/*
 * Wraps the native I2C/SMBus entry points of LansavexCore.dll behind the II2cSmbusProvider
 * interface so callers can pass a LansavexHost object instead of a raw handle. The native side
 * works as a command sequence: it is reset, write and read commands are appended for target
 * addresses, the sequence is executed, and read bytes are then fetched per command index. Separate
 * calls query limits, check bus status, set the baud rate and poll timeout, scan the bus and
 * recover it. Each wrapper unwraps the host's _host handle, calls the import and turns interop
 * failures into LansavexCoreException. Imports that return an int also raise LansavexException on
 * a nonzero result.
 */
using System;
using System.Runtime.InteropServices;

namespace Lansavex
{
    /// <summary>
    /// Holds no state of its own, so one instance can serve any host and instrument; all state
    /// lives in the native library behind the handle passed on each call.
    /// </summary>
    internal class I2cSmbusProvider : II2cSmbusProvider
    {
        /// <summary>
        /// Every import uses the Cdecl convention and takes the host handle first and an instrument
        /// index second. Imports declared void can report failure only by throwing, while the
        /// int-returning ones are treated by the wrappers below as failed when they return nonzero.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusQueryInfo(IntPtr lansavexHost, int instrumentIndex, out int maxCmdDataLength);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusResetCmdSequence(IntPtr lansavexHost, int instrumentIndex);
        
        /// <summary>
        /// Arrays go to native code with an explicit byte count; the wrappers always pass the full
        /// array length, so a caller cannot send only part of an array.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendWriteNoStopCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, byte[] data, int dataSize);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendWriteWithStopCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, byte[] data, int dataSize);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendReadNoStopCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendReadWithStopCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        
        /// <summary>
        /// The polling imports take the same arguments as their non-polling counterparts; how
        /// polling differs is decided natively, with the timeout set through
        /// I2CSMBusSetPollTimeout.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendWriteNoStopPollingCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, byte[] data, int dataSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendWriteWithStopPollingCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, byte[] data, int dataSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendReadNoStopPollingCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void I2CSMBusAppendReadWithStopPollingCmd(IntPtr lansavexHost, int instrumentIndex, int i2cAddress, int readDataSizeBytes);
        
        /// <summary>
        /// Two channels of result: the int return decides whether the wrapper throws, and the out
        /// status is a separate value written by the native call.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusExecuteSequence(IntPtr lansavexHost, int instrumentIndex, out int status);
        
        /// <summary>
        /// cmdIndex picks which appended command's read data to copy; dataCount receives how many
        /// bytes were produced, and bufferSize bounds the copy into data.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusGetReadData(IntPtr lansavexHost, int instrumentIndex, int cmdIndex, out int dataCount, byte[] data, int bufferSize);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusCheckBusStatus(IntPtr lansavexHost, int instrumentIndex, out int status);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusSetBaudRate(IntPtr lansavexHost, int instrumentIndex, int baudRate);
        
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusSetPollTimeout(IntPtr lansavexHost, int instrumentIndex, int timeout);

        /// <summary>
        /// The scan writes into an int array rather than a byte array, with its capacity given as
        /// an element count.
        /// </summary>
        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusScanBus(IntPtr lansavexHost, int instrumentIndex, int[] data, int bufferSize);

        [DllImport("LansavexCore.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int I2CSMBusRecover(IntPtr lansavexHost, int instrumentIndex);

        /// <summary>
        /// maxCmdLength is passed straight through from the native query and is not checked or
        /// cached here.
        /// </summary>
        public void InvokeI2cSmbusQueryInfo(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, out int maxCmdLength)
        {
            // The same shape repeats in every wrapper: only ExternalException and its subclasses,
            // such as SEHException, are caught and replaced by LansavexCoreException; other
            // exceptions propagate unchanged.
            try
            {
                I2CSMBusQueryInfo(lansavexHost._host, instrumentdId, out maxCmdLength);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        /// <summary>
        /// Clears the instrument's pending command sequence on the native side; nothing is
        /// returned, so success is assumed unless an exception is thrown.
        /// </summary>
        public void InvokeI2cSmbusResetCmdSequence(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId)
        {
            try
            {
                I2CSMBusResetCmdSequence(lansavexHost._host, instrumentdId);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        
        public void InvokeI2cSmbusAppendWriteNoStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, byte[] data)
        {
            try
            {
                // data.Length is read before the call, so a null array throws
                // NullReferenceException here, outside the mapping to LansavexCoreException; an
                // empty array is passed with a size of 0.
                I2CSMBusAppendWriteNoStopCmd(lansavexHost._host, instrumentdId, i2cAddress, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        
        public void InvokeI2cSmbusAppendWriteWithStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, byte[] data)
        {
            try
            {
                I2CSMBusAppendWriteWithStopCmd(lansavexHost._host, instrumentdId, i2cAddress, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        
        public void InvokeI2cSmbusAppendReadNoStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, int readDataSizeBytes)
        {
            try
            {
                // Only the requested byte count is queued here; the bytes themselves become
                // available after the sequence runs, through InvokeI2cSmbusGetReadData.
                I2CSMBusAppendReadNoStopCmd(lansavexHost._host, instrumentdId, i2cAddress, readDataSizeBytes);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }
        
        public void InvokeI2cSmbusAppendReadWithStopCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, int readDataSizeBytes)
        {
            try
            {
                I2CSMBusAppendReadWithStopCmd(lansavexHost._host, instrumentdId, i2cAddress, readDataSizeBytes);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }        

        public void InvokeI2cSmbusAppendWriteNoStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, byte[] data)
        {
            try
            {
                // A write with a 3-byte array queues exactly 3 bytes, because the length argument
                // is always data.Length.
                I2CSMBusAppendWriteNoStopPollingCmd(lansavexHost._host, instrumentdId, i2cAddress, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeI2cSmbusAppendWriteWithStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, byte[] data)
        {
            try
            {
                I2CSMBusAppendWriteWithStopPollingCmd(lansavexHost._host, instrumentdId, i2cAddress, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeI2cSmbusAppendReadNoStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, int readDataSizeBytes)
        {
            try
            {
                I2CSMBusAppendReadNoStopPollingCmd(lansavexHost._host, instrumentdId, i2cAddress, readDataSizeBytes);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }

        public void InvokeI2cSmbusAppendReadWithStopPollingCmd(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int i2cAddress, int readDataSizeBytes)
        {
            try
            {
                I2CSMBusAppendReadWithStopPollingCmd(lansavexHost._host, instrumentdId, i2cAddress, readDataSizeBytes);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
        }        

        /// <summary>
        /// Runs the appended commands. Failures surface in one of two ways: an interop exception
        /// becomes LansavexCoreException, and a nonzero return becomes LansavexException.
        /// </summary>
        public void InvokeI2cSmbusExecuteCmdSequence(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, out int status)
        {
            int ret;
            try
            {
                ret = I2CSMBusExecuteSequence(lansavexHost._host, instrumentdId, out status);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            // When ret is nonzero the exception stops the method, so the status value the native
            // call wrote never reaches the caller.
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus ExecuteSequence exception");
            }
        }

        /// <summary>
        /// The caller owns the buffer and chooses its size; for example, a 16-byte array lets the
        /// native side copy at most 16 bytes while dataCount reports the actual count.
        /// </summary>
        public void InvokeI2cSmbusGetReadData(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int cmdIndex, out int dataCount, byte[] data)
        {
            int ret;
            try
            {
                // As with the write wrappers, a null buffer fails with NullReferenceException on
                // data.Length before the native call.
                ret = I2CSMBusGetReadData(lansavexHost._host, instrumentdId, cmdIndex, out dataCount, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus GetReadData exception");
            }
        }        

        /// <summary>
        /// status is read from the native side only, and the nonzero-return check happens after the
        /// call, so a failed check always ends in LansavexException.
        /// </summary>
        public void InvokeI2cSmbusCheckBusStatus(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, out int status)
        {
            int ret;
            try
            {
                ret = I2CSMBusCheckBusStatus(lansavexHost._host, instrumentdId, out status);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus CheckBusStatus exception");
            }            
        }        

        /// <summary>
        /// baudRate is passed through without range checks; any rejection has to come from the
        /// native return code.
        /// </summary>
        public void InvokeI2cSmbusSetBaudRate(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int baudRate)
        {
            int ret;
            try
            {
                ret = I2CSMBusSetBaudRate(lansavexHost._host, instrumentdId, baudRate);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus SetBaudRate exception");
            }            
        }

        /// <summary>
        /// Sets the timeout the native layer uses for the polling command variants; the value is
        /// forwarded unchanged.
        /// </summary>
        public void InvokeI2cSmbusSetPollTimeout(LansavexInstrument.LansavexHost lansavexHost, int instrumentdId, int timeout)
        {
            int ret;
            try
            {
                ret = I2CSMBusSetPollTimeout(lansavexHost._host, instrumentdId, timeout);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus SetPollTimeout exception");
            }            
        }        

        /// <summary>
        /// The array length sets the scan capacity; for example, an int[8] tells the native side it
        /// may fill at most 8 entries. The array is filled in place.
        /// </summary>
        public void InvokeI2cSmbusScanBus(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex, int[] data)
        {
            int ret;
            try
            {
                ret = I2CSMBusScanBus(lansavexHost._host, instrumentIndex, data, data.Length);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus ScanBus exception");
            }            
        }

        /// <summary>
        /// Asks the native layer to recover the bus for this instrument; a nonzero result is
        /// reported as a BusRecover failure.
        /// </summary>
        public void InvokeI2cSmbusRecover(LansavexInstrument.LansavexHost lansavexHost, int instrumentIndex)
        {
            int ret;
            try
            {
                ret = I2CSMBusRecover(lansavexHost._host, instrumentIndex);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                throw new LansavexCoreException();
            }
            if (ret != 0)
            {
                throw new LansavexException("I2cSmbus BusRecover exception");
            }            
        }
    }
}
