// Stand-in for the host program (the tool-crib machine manager) that loads the plug-in: the
// manager that logs, reports machine errors, hands out crib-bins and books stock.
using System;
using System.Collections.Generic;
using System.Configuration;

namespace WinWare.ATR.Hardware
{
    /// <summary>
    /// The host's machine manager. There is one, <see cref="GlobalManager"/>.
    /// </summary>
    public class MachineManager
    {
        public static MachineManager GlobalManager { get; } = new MachineManager();

        /// <summary>
        /// Gives the crib-bins of a crib; set by the host.
        /// </summary>
        public Func<int, IEnumerable<string>> CribBinProvider { get; set; }

        /// <summary>
        /// Every machine error reported so far, as "caption: message" where it has a caption.
        /// </summary>
        public List<string> MachineErrors { get; } = new List<string>();

        /// <summary>
        /// Writes the formatted line to standard output.
        /// </summary>
        public static void OnLogEvent(object sender, string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public void OnMachineError(string caption, string message, Exception exception)
        {
            OnMachineError(string.Format("{0}: {1}", caption, message), exception);
        }

        public void OnMachineError(string message, Exception exception)
        {
            Console.WriteLine("Machine error: {0}", message);
            MachineErrors.Add(message);
        }

        /// <summary>
        /// The host's standard stocking: books each quantity and returns the quantities booked.
        /// </summary>
        public Dictionary<string, int> StandardStock(Dictionary<string, int> binQuantities, int crib)
        {
            var booked = new Dictionary<string, int>(binQuantities);
            foreach (var binQuantity in booked)
            {
                OnLogEvent(this, "Stocked {0} into crib-bin {1} of crib {2}", binQuantity.Value, binQuantity.Key, crib);
            }
            return booked;
        }
    }

    public static class SettingsExtensions
    {
        /// <summary>
        /// The host keeps the settings of each crib; here every crib uses the settings object
        /// that this is called on.
        /// </summary>
        public static ApplicationSettingsBase GetCribSettings(this ApplicationSettingsBase settings, int crib, Type machineType)
        {
            return settings;
        }
    }
}
