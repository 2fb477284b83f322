/*
 * Checks whether the current process has administrator rights and, when it does not, relaunches
 * the same assembly elevated and waits for its exit code. On Windows the admin check asks the
 * current Windows identity for the Administrator role, and elsewhere it treats user id 0 as admin.
 * IsProcessElevated reads the elevation flag from the process token instead. The relaunch passes a
 * pipe name so the elevated copy can stream its output back to this process's console.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;

namespace CSUACSelfElevation
{
    /// <summary>
    /// Owns a native token handle and closes it through CloseHandle when disposed or finalized;
    /// zero and -1 count as invalid, so those values are never closed.
    /// </summary>
    internal class SafeTokenHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The parameterless constructor lets the interop marshaler create the wrapper for an out
        /// parameter before it fills in the handle.
        /// </summary>
        private SafeTokenHandle()
            : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool CloseHandle(IntPtr handle);

        internal SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            this.SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    internal enum TOKEN_ELEVATION_TYPE
    {
        /// <summary>
        /// Numbering starts at 1, so Full is 2 and Limited is 3.
        /// </summary>
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }

    internal struct SID_AND_ATTRIBUTES
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    internal struct TOKEN_MANDATORY_LABEL
    {
        public SID_AND_ATTRIBUTES Label;
    }

    internal struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }
}

namespace PwlmLicenseInstaller
{
    class UAC
    {
        [DllImport("libc")]
        static extern uint getuid();

        /// <summary>
        /// Opens the current process token for query and reads a TOKEN_ELEVATION record into an
        /// unmanaged buffer sized to that struct. It returns true when the record's flag is
        /// nonzero. Any failed call throws Win32Exception with the last error, and the finally
        /// block releases the handle and buffer on every path.
        /// </summary>
        internal static bool IsProcessElevated()
        {
            bool result = false;

            CSUACSelfElevation.SafeTokenHandle tokenHandle = null;

            int tokenInfLength = 0;
            IntPtr tokenInformation = IntPtr.Zero;

            try
            {
                // Open the access token associated with the current process. Throw 
                // and exception is the process token can't be opened. 
                if (!CSUACSelfElevation.NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle,
                        (uint)CSUACSelfElevation.TOKEN_ACCESS_LEVELS.TOKEN_QUERY, out tokenHandle))
                {
                    throw new Win32Exception();
                }

                tokenInfLength = Marshal.SizeOf(typeof(CSUACSelfElevation.TOKEN_ELEVATION));
                tokenInformation = Marshal.AllocHGlobal(tokenInfLength);
                if (tokenInformation == IntPtr.Zero) throw new Win32Exception();

                // Retrieve the token information in a TOKEN_ELEVATION structure.
                if (!CSUACSelfElevation.NativeMethods.GetTokenInformation(tokenHandle,
                        CSUACSelfElevation.TOKEN_INFORMATION_CLASS.TokenElevation, tokenInformation, tokenInfLength,
                        out tokenInfLength))
                {
                    throw new Win32Exception();
                }

                var elevation = (CSUACSelfElevation.TOKEN_ELEVATION)Marshal.PtrToStructure(tokenInformation,
                    typeof(CSUACSelfElevation.TOKEN_ELEVATION));
                result = (elevation.TokenIsElevated != 0);
            }
            finally
            {
                if (tokenHandle != null)
                {
                    tokenHandle.Close();
                    tokenHandle = null;
                }

                if (tokenInformation != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenInformation);
                    tokenInformation = IntPtr.Zero;
                    tokenInfLength = 0;
                }
            }

            return result;
        }

        internal static bool IsRunAsAdmin()
        {
            // Any platform name containing Win, such as Win32NT, takes the Windows branch; other
            // platforms ask libc for the real user id, where 0 is root.
            if (!(Environment.OSVersion.Platform.ToString().Contains("Win")))
            {
                return getuid() == 0;
            }
            else
            {
                WindowsIdentity id = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);

            }
        }

        /// <summary>
        /// Starts this assembly again with the runas verb, which needs UseShellExecute. It appends
        /// the pipe name and --elevated so the child reports over the pipe and does not try to
        /// elevate again, then blocks until the child exits and returns its exit code. A failure to
        /// start, such as a declined prompt, returns -1. The pipe stays open across the wait so the
        /// listener keeps printing the child's lines.
        /// </summary>
        internal static int ElevateThis(string args)
        {
            using (var pipe = new PipeIO())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = System.Environment.CurrentDirectory;
                startInfo.FileName = typeof(UAC).Assembly.Location;
                // Environment.GetCommandLineArgs() is not being passed on to us. Let's assume we only need the arguments, not the exe.
                startInfo.Arguments = args + " --pipe " + pipe.Handle + " --elevated";
                startInfo.Verb = "runas";
                try
                {
                    using (Process p = Process.Start(startInfo))
                    {
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                }
                catch
                {
                    return -1;
                }
            }
        }
    }
}
