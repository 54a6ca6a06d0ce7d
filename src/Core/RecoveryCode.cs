using System.Text;

namespace NorneVik.Core;

/// <summary>
/// The code that recovers an account, as typed and as shown.
/// </summary>
public static class RecoveryCode
{
    /// <summary>
    /// IsComplete compares the normalised length with this; Grouped shows it as four groups of
    /// four.
    /// </summary>
    public const int Length = 16;

    /// <summary>
    /// The code without spaces and dashes, in capitals, with O read as 0 and
    /// I and L read as 1; anything that is not a letter or digit is dropped.
    /// </summary>
    public static string Normalized(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw.ToUpperInvariant())
        {
            switch (ch)
            {
                case ' ' or '-':
                    continue;
                case 'O':
                    sb.Append('0');
                    continue;
                case 'I' or 'L':
                    sb.Append('1');
                    continue;
            }

            // IsLetterOrDigit is Unicode-wide, so non-Latin letters and digits are kept and count
            // toward Length.
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The code as shown: groups of four, joined by dashes.
    /// </summary>
    public static string Grouped(string raw)
    {
        // A short or overlong code is still grouped: nine characters give "ABCD-EFGH-J"; empty
        // input gives an empty string.
        var n = Normalized(raw);
        var groups = new List<string>();
        for (var i = 0; i < n.Length; i += 4)
            groups.Add(n.Substring(i, Math.Min(4, n.Length - i)));
        return string.Join("-", groups);
    }

    public static bool IsComplete(string raw) => Normalized(raw).Length == Length;
}
