namespace RenriDex.Core.Security;

/// <summary>Content keys of an offline session, by key id; saved with the session.</summary>
public sealed record ContentKeyVault(IReadOnlyDictionary<string, string> Keys);
