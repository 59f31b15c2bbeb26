/*
 * Declares the managed entry points into a native CPU diagnostic library: a version query, a core
 * count, a set of timed tests, a frequency query and a feature query. Every method is static
 * extern with the Cdecl calling convention, so each call goes straight to the native export and no
 * managed state is kept between calls. SetLastError is set on every import, so a caller can read
 * the native error code with Marshal.GetLastWin32Error right after a call. The frequency query
 * takes raw IntPtr values, so the caller must provide the unmanaged buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Holds only static members, so callers use the type name and never create an instance.
    /// </summary>
    public class QcomCPUTestAPI
    {
        /// <summary>
        /// Attribute arguments must be compile-time constants, so this has to stay a const for the
        /// DllImport attributes to compile.
        /// </summary>
        public const string DLLPath = "cpusswindiag.dll";

        // 1. Get Version
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDGetVersion(int n, byte[] psVersion);

        // 2. Get Number of Cores
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDGetNumOfCores();

        // 3. Run individual tests
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestPrimeNumAllCores(int runtime = 5);

        /// <summary>
        /// C# applies default parameter values at the call site, so calling this with no arguments
        /// passes runtime 5.
        /// </summary>
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestFloatAllCores(int runtime = 5);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]        
        public static extern int QcPDTestCacheAllCores(int runtime = 5);

        /// <summary>
        /// Takes a uint mask and a cycle count, unlike the AllCores tests. A call with only a mask
        /// passes cycles 1, runtime_ms 5000 and delay_ms 2000.
        /// </summary>
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestStress(uint mask, int cycles = 1, int runtime_ms = 5000, int delay_ms = 2000);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestCryptoAllCores(int runtime = 5);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestRegisterAllCores(int runtime = 5);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestMMU(int runtime = 5);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestMemoryStabilityAllCores(int runtime = 5);

        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestSquareRootAllCores(int runtime = 5);

        /// <summary>
        /// Each test method returns the native int as it is, without any managed check.
        /// </summary>
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDTestLoadAllCores(int runtime = 5);

        // 4. Get Processor Frequencies
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int QcPDGetProcessorFreq(IntPtr dataMax, IntPtr dataCur);

        // 5. Get CPU Features
        [DllImport(DLLPath, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong QcPDGetARMProcessorFeatures();
    }
}
