/*
 * Prefixes query text for the chosen embedding mode: nomic-search gets a search_query tag,
 * qwen3-embedding gets a task instruction and a Query label, and raw or any other mode passes the
 * text through unchanged.
 */
namespace VelteLio.Application.Services.Assistant;

internal static class AssistantEmbeddingTextAdapter
{
    public const string Raw = "raw";
    public const string NomicSearch = "nomic-search";
    public const string Qwen3Embedding = "qwen3-embedding";

    public static string ForQuery(string mode, string text)
    {
        // Mode matching here is exact and case-sensitive, so a differently cased mode string
        // returns the text as it is.
        return mode switch
        {
            NomicSearch => "search_query: " + text,
            // Qwen3-Embedding is an instruction embedding model; queries get this task instruction.
            Qwen3Embedding =>
                "Instruct: Given a user question about software documentation, retrieve relevant passages that answer the question" +
                "\nQuery: " + text,
            _ => text
        };
    }
}
