// Stand-in for the AMS Toolbox cabinet's vending machine controller: it answers the plug-in's
// framed serial protocol on a pseudo-terminal linked by socat, so that the plug-in's own
// SerialPort code runs unchanged.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace AmsToolbox
{
    /// <summary>
    /// The cabinet: its motors and their item counts, answering at the host end of a linked
    /// pseudo-terminal pair until it is disposed.
    /// </summary>
    public class Toolbox : IDisposable
    {
        private const byte STX = 2;
        private const byte ETX = 3;
        private const byte ACK = 6;
        private const byte NAK = 21;
        private const int ErrorCode = 400;

        private readonly string hostPath;
        private readonly string ownPath;
        private readonly Process socat;
        private readonly SerialPort port;
        private readonly Thread answerer;
        private volatile bool running = true;
        private int mode = 1;

        /// <param name="hostPath">The path that the plug-in's CribComPort names.</param>
        /// <param name="motors">Motors and their item counts, such as "33=2".</param>
        public Toolbox(string hostPath, IEnumerable<string> motors)
        {
            Motors = motors.Select(m => m.Split('=')).ToDictionary(m => int.Parse(m[0]), m => int.Parse(m[1]));
            this.hostPath = hostPath;
            ownPath = hostPath + ".toolbox";
            File.Delete(hostPath);
            File.Delete(ownPath);
            socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", hostPath, ownPath));
            for (var i = 0; i < 100 && !(File.Exists(hostPath) && File.Exists(ownPath)); i++)
            {
                Thread.Sleep(50);
            }
            port = new SerialPort(ownPath) { ReadTimeout = 200 };
            port.Open();
            answerer = new Thread(Answer) { IsBackground = true };
            answerer.Start();
        }

        /// <summary>
        /// Item count of each motor, by motor number (row*10 + column - 1).
        /// </summary>
        public Dictionary<int, int> Motors { get; }

        /// <summary>
        /// Every line the plug-in has sent with a good CRC, in order.
        /// </summary>
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        private void Answer()
        {
            while (running)
            {
                try
                {
                    if (port.ReadByte() != STX)
                    {
                        continue;
                    }
                    var frame = new List<byte> { STX };
                    int b;
                    while ((b = port.ReadByte()) != ETX)
                    {
                        frame.Add((byte)b);
                    }
                    frame.Add(ETX);
                    var crc = (port.ReadByte() << 8) | port.ReadByte();
                    if (crc != Crc16Arc(frame))
                    {
                        Console.WriteLine("AMS Toolbox: bad CRC, NAK");
                        port.Write(new[] { NAK }, 0, 1);
                        continue;
                    }
                    port.Write(new[] { ACK }, 0, 1);
                    var line = Encoding.ASCII.GetString(frame.ToArray(), 1, frame.Count - 2).TrimEnd('\n').TrimEnd('\r');
                    Received.Enqueue(line);
                    var reply = Reply(line);
                    Console.WriteLine("AMS Toolbox: {0} -> {1}", line, reply.Replace('\r', '|'));
                    var bytes = new List<byte> { STX };
                    bytes.AddRange(Encoding.ASCII.GetBytes(reply));
                    bytes.Add(ETX);
                    var replyCrc = Crc16Arc(bytes);
                    bytes.Add((byte)(replyCrc >> 8));
                    bytes.Add((byte)replyCrc);
                    port.Write(bytes.ToArray(), 0, bytes.Count);
                    Console.WriteLine("AMS Toolbox: host answered {0}", port.ReadByte() == ACK ? "ACK" : "NAK");
                }
                catch (TimeoutException)
                {
                }
                catch (Exception) when (!running)
                {
                }
            }
        }

        /// <summary>
        /// The reply to one line: "code*lines*text", CR, and each data line ended by CR.
        /// </summary>
        private string Reply(string line)
        {
            var fields = line.Split('*');
            var command = fields[0] == "CONFIGURE" && fields.Length > 1 ? fields[1] : fields[0];
            switch (command)
            {
                case "CFGPI":
                    return Frame(Motor(fields, 2) == null ? ErrorCode : 200);
                case "CFGVO":
                    mode = 0;
                    return Frame(200);
                case "READ_VMC_STATUS":
                    return Frame(203, string.Format("0*0*{0}*1", mode));
                case "VEND_NOW":
                    var motor = Motor(fields, 1);
                    if (motor == null)
                    {
                        return Frame(201, "7");
                    }
                    if (Motors[motor.Value] == 0)
                    {
                        return Frame(201, "2");
                    }
                    Motors[motor.Value]--;
                    return Frame(201, "0");
                case "HOME_MOTOR":
                    return Frame(Motor(fields, 1) == null ? ErrorCode : 200);
                default:
                    return Frame(ErrorCode);
            }
        }

        private int? Motor(string[] fields, int index)
        {
            int motor;
            if (fields.Length > index && int.TryParse(fields[index], out motor) && Motors.ContainsKey(motor))
            {
                return motor;
            }
            return null;
        }

        private static string Frame(int code, params string[] dataLines)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0}*{1}*{2}\r", code, dataLines.Length, code == ErrorCode ? "ERROR" : "OK");
            foreach (var dataLine in dataLines)
            {
                sb.AppendFormat("{0}\r", dataLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// CRC-16/ARC (reflected polynomial 0xA001, start 0), as the protocol frames carry it.
        /// </summary>
        private static int Crc16Arc(IEnumerable<byte> bytes)
        {
            var crc = 0;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }

        public void Dispose()
        {
            running = false;
            answerer.Join();
            port.Close();
            socat.Kill();
            socat.WaitForExit();
            File.Delete(hostPath);
            File.Delete(ownPath);
        }
    }
}
