using System.Collections.Generic;

namespace TorvaLin.Shared.Screen;

/// <summary>
/// Avisos en orden y de a uno: un único drenado los saca mientras haya alguno en la cola.
/// </summary>
/// <remarks>
/// Cada aviso se llama fuera del candado de la cola, así quien lo recibe puede encolar otros
/// sin bloquearse.
/// </remarks>
internal sealed class TransferEvents
{
	private readonly Queue<System.Action> _queue = new();

	// Si un aviso provoca otro drenado (por ejemplo, un envío nuevo que empieza dentro de
	// Finished), el de adentro solo encola y el de afuera sigue drenando hasta vaciar: todo
	// sale en orden.
	private bool _raising;

	public void Add(System.Action raise)
	{
		lock (_queue) _queue.Enqueue(raise);
	}

	/// <summary>Drena la cola. Las entradas que lleguen mientras tanto salen en este mismo recorrido.</summary>
	public void Raise()
	{
		lock (_queue)
		{
			// A nested or concurrent call returns at once, and its entries go out in the running
			// loop. That means this call can return before its own entries are delivered.
			if (_raising || _queue.Count == 0) return;
			_raising = true;
		}
		while (true)
		{
			System.Action raise;
			lock (_queue)
			{
				// The flag is cleared under the same lock as the empty check. An entry added
				// afterwards stays queued until the next Raise, so it is not lost.
				if (_queue.Count == 0) { _raising = false; return; }
				raise = _queue.Dequeue();
			}
			try { raise(); }
			catch (System.Exception e)
			{
				// El receptor de un aviso falló: el resto de la cola y el drenado no pueden
				// morir por eso.
				Diag.Note($"Archivos: un aviso falló en quien lo recibe ({e.GetType().Name})");
			}
		}
	}
}
