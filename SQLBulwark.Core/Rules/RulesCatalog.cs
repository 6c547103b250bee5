/*
 * Loads the rule set embedded in the assembly, deserializes it ignoring property-name case, and
 * rejects the whole file if any rule fails validation, including the ReadOnlyGuard check on each
 * query. BuiltIn caches the first successful load, and Parse and Validate can also be called
 * directly on other JSON.
 */
using System.Reflection;
using System.Text.Json;

namespace SQLBulwark.Core.Rules {
    /// <summary>Loads the rules and refuses any of them that could change the server.</summary>
    public static class RulesCatalog {
        /// <summary>
        /// If loading throws, nothing is cached and the next access tries again.
        /// </summary>
        private static RulesFile? _builtIn;
        public static RulesFile BuiltIn => _builtIn ??= LoadEmbedded();

        private static RulesFile LoadEmbedded() {
            using var stream = typeof(RulesCatalog).Assembly
                .GetManifestResourceStream("SQLBulwark.rules.json")
                ?? throw new InvalidOperationException("The rules file is missing from this build.");
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }

        public static RulesFile Parse(string json) {
            var file = JsonSerializer.Deserialize<RulesFile>(json, new JsonSerializerOptions {
                PropertyNameCaseInsensitive = true
            }) ?? throw new JsonException("The rules file is empty.");

            var problems = Validate(file);
            if (problems.Count > 0) {
                throw new JsonException("The rules file is not valid: " + string.Join("; ", problems));
            }
            return file;
        }

        public static List<string> Validate(RulesFile file) {
            var problems = new List<string>();
            // Ids are compared ignoring case, so "R1" and "r1" count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in file.Rules) {
                // A rule without an id is reported once and skipped, because every later message
                // is prefixed with the id.
                if (string.IsNullOrWhiteSpace(r.Id)) { problems.Add("a rule has no id"); continue; }
                if (!seen.Add(r.Id)) problems.Add($"{r.Id}: duplicate id");
                if (string.IsNullOrWhiteSpace(r.Title)) problems.Add($"{r.Id}: no title");
                if (string.IsNullOrWhiteSpace(r.Why)) problems.Add($"{r.Id}: no explanation");
                if (string.IsNullOrWhiteSpace(r.Fix)) problems.Add($"{r.Id}: no fix");
                if (string.IsNullOrWhiteSpace(r.QueryText)) problems.Add($"{r.Id}: no query");
                // An empty query also fails IsReadOnly, so a rule with no query gets two problems.
                if (!ReadOnlyGuard.IsReadOnly(r.QueryText)) problems.Add($"{r.Id}: the query is not read-only");
                if (r.UnknownIf.Count > 0 && !ReadOnlyGuard.IsReadOnly(r.UnknownIfText)) {
                    problems.Add($"{r.Id}: the unknownIf query is not read-only");
                }
            }
            return problems;
        }
    }
}
