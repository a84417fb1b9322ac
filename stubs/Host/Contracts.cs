// Stand-in for the host program (the tool-crib machine manager) that loads the plug-in: the
// contract that a machine class and its hardware interface fulfil for the host.
using System;
using System.Collections.Generic;
using WinWare.ATR.MachineManagement.Hardware;

namespace WinWare.ATR.MachineManagement.Hardware
{
    public enum HardwareStatus
    {
        Enabled,
        NoResponse,
        HardwareError,
        FailedVend,
    }

    public delegate void HardwareEventHandler(object sender, HardwareStatus status);

    public interface IMachineHardwareInterface : IDisposable
    {
        event HardwareEventHandler ReportStatus;

        HardwareStatus QueryStatus(string cribBin);
    }

    public interface IVendSelection
    {
        object VendSelection(object hardwareAddress);

        object GetHardwareAddressFromCribBin(string cribBin);
    }

    public interface IHomeMotors
    {
        object HomeAllMotors();
    }
}

namespace WinWare.CribMaster.BOL
{
    /// <summary>
    /// Marks hardware that shows the items of a checkout.
    /// </summary>
    public interface IShowCheckoutItems
    {
    }
}

namespace WinWare.ATR.MachineManagement
{
    public enum IssueMode
    {
        BinDispensing,
    }

    /// <summary>
    /// The name under which the host lists a machine class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public interface IMachine : IDisposable
    {
        IMachineHardwareInterface HardwareInterface { get; set; }

        int Crib { get; set; }

        int CribType { get; }

        IssueMode MachineIssueMode { get; }

        void Initialize();
    }

    /// <summary>
    /// The host's session; CurrentEmployee is set by the host.
    /// </summary>
    public class ATRLiteManager
    {
        public static ATRLiteManager Global { get; } = new ATRLiteManager();

        public string CurrentEmployee { get; set; }
    }
}

namespace WinWare.ATR.Hardware.MachineSpecificBL
{
    public interface IIssue
    {
        bool Issue(string cribBin, int quantity, int currentBinQty);

        bool UserChoosesIssueQuantity(string cribBin);
    }

    /// <summary>
    /// Marks a machine whose bins the host counts.
    /// </summary>
    public interface ICount
    {
    }
}

namespace WinWare.ATR.MachineManagement.MachineSpecificBL
{
    public interface IAdjust
    {
        bool Adjust(string cribBin, int newQuantity);
    }

    public interface IStockable
    {
        Dictionary<string, int> Stock(Dictionary<string, int> binQuanties);
    }
}
