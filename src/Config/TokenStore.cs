/*
 * Validates, stores, loads and removes the account token. Store encrypts it with the platform's
 * per-user data protection, writes it through a temporary file, then deletes any plain-text copy.
 * Load tries the environment variable first, then the encrypted file, then the plain file. Every
 * source passes through Validate, so a malformed value surfaces as a TokenException.
 */
using System.Security.Cryptography;
using System.Text;
using DalraRo.Core;

namespace DalraRo.Config;

internal sealed class TokenException : Exception
{
    public TokenException(string message) : base(message) { }
}

/// <summary>
/// Accepts DALRARO_TOKEN, tally-token.bin (DPAPI, user scope), else
/// tally-token.txt, else refuses. The entropy must stay as it is or
/// already-enrolled machines can't decrypt.
/// </summary>
internal static partial class TokenStore
{
    public const string EnvVar = "DALRARO_TOKEN";
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("tally.cat/bowl-token/v1");

    /// <summary>
    /// Accepts either tk_ followed by 16 to 128 letters, digits, underscores or hyphens, or exactly
    /// 64 lowercase hex characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^(tk_[A-Za-z0-9_\\-]{16,128}|[a-f0-9]{64})$")]
    private static partial System.Text.RegularExpressions.Regex Shape();

    public static string Validate(string token)
    {
        token = (token ?? "").Trim();
        if (!Shape().IsMatch(token))
            throw new TokenException("That doesn't look like a tally.cat token (expected 'tk_…').");
        return token;
    }

    /// <summary>
    /// Keeps at most 11 characters for logs; a 40-character token logs as its first 11 plus an
    /// ellipsis.
    /// </summary>
    public static string Prefix(string token) => token.Length <= 11 ? token : token[..11] + "…";

    public static void Store(string plaintext)
    {
        var clean = Validate(plaintext);
        Directory.CreateDirectory(Paths.CredDir);

        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(clean), Entropy, DataProtectionScope.CurrentUser);
        // Writing to a .tmp file and then moving it over the target means the old blob is replaced
        // in one step, not rewritten in place.
        var tmp = Paths.TokenBlob + ".tmp";
        File.WriteAllBytes(tmp, blob);
        File.Move(tmp, Paths.TokenBlob, overwrite: true);
        TryDelete(Paths.TokenPlain);
        Log.Info("token stored (" + Prefix(clean) + ")");
    }

    public static string Load()
    {
        var env = Environment.GetEnvironmentVariable(EnvVar)?.Trim();
        if (!string.IsNullOrEmpty(env)) return Validate(env);

        if (File.Exists(Paths.TokenBlob))
        {
            byte[] plain;
            // A blob that fails to decrypt becomes a TokenException asking to re-enroll. Load does
            // not fall through to the plain file in that case.
            try
            {
                plain = ProtectedData.Unprotect(File.ReadAllBytes(Paths.TokenBlob), Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException ex)
            {
                throw new TokenException("Stored token can't be decrypted on this account (" + ex.Message + "). Re-enroll.");
            }
            return Validate(Encoding.UTF8.GetString(plain));
        }

        if (File.Exists(Paths.TokenPlain))
            return Validate(File.ReadAllText(Paths.TokenPlain));

        throw new TokenException("This computer isn't enrolled yet. Paste your tally.cat token in Settings → Account.");
    }

    public static string? TryLoad(out string? error)
    {
        try { error = null; return Load(); }
        catch (TokenException ex) { error = ex.Message; return null; }
    }

    /// <summary>
    /// Only checks that a source exists; a malformed or undecryptable token still makes Load throw.
    /// </summary>
    public static bool HasToken =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvVar))
        || File.Exists(Paths.TokenBlob) || File.Exists(Paths.TokenPlain);

    public static void Remove()
    {
        TryDelete(Paths.TokenBlob);
        TryDelete(Paths.TokenPlain);
        Log.Info("token removed");
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }
}
