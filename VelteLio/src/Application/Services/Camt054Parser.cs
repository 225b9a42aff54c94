using VelteLio.Infrastructure.Camt;

namespace VelteLio.Application.Services;

/// <summary>
/// High-level CAMT.054 parser. Reads a CAMT.054 file into a
/// <see cref="Camt054Document"/> by delegating to the schema deserializer.
/// </summary>
public sealed class Camt054Parser
{
    private readonly Camt054SchemaDeserializer _schemaDeserializer = new();

    /// <summary>
    /// Returns whatever the schema deserializer builds from the file; this class adds no checks or
    /// post-processing of its own.
    /// </summary>
    public Camt054Document Parse(string filePath)
    {
        return _schemaDeserializer.Parse(filePath);
    }
}
