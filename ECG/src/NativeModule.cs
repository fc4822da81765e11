internal partial class NativeModule
{
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    internal static extern unsafe void* malloc(uint size);
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    internal static extern unsafe void free(void* memory);
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity()]
    internal static extern unsafe void OperatorDelete(void* memory);
    /// <summary>
    /// Clears the 32-bit fields at offsets 16 and 20, frees and zeroes the block at offset 28 if
    /// there is one, resets the count at 24 to 0, and then passes the same pointer to DataRelease
    /// so the buffer at offset 8 is released too.
    /// </summary>
    internal unsafe static void ChDataRelease(CEKGChData* chData)
    {
        *(int *)((byte*)chData+16) = 0;
        *(int *)((byte*)chData+20) = 0;
        uint buffer;
        uint stored;
        stored = (uint)(*(int *)((byte*)chData+28));
        buffer = stored;
        // A zero pointer means nothing is held, so a second release call frees nothing at this
        // step.
        if (buffer != 0)
        {
            free((void*)buffer);
            *(int *)((byte*)chData+28) = 0;
        }
        *(int *)((byte*)chData+24) = 0;
        // The cast reads the start of the channel record as a CEKGData, so offsets 4, 8 and 12 are
        // the ones DataRelease clears.
        DataRelease((CEKGData*)chData);
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool ChDataAllocate(CEKGChData* chData, int nCount)
    {
        void* buffer;
        uint oldBuffer;
        if (nCount <= 0)
        {
            return false;
        }
        // The old block is freed and its slot zeroed before the new malloc, so a failed allocation
        // leaves offset 28 at 0 with count 0, not a pointer to freed memory.
        oldBuffer = (uint)(*(int *)((byte*)chData+28));
        if (oldBuffer != 0)
        {
            free((void*)oldBuffer);
            *(int *)((byte*)chData+28) = 0;
        }
        *(int *)((byte*)chData+24) = 0;
        // The byte size is nCount times 4, for example 100 elements give 400 bytes.
        buffer = malloc((uint)(nCount << 2));
        *(int *)((byte*)chData+28) = (int)buffer;
        // The count at 24 is written only on success, so after a failed malloc it stays 0 to match
        // the null pointer.
        if ((nint)buffer != 0)
        {
            *(int *)((byte*)chData+24) = nCount;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Frees the buffer at offset 8 and zeroes it, the field at 12 and the flag at 4 that
    /// DataSetRaw writes; with no buffer nothing changes, so the flag keeps its value.
    /// </summary>
    internal unsafe static void DataRelease(CEKGData* data)
    {
        uint buffer;
        int hasBuffer;
        buffer = (uint)(*(int *)((byte*)data+8));
        if (buffer == 0)
        {
            hasBuffer = 0;
        }
        else
        {
            hasBuffer = 1;
        }
        if ((byte)hasBuffer != 0)
        {
            free((void*)buffer);
            *(int *)((byte*)data+8) = 0;
            *(int *)((byte*)data+12) = 0;
            *(bool *)((byte*)data+4) = false;
        }
    }
    /// <summary>
    /// Chooses by bUpdate between updating the existing parameter data and initialising it.
    /// </summary>
    internal unsafe static void InfoSetParamData(CEKGInfo* info, byte* pParamData, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bUpdate)
    {
        if (bUpdate)
        {
            InfoUpdateParamData(info, pParamData);
        }
        else
        {
            InfoInitParamData(info, pParamData);
        }
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool ParamDataParse(CEKGParamData* paramData, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bUpdate)
    {
        if (bUpdate)
        {
            return ParamDataParseUpdate(paramData);
        }
        return ParamDataParseNew(paramData);
    }
    /// <summary>
    /// Builds a signed 16-bit value from byte 450 as the signed high byte and byte 451 as the low
    /// byte; the low byte is read as unsigned so its sign cannot leak. For example, bytes 0xFF and
    /// 0x38 give -1*256 + 56 = -200.
    /// </summary>
    internal unsafe static short ParamDataValue1(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+451) + *(sbyte *)((byte*)paramData+450) * 256));
    }
    internal unsafe static short ParamDataValue2(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+453) + *(sbyte *)((byte*)paramData+452) * 256));
    }
    internal unsafe static short ParamDataValue3(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+455) + *(sbyte *)((byte*)paramData+454) * 256));
    }
    internal unsafe static short ParamDataValue4(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+457) + *(sbyte *)((byte*)paramData+456) * 256));
    }
    internal unsafe static short ParamDataValue5(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+459) + *(sbyte *)((byte*)paramData+458) * 256));
    }
    internal unsafe static short ParamDataValue6(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+461) + *(sbyte *)((byte*)paramData+460) * 256));
    }
    /// <summary>
    /// This accessor reads bytes 464 and 465, so bytes 462 and 463 are read by none of these
    /// accessors.
    /// </summary>
    internal unsafe static short ParamDataValue7(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+465) + *(sbyte *)((byte*)paramData+464) * 256));
    }
    internal unsafe static short ParamDataValue8(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+467) + *(sbyte *)((byte*)paramData+466) * 256));
    }
    internal unsafe static short ParamDataValue9(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+469) + *(sbyte *)((byte*)paramData+468) * 256));
    }
    internal unsafe static short ParamDataValue10(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+471) + *(sbyte *)((byte*)paramData+470) * 256));
    }
    internal unsafe static short ParamDataValue11(CEKGParamData* paramData)
    {
        return unchecked((short)((byte)*(sbyte *)((byte*)paramData+473) + *(sbyte *)((byte*)paramData+472) * 256));
    }
    /// <summary>
    /// Goes through five 4-byte pointer slots at offsets 4 to 20, deletes each non-null array and
    /// zeroes its slot, so a later call skips the slots it already cleared.
    /// </summary>
    internal unsafe static void PonToffRelease(CEKGPonToff* ponToff)
    {
        int index;
        uint array;
        int previous;
        index = 0;
        do
        {
            array = (uint)(*(int *)(index * 4 + (byte*)ponToff+4));
            if (array != 0)
            {
                OperatorDelete((void*)array);
                *(int *)(index * 4 + (byte*)ponToff+4) = 0;
            }
            previous = index;
            index = previous + 1;
        } while (index < 5);
    }
    /// <summary>
    /// Returns slot nIndex as a short array, which is null once PonToffRelease has cleared it;
    /// nIndex must be from 0 to 4 to stay within the five slots.
    /// </summary>
    internal unsafe static short* PonToffGetArray(CEKGPonToff* ponToff, int nIndex)
    {
        return (short*)(*(int *)(nIndex * 4 + (byte*)ponToff+4));
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal unsafe static bool PonToffSetValue(CEKGPonToff* ponToff, int nIndex, short nPos, sbyte cHi, sbyte cLow)
    {
        short* array;
        byte result;
        array = (short*)(*(int *)(nIndex * 4 + (byte*)ponToff+4));
        if ((nint)array != 0 && nPos < *array)
        {
            *(short *)(nPos * 2 + (byte*)array) = unchecked((short)(cHi * 256 + (byte)cLow));
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result != 0;
    }
    internal unsafe static void DeleteIMGList()
    {
        if (g_inputFiles == null)
        {
            g_inputFiles = null;
        }
    }
    /// <summary>
    /// Returns the same pointer that DataRelease frees, so after a release it is null.
    /// </summary>
    internal unsafe static void* DataGetBuffer(CEKGData* data)
    {
        return (void*)(*(int *)((byte*)data+8));
    }
    /// <summary>
    /// DataRelease sets this flag back to false whenever it frees a buffer.
    /// </summary>
    internal unsafe static void DataSetRaw(CEKGData* data, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bRaw)
    {
        *(bool *)((byte*)data+4) = bRaw;
    }
}
