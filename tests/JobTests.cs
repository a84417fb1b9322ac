/*
 * Runs each job of AMSMachine against a Toolbox on its own pseudo-terminal path. Each test checks
 * the lines the Toolbox received, its motor counts and the errors the host's manager collected.
 * The constructor resets the shared static settings, the error list and the employee, because
 * xUnit builds a new instance for each test. Start brings the Toolbox up before the machine
 * initializes, and Dispose tears it down. Tests that never call Start leave toolbox null, which
 * Dispose allows for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AmsToolbox;
using WinWare.ATR.BOL;
using WinWare.ATR.Data;
using WinWare.ATR.Hardware;
using WinWare.ATR.MachineManagement;
using WinWare.ATR.MachineManagement.Hardware;
using WinWare.ATR.MachineManagement.MachineSpecificBL;
using Xunit;

namespace AMSVendingMachine.Tests
{
    /// <summary>
    /// One test a job, through AMSMachine as the host joins it, against the cabinet stand-in.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each instance keeps each test's linked device paths apart. The /tmp path
        /// and the socat process the Toolbox starts need a Unix-like system.
        /// </summary>
        private readonly string path = "/tmp/ams-test-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// This is the manager's own list, not a copy, so clearing it here also clears the host's
        /// record.
        /// </summary>
        private readonly List<string> errors = MachineManager.GlobalManager.MachineErrors;
        private Toolbox toolbox;

        public JobTests()
        {
            // CribComPort points the plug-in at the host end of the Toolbox's linked pair.
            Properties.Settings.Default.CribComPort = path;
            Properties.Settings.Default.SuppressBinDownload = false;
            Properties.Settings.Default.BookOnNoDrop = false;
            errors.Clear();
            ATRLiteManager.Global.CurrentEmployee = "E42";
        }

        /// <summary>
        /// Starts the cabinet with the motors given, then the machine for crib 1 of these bins.
        /// </summary>
        private AMSMachine Start(string motors, params string[] cribBins)
        {
            // The Toolbox must be up before Initialize, because the set-up lines checked in
            // SetUpSendsTheBinLayoutAndEnablesSelling are sent during Initialize. Motor counts are
            // split on spaces, as in "33=1 34=1".
            toolbox = new Toolbox(path, motors.Split(' '));
            MachineManager.GlobalManager.CribBinProvider = crib => cribBins;
            var machine = new AMSMachine { Crib = 1 };
            machine.Initialize();
            return machine;
        }

        public void Dispose()
        {
            toolbox?.Dispose();
        }

        [Fact]
        public void SetUpSendsTheBinLayoutAndEnablesSelling()
        {
            var machine = Start("33=1 34=1", "1-3-4", "1-3-5");
            // Two bins give three CFGPI lines, for motors 33, 34 and 35, and then one CFGVO. The
            // motor number is row*10 + column - 1, so 1-3-4 gives 3*10 + 4 - 1 = 33.
            Assert.Equal(new[]
            {
                "CONFIGURE*CFGPI*33****0*255*255",
                "CONFIGURE*CFGPI*34****0*25*255",
                "CONFIGURE*CFGPI*35****0*24*255",
                "CONFIGURE*CFGVO********0",
            }, toolbox.Received);
            // The Toolbox reports 0 in the third status field only after it has received CFGVO,
            // and the plug-in reads that as Enabled.
            Assert.Equal(HardwareStatus.Enabled, machine.HardwareInterface.QueryStatus("1-3-4"));
        }

        [Fact]
        public void SuppressedSetUpSendsNothing()
        {
            Properties.Settings.Default.SuppressBinDownload = true;
            var machine = Start("33=1", "1-3-4");
            // Checked before QueryStatus, which would add a READ_VMC_STATUS line. Without CFGVO
            // the status field stays 1, which reads as NoResponse.
            Assert.Empty(toolbox.Received);
            Assert.Equal(HardwareStatus.NoResponse, machine.HardwareInterface.QueryStatus("1-3-4"));
        }

        [Fact]
        public void IssueVendsFromTheMotor()
        {
            var machine = Start("33=2", "1-3-4");
            Assert.True(machine.Issue("1-3-4", 1, 0));
            // Starting from 2 items, one vend leaves 1 on motor 33.
            Assert.Equal(1, toolbox.Motors[33]);
            Assert.Empty(errors);
        }

        [Fact]
        public void IssueFromAGroupedBinVendsFromTheMotorItsQuantitySelects()
        {
            STATION.Get("1-3-4-G3").BinCapacity = 32;
            var machine = Start("33=1 34=1 35=1", "1-3-4-G3");
            // With 32 spread over three motors, a current quantity of 25 is two shares of 10
            // along, so the motor is 33 + 2 = 35.
            Assert.True(machine.Issue("1-3-4-G3", 1, 25));
            Assert.Equal(0, toolbox.Motors[35]);
            Assert.Equal("VEND_NOW*35", toolbox.Received.Last());
            // 31 of 32 is past the group's three shares of 10, so it goes back to its first motor.
            Assert.True(machine.Issue("1-3-4-G3", 1, 31));
            Assert.Equal("VEND_NOW*33", toolbox.Received.Last());
        }

        [Fact]
        public void IssueFromAnEmptyMotorFailsUnlessNoDropIsBooked()
        {
            var machine = Start("33=0", "1-3-4");
            // The Toolbox answers VEND_NOW for an empty motor with status 2, which the plug-in
            // reports as No drop detected.
            Assert.False(machine.Issue("1-3-4", 1, 0));
            Assert.Equal(new[] { "No drop detected" }, errors);

            Properties.Settings.Default.BookOnNoDrop = true;
            EventLogger.Entries.Clear();
            // With BookOnNoDrop, the same reply counts as an issue. No new machine error is added,
            // and one event-log entry names the employee set in the constructor.
            Assert.True(machine.Issue("1-3-4", 1, 0));
            Assert.Single(errors);
            var entry = Assert.Single(EventLogger.Entries);
            Assert.Contains("Employee E42 and CribBin 1-3-4", entry);
        }

        [Fact]
        public void IssueFromAMissingMotorFails()
        {
            var machine = Start("33=1", "1-3-4");
            // 1-5-1 is motor 5*10 + 1 - 1 = 50, which the Toolbox lacks, so it answers 7, and the
            // plug-in reports that as Motor missing.
            Assert.False(machine.Issue("1-5-1", 1, 0));
            Assert.Equal(new[] { "Motor missing" }, errors);
        }

        [Fact]
        public void IssueFromABinHoldingLThrows()
        {
            var machine = Start("33=1", "1-3-4");
            // A non-numeric row throws a plain Exception instead of returning false. Assert.Throws
            // needs that exact type.
            var thrown = Assert.Throws<Exception>(() => machine.Issue("1-L-4", 1, 0));
            Assert.Equal("Unable to parse motor number from crib-bin 1-L-4", thrown.Message);
        }

        [Fact]
        public void HomeAllMotorsReturnsEightyReplies()
        {
            var machine = Start("33=1", "1-3-4");
            var replies = (List<AMSResponse>)((IHomeMotors)machine.HardwareInterface).HomeAllMotors();
            // Only motor 33 exists, so only its reply, at index 23, is 200. Its neighbour at index
            // 22 gets the error code 400.
            Assert.Equal(80, replies.Count);
            Assert.Equal(200, replies[23].ResponseCode);
            Assert.Equal(400, replies[22].ResponseCode);
        }

        [Fact]
        public void NoCabinetIsAFailedVendAndAMachineError()
        {
            var machine = new AMSMachine { Crib = 1 };
            MachineManager.GlobalManager.CribBinProvider = crib => new[] { "1-3-4" };
            machine.Initialize();
            // No Toolbox is started, so nothing answers at the path. Clearing after Initialize
            // leaves only the errors from QueryStatus.
            errors.Clear();
            Assert.Equal(HardwareStatus.FailedVend, machine.HardwareInterface.QueryStatus("1-3-4"));
            // Errors arrive as caption: message, first the failed open and then the missing
            // response.
            Assert.Equal("Problem sending packet to AMS Toolbox: Problem opening port", errors[0]);
            Assert.Equal("No response from AMS Toolbox: ATR did not receive a response from the AMS toolbox", errors[1]);
        }

        [Fact]
        public void DebugModeSucceedsWithNoPort()
        {
            // With Debug as the port name every job succeeds without opening a port, so Port stays
            // null and no Toolbox is needed.
            Properties.Settings.Default.CribComPort = "Debug";
            var machine = new AMSMachine { Crib = 1 };
            machine.Initialize();
            var hardware = (AMSHardwareInterface)machine.HardwareInterface;
            Assert.Equal(HardwareStatus.Enabled, hardware.QueryStatus("1-3-4"));
            Assert.Equal(true, hardware.HomeAllMotors());
            Assert.True(machine.Issue("1-3-4", 1, 0));
            Assert.Null(hardware.Port);
        }

        [Fact]
        public void AdjustAndStockThroughTheHostsInterfaces()
        {
            var machine = Start("33=1", "1-3-4");
            Assert.True(((IAdjust)machine).Adjust("1-3-4", 5));
            var quantities = new Dictionary<string, int> { { "1-3-4", 4 } };
            // Stock is expected to return the same quantities it was given.
            Assert.Equal(quantities, ((IStockable)machine).Stock(quantities));
        }
    }
}
