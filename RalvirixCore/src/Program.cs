/*
 * Reads appsettings.json with command-line overrides, binds the OPT section into Options, points
 * PathManager at OPT:DATA when that is set, and starts the service. It returns 1 if the start
 * fails. Otherwise it maps SIGINT and SIGTERM to stop, SIGTSTP to pause and SIGCONT to continue,
 * and returns 0 once the service has stopped.
 */
using System.Runtime.InteropServices;
using Core.Common;
using Microsoft.Extensions.Configuration;
using Options = Core.Application.Options;

namespace Ralvirix.Core
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The command line is added last, so an argument such as --OPT:DATA=dir overrides the
            // JSON value.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddCommandLine(args)
                .Build();

            // A missing OPT section gives default Options: Port 0 and Debug off.
            var options = configuration.GetSection("OPT").Get<Options>() ?? new Options();
            var dataPath = configuration["OPT:DATA"];
            if (!string.IsNullOrEmpty(dataPath))
            {
                PathManager.PathToFennonoData = dataPath;
            }

            using var service = new RalvirixService(configuration, options);
            if (!await service.StartAsync())
            {
                return 1;
            }

            // Signals are handled one at a time, and a stop only once: the signals that come after
            // it (such as the SIGCONT that timeout sends after its SIGTERM) find the host gone.
            var gate = new object();
            var stopped = false;

            void Handle(PosixSignalContext context, Action action, bool stop = false)
            {
                // Cancelling skips the runtime's default action for the signal, such as ending the
                // process, so the service shuts itself down.
                context.Cancel = true;
                lock (gate)
                {
                    if (stopped)
                    {
                        return;
                    }

                    // A pause or a continue leaves stopped false; only a stop signal sets it.
                    stopped = stop;
                    action();
                }
            }

            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => Handle(c, service.OnStop, true));
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => Handle(c, service.OnStop, true));
            using var pause = PosixSignalRegistration.Create(PosixSignal.SIGTSTP, c => Handle(c, service.OnPause));
            using var resume = PosixSignalRegistration.Create(PosixSignal.SIGCONT, c => Handle(c, service.OnContinue));

            await service.AwaitStop();
            return 0;
        }
    }
}
