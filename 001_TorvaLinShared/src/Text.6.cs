using System.Diagnostics.CodeAnalysis;

namespace TorvaLin.Shared;

public static partial class Text
{
    /// <summary>
    /// Built once when the type is first used; each key maps to its Spanish and English texts.
    /// </summary>
    private static readonly Dictionary<string, (string Es, string En)> Catalog = Build();
    private static Lang _current = Lang.Es;
}
