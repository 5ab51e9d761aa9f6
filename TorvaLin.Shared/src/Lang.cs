namespace TorvaLin.Shared;

/// <summary>Idiomas del producto: español (por defecto) e inglés.</summary>
public enum Lang { Es, En }
