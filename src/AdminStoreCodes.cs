/// <summary>
/// Invite-code spelling: how a code typed by a person maps to the form stored in invite_codes.
/// </summary>
public partial class AdminStore
{
    /// <summary>
    /// The stored 8-character form of a code typed as it is shown ("ABCD-EFGH"), with or without
    /// the dash, in either case; null for blank input or anything that can't be a code.
    /// </summary>
    public static string Normalize(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        string s = code.Trim().ToUpperInvariant();
        if (s.Length == CodeLength + 1 && s[4] == '-') s = s.Remove(4, 1);
        if (s.Length != CodeLength) return null;
        foreach (char c in s)
            if (CodeAlphabet.IndexOf(c) < 0) return null;
        return s;
    }
}
