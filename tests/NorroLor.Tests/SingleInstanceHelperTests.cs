using NorroLor.Helpers;
using Xunit;

namespace NorroLor.Tests;

public class SingleInstanceHelperTests
{
    [Fact]
    public async Task A_second_instance_hands_its_arguments_to_the_first()
    {
        SingleInstanceHelper.PipeName = "NorroLor_Test_" + Guid.NewGuid().ToString("N")[..8];
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnArgs(string[] args) => received.TrySetResult(args);
        SingleInstanceHelper.ArgsReceived += OnArgs;
        SingleInstanceHelper.StartPipeListener();
        try
        {
            string[] sent = ["norrolor://provision?token=abc", "tel:+49 30 123"];
            await Task.Run(() => SingleInstanceHelper.ActivateExistingInstance(sent));

            var args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(sent, args);
        }
        finally
        {
            SingleInstanceHelper.ArgsReceived -= OnArgs;
            SingleInstanceHelper.StopPipeListener();
        }
    }
}
