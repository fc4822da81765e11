// The native part's own types and functions that NativeModule.cs names but that live in the
// 32-bit native module itself: the CEKG* classes are only handled through pointers (their
// layouts are the byte offsets NativeModule.cs reads), and the module functions are declared
// extern the way OperatorDelete is. This code is 32-bit and cannot run on 64-bit.

internal struct CEKGData
{
}

internal struct CEKGChData
{
}

internal struct CEKGInfo
{
}

internal struct CEKGParamData
{
}

internal struct CEKGPonToff
{
}

internal partial class NativeModule
{
    internal static unsafe void* g_inputFiles;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    internal static extern unsafe void InfoUpdateParamData(CEKGInfo* info, byte* pParamData);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    internal static extern unsafe void InfoInitParamData(CEKGInfo* info, byte* pParamData);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ParamDataParseUpdate(CEKGParamData* paramData);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    internal static extern unsafe bool ParamDataParseNew(CEKGParamData* paramData);
}
