/*
 * One scan finding, whose severity decides blocking launch or warning.
 */
namespace SpecialGuard;

public enum Severity
{
    Warn,   // advisory only - never blocks
    Block,  // blocks launch
}

public sealed class Detection
{
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// Omitted in an initializer, a detection blocks.
    /// </summary>
    public Severity Severity { get; init; } = Severity.Block;
}
