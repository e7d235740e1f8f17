/*
 * Starts Prism on a separate Windows desktop and runs Java back on the interactive one. The
 * constructor creates a desktop with a random jn-prism- name. StartPrism creates Prism on it
 * suspended, binds a Process to it, then resumes it. After Dispose closes the desktop, StartPrism
 * and Observe throw ObjectDisposedException. RunJava starts the given Java command on
 * winsta0\default with the current standard handles and returns its exit code.
 * HasVisibleWindowOnInputDesktop tells whether a process shows a window on the desktop that
 * receives input.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

/// <summary>Prism이 플레이어 화면 밖에서 게임을 준비하는 Windows 데스크톱이에요.</summary>
internal sealed class PrismDesktop : IDisposable
{
    private const uint GenericAll = 0x10000000;
    private const uint DesktopReadObjects = 0x0001;
    private const uint DesktopEnumerate = 0x0040;
    private const uint CreateSuspended = 0x00000004;
    private const int UseStdHandles = 0x00000100;
    private const uint Infinite = 0xFFFFFFFF;
    /// <summary>
    /// The 32 hex digits after the prefix make the desktop name unique per instance.
    /// </summary>
    private readonly string name = "jn-prism-" + Guid.NewGuid().ToString("N");
    private IntPtr desktop;

    internal PrismDesktop()
    {
        desktop = CreateDesktop(name, IntPtr.Zero, IntPtr.Zero, 0, GenericAll, IntPtr.Zero);
        if (desktop == IntPtr.Zero) throw new Win32Exception();
    }

    internal Process StartPrism(string executable, string arguments, string workingDirectory)
    {
        if (desktop == IntPtr.Zero) throw new ObjectDisposedException(GetType().Name);
        // The process starts suspended so it cannot run or exit before a Process object is bound
        // to its ID.
        ProcessInformation prism = Create(MinecraftLaunch.Quote(executable) + " " + arguments, workingDirectory, name, false, CreateSuspended);
        Process process = null;
        try
        {
            process = Process.GetProcessById(prism.ProcessId);
            // 핸들을 먼저 열어 두어야 Prism이 끝난 뒤에도 HasExited와 Kill이 같은 프로세스를 가리켜요.
            IntPtr handle = process.Handle;
            // ResumeThread reports failure as 0xFFFFFFFF, which is uint.MaxValue.
            if (ResumeThread(prism.Thread) == uint.MaxValue) throw new Win32Exception();
            return process;
        }
        catch
        {
            // On any failure the suspended process is ended with exit code 1, so no half-started
            // Prism is left behind.
            TerminateProcess(prism.Process, 1);
            if (process != null) process.Dispose();
            throw;
        }
        finally
        {
            // The raw handles from CreateProcess are closed on every path; the returned Process
            // keeps its own handle.
            CloseHandle(prism.Thread);
            CloseHandle(prism.Process);
        }
    }

    internal async Task Observe(Func<Task> watch)
    {
        // Disposal is checked only before the watcher starts; a later Dispose does not stop a
        // running watcher.
        if (desktop == IntPtr.Zero) throw new ObjectDisposedException(GetType().Name);
        await watch().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // A second call sees the zeroed handle and returns, so Dispose can run more than once.
        if (desktop == IntPtr.Zero) return;
        CloseDesktop(desktop);
        desktop = IntPtr.Zero;
    }

    internal static bool HasVisibleWindowOnInputDesktop(uint processId)
    {
        // Returns false instead of throwing when the input desktop cannot be opened.
        IntPtr input = OpenInputDesktop(0, false, DesktopReadObjects | DesktopEnumerate);
        if (input == IntPtr.Zero) return false;
        try
        {
            bool found = false;
            // Returning false from the callback stops enumeration, so found stays true once a
            // visible window of the process is seen. For every other window it is reset to false
            // and enumeration continues.
            EnumDesktopWindows(input, (window, parameter) =>
            {
                uint owner;
                GetWindowThreadProcessId(window, out owner);
                found = owner == processId && IsWindowVisible(window);
                return !found;
            }, IntPtr.Zero);
            return found;
        }
        finally { CloseDesktop(input); }
    }

    /// <summary>Prism의 WrapperCommand로 불려 Java를 플레이어 데스크톱에서 실행하고 종료 코드를 돌려줘요.</summary>
    internal static int RunJava(string[] args)
    {
        // args[0] is skipped and args[1] is the Java executable; fewer than two arguments throws
        // IndexOutOfRangeException. Each argument is quoted with MinecraftLaunch.Quote and joined
        // by single spaces.
        StringBuilder command = new StringBuilder(MinecraftLaunch.Quote(args[1]));
        for (int i = 2; i < args.Length; i++) command.Append(' ').Append(MinecraftLaunch.Quote(args[i]));
        // winsta0\default is the interactive desktop. Passing the streams makes Java inherit and
        // write to the same standard handles this process was given.
        ProcessInformation java = Create(command.ToString(), null, "winsta0\\default", true, 0);
        try
        {
            uint code;
            // WaitForSingleObject returns 0 once the process has ended. The exit code is cast to
            // int, so 0xFFFFFFFF becomes -1.
            if (WaitForSingleObject(java.Process, Infinite) != 0 || !GetExitCodeProcess(java.Process, out code))
                throw new Win32Exception();
            return (int)code;
        }
        finally
        {
            CloseHandle(java.Thread);
            CloseHandle(java.Process);
        }
    }

    private static ProcessInformation Create(string commandLine, string directory, string desktopName, bool passStreams, uint flags)
    {
        // Desktop selects where the new process's windows appear. Size must hold the struct's byte
        // size for CreateProcess to read it.
        StartupInfo startup = new StartupInfo { Desktop = desktopName };
        startup.Size = Marshal.SizeOf(startup);
        if (passStreams)
        {
            startup.Flags = UseStdHandles;
            // -10, -11 and -12 select standard input, output and error.
            startup.StdInput = GetStdHandle(-10);
            startup.StdOutput = GetStdHandle(-11);
            startup.StdError = GetStdHandle(-12);
        }
        ProcessInformation created;
        // The command line goes in a StringBuilder because CreateProcessW may write into that
        // buffer. Handles are inherited only when streams are passed.
        if (!CreateProcess(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, passStreams, flags,
                IntPtr.Zero, directory, ref startup, out created))
            throw new Win32Exception();
        return created;
    }

    /// <summary>
    /// Field order and types mirror the Win32 STARTUPINFOW layout; reordering them breaks the
    /// native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string Reserved;
        public string Desktop;
        public string Title;
        public int X, Y, Width, Height, CountCharsX, CountCharsY, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public IntPtr Reserved2, StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// Mirrors PROCESS_INFORMATION: the process and thread handles the caller must close, followed
    /// by their IDs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDesktop(string name, IntPtr device, IntPtr mode, uint flags, uint access, IntPtr attributes);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("user32.dll")]
    private static extern bool EnumDesktopWindows(IntPtr desktop, EnumWindowsProc callback, IntPtr parameter);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string directory,
        ref StartupInfo startup, out ProcessInformation information);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int kind);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
