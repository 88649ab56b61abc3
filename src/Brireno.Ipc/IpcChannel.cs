using System.Buffers.Binary;
using System.Text.Json;
using Brireno.Contracts;

namespace Brireno.Ipc;

/// <summary>
/// One end of the pipe: every message is the UTF-8 JSON of one contract record, preceded by its
/// length as a 4-byte little-endian integer. Both the client and the service frame messages here.
/// </summary>
public sealed class IpcChannel(Stream stream) : IAsyncDisposable
{
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public async Task SendAsync<T>(T message, CancellationToken cancellationToken)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        if (body.Length > IpcProtocol.MaximumMessageBytes)
        {
            throw new InvalidDataException($"A message of {body.Length} bytes exceeds the protocol limit.");
        }

        var frame = new byte[sizeof(int) + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, sizeof(int));
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await stream.WriteAsync(frame, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Reads the next message and its "type" field; null when the other end closed the pipe
    /// between messages.
    /// </summary>
    public async Task<(string? Type, JsonElement Message)?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var header = new byte[sizeof(int)];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
        if (read == 0)
        {
            return null;
        }

        if (read < header.Length)
        {
            throw new EndOfStreamException("The pipe closed inside a message header.");
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > IpcProtocol.MaximumMessageBytes)
        {
            throw new InvalidDataException($"A message of {length} bytes exceeds the protocol limit.");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        try
        {
            JsonElement message = JsonSerializer.Deserialize<JsonElement>(body);
            return (message.GetProperty("type").GetString(), message);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidDataException("The message is not a JSON object with a type.", exception);
        }
    }

    /// <summary>
    /// Reads a received message, or its payload, as the given contract record.
    /// </summary>
    public static T Read<T>(JsonElement message)
    {
        try
        {
            return message.Deserialize<T>() ?? throw new InvalidDataException($"The message holds no {typeof(T).Name}.");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException($"The message is not a valid {typeof(T).Name}.", exception);
        }
    }

    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
