/*
 * Loads a GGUF model in embedding mode on the CPU and turns text into one unit-length vector. The
 * constructor resolves the pooling type, loads the weights and builds an embedder. EmbedAsync runs
 * one request at a time behind a one-slot semaphore, averages several returned vectors into one,
 * and scales the result to length 1. Dispose takes the same semaphore before freeing the native
 * embedder and weights, so it waits for any running request, and a disposed flag makes later calls
 * throw ObjectDisposedException.
 */
using LLama;
using LLama.Common;
using LLama.Native;

namespace VelteLio.Application.Services.Assistant;

internal sealed class AssistantEmbeddingService : IDisposable
{
    private readonly LLamaWeights _weights;
    private readonly LLamaEmbedder _embedder;
    /// <summary>
    /// Lets one embedding call run at a time; Dispose acquires it too, so native handles are never
    /// freed in the middle of a call.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// 0 while live, 1 once Dispose has started; read and written only through Volatile and
    /// Interlocked.
    /// </summary>
    private int _disposed;

    public AssistantEmbeddingService(string modelPath, int contextSize, string embeddingMode, string poolingMetadata)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException(AppText.T("AssistantErrorEmbeddingModelNotFound"),
                modelPath);
        }

        var poolingType = ResolvePoolingType(embeddingMode, poolingMetadata);
        // Keeps the context between 512 and 8192 tokens: 256 becomes 512 and 32768 becomes 8192.
        // Batch and micro-batch use the same value, so an input that fills the context is
        // processed in one batch.
        var safeContextSize = (uint)Math.Clamp(contextSize, 512, 8192);
        var parameters = new ModelParams(modelPath)
        {
            Embeddings = true,
            // Embedding requests stay on the CPU path.
            PoolingType = poolingType,
            GpuLayerCount = 0,
            ContextSize = safeContextSize,
            BatchSize = safeContextSize,
            UBatchSize = safeContextSize
        };

        _weights = LLamaWeights.LoadFromFile(parameters);
        // If building the embedder fails, the object is never returned and Dispose cannot run, so
        // the weights are freed here before the exception is rethrown.
        try
        {
            _embedder = new LLamaEmbedder(_weights, parameters);
        }
        catch
        {
            _weights.Dispose();
            throw;
        }
    }

    public int EmbeddingSize => _embedder.EmbeddingSize;

    public async Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken)
    {
        // Fails fast before queuing behind the gate.
        ThrowIfDisposed();
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the gate is acquired, because Dispose may have set the flag
            // while this call was waiting.
            ThrowIfDisposed();
            var embeddings = await _embedder.GetEmbeddings(text, cancellationToken).ConfigureAwait(false);
            if (embeddings.Count == 0)
            {
                throw new InvalidOperationException(AppText.T("AssistantErrorEmbeddingNoVector"));
            }

            // One vector is used as it is; several are averaged into one before normalizing.
            var raw = embeddings.Count == 1 ? embeddings[0] : Average(embeddings);
            return Normalize(raw);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private static LLamaPoolingType ResolvePoolingType(string mode, string poolingMetadata)
    {
        // Qwen3 retrieval vectors are taken from the model's final token. The optional
        // pooling metadata is only an override.
        if (string.Equals(poolingMetadata, "last", StringComparison.OrdinalIgnoreCase))
        {
            return LLamaPoolingType.Last;
        }

        if (string.Equals(poolingMetadata, "mean", StringComparison.OrdinalIgnoreCase))
        {
            return LLamaPoolingType.Mean;
        }

        return string.Equals(mode, AssistantEmbeddingTextAdapter.Qwen3Embedding, StringComparison.OrdinalIgnoreCase)
            ? LLamaPoolingType.Last
            : LLamaPoolingType.Mean;
    }

    /// <summary>
    /// Element-wise mean of two or more vectors that must all match the first vector's length: [1,
    /// 3] and [3, 5] give [2, 4]. Any length mismatch throws.
    /// </summary>
    private static float[] Average(IReadOnlyList<float[]> vectors)
    {
        var dimensions = vectors[0].Length;
        var result = new float[dimensions];
        foreach (var vector in vectors)
        {
            if (vector.Length != dimensions)
            {
                throw new InvalidOperationException(AppText.T("AssistantErrorEmbeddingVectorDimensions"));
            }

            for (var i = 0; i < dimensions; i++)
            {
                result[i] += vector[i];
            }
        }

        for (var i = 0; i < dimensions; i++)
        {
            result[i] /= vectors.Count;
        }

        return result;
    }

    /// <summary>
    /// Returns a scaled copy with Euclidean length 1 and leaves the input untouched: [3, 4] has
    /// squared length 25, scale 1/5, result [0.6, 0.8]. Squares are summed in double. An all-zero
    /// vector comes back as an unchanged copy, which avoids dividing by zero.
    /// </summary>
    private static float[] Normalize(float[] vector)
    {
        var result = (float[])vector.Clone();
        double length = 0;
        for (var i = 0; i < result.Length; i++)
        {
            length += result[i] * (double)result[i];
        }

        if (length <= 0)
        {
            return result;
        }

        var scale = 1f / MathF.Sqrt((float)length);
        for (var i = 0; i < result.Length; i++)
        {
            result[i] *= scale;
        }

        return result;
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(AssistantEmbeddingService));
        }
    }

    public void Dispose()
    {
        // Only the first caller goes on; repeated Dispose calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Do not release native LLama handles while a graph/tokenizer operation may still use them.
        _operationGate.Wait();
        try
        {
            try
            {
                _embedder.Dispose();
            }
            finally
            {
                _weights.Dispose();
            }
        }
        finally
        {
            _operationGate.Release();
            _operationGate.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
