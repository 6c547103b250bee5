/*
 * Column text lookup where a missing column or null value yields an empty string.
 */
using System.Data.SqlClient;

namespace SQLBulwark.Core.Engine;

public sealed class Row
{
    private readonly Dictionary<string, string> _values;

    public Row(Dictionary<string, string> values) => _values = values;

    public string Get(string column) => _values.TryGetValue(column, out var v) ? (v ?? "") : "";
}
