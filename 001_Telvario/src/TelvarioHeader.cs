/*
 * One header as byte lengths plus native pointers to its name and value bytes.
 */
namespace Telvario
{
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct TelvarioHeader
{
    public nuint NameLen;
    public nuint ValueLen;
    public nint Name;
    public nint Value;
}
}
