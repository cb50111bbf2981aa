using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Peldetix.DrabeDex.Tools.Starter {

   internal class Program {

      // Timeout constants used when launching executables with Process.WaitForExit()
      private const int doNotWait = -1;
      private const int oneSecond = 1000;
      private const int oneMinute = 60000;
      private const int tenMinutes = 600000; // 10 minutes

      // External processes
      private const string bashExecutable = "/bin/bash";
      private const string runVtCommandExecutable = "/usr/bin/run-vt-command";
      private const string openVtExecutable = "/usr/bin/openvt";

      internal static int Main(string[] args) {
         string GetOpenVtArguments(string bashCommand) {
            return "-s -c 3 -f -- " + bashCommand;
         }
         string GetOpenVtWithBashArguments(string bashCommand) {
            return "-s -c 3 -f -- /bin/bash -c \"" + bashCommand + "\"";
         }

         if (args.Length == 0) {
            Console.WriteLine("Arguments are missing");
            return 1;
         }

         try {
            // Parse the command line
            string command = args[0];
            string GetBashSourceArguments(string script) {
               var arguments = GetCommandArguments();
               return $"-c \"source {script} {arguments.Replace("\"", "\\\"")}\"";
            }
            string GetCommandArguments() {
               // The caller quotes file names itself, so the arguments are passed on as they came
               return string.Join(" ", args, 1, args.Length - 1);
            }

            // Wait for up to 60 seconds that the command exits
            int waitDelay = oneMinute;

            // Use command to build a ProcessStartInfo
            string executable, arguments;
            switch(command) {
               // Commands executable via /usr/bin/starter

               case "setting":
                  executable = bashExecutable;
                  arguments = GetBashSourceArguments("/opt/firmware/act/scripts/drabeDex-settings.sh");
                  break;
               case "logging":
                  executable = bashExecutable;
                  arguments = GetBashSourceArguments("/opt/firmware/act/scripts/drabeDex-logging.sh");
                  break;
               case "collect-logs":
                  executable = bashExecutable;
                  arguments = GetBashSourceArguments("/opt/firmware/act/scripts/drabeDex-collect-logs.sh");
                  waitDelay = tenMinutes;
                  break;
               case "eject-usb":
                  executable = "/usr/bin/eject-usb";
                  arguments = GetCommandArguments();
                  break;
               case "remount-usb":
                  executable = "/usr/bin/remount-usb";
                  arguments = GetCommandArguments();
                  if (!File.Exists(executable)) {
                     // Nothing to do as this doesn't work on OpenWrt update images
                     return 0;
                  }
                  break;

               // Commands executable without /usr/bin/starter

               case "upgrade":
                  Thread.Sleep(oneSecond); // Give radmin a second to send the response back
                  executable = openVtExecutable;
                  arguments = GetOpenVtArguments($"/usr/bin/upgrade-restart {GetCommandArguments()}");
                  waitDelay = doNotWait;
                  break;
               case "start-bypass":
                  Thread.Sleep(oneSecond); // Give radmin a second to send the response back
                  executable = openVtExecutable;
                  arguments = GetOpenVtArguments("/usr/bin/start-bypass");
                  waitDelay = doNotWait;
                  break;
               case "update-hardware":
                  Thread.Sleep(oneSecond); // Give radmin a second to send the response back
                  executable = openVtExecutable;
                  arguments = GetOpenVtWithBashArguments("/opt/firmware/act/update-hardware --force && /bin/sleep 3 && /sbin/reboot");
                  break;
               case "console":
                  Thread.Sleep(oneSecond); // Give radmin a second to send the response back
                  executable = "/usr/bin/chvt";
                  arguments = "2";
                  waitDelay = doNotWait;
                  break;
               case "reboot":
                  Thread.Sleep(oneSecond); // Give radmin a second to send the response back
                  executable = "/sbin/reboot";
                  arguments = string.Empty;
                  waitDelay = doNotWait;
                  break;

               case "network":
                  executable = "connmanctl";
                  arguments = GetCommandArguments();
                  break;
               case "type":
                  executable = "cat";
                  arguments = GetCommandArguments();
                  break;
               default:
                  throw new ArgumentException($"Unknown command '{command}'");
            }

            // Run the command with our environment variables
            var startInfo = new ProcessStartInfo(executable) {
               UseShellExecute = false,
               CreateNoWindow = true,
               RedirectStandardError = false,
               RedirectStandardOutput = false,
               Arguments = arguments,
               UserName = Environment.UserName
            };

            using (var process = new Process()) {
               process.StartInfo = startInfo;
               process.Start();

               if (waitDelay == doNotWait)
               {
                  return 0;
               }

               // Wait the specified delay for the process to complete
               int exitCode = -1;
               if (process.WaitForExit(waitDelay)) {
                  exitCode = process.ExitCode;
               }
               else {
                  // The process is delayed so terminate it
                  if (EndProcessTree(process)) {
                     // Wait for exit again to try and capture the exit code
                     if (process.WaitForExit(oneSecond)) {
                        // Return the process exit code
                        exitCode = process.ExitCode;
                     }
                  }
               }

               return exitCode;
            }
         }
         catch (Exception ex) {
            Console.WriteLine("ERROR: " + ex.Message);
            return 2;
         }
      }

      /// <summary>
      /// Ends the specified process and all its children.
      /// </summary>
      private static bool EndProcessTree(Process process) {
         bool exited = false;

         try {
            var psi = new ProcessStartInfo {
               FileName = "/usr/bin/pkill",
               Arguments = $"-TERM -P {process.Id}",
               CreateNoWindow = true,
               UseShellExecute = false
            };

            // Terminate the children of the process
            using (Process pkill = Process.Start(psi)) {
               if (pkill != null) {
                  pkill.WaitForExit(oneMinute);
                  exited = pkill.HasExited;
               }
            }
         }
         catch (FileNotFoundException) {
            // pkill is not available on this system - probably OpenWrt
         }
         catch (Win32Exception) {
            // pkill could not be started on this system - probably OpenWrt
         }

         if (exited && process.HasExited) {
            return true;
         }

         try {
            // Kill the process
            process.Kill();
            exited = true;
         } catch (InvalidOperationException) {
            // Ignore
         }

         return exited;
      }

   }
}
