/*
 * Entry point of an installer that must run with admin rights. An unelevated run relaunches itself
 * elevated and exits with the child's code, while an elevated run installs the license manager and
 * copies a metadata file into its configuration folder. When started with --pipe, all log text
 * goes over the pipe to the parent's console instead of this process's own. Failures show up as
 * exit codes: -11 when elevation did not take, and -10 for any exception during install or
 * uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PwlmLicenseInstaller
{
    class Program
    {
        static DateTime globalTimer = DateTime.Now;
        static PipeIO pipe = null;
        /// <summary>
        /// The level is ignored; only the message is written.
        /// </summary>
        static void Log(string level, string message)
        {
            var text = message;
            if (pipe != null)
            {
                pipe.WriteLine(text);
            }
            else
            {
                Console.WriteLine(text);
            }
        }
        static void Main(string[] args)
        {
            if (!UAC.IsRunAsAdmin())
            {
                // try to elevate.
                if (args.Contains("--elevated"))
                {
                    Log("Error", "Unable to elevate privileges.");
                    Environment.Exit(-11);
                }

                Environment.Exit(UAC.ElevateThis(string.Join(" ", args)));
            }
            else
            {
                if (args.Contains("--pipe"))
                {
                    // The pipe name is the argument right after --pipe.
                    pipe = new PipeIO(args[args.ToList().IndexOf("--pipe") + 1]);
                }

                try
                {
                    if (args.Contains("--uninstall"))
                    {
                        DoUninstall();
                    }
                    else
                    {
                        DoInstall();
                    }
                }catch (Exception ex)
                {
                    Log("Error", ex.Message);
                    Environment.Exit(-10);
                }
            }
        }

        static void DoUninstall()
        {
            Environment.Exit(0);
        }

        static void DoInstall()
        {
            // Starts at -1 and is set to 0 only after both steps finish.
            Environment.ExitCode = (-1);
            Log("Info", "Installing PathWave License Manager...");

            // On Windows the installer executable runs directly; elsewhere bash runs the .run
            // installer, and both run in unattended mode.
            var cmd = Environment.OSVersion.Platform.ToString().Contains("Win") ? "PathWaveLicenseManager.exe" : "/bin/bash";
            var args = Environment.OSVersion.Platform.ToString().Contains("Win") ? " --mode unattended" : "-c \" ./PathWaveLicenseManager.run --mode unattended \"";
            Install(cmd, args);

            Log("Info", "Installing PWLM Metadata");
            InstallPWLMMetadata();

            Environment.ExitCode = (0);
        }

        /// <summary>
        /// Treats two missing files as equal and one missing file as different. When both exist it
        /// compares their full contents byte by byte, so files differing in a single byte count as
        /// different.
        /// </summary>
        static bool FileEquals(string pathA, string pathB)
        {
            bool res = false;
            if (File.Exists(pathA) == File.Exists(pathB))
            {
                if (!File.Exists(pathA))
                {
                    res = true;
                }
                else if (File.Exists(pathA))
                {
                    res = File.ReadAllBytes(pathA).SequenceEqual(File.ReadAllBytes(pathB));
                }
            }
            return res;
        }

        static void InstallPWLMMetadata()
        {
            var source = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "testautomation.xml");
            if (!File.Exists(source))
            {
                throw new Exception("testautomation.xml source file does not exist");
            }

            var destinationDir = new DirectoryInfo(Environment.OSVersion.Platform.ToString().Contains("Win")
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "Licensing", "Configuration")
                : "/var/opt/keysight/licensing/config");
            if (destinationDir.Exists)
            {
                var destination = Path.Combine(destinationDir.ToString(), "testautomation.xml");
                // Copying only when the contents differ avoids rewriting and logging an unchanged
                // file; overwrite is allowed for the differing case.
                if (!FileEquals(destination, source))
                {
                    File.Copy(source, destination, true);
                    Log("Info", "Created PWLM personality file: " + destination);
                }
            }
            else
            {
                throw new Exception("Destination (PWLM) foldes does not exist. Is PWLM installed?");
            }
        }

        /// <summary>
        /// Runs the command from the assembly's folder, forwards each trimmed stdout line to Log,
        /// and returns the exit code once the process ends. BeginOutputReadLine must follow Start.
        /// WaitForExit with no timeout lets the asynchronous reads drain before the final log line.
        /// </summary>
        static int Install(string exe, string args)
        {
            int exit;
            using (var process = new Process())
            {
                process.StartInfo.FileName = exe;
                process.StartInfo.Arguments = args;
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += (s, e) => { if (e.Data != null) Log("Debug", e.Data.Trim()); };
                process.Start();
                process.BeginOutputReadLine();
                process.WaitForExit();
                Log("Debug", "Process returned: " + process.ExitCode);
                exit = process.ExitCode;
            }
            return exit;
        }
    }
}
