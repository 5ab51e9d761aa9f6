namespace TorvaLin.Shared.UsbIp;

/// Bounded FIFO of recently submitted URBs that are still awaiting a reply,
/// keyed by their usbip sequence number → "was IN". Completions reference
/// the original request only through that sequence number, so matching seq
/// to seq keeps each SUBMIT's own direction — required for isochronous
/// pipelining, where a UVC device queues several IN URBs at once whose
/// completions do not come back in order.
sealed class RecentUrbs(int capacity = 1024) {
  readonly object _gate = new();
  readonly Dictionary<uint, bool> _map = new();
  readonly Queue<uint> _order = new();

  public void Add(uint seq, bool input) {
    lock (_gate) {
      // A repeated seq keeps its first direction and is not queued twice, so each pending entry is
      // queued only once; completed seqs are dropped from the queue before anything is evicted.
      if (!_map.TryAdd(seq, input)) return; // duplicate seq — ignore
      _order.Enqueue(seq);
      if (_order.Count > capacity) {
        int n = _order.Count;
        for (int i = 0; i < n; i++) {
          uint s = _order.Dequeue();
          if (_map.ContainsKey(s)) _order.Enqueue(s);
        }
      }
      while (_order.Count > capacity) _map.Remove(_order.Dequeue());
    }
  }

  /// Removes and returns the direction for <paramref name="seq"/>. An
  /// unknown seq (evicted or a protocol violation) returns false.
  public bool TryRemove(uint seq, out bool input) {
    // Each reply consumes its entry; a second reply for the same seq finds nothing.
    lock (_gate) return _map.Remove(seq, out input);
  }

  public int Count {
    get {
      lock (_gate) return _map.Count;
    }
  }
}
