using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace EvsaZo.Clips;

/// <summary>
/// Brings the iRacing window to the foreground so an OBS software hotkey lands on iRacing. Windows
/// only lets a process steal foreground from another with no recent input, so a plain
/// SetForegroundWindow from the overlay usually does nothing; the standard fix is to fake a tiny
/// input (an Alt down/up) to unlock it and attach to the current window's input thread.
/// </summary>
public static class WindowFocus
{
  /// <summary>
  /// Compared against Process.ProcessName, which carries no ".exe", the same form
  /// ForegroundProcessName returns.
  /// </summary>
  public const string IRacingProcess = "iRacingSim64DX11";

  const int SwRestore = 9;
  const byte VkMenu = 0x12; // Alt
  const uint KeyUp = 0x0002;

  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
  [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
  [DllImport("user32.dll")] static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
  [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
  [DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

  /// <summary>Name of the process owning the current foreground window (e.g. "iRacingSim64DX11"), or null.</summary>
  public static string? ForegroundProcessName()
  {
    // Any failure, such as the process exiting between the two calls, gives null instead of
    // throwing.
    try
    {
      var hwnd = GetForegroundWindow();
      if (hwnd == IntPtr.Zero) return null;
      GetWindowThreadProcessId(hwnd, out var pid);
      return Process.GetProcessById((int)pid).ProcessName;
    }
    catch { return null; }
  }

  public static bool BringIRacingToFront()
  {
    try
    {
      // Takes the first instance that has a main window; instances without one report a zero
      // handle.
      var target = Process.GetProcessesByName(IRacingProcess)
                          .Select(p => p.MainWindowHandle)
                          .FirstOrDefault(h => h != IntPtr.Zero);
      if (target == IntPtr.Zero) return false;
      var foreground = GetForegroundWindow();
      if (foreground == target) return true;    // already there
      // A minimised window is restored first so that bringing it forward actually shows it.
      if (IsIconic(target)) ShowWindow(target, SwRestore);

      // With no foreground window this returns 0 and the attach below is skipped.
      var fgThread = GetWindowThreadProcessId(foreground, out _);
      var currentThread = GetCurrentThreadId();
      // Never attach to our own thread; attached records whether a detach is owed.
      var attached = fgThread != 0 && fgThread != currentThread
                     && AttachThreadInput(currentThread, fgThread, true);
      try
      {
        // The Alt down/up counts as recent input from this process, which Windows requires before
        // it hands over foreground.
        keybd_event(VkMenu, 0, 0, UIntPtr.Zero);
        keybd_event(VkMenu, 0, KeyUp, UIntPtr.Zero);
        SetForegroundWindow(target);
      }
      finally
      {
        // Detaching in finally keeps the two input queues from staying joined if a call throws.
        if (attached) AttachThreadInput(currentThread, fgThread, false);
      }

      // Re-read the foreground rather than trust SetForegroundWindow's return value.
      return GetForegroundWindow() == target;
    }
    catch { return false; }
  }
}
