namespace SQLBulwark.Core.Rules;

/// What a rule checks. `Unknown` means SQLBulwark could not check it; it never means "passed".
public enum RuleStatus { Pass, Fail, Unknown, NotApplicable }

/// `Info` carries no score penalty and no alert weight. Realistic permissions are often correct as is,
/// so informational configuration facts never pull a grade down or flood an alert.
public enum Severity { Info, Low, Medium, High, Critical }

/// <summary>
/// Scoring ignores scope; only status and severity affect the grade.
/// </summary>
public enum RuleScope { Server, Database }
