using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Telvario.Interop;

/// <summary>
/// Resolves the native engine <see cref="NativeMethods.Library"/> for this assembly's DllImports:
/// first beside the assembly, then wherever the runtime's own probing finds it.
/// </summary>
internal static class NativeLibraryLoader
{
    private static readonly object Gate = new();
    private static bool _registered;

    /// <summary>
    /// Installs the resolver once; later calls return at once. The runtime allows one resolver per
    /// assembly, so the flag keeps a second registration from throwing.
    /// </summary>
    internal static void EnsureRegistered()
    {
        lock (Gate)
        {
            if (_registered)
                return;
            NativeLibrary.SetDllImportResolver(typeof(NativeLibraryLoader).Assembly, Resolve);
            _registered = true;
        }
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName != NativeMethods.Library)
            return IntPtr.Zero;
        var folder = Path.GetDirectoryName(assembly.Location);
        if (!string.IsNullOrEmpty(folder))
        {
            var file = OperatingSystem.IsWindows() ? libraryName + ".dll"
                : OperatingSystem.IsMacOS() ? "lib" + libraryName + ".dylib"
                : "lib" + libraryName + ".so";
            if (NativeLibrary.TryLoad(Path.Combine(folder, file), out var beside))
                return beside;
        }
        // Zero hands the name back to the runtime's default probing.
        return NativeLibrary.TryLoad(libraryName, assembly, searchPath, out var found) ? found : IntPtr.Zero;
    }
}
