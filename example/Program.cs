// Does the host program's part for the plug-in, and no more: finds the machine class by its
// friendly name, gives it the host's data and runs each job once.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using WinWare.ATR.BOL;
using WinWare.ATR.Hardware;
using WinWare.ATR.Hardware.MachineSpecificBL;
using WinWare.ATR.MachineManagement;
using WinWare.ATR.MachineManagement.Hardware;
using WinWare.ATR.MachineManagement.MachineSpecificBL;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Each argument is a crib-bin such as 1-3-4, and the first one also gives the crib and is
        /// the bin for QueryStatus and Adjust. Returns 2 with no arguments, otherwise 0, even when
        /// jobs fail, because Run catches their errors.
        /// </summary>
        private static int Main(string[] cribBins)
        {
            if (cribBins.Length == 0)
            {
                Console.Error.WriteLine("usage: Example CRIB-BIN [CRIB-BIN ...]");
                return 2;
            }
            // The plug-in DLL must sit next to this program. Single throws unless exactly one of
            // its types carries the friendly name AMS Toolbox, and the cast throws if that type is
            // not an IMachine.
            var plugIn = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "AMSVendingMachine.dll"));
            var machineClass = plugIn.GetTypes().Single(t => t.GetCustomAttribute<FriendlyNameAttribute>()?.Name == "AMS Toolbox");
            var machine = (IMachine)Activator.CreateInstance(machineClass);

            // The host data is set before Initialize runs. The provider ignores the crib number it
            // is given and returns every argument. The crib is the part of the first argument
            // before its first '-'.
            MachineManager.GlobalManager.CribBinProvider = crib => cribBins;
            ATRLiteManager.Global.CurrentEmployee = "Example employee";
            machine.Crib = Utilities.CribOf(cribBins[0]);

            Run("Initialize", () =>
            {
                machine.Initialize();
                return "done";
            });
            Run("QueryStatus", () => machine.HardwareInterface.QueryStatus(cribBins[0]));
            Run("HomeAllMotors", () =>
            {
                // The cast throws inside Run if the hardware interface lacks IHomeMotors. A
                // collection of replies is printed as its count, and any other result is printed
                // as it is.
                var homed = ((IHomeMotors)machine.HardwareInterface).HomeAllMotors();
                return homed is ICollection replies ? replies.Count + " replies" : homed;
            });
            foreach (var cribBin in cribBins)
            {
                // Asks for one item from each bin, giving 1 as the current bin quantity.
                Run("Issue " + cribBin, () => ((IIssue)machine).Issue(cribBin, 1, 1));
            }
            Run("Stock", () =>
            {
                // Stocks one item into each bin. ToDictionary throws on a repeated argument, and
                // Run reports that as this job failing.
                var booked = ((IStockable)machine).Stock(cribBins.ToDictionary(cribBin => cribBin, cribBin => 1));
                return string.Join(", ", booked.Select(b => b.Key + "=" + b.Value));
            });
            Run("Adjust " + cribBins[0], () => ((IAdjust)machine).Adjust(cribBins[0], 1));
            // Dispose is outside Run, so an error here ends the program with an exception instead
            // of a failure line.
            machine.Dispose();
            return 0;
        }

        /// <summary>
        /// Runs one job and prints its result, or its error so that the others go on.
        /// </summary>
        private static void Run(string job, Func<object> action)
        {
            try
            {
                // action() runs before anything is written, so a job that throws prints only the
                // failure line. A null result prints as empty text.
                Console.WriteLine("== {0}: {1}", job, action());
            }
            catch (Exception ex)
            {
                Console.WriteLine("== {0} failed: {1}", job, ex.Message);
            }
        }
    }
}
