/*
 * Ties a mixed native and managed module's lifetime to the runtime, and wraps several native
 * object layouts behind static helpers that read and write raw 32-bit fields by byte offset.
 * Startup goes through InitializeNativeModule, which keeps a failure message in a GC handle inside
 * the language-support object, raises moduleReferenceCount and calls InitializeModule. The unload
 * and failure paths lower the same count and call UninitializeModule only for the final reference.
 * The Progress.State and flag fields are shared between these phases and are put back by the small
 * reset helpers. The remaining helpers move or copy handles, BSTRs and VARIANTs, fill rectangle
 * and image records, and drive one overlay surface through OverlayDevice, raising failures through
 * AtlThrow.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// OnAppDomainUnload sets this to 1 with Interlocked.Exchange, so its unload work runs at most
    /// once until ResetExitGuard clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int exitGuard;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State shutdownState;

    [FixedAddressValueType]
    internal static bool callbackActive;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State startupState;

    /// <summary>
    /// Gates OnAppDomainUnload: while this is zero, the unload handler does nothing.
    /// </summary>
    [FixedAddressValueType]
    internal static int callbackRegistered;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State initState;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State loadState;

    /// <summary>
    /// Capacity of the app-domain exit list in entries. _initatexit_app_domain sets it to 32
    /// together with a 128-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [FixedAddressValueType]
    internal static ExitListHandle exitListHandle;

    /// <summary>
    /// Encoded start of the app-domain exit list. Begin and end start out equal after
    /// _initatexit_app_domain.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// InitializeNativeModule calls this with the message held in the native handle and the
    /// exception that stopped initialization.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ReportModuleLoadFailure(string message, Exception innerException);

    /// <summary>
    /// ReleaseAndNotify uses this when cleanup after a failed load throws again. The first argument
    /// is the original failure and the second is the cleanup's.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ReportNestedFailure(Exception innerException, Exception nestedException);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegisterUnloadHandler(EventHandler handler);

    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    /// <summary>
    /// Each exit-list block passes through this before it is stored in a begin pointer.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encode_pointer(void* ptr);

    /// <summary>
    /// ThisCall convention, so the string object pointer is passed as the this argument.
    /// </summary>
    [DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* GetStringData(NativeStandard.basic_string* str);

    [DllImport("oleaut32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int VariantCopy(tagVARIANT* dest, tagVARIANT* src);

    /// <summary>
    /// Called with the length from SysStringByteLen, so a copy keeps the source's exact byte count.
    /// </summary>
    [DllImport("oleaut32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SysAllocStringByteLen(sbyte* psz, uint len);

    [DllImport("oleaut32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SysStringByteLen(char* bstr);

    [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* criticalSection);

    /// <summary>
    /// Frees a native object that was allocated with Marshal.AllocHGlobal.
    /// </summary>
    public static unsafe void delete(void* ptr)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasDllMainReason()
    {
        // uint.MaxValue marks that no reason was recorded.
        return __native_dllmain_reason != uint.MaxValue;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainAttach()
    {
        return __native_dllmain_reason == 1;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainDetach()
    {
        return __native_dllmain_reason == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasVcclritReason()
    {
        return __native_vcclrit_reason != uint.MaxValue;
    }

    /// <summary>
    /// Returns false only when a DllMain reason of 0 or 1 is recorded and no vcclrit reason is. For
    /// example, a DllMain reason of 1 with vcclrit at MaxValue gives false, while a DllMain reason
    /// of 2, or any recorded vcclrit reason, gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeShutdownPending()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1 && __native_dllmain_reason != 0;
    }

    internal unsafe static int NullCookieCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsAtexitInit()
    {
        // Atexit setup is needed when HasPerProcess holds and perProcessInitialized is unset, or
        // HasNative holds, nativeInitialized is unset and native startup has not begun.
        return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitialized()
    {
        return initialized;
    }

    internal static void ResetCallbackRegistered()
    {
        callbackRegistered = 0;
    }

    /// <summary>
    /// These helpers each return one field to its starting value (zero, false or NOT_STARTED). For
    /// exitGuard, this lets the next OnAppDomainUnload take the guard again.
    /// </summary>
    internal static void ResetExitGuard()
    {
        exitGuard = 0;
    }

    internal static void ClearCallbackActive()
    {
        callbackActive = false;
    }

    internal static void ResetInitState()
    {
        initState = CrtImplementationDetails.Progress.State.NOT_STARTED;
    }

    internal static void ResetStartupState()
    {
        startupState = CrtImplementationDetails.Progress.State.NOT_STARTED;
    }

    internal static void ResetLoadState()
    {
        loadState = CrtImplementationDetails.Progress.State.NOT_STARTED;
    }

    internal static void ResetShutdownState()
    {
        shutdownState = CrtImplementationDetails.Progress.State.NOT_STARTED;
    }

    /// <summary>
    /// The message is stored before the step it describes. If that step throws, a later
    /// GetHandleMessage on the same object, as in InitializeNativeModule's catch, returns this
    /// text.
    /// </summary>
    internal unsafe static void ReportAppDomainLoadFailure(CrtImplementationDetails.LanguageSupport* pThis)
    {
        SetHandleMessage((NativeHandle*)pThis, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultAppDomain();
    }

    /// <summary>
    /// Same pattern: the message is set first, then OnAppDomainUnload is registered as the unload
    /// handler.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void ReportUnloadRegistrationFailure(CrtImplementationDetails.LanguageSupport* pThis)
    {
        SetHandleMessage((NativeHandle*)pThis, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new EventHandler(OnAppDomainUnload));
    }

    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callbacks, then clears the startup flags; _cexit and the state reset happen
    /// only when nativeStartedByModule is set, and nativeStartedByModule is cleared so they run
    /// once.
    /// </summary>
    internal unsafe static int OnProcessExit(void* cookie)
    {
        _exit_callback();
        perProcessInitialized = false;
        if (nativeStartedByModule)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.uninitialized;
            nativeStartedByModule = false;
        }
        // This flag is cleared unconditionally. When nativeStartedByModule was clear, though,
        // __native_startup_state keeps its value, so NeedsAtexitInit's native branch stays false
        // unless that state is already uninitialized.
        nativeInitialized = false;
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [PrePrepareMethod]
    internal static void OnAppDomainUnload(object source, EventArgs arguments)
    {
        // Both conditions must hold: a callback must be registered, and this call must be the
        // first to swap exitGuard from 0 to 1. A repeated or concurrent unload event sees 1 and
        // skips, so the reference is dropped only once.
        if (callbackRegistered != 0 && Interlocked.Exchange(ref exitGuard, 1) == 0)
        {
            // moduleReferenceCount counts live module references; the one that brings it to zero
            // also runs UninitializeModule after the app exit callbacks.
            bool isFinalReference = Interlocked.Decrement(ref moduleReferenceCount) == 0;
            _app_exit_callback();
            if (isFinalReference)
            {
                UninitializeModule();
            }
        }
    }

    /// <summary>
    /// Undoes the reference taken by a failed InitializeNativeModule. An exception from the cleanup
    /// is caught and reported together with the original failure instead of propagating, so the
    /// caller can still report the load failure.
    /// </summary>
    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void ReleaseAndNotify(CrtImplementationDetails.LanguageSupport* pThis, Exception innerException)
    {
        try
        {
            bool isFinalReference = Interlocked.Decrement(ref moduleReferenceCount) == 0;
            RunAppExitCallback();
            if (isFinalReference)
            {
                UninitializeModule();
            }
        }
        catch (Exception ex)
        {
            ReportNestedFailure(innerException, ex);
        }
        catch
        {
            ReportNestedFailure(innerException, null);
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void InitializeNativeModule(CrtImplementationDetails.LanguageSupport* pThis)
    {
        // increased records whether moduleReferenceCount was bumped, so the catch blocks only
        // undo an increment that actually happened.
        bool increased = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // This default text is what gets reported unless a later SetHandleMessage call, such
            // as in ReportAppDomainLoadFailure, replaces it before the failure.
            SetHandleMessage((NativeHandle*)pThis, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally block of a constrained region, so a thread abort
            // cannot land between the increment and setting increased. The flag therefore always
            // matches the count.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref moduleReferenceCount);
                increased = true;
            }
            InitializeModule(pThis);
        }
        catch (Exception ex)
        {
            // The count is released only if it was raised. The failure is then reported with
            // whatever message the handle holds at this point.
            if (increased)
            {
                ReleaseAndNotify(pThis, ex);
            }
            ReportModuleLoadFailure(GetHandleMessage((NativeHandle*)pThis), ex);
        }
        catch
        {
            if (increased)
            {
                ReleaseAndNotify(pThis, null);
            }
            ReportModuleLoadFailure(GetHandleMessage((NativeHandle*)pThis), null);
        }
    }

    /// <summary>
    /// The object's first 32 bits become a GC handle that later holds the failure message.
    /// ReleaseNativeHandle frees it.
    /// </summary>
    internal unsafe static CrtImplementationDetails.LanguageSupport* AttachNativeHandle(CrtImplementationDetails.LanguageSupport* pThis)
    {
        AllocHandle((NativeHandle*)pThis);
        return pThis;
    }

    internal unsafe static void ReleaseNativeHandle(CrtImplementationDetails.LanguageSupport* pThis)
    {
        FreeHandle((NativeHandle*)pThis);
    }

    [DebuggerStepThrough]
    internal unsafe static NativeHandle* AllocHandle(NativeHandle* pThis)
    {
        // GCHandle.Alloc(null) makes a handle with no target yet. Its value is kept as a 32-bit
        // int in the object's first field.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(int*)pThis = (int)intPtr.ToPointer();
        return pThis;
    }

    [DebuggerStepThrough]
    internal unsafe static void FreeHandle(NativeHandle* pThis)
    {
        // Must run once per AllocHandle. The handle is rebuilt from the stored int and freed, then
        // the field is zeroed.
        IntPtr intPtr = new IntPtr(*(int*)pThis);
        GCHandle gchandle = (GCHandle)intPtr;
        gchandle.Free();
        *(int*)pThis = 0;
    }

    [DebuggerStepThrough]
    internal unsafe static NativeHandle* SetHandleMessage(NativeHandle* pThis, string pv)
    {
        // Precondition: AllocHandle must already have run on pThis, because the handle is rebuilt
        // from the stored field. The string becomes the handle's target.
        IntPtr intPtr = new IntPtr(*(int*)pThis);
        GCHandle gchandle = (GCHandle)intPtr;
        gchandle.Target = pv;
        return pThis;
    }

    internal unsafe static string GetHandleMessage(NativeHandle* pThis)
    {
        // Returns the string stored by the last SetHandleMessage, or null if none was set since
        // AllocHandle.
        IntPtr intPtr = new IntPtr(*(int*)pThis);
        GCHandle gchandle = (GCHandle)intPtr;
        return (string)gchandle.Target;
    }

    internal unsafe static void RegisterAtexitAppDomain()
    {
        // Adds AppDomainExitFunction to the app-domain exit list, not the module one.
        _atexit_m_appdomain(&AppDomainExitFunction);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryInitAtexit()
    {
        // InitializeExitListLock is attempted only when IsExitListLockInitialized reports not
        // ready; the result of a second IsExitListLockInitialized check decides success.
        if (!IsExitListLockInitialized())
        {
            InitializeExitListLock();
        }
        return IsExitListLockInitialized();
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        // On success, allocates 128 bytes for a recorded capacity of 32 entries of 4 bytes each.
        // It stores the encoded start in both begin and end, so the list starts with no entries,
        // and returns 1. It returns 0 when the exit-list lock is not ready.
        int result = 0;
        if (TryInitAtexit())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32U;
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        // Same setup for the app-domain list, except that 1 is returned even when TryInitAtexit
        // fails. In that case the begin, end and size fields keep their earlier values.
        if (TryInitAtexit())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal unsafe static void ResetValueHolder(ExitListHandle* pThis, object obj)
    {
        *(int*)pThis = 0;
        SetValueHolder(pThis, obj);
    }

    [DebuggerStepThrough]
    internal unsafe static ValueType GetValueHolder(ExitListHandle* pThis)
    {
        // A stored zero means no handle and gives null. Otherwise the value is turned back into a
        // GCHandle, which is returned boxed as a ValueType rather than as its target.
        uint num = (uint)(*(int*)pThis);
        if (num != 0U)
        {
            IntPtr intPtr = new IntPtr(num);
            return (ValueType)GCHandle.FromIntPtr(intPtr);
        }
        return null;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        // The incoming value is a metadata method token, not a callable address. It is resolved
        // against this module's handle, and the method's entry point is returned.
        IntPtr functionPointer = GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// Layout is four consecutive ints: x at offset 0, y at 4, width at 8 and height at 12. The
    /// getters read these same offsets, so InitRectangle(r, 10, 20, 30, 40) makes GetRectRight
    /// return 30 and GetRectBottom return 40.
    /// </summary>
    internal unsafe static Overlay.Rectangle* InitRectangle(Overlay.Rectangle* pThis, int x, int y, int width, int height)
    {
        *(int*)pThis = x;
        *(int*)((IntPtr)(void*)pThis + 4) = y;
        *(int*)((IntPtr)(void*)pThis + 8) = width;
        *(int*)((IntPtr)(void*)pThis + 12) = height;
        return pThis;
    }

    internal unsafe static int GetRectLeft(Overlay.Rectangle* pThis)
    {
        return *(int*)pThis;
    }

    internal unsafe static int GetRectTop(Overlay.Rectangle* pThis)
    {
        return *(int*)((IntPtr)(void*)pThis + 4);
    }

    internal unsafe static int GetRectRight(Overlay.Rectangle* pThis)
    {
        return *(int*)((IntPtr)(void*)pThis + 8);
    }

    internal unsafe static int GetRectBottom(Overlay.Rectangle* pThis)
    {
        return *(int*)((IntPtr)(void*)pThis + 12);
    }

    internal unsafe static ATL.CAtlException* InitAtlException(ATL.CAtlException* pThis, int hr)
    {
        *(int*)pThis = hr;
        return pThis;
    }

    internal unsafe static int DestroyCriticalSectionWrapper(ATL.CComCriticalSection* pThis)
    {
        // The critical-section object's address is passed directly as the Win32 structure. The
        // result is always 0.
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)pThis);
        return 0;
    }

    /// <summary>
    /// Copies src's BSTR into pThis by byte length, so embedded nulls and odd byte counts are kept.
    /// A null source gives a null result.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CComBSTR* AssignBstr(ATL.CComBSTR* pThis, ATL.CComBSTR* src)
    {
        char* ptr;
        uint num = (uint)(*(int*)src);
        if (num == 0U)
        {
            ptr = null;
        }
        else
        {
            ptr = SysAllocStringByteLen((sbyte*)*(int*)src, SysStringByteLen((char*)num));
        }
        *(int*)pThis = (int)ptr;
        // The check comes after the store, so pThis already holds null when AtlThrow is raised for
        // a non-null source whose copy could not be allocated.
        if (*(int*)src != 0 && ptr == null)
        {
            AtlThrow(-2147024882);
        }
        return pThis;
    }

    /// <summary>
    /// Returns a new BSTR copy that the caller owns, or null for an empty holder. Unlike
    /// AssignBstr, a failed allocation comes back as null instead of being thrown.
    /// </summary>
    internal unsafe static char* CopyBstrToPointer(ATL.CComBSTR* pThis)
    {
        uint num = (uint)(*(int*)pThis);
        if (num == 0U)
        {
            return null;
        }
        return SysAllocStringByteLen((sbyte*)*(int*)pThis, SysStringByteLen((char*)num));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsBstrEmpty(ATL.CComBSTR* pThis)
    {
        // Empty means a null BSTR. A non-null BSTR of zero length counts as not empty.
        return *(int*)pThis == 0;
    }

    /// <summary>
    /// The destination's 16-bit type field is zeroed before VariantCopy, so VariantCopy finds
    /// nothing to clear there. On a negative HRESULT, the destination type becomes 10 with the code
    /// stored at offset 8, and then AtlThrow raises it.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CComVariant* AssignVariant(ATL.CComVariant* pThis, ATL.CComVariant* varSrc)
    {
        *(short*)pThis = 0;
        int num = VariantCopy((tagVARIANT*)pThis, (tagVARIANT*)varSrc);
        if (num < 0)
        {
            *(short*)pThis = 10;
            *(int*)((IntPtr)(void*)pThis + 8) = num;
            AtlThrow(num);
        }
        return pThis;
    }

    internal unsafe static int CopyVariant(ATL.CComVariant* pThis, tagVARIANT* pSrc)
    {
        // Returns the HRESULT instead of throwing, and does not zero the destination first, so
        // VariantCopy clears whatever the destination already held.
        return VariantCopy((tagVARIANT*)pThis, pSrc);
    }

    internal unsafe static void CopyVariantInPlace(ATL.CComVariant* pThis, tagVARIANT* pSrc)
    {
        // Like AssignVariant, but without zeroing the destination's type field first.
        int num = VariantCopy((tagVARIANT*)pThis, pSrc);
        if (num < 0)
        {
            *(short*)pThis = 10;
            *(int*)((IntPtr)(void*)pThis + 8) = num;
            AtlThrow(num);
        }
    }

    /// <summary>
    /// Moves ownership: the source is zeroed and the destination receives its value. When dest and
    /// h are the same holder, the value survives, because the read comes first and the write last.
    /// </summary>
    [SpecialName]
    internal unsafe static ATL.CHandle* MoveHandle(ATL.CHandle* dest, ATL.CHandle* h)
    {
        void* result = (void*)*(int*)h;
        *(int*)h = 0;
        *(int*)dest = (int)result;
        return dest;
    }

    internal unsafe static void SetHandleValue(ATL.CHandle* dest, void* h)
    {
        *(int*)dest = (int)h;
    }

    internal unsafe static void* ReleaseHandleValue(ATL.CHandle* h)
    {
        // Gives up ownership: the value is returned and the holder is zeroed, so closing it is now
        // up to the caller.
        void* result = (void*)*(int*)h;
        *(int*)h = 0;
        return result;
    }

    internal unsafe static ATL.CAtlReleaseManagedClassFactories* InitClassFactoryRelease(ATL.CAtlReleaseManagedClassFactories* pThis)
    {
        // Does no setup and returns the same pointer.
        return pThis;
    }

    internal unsafe static void RegisterAtexitClassFactories()
    {
        // Registers ClassFactoriesExitFunction on the module exit list (_atexit_m), not the
        // app-domain one.
        _atexit_m(&ClassFactoriesExitFunction);
    }

    [SpecialName]
    internal unsafe static ATL.CRegKey* MoveRegKey(ATL.CRegKey* pThis, ATL.CRegKey* key)
    {
        // Same move pattern as MoveHandle: the key is read, the source is zeroed, and pThis takes
        // the key.
        HKEY__* result = (HKEY__*)*(int*)key;
        *(int*)key = 0;
        *(int*)pThis = (int)result;
        return pThis;
    }

    internal unsafe static HKEY__* ReleaseRegKeyHandle(ATL.CRegKey* pThis)
    {
        HKEY__* result = (HKEY__*)*(int*)pThis;
        *(int*)pThis = 0;
        return result;
    }

    internal unsafe static void SetRegKeyHandle(ATL.CRegKey* pThis, HKEY__* hKey)
    {
        *(int*)pThis = (int)hKey;
    }

    internal unsafe static sbyte* GetLogicErrorMessage(NativeStandard.logic_error* pThis)
    {
        // The message string object sits 12 bytes into the error object, and its characters are
        // fetched through GetStringData.
        return GetStringData((NativeStandard.basic_string*)((IntPtr)(void*)pThis + 12));
    }

    internal unsafe static sbyte* GetRuntimeErrorMessage(NativeStandard.runtime_error* pThis)
    {
        return GetStringData((NativeStandard.basic_string*)((IntPtr)(void*)pThis + 12));
    }

    /// <summary>
    /// Zeroes all eleven 32-bit fields, 44 bytes at offsets 0 to 40. Offset 0 is the data pointer
    /// that SetImageDataPointer sets.
    /// </summary>
    internal unsafe static Overlay.ImageRgb* InitImageRgb(Overlay.ImageRgb* pThis)
    {
        *(int*)pThis = 0;
        *(int*)((IntPtr)(void*)pThis + 4) = 0;
        *(int*)((IntPtr)(void*)pThis + 8) = 0;
        *(int*)((IntPtr)(void*)pThis + 12) = 0;
        *(int*)((IntPtr)(void*)pThis + 16) = 0;
        *(int*)((IntPtr)(void*)pThis + 20) = 0;
        *(int*)((IntPtr)(void*)pThis + 24) = 0;
        *(int*)((IntPtr)(void*)pThis + 28) = 0;
        *(int*)((IntPtr)(void*)pThis + 32) = 0;
        *(int*)((IntPtr)(void*)pThis + 36) = 0;
        *(int*)((IntPtr)(void*)pThis + 40) = 0;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageDataPointer(Overlay.ImageRgb* pThis, byte* val)
    {
        *(int*)pThis = (int)val;
        return pThis;
    }

    /// <summary>
    /// Each setter writes one int and returns pThis, so calls can be chained. Offsets 4 through 36
    /// each have a setter, while offset 40 has none.
    /// </summary>
    internal unsafe static Overlay.ImageRgb* SetImageOffset4(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 4) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset12(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 12) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset8(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 8) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset16(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 16) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset28(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 28) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset24(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 24) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset20(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 20) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset36(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 36) = val;
        return pThis;
    }

    internal unsafe static Overlay.ImageRgb* SetImageOffset32(Overlay.ImageRgb* pThis, int val)
    {
        *(int*)((IntPtr)(void*)pThis + 32) = val;
        return pThis;
    }

    /// <summary>
    /// Returns pThis even when its memory was just freed, so the result must not be dereferenced
    /// after a delete.
    /// </summary>
    internal unsafe static void* DisposeOverlayManager(Overlay.OverlayManager* pThis, uint isDeleting)
    {
        DestroyOverlayManager(pThis);
        // Bit 0 of isDeleting selects whether memory is freed after teardown; with it clear only
        // DestroyOverlayManager runs, as for an object not allocated on its own.
        if ((isDeleting & 1U) != 0U)
        {
            delete(pThis);
        }
        return pThis;
    }

    internal unsafe static void DeleteOwnedPointer(NativeStandard.owning_pointer* pThis)
    {
        // Frees the object whose address is stored in the first field. The field itself keeps its
        // value.
        delete((void*)*(int*)pThis);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsSentryOk(NativeStandard.stream.sentry* pThis)
    {
        // The ok flag is the byte at offset 4, and any nonzero value counts as true.
        return *(byte*)((IntPtr)(void*)pThis + 4) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SupportAvailable(Overlay.OverlayManager* pThis)
    {
        // Ignores pThis and asks OverlayDevice directly.
        return OverlayDevice.SupportsOverlay;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsInitialized(Overlay.OverlayManager* pThis)
    {
        // A surface exists from a successful Reset until OverlayManager_RestoreState releases it.
        return pThis->surface != null;
    }

    /// <summary>
    /// Releases any surface held, then keeps the first format, in the enum's order, that the
    /// device accepts at this size; when it accepts none, the device's HRESULT is raised.
    /// </summary>
    internal unsafe static void Reset(Overlay.OverlayManager* pThis, int width, int height)
    {
        // The old surface is released first, while width, height and format are written only on
        // success. After every format fails, they keep their earlier values, but the old surface
        // is already released.
        OverlayManager_RestoreState(pThis);
        int hr = 0;
        for (Overlay.PixelFormat format = Overlay.PixelFormat.R8G8B8; format <= Overlay.PixelFormat.YUY2; format++)
        {
            hr = OverlayDevice.CreateSurface(width, height, format, &pThis->surface);
            if (hr >= 0)
            {
                pThis->width = width;
                pThis->height = height;
                pThis->format = format;
                return;
            }
        }
        // Only the last attempt's HRESULT survives the loop, so the thrown code is the one from
        // YUY2.
        AtlThrow(hr);
    }

    /// <summary>
    /// Showing first hands the surface to the rendering callback, if one is set, to draw on.
    /// </summary>
    internal unsafe static void ShowOverlay(Overlay.OverlayManager* pThis, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        if (show && pThis->renderingCallback != null && pThis->surface != null)
        {
            pThis->renderingCallback((IntPtr)pThis->surface, IntPtr.Zero);
        }
        // The device call runs even without a surface, and with show false no rendering callback
        // is made. A negative result is thrown.
        int hr = OverlayDevice.ShowSurface(pThis->surface, show);
        if (hr < 0)
        {
            AtlThrow(hr);
        }
    }

    /// <summary>
    /// Without a surface there is no format, and -1 is returned.
    /// </summary>
    internal unsafe static Overlay.PixelFormat PixelFormat(Overlay.OverlayManager* pThis)
    {
        return IsInitialized(pThis) ? pThis->format : (Overlay.PixelFormat)(-1);
    }

    internal unsafe static void SetRenderingCallback(Overlay.OverlayManager* pThis, IntPtr callback)
    {
        // The IntPtr is used as a cdecl native function taking two pointers. ShowOverlay calls it
        // with the surface and zero.
        pThis->renderingCallback = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, void>)callback;
    }

    internal unsafe static int Width(Overlay.OverlayManager* pThis)
    {
        // Value from the last successful Reset. OverlayManager_RestoreState does not clear it.
        return pThis->width;
    }

    internal unsafe static int Height(Overlay.OverlayManager* pThis)
    {
        return pThis->height;
    }

    /// <summary>
    /// Restores the display: the overlay is hidden and its surface released.
    /// </summary>
    internal unsafe static void OverlayManager_RestoreState(Overlay.OverlayManager* pThis)
    {
        if (pThis->surface != null)
        {
            // The overlay is hidden before its surface is released. Setting surface to null makes
            // a second call do nothing and makes IsInitialized report false.
            OverlayDevice.ShowSurface(pThis->surface, false);
            OverlayDevice.ReleaseSurface(pThis->surface);
            pThis->surface = null;
        }
    }

    internal unsafe static void DestroyOverlayManager(Overlay.OverlayManager* pThis)
    {
        // Teardown is the same as OverlayManager_RestoreState. Width, height, format and the
        // callback are left as they are.
        OverlayManager_RestoreState(pThis);
    }
}
