/*
 * Keeps accounts in one JSON file. The whole file is loaded in the constructor and rewritten after
 * each new account. Name lookups ignore case, so "Bob" and "bob" are one account. Passwords are
 * stored only as a PasswordHasher salt and hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Dev-time account store: one JSON file you can inspect and edit by hand while testing.
/// Swap in a real backend later by implementing <see cref="IAccountStore"/>.
/// </summary>
public class JsonAccountStore : IAccountStore
{
    [Serializable]
    public class AccountRecord
    {
        public string Username;
        public string Salt;
        public string Hash;
        public string CreatedUtc;
    }

    [Serializable]
    private class AccountFile
    {
        public List<AccountRecord> Accounts = new List<AccountRecord>();
    }

    private readonly string _path;
    private AccountFile _data;

    public JsonAccountStore(string path)
    {
        _path = path;

        if (File.Exists(_path))
        {
            // If the file parses to null, an empty set is used instead of failing.
            _data = JsonUtility.FromJson<AccountFile>(File.ReadAllText(_path)) ?? new AccountFile();
            Debug.Log($"[AccountStore] Loaded {_data.Accounts.Count} account(s) from {_path}");
        }
        else
        {
            _data = new AccountFile();
            Debug.Log($"[AccountStore] No account file yet; will create {_path}");
        }
    }

    /// <summary>Every account on disk.</summary>
    public IReadOnlyList<AccountRecord> All => _data.Accounts;

    public bool CanCreate(string username, string password, out string error)
    {
        // AccountRules validates first, and the duplicate check runs only if it passes.
        if (!AccountRules.IsValidNewAccount(username, password, out error))
            return false;

        if (Find(username) != null)
        {
            error = "That name is already taken.";
            return false;
        }

        return true;
    }

    public bool TryCreate(string username, string password, out string error)
    {
        if (!CanCreate(username, password, out error))
            return false;

        // The record is added in memory and then saved. If Save throws, the new account stays in
        // memory but is not on disk.
        var (salt, hash) = PasswordHasher.Create(password);
        _data.Accounts.Add(new AccountRecord
        {
            Username = username,
            Salt = salt,
            Hash = hash,
            CreatedUtc = DateTime.UtcNow.ToString("o")
        });

        Save();
        return true;
    }

    public bool Verify(string username, string password)
    {
        var acct = Find(username);
        // An unknown name returns false without calling PasswordHasher.
        return acct != null && PasswordHasher.Verify(password, acct.Salt, acct.Hash);
    }

    /// <summary>
    /// Returns the stored spelling for a case-insensitive match, or null if none.
    /// </summary>
    public string GetCanonicalName(string username) => Find(username)?.Username;

    private AccountRecord Find(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;
        return _data.Accounts.Find(a =>
            string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
    }

    private void Save()
    {
        // Atomic replace: the server holds every account in this one file.
        ServerFiles.WriteAtomic(_path, JsonUtility.ToJson(_data, true));
    }
}
