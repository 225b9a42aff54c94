namespace VelteLio.Infrastructure.Database;

/// <summary>
///     Describes a single database schema migration step.
/// </summary>
public sealed record DatabaseMigrationStep(
    int FromVersion,
    int ToVersion,
    string Description);
