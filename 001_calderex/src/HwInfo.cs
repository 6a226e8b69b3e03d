/*
 * Reports whole-machine processor load and free memory from Windows performance counters, as text
 * ending in % or MB.
 */
using System;
using System.Diagnostics;

namespace calderex
{
    class HwInfo
    {
        private PerformanceCounter cpuCounter;
        private PerformanceCounter ramCounter;

        public HwInfo()
        {
            cpuCounter = new PerformanceCounter();
            cpuCounter.CategoryName = "Processor";
            cpuCounter.CounterName = "% Processor Time";
            cpuCounter.InstanceName = "_Total";
            
            ramCounter = new PerformanceCounter("Memory", "Available MBytes");
        }
        public String CpuUsage
        {
            get
            {
                // NextValue for a processor-time counter is a rate between two reads, so the first
                // call after construction returns 0.
                return cpuCounter.NextValue().ToString() + "%";
            }
        }
        public String AvailableRAM
        {
            get
            {
                return ramCounter.NextValue().ToString() + "MB";
            }
        }
    }
}
