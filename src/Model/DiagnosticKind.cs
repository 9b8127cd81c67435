namespace Sideload.Model;

/// <summary>What kind of thing a diagnostic reports.</summary>
internal enum DiagnosticKind
{
    /// <summary>A property name the parser does not know; the declaration is dropped.</summary>
    UnknownProperty,
    /// <summary>A value the parser does not accept for its property.</summary>
    ValueRejected,
    /// <summary>A value dropped for reasons beyond the two above.</summary>
    ValueIgnored,
    /// <summary>A selector the style engine could not evaluate and which was skipped.</summary>
    SelectorRejected,
    /// <summary>An at-rule that was skipped.</summary>
    AtRuleSkipped,
    /// <summary>A media query that can never match.</summary>
    MediaUnreachable,
    /// <summary>An event listener registration naming an event that is never fired.</summary>
    DeadEventListener,
}
