using System;
using System.Security.Cryptography;

// Stores, never the password, but a salted PBKDF2-SHA256 hash of it. Reading the
// account file back cannot yield anyone a login, and two accounts that chose the
// same password still differ on disk, because the salt is different for each.
public static class PasswordHasher
{
    // 16 bytes is the standard salt length; the hash is SHA-256 sized.
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    // OWASP's floor for PBKDF2-HMAC-SHA256.
    private const int Iterations = 100_000;

    public static (string salt, string hash) Create(string password)
    {
        var salt = new byte[SaltBytes];
        // Salt comes from a cryptographic random generator, so it is unpredictable and differs per
        // account.
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt)));
    }

    public static bool Verify(string password, string saltBase64, string hashBase64)
    {
        // Missing stored values fail verification rather than throwing further down.
        if (password == null || string.IsNullOrEmpty(saltBase64) || string.IsNullOrEmpty(hashBase64)) return false;

        // Text that is not valid Base64 makes FromBase64String throw a FormatException.
        var stored = Convert.FromBase64String(hashBase64);
        var computed = Hash(password, Convert.FromBase64String(saltBase64));
        return FixedTimeEquals(stored, computed);
    }

    private static byte[] Hash(string password, byte[] salt)
    {
        using var derive = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        return derive.GetBytes(HashBytes);
    }

    /// <summary>A byte comparison that takes the same time whichever bytes
    /// differ, so an Authenticate round-trip leaks nothing about how wrong a
    /// guess was.</summary>
    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        // Only a length mismatch returns early; the hash length is fixed, so this reveals nothing
        // about the password.
        if (a.Length != b.Length) return false;
        var difference = 0;
        // XOR differences are OR-ed together across every byte with no early exit, so timing does
        // not depend on where a mismatch sits.
        for (var i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
        return difference == 0;
    }
}
