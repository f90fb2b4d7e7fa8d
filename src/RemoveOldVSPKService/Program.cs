/*
 * Detects an old VSPK install and, if the user agrees, removes it: it stops and deletes the
 * "vspksrv" service, removes its device class registry key, then restarts Windows at once. Main
 * runs the steps in order (check, prompt, stop, delete, restart), and each later step runs only if
 * the one before it succeeded. Each helper catches its own exceptions and reports them in a
 * message box rather than passing them up.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;

namespace RemoveOldVSPKService
{
    class Program
    {
        /// <summary>
        /// Returns 0 once deletion and restart have been started, and 1 when no old install is
        /// found or the user cancels. It returns -1 when the service does not end up Stopped or an
        /// exception reaches the catch below.
        /// </summary>
        static int Main()
        {
            int retVal = -1;
            try
            {
                if(CheckVersionOfVSPK() == true)
                {
                    if (MessageBox.Show("This installer has detected an old version of VSPK which requires a Windows restart to uninstall. For guidance on uninstalling manually, see ‘Uninstalling VSPK.PDF’ on installation media.  \rClick OK to continue or Cancel to quit the installation.", "", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        // With a 2000 ms timeout, a service still stopping after two seconds makes
                        // this false, so nothing is deleted, no restart happens and Main returns
                        // -1.
                        if (StopService("vspksrv", 2000)== true)
                        {
                            DeleteService();
                            // DeleteService waits for sc.exe to exit before returning, so the
                            // restart starts only after that. Because DeleteService reports its
                            // own errors, the restart still runs if deletion failed.
                            RestartMachine();
                            retVal = 0;
                        }
                    }
                    else
                    {
                        //user does not want to install and restart
                        retVal = 1;
                    }
                }
                else
                {
                    //no service found
                    retVal = 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Main() Exception Info:\t" + ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Returns true when the service ends in Stopped, whether it was already stopped or stopped
        /// within the timeout. Other states, such as Paused or StopPending, give false. If the wait
        /// times out, WaitForStatus throws, the outer catch shows it, and the method returns false.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            bool serviceExists = false;
            bool serviceNotRunningOrHasStopped = false;
            ServiceController service = null;

            try
            {
                serviceExists = false;

                //See if service exists
                try
                {
                    service = new ServiceController(serviceName);
                    serviceExists = true;
                }
                catch (Exception)
                {
                    serviceExists = false;
                }

                if (serviceExists == true && service != null)
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    // Comparing the enum's name as a string gives the same result as comparing to
                    // ServiceControllerStatus.Running.
                    if (service.Status.ToString() == "Running")
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }

                    // This is checked after any stop attempt, so an already-stopped service also
                    // counts as success.
                    if (service.Status.ToString() == "Stopped")
                    {
                        serviceNotRunningOrHasStopped = true;
                    }
                }


            }
            catch (Exception ex)
            {
                MessageBox.Show("StopService() Exception Info:\t" + ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
            }

            return serviceNotRunningOrHasStopped;
        }

        /// <summary>
        /// Runs "sc delete vspksrv" in a hidden window and waits for it to finish. It then deletes
        /// the class key tree under HKLM, which needs write access to that hive; any failure goes
        /// to the message box.
        /// </summary>
        static void DeleteService()
        {
            try
            {
                Process sc = new Process();
                sc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                sc.StartInfo.FileName = @"sc.exe";
                sc.StartInfo.Arguments = "delete vspksrv";
                sc.Start();
                sc.WaitForExit();

                //remove the registry
                RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{BA9CC090-2060-4D49-873B-3280001D380B}");
                // The key is opened read-only just to test that it exists. It is closed, and the
                // parent is opened writable, because DeleteSubKeyTree is called on the parent.
                if (uninstallKey != null)
                {
                    uninstallKey.Close();
                    RegistryKey classKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class", true);
                    classKey.DeleteSubKeyTree(@"{BA9CC090-2060-4D49-873B-3280001D380B}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("DeleteService() Exception Info:\t" + ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
            }
        }
        static void RestartMachine()
        {
            try
            {
                Process restartMachine = new Process();
                restartMachine.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                restartMachine.StartInfo.FileName = @"shutdown.exe";
                // "/r /t 00" asks for a restart with no delay. The process is not waited on, so
                // Main can return its code.
                restartMachine.StartInfo.Arguments = "/r /t 00";
                restartMachine.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("RestartMachine() Exception Info:\t" + ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns true only when both the device class key and the vspksrv service exist. If
        /// either is missing, or an exception is reported, it returns false.
        /// </summary>
        public static bool CheckVersionOfVSPK()
        {
            bool VSPKFound = false;
            try
            {
                RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{BA9CC090-2060-4D49-873B-3280001D380B}");
                bool serviceExists = false;
                try
                {
                    ServiceController service = new ServiceController("vspksrv");
                    //the constructor looks nothing up: Status throws when the service is not installed
                    ServiceControllerStatus status = service.Status;
                    serviceExists = true;
                }
                catch
                {
                    serviceExists = false;
                }

                if (uninstallKey != null & serviceExists == true)
                {
                    VSPKFound = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("CheckVersionOfVSPK() Exception Info:\t" + ex.Message + "\n\n" + ex.InnerException + "\n\n" + ex.StackTrace);
                VSPKFound = false;
            }
            return VSPKFound;
        }
    }
}
