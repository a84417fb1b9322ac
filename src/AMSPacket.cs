using System;
using System.Collections.Generic;
using System.Text;
using WinWare.ATR.BOL;
using WinWare.ATR.Hardware;
using WinWare.ATR.MachineManagement;

namespace AMSVendingMachine
{
    internal static class AMSPacket
    {
        public const byte STX = 2;
        public const byte ETX = 3;
        public const byte ACK = 6;
        public const byte NAK = 21;

        /// <summary>
        /// This is a bitwise reflected CRC-16 with polynomial 0xA001 and initial value 0. It
        /// differs from the Crc16Ccitt class below, which is not used by the packet builder.
        /// </summary>
        public static UInt16 Crc16Calc(byte[] input)
        {
            var i = 0;
            var j = 0;
            byte data;
            UInt32 crc = 0;

            while (i < input.Length)
            {
                data = input[i];
                j = 0;
                while (j < 8)
                {
                    if (((crc & 0x0001) ^ (data & 0x0001)) != 0)
                    {
                        crc = crc >> 1;
                        crc = crc ^ 0xA001;
                    }
                    else
                    {
                        crc = crc >> 1;
                    }
                    data = (byte)(data >> 1);
                    j++;
                }
                i++;
            }
            return (UInt16)crc;
        }


        /// <summary>
        /// Builds the packet.
        /// </summary>
        /// <param name="messageLines">The message lines.</param>
        /// <returns></returns>
        private static byte[] BuildPacket(List<string> messageLines)
        {
            MachineManager.OnLogEvent(null, "Building Packet:");
            // Get body of the packet
            // build the string from the list
            StringBuilder sb = new StringBuilder();
            foreach (string item in messageLines)
            {
                MachineManager.OnLogEvent(null, item);
                // Each line is terminated with CR and the whole body ends with LF. AMSResponse
                // splits replies on CR in the same way.
                sb.AppendFormat("{0}\r", item);
            }
            // use a newline to signal end of packet
            sb.Append('\n');
            var str = sb.ToString();

            var ba = Encoding.ASCII.GetBytes(str);

            // Create the message bytes
            // Build the final packet which includes the STX, CRC, and ETX
            // STX + str + ETX + CRC
            var l = new List<byte>();
            l.Add(STX);
            l.AddRange(ba);
            l.Add(ETX);
            // The CRC covers STX, the body and ETX, and is appended after ETX high byte first. For
            // example, a CRC of 0x1234 is sent as 0x12 then 0x34.
            var crc = Crc16Calc(l.ToArray());
            var crcBytes = new byte[] { (byte)(crc & 0xFF), (byte)((crc & 0xFF00) >> 8) };
            l.Add(crcBytes[1]);
            l.Add(crcBytes[0]);
            return l.ToArray();
        }

        private static byte[] BuildReadVMCStatusPacket()
        {
            var buffer = BuildPacket(new List<string>() { "READ_VMC_STATUS" });
            return buffer;
        }

        public static AMSResponse HomeMotor(AMSHardwareInterface sender, int motor)
        {
            var buffer = BuildPacket(new List<string>() { string.Format("HOME_MOTOR*{0}", motor) });
            return Send(sender, buffer, 5000);
        }

        private static byte[] BuildVendNowPacket(string cribBin)
        {
            // Passing true here lets grouped bins advance to a later motor based on
            // AMSMachine._currentBinQty.
            var motorNumber = cribBin.GetProductSelectionNumber(true);

            if (motorNumber != -1)
            {
                MachineManager.OnLogEvent(null, "About to vend from crib-bin {0}, motor # {1}", cribBin, motorNumber);

                var list = new List<string> { string.Format("VEND_NOW*{0}", motorNumber) };
                return BuildPacket(list);
            }
            else
            {
                // Bins that cannot be parsed, including any containing 'L', cause the vend to fail
                // with an exception.
                throw new Exception(string.Format(CommonResources.ATRMessage.Unable_to_parse_motor_number_from_crib_bin_0, cribBin));
            }
        }

        /// <summary>
        /// We assume the crib bins will always be available and once a crib-bin has 
        /// been chosen it will be configured.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cribBins"></param>
        public static bool SendConfiguration(AMSHardwareInterface sender, IEnumerable<string> cribBins)
        {
            var success = true;

            // When you see lines like this "CFGPI*4****0*255" indicate standard configuration
            // Build the other stuff for bin selections more that [A-Z].
            // SAMPLE CFGPI command
            // *Note that only the bin position and the extended bin position are used for the bin on the right*
            // CFPGI*BIN POS*EXP BIN POS*ENABLE*LAYERS*RIGHT BIN POS*RIGHT EXP BIN POS

            foreach (string line in BuildConfigureLines(cribBins))
            {
                // Each bin is configured in its own packet and reply.
                var sendBytes = BuildPacket(new List<string>(new string[] { line }));
                var response = Send(sender, sendBytes, 1000);
                if (response == null)
                {
                    // A silent machine aborts the remaining lines and skips the CFGVO enable step.
                    // A non-200 reply only marks failure and carries on.
                    success = false;
                    NullResponseError();
                    // The send function should have already logged the error
                    // nothing else to do
                    return false;
                }
                else
                {
                    // an unsuccessful etc.
                    if (response.ResponseCode != 200)
                    {
                        // Log it to let us know that we have problems configuring a bin
                        // Continue with configuring the rest.
                        success = false;
                    }
                }
            }


            // need to pass through to enable the bin selections
            // CONFIGURE*CFGVO********0
            // CFGVO*MODE*DROP SENSOR*CHECK TIMEOUT*DROP SENS POST STALL 
            // DELAY*SERIAL NUMBER*VENDING INCREMENT*ENABLE SELECTION*SECRET 

            //Enable all bin selections
            var primeConfigure = "CONFIGURE*CFGVO********0";
            // The CFGVO enable step is sent even if some CFGPI lines were rejected.
            var sendPrimeConfigure = BuildPacket(new List<string>(new string[] { primeConfigure }));
            var responsePrimeConfigure = Send(sender, sendPrimeConfigure, 1000);

            if (responsePrimeConfigure != null)
            {
                // need to log he response for better feedback.
                MachineManager.OnLogEvent(sender, "AMS Sensor packet response for {1}: {0}", responsePrimeConfigure.ResponseCode, primeConfigure);
                MachineManager.OnLogEvent(sender, "Configuration sent for AMS toolbox on crib {0}", sender.Crib);
            }
            else
            {
                success = false;
                NullResponseError();
            }
            return success;
        }

        internal static void NullResponseError()
        {
            MachineManager.GlobalManager.OnMachineError(
                CommonResources.ATRMessage.No_response_from_AMS_Toolbox,
                CommonResources.ATRMessage.ATR_did_not_receive_a_response_from_the_AMS_toolbox,
                new NullReferenceException("No response from AMS Toolbox"));
        }

        /// <summary>
        /// Builds the configure lines.
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<string> BuildConfigureLines(IEnumerable<string> cribBins)
        {
            // When you see lines like this "CFGPI*4****0*255" indicate standard configuration
            // Build the other stuff for bin selections more that [A-Z].
            // SAMPLE CFGPI command
            // *Note that only the bin position and the extended bin position are used for the bin on the right*
            // CFPGI*BIN POS*EXP BIN POS*ENABLE*LAYERS*RIGHT BIN POS*RIGHT EXP BIN POS

            var l = new List<string>();
            foreach (var cribBin in cribBins)
            {
                // Passing false here gives the base motor number without the grouped offset.
                var bin = cribBin.GetProductSelectionNumber(false);
                if (bin != -1)
                {
                    var sb = new StringBuilder("CFGPI*");
                    sb = sb.AppendFormat("{0}****0*", bin);
                    var extraLine = string.Empty;
                    int tempPosition;
                    // A bin counts as double wide when the next motor number in its row is not
                    // claimed by any listed bin. This check re-parses the whole list for every
                    // bin, so the cost is quadratic in the number of bins.
                    if (cribBin.IsDoubleWide(new List<string>(cribBins)))
                    {
                        // double wide logic
                        // pass the next position as the same motor number
                        tempPosition = bin + 1;
                        var sbd = new StringBuilder("CFGPI*");
                        var lb = bin - 10;
                        sbd = sbd.AppendFormat("{0}****0*{1}*255", tempPosition, lb);
                        extraLine = sbd.ToString();
                        tempPosition -= 10;
                    }
                    else
                    {
                        // single wide
                        // any value greater than 8 will work
                        tempPosition = 255;
                    }
                    sb = sb.AppendFormat("{0}*255", tempPosition);
                    l.Add(sb.ToString());
                    if (!string.IsNullOrEmpty(extraLine))
                    {
                        l.Add(extraLine);
                    }
                }
            }
            foreach (var line in l)
            {
                // Lines are buffered before being yielded, so the bin list is fully parsed at the
                // first MoveNext.
                yield return string.Format("CONFIGURE*{0}", line);
            }
        }

        /// <summary>
        /// Reads the VMC status.
        /// </summary>
        /// <returns>CODE = 203 on success</returns>
        public static AMSResponse ReadVMCStatus(AMSHardwareInterface sender)
        {
            var buffer = BuildReadVMCStatusPacket();
            var response = Send(sender, buffer);
            return response;
        }

        /// <summary>
        /// Vends the now.
        /// This function blocks until either a successful vend, or it times out after 10 seconds with an error.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="cribBin">The Crib Bin selection to vend</param>
        /// <returns>
        ///   <c>true</c> if successful; otherwise, <c>false</c>.
        /// </returns>
        public static bool VendNow(AMSHardwareInterface sender, string cribBin)
        {
            if (sender.DebugMode)
            {
                return true;
            }

            var crib = Utilities.CribOf(cribBin);
            var specificSettings = Properties.Settings.Default.GetCribSettings(crib, typeof(AMSMachine)) as Properties.Settings;
            // BookOnNoDrop comes from the crib named in cribBin, not from sender.Crib.
            var bookOnNoDrop = specificSettings.BookOnNoDrop;

            var buffer = BuildVendNowPacket(cribBin);
            // 10 seconds are allowed for the motor to turn and the drop sensor to report.
            var response = Send(sender, buffer, 10000);
            var success = false;
            var checkNoDrop = false;
            if (response == null)
            {
                success = false;
                NullResponseError();
            }
            else if (response.ResponseCode == 201 && response.LineElements.Count > 0)
            {
                var elementStat = -1;
                if (int.TryParse(response.LineElements[0], out elementStat))
                {
                    if (elementStat == 0)
                    {
                        MachineManager.OnLogEvent(sender, "Successful vend");
                        success = true;
                    }
                    else
                    {
                        var s = string.Empty;
                        switch (elementStat)
                        {
                            case 0x02:
                                // NO_DROP
                                success = bookOnNoDrop;
                                checkNoDrop = true;
                                s = CommonResources.ATRMessage.No_Drop_Detected;
                                break;
                            case 0x03:
                                s = CommonResources.ATRMessage.Drop_Sensor_Failure;
                                break;
                            case 0x04:
                                s = CommonResources.ATRMessage.Delivery_Bin_Blocked_at_Start_of_Dispense;
                                break;
                            case 0x05:
                                s = CommonResources.ATRMessage.Drop_Sensor_Blocked_at_Start_of_Dispense;
                                break;
                            case 0x06:
                                s = CommonResources.ATRMessage.Motor_Jammed;
                                break;
                            case 0x07:
                                s = CommonResources.ATRMessage.Motor_Missing;
                                break;
                            case 0x08:
                                s = CommonResources.ATRMessage.Motor_Home_Switch_Failure;
                                break;
                            case 0x0B:
                                s = CommonResources.ATRMessage.Internal_VMC_Failure;
                                break;
                            default:
                                s = CommonResources.ATRMessage.Error;
                                break;
                        }
                        if (!string.IsNullOrEmpty(s))
                        {
                            if (success)
                            {
                                MachineManager.OnLogEvent(sender, "Error: {0}", s);
                            }
                            else
                            {
                                // Every other status raises a machine error and the vend fails.
                                MachineManager.GlobalManager.OnMachineError(s, new Exception(s));
                            }
                        }
                    }
                }
                else
                {
                    // Error parsing the error code.
                    success = false;
                }
            }
            else
            {
                success = false;
            }

            if (success)
            {
                if (bookOnNoDrop)
                {
                    // The warning event-log entry is written only for a no-drop that was booked
                    // anyway.
                    if (checkNoDrop)
                    {
                        var s = string.Format("Product Drop was not detected for Employee {0} and CribBin {1}", ATRLiteManager.Global.CurrentEmployee, cribBin);
                        EventLogger.Log(s, WinWare.CribMaster.Data.EventLogTypes.Warning, WinWare.CribMaster.BOL.Properties.Resources.IDS_ATR, "");
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Handles writind and reading from the serial port then returns what is read.
        /// </summary>
        /// <returns>Response from vending machine</returns>
        private static AMSResponse Send(AMSHardwareInterface sender, byte[] buffer, int readTimeout)
        {
            var response = string.Empty;
            // Port must exist, so this throws a NullReferenceException outside the try block if
            // Initialize did not run or debug mode is on.
            sender.Port.ReadTimeout = readTimeout;

            try
            {
                var port = sender.Port;
                try
                {
                    if (!port.IsOpen)
                    {
                        port.Open();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(CommonResources.ATRMessage.Problem_opening_port, ex);
                }
                try
                {
                    port.Write(buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    throw new Exception(CommonResources.ATRMessage.Problem_writing_to_port, ex);
                }

                // Check for ACK or NACK
                // We use ack and nack just to see if there's something there and it's unrecogized.
                // Even NACK should be good.
                byte ackNack = 0;
                try
                {
                    // This waits for one byte using the read timeout. Any value other than ACK or
                    // NAK skips the read and yields null.
                    ackNack = (byte)port.ReadByte();
                }
                catch (Exception ex)
                {
                    throw new Exception(CommonResources.ATRMessage.Problem_reading_from_port, ex);
                }
                if (ackNack == ACK)
                {
                    // ACK
                    // Get the response
                    port.NewLine = new string((char)ETX, 1);
                    var settings = Properties.Settings.Default.GetCribSettings(sender.Crib, typeof(AMSMachine)) as Properties.Settings;
                    var attemptsAllowed = settings.ReadTry;
                    var readSuccess = false;
                    // Let the loop read maxReadTry times until it times out waiting for a response from AMS Sensor
                    for (int i = attemptsAllowed; ((!readSuccess) && (i > 0)); i--)
                    {
                        try
                        {
                            response = port.ReadLine();
                            port.ReadByte();
                            port.ReadByte();
                            readSuccess = true;
                        }
                        catch (TimeoutException ex)
                        {
                            MachineManager.OnLogEvent(sender, "Timeout exception: {0}", ex);
                            readSuccess = false;
                        }
                    }
                    if (readSuccess)
                    {
                        // So ssend this back for next communication
                        port.Write(new byte[] { ACK }, 0, 1);
                    }
                    else
                    {
                        // So ssend this back for next communication
                        port.Write(new byte[] { NAK }, 0, 1);
                    }
                }
                else if (ackNack == NAK)
                {
                    // Failed communication
                    throw new Exception("Incorrect CRC");
                }

                // The port is closed after every exchange, but only on success. On an exception it
                // stays open and is reused by the next call through the IsOpen check.
                port.Close();
            }
            catch (Exception ex)
            {
                // All failures are reported here and turn into a null return, so callers only see
                // null.
                MachineManager.GlobalManager.OnMachineError(CommonResources.ATRMessage.Problem_sending_packet_to_AMS_Toolbox, ex.Message, ex);
            }
            if (!string.IsNullOrEmpty(response))
            {
                // The first character of the reply is removed, which is expected to be a leading
                // STX left by ReadLine.
                var amsResponse = new AMSResponse(response);
                return amsResponse;
            }
            return null;
        }

        /// <summary>
        /// Handles writind and reading from the serial port then returns what is read.
        /// </summary>
        /// <returns></returns>
        private static AMSResponse Send(AMSHardwareInterface sender, byte[] buffer)
        {
            return Send(sender, buffer, 500);
        }
    }
}
