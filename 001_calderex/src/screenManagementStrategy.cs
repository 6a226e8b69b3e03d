/*
 * Declares three screen-control commands, PON, POF and reboot, each returning a string, and an LG
 * implementation in which every one of them throws NotSupportedException.
 */
using System;

namespace calderex
{
    /************
     * BASE ABSTRACT CLASS
     * THAT DEFINES THE BEHAVIOR OF ASSIGNED STRATEGIES
     * *********/


    /// <summary>
    /// Base class that defines the functioning of managed screens
    /// </summary>
    public abstract class screenManagementStrategy{
        public abstract string PON();
        public abstract string POF();
        public abstract string reboot();
    }

    /// <summary>
    /// Class that defines behavior of Strategy LG to manage screens. 
    /// Extends screenManagementStrategy
    /// </summary>
    public class LGManagementStrategy : screenManagementStrategy
    {
        /// <summary>
        /// Callers must be ready for NotSupportedException from all three LG methods.
        /// </summary>
        public override string PON()
        {
            throw new NotSupportedException();
        }

        public override string POF()
        {
            throw new NotSupportedException();
        }

        public override string reboot() {
            throw new NotSupportedException();
        }
    }
}
