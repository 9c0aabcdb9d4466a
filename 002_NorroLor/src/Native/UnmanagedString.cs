using System;
using System.Runtime.InteropServices;

namespace NorroLor.Native;

/// <summary>
/// Disposable owner of an HGlobal-allocated null-terminated ANSI string, freed
/// on Dispose, for marshalling call sites in the P/Invoke wrappers.
/// </summary>
public sealed class UnmanagedString : IDisposable
{
    public IntPtr Pointer { get; private set; }

    public UnmanagedString(string? value)
    {
        // A null value gives a zero pointer rather than an allocation.
        Pointer = value != null ? Marshal.StringToHGlobalAnsi(value) : IntPtr.Zero;
    }

    public void Dispose()
    {
        if (Pointer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(Pointer);
            // Zeroing the pointer makes a second Dispose do nothing instead of freeing the memory
            // twice.
            Pointer = IntPtr.Zero;
        }
    }

    /// <summary>
    /// After Dispose, this yields IntPtr.Zero.
    /// </summary>
    public static implicit operator IntPtr(UnmanagedString s) => s.Pointer;
}
