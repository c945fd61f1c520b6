/*
 * Shuts down a running desktop program and its background processes, first asking each to exit by
 * dropping a marker file and then force-killing whatever is still running. Main always runs the
 * service shutdown, and runs the UI shutdown first unless "-noui" is the first argument. For each
 * process name, killProcessWithExitFile checks that the process is running, creates the exit file,
 * polls once a second for the process to go, kills any leftovers, and finally deletes the exit
 * file. Service exit files live in an install directory read from the registry or derived from
 * Program Files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DalreTra
{
    class Program
    {
        /// <summary>
        /// Upper bound, in one-second polls, on how long a process is given to exit on its own.
        /// </summary>
        static int MAX_WAIT = 60;

        static void Main(string[] args)
        {
            if (args.Length == 0 || !args[0].Equals("-noui"))
            {
                KillUI();
            }
            KillService();
        }

        private static void KillUI()
        {
            // The UI's exit file sits under the current user's local application data folder.
            string exitFile = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Ixledor\\Ixledor.exit";
            String processName = "Ixledor";
            killProcessWithExitFile(processName, exitFile);
        }

        /// <summary>
        /// The exit file is deleted even when the process was not running, so a stale marker left
        /// by an earlier run is cleared before the next start.
        /// </summary>
        private static void killProcessWithExitFile(String processName, String exitFile)
        {
            Console.WriteLine("Exiting " + processName);

            if(processIsRunning(processName))
            {
                Console.WriteLine("Asking " + processName + " to exit. ");
                // The wait is skipped when the file already existed or could not be created, so
                // the process is then killed at once instead of waiting up to MAX_WAIT seconds.
                if (createFile(exitFile))
                {
                    waitForProcessToExit(processName, MAX_WAIT);
                }
                killProcessHard(processName);
            }   
            removeFile(exitFile);
        }
        private static void killProcessHard(String processName)
        {
            try
            {
                // processIsRunning returns false if listing processes throws, in which case
                // nothing is killed.
                if (processIsRunning(processName))
                {
                   
                    foreach (Process process in Process.GetProcessesByName(processName))
                    {
                        Console.WriteLine("killing " + processName + " (" + Convert.ToString(process.Id) + ")");
                        process.Kill();
                    }
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private static void waitForProcessToExit(string processName, int maxWaitSeconds)
        {
            try
            {   
                int waitCount;
                // Each pass sleeps 1000 ms, so with MAX_WAIT at 60 the loop returns after roughly
                // 60 seconds at most, or as soon as a check finds no matching process.
                for (waitCount = 0; waitCount < maxWaitSeconds; waitCount ++)
                {
                    if (!processIsRunning(processName))
                    {
                        break;
                    }
                    else
                    {
                        Console.Write("Waiting for " + processName + " to exit.  ");
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private static bool createFile(String exitFile)
        {
            try
            {
                // Returns true only when this call created the file; an existing file yields
                // false.
                if (!File.Exists(exitFile))
                {
                    File.Create(exitFile).Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not create exit file (" + ex.Message + ").");
            }

            return false;
        }

        private static void removeFile(String exitFile)
        {
            try
            {
                int retryCount = 0;
                // Deletion is tried up to six times, 500 ms apart: the loop stops after the sixth
                // failure, when retryCount reaches 6.
                while (true)
                {
                    try
                    {
                        if (File.Exists(exitFile))
                        {
                            File.Delete(exitFile);
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        retryCount++;
                        if (retryCount > 5) break;
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private static bool processIsRunning(String processName)
        {
            try
            {
                 Process[] processes   = Process.GetProcessesByName(processName);

                Console.WriteLine("(" + processName + " - " + Convert.ToString(processes.Length) + ")");
                // Any matching process counts, so several instances with the same name are treated
                // as one running program.
                if (processes.Length > 0)
                {

                    return true;
                }
            }
            catch(Exception e) {
                Console.WriteLine(e.ToString());
            }



            return false;
        }

        private static void KillService()
        {
            string exitFile = getServiceInstallDirectory() + "\\IxledorService.exit";
            String processName = "IxledorService";
            killProcessWithExitFile(processName, exitFile);

            // Ixledord and DualServer share this exit file; it is removed after Ixledord's turn
            // and created again for DualServer.
            exitFile = getServiceInstallDirectory() + "\\Connectifyd.exit";
            processName = "Ixledord";
            killProcessWithExitFile(processName, exitFile);
            processName = "DualServer";
            killProcessWithExitFile(processName, exitFile);
        }

        public static String getServiceInstallDirectory()
        {
            String programFileDir = null;
            // Reads the default (unnamed) value of the key, opened read-only.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Ixledor", false);
            if (rk != null)
            {
                programFileDir = (String)rk.GetValue("");
            }

            if (programFileDir == null || programFileDir.Length <= 0)
            {
                // A pointer size of 8 means a 64-bit process, and PROCESSOR_ARCHITEW6432 is set
                // for a 32-bit process on 64-bit Windows; in both cases the 32-bit Program Files
                // folder is used.
                if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
                {
                    programFileDir = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                }
                else
                {
                    programFileDir = Environment.GetEnvironmentVariable("ProgramFiles");
                }

                programFileDir += "\\Ixledor";
            }

            return programFileDir;
        }
    }
}
