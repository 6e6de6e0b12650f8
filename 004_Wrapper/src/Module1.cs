internal partial class Module1
{
    /// <summary>
    /// Set to 1 by DomainUnload through Interlocked.Exchange, so only the first unload notification
    /// does the exit work. ResetExitStarted puts it back to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int exitStarted;

    /// <summary>
    /// Only ResetFirstInitState touches it here, setting it to the zero value of b.Progress.State.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State firstInitState;

    /// <summary>
    /// Cleared to false by ResetDomainFlag. No other method here reads or writes it.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool domainFlag;

    /// <summary>
    /// Set back to the zero value of b.Progress.State by ResetSecondInitState.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State secondInitState;

    /// <summary>
    /// DomainUnload does nothing while this is 0. ResetInitialized sets it to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int initialized;

    /// <summary>
    /// Set back to the zero value of b.Progress.State by ResetThirdInitState.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State thirdInitState;

    /// <summary>
    /// Set back to the zero value of b.Progress.State by ResetFourthInitState.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State fourthInitState;

    /// <summary>
    /// Capacity of the per-domain exit list in entries. _initatexit_app_domain sets it to 32 for a
    /// 128-byte block, which is 4 bytes per entry.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the per-domain exit list, kept in the encoded form returned by _encode_pointer
    /// rather than as a raw address.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the per-domain exit list. It starts equal to the begin pointer, so a freshly created
    /// list holds no entries.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// When non-null, GetLockHandle turns this into a GCHandle with GCHandle.FromIntPtr. AddLockRef
    /// clears it before calling fh for a new lock object.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Incremented by AddLockRef and decremented by ReleaseLockRef, which calls fj when the count
    /// reaches 0. It is reset to 0 whenever AddLockRef creates a new lock object.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int lockRefCount;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      _getFiberPtrId();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      _amsg_exit(int p0);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      __security_init_cookie();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      Sleep(uint p0);

    /// <summary>
    /// The two overloads are used by Initialize's catch blocks. Each receives the text currently
    /// stored in the language-support handle and, where available, the caught exception.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      ThrowModuleLoadException(string p0, System.Exception p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      ThrowModuleLoadException(string p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      NativeHelper();

    /// <summary>
    /// Called by Cleanup with the exception that made loading fail and the exception thrown during
    /// cleanup. The second argument is null when the cleanup error is not a System.Exception.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      ThrowCleanupException(System.Exception p0, System.Exception p1);

    /// <summary>
    /// RegisterUnloadEvents passes DomainUnload here wrapped in an EventHandler.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      RegisterExitHandler(System.EventHandler p0);

    /// <summary>
    /// NativeExitCallback calls this only while bj is true, and afterwards resets the native
    /// startup state and bj.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      _cexit();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void 
      terminate();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      delete(void* p0);

    /// <summary>
    /// Both exit-list initializers store the 128-byte buffer address only after passing it through
    /// this call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      _encode_pointer(void* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      _decode_pointer(void* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      _encoded_null();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int 
      __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// These ThisCall imports take the native object as their first argument. std.af values are
    /// created, assigned, read and destroyed only through them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.af* 
      InitString(std.af* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.af* 
      InitString(std.af* p0, char* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      DestroyString(std.af* p0);

    /// <summary>
    /// Used by the std.af overload of CopyString. The source characters come from a temporary
    /// buffer freed right after the call, so the callee has to copy them.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.af* 
      AssignString(std.af* p0, char* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* 
      GetStringChars(std.af* p0);

    /// <summary>
    /// Copies a null-terminated wide string including its terminator. Callers must pass a
    /// destination large enough for the whole source.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* 
      wcscpy(char* p0, char* p1);

    /// <summary>
    /// Vector imports take the vector as the ThisCall object. GetIndexField and GetPathNode take
    /// the element index through a pointer rather than by value.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe MyIndexFieldVector* 
      CopyIndexFieldVector(MyIndexFieldVector* p0, MyIndexFieldVector* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      DestroyIndexFieldVector(MyIndexFieldVector* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      AddIndexField(MyIndexFieldVector* p0, Wrapper.IndexField* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Wrapper.IndexField* 
      GetIndexField(MyIndexFieldVector* p0, uint* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint 
      GetIndexFieldCount(MyIndexFieldVector* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int 
      _purecall();

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe MyPathNodeVector* 
      InitPathNodeVector(MyPathNodeVector* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      DestroyPathNodeVector(MyPathNodeVector* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void 
      AddPathNode(MyPathNodeVector* p0, PathNode* p1);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe PathNode* 
      GetPathNode(MyPathNodeVector* p0, uint* p1);

    /// <summary>
    /// FreeDynamicString releases a MyDynamicString's character buffer with this call, so that
    /// buffer must come from the Local heap.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      LocalFree(void* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* 
      LocalAlloc(uint p0, uint p1);

    /// <summary>
    /// Returns the character count without the terminator. GetDynamicStringLength calls it only for
    /// a non-zero buffer pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint 
      wcslen(char* p0);

    [System.Runtime.InteropServices.DllImport("", EntryPoint="", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* 
      wcscat(char* p0, char* p1);

    /// <summary>
    /// Returns false only when __native_dllmain_reason is 0 or 1 and __native_vcclrit_reason is
    /// uint.MaxValue. Every other combination returns true. Example: reason 1 with vcclrit reason
    /// uint.MaxValue gives false; reason 2 gives true; a dllmain reason of uint.MaxValue gives true
    /// at once.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool 
      IsManagedCodeSafe()
    {
        int dllMainActive;
        // uint.MaxValue in __native_dllmain_reason means no reason is recorded, and the method
        // returns true without further checks.
        if ((uint)__native_dllmain_reason == uint.MaxValue)
        {
            dllMainActive = 0;
        }
        else
        {
            dllMainActive = 1;
        }
        if ((byte)dllMainActive != 0)
        {
            int initActive;
            // A recorded __native_vcclrit_reason also ends the check with true.
            if ((uint)__native_vcclrit_reason == uint.MaxValue)
            {
                initActive = 0;
            }
            else
            {
                initActive = 1;
            }
            if ((byte)initActive == 0)
            {
                int result;
                // Only here can the result be false: both reasons 0 and 1 lead to false, any other
                // value to true.
                if ((__native_dllmain_reason == 1u ? 1 : 0) == 0 && (__native_dllmain_reason == 0u ? 1 : 0) == 0)
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }
                return (byte)result != 0;
            }
            return true;
        }
        return true;
    }

    /// <summary>
    /// Ignores the cookie and always returns 0. The KeepAlive call only affects a boxed constant.
    /// </summary>
    internal static unsafe int 
      KeepAliveCookie(void* cookie)
    {
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when ec() holds and bd is false, or when ed() holds, bf is false and
    /// __native_startup_state is still the zero value of __enative_startup_state. The first clause
    /// is tested first, so ed() is not evaluated when it already holds.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool 
      ShouldInitialize()
    {
        int result;
        if ((ec() && !bd) || (ed() && !bf && (__enative_startup_state)0 == __native_startup_state))
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return (byte)result != 0;
    }

    /// <summary>
    /// The Reset methods each write the zero or false value to one field and touch nothing else.
    /// </summary>
    internal static void 
      ResetInitialized()
    {
        initialized = 0;
    }

    internal static void 
      ResetExitStarted()
    {
        exitStarted = 0;
    }

    internal static void 
      ResetDomainFlag()
    {
        domainFlag = false;
    }

    internal static void 
      ResetThirdInitState()
    {
        thirdInitState = (b.Progress.State)0;
    }

    internal static void 
      ResetSecondInitState()
    {
        secondInitState = (b.Progress.State)0;
    }

    internal static void 
      ResetFourthInitState()
    {
        fourthInitState = (b.Progress.State)0;
    }

    internal static void 
      ResetFirstInitState()
    {
        firstInitState = (b.Progress.State)0;
    }

    /// <summary>
    /// The handle text is stored before calling ef. If ef throws inside Initialize, its catch
    /// blocks read this message through GetHandleText and report it.
    /// </summary>
    internal static unsafe void 
      InitializeDefaultDomain(b.LanguageSupport* languageSupport)
    {
        SetHandleText((d*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        ef ();
    }

    /// <summary>
    /// Stores a step-specific failure message in the handle, then hooks DomainUnload as the exit
    /// handler.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void 
      RegisterUnloadEvents(b.LanguageSupport* languageSupport)
    {
        SetHandleText((d*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterExitHandler(new System.EventHandler(DomainUnload));
    }

    internal static void 
      RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback first, then clears bd. When bj is set, _cexit runs before the startup
    /// state is reset to zero and bj is cleared. bf is cleared last, and the method always returns
    /// 0.
    /// </summary>
    internal static unsafe int 
      NativeExitCallback(void* cookie)
    {
        _exit_callback();
        bd = false;
        if (bj)
        {
            _cexit();
            __native_startup_state = (__enative_startup_state)0;
            bj = false;
        }
        bf = false;
        return 0;
    }

    /// <summary>
    /// The reliability attributes let the runtime prepare this handler ahead of time, so it can run
    /// during unload. It does nothing until initialized is non-zero.
    /// </summary>
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void 
      DomainUnload(object source, System.EventArgs arguments)
    {
        if ((uint)initialized != 0u)
        {
            // Exchange returns the previous value, so only the caller that moves exitStarted from
            // 0 to 1 gets past this test. Later unload notifications are ignored.
            if ((uint)System.Threading.Interlocked.Exchange(ref exitStarted, 1) == 0u)
            {
                // bg counts active users. Example: with bg at 2 the decrement gives 1 and ew is
                // skipped; with bg at 1 it gives 0 and ew runs after _app_exit_callback.
                bool isLastDomain = System.Threading.Interlocked.Decrement(ref bg) == 0;
                _app_exit_callback();
                if ((byte)(isLastDomain ? 1 : 0) != 0)
                {
                    ew ();
                }
            }
        }
    }

    /// <summary>
    /// Undoes the increment made by Initialize: decrements bg, runs the app exit callback and calls
    /// ew when the count reaches 0. Any error raised here is reported together with the original
    /// load error through ThrowCleanupException.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void 
      Cleanup(b.LanguageSupport* languageSupport, System.Exception innerException)
    {
        try
        {
            // Decrementing before the callback means a concurrent caller sees the lowered count
            // even if the callback throws.
            bool isLastDomain = (System.Threading.Interlocked.Decrement(ref bg) == 0 ? 1 : 0) != 0;
            RunAppExitCallback();
            if (isLastDomain)
            {
                ew ();
            }
        }
        catch (System.Exception cleanupException)
        {
            ThrowCleanupException (innerException, cleanupException);
        }
        catch
        {
            // Catches thrown objects that are not System.Exception, which have no cleanup
            // exception to pass on.
            ThrowCleanupException (innerException, null);
        }
    }

    /// <summary>
    /// Sets a generic failure message, then increments bg and records it in counted. et runs last.
    /// On failure, Cleanup runs only if the increment happened, then ThrowModuleLoadException
    /// reports the message stored in the handle at that moment.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void 
      Initialize(b.LanguageSupport* languageSupport)
    {
        bool counted = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleText((d*)languageSupport, "The C++ module failed to load.\n");
            // The increment sits in a finally block of a constrained region, so the increment and
            // the counted flag are not split by an asynchronous abort. Cleanup's decrement
            // therefore matches exactly one increment.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            try
            {}
            finally
            {
                System.Threading.Interlocked.Increment(ref bg);
                counted = true;
            }
            // If et replaces the handle text via SetHandleText, the catch blocks below report that
            // newer message instead of the generic one.
            et(languageSupport);
        }
        catch (System.Exception loadException)
        {
            if (counted)
            {
                Cleanup(languageSupport, loadException);
            }
            // The stored text is read after Cleanup, so a cleanup failure raised through
            // ThrowCleanupException leaves this call.
            ThrowModuleLoadException (GetHandleText((d*)languageSupport), loadException);
        }
        catch
        {
            if (counted)
            {
                Cleanup(languageSupport, null);
            }
            ThrowModuleLoadException (GetHandleText((d*)languageSupport), (System.Exception)null);
        }
    }

    /// <summary>
    /// Gives the language-support block its GCHandle, which must exist before SetHandleText or
    /// GetHandleText is used on it. Returns the same pointer it was given.
    /// </summary>
    internal static unsafe b.LanguageSupport* 
      CreateLanguageSupport(b.LanguageSupport* languageSupport)
    {
        AllocateHandle((d*)languageSupport);
        return languageSupport;
    }

    /// <summary>
    /// Frees the GCHandle set up by CreateLanguageSupport and zeroes the stored value.
    /// </summary>
    internal static unsafe void 
      DestroyLanguageSupport(b.LanguageSupport* languageSupport)
    {
        FreeHandle((d*)languageSupport);
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target and stores its value in the first 4 bytes of
    /// holder. Later calls recover the handle from those 4 bytes.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe d* 
      AllocateHandle(d* holder)
    {
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)holder = (int)handle.ToPointer();
        return holder;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void 
      FreeHandle(d* holder)
    {
        // Rebuilds the handle from the stored value, frees it, then writes 0 so the holder no
        // longer refers to a freed handle.
        System.IntPtr pointer = new System.IntPtr(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        handle.Free ();
        *(int*)holder = 0;
    }

    /// <summary>
    /// Reuses the existing handle and only swaps its target, so no allocation happens per message.
    /// Returns holder so calls can be chained.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe d* 
      SetHandleText(d* holder, string text)
    {
        System.IntPtr pointer = new System.IntPtr(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        handle.Target = text;
        return holder;
    }

    /// <summary>
    /// Returns whatever string was last given to SetHandleText, or null if none has been set since
    /// AllocateHandle.
    /// </summary>
    internal static unsafe string 
      GetHandleText(d* holder)
    {
        System.IntPtr pointer = new System.IntPtr(*(int*)holder);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// Returns the GCHandle boxed as a ValueType, or null when lockHandle is null, so callers can
    /// tell "no lock" apart from a handle value.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe System.ValueType 
      GetLockHandle()
    {
        if (lockHandle != null)
        {
            System.IntPtr pointer = new System.IntPtr(lockHandle);
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(pointer);
        }
        return null;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool 
      IsLockCreated()
    {
        int result;
        // The lock counts as created whenever fi() returns a non-null value.
        if (fi() == null)
        {
            result = 0;
        }
        else
        {
            result = 1;
        }
        return (byte)result != 0;
    }

    /// <summary>
    /// When no lock exists, it creates a new object, clears lockHandle, hands the object to fh and
    /// restarts the count at 0. It then adds one reference, so the first call leaves lockRefCount
    /// at 1.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void 
      AddLockRef()
    {
        if (!IsLockCreated())
        {
            object lockObject = new object();
            lockHandle = null;
            fh(lockObject);
            lockRefCount = 0;
        }
        lockRefCount = lockRefCount + 1;
    }

    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool 
      EnsureLock()
    {
        // The reference is added even if IsLockCreated then reports false, so lockRefCount can
        // rise without a lock being in place.
        AddLockRef();
        return IsLockCreated();
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static void 
      ReleaseLockRef()
    {
        // Example: two AddLockRef calls leave the count at 2; the first release gives 1 and the
        // second gives 0, which triggers fj.
        lockRefCount = lockRefCount - 1;
        if ((uint)lockRefCount == 0u)
        {
            fj ();
        }
    }

    /// <summary>
    /// Returns 1 only when EnsureLock reports a lock. In that case it allocates a 128-byte
    /// unmanaged block, stores its encoded address in both br and bs (an empty list) and sets bq to
    /// 32 entries. Otherwise it returns 0 and allocates nothing.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int 
      _initatexit_m ()
    {
        bool expected = true;
        int result = 0;
        if (EnsureLock() == expected)
        {
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            br = (delegate*<void>*)_encode_pointer(buffer.ToPointer());
            bs = br;
            bq = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m but for the per-domain list fields. It returns 1 even when
    /// EnsureLock fails, in which case the list fields are left unchanged.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int 
      _initatexit_app_domain ()
    {
        bool expected = true;
        if (EnsureLock() == expected)
        {
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(buffer.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Resolves metadata tokens against the module that defines b.ThisModule.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle 
      GetModuleHandle ()
    {
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the value of methodToken as a 32-bit metadata method token. It resolves the token in
    /// this module and returns the method's native entry point as a function pointer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe delegate*<void*> 
      ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        System.IntPtr functionPointer;
        System.RuntimeMethodHandle methodHandle;
        System.ModuleHandle moduleHandle = GetModuleHandle();
        methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// The exception layout is a 4-byte error code at offset 0 followed by a MyDynamicString at
    /// offset 4. Assigning an object to itself is skipped, so the string copy by hf never reads
    /// from its own destination.
    /// </summary>
    internal static unsafe Wrapper.Exception* 
      AssignException(Wrapper.Exception* target, Wrapper.Exception* source)
    {
        if ((nint)target != (nint)source)
        {
            *(int*)target = *(int*)source;
            hf((MyDynamicString*)((byte*)target + 4u), (MyDynamicString*)((byte*)source + 4u));
        }
        // Returns target so assignments can be chained, including the self-assignment case.
        Wrapper.Exception* result = target;
        return result;
    }

    /// <summary>
    /// Reads the error code directly from the first 4 bytes of the exception.
    /// </summary>
    internal static unsafe Wrapper.Exception.ErrorCode 
      GetErrorCode(Wrapper.Exception* exception)
    {
        Wrapper.Exception.ErrorCode code = (Wrapper.Exception.ErrorCode)(*(int*)exception);
        return code;
    }

    /// <summary>
    /// Only the string at offset 4 owns memory, so releasing it is all the teardown needs.
    /// </summary>
    internal static unsafe void 
      DestroyException(Wrapper.Exception* exception)
    {
        ReleaseDynamicString((MyDynamicString*)((byte*)exception + 4u));
    }

    /// <summary>
    /// Unlike AssignException there is no self-copy check. The code is copied directly and the
    /// string at offset 4 is initialized from the source by hc.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe Wrapper.Exception* 
      CopyException(Wrapper.Exception* target, Wrapper.Exception* source)
    {
        *(int*)target = *(int*)source;
        hc((MyDynamicString*)((byte*)target + 4u), (MyDynamicString*)((byte*)source + 4u));
        return target;
    }

    /// <summary>
    /// Each CopyString overload marshals the managed string into a temporary null-terminated UTF-16
    /// buffer, passes it to a native copy routine and frees it afterwards. The routine must
    /// therefore copy the characters, not keep the pointer.
    /// </summary>
    internal static unsafe void 
      CopyString(string managedString, MyDynamicString* outString)
    {
        char* chars;
        System.IntPtr buffer;
        System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(managedString);
        chars = (char*)hglobal.ToPointer();
        hd(outString, chars);
        buffer = new System.IntPtr(chars);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// The destination must have room for the full string plus terminator, because wcscpy copies
    /// until the terminator.
    /// </summary>
    internal static unsafe void 
      CopyString(string managedString, char* outString)
    {
        char* chars;
        System.IntPtr buffer;
        System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(managedString);
        chars = (char*)hglobal.ToPointer();
        wcscpy(outString, chars);
        buffer = new System.IntPtr(chars);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// Copies into a std.af through AssignString, which receives the temporary buffer as its
    /// source.
    /// </summary>
    internal static unsafe void 
      CopyString(string managedString, std.af* outString)
    {
        char* chars;
        System.IntPtr buffer;
        System.IntPtr hglobal = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(managedString);
        chars = (char*)hglobal.ToPointer();
        AssignString(outString, chars);
        buffer = new System.IntPtr(chars);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// Copies at most capacity minus 1 characters and always writes a terminator. Example: capacity
    /// 1000 and a 1500-character string copy 999 characters with the terminator at index 999; an
    /// empty string writes only the terminator. A null string throws when its Length is read.
    /// </summary>
    private static unsafe void 
      CopyBoundedString(string managedString, char* outString, int capacity)
    {
        // Reserving one slot for the terminator keeps every write inside capacity characters.
        int length = managedString.Length < capacity - 1 ? managedString.Length : capacity - 1;
        for (int i = 0; i < length; i++)
        {
            outString[i] = managedString[i];
        }
        outString[length] = '\0';
    }

    internal static unsafe void 
      CopyConfig(ECMConnectors.IConfig ccfg, Config* cfg)
    {
        // Each text field of the native config occupies 2000 bytes (1000 wide characters).
        const int fieldChars = 1000;
        // Fields are written at fixed byte offsets, not in layout order: Server 0, Username 2000,
        // Password 4000, Path 6000, ProxyServer 8000, PathID 10000, ContentType 12000. Longer
        // values are cut to 999 characters.
        CopyBoundedString(ccfg.Server, (char*)cfg, fieldChars);
        CopyBoundedString(ccfg.ProxyServer, (char*)((byte*)cfg + 8000u), fieldChars);
        CopyBoundedString(ccfg.Username, (char*)((byte*)cfg + 2000u), fieldChars);
        CopyBoundedString(ccfg.Path, (char*)((byte*)cfg + 6000u), fieldChars);
        CopyBoundedString(ccfg.Password, (char*)((byte*)cfg + 4000u), fieldChars);
        CopyBoundedString(ccfg.PathID, (char*)((byte*)cfg + 10000u), fieldChars);
        CopyBoundedString(ccfg.ContentType, (char*)((byte*)cfg + 12000u), fieldChars);
        *(bool*)((byte*)cfg + 14000u) = ccfg.RememberPsw;
        *(bool*)((byte*)cfg + 14001u) = ccfg.AskforConfirmPath;
    }

    /// <summary>
    /// The connector holds two null-terminated wide strings, at byte offsets 4 and 2004 (1000
    /// characters apart). Each query copies both into managed strings, looks up the export object
    /// with GetExportObj and forwards the call. The lookup is repeated on every call, with no
    /// caching.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsUserNameRequired(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsUserNameRequired();
        return result;
    }

    /// <summary>
    /// Same lookup as IsUserNameRequired, forwarding to IsPasswordRequired.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsPasswordRequired(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsPasswordRequired();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to IsServerRequired.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsServerRequired(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsServerRequired();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to IsProxyServerRequired.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsProxyServerRequired(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsProxyServerRequired();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to IsBrowsablePath.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsBrowsablePath(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsBrowsablePath();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to CanExportToRootFolder.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      CanExportToRootFolder(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).CanExportToRootFolder();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to ContentTypeMustBeSelected.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      ContentTypeMustBeSelected(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).ContentTypeMustBeSelected();
        return result;
    }

    /// <summary>
    /// Same lookup, forwarding to IsConnected.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool 
      IsConnected(Wrapper.ECMConnector* connector)
    {
        bool result = Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).IsConnected();
        return result;
    }

    /// <summary>
    /// The path is copied into a managed string up to its terminator. A null pointer becomes an
    /// empty string under the String(char*) constructor.
    /// </summary>
    internal static unsafe void 
      SetPath(Wrapper.ECMConnector* connector, char* path)
    {
        Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).SetPath(new string(path));
    }

    /// <summary>
    /// Same as SetPath, but forwards the converted string to SetPathID.
    /// </summary>
    internal static unsafe void 
      SetPathID(Wrapper.ECMConnector* connector, char* pathid)
    {
        Wrapper.ExportContainer.GetExportObj(new string((char*)((byte*)connector + 4u)), new string((char*)((byte*)connector + 2004u))).SetPathID(new string(pathid));
    }

    /// <summary>
    /// Forwards to the shared ECMConnectors.ECMConfig.Config instance. No connector or config
    /// pointer is involved.
    /// </summary>
    internal static void 
      ResetFactorySettings()
    {
        ECMConnectors.ECMConfig.Config.ResetFactorySettings();
    }

    /// <summary>
    /// Forwards to FreeDynamicString.
    /// </summary>
    internal static unsafe void 
      ReleaseDynamicString(MyDynamicString* dynamicString)
    {
        FreeDynamicString(dynamicString);
    }

    /// <summary>
    /// A MyDynamicString keeps its character pointer in its first 4 bytes, and 0 means empty. A
    /// null destination makes this a no-op; an empty string writes just a terminator, so the
    /// destination always ends up terminated.
    /// </summary>
    internal static unsafe void 
      CopyDynamicStringTo(MyDynamicString* dynamicString, char* destination)
    {
        if (destination != null)
        {
            if (*(int*)dynamicString != 0)
            {
                wcscpy(destination, (char*)*(int*)dynamicString);
            }
            else
            {
                *destination = '\0';
            }
        }
    }

    /// <summary>
    /// Returns 0 for an empty MyDynamicString instead of passing a zero pointer to wcslen.
    /// </summary>
    internal static unsafe int 
      GetDynamicStringLength(MyDynamicString* dynamicString)
    {
        int length;
        if (*(int*)dynamicString != 0)
        {
            length = (int)wcslen((char*)*(int*)dynamicString);
        }
        else
        {
            length = 0;
        }
        return length;
    }

    /// <summary>
    /// Frees the buffer only when one is present and always zeroes the pointer, so a second call
    /// finds 0 and frees nothing.
    /// </summary>
    internal static unsafe void 
      FreeDynamicString(MyDynamicString* dynamicString)
    {
        if (*(int*)dynamicString != 0)
        {
            LocalFree((void*)*(int*)dynamicString);
        }
        *(int*)dynamicString = 0;
    }

    /// <summary>
    /// Returns the stored pointer as is, which is null for an empty string. The buffer stays owned
    /// by the MyDynamicString and becomes invalid once FreeDynamicString runs.
    /// </summary>
    internal static unsafe char* 
      GetDynamicStringBuffer(MyDynamicString* dynamicString)
    {
        char* buffer = (char*)*(int*)dynamicString;
        return buffer;
    }
}
