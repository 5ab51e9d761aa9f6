namespace TorvaLin.Shared.Screen;

/// <summary>
/// Cuánto se puede haber mandado sin recibir confirmación, en bytes. La ventana crece con cada
/// reconocimiento mientras la latencia se mantiene cerca de la mejor vista, hasta un techo; si la
/// latencia sube, retrocede un cuarto, como mucho una vez cada 200 ms, sin bajar de un mínimo.
/// </summary>
public sealed class TransferWindow
{
	private const double BackOffMs = 200;
	private const int MaxWindow = 524288;
	private readonly System.Func<long> _clock;

	// Por cada envío: los bytes mandados hasta ahí y el instante en que salió.
	private readonly System.Collections.Generic.Queue<(long Through, long Sent)> _marks = new();
	/// <summary>
	/// Starting high makes the first measured latency the best one.
	/// </summary>
	private long _best = int.MaxValue;   // la latencia más corta vista
	private long _lastShrink = long.MinValue;

	public TransferWindow(System.Func<long>? clock = null)
	{
		_clock = clock ?? (() => System.Environment.TickCount64);
	}

	public int Size { get; private set; } = TransferPlan.InitialWindow;
	public long Sent { get; private set; }
	public long Acked { get; private set; }
	public long InFlight => Sent - Acked;

	/// <summary>
	/// Si entra un chunk del tamaño dado sin pasar el tope. Con nada en vuelo, siempre, aunque el
	/// chunk sea más grande que el tope.
	/// </summary>
	public bool CanSend(int bytes) => InFlight == 0 || InFlight + bytes <= Size;

	public void OnSent(int bytes)
	{
		Sent += bytes;
		_marks.Enqueue((Sent, _clock()));
	}

	/// <summary>Un reconocimiento. Falso si cuenta algo que no se mandó.</summary>
	public bool OnAck(long received)
	{
		if (received < 0 || received > Sent) return false;
		if (received <= Acked) return true;       // repetido: no dice nada
		var advanced = received - Acked;
		Acked = received;

		// Los grupos cubiertos traen los instantes en que se mandaron: el más nuevo acota la espera.
		long waited = -1;
		while (_marks.Count > 0 && _marks.Peek().Through <= received) waited = _marks.Dequeue().Sent;
		// An ack that does not fully cover any send mark leaves the size unchanged.
		if (waited < 0) return true;

		var now = _clock();
		var latency = System.Math.Max(0, now - waited);
		if (latency < _best) _best = latency;

		// Each ack that stays within 200 ms of the best latency grows the window by the bytes it
		// confirms, capped at 512 KiB. Example: 65536 plus 16384 acked gives 81920.
		if (latency - _best <= BackOffMs) Size = (int)System.Math.Min(MaxWindow, Size + advanced);
		else if (_lastShrink == long.MinValue || now - _lastShrink >= BackOffMs)
		{
			// Un retroceso como mucho cada 200 ms: varios reconocimientos seguidos no achican de más.
			Size = System.Math.Max(65536, Size - Size / 4);
			_lastShrink = now;
		}
		return true;
	}

	/// <summary>Se descartan las marcas pendientes.</summary>
	public void Forget() => _marks.Clear();
}
