/*
 * Splits a typed console line into tokens and checks a command's access level against the caller.
 * It also derives skill ids from string identifiers and vets them. SkillIds.FromIdentifier builds
 * on GameHash.Of. SkillIds.Problem catches ids it may produce that fall in the reserved range or
 * are already taken.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Obladex.Pure
{
    // Console input split and judged without the game, so it can be tested on its own.
    public static class CommandLine
    {
        // The request as one line, split the way you would type it at the console: whitespace
        // separates, and a quoted part is one token whatever it contains. A backslash escapes
        // a quote or another backslash.
        public static string[] Split(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return tokens.ToArray();
            }
            var token = new StringBuilder();
            bool quoted = false;
            bool inToken = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The escape works inside and outside quotes. A backslash before any other
                // character, or at the end, is kept as a plain character. Example: say "hi there"
                // x\"y gives say, hi there and x"y.
                if (c == '\\' && i + 1 < text.Length && (text[i + 1] == '"' || text[i + 1] == '\\'))
                {
                    token.Append(text[++i]);
                    inToken = true;
                }
                else if (c == '"')
                {
                    // Quote marks toggle quoting and are dropped, but they start a token. So ""
                    // yields one empty token, and an unclosed quote runs to the end of the line.
                    quoted = !quoted;
                    inToken = true;
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    // Only a started token is emitted, so runs of whitespace produce no empty
                    // tokens.
                    if (inToken)
                    {
                        tokens.Add(token.ToString());
                        token.Length = 0;
                        inToken = false;
                    }
                }
                else
                {
                    token.Append(c);
                    inToken = true;
                }
            }
            if (inToken)
            {
                tokens.Add(token.ToString());
            }
            return tokens.ToArray();
        }
    }

    // An Anyone command runs for every player, an AdminOnly command only for an admin.
    public static class CommandRules
    {
        public static bool Allowed(CommandAccess access, bool isAdmin)
        {
            // An admin passes either access level, while a non-admin passes only Anyone.
            return access == CommandAccess.Anyone || isAdmin;
        }
    }

    // Stable skill ids derived from their identifiers, above the game's own range (0-999).
    public static class SkillIds
    {
        // The absolute value of the game's string hash of the identifier, with int.MinValue
        // mapped to int.MaxValue. The identifier is case-sensitive.
        public static int FromIdentifier(string identifier)
        {
            if (string.IsNullOrEmpty(identifier))
            {
                throw new ArgumentException("A skill identifier is required");
            }
            int hash = GameHash.Of(identifier);
            // Math.Abs throws OverflowException on int.MinValue, whose magnitude has no int form,
            // hence the explicit mapping. The result can still be 999 or less, which Problem
            // rejects.
            return hash == int.MinValue ? int.MaxValue : Math.Abs(hash);
        }

        // Why an id cannot be used, or null when it is free: ids up to 999 are the game's,
        // then the game's own skills, then ids another skill already holds in the taken map.
        public static string Problem(int id, System.Collections.Generic.ICollection<int> vanillaIds,
            System.Collections.Generic.IDictionary<int, string> taken)
        {
            // The first reason that applies is returned, and negative ids fall into this first
            // check as well.
            if (id <= 999)
            {
                return "id " + id + " is in the game's own range (0 to 999)";
            }
            if (vanillaIds != null && vanillaIds.Contains(id))
            {
                return "id " + id + " is a game skill";
            }
            string name;
            if (taken != null && taken.TryGetValue(id, out name))
            {
                return "id " + id + " is already used by " + name;
            }
            return null;
        }
    }

    // The game's stable string hash, kept whole, wrapping as signed int arithmetic overflows.
    public static class GameHash
    {
        public static int Of(string s)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }
            int h1 = 5381;
            int h2 = h1;
            // Even-indexed characters feed h1 and odd-indexed ones feed h2, two per pass: for
            // "abc", h1 takes a and c and h2 takes b. A '\0' ends the input early, so characters
            // after it never count.
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0')
                {
                    break;
                }
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            // The combined value can be any int, including negative numbers and int.MinValue.
            return h1 + (h2 * 1566083941);
        }
    }
}
