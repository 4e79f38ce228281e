// Stand-in for the C runtime's start-up and exit code, ATL, the Windows SDK and the C++ standard
// library that the mixed native/managed module was linked with. None of them exist for a C#
// assembly: the types are plain native structs sized by the offsets Module1 reads and writes, and
// the Module1 members are the plainest form their callers describe. Nothing starts this glue; it
// only has to compile and load.
using System;
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State { NOT_STARTED }
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport { }

    internal class ThisModule { }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct NativeHandle { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ExitListHandle { }

internal enum __enative_startup_state { uninitialized }

/// <summary>A VARIANT: type tag at offset 0, value at offset 8.</summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagVARIANT { }

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION { }

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HKEY__ { }

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CAtlException { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CComCriticalSection { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CComBSTR { }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct CComVariant { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CHandle { }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CAtlReleaseManagedClassFactories { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct CRegKey { }
}

namespace NativeStandard
{
    /// <summary>A string object.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct basic_string { }

    /// <summary>The message string starts at offset 12.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct logic_error { }

    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct runtime_error { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct owning_pointer { }

    internal struct stream
    {
        /// <summary>The status flag is the byte at offset 4.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        internal struct sentry { }
    }
}

internal partial class Module1
{
    // uint.MaxValue: no reason recorded.
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    internal static __enative_startup_state __native_startup_state;
    internal static bool perProcessInitialized;
    internal static bool initialized;
    internal static bool nativeInitialized;
    internal static bool nativeStartedByModule;
    // Live module references.
    internal static int moduleReferenceCount;
    internal static unsafe delegate*<void>* __onexitbegin_m;
    internal static unsafe delegate*<void>* __onexitend_m;
    internal static uint __exit_list_size_m;

    // A C# assembly has no native image, so neither native start-up path applies.
    internal static bool HasPerProcess() => false;

    internal static bool HasNative() => false;

    // There is only one application domain: nothing to initialize.
    internal static void InitializeDefaultAppDomain() { }

    internal unsafe static void InitializeModule(CrtImplementationDetails.LanguageSupport* pThis) => initialized = true;

    internal static void UninitializeModule() => initialized = false;

    // The exit-list lock is an object whose GC handle sits in exitListHandle.
    internal unsafe static void InitializeExitListLock()
    {
        fixed (ExitListHandle* handle = &exitListHandle) ResetValueHolder(handle, new object());
    }

    internal unsafe static bool IsExitListLockInitialized()
    {
        fixed (ExitListHandle* handle = &exitListHandle) return GetValueHolder(handle) != null;
    }

    internal unsafe static void SetValueHolder(ExitListHandle* pThis, object obj)
    {
        *(int*)pThis = (int)GCHandle.ToIntPtr(GCHandle.Alloc(obj));
    }

    // Raises a failing HRESULT as an exception.
    internal static void AtlThrow(int hr) => Marshal.ThrowExceptionForHR(hr);

    internal static void AppDomainExitFunction() { }

    internal static void ClassFactoriesExitFunction() { }

    internal unsafe static int _atexit_m(delegate*<void> func)
    {
        *__onexitend_m++ = func;
        return 0;
    }

    internal unsafe static int _atexit_m_appdomain(delegate*<void> func)
    {
        *__onexitend_app_domain++ = func;
        return 0;
    }

    // Exit functions run in the reverse order of their registration.
    internal unsafe static void _exit_callback()
    {
        while (__onexitend_m > __onexitbegin_m) (*--__onexitend_m)();
    }

    internal unsafe static void _app_exit_callback()
    {
        while (__onexitend_app_domain > __onexitbegin_app_domain) (*--__onexitend_app_domain)();
    }
}
