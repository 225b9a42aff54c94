/*
 * Loads a read-only SQLite database of text chunks and their embedding vectors into memory, then
 * ranks those chunks against a query vector by dot product. LoadAsync reads every Metadata row
 * into an ordinal dictionary and every Chunks row in Sequence order. It decodes each Embedding
 * blob through BytesToFloats and checks the result against the row's EmbeddingDimensions. Search
 * scores every loaded chunk, requires each vector to match the query's length, and returns the
 * highest scores first.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace VelteLio.Application.Services.Assistant
{
    internal sealed record AssistantRagChunk(
        int Id,
        int Sequence,
        string Section,
        int StartChar,
        int EndChar,
        string Text,
        float[] Embedding);

    /// <summary>
    /// Score is the raw dot product, which equals cosine similarity only when both vectors have
    /// unit length.
    /// </summary>
    internal sealed record AssistantRagSearchResult(
        AssistantRagChunk Chunk,
        float Score);

    internal sealed class AssistantRagIndex
    {
        public IReadOnlyDictionary<string, string> Metadata { get; }
        public IReadOnlyList<AssistantRagChunk> Chunks { get; }

        private AssistantRagIndex(
            IReadOnlyDictionary<string, string> metadata,
            IReadOnlyList<AssistantRagChunk> chunks)
        {
            Metadata = metadata;
            Chunks = chunks;
        }

        public string? GetMetadata(string key)
        {
            // Lookups are case-sensitive because LoadAsync builds the dictionary with
            // StringComparer.Ordinal; a missing key yields null instead of throwing.
            return Metadata.TryGetValue(key, out var value) ? value : null;
        }

        public static async Task<AssistantRagIndex> LoadAsync(
            string databasePath,
            CancellationToken cancellationToken)
        {
            // A read-only open never creates the file, so this check turns a missing database into
            // a FileNotFoundException that carries the path.
            if (!File.Exists(databasePath))
            {
                throw new FileNotFoundException(
                    AppText.T("AssistantErrorRagDatabaseNotFound"),
                    databasePath);
            }

            // Pooling is off so disposing the connection releases the file instead of keeping it
            // open in a pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Private,
                Pooling = false
            };

            await using var connection = new SqliteConnection(builder.ConnectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
            await using (var metadataCommand = connection.CreateCommand())
            {
                metadataCommand.CommandText = "SELECT Key, Value FROM Metadata;";
                await using var metadataReader = await metadataCommand
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                while (await metadataReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // If a key appears twice, the later row overwrites the earlier one instead of
                    // throwing.
                    metadata[metadataReader.GetString(0)] = metadataReader.GetString(1);
                }
            }

            var chunks = new List<AssistantRagChunk>();
            await using (var chunkCommand = connection.CreateCommand())
            {
                // Ordering by Sequence fixes the order of Chunks, which Search relies on to break
                // ties.
                chunkCommand.CommandText = @"SELECT Id, Sequence, Section, StartChar, EndChar, Text, Embedding, EmbeddingDimensions
FROM Chunks
ORDER BY Sequence;";
                await using var reader = await chunkCommand
                    .ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A NULL Embedding arrives as DBNull, so this cast throws InvalidCastException
                    // rather than producing an empty vector.
                    var bytes = (byte[])reader["Embedding"];
                    var expectedDimensions = reader.GetInt32(7);
                    var embedding = BytesToFloats(bytes);
                    // For example, a 1536-byte blob decodes to 384 floats and passes only if
                    // EmbeddingDimensions is 384.
                    if (embedding.Length != expectedDimensions)
                    {
                        throw new InvalidDataException(AppText.Format(
                            "AssistantErrorRagChunkEmbeddingLength",
                            reader.GetInt32(0)));
                    }

                    chunks.Add(new AssistantRagChunk(
                        reader.GetInt32(0),
                        reader.GetInt32(1),
                        reader.GetString(2),
                        reader.GetInt32(3),
                        reader.GetInt32(4),
                        reader.GetString(5),
                        embedding));
                }
            }

            // Rejecting an empty table guarantees that Search always has at least one chunk to
            // return.
            if (chunks.Count == 0)
            {
                throw new InvalidDataException(AppText.T("AssistantErrorRagDatabaseEmpty"));
            }

            return new AssistantRagIndex(metadata, chunks);
        }

        public IReadOnlyList<AssistantRagSearchResult> Search(float[] queryEmbedding, int topK)
        {
            if (queryEmbedding.Length == 0)
            {
                throw new ArgumentException(
                    AppText.T("AssistantErrorQueryEmbeddingEmpty"),
                    nameof(queryEmbedding));
            }

            // For example, topK 0 becomes 1, and topK 50 against 10 chunks becomes 10. The inner
            // Max keeps the upper bound at least 1, since Math.Clamp throws when max is below min.
            topK = Math.Clamp(topK, 1, Math.Max(1, Chunks.Count));
            var scored = new List<AssistantRagSearchResult>(Chunks.Count);
            foreach (var chunk in Chunks)
            {
                // A single chunk of the wrong length fails the whole search rather than being
                // skipped.
                if (chunk.Embedding.Length != queryEmbedding.Length)
                {
                    throw new InvalidDataException(AppText.Format(
                        "AssistantErrorRagEmbeddingDimensionMismatch",
                        queryEmbedding.Length,
                        chunk.Embedding.Length));
                }

                scored.Add(new AssistantRagSearchResult(
                    chunk,
                    DotProduct(queryEmbedding, chunk.Embedding)));
            }

            // OrderByDescending is a stable sort, so chunks with equal scores stay in Sequence
            // order.
            return scored
                .OrderByDescending(result => result.Score)
                .Take(topK)
                .ToArray();
        }

        private static float DotProduct(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
        {
            // The sum accumulates in double to limit rounding error over many dimensions. The loop
            // follows left's length, so callers must pass equal lengths, as Search checks.
            double value = 0;
            for (var i = 0; i < left.Length; i++)
            {
                value += (double)left[i] * right[i];
            }
            return (float)value;
        }

        private static float[] BytesToFloats(byte[] bytes)
        {
            // A length that is not a multiple of four, such as 10 bytes, cannot hold whole floats.
            if (bytes.Length % sizeof(float) != 0)
            {
                throw new InvalidDataException(AppText.T("AssistantErrorRagEmbeddingLength"));
            }

            var values = new float[bytes.Length / sizeof(float)];
            // BlockCopy copies the raw bytes, so the blob must store its floats in the running
            // machine's byte order.
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }
    }
}
