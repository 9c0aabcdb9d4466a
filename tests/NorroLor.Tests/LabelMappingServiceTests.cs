/*
 * Checks that IVR, queue and DID labels set on one LabelMappingService are read back by a new
 * instance, that removed labels stay gone, and that the three maps stay separate. The test removes
 * its own keys at the end so no labels remain in storage afterwards.
 */
using NorroLor.Services;
using Xunit;

namespace NorroLor.Tests;

[Collection("AppData")]
public class LabelMappingServiceTests
{
    [Fact]
    public void Label_maps_survive_a_reload()
    {
        var labels = new LabelMappingService(new LogService());
        labels.SetIVRLabel("t-ivr-7", "Main menu");
        labels.SetQueueLabel("t-q-200", "Reception");
        labels.SetDIDLabel("t-did-4930", "Berlin line");
        labels.SetDIDLabel("t-did-gone", "Old line");
        labels.RemoveDIDLabel("t-did-gone");

        var reloaded = new LabelMappingService(new LogService());

        Assert.Equal("Main menu", reloaded.GetIVRLabel("t-ivr-7"));
        Assert.Equal("Reception", reloaded.GetQueueLabel("t-q-200"));
        Assert.Equal("Berlin line", reloaded.GetDIDLabel("t-did-4930"));
        Assert.Null(reloaded.GetDIDLabel("t-did-gone"));
        // A queue key is not visible as an IVR label, since each kind has its own map.
        Assert.Null(reloaded.GetIVRLabel("t-q-200"));

        reloaded.RemoveIVRLabel("t-ivr-7");
        reloaded.RemoveQueueLabel("t-q-200");
        reloaded.RemoveDIDLabel("t-did-4930");
    }
}
