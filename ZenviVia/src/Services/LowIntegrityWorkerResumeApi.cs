/*
 * Resumes a worker's suspended primary thread through one shared instance; Resume passes the
 * thread handle to ResumeThread and returns its result unchanged.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenviVia.Services;

/// <summary>Resumes the suspended primary thread of a sandboxed worker.</summary>
internal sealed class LowIntegrityWorkerResumeApi : ILowIntegrityWorkerResumeApi
{
    internal static LowIntegrityWorkerResumeApi Instance { get; } = new();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(SafeWaitHandle thread);

    private LowIntegrityWorkerResumeApi()
    {
    }

    public uint Resume(SafeWaitHandle primaryThread) => ResumeThread(primaryThread);
}
