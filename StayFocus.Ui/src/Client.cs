/*
 * Sends one request to the local Stay Focus service over a named pipe and returns its reply. The
 * request is written as one JSON line and the reply read back as one JSON line. Timeouts, pipe
 * errors and refused access come back as a failed PipeReply rather than an exception.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StayFocus.Ui;

internal static class Client
{
    public static async Task<PipeReply> CallAsync(PipeRequest request, int seconds = 30)
    {
        // The overall timeout spans connecting, writing and reading, while the connect alone gives
        // up after 3000 ms.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var pipe = new NamedPipeClientStream(".", Protocol.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);

        try
        {
            await pipe.ConnectAsync(3000, timeout.Token);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, Protocol.Json).AsMemory(), timeout.Token);

            var line = await new StreamReader(pipe).ReadLineAsync(timeout.Token);
            // A null line means the service closed the pipe without replying.
            return line is null ? new PipeReply(false, "No answer from the Stay Focus service.")
                                : JsonSerializer.Deserialize<PipeReply>(line, Protocol.Json)
                                  ?? new PipeReply(false, "No answer from the Stay Focus service.");
        }
        catch (Exception e) when (e is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            return new PipeReply(false, "The Stay Focus service is not running. Restart the PC, or install Stay Focus again.");
        }
    }
}
