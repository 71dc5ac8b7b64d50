/*
 * Registers and unregisters a callback, given as an IntPtr, on a scan chain handler.
 */
using System;

namespace Lansavex
{
    internal interface IReporterProvider
    {
        void InvokeRegisterReporterCallback(IntPtr pScanchainHandler, IntPtr callback);
        void InvokeUnregisterReporterCallback(IntPtr pScanchainHandler);
    }
}
