namespace TorvaLin.Shared;

/// <summary>Who a release note is for: the technician's app or the customer's.</summary>
public enum NewsAudience { Technician, Customer }

/// <summary>What a news item announces (feed codes "nuevo", "mejora", "arreglo").</summary>
public enum NewsKind { New, Improved, Fixed }
