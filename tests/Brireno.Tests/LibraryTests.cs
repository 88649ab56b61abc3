/*
 * Checks shared library pieces without a pipe: contract records write camelCase JSON names and
 * read back equal, the desktop and service storage roots differ yet both end in a Brireno folder,
 * and BackendOptions binds from configuration.
 */
using System.Text.Json;
using Brireno.BackendClient;
using Brireno.Contracts;
using Brireno.Storage;
using Microsoft.Extensions.Configuration;

namespace Brireno.Tests;

public class LibraryTests
{
    [Fact]
    public void ContractsWriteAndReadTheirJsonNames()
    {
        var request = new IpcRequest("request", Guid.NewGuid(), Guid.NewGuid(), "token", "agent.getStatus", null,
            DateTimeOffset.UtcNow);
        var ack = new HelloAck("helloAck", 1, "1.0", "ready", "hash", "token", DateTimeOffset.UtcNow, "nonce");

        JsonElement requestJson = JsonSerializer.SerializeToElement(request);
        JsonElement ackJson = JsonSerializer.SerializeToElement(ack);

        Assert.Equal(request.RequestId, requestJson.GetProperty("requestId").GetGuid());
        Assert.Equal("agent.getStatus", requestJson.GetProperty("method").GetString());
        Assert.Equal("nonce", ackJson.GetProperty("nonce").GetString());
        Assert.Equal("token", ackJson.GetProperty("sessionToken").GetString());
        // Records compare by value, so equality after the round trip means every field survived,
        // including the null payload and the timestamp.
        Assert.Equal(request, requestJson.Deserialize<IpcRequest>());
        Assert.Equal(ack, ackJson.Deserialize<HelloAck>());
    }

    [Fact]
    public void StoragePathsAreTwoFoldersNamedBrireno()
    {
        Assert.Equal("Brireno", Path.GetFileName(StoragePaths.DesktopRoot));
        Assert.Equal("Brireno", Path.GetFileName(StoragePaths.ServiceRoot));
        // The last folder name is the same, so the roots must differ further up the path.
        Assert.NotEqual(StoragePaths.DesktopRoot, StoragePaths.ServiceRoot);
    }

    [Fact]
    public void BackendOptionsBindFromTheBackendSection()
    {
        IConfiguration configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Backend:ApiBaseUri"] = "https://api.example.test/",
                ["Backend:WebSocketBaseUri"] = "wss://ws.example.test/",
            })
            .Build();

        // The keys sit under "Backend:", so this binds only when SectionName names that section.
        var options = configuration.GetSection(BackendOptions.SectionName).Get<BackendOptions>()!;

        Assert.Equal(new Uri("https://api.example.test/"), options.ApiBaseUri);
        Assert.Equal(new Uri("wss://ws.example.test/"), options.WebSocketBaseUri);
    }
}
