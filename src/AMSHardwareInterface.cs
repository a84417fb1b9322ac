/*
 * Drives one crib's vending hardware over a serial port, leaving packet framing and the serial
 * exchange to AMSPacket. Initialize must run before anything else. It reads the crib's settings,
 * takes the port name from them and, unless that name selects debug mode, creates the SerialPort
 * and may push the bin configuration. DebugMode comes from ComPort and lets status queries and
 * homing succeed without touching the port. QueryStatus also records whether the toolbox reports
 * its drop sensor as on.
 */
using System;
using System.IO.Ports;
using WinWare.ATR.Hardware;
using WinWare.ATR.MachineManagement.Hardware;
using WinWare.CribMaster.BOL;

namespace AMSVendingMachine
{
    public class AMSHardwareInterface : IMachineHardwareInterface, IShowCheckoutItems, IVendSelection, IHomeMotors
    {
        public string ComPort { get; set; }
        public int Crib { get; set; }
        internal SerialPort Port { get; private set; }
        public event HardwareEventHandler ReportStatus;

        public void Initialize()
        {
            var settings = Properties.Settings.Default.GetCribSettings(Crib, typeof(AMSMachine)) as Properties.Settings;
            ComPort = settings.CribComPort;
            if (!DebugMode)
            {
                Port = new SerialPort(ComPort, 9600, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    // set this before we try to open the port for the first time
                    WriteTimeout = 500,
                };
                // SendConfiguration writes through Port, so Port has to be assigned before this
                // call.
                if (!settings.SuppressBinDownload)
                {
                    AMSPacket.SendConfiguration(this, MachineManager.GlobalManager.CribBinProvider(Crib));
                }
            }
        }

        public bool DropSensorEnabled { get; private set; }

        public HardwareStatus QueryStatus(string cribBin)
        {
            if (DebugMode)
            {
                return HardwareStatus.Enabled;
            }

            // This exchange waits up to 500 ms for the reply and yields null when no response text
            // was read.
            var response = AMSPacket.ReadVMCStatus(this);
            if (response != null)
            {
                if (response.ResponseCode == 203)
                {
                    // success
                    var s = response.LineElements[0];
                    // With a first line element such as "a*b*0*1", mode is "0" and sensor is "1",
                    // which gives Enabled and sets DropSensorEnabled to true.
                    var sa = s.Split(new[] { '*' });
                    var mode = sa[2];
                    var sensor = sa[3];
                    DropSensorEnabled = sensor.Equals("1");
                    // check if CFGVO was successful
                    if (mode.Equals("0"))
                    {
                        return HardwareStatus.Enabled;
                    }
                    else
                    {
                        return HardwareStatus.NoResponse;
                    }
                }
                else
                {
                    // some sort of error
                    return HardwareStatus.HardwareError;
                }
            }
            else
            {
                // A missing reply is reported as a machine error and mapped to FailedVend rather
                // than NoResponse.
                AMSPacket.NullResponseError();
                return HardwareStatus.FailedVend;
            }
        }

        public void Dispose()
        {
            Port?.Dispose();
        }

        public bool DebugMode
        {
            get
            {
                // The comparison ignores case, so "debug" also counts, and a null ComPort gives
                // false.
                return "DEBUG".Equals(ComPort, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Vends the selection.
        /// </summary>
        /// <param name="hardwareAddress">The hardware address.</param>
        /// <returns>True on successful completion, otherwise false</returns>
        public object VendSelection(object hardwareAddress)
        {
            // The hardware address is the crib-bin string itself, because
            // GetHardwareAddressFromCribBin passes it through unchanged. VendNow returns a bool,
            // which is boxed here.
            var binSelection = (string)hardwareAddress;
            // True on successful completion
            return AMSPacket.VendNow(this, binSelection);
        }

        public object GetHardwareAddressFromCribBin(string cribBin)
        {
            return cribBin;
        }

        public object HomeAllMotors()
        {
            if (DebugMode)
            {
                return true;
            }

            var responses = new System.Collections.Generic.List<AMSResponse>();
            // The outer loop yields 10 through 80 and the inner loop adds 0 to 9, so 80 motors
            // from 10 to 89 are homed in turn. Each call may wait up to 5000 ms.
            for (var i = 10; i < 90; i += 10)
            {
                for (var j = 0; j < 10; j++)
                {
                    var mtr = i + j;
                    var response = AMSPacket.HomeMotor(this, mtr);
                    if (response != null)
                    {
                        // Null replies are dropped, so the returned list can hold fewer than 80
                        // entries. In debug mode the method returns true instead of a list.
                        responses.Add(response);
                    }
                }
            }
            return responses;
        }
    }
}
