using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace com.tornerio
{
    /// <summary>
    /// An LPT port, opened by name ("LPT1") and written to as USBPrinting writes its device.
    /// </summary>
    public class ParallelPort : USBPrinting
    {
        /// <summary>
        /// The LPT names that Windows lists under HARDWARE\DEVICEMAP\PARALLEL PORTS, whose values
        /// read "\DosDevices\LPT1". Empty where that key is missing.
        /// </summary>
        static public List<string> EnumrateParallelPort()
        {
            List<string> ret = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\PARALLEL PORTS"))
            {
                if (key != null)
                {
                    foreach (var name in key.GetValueNames())
                    {
                        var device = key.GetValue(name) + "";
                        ret.Add(device.Substring(device.LastIndexOf('\\') + 1));
                    }
                }
            }
            return ret;
        }
    }
}
