using WinWare.ATR.Hardware;
using WinWare.ATR.Hardware.MachineSpecificBL;
using WinWare.ATR.MachineManagement;
using WinWare.ATR.MachineManagement.Hardware;
using System.Collections.Generic;
using WinWare.ATR.MachineManagement.MachineSpecificBL;

namespace AMSVendingMachine
{
    [
        FriendlyName("AMS Toolbox"),
    ]
    public class AMSMachine : IMachine, IAdjust, ICount, IIssue, IStockable
    {
        private AMSHardwareInterface _hardwareInterface;
        /// <summary>
        /// This is static and shared by every machine instance. Issue stores it so
        /// GetProductSelectionNumber can read it during the vend, which makes concurrent issues on
        /// different toolboxes interfere.
        /// </summary>
        internal static int _currentBinQty = 0;

        public AMSMachine()
        {
            _hardwareInterface = new AMSHardwareInterface();
        }

        public void Initialize()
        {
            _hardwareInterface.Initialize();
        }

        #region IMachine Members

        public IMachineHardwareInterface HardwareInterface
        {
            get
            {
                return _hardwareInterface;
            }
            set
            {
                // The hardware interface is fixed at construction and cannot be replaced.
                throw new System.NotSupportedException();
            }
        }

        public int Crib
        {
            get
            {
                return _hardwareInterface.Crib;
            }
            set
            {
                _hardwareInterface.Crib = value;
            }
        }

        public IssueMode MachineIssueMode
        {
            get { return IssueMode.BinDispensing; }
        }

        public void Dispose()
        {
            _hardwareInterface.Dispose();
        }
        #endregion

        #region ICribMachineBL Members

        /// <summary>
        /// Issue the items to the user doing the confirmation of
        /// the issue
        /// </summary>
        ///<param name="currentBinQty">
        /// Used for grouped issues. If the issue quantity is only part of the grand
        /// total, then it may not be evenly divisible by the number of bins we 
        /// should issue it from. Thus, we need to keep track of including the right 
        /// amount of misc. quantity as we spread the issue out over the grouped bins.
        /// </param>
        /// <returns></returns>
        public bool Issue(string cribBin, int quantity, int currentBinQty)
        {
            // This must be set before VendSelection because motor selection for grouped bins reads
            // it while the vend packet is built.
            _currentBinQty = currentBinQty;

            // VendSelection returns a boxed bool from VendNow. Quantity is not used, so each call
            // vends one item.
            if ((bool)_hardwareInterface.VendSelection(cribBin))
                return true;
            return false;
        }

        public bool UserChoosesIssueQuantity(string cribBin)
        {
            return false;
        }

        #region ICribMachineBL Members

        /// <summary>
        /// Adjust the Crib's Bin contents
        /// </summary>
        /// <returns></returns>
        public bool Adjust(string cribBin, int newQuantity)
        {
            // Quantities are not sent to the machine, so an adjustment always succeeds locally.
            return true;
        }

        #endregion

        public int CribType
        {
            // This is the crib type identifier reported to the machine manager for this machine
            // class.
            get { return 16; }
        }

        public Dictionary<string, int> Stock(Dictionary<string, int> binQuanties)
        {
            return MachineManager.GlobalManager.StandardStock(binQuanties, Crib);
        }

        #endregion
    }
}
