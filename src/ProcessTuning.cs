/*
 * Turns off Windows execution-speed and timer-resolution power throttling for the current process
 * or for other processes by id, and sets their memory priority to normal. Only the current process
 * is also set to the normal priority class. Both entry points go through Apply, which adds one to
 * Applied or Failed per process, and the counters only grow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VpnClient
{
  internal static class ProcessTuning
  {
    private const uint ProcessPowerThrottling = 4u;
    private const uint ProcessMemoryPriority = 0u;
    private const uint PowerThrottlingCurrentVersion = 1u;
    private const uint ExecutionSpeed = 1u;
    private const uint IgnoreTimerResolution = 4u;
    private const uint ProcessSetInformation = 512u;
    private const uint ProcessQueryLimitedInformation = 4096u;
    private const uint MemoryPriorityNormal = 5u;
    private const uint NormalPriorityClass = 32u;

    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, uint informationClass, ref PowerThrottlingState info, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, uint informationClass, ref MemoryPriorityInfo info, uint size);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "SetPriorityClass", SetLastError = true)]
    private static extern bool SetPriorityClass(nint process, uint priorityClass);

    public static int Applied { get; private set; }

    public static int Failed { get; private set; }

    public static void ApplyToSelf()
    {
      try
      {
        using Process self = Process.GetCurrentProcess();
        // The handle belongs to the Process object and is released with it, so it is not passed to
        // CloseHandle.
        Apply(self.Handle, true);
      }
      catch { }
    }

    public static void ApplyToProcesses(IEnumerable<int> processIds)
    {
      foreach (int pid in processIds)
      {
        nint handle = IntPtr.Zero;
        try
        {
          // Only set-information and limited-query rights are asked for, and a process that
          // refuses them counts as Failed.
          handle = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, pid);
          if (handle == IntPtr.Zero)
          {
            Failed++;
            continue;
          }
          Apply(handle, false);
        }
        catch
        {
          Failed++;
        }
        finally
        {
          // The finally closes every handle that was opened, also after an exception.
          if (handle != IntPtr.Zero) CloseHandle(handle);
        }
      }
    }

    private static void Apply(nint handle, bool raisePriority)
    {
      // A ControlMask bit with a clear StateMask bit switches that throttling off, so both
      // execution speed and timer resolution stay unthrottled.
      PowerThrottlingState throttling = new()
      {
        Version = PowerThrottlingCurrentVersion,
        ControlMask = ExecutionSpeed | IgnoreTimerResolution,
        StateMask = 0u
      };
      bool throttled = SetProcessInformation(handle, ProcessPowerThrottling, ref throttling, (uint)Marshal.SizeOf<PowerThrottlingState>());
      MemoryPriorityInfo memory = new() { MemoryPriority = MemoryPriorityNormal };
      // The non-short-circuit | makes the memory call run even when the throttling call succeeded.
      // Either success counts the process as Applied.
      bool applied = throttled | SetProcessInformation(handle, ProcessMemoryPriority, ref memory, (uint)Marshal.SizeOf<MemoryPriorityInfo>());
      if (raisePriority) SetPriorityClass(handle, NormalPriorityClass);
      if (applied)
      {
        Applied++;
        return;
      }
      Failed++;
    }

    /// <summary>
    /// The field layout must match the Windows structures, since their sizes are passed to
    /// SetProcessInformation.
    /// </summary>
    private struct MemoryPriorityInfo
    {
      public uint MemoryPriority;
    }

    private struct PowerThrottlingState
    {
      public uint Version;
      public uint ControlMask;
      public uint StateMask;
    }
  }
}
