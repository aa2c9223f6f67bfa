using LorroVel;

namespace Kit.Tests.Host;

[Collection(KitHostCollection.Name)]
public sealed class HostStartTests
{
    [Fact]
    public async Task Host_answers_module_status_over_the_command_pipe()
    {
        await using var kit = await KitHost.StartAsync(["sofa"]);
        var reply = await kit.SendAsync("modules.status");
        Assert.True(reply.Success);
        Assert.Contains(reply.Modules!, m => m.Id == "sofa" && m.State == "active");
        Assert.Contains(reply.Modules!, m => m.Id == "store" && m.State == "disabled");
    }
}
