using System.Text;
using System.Text.RegularExpressions;

namespace SQLBulwark.Core.Rules {
    /// <summary>
    /// Decides whether a rule's SQL only looks at the server.
    /// 
    /// Comments and quoted strings are blanked out before the word list is checked, so a
    /// comment or string that mentions a forbidden word does not refuse the query.
    /// 
    /// This is a word check over what is left, not a SQL parser.
    /// </summary>
    public static class ReadOnlyGuard {
        // Whole words only, so a name that merely contains one of these words is not refused.
        private static readonly Regex Forbidden = new(
            @"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|GRANT|REVOKE|DENY"
          + @"|SHUTDOWN|RECONFIGURE|BACKUP|RESTORE|KILL|DBCC|WAITFOR|OPENROWSET|OPENDATASOURCE"
          + @"|OPENQUERY|BULK|INTO)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Every EXEC must name one of the allowed procedures.
        private static readonly Regex Exec = new(
            @"\bEXEC(UTE)?\b\s*(?<name>[\w\.\[\]]*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Registry reads only.
        private static readonly string[] AllowedProcedures = {
            "master.sys.xp_instance_regread",
            "xp_instance_regread",
            "sys.xp_instance_regread"
        };

        public static bool IsReadOnly(string sql) {
            if (string.IsNullOrWhiteSpace(sql)) return false;
            // Strip first, or a comment such as -- no DELETE here would refuse the query.
            var code = StripNonCode(sql);
            // INTO is listed so SELECT ... INTO, which creates a table, is refused too.
            if (Forbidden.IsMatch(code)) return false;
            foreach (Match m in Exec.Matches(code)) {
                // An EXEC with no plain name, such as EXEC (@sql), leaves an empty name and is
                // refused; so does a bracketed [sys].[xp_instance_regread].
                var name = m.Groups["name"].Value;
                var allowed = false;
                foreach (var a in AllowedProcedures) {
                    if (name.Equals(a, StringComparison.OrdinalIgnoreCase)) { allowed = true; break; }
                }
                if (!allowed) return false;
            }
            return true;
        }

        internal static string StripNonCode(string sql) {
            var stripped = new StringBuilder(sql.Length);
            var i = 0;
            while (i < sql.Length) {
                var ch = sql[i];
                var next = i + 1 < sql.Length ? sql[i + 1] : '\0';

                if (ch == '-' && next == '-') {
                    while (i < sql.Length && sql[i] != '\n' && sql[i] != '\r') i++;
                    stripped.Append(' ');
                    continue;
                }
                if (ch == '/' && next == '*') {
                    var depth = 1;
                    i += 2;
                    while (i < sql.Length && depth > 0) {
                        if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { depth++; i += 2; continue; }
                        if (sql[i] == '*' && i + 1 < sql.Length && sql[i + 1] == '/') { depth--; i += 2; continue; }
                        i++;
                    }
                    stripped.Append(' ');
                    continue;
                }
                if (ch == '\'' || ch == '"') {
                    i++;
                    while (i < sql.Length) {
                        if (sql[i] == ch) {
                            // A doubled quote is an escaped quote and stays inside the literal.
                            if (i + 1 < sql.Length && sql[i + 1] == ch) { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                    // An empty pair stands where the literal was.
                    stripped.Append(ch).Append(ch);
                    continue;
                }
                if (ch == '[') {
                    stripped.Append('[');
                    i++;
                    while (i < sql.Length) {
                        if (sql[i] == ']') {
                            if (i + 1 < sql.Length && sql[i + 1] == ']') { stripped.Append("_"); i += 2; continue; }
                            break;
                        }
                        // Letters and digits survive, so [Delete] still refuses; everything else
                        // becomes _, e.g. [my col] becomes [my_col].
                        stripped.Append(char.IsLetterOrDigit(sql[i]) || sql[i] == '_' ? sql[i] : '_');
                        i++;
                    }
                    stripped.Append(']');
                    i++;
                    continue;
                }
                stripped.Append(ch);
                i++;
            }
            return stripped.ToString();
        }
    }
}
