/*
 * Installs and uninstalls ElraNo terminals by running the ralvirix-installer jar with java.exe.
 * The jar and the ralvirix-ssdk.zip package must sit beside this assembly. The command line is
 * built from the terminal's printer address, admin credentials, idle timeout, SMTP settings and
 * vendor-parameter flags, and the installer's stdout and stderr are streamed to the debug log. A
 * timeout or a non-zero exit code becomes an InstallationException. The install path chooses -i or
 * -fi, or skips the installer entirely, and uninstall passes -r. The work runs synchronously
 * before an already completed task is returned.
 */
using System.Diagnostics;
using System.Reflection;
using Core;
using Core.Core;
using Core.Database;
using Core.Database.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Terminal = Core.Database.Model.Terminal;

namespace Ralvirix.Core
{
    public class ElraNoManager : TerminalManager
    {
        /// <summary>
        /// Exit codes of 256 and above carry one failure bit per step, starting at bit 8.
        /// </summary>
        private const int ErrorCodeBits = 8;

        /// <summary>
        /// Entry i matches bit 8+i: Uninstall is 256, SP Modes 512, USB Devices 1024, Init Contacts
        /// 2048 and Install 4096.
        /// </summary>
        private readonly string[] _failedStepNames =
        {
            "Uninstall", "SP Modes", "USB Devices", "Init Contacts", "Install"
        };


        public ElraNoManager(
            BaseDbContextFactory dbContextFactory,
            ILogger<ElraNoManager> logger,
            PackageManager packageManager,
            IServiceScopeFactory scopeFactory)
            : base(dbContextFactory, logger, packageManager, scopeFactory)
        {
        }

        /// <summary>
        /// Creates ElraNo instances, so the casts to ElraNo in the install and uninstall overrides
        /// hold for terminals this manager makes.
        /// </summary>
        protected override Terminal CreateTerminal(string id, TerminalModel terminalModel)
            => new ElraNo
            {
                Id = id,
                TerminalModel = terminalModel
            };

        /// <summary>
        /// Returns false only when the package zip or the jar is missing. A start failure, a
        /// timeout or a non-zero exit throws InstallationException instead, and true means exit
        /// code 0.
        /// </summary>
        private bool RunExternalJavaInstaller(ElraNo terminal, string arg, string logHead)
        {
            // Both files are looked up relative to this assembly's folder, with the jar in a
            // ralvirix-installer subfolder.
            var fullPath = Assembly.GetExecutingAssembly().Location;

            var theDirectory = Path.GetDirectoryName(fullPath);

            Logger.LogDebug("fullPath: {}; theDirectory: {}", fullPath, theDirectory);

            var javaInstallerDirectory = Path.Combine(theDirectory!, "ralvirix-installer");
            var javaInstallerPath = Path.Combine(javaInstallerDirectory, "ralvirix-installer.jar");
            var ralvirixSsdkBinaryPath = Path.Combine(theDirectory!, "ralvirix-ssdk.zip");

            Logger.LogDebug("package path: {} installer path: {}", ralvirixSsdkBinaryPath, javaInstallerPath);

            if (!File.Exists(ralvirixSsdkBinaryPath))
            {
                Logger.LogError("No terminal binaries found at {}", ralvirixSsdkBinaryPath);
                return false;
            }

            if (!File.Exists(javaInstallerPath))
            {
                Logger.LogError("No ralvirix installer java binaries found at {}", javaInstallerPath);
                return false;
            }

            int smtpPort = terminal.TerminalModel.Smtp.Port;
            string? smtpServer = terminal.TerminalModel.Smtp.Address;
            string printerAddress = terminal.TerminalModel.PrinterAddress;
            string adminUsername = terminal.TerminalModel.AdminUsername;
            string adminPassword = terminal.TerminalModel.AdminPassword;
            int idleTimeout = terminal.TerminalModel.IdleTimeout;
            // Option fragments start empty and are filled only when their setting applies. The
            // trailing-space fragments rely on the fixed text before them ending in a space.
            var customOptions = "";
            if (terminal.CustomOptions.HasFlag(CustomOptions.EnableJavaInstallerDevMode))
            {
                customOptions = "-dev";
            }

            var smtpOptions = "";
            if (terminal.ConfigureSmtp)
            {
                // A null SMTP address is quoted as an empty argument instead of being omitted.
                smtpOptions = $" -smtp_server {CommandLineArgument.Quote(smtpServer)} -smtp_port {smtpPort}";
            }

            var certlessOption = "";
            if (!terminal.ValidateInstallCertificate)
            {
                certlessOption = "-certless ";
            }

            var unauthorizedJobs = "";
            if (!terminal.RejectUnauthorizedJobs)
            {
                unauthorizedJobs = "-allow_unauthorized_jobs ";
            }
            
            var installTimeout = terminal.InstallTimeout;
            // Catches the zero or negative values that ElraNo passes through; non-numeric text has
            // already become 60.
            if (installTimeout <= 0) 
            {
                Logger.LogWarning("Invalid Installation Timeout value {}; using default 60 mins", installTimeout);
                installTimeout = 60;
            }

            // Quoted once so that exactly the same text can be masked in the debug log below.
            var quotedPassword = CommandLineArgument.Quote(adminPassword);

            using (Process process = new Process())
            {
                process.StartInfo.FileName = "java.exe";
                // Paths are wrapped in plain quotes, while values from the terminal model go
                // through Quote. The order is: jar, mode argument, -type ssdk, optional SMTP
                // options, -ip, -user, -pass, -idle, -file, then the optional flags.
                process.StartInfo.Arguments = $"-jar \"{javaInstallerPath}\" {arg} -type ssdk" +
                                              smtpOptions +
                                              $" -ip {CommandLineArgument.Quote(printerAddress)} -user {CommandLineArgument.Quote(adminUsername)} -pass {quotedPassword} -idle {idleTimeout} -file \"{ralvirixSsdkBinaryPath}\" " +
                                              certlessOption +
                                              unauthorizedJobs +
                                              customOptions;


                process.StartInfo.WorkingDirectory = javaInstallerDirectory;
                // Redirecting stdout and stderr requires UseShellExecute to be false.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.EnableRaisingEvents = true;

                // The replacement matches because -pass is always preceded by the quoted user and
                // a space and followed by " -idle".
                Logger.LogDebug("Starting {} {}", process.StartInfo.FileName,
                    process.StartInfo.Arguments.Replace($" -pass {quotedPassword} ", " -pass **** "));

                bool result;

                try
                {
                    process.Start();
                    // Handlers are attached after Start but before BeginErrorReadLine and
                    // BeginOutputReadLine, and no lines are raised before those calls, so none are
                    // lost. Each line gets the logHead prefix.
                    process.ErrorDataReceived += (sender, errorLine) =>
                    {
                        if (errorLine.Data != null)
                            Logger.LogDebug(logHead + errorLine.Data);
                    };
                    process.OutputDataReceived += (sender, outputLine) =>
                    {
                        if (outputLine.Data != null)
                            Logger.LogDebug(logHead + outputLine.Data);
                    };

                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();

                    // Minutes to milliseconds: the default 60 gives 3,600,000 ms.
                    result =
                        process.WaitForExit(installTimeout * 60 * 1000);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Can't start Ralvirix Installer");

                    throw new InstallationException(e.Message, e);
                }

                if (!result)
                {
                    // On timeout the java process is killed before throwing, so it doesn't keep
                    // running after the install is reported as failed.
                    process.Kill();

                    var message =
                        $"Ralvirix Installer did not finish in {installTimeout} minutes";
                    Logger.LogError(message);
                    throw new InstallationException(message);
                }

                EvaluateExitCode(process.ExitCode);
            }

            return true;
        }

        /// <summary>
        /// Exit code 0 logs success. Codes below 256, including negative ones, are looked up in the
        /// message table. Larger codes are decoded as step bits, for example 768 = 512 + 256
        /// reports "Uninstall, SP Modes". Bits 0–7 are ignored in that branch, so 259 reports only
        /// Uninstall.
        /// </summary>
        private void EvaluateExitCode(int exitCode)
        {
            if (exitCode == 0)
            {
                Logger.LogInformation("Ralvirix Installer finished successfully");
            }
            else if (exitCode < 256)
            {
                Logger.LogError("Ralvirix Installer did not finish successfully; Exit Code: {}", exitCode);
                throw new InstallationException(GetInstallErrorMessage(exitCode), Logger.GetLogRecorded());
            }
            else
            {
                var failedSteps = new List<string>();
                for (var i = 0; i < _failedStepNames.Length; i++)
                {
                    const int mask = 1;
                    if ((exitCode & (mask << (ErrorCodeBits + i))) != 0)
                        failedSteps.Add(_failedStepNames[i]);
                }

                var failedStepsString = string.Join(", ", failedSteps);

                Logger.LogError(
                    "Ralvirix Installer did not finish successfully; these steps have failed: {}",
                    failedStepsString);
                throw new InstallationException(
                    "Ralvirix Installer did not finish successfully; these steps have failed: " + failedStepsString,
                    Logger.GetLogRecorded());
            }
        }

        protected override Task<bool> InstallTerminalPackageAsync(Terminal terminal,
            TerminalModel lastTerminalModel, CancellationToken ct)
        {
            var elraNo = (ElraNo) terminal;


            string arguments;

            // Binaries uses -fi and Configuration returns true without starting the installer.
            // Full, and any other value, uses -i.
            switch (elraNo.InstallationType)
            {
                case InstallationType.Binaries:

                    arguments = "-fi";
                    Logger.LogDebug("Installer: Install Binaries; do not setup SP modes");
                    break;
                case InstallationType.Configuration:

                    Logger.LogDebug("Installer: Push configuration only; no binaries installation");

                    return Task.FromResult(true);
                default:
                    Logger.LogDebug("Installer: Full installation");

                    arguments = "-i";
                    break;
            }


            // The prefix tags every installer log line with the terminal id and printer address,
            // so logs from concurrent installs can be told apart.
            var res = RunExternalJavaInstaller(elraNo, arguments,
                "<--term=" + terminal.Id + " | ip=" + terminal.TerminalModel.PrinterAddress + " --> ");

            return Task.FromResult(res);
        }


        /// <summary>
        /// Uninstall passes -r together with the same options, timeout and exit-code handling that
        /// install uses.
        /// </summary>
        protected override Task<bool> UninstallTerminalPackageAsync(Terminal terminal, CancellationToken ct) =>
            Task.FromResult(RunExternalJavaInstaller((ElraNo) terminal, "-r",
                "<--term=" + terminal.Id + " | ip=" + terminal.TerminalModel.PrinterAddress + " --> "));


        /// <summary>
        /// Unlisted codes, including 0 and negative values, produce "Unknown error: " followed by
        /// the number.
        /// </summary>
        private static string GetInstallErrorMessage(int errorCode) => errorCode switch
        {
            3 => "Install error.",
            202 => "Device not reachable.",
            203 => "SDK/J not found on device.",
            205 => "Unsupported device.",
            238 => "SSL Exception.",
            240 => "Invalid credentials.",
            _ => "Unknown error: " + errorCode
        };
    }
}
