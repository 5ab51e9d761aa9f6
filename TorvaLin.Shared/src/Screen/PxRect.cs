namespace TorvaLin.Shared.Screen;

// Un rectángulo en píxeles.
public readonly record struct PxRect(int X, int Y, int W, int H);
