using System.Collections.Concurrent;
using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Technician.Screen;

// Cola del que manda: las entradas del operador y las acciones van antes que
// lo demás, y cuando no queda nada se toma lo que tenga el transporte.
internal sealed class ScreenOutQueue
{
    private const byte ActionRequest = 137;

    private TransferLink? tx;   // lo que el transporte tenga que mandar, cuando no hay nada más
    private readonly ConcurrentQueue<ValueTuple<byte, byte[]>> _urgent;   // entradas y acciones: van delante
    private readonly ConcurrentQueue<ValueTuple<byte, byte[]>> _normal;   // todo lo demás

    private readonly SemaphoreSlim _signal;   // despierta al que manda cuando hay algo

    public ScreenOutQueue(TransferLink? transfer = null)
    {
        tx = transfer;
        _urgent = new();
        _normal = new();
        _signal = new(0);
    }

    public void Add(byte type, byte[] payload)
    {
        // Input and action requests go to the urgent queue and overtake everything already waiting
        // in the normal one.
        var q = TorvaLin.Shared.Screen.ScreenWire.IsInput(type) || type == ActionRequest ? _urgent : _normal;
        q.Enqueue(new(type, payload));
        Wake();
    }

    // Despierta al que manda, sin acumular avisos.
    public void Wake()
    {
        // The count stays at most 1, so many adds cause one wake-up. TakeAsync then drains in a
        // loop.
        if (_signal.CurrentCount == 0)
            _signal.Release();
    }

    // Primero lo urgente, luego lo normal y por último lo del transporte.
    public bool TryTake(out ValueTuple<byte, byte[]> next)
    {
        if (_urgent.TryDequeue(out next) || _normal.TryDequeue(out next)) return true;
        TransferFrame def = default;
        // Control frames from the transfer link go before bulk frames, and both only go once both
        // queues are empty.
        if (tx is not null && (tx.TryTakeControl(out def) || tx.TryTakeBulk(out def)))
        {
            next = new(def.Type, def.Payload);
            return true;
        }
        return false;
    }

    // Espera a que haya algo; si pasa el tiempo de espera sin aviso, devuelve
    // lo que haya o nada.
    public async ValueTask<ValueTuple<byte, byte[]>?> TakeAsync(TimeSpan idle, CancellationToken ct)
    {
        while (true)
        {
            if (TryTake(out var fresh)) return fresh;
            if (!await _signal.WaitAsync(idle, ct).ConfigureAwait(false))
            {
                // After a timeout, one last check catches items added without a signal. Null means
                // the caller should send a keep-alive.
                return TryTake(out fresh) ? fresh : null;
            }
        }
    }
}
