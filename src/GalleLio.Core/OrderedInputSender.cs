/*
 * Sends packets through a single callback strictly one at a time, chaining each batch onto the
 * task of the batch before it.
 */
using System.Buffers.Binary;

namespace GalleLio.Core;

// O remetente de entrada preserva a ordem dos itens de um lote e a dos lotes.
public sealed class OrderedInputSender
{
    private Func<Packet, Task> send;
    private readonly object gate = new();
    private Task tail = Task.CompletedTask;

    public OrderedInputSender(Func<Packet, Task> send) => this.send = send;

    public Task Enqueue(params Packet[] packets)
    {
        lock (gate)
            // Lotes ficam em sequência: cada um espera o anterior e nunca se embaralham.
            return tail = RunAsync(tail, packets);
    }

    private async Task RunAsync(Task previous, Packet[] packets)
    {
        // A failed earlier batch does not stop this one. Its own caller still sees that failure.
        try { await previous; } catch { }
        foreach (var packet in packets) await send(packet);
    }
}

public sealed class DesktopInputException(string message) : IOException(message);
