using System;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// A native, NUL-terminated ANSI string: its characters and their count.
    /// </summary>
    public unsafe struct NativeString
    {
        public sbyte* Chars;
        public int Length;
    }
}

/// <summary>
/// The native runtime calls that the string marshalling uses.
/// </summary>
internal static unsafe class NativeRuntime
{
    public static void* malloc(uint size)
    {
        return (void*)Marshal.AllocHGlobal((IntPtr)size);
    }

    /// <summary>
    /// Copies the NUL-terminated wide string source to destination, terminator included.
    /// </summary>
    public static ushort* wcscpy(ushort* destination, ushort* source)
    {
        ushort* d = destination;
        do
        {
            *d = *source++;
        } while (*d++ != 0);
        return destination;
    }

    /// <summary>
    /// Gives the native string its own copy of the NUL-terminated characters.
    /// </summary>
    public static void AssignString(std.NativeString* target, sbyte* chars)
    {
        int length = 0;
        while (chars[length] != 0)
            length++;
        sbyte* copy = (sbyte*)malloc((uint)(length + 1));
        for (int i = 0; i <= length; i++)
            copy[i] = chars[i];
        target->Chars = copy;
        target->Length = length;
    }
}
