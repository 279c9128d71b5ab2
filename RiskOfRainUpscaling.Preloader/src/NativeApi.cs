/*
 * Loads the mod's native library once by absolute path and binds each of its cdecl exports, named
 * with a RiskOfRainUpscaling_ prefix, to a static delegate field; before Load those fields are
 * null. The label helpers guard against unbound fields and turn native integer state codes into
 * display text. The sequential structs mirror native descriptions for scene inputs, the upscaler,
 * per-frame camera data, diagnostics and captures. They are passed by reference to the create,
 * submit and arm calls, whose IntPtr context results are handed back to the matching query and
 * destroy calls.
 */
using System;
using System.Runtime.InteropServices;

namespace RiskOfRainUpscaling;

/// <summary>Thin managed wrapper around the early-load native library.</summary>
internal static class NativeApi
{
    /// <summary>
    /// Unicode marshaling hands the three paths to native code as UTF-16 strings; Patcher reads the
    /// int result as the count of patched import slots.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] internal delegate int InitializeDelegate(string logs, string runtimes, string startupStage);
    /// <summary>
    /// Every delegate type here is declared Cdecl, so each native export must use the cdecl
    /// convention or the stack is left unbalanced on return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void IntAction(int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int IntQuery();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int IntSetter(int value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FloatSetter(float value);

    internal static InitializeDelegate Initialize;
    internal static IntAction SetLoggingLevel;
    internal static IntQuery GetObservedDeviceCount;
    internal static IntQuery GetPresentationState;
    /// <summary>
    /// Before Load the null-conditional invoke yields null, which matches no numbered arm and gives
    /// Unavailable, as does any unknown code.
    /// </summary>
    internal static string PresentationLabel => GetPresentationState?.Invoke() switch
    {
        0 => "Native D3D11",
        2 => "D3D12 bridge",
        1 => "Bridge pending",
        -2 => "Bridge failed",
        -1 => "Native (bridge unavailable)",
        _ => "Unavailable"
    };

    /// <summary>
    /// Sequential layout keeps fields in declaration order, so each struct here must match its
    /// native counterpart field for field; adding, removing or reordering a field shifts every
    /// later offset the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SceneInputsDescription { internal uint Size, Version; internal int Width, Height; internal IntPtr Depth; }
    /// <summary>
    /// The description goes across as a pointer to the caller's struct; the returned IntPtr is the
    /// context that SceneInputsState and SceneInputsDestroy take.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr SceneInputsCreateDelegate(ref SceneInputsDescription description);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr EventGetter();
    /// <summary>
    /// These two shapes are shared by the scene-input, upscaler, diagnostics and capture calls;
    /// each takes a context IntPtr returned by a create call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ContextQuery(IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void ContextAction(IntPtr context);
    internal static SceneInputsCreateDelegate SceneInputsCreate;
    internal static EventGetter SceneInputsGetEvent;
    internal static EventGetter SceneInputsGetFrameEvent;
    internal static ContextQuery SceneInputsState;
    internal static ContextAction SceneInputsDestroy;

    [StructLayout(LayoutKind.Sequential)]
    internal struct UpscalerDescription
    {
        /// <summary>
        /// The IntPtr fields take the process pointer width, so the struct's size and later offsets
        /// differ between 32- and 64-bit processes.
        /// </summary>
        internal uint Size; internal uint Version; internal int Width; internal int Height;
        internal IntPtr SceneInputs;
        internal IntPtr Color;
        internal IntPtr Depth;
        internal IntPtr Motion;
        internal IntPtr Output;
        internal int OutputWidth; internal int OutputHeight; internal int Quality; internal int Placement;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Matrix16 { internal float A0, A1, A2, A3, B0, B1, B2, B3, C0, C1, C2, C3, D0, D1, D2, D3; }
    [StructLayout(LayoutKind.Sequential)]
    internal struct CameraFrame
    {
        internal uint Size; internal uint Version; internal int Frame; internal int Reset;
        internal Matrix16 Projection;
        internal Matrix16 InverseProjection;
        internal Matrix16 ClipToPrevious;
        internal Matrix16 PreviousToClip;
        internal float JitterX; internal float JitterY; internal float MotionScaleX; internal float MotionScaleY;
        internal float Near; internal float Far; internal float Fov; internal float Aspect;
        internal float PosX; internal float PosY; internal float PosZ;
        internal float UpX; internal float UpY; internal float UpZ;
        internal float RightX; internal float RightY; internal float RightZ;
        internal float ForwardX; internal float ForwardY; internal float ForwardZ;
        /// <summary>
        /// ReversedDepth is an int like Reset, so the struct holds only blittable fields and can be
        /// passed by reference without conversion.
        /// </summary>
        internal int ReversedDepth;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr UpscalerCreateDelegate(ref UpscalerDescription description);
    /// <summary>
    /// Pairs a context from UpscalerCreate with one CameraFrame passed by reference, so the large
    /// struct is not copied for each submitted frame.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int UpscalerSubmitDelegate(IntPtr context, ref CameraFrame frame);
    internal static UpscalerCreateDelegate UpscalerCreate;
    internal static UpscalerSubmitDelegate UpscalerSubmitFrame;
    internal static EventGetter UpscalerGetEvaluateEvent;
    internal static EventGetter UpscalerGetSharpenEvent;
    internal static EventGetter UpscalerGetFallbackEvent;

    /// <summary>
    /// Each outline setter takes an upscaler context followed by IntPtr resources;
    /// FullResolutionOutlinesSetter also passes the depth direction as an int.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int OutlineMasksSetter(IntPtr context, IntPtr source, IntPtr target);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int TemporalOutlinesSetter(IntPtr context, IntPtr mask, IntPtr sobel, IntPtr composite);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FullResolutionOutlinesSetter(IntPtr context, IntPtr mask, IntPtr objectDepth, IntPtr occlusion, IntPtr sobel, int reversedDepth);
    internal static EventGetter UpscalerGetOutlineUpscaleEvent;
    internal static EventGetter UpscalerGetOutlineCompositeEvent;
    internal static OutlineMasksSetter UpscalerSetOutlineMasks;
    internal static TemporalOutlinesSetter UpscalerSetTemporalOutlines;
    internal static FullResolutionOutlinesSetter UpscalerSetFullResolutionOutlines;
    internal static EventGetter UpscalerGetOutlineOcclusionEvent;
    internal static EventGetter UpscalerGetOutlineSobelEvent;
    internal static ContextQuery UpscalerState;
    internal static ContextQuery UpscalerTemporalOutlinesActive;
    internal static ContextQuery UpscalerFullResolutionOutlinesActive;
    internal static ContextQuery UpscalerKind;
    internal static ContextAction UpscalerDestroy;
    internal static IntSetter SetUpscalerBackend;
    internal static IntSetter SetDlssPreset;
    internal static FloatSetter SetSharpness;
    /// <summary>
    /// Returns an empty string for a zero context or before Load, so callers can show nothing;
    /// kinds 1 and 2 are named, and any other value reads as pending.
    /// </summary>
    internal static string UpscalerName(IntPtr context)
    {
        if (context == IntPtr.Zero || UpscalerKind is null)
        {
            return string.Empty;
        }
        return UpscalerKind(context) switch
        {
            1 => "DLSS",
            2 => "FSR",
            _ => "pending"
        };
    }

    internal static IntAction FrameGenerationSetEnabled;
    internal static IntSetter FrameGenerationSetMultiplier;
    internal static IntSetter ReflexSetFrameLimit;
    internal static IntSetter FramePacerWait;
    internal static IntQuery FrameGenerationState;
    internal static IntQuery FrameGenerationPresentedFrames;
    internal static IntQuery FrameGenerationMultiplier;
    internal static IntQuery FrameGenerationKind;
    internal static IntQuery ReflexFrameLimit;
    internal static IntQuery ReflexGuardWaits;
    internal static EventGetter FrameGenerationGetBeforeHudEvent;
    internal static EventGetter FrameGenerationGetAfterHudEvent;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void MarkerAction(int marker, int frame);
    internal static MarkerAction FrameGenerationMarker;
    internal static string FrameGenerationLabel
    {
        get
        {
            if (FrameGenerationState is null)
            {
                return "unavailable";
            }
            int state = FrameGenerationState();
            // State 3 combines the backend name with the live multiplier, for example DLSS 3x
            // enabled when the kind is 1 and the multiplier 3; 0 and any unlisted code read as
            // Off.
            return state switch
            {
                3 => $"{BackendName} {FrameGenerationMultiplier()}x enabled",
                2 => "waiting for gameplay",
                1 => "startup pending",
                -2 => "failed; see native.log",
                _ => "Off"
            };
        }
    }
    /// <summary>
    /// An unknown kind or an unbound getter gives an empty name, so the enabled label then begins
    /// with a space.
    /// </summary>
    private static string BackendName => FrameGenerationKind?.Invoke() switch
    {
        1 => "DLSS",
        2 => "FSR",
        _ => string.Empty
    };

    /// <summary>
    /// Carries input and output sizes, depth and motion scaling values and the IntPtr resources for
    /// a diagnostics context, in the same order the native side expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DiagnosticsDescription
    {
        internal uint Size; internal uint Version; internal int InputWidth; internal int InputHeight;
        internal int OutputWidth; internal int OutputHeight; internal float Near; internal float Far;
        internal float DepthRange; internal float MotionGain; internal int ReversedDepth; internal int Reserved;
        internal IntPtr Depth;
        internal IntPtr Motion;
        internal IntPtr DepthPreview;
        internal IntPtr MotionPreview;
        internal IntPtr FinalColor;
        internal IntPtr SceneColor;
        internal IntPtr SceneBeforeHud;
    }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr DiagnosticsCreateDelegate(ref DiagnosticsDescription description);
    internal static DiagnosticsCreateDelegate DiagnosticsCreate;
    internal static EventGetter DiagnosticsGetEvent, DiagnosticsGetFinalCopyEvent;
    internal static ContextQuery DiagnosticsState, CaptureState;
    internal static ContextAction DiagnosticsDestroy, CaptureCancel;
    /// <summary>
    /// CaptureArm, CaptureState and CaptureCancel all take the same context IntPtr; only arming
    /// also passes a description, by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int CaptureArmDelegate(IntPtr context, ref CaptureDescription description);
    internal static CaptureArmDelegate CaptureArm;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CaptureDescription { internal uint Size,Version; internal int UnityFrame,Reserved; internal IntPtr SceneColor,SceneBeforeHud,Depth,Motion,DepthPreview,MotionPreview,FinalColor; }

    internal static IntAction ProfilerSetEnabled;
    internal static StringQuery ProfilerRegister;
    internal static StringAction ProfilerSetContext;
    internal static EventGetter ProfilerGetEvent;
    /// <summary>
    /// These two use ANSI marshaling, unlike Initialize, so profiler strings cross as single-byte
    /// text in the system code page.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal delegate int StringQuery(string value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] internal delegate void StringAction(string value);

    #region Win32 loader
    /// <summary>
    /// SetLastError lets Load read the loader's error code through Marshal.GetLastWin32Error when
    /// loading fails.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    /// <summary>
    /// Export names are ANSI strings, and ExactSpelling stops the marshaler from probing A- or
    /// W-suffixed variants of GetProcAddress itself.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
    /// <summary>
    /// Handle of the loaded library; nonzero means Load has already run. Nothing in this class
    /// frees it, so bound function pointers stay valid for the life of the process.
    /// </summary>
    private static IntPtr module;
    internal static void Load(string path)
    {
        // Repeat calls return at once and keep the first set of bindings.
        if (module != IntPtr.Zero) return;
        // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32
        module = LoadLibraryEx(System.IO.Path.GetFullPath(path), IntPtr.Zero, 0x900u);
        // The Win32Exception carries the system error code from the failed load; Patcher's catch
        // block turns it into a logged error.
        if (module == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Native library load failed: " + path);
        // Each Bind resolves one export in this order; the first missing export throws, and the
        // fields after it stay unbound.
        Bind(out Initialize, nameof(Initialize));
        Bind(out SetLoggingLevel, nameof(SetLoggingLevel));
        Bind(out GetObservedDeviceCount, nameof(GetObservedDeviceCount));
        Bind(out GetPresentationState, nameof(GetPresentationState));
        Bind(out SceneInputsCreate, nameof(SceneInputsCreate));
        Bind(out SceneInputsGetEvent, nameof(SceneInputsGetEvent));
        Bind(out SceneInputsGetFrameEvent, nameof(SceneInputsGetFrameEvent));
        Bind(out SceneInputsState, nameof(SceneInputsState));
        Bind(out SceneInputsDestroy, nameof(SceneInputsDestroy));
        Bind(out UpscalerCreate, nameof(UpscalerCreate));
        Bind(out UpscalerSubmitFrame, nameof(UpscalerSubmitFrame));
        Bind(out UpscalerGetEvaluateEvent, nameof(UpscalerGetEvaluateEvent));
        Bind(out UpscalerGetSharpenEvent, nameof(UpscalerGetSharpenEvent));
        Bind(out UpscalerGetFallbackEvent, nameof(UpscalerGetFallbackEvent));
        Bind(out UpscalerGetOutlineUpscaleEvent, nameof(UpscalerGetOutlineUpscaleEvent));
        Bind(out UpscalerGetOutlineCompositeEvent, nameof(UpscalerGetOutlineCompositeEvent));
        Bind(out UpscalerSetOutlineMasks, nameof(UpscalerSetOutlineMasks));
        Bind(out UpscalerSetTemporalOutlines, nameof(UpscalerSetTemporalOutlines));
        Bind(out UpscalerSetFullResolutionOutlines, nameof(UpscalerSetFullResolutionOutlines));
        Bind(out UpscalerGetOutlineOcclusionEvent, nameof(UpscalerGetOutlineOcclusionEvent));
        Bind(out UpscalerGetOutlineSobelEvent, nameof(UpscalerGetOutlineSobelEvent));
        Bind(out UpscalerState, nameof(UpscalerState));
        Bind(out UpscalerTemporalOutlinesActive, nameof(UpscalerTemporalOutlinesActive));
        Bind(out UpscalerFullResolutionOutlinesActive, nameof(UpscalerFullResolutionOutlinesActive));
        Bind(out UpscalerKind, nameof(UpscalerKind));
        Bind(out UpscalerDestroy, nameof(UpscalerDestroy));
        Bind(out SetUpscalerBackend, nameof(SetUpscalerBackend));
        Bind(out SetDlssPreset, nameof(SetDlssPreset));
        Bind(out SetSharpness, nameof(SetSharpness));
        Bind(out FrameGenerationSetEnabled, nameof(FrameGenerationSetEnabled));
        Bind(out FrameGenerationSetMultiplier, nameof(FrameGenerationSetMultiplier));
        Bind(out FrameGenerationState, nameof(FrameGenerationState));
        Bind(out FrameGenerationPresentedFrames, nameof(FrameGenerationPresentedFrames));
        Bind(out FrameGenerationMultiplier, nameof(FrameGenerationMultiplier));
        Bind(out FrameGenerationKind, nameof(FrameGenerationKind));
        Bind(out FrameGenerationGetBeforeHudEvent, nameof(FrameGenerationGetBeforeHudEvent));
        Bind(out FrameGenerationGetAfterHudEvent, nameof(FrameGenerationGetAfterHudEvent));
        Bind(out FrameGenerationMarker, nameof(FrameGenerationMarker));
        Bind(out ReflexSetFrameLimit, nameof(ReflexSetFrameLimit));
        Bind(out ReflexFrameLimit, nameof(ReflexFrameLimit));
        Bind(out ReflexGuardWaits, nameof(ReflexGuardWaits));
        Bind(out FramePacerWait, nameof(FramePacerWait));
        Bind(out DiagnosticsCreate, nameof(DiagnosticsCreate));
        Bind(out DiagnosticsGetEvent, nameof(DiagnosticsGetEvent));
        Bind(out DiagnosticsGetFinalCopyEvent, nameof(DiagnosticsGetFinalCopyEvent));
        Bind(out DiagnosticsState, nameof(DiagnosticsState));
        Bind(out DiagnosticsDestroy, nameof(DiagnosticsDestroy));
        Bind(out CaptureArm, nameof(CaptureArm));
        Bind(out CaptureState, nameof(CaptureState));
        Bind(out CaptureCancel, nameof(CaptureCancel));
        Bind(out ProfilerSetEnabled, nameof(ProfilerSetEnabled));
        Bind(out ProfilerRegister, nameof(ProfilerRegister));
        Bind(out ProfilerSetContext, nameof(ProfilerSetContext));
        Bind(out ProfilerGetEvent, nameof(ProfilerGetEvent));
    }
    private static void Bind<T>(out T field, string name) where T : Delegate
    {
        // Example: nameof(UpscalerCreate) resolves the export RiskOfRainUpscaling_UpscalerCreate,
        // so renaming a field breaks its lookup unless the export is renamed too.
        IntPtr address = GetProcAddress(module, "RiskOfRainUpscaling_" + name);
        if (address == IntPtr.Zero) throw new EntryPointNotFoundException("RiskOfRainUpscaling_" + name);
        // The generic overload builds a delegate of type T, so T's parameters and calling
        // convention must match the export's native signature.
        field = Marshal.GetDelegateForFunctionPointer<T>(address);
    }
    #endregion
}
