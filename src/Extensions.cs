using System;
using System.Collections.Generic;
using System.Linq;
using WinWare.ATR.Data;
using WinWare.ATR.Hardware;

namespace AMSVendingMachine
{
    internal static class Extensions
    {
        /// <summary>
        /// Parses the crib bin to determine the motor to use. This needs to account for double-wide spaces
        /// </summary>
        /// <param name="cribBin"></param>
        /// <returns>The motor number to use for a specific crib-bin. If this cannot be determined, the 
        /// method returns -1.</returns>
        internal static int GetProductSelectionNumber(this string cribBin, bool groupedNumber)
        {
            // Any 'L' anywhere in the bin marks it as not vendable.
            if (cribBin.Contains('L') || cribBin.Contains('l'))
            {
                return -1;
            }

            MachineManager.OnLogEvent(null, "Attempting to parse crib-bin {0}", cribBin);
            // The expected shape is prefix-row-column with an optional fourth group/width field,
            // for example "x-3-4" giving motor 33. Empty segments are dropped before the count is
            // checked.
            var splitString = cribBin.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            // We expect the length to be at least 3 in length, but lets check to see if grouped or single - double wide
            if (splitString.Length != 3 && splitString.Length != 4)
            {
                return -1;
            }
            int row, column;
            if (int.TryParse(splitString[1], out row))
            {
                if (int.TryParse(splitString[2], out column))
                {
                    // handle grouped parsing for determining the motor to spin
                    // We need to start with the starting indication bin when the user picks up.
                    // splitString[3] will possibly be W#, or #, 
                    if (splitString.Length == 4 && cribBin.IsGrouped())
                    {
                        if (groupedNumber)
                        {
                            var widthCount = splitString[3];
                            // The code expects the form "xW2" or "x2" and reads the wide flag from
                            // index 1 and the count after it. A shorter field, or non-digits,
                            // throws.
                            var wide = 0;
                            var motorsInGroup = 0;

                            // valid W stuff
                            // w0, W0 no wide
                            // w, W wide
                            // W1-3, w1-3/5 refers to wider
                            if (widthCount[1] == 'W' || widthCount[1] == 'w')
                            {
                                wide = 1;
                                motorsInGroup = int.Parse(widthCount.Substring(2));
                            }
                            else
                            {
                                motorsInGroup = int.Parse(widthCount.Substring(1));
                            }

                            if (motorsInGroup <= 0)
                            {
                                motorsInGroup = 1;
                            }

                            // For grouped bins spread over motorsInGroup motors, quantityPerMotor is the
                            // quantity per motor. For example, a capacity of 32 over 3 motors gives 10
                            // per motor, so a current quantity of 25 gives 25/10 = 2 and the selection
                            // moves two motors along.
                            if (motorsInGroup > 1)
                            {
                                // crib maxBinHoldQty / quantity
                                // c 32 / 10 = 3
                                // c   4 / 2 = 2
                                // c   5 / 3 = 1
                                STATION station = STATION.Get(cribBin);
                                int quantityPerMotor, currentBinQty, motorCounter;

                                int binCapacity = station.BinCapacity.GetValueOrDefault();

                                // quantityPerMotor holds the share of the bin's capacity that each motor of the group holds
                                quantityPerMotor = binCapacity / motorsInGroup;
                                if (quantityPerMotor == 0)
                                {
                                    quantityPerMotor = 1;
                                }

                                // keeping track of the total quantity issued, so we move to the next grouped bin/motorWithinRow if currentTotalItemsIssued = binCapacity
                                currentBinQty = AMSMachine._currentBinQty;

                                // how many motors we are going to have to check
                                motorCounter = currentBinQty / quantityPerMotor;

                                // if there is a remainder it implies a misc quantity that can be issued
                                // adjusting motorCounter so that we do not skip the grouped bin/motor number
                                if ((currentBinQty % quantityPerMotor) == 0)
                                {
                                    // An exact multiple means the current motor's share is
                                    // finished without spilling into the next. For example, 20/10
                                    // = 2 becomes 1.
                                    motorCounter--;
                                }

                                if (motorCounter >= motorsInGroup)
                                {
                                    motorCounter = 0;
                                }

                                // just to check to make sure we are not at a negative position
                                if (motorCounter < 0)
                                {
                                    motorCounter = 0;
                                }
                                // Start moving to the next motor depending on the quantity
                                for (int count = 0; count < motorCounter; count++)
                                {
                                    column++;

                                    // if wide, we need to skip another motor number
                                    if (wide != 0)
                                    {
                                        column++;
                                    }

                                    // 10 is the rightmost motor
                                    if (column > 10)
                                    {
                                        column = 1;
                                        row = row - 1;
                                    }
                                }

                                // some error checking to fix row.
                                if (row < 1)
                                {
                                    row = 1;
                                }
                            }
                        }
                    }

                    // column needs to start with 0, so decrement. ie. A4 should be mtr#: 3
                    row = row * 10;
                    column = column - 1;
                    MachineManager.OnLogEvent(null, "We've decided that cribbin {0} is actually motor # {1}", cribBin, row + column);
                    return row + column;
                }
            }
            return -1;
        }

        /// <summary>
        /// Get whether or not the bin is double wide
        /// </summary>
        /// <param name="cribBin"></param>
        /// <returns></returns>
        internal static bool IsDoubleWide(this string cribBin, IEnumerable<string> allCribBins)
        {
            int bin = cribBin.GetProductSelectionNumber(false);
            // Motor numbers ending in 9 (the last column) are never treated as double wide.
            return (((bin + 1) % 10) != 0 && !(bin + 1).ContainsPSN(allCribBins));
        }

        /// <summary>
        /// Determines whether [is grouped] [the specified crib bin].
        /// </summary>
        /// <param name="cribBin">The crib bin.</param>
        /// <returns></returns>
        internal static bool IsGrouped(this string cribBin)
        {
            return cribBin.Contains('G') || cribBin.Contains('g');
        }

        /// <summary>
        /// Takes a product selection number and finds out if it's already been taken by another bin
        /// </summary>
        /// <param name="psn"></param>
        /// <param name="cribBins"></param>
        /// <returns></returns>
        internal static bool ContainsPSN(this int psn, IEnumerable<string> cribBins)
        {
            foreach (var cb in cribBins)
            {
                if (cb.GetProductSelectionNumber(false) == psn)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
