/*
 * Wraps finding, starting, killing, exit checks and timed waits on processes behind one interface,
 * so callers can supply any implementation.
 */
using System.Diagnostics;

namespace VegasUtilities
{
    public interface IProcessOperations
    {
        Process[] GetProcessesByName(string processName);
        Process StartProcess(ProcessStartInfo startInfo);
        void KillProcess(Process process);
        bool HasProcessExited(Process process);
        void WaitForExit(Process process, int milliseconds);
    }
}
