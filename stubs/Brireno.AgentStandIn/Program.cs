// Starts the agent stand-in (see AgentStandIn.cs) and turns each line typed on standard input into
// a state change. Ctrl+C stops it.
using Brireno.Contracts;
using Brireno.Stubs;

var agent = new AgentStandIn();
Task serving = agent.RunAsync(CancellationToken.None);
Console.WriteLine($"Agent stand-in serving {IpcProtocol.PipeName}. Type healthy, unhealthy or a device state.");
while (Console.ReadLine() is { } line)
{
    if (line.Trim() is { Length: > 0 } word)
    {
        await agent.SetStateAsync(word);
        Console.WriteLine($"State: {word}");
    }
}

await serving;
