/*
 * Runs at most one outgoing operation at a time and lets another task cancel it. RunAsync puts a
 * cancellation source linked to the session token into the field under the lock. When the
 * operation ends, it removes and disposes that source under the same lock. Cancel and IsBusy read
 * the field under that lock too, so Cancel can never reach a source that has already been
 * disposed. AbortAsync does not touch this state; it only tells the other end that an operation
 * ended.
 */
namespace GalleLio.Core;

/// <summary>
/// Uma operação de ida por vez e um cancelamento alcançável por outra tarefa.
///
/// O estado é acessado de threads diferentes e <c>Cancel</c> pode
/// cancelar a operação no meio da outra: tudo num único monitor, lendo o
/// campo uma vez. Duas operações em voo embaralhariam pacotes no mesmo fio;
/// a segunda é recusada enquanto a primeira não terminar.
/// </summary>
public sealed class OutgoingTransfers(CancellationToken session)
{
    private readonly object gate = new();
    private CancellationTokenSource? active;

    /// true enquanto uma operação está em voo. Lido sob o gate.
    public bool IsBusy
    {
        get { lock (gate) return active is not null; }
    }

    /// Usuário pediu para parar. Idempotente.
    /// Lê o campo UMA vez, sob o gate.
    public void Cancel()
    {
        lock (gate)
        {
            var current = active;
            if (current is null) return;
            current.Cancel();
        }
    }

    public async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        CancellationTokenSource current;
        lock (gate)
        {
            if (active is not null)
                throw new IOException("Há uma transferência em andamento. Aguarde ou cancele antes de copiar/enviar novamente.");
            // Because the source is linked, ending the session also cancels the running operation,
            // while Cancel stops only this operation and leaves the session running.
            current = CancellationTokenSource.CreateLinkedTokenSource(session);
            active = current;
        }
        try
        {
            await operation(current.Token);
        }
        finally
        {
            // This runs whether the operation finished, threw or was cancelled, so a failure never
            // leaves the instance busy for good.
            lock (gate)
            {
                active = null;
                current.Dispose();
            }
        }
    }

    /// Avisa a outra ponta do fim da operação, com limite de 2s. Se a sessão
    /// já foi cancelada, não envia nada.
    public static async Task AbortAsync(Wire wire, string kind, CancellationToken session)
    {
        if (session.IsCancellationRequested) return;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(session);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        await wire.SendAsync(new Packet(kind), timeout.Token);
    }

}
