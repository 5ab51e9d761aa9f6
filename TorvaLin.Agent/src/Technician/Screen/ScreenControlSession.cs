using TorvaLin.Shared.Screen;

namespace TorvaLin.Agent.Technician.Screen;

/// <summary>Modificadores que el técnico tiene pulsados, como los espera el puesto.</summary>
[Flags]
public enum RemoteMods : byte { None = 0, Shift = 1, Ctrl = 2, Alt = 4 }

/// <summary>
/// El control del puesto sobre un <see cref="ScreenViewer"/>: ratón, teclado, texto y acciones.
/// Los movimientos se juntan (como mucho uno cada <see cref="MoveInterval"/> ms) y lo pulsado se
/// recuerda para soltarlo todo cuando el control deja de estar activo.
/// </summary>
public sealed class ScreenControlSession
{
    /// <summary>Separación mínima entre dos movimientos enviados, en ms.</summary>
    public const long MoveInterval = 16;
    /// <summary>Una acción repetida antes de este tiempo (ms) es el mismo clic: no se repite.</summary>
    private const long ActionInterval = 1000;
    private const ushort VkShift = 0x10, VkCtrl = 0x11, VkAlt = 0x12, VkInsert = 0x2D, VkV = 0x56;

    private readonly object _gate = new();
    private readonly ScreenViewer _viewer;
    private readonly HashSet<ushort> _keysDown = new();
    private readonly HashSet<byte> _buttonsDown = new();
    private bool _active;
    private (ushort X, ushort Y)? _pendingMove;
    private long _lastMoveAt = long.MinValue / 2;
    private long _lastActionAt = long.MinValue / 2;

    public ScreenControlSession(ScreenViewer viewer) => _viewer = viewer;

    /// <summary>Sin control activo no sale nada; al desactivarlo se suelta todo lo pulsado.</summary>
    public bool Active
    {
        get { lock (_gate) return _active; }
        set
        {
            lock (_gate)
            {
                if (_active == value) return;
                _active = value;
                if (value) return;
                _pendingMove = null;
                foreach (var b in _buttonsDown) _viewer.SendMouse(new MouseInput(MouseInput.Up, b, 0, 0, 0));
                _buttonsDown.Clear();
                _keysDown.Clear();
                _viewer.ReleaseAll();
            }
        }
    }

    public bool HasPendingMove { get { lock (_gate) return _pendingMove is not null; } }

    /// <summary>Un pegado: Ctrl+V o Mayús+Insert.</summary>
    public static bool IsPaste(ushort vk, RemoteMods mods) =>
        vk == VkV && (mods & (RemoteMods.Ctrl | RemoteMods.Alt)) == RemoteMods.Ctrl
        || vk == VkInsert && mods == RemoteMods.Shift;

    /// <summary>
    /// Una tecla imprimible viaja como el texto que escribe, salvo con Ctrl o Alt solos (Ctrl+C);
    /// Ctrl+Alt es AltGr y también escribe texto. Las demás teclas viajan siempre como tecla.
    /// </summary>
    public static bool TravelsAsKey(ushort vk, RemoteMods mods, bool printable)
    {
        if (!printable) return true;
        bool ctrl = (mods & RemoteMods.Ctrl) != 0, alt = (mods & RemoteMods.Alt) != 0;
        return ctrl ^ alt;
    }

    public void Move(ushort x, ushort y, long now)
    {
        lock (_gate)
        {
            if (!_active) return;
            _pendingMove = (x, y);
            if (now - _lastMoveAt >= MoveInterval) FlushMove(now);
        }
    }

    /// <summary>Manda el movimiento guardado si ya le toca.</summary>
    public void Flush(long now)
    {
        lock (_gate) if (_active && _pendingMove is not null && now - _lastMoveAt >= MoveInterval) FlushMove(now);
    }

    public void Button(bool down, byte button, ushort x, ushort y, RemoteMods mods)
    {
        lock (_gate)
        {
            if (!_active || button == 0) return;
            // El clic lleva su posición: el movimiento pendiente ya no hace falta.
            _pendingMove = null;
            SyncMods(mods);
            if (down) _buttonsDown.Add(button);
            else if (!_buttonsDown.Remove(button)) return;
            _viewer.SendMouse(new MouseInput(down ? MouseInput.Down : MouseInput.Up, button, x, y, 0));
        }
    }

    public void Wheel(bool horizontal, int delta, ushort x, ushort y, RemoteMods mods)
    {
        lock (_gate)
        {
            if (!_active || delta == 0) return;
            _pendingMove = null;
            SyncMods(mods);
            _viewer.SendMouse(new MouseInput(horizontal ? MouseInput.HWheel : MouseInput.Wheel, 0, x, y,
                (short)Math.Clamp(delta, short.MinValue, short.MaxValue)));
        }
    }

    public void KeyDown(ushort vk, ushort scan, bool extended, RemoteMods mods, bool printable)
    {
        lock (_gate)
        {
            // Lo que escribe texto llega después como texto.
            if (!_active || !TravelsAsKey(vk, mods, printable)) return;
            _keysDown.Add(vk);
            _viewer.SendKey(new KeyInput(true, extended, vk, scan));
        }
    }

    public void KeyUp(ushort vk, ushort scan, bool extended, RemoteMods mods)
    {
        lock (_gate)
        {
            // Solo se suelta lo que se pulsó allí.
            if (!_active || !_keysDown.Remove(vk)) return;
            _viewer.SendKey(new KeyInput(false, extended, vk, scan));
        }
    }

    public void Text(string text)
    {
        lock (_gate) if (_active && !string.IsNullOrEmpty(text)) _viewer.SendText(text);
    }

    /// <summary>Pulsa las teclas en orden y las suelta al revés.</summary>
    public void SendCombo((ushort Vk, ushort Scan, bool Extended)[] keys)
    {
        lock (_gate)
        {
            if (!_active || keys.Length == 0) return;
            foreach (var k in keys) _viewer.SendKey(new KeyInput(true, k.Extended, k.Vk, k.Scan));
            for (int i = keys.Length - 1; i >= 0; i--) _viewer.SendKey(new KeyInput(false, keys[i].Extended, keys[i].Vk, keys[i].Scan));
        }
    }

    /// <summary>Pide una acción al puesto; false si no se manda (sin control, repetida o no permitida).</summary>
    public bool Action(byte action, long now)
    {
        lock (_gate)
        {
            if (!_active || now - _lastActionAt < ActionInterval) return false;
            if (!_viewer.SendAction(action)) return false;
            _lastActionAt = now;
            return true;
        }
    }

    private void FlushMove(long now)
    {
        var (x, y) = _pendingMove!.Value;
        _pendingMove = null;
        _lastMoveAt = now;
        _viewer.SendMouse(new MouseInput(MouseInput.Move, 0, x, y, 0));
    }

    /// <summary>
    /// Un clic o una rueda con Ctrl, Alt o Mayús llega al puesto con ellos pulsados aunque su tecla
    /// no pasara por aquí (se pulsó con la ventana sin foco), y los que ya no están se sueltan.
    /// </summary>
    private void SyncMods(RemoteMods mods)
    {
        Sync(VkShift, 0xA0, 0xA1, 42, (mods & RemoteMods.Shift) != 0);
        Sync(VkCtrl, 0xA2, 0xA3, 29, (mods & RemoteMods.Ctrl) != 0);
        Sync(VkAlt, 0xA4, 0xA5, 56, (mods & RemoteMods.Alt) != 0);

        // Cada modificador llega como genérico, izquierdo o derecho: cuenta cualquiera de los tres.
        void Sync(ushort vk, ushort left, ushort right, ushort scan, bool held)
        {
            ushort[] forms = [vk, left, right];
            var down = forms.Where(_keysDown.Contains).ToList();
            if (held == down.Count > 0) return;
            if (held) { _keysDown.Add(vk); _viewer.SendKey(new KeyInput(true, false, vk, scan)); return; }
            foreach (var k in down) { _keysDown.Remove(k); _viewer.SendKey(new KeyInput(false, false, k, scan)); }
        }
    }
}
