// Stand-in for the host program (the tool-crib machine manager) that loads the plug-in: its
// records of crib-bins, its event log and the message texts that it lends to the plug-in.
using System;
using System.Collections.Generic;

namespace WinWare.ATR.BOL
{
    public static class Utilities
    {
        /// <summary>
        /// The crib number: the part of the crib-bin before its first '-' ("1-3-4" is crib 1).
        /// </summary>
        public static int CribOf(string cribBin)
        {
            return int.Parse(cribBin.Split('-')[0]);
        }
    }

    public static class EventLogger
    {
        /// <summary>
        /// Every entry logged so far.
        /// </summary>
        public static List<string> Entries { get; } = new List<string>();

        public static void Log(string text, WinWare.CribMaster.Data.EventLogTypes type, string source, string detail)
        {
            var entry = string.Format("{0} ({1}): {2} {3}", type, source, text, detail).TrimEnd();
            Console.WriteLine("Event log: {0}", entry);
            Entries.Add(entry);
        }
    }
}

namespace WinWare.ATR.Data
{
    /// <summary>
    /// The host's record of one crib-bin, which the host fills in.
    /// </summary>
    public class STATION
    {
        private static readonly Dictionary<string, STATION> stations = new Dictionary<string, STATION>();

        public int? BinCapacity { get; set; }

        public static STATION Get(string cribBin)
        {
            if (!stations.TryGetValue(cribBin, out var station))
            {
                station = new STATION();
                stations[cribBin] = station;
            }
            return station;
        }
    }
}

namespace WinWare.CribMaster.Data
{
    public enum EventLogTypes
    {
        Warning,
    }
}

namespace WinWare.CribMaster.BOL.Properties
{
    public static class Resources
    {
        public const string IDS_ATR = "ATR";
    }
}

namespace CommonResources
{
    /// <summary>
    /// The host's message texts that the plug-in shows.
    /// </summary>
    public static class ATRMessage
    {
        public const string ATR_did_not_receive_a_response_from_the_AMS_toolbox = "ATR did not receive a response from the AMS toolbox";
        public const string Delivery_Bin_Blocked_at_Start_of_Dispense = "Delivery bin blocked at start of dispense";
        public const string Drop_Sensor_Blocked_at_Start_of_Dispense = "Drop sensor blocked at start of dispense";
        public const string Drop_Sensor_Failure = "Drop sensor failure";
        public const string Error = "Error";
        public const string Internal_VMC_Failure = "Internal VMC failure";
        public const string Motor_Home_Switch_Failure = "Motor home switch failure";
        public const string Motor_Jammed = "Motor jammed";
        public const string Motor_Missing = "Motor missing";
        public const string No_Drop_Detected = "No drop detected";
        public const string No_response_from_AMS_Toolbox = "No response from AMS Toolbox";
        public const string Problem_opening_port = "Problem opening port";
        public const string Problem_reading_from_port = "Problem reading from port";
        public const string Problem_sending_packet_to_AMS_Toolbox = "Problem sending packet to AMS Toolbox";
        public const string Problem_writing_to_port = "Problem writing to port";
        public const string Unable_to_parse_motor_number_from_crib_bin_0 = "Unable to parse motor number from crib-bin {0}";
    }
}
