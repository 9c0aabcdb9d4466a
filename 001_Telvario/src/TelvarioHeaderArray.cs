/*
 * Packs name/value string pairs into one pinned UTF-8 blob plus a pinned array of TelvarioHeader
 * records pointing into it, so native code can read them through Address and Count. The
 * constructor encodes, copies and pins in that order. Address and Count stay usable until Dispose
 * unpins both arrays.
 */
namespace Telvario
{
using System;
using System.Runtime.InteropServices;
using System.Text;

sealed class TelvarioHeaderArray : IDisposable
{
    GCHandle bytesPinned;
    GCHandle recordsPinned;

    internal TelvarioHeaderArray((string Name, string Value)[] list)
    {
        // A null or empty list allocates nothing: Address and Count stay zero and Dispose frees
        // nothing.
        if (list == null || list.Length == 0)
        {
            return;
        }

        byte[][] bytes = new byte[checked(list.Length * 2)][];
        for (int i = 0; i < list.Length; i++)
        {
            bytes[i * 2] = Encoding.UTF8.GetBytes(list[i].Name);
            bytes[i * 2 + 1] = Encoding.UTF8.GetBytes(list[i].Value);
        }
        int total = 0;
        foreach (byte[] value in bytes)
        {
            // The checked sum keeps the blob within int range, so the later (int) casts of the
            // nuint lengths are exact.
            total = checked(total + value.Length);
        }
        byte[] blob = new byte[total];
        TelvarioHeader[] records = new TelvarioHeader[list.Length];
        int offset = 0;
        for (int i = 0; i < list.Length; i++)
        {
            Buffer.BlockCopy(bytes[i * 2], 0, blob, offset,
                bytes[i * 2].Length);
            records[i].NameLen = (nuint)bytes[i * 2].Length;
            offset += bytes[i * 2].Length;
            Buffer.BlockCopy(bytes[i * 2 + 1], 0, blob, offset,
                bytes[i * 2 + 1].Length);
            records[i].ValueLen = (nuint)bytes[i * 2 + 1].Length;
            offset += bytes[i * 2 + 1].Length;
        }
        bytesPinned = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            recordsPinned = GCHandle.Alloc(records, GCHandleType.Pinned);
        }
        catch
        {
            // Unpins the blob if pinning the records fails, so nothing stays pinned when the
            // exception is rethrown.
            bytesPinned.Free();
            throw;
        }
        // Pointers are filled only once the blob's address is fixed by pinning. For
        // ("A","bc"),("D","") the blob is "AbcD", giving Name start+0 and Value start+1, then Name
        // start+3 and a zero Value for the empty string.
        nint start = bytesPinned.AddrOfPinnedObject();
        offset = 0;
        for (int i = 0; i < records.Length; i++)
        {
            records[i].Name = records[i].NameLen == 0
                ? IntPtr.Zero
                : start + offset;
            offset += (int)records[i].NameLen;
            records[i].Value = records[i].ValueLen == 0
                ? IntPtr.Zero
                : start + offset;
            offset += (int)records[i].ValueLen;
        }
        Address = recordsPinned.AddrOfPinnedObject();
        Count = (nuint)records.Length;
    }

    internal nint Address { get; }
    internal nuint Count { get; }

    public void Dispose()
    {
        if (recordsPinned.IsAllocated)
        {
            recordsPinned.Free();
        }
        if (bytesPinned.IsAllocated)
        {
            bytesPinned.Free();
        }
    }
}
}
