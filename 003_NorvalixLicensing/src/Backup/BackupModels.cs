namespace Norvalix.Licensing.Backup;

/// <summary>Basit şifre ile korunan veri çözme anahtarı.</summary>
public sealed record PasswordWrap(string Salt, int Iterations, string Nonce, string Data);

/// <summary>Makineye özel public key ile zarflanmış veri çözme anahtarı.</summary>
public sealed record KeyWrap(string EphemeralPublicKey, string Nonce, string Data);
