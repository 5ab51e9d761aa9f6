namespace TorvaLin.Shared.Screen;

// Un monitor de la pantalla: `Index` es su posición en la lista; las coordenadas
// son las del escritorio.
//
// `Left` y `Top` pueden ser negativos: es un monitor puesto a la izquierda o
// encima del principal.
public sealed record ScreenMonitor(int Index, int Left, int Top, int Width, int Height, bool Primary);
