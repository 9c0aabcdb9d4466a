/*
 * Checks the Telvario binding's own rules: every record's measured size against the size the
 * layout table gives for the running process, and how native statuses become exceptions. Check
 * turns a failed status into a TelvarioException whose message joins the call name, the status and
 * the engine's detail text, while Call retries Busy and ClockBehind but gives up on Busy after
 * roughly half a second.
 */
using System.Runtime.InteropServices;
using Telvario;
using Xunit;

namespace NorroLor.Tests;

/// <summary>
/// The binding's own rules: record layouts and how a status becomes an exception.
/// </summary>
public class TelvarioRulesTests
{
    [Fact]
    public void EveryRecordHasTheSizeOfTheLayoutTable()
    {
        var layouts = Telvario.Telvario.RecordLayouts();
        // Size64Bit is 64-bit; SizeX86 is i386; Size32Bit is 32-bit with 8-aligned 64-bit integers.
        Func<(string Name, int Size, int Size64Bit, int SizeX86, int Size32Bit), int> expected = IntPtr.Size == 8 ? l => l.Size64Bit
            : RuntimeInformation.ProcessArchitecture == Architecture.X86 ? l => l.SizeX86 : l => l.Size32Bit;

        // Collecting every mismatch as text lets one failing run name all records whose size is
        // wrong.
        Assert.Empty(layouts.Where(l => l.Size != expected(l)).Select(l => $"{l.Name} {l.Size} != {expected(l)}"));
    }

    [Fact]
    public void CheckNamesTheFailedCallItsStatusAndTheEngineDetail()
    {
        // Destroying a stack handle with no stack behind it returns a real InvalidHandle status,
        // together with detail text from the engine.
        var status = NativeMethods.telvario_stack_destroy(987654);

        var error = Assert.Throws<TelvarioException>(() => TelvarioErrors.Check(status, "StackDestroy"));

        Assert.Equal(TelvarioStatus.InvalidHandle, error.Status);
        Assert.False(error.Busy);
        Assert.Equal("StackDestroy: invalid_handle: no stack 987654", error.Message);
        // A successful status does not throw, and Check hands it back.
        Assert.Equal(TelvarioStatus.Ok, TelvarioErrors.Check(TelvarioStatus.Ok, "unused"));
    }

    [Theory]
    [InlineData(new[] { TelvarioStatus.Busy, TelvarioStatus.ClockBehind, TelvarioStatus.Ok }, null, 3)]
    [InlineData(new[] { TelvarioStatus.InvalidState, TelvarioStatus.Ok }, TelvarioStatus.InvalidState, 1)]
    public void CallRetriesOnlyBusyAndClockBehind(TelvarioStatus[] answers, TelvarioStatus? thrown, int calls)
    {
        var made = 0;
        // Each call consumes the next answer in order, so the value of made is the number of calls
        // Call made; Record.Exception catches the throw rather than failing the test.
        var error = Record.Exception(() => TelvarioErrors.Call(() => answers[made++], "Retry"));

        // When nothing is thrown, error is null, so the Status compared is null as well.
        Assert.Equal(thrown, (error as TelvarioException)?.Status);
        Assert.Equal(calls, made);
    }

    [Fact]
    public void CallGivesUpOnBusyAfterHalfASecond()
    {
        var started = Environment.TickCount64;

        var error = Assert.Throws<TelvarioException>(() => TelvarioErrors.Call(() => TelvarioStatus.Busy, "Busy"));

        Assert.True(error.Busy);
        Assert.InRange(Environment.TickCount64 - started, 500, 5000);
    }
}
