/*
 * Finds a process's parent on Windows by asking WMI's win32_process class for its parent ID, then
 * resolving that ID to a Process.
 */
using System.Diagnostics;
using System.Management;

namespace Updater.Extensions;

public static class ProcessExtensions
{
   public static Process GetParent(this Process process)
   {
      ManagementObject managementObject = new ManagementObject($"win32_process.handle='{process.Id}'");
      managementObject.Get();
      // Returns null when no process has the parent ID, because FirstOrDefault runs over an empty
      // result.
      return new ManagementObjectSearcher($"select * from win32_process where ProcessID={Convert.ToUInt32(managementObject["ParentProcessID"])}").Get().Cast<ManagementObject?>().Select(mo => Process.GetProcessById(Convert.ToInt32(mo!["ProcessID"]))).FirstOrDefault();
   }
}
