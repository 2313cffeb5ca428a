/*
 * Writes the DWORD value SvcHostSplitDisable = 1 under the RapiMgr and WcesComm service keys in
 * HKLM, after checking that the process runs as Administrator. Each key gets its own try block, so
 * a failure on the first still lets the second be tried, and any failure clears the shared result
 * flag. Each value is read back to verify it, all keys are closed, and success is reported only if
 * both writes held.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace WMDC_Helper {
    class Program {
        static void Main(string[] args) {
            Boolean result = true;
            RegistryKey root = null;
            RegistryKey rapi = null;
            RegistryKey wces = null;
            // Writing under HKLM needs elevation, so without it the program stops before touching
            // the registry and waits for a key so the message stays visible.
            if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
                Console.WriteLine("Failed:  You need to run this program as Administrator\n    Right click on the executable and select 'Run as administrator'");
                Console.ReadKey();
                return;
            }

            // Opening the view that matches the OS bitness makes the process see the same keys the
            // operating system uses, whatever the process bitness.
            if(Environment.Is64BitOperatingSystem) {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            } else {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            try {
                // CreateSubKey opens the key if it exists or creates it, and returns it writable.
                rapi = root.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\RapiMgr");
                if(rapi != null) {
                    rapi.SetValue("SvcHostSplitDisable", 1, RegistryValueKind.DWord);
                    // Reading back confirms the write. If the value is missing or not an int, the
                    // cast throws and the catch counts it as a failure.
                    if(1 != (int)rapi.GetValue("SvcHostSplitDisable")) {
                        Console.WriteLine(@"Failed to write HKLM\SYSTEM\CurrentControlSet\Services\RapiMgr registry");
                        result = false;
                    }
                } else {
                    Console.WriteLine(@"Failed to open HKLM\SYSTEM\CurrentControlSet\Services\RapiMgr registry");
                    result = false;
                }
            } catch {
                Console.WriteLine(@"Failed in HKLM\SYSTEM\CurrentControlSet\Services\RapiMgr registry");
                result = false;
            }

            try {
                wces = root.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\WcesComm");
                if(wces != null) {
                    wces.SetValue("SvcHostSplitDisable", 1, RegistryValueKind.DWord);
                    if(1 != (int)wces.GetValue("SvcHostSplitDisable")) {
                        Console.WriteLine(@"Failed to write HKLM\SYSTEM\CurrentControlSet\Services\WcesComm registry");
                        result = false;
                    }
                } else {
                    Console.WriteLine(@"Failed to open HKLM\SYSTEM\CurrentControlSet\Services\WcesComm registry");
                    result = false;
                }
            } catch {
                Console.WriteLine(@"Failed in HKLM\SYSTEM\CurrentControlSet\Services\WcesComm registry");
                result = false;
            }

            // Keys are closed only after both blocks, so a handle opened before an exception is
            // still released.
            if(rapi != null) {
                rapi.Close();
                rapi = null;
            }

            if(wces != null) {
                wces.Close();
                wces = null;
            }

            if(root != null) {
                root.Close();
                root = null;
            }

            // Success is printed only when both values were written and verified. Either way the
            // program waits for a key before exiting.
            if(result) {
                Console.WriteLine("Success");
                Console.WriteLine("Please restart your computer for the change to take effect");
            }
            Console.ReadKey();
        }
    }
}
