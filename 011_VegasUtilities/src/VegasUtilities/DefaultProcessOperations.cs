/*
 * Implements IProcessOperations by passing each call straight to the matching
 * System.Diagnostics.Process member, so callers can look up, start, stop and wait on processes
 * through the interface.
 */
using System.Diagnostics;

namespace VegasUtilities
{
	public class DefaultProcessOperations : IProcessOperations
	{
		public Process[] GetProcessesByName(string processName)
		{
			return Process.GetProcessesByName(processName);
		}

		public Process StartProcess(ProcessStartInfo startInfo)
		{
			return Process.Start(startInfo);
		}

		public void KillProcess(Process process)
		{
			process.Kill();
		}

		public bool HasProcessExited(Process process)
		{
			return process.HasExited;
		}

		/// <summary>
		/// The bool returned by Process.WaitForExit is not passed on, so a caller must use
		/// HasProcessExited to learn whether the timeout ran out.
		/// </summary>
		public void WaitForExit(Process process, int milliseconds)
		{
			process.WaitForExit(milliseconds);
		}
	}
}
