/*
 * Immutable record carrying a self-test's progress, outcome and first failing LBA.
 */
namespace VelriVio.Core.Services;

public sealed record SelfTestProgress(
    bool Running,
    int? ProgressPercent,
    string? LastResult,
    bool? Passed,
    long? LbaOfFirstError);
