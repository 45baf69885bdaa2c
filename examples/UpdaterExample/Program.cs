/*
 * Builds an updater from four command-line arguments and returns exit code 0 when UpdateAndRun
 * succeeds, otherwise 1.
 */
using Telemetry.BL.Updater;

namespace UpdaterExample
{
    public static class Program
    {
        // Аргументы: <service_uri> <tmp_path> <app_path> <app_exe_name>
        public static int Main(string[] args)
        {
            IUpdater updater = new AppUpdater(args[0], args[1], args[2], args[3]);
            return updater.UpdateAndRun() ? 0 : 1;
        }
    }
}
