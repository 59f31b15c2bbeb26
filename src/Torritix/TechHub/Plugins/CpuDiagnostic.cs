/*
 * Runs CPU diagnostic tests for one CPU item and reports progress per test and results per
 * iteration. At construction the processor kind is detected. When _isQcomCPU is false, each test
 * is an external executable started through a lazily created IProcessRunner. On the Qcom path,
 * GetItemIds sets _isQcom8380CPU, and RunCpuTestAsync then loads a native library and calls
 * QcomCPUTestAPI functions directly. RunCpuTestAsync picks a functional or stress test list,
 * narrows it by any requested subtests, runs each test once per iteration and turns the collected
 * result keys into an overall result, while one mutable ProgressUpdate is shared by the loop and
 * the output handler.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.Sdk.Metadata.Configuration;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Common.Utilities.Checkers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Common.WMI;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Common;
using System.Text;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.WindowsPlatform;
using System.Text.RegularExpressions;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using System.Runtime.InteropServices;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The CPU Diagnostic plugin
    /// </summary>
    [Plugin("{32526a54-3d8e-4ba9-a928-e025538082cf}", "Cpu Diagnostics Plugin", Version = "1.0.0.0", Description = "Run Cpu diagnostic test")]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}")]
    public class CpuDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{32526a54-3d8e-4ba9-a928-e025538082cf}";
        private const string Name = "Cpu Diagnostics Plugin";
        private const string LogId = "CpuDiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run Cpu diagnostic test";
        /// <summary>
        /// Static and writable. RunCpuTestAsync can point it at _ipdtRepairLocation for a GSClone
        /// consumer. The new value then holds for later runs and for every instance in the process.
        /// </summary>
        private static string _ipdtLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Torritix\DTP\IPDT");
        /// <summary>
        /// Folder named IPDT beside the executing assembly. It replaces _ipdtLocation only for the
        /// GSClone consumer, and only when the folder exists on disk.
        /// </summary>
        private static string _ipdtRepairLocation = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "IPDT");

        /// <summary>
        /// Both flags are computed once per instance, before the constructor body runs. IsQcomCPU
        /// issues a WMI query, so constructing the plugin already touches WMI.
        /// </summary>
        private readonly bool _isIntelCPU = CpuDetector.IsIntelCPU();
        private readonly bool _isQcomCPU = IsQcomCPU();

        private IProcessRunner _processRunner;
        /// <summary>
        /// Created on first access with the directory chosen at that moment: _ipdtLocation when
        /// _isIntelCPU is set, otherwise the assembly folder. The path string is passed in at
        /// creation, so later reassignments of _ipdtLocation do not reach a runner that already
        /// exists.
        /// </summary>
        private IProcessRunner ProcessRunner => LazyInitializer.EnsureInitialized(ref _processRunner,
                    () => new ProcessRunner(_isIntelCPU ? _ipdtLocation : Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)));
        /// <summary>
        /// Assigned in OnStart, and CollectData dereferences it, so OnStart has to run before
        /// CollectData.
        /// </summary>
        private ICpuInfoRetriever _retriever;
        internal const string ErrorMessage = "Failure executing the CPU Diagnostic.";
        internal const string CollectErrorMessage = "Failure executing the CPU Telemetry Data Collection.";
        /// <summary>
        /// Test keys are one of these prefixes followed by a DiagnosticName value. Subtest keys
        /// supplied by the caller are compared against keys built this way.
        /// </summary>
        private const string CpuFunctionalTestPrefix = "idiag.cpu.functional.test.";
        private const string CpuStressTestPrefix = "idiag.cpu.stress.test.";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="agent">The Agent instance.</param>
        public CpuDiagnostic(IAgent agent) : base(LogId, CpuDiagnosticInfo.Guid)
        {
            // Kept for OnStart, which looks up the Common Platform Services plugin through the
            // agent's PluginManager.
            _agent = agent;
            // The wrapper exists only on Qcom processors. GetItemIds reads _cpuWrapper.Value only
            // under the same _isQcomCPU check, so it is never read while null.
            if (_isQcomCPU)
            {
                _cpuWrapper = new Lazy<CpuDiagWrapperHelper>(() => new CpuDiagWrapperHelper());
            }
        }

        public override void OnStart()
        {
            try
            {
                // A null PluginManager makes the conditional access yield null, the same as when
                // no matching plugin is registered.
                ICommonPlatformServices agentPlugin = _agent.PluginManager?.FindPluginsByType<ICommonPlatformServices>().FirstOrDefault();
                if (agentPlugin == null)
                {
                    // No return follows, so the retriever is still built with a null
                    // platform-services plugin.
                    _log.Error(ErrorMessage).Debug("The Common Platform Services plugin could not be resolved.");

                }
                _retriever = new CpuInfoRetriever(_log, agentPlugin);
            }
            catch (Exception)
            {
                // Any exception while building the retriever is logged and swallowed, which leaves
                // _retriever null.
                _log.Error("Validating ProcessRunner failed - no executables will run");
            }
        }

        /// <summary>
        /// Gets the Cpu diagnostics full list Code
        /// </summary>
        /// <returns></returns>
        private List<DIAGNOSTIC_INFO> GetCPUDiagnosticsFullList()
        {
            try
            {
                // Builds the functional catalogue that RunCpuTestAsync uses to decide which
                // requested subtests are supported, by comparing each entry's DiagTestKey with the
                // subtest keys. The branch depends on _isQcom8380CPU, so GetItemIds must have
                // settled that flag first; otherwise the non-Qcom entries are returned.
                List<DIAGNOSTIC_INFO> diagnosticsCodes = new List<DIAGNOSTIC_INFO>();
                if (_isQcom8380CPU)
                {
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(" cache", "D0108", 3, "CPU_Cache_D0108", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.Cache}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomGetProcessorFreq, "D0125", 20, "CPU_Qcom_GetProcessorFreq_D0125", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.QcomGetProcessorFreq}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomMemoryStability, "D0122", 16, "CPU_Qcom_MemoryStability_D0122", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.QcomMemoryStability}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomMMU, "D0121", 17, "CPU_Qcom_MMU_D0121", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.QcomMMU}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomRegisterTest, "D0123", 18, "CPU_Qcom_Register_Test_D0123", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.QcomRegisterTest}"));
                }
                else
                {
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.Gen_Intel, "D0104", 1, "CPU_GenIntel_D0104", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.Gen_Intel}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO("Avx", "D0109", 2, "CPU_Avx_D0109", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.Avx}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.Cache, "D0108", 3, "CPU_Cache_D0108", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.Cache}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.Mmxsse, "D0102", 4, "CPU_Mmxsse_D0102", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.Mmxsse}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.FMA3, "D0103", 5, "CPU_Fma3_D0103", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.FMA3}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.IMC, "D0110", 6, "CPU_IMC_D0110", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.IMC}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO("ProcessorFunctional", "D0107", 7, "CPU_Processor_D0107", false, $"{CpuFunctionalTestPrefix}{DiagnosticName.ProcessorFunctional}"));
                }
                return diagnosticsCodes;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the Cpu diagnostics Code
        /// </summary>
        /// <returns></returns>
        private List<DIAGNOSTIC_INFO> GetCPUStressFullList()
        {
            try
            {
                // Stress catalogue with the same layout. MathPrimNum and MathFp appear in both
                // branches with the same codes and numbers, and the remaining entries differ by
                // platform.
                List<DIAGNOSTIC_INFO> diagnosticsCodes = new List<DIAGNOSTIC_INFO>();

                if (_isQcom8380CPU)
                {
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.MathPrimNum, "D0114", 8, "CPU_Math_PrimeNum_D0114", false, $"{CpuStressTestPrefix}{DiagnosticName.MathPrimNum}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.MathFp, "D0115", 9, "CPU_Math_FP_D0115", false, $"{CpuStressTestPrefix}{DiagnosticName.MathFp}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomLoadTest, "D0119", 14, "CPU_Qcom_Load_Test_D0119", false, $"{CpuStressTestPrefix}{DiagnosticName.QcomLoadTest}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomSQRoot, "D0120", 15, "CPU_Qcom_SQRoot_D0120", false, $"{CpuStressTestPrefix}{DiagnosticName.QcomSQRoot}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.QcomCryptoTest, "D0124", 19, "CPU_Qcom_Crypto_Test_D0124", false, $"{CpuStressTestPrefix}{DiagnosticName.QcomCryptoTest}"));
                }
                else
                {
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.MathPrimNum, "D0114", 8, "CPU_Math_PrimeNum_D0114", false, $"{CpuStressTestPrefix}{DiagnosticName.MathPrimNum}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.MathFp, "D0115", 9, "CPU_Math_FP_D0115", false, $"{CpuStressTestPrefix}{DiagnosticName.MathFp}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.GPUStressW, "D0116", 10, "CPU_GPUStressW_D0116", false, $"{CpuStressTestPrefix}{DiagnosticName.GPUStressW}"));
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.Dgemm, "D0117", 11, "CPU_Dgemm_D0117", false, $"{CpuStressTestPrefix}{DiagnosticName.Dgemm}"));
                    // ProcessorFunctional appears here under the stress prefix with number 12,
                    // while the functional catalogue lists it with number 7.
                    diagnosticsCodes.Add(new DIAGNOSTIC_INFO(DiagnosticName.ProcessorFunctional, "D0107", 12, "CPU_Processor_D0107", false, $"{CpuStressTestPrefix}{DiagnosticName.ProcessorFunctional}"));
                }
                return diagnosticsCodes;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the item IDs that the diagnostic will be performed on.
        /// </summary>
        /// <param name="DatatypeId"></param>
        /// <returns></returns>
        public override List<string> GetItemIds(Guid DatatypeId)
        {
            // The part-number query runs only while _isQcom8380CPU is still false. Once a
            // supported part has been seen, the flag stays set and later calls skip the query.
            if (_isQcomCPU && !_isQcom8380CPU)
            {
                string ProcessorPartNumber = _cpuWrapper.Value.GetQcomConfiguration();
                _log.Debug(" Qcom ProcessorPartNumber " + ProcessorPartNumber);
                // Any part number other than this one literal turns on the Qcom test path. That
                // exact value is rejected with ArgumentException, so no item IDs are returned for
                // it.
                if (!ProcessorPartNumber.Equals("SC8180XP"))
                {
                    _isQcom8380CPU = true;
                }
                else
                {
                    _isQcom8380CPU = false;
                    _log.Debug("CPU Tests are Not Supported on this Platform");
                    throw new ArgumentException("CPU Tests are Not Supported on this Platform");
                }
            }
            // A single item, Cpu_0, is exposed. RunCpuTestAsync uses the same ID as its fallback
            // device ID.
            return new List<string>() { "Cpu_0" };
        }

        /// <summary>
        /// Collects the appropriate data for the target device.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>CommodityDataCommonFormat</returns>

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // Delegates entirely to the retriever built in OnStart.
            return _retriever.CollectData(cancellationToken);
        }

        /// <summary>
        /// Get the associate diagnostic code depending on test.
        /// </summary>
        private string GetDiagnosticCode(string testName)
        {
            var diagnosticCode = "";
            // Null, empty or whitespace names are rejected before the lookup.
            if (string.IsNullOrWhiteSpace(testName))
            {
                throw new ArgumentException("Parameter testName is not valid");
            }
            // Maps a DiagnosticName to its status code. The switch also covers BrandString,
            // FrequencyCheck and QcomStress, which neither catalogue includes. An unknown name
            // throws ArgumentException; inside the test loop that lands in the general catch and
            // ends the run as InternalError.
            switch (testName)
            {
                case DiagnosticName.MathPrimNum:
                    diagnosticCode = "D0114";
                    break;
                case DiagnosticName.MathFp:
                    diagnosticCode = "D0115";
                    break;
                case DiagnosticName.GPUStressW:
                    diagnosticCode = "D0116";
                    break;
                case DiagnosticName.Dgemm:
                    diagnosticCode = "D0117";
                    break;
                case DiagnosticName.Gen_Intel:
                    diagnosticCode = "D0104";
                    break;
                case DiagnosticName.BrandString:
                    diagnosticCode = "D0111";
                    break;
                case DiagnosticName.FrequencyCheck:
                    diagnosticCode = "D0101";
                    break;
                case DiagnosticName.Avx:
                    diagnosticCode = "D0109";
                    break;
                case DiagnosticName.Cache:
                    diagnosticCode = "D0108";
                    break;
                case DiagnosticName.Mmxsse:
                    diagnosticCode = "D0102";
                    break;
                case DiagnosticName.FMA3:
                    diagnosticCode = "D0103";
                    break;
                case DiagnosticName.IMC:
                    diagnosticCode = "D0110";
                    break;
                case DiagnosticName.ProcessorFunctional:
                    diagnosticCode = "D0107";
                    break;
                case DiagnosticName.QcomStress:
                    diagnosticCode = "D0118";
                    break;
                case DiagnosticName.QcomLoadTest:
                    diagnosticCode = "D0119";
                    break;
                case DiagnosticName.QcomSQRoot:
                    diagnosticCode = "D0120";
                    break;
                case DiagnosticName.QcomMMU:
                    diagnosticCode = "D0121";
                    break;
                case DiagnosticName.QcomMemoryStability:
                    diagnosticCode = "D0122";
                    break;
                case DiagnosticName.QcomRegisterTest:
                    diagnosticCode = "D0123";
                    break;
                case DiagnosticName.QcomCryptoTest:
                    diagnosticCode = "D0124";
                    break;
                case DiagnosticName.QcomGetProcessorFreq:
                    diagnosticCode = "D0125";
                    break;
                default:
                    throw new ArgumentException("Parameter testName is not valid test");
            }
            return diagnosticCode;
        }

        private string GetFirstLetterToUpperCase(string testName)
        {
            if (string.IsNullOrWhiteSpace(testName))
            {
                throw new DtpException("Unknown test Name");
            }
            // Upper-cases only the first character, using the current culture, and keeps the rest
            // unchanged; for example "cache" becomes "Cache". RunCpuTestAsync builds the REKey
            // from this value.
            return char.ToUpper(testName[0]) + testName.Substring(1);
        }
        private string GetTestName(CpuDiagnosticType diagnosticType)
        {
            // Used only for the early-exit progress updates. LocalIntel reports Gen_Intel, and
            // every other diagnostic type reports MathPrimNum.
            return diagnosticType == CpuDiagnosticType.LocalIntel
                        ? DiagnosticName.Gen_Intel
                        : DiagnosticName.MathPrimNum;
        }

        private string GetTestKey(CpuDiagnosticType diagnosticType)
        {
            // Makes the same choice as GetTestName, with the matching functional or stress prefix
            // added.
            return diagnosticType == CpuDiagnosticType.LocalIntel
                            ? $"{CpuFunctionalTestPrefix}{DiagnosticName.Gen_Intel}"
                            : $"{CpuStressTestPrefix}{DiagnosticName.MathPrimNum}";
        }


        /// <summary>
        /// Runs arguments.Iterations passes over the chosen test list for the first item ID. It
        /// returns one DiagnosticsDatatypeItem per pass that completed or was cancelled. The list
        /// is empty when the device driver check fails or the ID is not a Cpu_ item.
        /// </summary>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>> RunCpuTestAsync(List<string> itemIDs, CpuDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {

            var cpuDiagnosticResults = new List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>();

            _log.Trace($"Starting diagnostic {nameof(RunCpuTestAsync)}");

            // Processors without the Qcom flag take the executable path. The IPDT folder is chosen
            // first, then Validate runs, which is also the access that creates the lazy runner.
            if (!_isQcomCPU) // Intel CPU
            {
                // The repair folder wins only for GSClone and only if it exists. Because the field
                // is static, the swap persists after this run.
                if (arguments.DiagConsumer == DiagConsumerEnum.GSClone && Directory.Exists(_ipdtRepairLocation))
                {
                    _ipdtLocation = _ipdtRepairLocation;
                }
                _log.Trace($"{nameof(RunCpuTestAsync)} IPDT directory : {_ipdtLocation}");
                ProcessRunner.Validate();
            }
            else if (_isQcom8380CPU)    //qcom8380
            {
                // Makes the same install-or-repair choice as the executable path, here for the
                // native DLL. A Qcom processor whose _isQcom8380CPU flag is false skips loading
                // entirely.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Torritix\DTP\QCOMSPD\cpusswindiag.dll");
                string repairPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"QCOMSPD\cpusswindiag.dll");
                if (arguments.DiagConsumer == DiagConsumerEnum.GSClone && File.Exists(repairPath))
                {
                    path = repairPath;
                }
                try
                {
                    // NativeLibrary.Load throws on failure. The catch clears _isQcom8380CPU and
                    // rethrows, so the run ends before any test, and the next GetItemIds call
                    // queries the part number again.
                    QcomdllHandle = NativeLibrary.Load(path);
                    if (QcomdllHandle == IntPtr.Zero)
                    {
                        _log.Error(ErrorMessage).Debug($"Could not load library: {Marshal.GetLastWin32Error()}");
                        _isQcom8380CPU = false;
                    }
                }
                catch (Exception e)
                {
                    _log.Error(ErrorMessage).Debug(e, "An exception occurred while reading the binary");
                    _isQcom8380CPU = false;
                    throw;
                }
            }

            // GetDiagnosticType is read once for results and early-exit reports. The test-list
            // choices below switch on arguments.DiagnosticType directly.
            var diagnosticType = arguments.GetDiagnosticType();

            ProgressUpdate progressData;

            // An empty itemIDs list falls back to Cpu_0.
            var deviceId = itemIDs.FirstOrDefault() ?? "Cpu_0";

            // Both early returns sit before the try/finally, so each must free the native library
            // itself when it was loaded; the finally block never runs for them.
            if (DeviceDriverErrorCheck(WindowsNativeConstants.GUID_DEVCLASS_PROCESSOR, deviceId))
            {
                SendDeviceDriverErrorProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), 100, deviceId);
                if (_isQcom8380CPU)
                {
                    NativeLibrary.Free(QcomdllHandle);
                }
                return new List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>();
            }
            else if (!string.IsNullOrWhiteSpace(deviceId) && !deviceId.StartsWith("Cpu_", StringComparison.InvariantCultureIgnoreCase))
            {
                SendNoDeviceProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), deviceId);
                if (_isQcom8380CPU)
                {
                    NativeLibrary.Free(QcomdllHandle);
                }
                return new List<DiagnosticsDatatypeItem<CpuDiagnosticResult>>();
            }

            // First report, at 0% with the Download result, sent before any test starts.
            progressData = new ProgressUpdate() { OverallProgress = 0, DeviceId = deviceId, Result = ResultType.Download, ResultKey = GetMappedResultKey(ResultType.Download) };
            progress?.Report(progressData.Clone());
            _log.Debug($"{nameof(CpuDiagnostic)}: Starting execution of {nameof(RunCpuTestAsync)}: {progressData.OverallProgress}% done");

            try
            {
                // overallProgressSoFar accumulates across all tests and iterations.
                // resultOutputKeys is also shared by every iteration, so each pass is evaluated
                // over all keys gathered so far, including earlier passes and NotSupported
                // entries.
                var overallProgressSoFar = 0;
                var endWithCancel = false;
                var resultOutputKeys = new List<string>();
                // With zero Iterations the body never runs. The method returns an empty list after
                // the finally block reports 100%.
                for (uint i = 0; i < arguments.Iterations; i++)
                {
                    // Result for a single pass; Iteration is 1-based.
                    var cpuResult = new CpuDiagnosticResult()
                    {
                        DiagnosticType = diagnosticType,
                        OverallResult = new DiagnosticResult()
                        {
                            Iteration = i + 1,
                            TotalIterations = arguments.Iterations
                        }
                    };

                    // The default list holds only ProcessorFunctional. It is kept when the
                    // processor is on neither the _isQcom8380CPU path nor the _isIntelCPU path.
                    try
                    {
                        // Figure out what all needs to be run.
                        var cpuTests = new List<(string name, string args)>()
                        {
                            (DiagnosticName.ProcessorFunctional, null)
                        };

                        if (_isQcom8380CPU)
                        {
                            // This matches only when DiagnosticType equals LocalStress.
                            // Every other value selects the functional list.
                            if (arguments.DiagnosticType == CpuDiagnosticType.LocalStress)
                            {
                                cpuTests = new List<(string name, string args)>()
                                {
                                    (DiagnosticName.MathPrimNum, arguments.StressArguments.QcomMathPrimeNumArgs),
                                    (DiagnosticName.MathFp, arguments.StressArguments.QcomMathFloatingPointArgs),
                                    (DiagnosticName.QcomLoadTest, arguments.StressArguments.QcomLoadTestArgs),
                                    (DiagnosticName.QcomSQRoot, arguments.StressArguments.QcomSQRootTestArgs),
                                    (DiagnosticName.QcomCryptoTest, arguments.StressArguments.QcomCryptoTestArgs)
                                };
                            }
                            else
                            {
                                cpuTests = new List<(string name, string args)>()
                                {
                                    (DiagnosticName.Cache, arguments.FunctionalArguments.QcomCacheTestArgs),
                                    (DiagnosticName.QcomGetProcessorFreq, null),
                                    (DiagnosticName.QcomMemoryStability, arguments.FunctionalArguments.Qcom_MemoryStabiltyTestArgs),
                                    (DiagnosticName.QcomMMU, arguments.FunctionalArguments.QcomMMUTestArgs),
                                    (DiagnosticName.QcomRegisterTest, arguments.FunctionalArguments.QcomRegisterTestArgs)
                                };
                            }
                        }
                        else if (_isIntelCPU)
                        {
                            // For _isIntelCPU, LocalStress runs four executables with their stress
                            // arguments. Any other type runs the six functional tests, three of
                            // which take arguments.
                            if (arguments.DiagnosticType == CpuDiagnosticType.LocalStress)
                            {
                                cpuTests = new List<(string name, string args)>()
                                {
                                    (DiagnosticName.MathPrimNum, arguments.StressArguments.MathPrimeNumArgs),
                                    (DiagnosticName.MathFp, arguments.StressArguments.MathFloatingPointArgs),
                                    (DiagnosticName.GPUStressW, arguments.StressArguments.GpuStressWArgs),
                                    (DiagnosticName.Dgemm, arguments.StressArguments.DgemmArgs),
                                };
                            }
                            else
                            {
                                cpuTests = new List<(string name, string args)>()
                                {
                                    (DiagnosticName.Gen_Intel, null),
                                    (DiagnosticName.Avx, arguments.FunctionalArguments.AvxArgs),
                                    (DiagnosticName.Cache, null),
                                    (DiagnosticName.Mmxsse, null),
                                    (DiagnosticName.FMA3, arguments.FunctionalArguments.Fma3Args),
                                    (DiagnosticName.IMC, arguments.FunctionalArguments.ImcArgs)
                                };
                            }
                        }

                        // The catalogue decides which subtests count as supported. A diagnostic
                        // type other than LocalIntel or LocalStress leaves it empty, so every
                        // requested subtest would be reported NotSupported.
                        var list_DIAGNOSTIC_INFO = new List<DIAGNOSTIC_INFO>();

                        switch (arguments.DiagnosticType)
                        {
                            case CpuDiagnosticType.LocalIntel:
                                list_DIAGNOSTIC_INFO = GetCPUDiagnosticsFullList();
                                break;
                            case CpuDiagnosticType.LocalStress:
                                list_DIAGNOSTIC_INFO = GetCPUStressFullList();
                                break;
                        }

                        // Local function handed to the runner as the exit callback. It stops
                        // asynchronous stdout reading and logs the exit code and elapsed
                        // milliseconds. It reads progressData at exit time, so the logged TestName
                        // is the test that was running.
                        void ProcessExitedHandler(Process sendingProcess, EventArgs a)
                        {
                            if (sendingProcess != null)
                            {
                                sendingProcess.CancelOutputRead();
                                _log.Debug($"Process = {progressData.TestName}  Exited! ");
                                _log.Debug($"Exit time    : {sendingProcess.ExitTime}\n" +
                                           $"Exit code    : {sendingProcess.ExitCode}\n" +
                                           $"Elapsed time : {Math.Round((sendingProcess.ExitTime - sendingProcess.StartTime).TotalMilliseconds)}ms");
                            }
                        }

                        // Check for Subtest selection
                        var subTests = arguments.SubTests;
                        // Subtest selection first narrows the list by substring. A test stays if
                        // any subtest key contains its name, ignoring case. Exact key matching
                        // happens later, inside the run loop.
                        if (subTests?.Count > 0)
                        {
                            cpuTests = cpuTests.Where(test => subTests.Any(subtestConfig => subtestConfig.Key.Contains(test.name, StringComparison.OrdinalIgnoreCase))).ToList();

                            // Each subtest whose key has no exact, case-sensitive DiagTestKey
                            // match in the catalogue is announced as NotSupported and adds a
                            // NotSupported key to resultOutputKeys. This repeats on every
                            // iteration.
                            foreach (var subTestInfo in subTests)
                            {
                                var resultKey = string.Empty;
                                if (!list_DIAGNOSTIC_INFO.Where(s => s.DiagTestKey == subTestInfo.Key).Any())
                                {
                                    resultKey = "NotSupported";
                                    resultOutputKeys.Add(GetMappedResultKey(ResultType.NotSupported));
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, resultKey, "NotApplicable");
                                }
                            }
                        }

                        // Placeholders keep cpuResult.Results aligned by index with cpuTests, so
                        // the run loop can overwrite entry [index] with the real outcome. Tests
                        // skipped later keep their Not run entry, and Qcom runs add no entries
                        // here.
                        foreach (var test in cpuTests)
                        {
                            if (!_isQcomCPU)
                            {
                                cpuResult.Results.Add(new IpdtResult { RunCompleted = false, TestName = test.name, Result = IpdtExitCode.CompleteWithErrors, ResultString = "Not run" });
                            }
                        }
                        // Stays false unless EvaluateOverallResult replaces it after all tests
                        // have run.
                        cpuResult.OverallResult.Result = false;
                        // Pairs each test with its position; for example, three tests give indices
                        // 0, 1 and 2, and each index addresses that test's placeholder in
                        // cpuResult.Results.
                        var zippedList = cpuTests.Zip(Enumerable.Range(0, cpuTests.Count), (testInfo, idx) => (testInfo, idx));

                        foreach (var (testInfo, index) in zippedList)
                        {
                            // Checked before each test, so a cancellation between tests raises
                            // OperationCanceledException, which the catch below records as
                            // Cancelled.
                            cancellationToken.ThrowIfCancellationRequested();
                            var ipdtTestName = testInfo.name;
                            // LocalIntel uses the functional prefix; every other type uses the
                            // stress prefix.
                            var testKey = arguments.DiagnosticType.Equals(CpuDiagnosticType.LocalIntel)
                                        ? $"{CpuFunctionalTestPrefix}{ipdtTestName}"
                                        : $"{CpuStressTestPrefix}{ipdtTestName}";

                            var testArgs = testInfo.args;

                            // Check For subtest Parameter update
                            if (subTests?.Count > 0)
                            {
                                // Unlike the earlier substring filter, this needs an exact key
                                // match, ignoring case. A test kept by substring but without an
                                // exact key is skipped and adds no progress. When it matches,
                                // testArgs is replaced by UpdateSubTestParameters, which can
                                // return null.
                                var subtest = subTests.FirstOrDefault(subtest => string.Equals(subtest.Key, testKey, StringComparison.OrdinalIgnoreCase));

                                if (subtest is null)
                                {
                                    _log.Info($"Skipping {testKey}");
                                    continue;
                                }

                                // Apply the subtest parameter to the arguments
                                testArgs = UpdateSubTestParameters(subtest, arguments);
                            }

                            // progressData is one object reused for every test. These fields are
                            // reset here, and each Report sends a Clone of its current state.
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = ipdtTestName;
                            progressData.TestKey = testKey;
                            progressData.Progress = 0;
                            progressData.Result = ResultType.Passed;
                            progressData.Duration = null;
                            // An unknown test name throws here, which aborts the pass through the
                            // general catch.
                            progressData.StatusCode = GetDiagnosticCode(ipdtTestName);
                            // Example: a test name "cache" with code D0108 gives CPU_Cache_D0108.
                            progressData.REKey = $"CPU_{GetFirstLetterToUpperCase(ipdtTestName)}_{progressData.StatusCode}";
                            progress?.Report(progressData.Clone());
                            _log.Debug($"{nameof(CpuDiagnostic)}:{progressData.TestKey} REKey : {progressData.REKey} TestArgs: {testArgs}");

                            // Resets the last-seen percent so GetProgress cannot carry the
                            // previous test's value into this one.
                            ProgressPercent = 0;

                            var processStdOutput = new StringBuilder();
                            // Make the line buffered call to the process
                            var processOutputHandler = new DataReceivedEventHandler((sendingProcess, outLine) =>
                            {
                                // Blank lines are ignored, but they still trigger a report of the
                                // unchanged progress.
                                if (!string.IsNullOrWhiteSpace(outLine.Data))
                                {
                                    _log.Debug(outLine.Data ?? "");
                                    processStdOutput.AppendLine().Append(outLine.Data);

                                    var percent = GetProgress(outLine.Data);

                                    progressData.Progress = percent;

                                    // Each test is worth 100 / Iterations / test count points on
                                    // top of what earlier tests earned. With 2 iterations and 4
                                    // tests, 3 finished tests give 36, and 50% of the current one
                                    // adds (int)(50/2/4) = 6, for 42.
                                    progressData.OverallProgress = overallProgressSoFar + (int)(progressData.Progress.Value / (float)arguments.Iterations / cpuTests.Count);
                                    _log.Debug($"Process = {progressData.TestName}, percent = {percent}, OverallProgress = {progressData.OverallProgress}");
                                }
                                progress?.Report(progressData.Clone());
                            });

                            // Wraps the local exit function in the delegate type the runner
                            // expects.
                            var pExitedhandler = new RunTestProcessExitedHandler(ProcessExitedHandler);
                            // Stays empty on the Qcom branch, so the verbose log after each Qcom
                            // test shows a blank file name.
                            var ipdtFileName = "";

                            // Every Qcom processor takes this branch, including one whose
                            // _isQcom8380CPU flag is false.
                            if (_isQcomCPU)
                            {
                                _log.Debug($" Qcom CPU detected Starting execution of {nameof(RunCpuTestAsync)}: {progressData.OverallProgress}% done");
                                //Run Qcom diags
                                var ret_Code = 0;
                                var testRunArgs = 0;

                                // Each branch parses the test's argument string as a cycle count;
                                // a missing, non-numeric or 0 value becomes 5. For example, "abc"
                                // or null runs 5 cycles, while "12" runs 12. The strings are read
                                // from arguments, not from testArgs, so subtests affect them only
                                // through what UpdateSubTestParameters writes into arguments.
                                if (testInfo.name.Equals(DiagnosticName.MathPrimNum))
                                {
                                    _ = int.TryParse(arguments.StressArguments.QcomMathPrimeNumArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestPrimeNumAllCores(5) : QcomCPUTestAPI.QcPDTestPrimeNumAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.MathFp))
                                {
                                    _ = int.TryParse(arguments.StressArguments.QcomMathFloatingPointArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestFloatAllCores(5) : QcomCPUTestAPI.QcPDTestFloatAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.Cache))
                                {
                                    _ = int.TryParse(arguments.FunctionalArguments.QcomCacheTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestCacheAllCores(5) : QcomCPUTestAPI.QcPDTestCacheAllCores(testRunArgs);

                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomStress))
                                {
                                    // QcomStress defaults to 1 cycle instead of 5.
                                    _ = int.TryParse(arguments.StressArguments.QcomStressTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomStress(1) : QcomStress(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomLoadTest))
                                {
                                    _ = int.TryParse(arguments.StressArguments.QcomLoadTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestLoadAllCores(5) : QcomCPUTestAPI.QcPDTestLoadAllCores(testRunArgs);

                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomMemoryStability))
                                {
                                    int.TryParse(arguments.FunctionalArguments.Qcom_MemoryStabiltyTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestMemoryStabilityAllCores(5) : QcomCPUTestAPI.QcPDTestMemoryStabilityAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomSQRoot))
                                {
                                    _ = int.TryParse(arguments.StressArguments.QcomSQRootTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestSquareRootAllCores(5) : QcomCPUTestAPI.QcPDTestSquareRootAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomMMU))
                                {
                                    _ = int.TryParse(arguments.FunctionalArguments.QcomMMUTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestMMU(5) : QcomCPUTestAPI.QcPDTestMMU(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomCryptoTest))
                                {
                                    _ = int.TryParse(arguments.StressArguments.QcomCryptoTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestCryptoAllCores(5) : QcomCPUTestAPI.QcPDTestCryptoAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomRegisterTest))
                                {
                                    _ = int.TryParse(arguments.FunctionalArguments.QcomRegisterTestArgs, out testRunArgs);
                                    ret_Code = testRunArgs == 0 ? QcomCPUTestAPI.QcPDTestRegisterAllCores(5) : QcomCPUTestAPI.QcPDTestRegisterAllCores(testRunArgs);
                                }
                                else if (testInfo.name.Equals(DiagnosticName.QcomGetProcessorFreq))
                                {
                                    // Takes no cycle count, and its native return code is used as
                                    // is.
                                    ret_Code = QcomGetProcessorFreqAllcores();
                                }
                                else
                                {
                                    // Any other name, such as the default ProcessorFunctional
                                    // entry, ends the pass with InternalError through the general
                                    // catch.
                                    throw new ArgumentException("Parameter testName is not valid test");
                                }

                                (progressData.Result, progressData.ResultKey) = ret_Code switch
                                {
                                    0 => (ResultType.Passed, GetMappedResultKey(ResultType.Passed)),
                                    258 => (ResultType.Passed, GetMappedResultKey(ResultType.Warning)),// warning
                                    _ => throw new DtpException($"Unknown result {ret_Code}"),
                                };
                            }
                            else
                            {             // Run the ipdt CPU test

                                // Form the relative path and file name of the process to be executed
                                ipdtFileName = $@"{testInfo.name}.exe";
                                // Runs "<test name>.exe" from the runner's folder with testArgs,
                                // streaming stdout to the handler above. Process failures come
                                // back as an IpdtResult rather than as an exception.
                                var testResult = await RunIpdtTestAsync(ipdtFileName, testArgs, processOutputHandler, pExitedhandler, cancellationToken);
                                // Replaces this test's Not run placeholder.
                                cpuResult.Results[index] = testResult;

                                (progressData.Result, progressData.ResultKey) = testResult.Result switch
                                {
                                    IpdtExitCode.Pass => (ResultType.Passed, GetMappedResultKey(ResultType.Passed)),
                                    IpdtExitCode.TestInterrupted => (ResultType.Cancelled, GetMappedResultKey(ResultType.Cancelled)),
                                    IpdtExitCode.CompleteWithErrors => (ResultType.Failed, GetMappedResultKey(ResultType.Failed)),
                                    IpdtExitCode.InternalError => (ResultType.InternalError, GetMappedResultKey(ResultType.InternalError)),
                                    _ => throw new DtpException($"Unknown result {testResult.Result}"),
                                };
                                // Holds the full stdout collected by the handler, with a line
                                // break before each non-blank line.
                                cpuResult.Results[index].StdOutput = processStdOutput.ToString();
                            }

                            // Subtracting two protobuf Timestamps yields a Duration.
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100;
                            // A finished test counts as 100%, but integer truncation can leave the
                            // total short. For example, 1 iteration of 6 tests adds 16 each and
                            // ends at 96, which the finally block then raises to 100.
                            progressData.OverallProgress = overallProgressSoFar + (int)(progressData.Progress.Value / (float)arguments.Iterations / cpuTests.Count);
                            _log.Debug($"Process = {progressData.TestName}, percent = {progressData.Progress}, OverallProgress = {progressData.OverallProgress}");
                            overallProgressSoFar = progressData.OverallProgress.Value;
                            // Every finished test adds its key to the shared list that
                            // EvaluateOverallResult reads.
                            resultOutputKeys.Add(progressData.ResultKey);

                            // Only exact totals reach 100 here, for example 1 iteration of 5 tests
                            // at 20 points each.
                            if (progressData.OverallProgress == 100)
                            {
                                progressData.IsDiagnosticCompleted = true;
                            }

                            progress?.Report(progressData.Clone());
                            _log.Verbose($"Execution of {nameof(RunCpuTestAsync)}: {progressData.OverallProgress,3}% completed [{index}-{ipdtFileName}].");
                        }
                        // Catches a cancellation that arrived during the last test, whose result
                        // was returned rather than thrown. The pass then ends as Cancelled instead
                        // of being evaluated normally.
                        cancellationToken.ThrowIfCancellationRequested();
                        (cpuResult.OverallResult.ResultString, cpuResult.OverallResult.Result) = EvaluateOverallResult(resultOutputKeys);
                    }
                    catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                    {
                        progressData.Result = ResultType.Cancelled;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        (cpuResult.OverallResult.ResultString, cpuResult.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                        endWithCancel = true;
                    }
                    // Handle exception if Execute failed
                    catch (Exception ex)
                    {
                        // Any other failure records InternalError on the shared progress and
                        // rethrows. The current pass is then not added, but the finally block
                        // still sends the final 100% report and frees the library.
                        _log.Error(ErrorMessage).Debug(ex, $"An exception occurred while running {nameof(RunCpuTestAsync)}");

                        progressData.Result = ResultType.InternalError;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        (cpuResult.OverallResult.ResultString, cpuResult.OverallResult.Result) = EvaluateOverallResult(new List<string>() { progressData.ResultKey });
                        throw;
                    }

                    _log.Trace("*** Cpu Diagnostic Results ***\n" + JsonConvert.SerializeObject(cpuResult, Formatting.Indented));
                    // One result item per pass, stamped with the device ID and the current UTC
                    // time.
                    cpuDiagnosticResults.Add(new DiagnosticsDatatypeItem<CpuDiagnosticResult>(cpuResult, deviceId, DateTimeOffset.UtcNow));
                    if (endWithCancel)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Guarantees a final completed report whenever the loop's own arithmetic stopped
                // below 100: skipped tests, truncation, cancellation or an exception.
                if (progressData.OverallProgress != 100)
                {
                    progressData.OverallProgress = 100;
                    progressData.IsDiagnosticCompleted = true;
                    progress?.Report(progressData.Clone());
                }
                _log.Info($"{nameof(CpuDiagnostic)}: Completed execution of {nameof(RunCpuTestAsync)}: {progressData.OverallProgress}% done with result {progressData.ResultKey}");
                // Closing the library
                if (_isQcom8380CPU)
                {
                    NativeLibrary.Free(QcomdllHandle);
                }
            }
            return cpuDiagnosticResults;
        }

        private int GetProgress(string line)
        {
            try
            {
                // Matches a line ending in <percent>N</percent> and parses N. For example, "step
                // <percent>45</percent>" gives 45, and "<percent>150</percent>" is clamped to 100
                // by ProgressPercent. The greedy leading .* means only the last tag on a line is
                // read. An unparsable N logs a warning, and lines without the tag return the last
                // stored value.
                Regex progressRegex = new Regex(".*<percent>(.*)</percent>$");
                foreach (Match match in progressRegex.Matches(line))
                {
                    if (match.Groups.Count == 2)
                    {
                        var progressString = match.Groups[1].Value;
                        if (!int.TryParse(progressString, out var progress))
                        {
                            _log.Warning(ErrorMessage).Debug("Could not parse " + progressString + " while trying to fetch percent");
                            return ProgressPercent;
                        }
                        ProgressPercent = progress;
                        return ProgressPercent;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, and the last stored percent is returned.
                _log.Error(ErrorMessage).Debug(ex, "An exception occurred while getting progress percentage");
            }
            return ProgressPercent;
        }

        /// <summary>
        /// Convenience overload that forwards down to the full RunIpdtTestAsync, passing null for
        /// the arguments and both handlers.
        /// </summary>
        private async Task<IpdtResult> RunIpdtTestAsync(string fileName, CancellationToken cancellationToken)
        {
            return await RunIpdtTestAsync(fileName, null, cancellationToken);
        }

        private async Task<IpdtResult> RunIpdtTestAsync(string fileName, string args, CancellationToken cancellationToken)
        {
            return await RunIpdtTestAsync(fileName, args, null, null, cancellationToken);
        }

        private async Task<IpdtResult> RunIpdtTestAsync(string fileName, string args, DataReceivedEventHandler ProcessOutputHandler,
                                                RunTestProcessExitedHandler ProcessExitedHandler, CancellationToken cancellationToken)
        {
            // A blank fileName throws before the try block, so unlike the other failures it
            // reaches the caller.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException($"The {nameof(fileName)} parameter to run must not be null or empty", nameof(fileName));
            }
            // Starts as not completed, so any path that fails before the result is assigned
            // reports RunCompleted false.
            IpdtResult result = new() { TestName = fileName, RunCompleted = false };
            try
            {
                var process = await ProcessRunner.RunProcess(fileName, args ?? "", ProcessOutputHandler, ProcessExitedHandler, cancellationToken);
                // Registered after the start. Cancelling kills the process and blocks until the
                // kill finishes; the registration is disposed when the method returns. If the
                // token is already cancelled, Register runs the callback immediately.
                using var _ = cancellationToken.Register(() =>
                {
                    _log.Info($"Stopping {fileName.Replace(".exe", "")}");
                    process?.Kill().GetAwaiter().GetResult();
                });
                // The null check comes after registration, which is why the callback uses ?. on
                // process.
                if (process == null)
                {
                    throw new DtpException("The ProcessRunner failed to start.");
                }
                await process.WaitForExitAsync(cancellationToken);

                var exitCode = (IpdtExitCode)await process.GetExitCode();
                // A NoReturnCode exit becomes TestInterrupted if cancellation was requested, and
                // CompleteWithErrors otherwise.
                exitCode = exitCode != IpdtExitCode.NoReturnCode ? exitCode :
                                cancellationToken.IsCancellationRequested ? IpdtExitCode.TestInterrupted : IpdtExitCode.CompleteWithErrors;

                result.Result = exitCode;
                result.StdError = await process.GetStdErrAsync();
                // For example, fileName test.exe with Pass gives "test.exe passed". Every code
                // other than TestInterrupted or Pass reads "failed".
                result.ResultString = exitCode switch
                {
                    IpdtExitCode.TestInterrupted => fileName + " cancelled",
                    IpdtExitCode.Pass => fileName + " passed",
                    _ => fileName + " failed"
                };
                // True only when the executable reached a verdict: Pass or CompleteWithErrors. It
                // is false for interruptions and internal errors.
                result.RunCompleted = exitCode is IpdtExitCode.Pass or IpdtExitCode.CompleteWithErrors;
            }
            catch (TaskCanceledException ex)
            {
                // A TaskCanceledException while starting, waiting for or reading the process is
                // treated as an interruption, not an error.
                result.Result = IpdtExitCode.TestInterrupted;
                result.ResultString = fileName + " cancelled: " + ex.Message;
                result.RunCompleted = false;
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException)
            {
                // CryptographicException and every other exception both become InternalError with
                // the exception message. The result is returned, never thrown.
                result.Result = IpdtExitCode.InternalError;
                result.ResultString = fileName + " InternalError: " + ex.Message;
                result.RunCompleted = false;
            }
            catch (Exception ex)
            {
                result.Result = IpdtExitCode.InternalError;
                result.ResultString = fileName + " InternalError: " + ex.Message;
                result.RunCompleted = false;
            }
            return result;
        }

        /// <summary>
        /// Updates the Sub-Test parameters based on subtest provided by user
        /// </summary>
        private string UpdateSubTestParameters(SubTestInfo subtest, CpuDiagnosticArguments diagArgument)
        {
            // Writes subtest parameters into the shared arguments object via reflection. It
            // returns the argument string the test should run with, or null. Keys are matched
            // case-sensitively here, although RunCpuTestAsync matched them ignoring case.
            switch (subtest.Key)
            {
                case $"{CpuFunctionalTestPrefix}{DiagnosticName.Avx}":
                case $"{CpuFunctionalTestPrefix}{DiagnosticName.FMA3}":
                    {
                        // Each parameter whose value parses to a nonzero integer is written to the
                        // CpuFunctionalDiagnosticArguments property of the same name. Values like
                        // "0" or "" are skipped and leave the existing setting. A name with no
                        // such property makes GetProperty return null, and the SetValue call then
                        // throws.
                        foreach (var parameter in subtest.Parameters)
                        {
                            if (int.TryParse(parameter.Value, out int value) && value != 0)
                            {
                                typeof(CpuFunctionalDiagnosticArguments)
                                    .GetProperty(parameter.Name)
                                    .SetValue(diagArgument.FunctionalArguments, value);
                            }
                        }

                        // Returns the argument string read back after the writes above.
                        if (subtest.Key == $"{CpuFunctionalTestPrefix}{DiagnosticName.Avx}")
                        {
                            return diagArgument.FunctionalArguments.AvxArgs;
                        }

                        return diagArgument.FunctionalArguments.Fma3Args;
                    }
                //Qcom Subtest Paramters
                case string testKey when testKey.Contains($"{CpuStressTestPrefix}Qcom_") ||
                                        (testKey.Contains($"{CpuStressTestPrefix}{DiagnosticName.MathFp}") || testKey.Contains($"{CpuStressTestPrefix}{DiagnosticName.MathPrimNum}")) && _isQcom8380CPU:
                    {
                        // Reached for any stress key with the Qcom_ infix, or, only on the
                        // _isQcom8380CPU path, for the MathFp and MathPrimNum stress keys. It
                        // returns null because the Qcom branch reads its cycle counts from the
                        // arguments object, not from testArgs.
                        foreach (var parameter in subtest.Parameters)
                        {
                            if (int.TryParse(parameter.Value, out int value) && value != 0)
                            {
                                typeof(CpuStressDiagnosticArguments)
                                    .GetProperty(parameter.Name)
                                    .SetValue(diagArgument.StressArguments, value);
                            }
                        }
                        break;
                    }
                case string testKey when testKey.Contains($"{CpuFunctionalTestPrefix}Qcom_") ||
                                          testKey.Contains($"{CpuFunctionalTestPrefix}{DiagnosticName.Cache}") && _isQcom8380CPU:
                    {
                        // Same pattern for functional keys. Because && binds tighter than ||, the
                        // _isQcom8380CPU condition applies only to the Cache alternative, not to
                        // Qcom_ keys.
                        foreach (var parameter in subtest.Parameters)
                        {
                            if (int.TryParse(parameter.Value, out int value) && value != 0)
                            {
                                typeof(CpuFunctionalDiagnosticArguments)
                                    .GetProperty(parameter.Name)
                                    .SetValue(diagArgument.FunctionalArguments, value);
                            }
                        }
                        break;
                    }
                // Matches only the lowercase literal imc after the functional prefix. Each IMC
                // setting that is missing or unparsable becomes null.
                case $"{CpuFunctionalTestPrefix}imc":
                    {
                        // ImcExpectedMemorySize can be null if there is only units
                        diagArgument.FunctionalArguments.ImcExpectedMemorySize =
                        double.TryParse(subtest.Parameters.FirstOrDefault(param => param.Name == "ImcExpectedMemorySize")?.Value, out var parsedDouble)
                            ? parsedDouble
                            : null;

                        // ImcMemorySizeUnit should be null if ImcExpectedMemorySzie if null
                        diagArgument.FunctionalArguments.ImcExpectedMemorySizeUnits =
                            Enum.TryParse(subtest.Parameters.FirstOrDefault(param => param.Name == "ImcExpectedMemorySizeUnits")?.Value, out ImcMemorySizeUnits parsedImcMemorySizeUnits)
                            ? parsedImcMemorySizeUnits
                            : null;

                        // For the imc tolerance is normal and sub test configurator
                        // have only 2 configurator. size and units so will not be able to 
                        // configure this property but is nullable and DCF will interpret
                        // the null value.
                        diagArgument.FunctionalArguments.ImcMemorySizeTolerance =
                            double.TryParse(subtest.Parameters.FirstOrDefault(param => param.Name == "ImcMemorySizeTolerance")?.Value, out parsedDouble)
                            ? parsedDouble
                            : null;

                        // Returns the IMC argument string read back after the assignments above.
                        return diagArgument.FunctionalArguments.ImcArgs;
                    }
                default:
                    break;
            }
            // Any other key, such as the Intel stress keys, returns null. That test then runs with
            // no argument string instead of its default from the test list.
            return null;
        }

        /// <summary>
        /// The implicit values run from 1 to 20 and line up with the third argument of the
        /// DIAGNOSTIC_INFO entries. For example, QcomLoadTest is 14, as in the D0119 entry, and
        /// GetProcessorFreq is 20, as in D0125.
        /// </summary>
        private enum _CpuTestType
        {
            GenIntel = 1,
            Avx,
            Cache,
            Mmxsse,
            fma3,
            IMC,
            ProcessorFunctional,
            MathPrim,
            Math_Fp,
            GpuStress,
            Dgemm,
            Process,
            QcomStress,
            QcomLoadTest,
            QcomSQRoot,
            Qcom_MemoryStability,
            QcomMMU,
            QcomRegisterTest,
            QcomCryptoTest,
            GetProcessorFreq
        }

        /// <summary>
        /// Values above 100 are clamped to 100; lower values, negatives included, are stored as
        /// given.
        /// </summary>
        private int ProgressPercent
        {
            get => _progressPercent;
            set => _progressPercent = value <= 100 ? value : 100;
        }
        /// <summary>
        /// Set by GetItemIds and cleared by a failed library load. It selects the Qcom catalogues,
        /// the Qcom test lists and the library load and free.
        /// </summary>
        private bool _isQcom8380CPU;
        private int _progressPercent;
        private readonly Lazy<CpuDiagWrapperHelper> _cpuWrapper;
        /// <summary>
        /// Native handle from NativeLibrary.Load. It is valid only between the load at the start of
        /// a Qcom run and the Free at its end.
        /// </summary>
        private nint QcomdllHandle;
        /// <summary>
        /// Reads the Name of the first Win32_Processor instance and checks it for a fixed
        /// substring, case-sensitively. A missing result, a missing name or any exception yields
        /// false.
        /// </summary>
        public static bool IsQcomCPU()
        {
            try
            {
                using var results = new SmarterWmiHelper(WmiNamespace.CimV2, "Win32_Processor").Get();
                var cpu = results?.Cast<ManagementObject>().FirstOrDefault();
                return cpu?.GetValueOrDefault<string>("Name", null)?.Contains("Snapdragon") ?? false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs the native stress test one core at a time using a single-bit mask; with 8 cores the
        /// masks are 1, 2, 4 up to 128. It stops at the first nonzero return code and returns it.
        /// The core count is queried even when the flags are off, in which case 0 is returned
        /// without testing.
        /// </summary>
        public int QcomStress(int numofcycles)
        {
            int retCode = 0;
            int i;
            int numOfCores = QcomCPUTestAPI.QcPDGetNumOfCores();
            if (_isQcomCPU && _isQcom8380CPU)
            {
                for (i = 0; i < numOfCores; i++)
                {
                    retCode = QcomCPUTestAPI.QcPDTestStress(1u << i, numofcycles, 5000, 2000);
                    if (retCode != 0)
                    {
                        break;
                    }
                }
            }
            return retCode;
        }
        /// <summary>
        /// Returns the native return code when both flags are set, and 0 otherwise. The per-core
        /// frequencies are read and written to both the console and the log whatever that code is.
        /// </summary>
        public int QcomGetProcessorFreqAllcores()
        {
            int retCode = 0;
            if (_isQcomCPU && _isQcom8380CPU)
            {
                int numOfCores = QcomCPUTestAPI.QcPDGetNumOfCores();
                Console.WriteLine("Number of cores:" + numOfCores);
                _log.Info($"Number of cores: {numOfCores}");
                uint[] procFreqMax = new uint[numOfCores];
                uint[] procFreqCurr = new uint[numOfCores];
                // The unmanaged buffers are numOfCores * 4 bytes each, one 32-bit value per
                // core. With 8 cores that is 32 bytes per buffer.
                IntPtr maxFreq = Marshal.AllocHGlobal(numOfCores * 4);
                IntPtr currFreq = Marshal.AllocHGlobal(numOfCores * 4);
                // The native call fills both buffers, max and current, one value per core.
                retCode = QcomCPUTestAPI.QcPDGetProcessorFreq(maxFreq, currFreq);
                for (int core = 0; core < numOfCores; core++)
                {
                    // Offsets step 4 bytes per core; core 3, for example, is read at offset 12.
                    procFreqMax[core] = (uint)Marshal.ReadInt32(maxFreq + core * 4);
                    procFreqCurr[core] = (uint)Marshal.ReadInt32(currFreq + core * 4);
                    Console.WriteLine(String.Format("Core {0,2} maxFreq: {1,4} curFreq: {2,4}", core, procFreqMax[core], procFreqCurr[core]));
                    _log.Info(String.Format("Core {0,2} maxFreq: {1,4} curFreq: {2,4}", core, procFreqMax[core], procFreqCurr[core]));
                }
                // Both unmanaged buffers are released only after every core has been read.
                Marshal.FreeHGlobal(maxFreq);
                Marshal.FreeHGlobal(currFreq);
            }
            return retCode;
        }
    }
}
