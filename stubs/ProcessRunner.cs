// Stand-in for the agent SDK's process runner: really starts a program from its folder, feeds its
// output lines to a handler and hands back a handle to the running process.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>
    /// Called once a started program has exited and all its output has been handled.
    /// </summary>
    public delegate void RunTestProcessExitedHandler(Process sendingProcess, EventArgs e);

    /// <summary>
    /// Runs programs from one folder.
    /// </summary>
    public interface IProcessRunner
    {
        /// <summary>
        /// Throws when the folder can't be used.
        /// </summary>
        void Validate();

        Task<ProcessHandle> RunProcess(string fileName, string arguments, DataReceivedEventHandler outputHandler,
                                       RunTestProcessExitedHandler exitedHandler, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Runs programs from the folder it is made with.
    /// </summary>
    public class ProcessRunner : IProcessRunner
    {
        private readonly string _folder;

        public ProcessRunner(string folder)
        {
            _folder = folder;
        }

        public void Validate()
        {
            if (!Directory.Exists(_folder))
            {
                throw new DirectoryNotFoundException($"The folder {_folder} does not exist");
            }
        }

        public Task<ProcessHandle> RunProcess(string fileName, string arguments, DataReceivedEventHandler outputHandler,
                                              RunTestProcessExitedHandler exitedHandler, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<ProcessHandle>(cancellationToken);
            }
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(_folder, fileName), arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            if (outputHandler != null)
            {
                process.OutputDataReceived += outputHandler;
            }
            process.Start();
            // Linux can tell a process's start time only while it runs; once read, it is kept for
            // the exited handler. The stand-in program waits for its input to close before it goes on.
            _ = process.StartTime;
            process.StandardInput.Close();
            var stdErr = process.StandardError.ReadToEndAsync();
            process.BeginOutputReadLine();
            // WaitForExitAsync also waits until the output has been read to its end.
            var exited = Task.Run(async () =>
            {
                await process.WaitForExitAsync();
                exitedHandler?.Invoke(process, EventArgs.Empty);
            });
            return Task.FromResult(new ProcessHandle(process, exited, stdErr));
        }
    }

    /// <summary>
    /// A program that RunProcess started.
    /// </summary>
    public class ProcessHandle
    {
        private readonly Process _process;
        private readonly Task _exited;
        private readonly Task<string> _stdErr;

        internal ProcessHandle(Process process, Task exited, Task<string> stdErr)
        {
            _process = process;
            _exited = exited;
            _stdErr = stdErr;
        }

        public Task Kill()
        {
            _process.Kill(entireProcessTree: true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes when the program has exited and the exited handler has run.
        /// </summary>
        public Task WaitForExitAsync(CancellationToken cancellationToken) => _exited.WaitAsync(cancellationToken);

        public Task<int> GetExitCode() => Task.FromResult(_process.ExitCode);

        public Task<string> GetStdErrAsync() => _stdErr;
    }
}
