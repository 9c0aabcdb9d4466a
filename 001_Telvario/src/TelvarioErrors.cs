using System.Runtime.InteropServices;
using Telvario.Interop;

namespace Telvario;

internal static class TelvarioErrors
{
    /// <summary>
    /// The stable symbolic name of a status code.
    /// </summary>
    internal static string StatusName(TelvarioStatus status)
    {
        // Every native call goes through this registration first.
        NativeLibraryLoader.EnsureRegistered();
        // Non-owning; valid for process lifetime, so no destroy call.
        return Marshal.PtrToStringUTF8(NativeMethods.telvario_status_name((int)status)) ?? status.ToString();
    }

    /// <summary>
    /// Reads the calling thread's last-error detail, growing the buffer once if the
    /// message is longer than the initial allocation.
    /// </summary>
    private static string LastErrorMessage()
    {
        NativeLibraryLoader.EnsureRegistered();
        // Most messages fit in 256 bytes; longer ones cost exactly one retry.
        nuint capacity = 256;
        var buffer = new sbyte[capacity];
        var status = NativeMethods.telvario_last_error_message(buffer, capacity, out var needed);
        if (status == TelvarioStatus.BufferTooSmall)
        {
            // `needed` includes the terminator, so one allocation of exactly that size fits.
            capacity = needed;
            buffer = new sbyte[capacity];
            status = NativeMethods.telvario_last_error_message(buffer, capacity, out needed);
        }
        // needed of zero means no message, which also keeps length below from going negative.
        if (status != TelvarioStatus.Ok || needed == 0)
            return string.Empty;
        // Drop the terminating NUL before decoding.
        int length = (int)needed - 1;
        var bytes = new byte[length];
        // sbyte and byte share layout, so a block copy reinterprets the bytes without conversion.
        System.Buffer.BlockCopy(buffer, 0, bytes, 0, length);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Throws <see cref="TelvarioException"/> unless <paramref name="status"/> is
    /// <see cref="TelvarioStatus.Ok"/>. The exception's <see cref="TelvarioException.Status"/>
    /// carries the stable code.
    /// </summary>
    internal static TelvarioStatus Check(TelvarioStatus status, string where)
    {
        if (status != TelvarioStatus.Ok)
        {
            // The name is fetched before the detail; both describe the failed call only if nothing
            // else on this thread touched the library in between.
            string name = StatusName(status);
            string detail = LastErrorMessage();
            string desc = string.IsNullOrEmpty(detail) ? $"{where}: {name}" : $"{where}: {name}: {detail}";
            throw new TelvarioException(status, desc);
        }
        return status;
    }

    /// <summary>
    /// Llama al punto de entrada y comprueba el código de estado.
    /// </summary>
    /// <remarks>
    /// Vuelve a intentarlo durante medio segundo mientras devuelva <see cref="TelvarioStatus.Busy"/> o
    /// <see cref="TelvarioStatus.ClockBehind"/>.
    /// </remarks>
    internal static void Call(System.Func<TelvarioStatus> entryPoint, string where)
    {
        // TickCount64 is monotonic and won't wrap, so the 500 ms deadline holds across clock
        // changes.
        var until = System.Environment.TickCount64 + 500;
        var status = entryPoint();
        // A retryable status still present at the deadline is not swallowed; Check throws it like
        // any other failure.
        for (; System.Environment.TickCount64 < until && status is TelvarioStatus.Busy or TelvarioStatus.ClockBehind; status = entryPoint())
            System.Threading.Thread.Sleep(1);
        Check(status, where);
    }
}
