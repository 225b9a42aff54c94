/*
 * Runs a local language model loaded from a file. The constructor loads the weights and builds a
 * default stateless executor, and it frees the weights again if building the executor throws.
 * WarmUpAsync, CountTokensAsync and GenerateAsync each take a one-slot semaphore, so only one
 * operation at a time uses the weights. Each of them checks the disposed flag again after the
 * wait. Dispose sets the flag atomically and waits for the semaphore, so a running operation
 * finishes before the weights are freed. GenerateAsync keeps the semaphore until the caller
 * finishes or abandons enumerating its tokens.
 */
using System.Text;
using LLama;
using LLama.Common;
using LLama.Sampling;

namespace VelteLio.Application.Services.Assistant;

internal sealed class AssistantChatModelService : IDisposable
{
    private readonly LLamaWeights _weights;
    private readonly ModelParams _parameters;
    private readonly StatelessExecutor _executor;
    private readonly string _defaultSystemPrompt;
    /// <summary>
    /// 0 while usable and 1 after Dispose; it is an int so Interlocked and Volatile can operate on
    /// it.
    /// </summary>
    private int _disposed;

    private readonly SemaphoreSlim _operationGate = new(1, 1);
    public AssistantChatModelService(
        string modelPath,
        int contextSize,
        string systemPrompt,
        int gpuLayerCount)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException(AppText.T("AssistantErrorChatModelNotFound"), modelPath);
        }

        _defaultSystemPrompt = systemPrompt;
        // Small or negative inputs are raised: contextSize 1024 becomes 2048, and gpuLayerCount -3
        // becomes 0, meaning no GPU layers.
        _parameters = new ModelParams(modelPath)
        {
            ContextSize = (uint)Math.Max(2048, contextSize),
            GpuLayerCount = Math.Max(0, gpuLayerCount)
        };
        _weights = LLamaWeights.LoadFromFile(_parameters);
        // The constructor never completes if this throws, so Dispose could not free the loaded
        // weights; the catch does it instead.
        try
        {
            _executor = new(_weights, _parameters)
            {
                ApplyTemplate = true,
                SystemMessage = systemPrompt
            };
        }
        catch
        {
            _weights.Dispose();
            throw;
        }
    }

    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Dispose may have set the flag while this call was waiting on the semaphore.
            ThrowIfDisposed();
            // One token is enough to push a prompt through the model once; the output is discarded
            // by the empty loop.
            InferenceParams inferenceParams = new()
            {
                MaxTokens = 1,
                SamplingPipeline = new DefaultSamplingPipeline
                {
                    Temperature = 0,
                    TopP = 0.8f
                }
            };

            await foreach (string _ in _executor.InferAsync("Initialisierung des lokalen KI-Assistenten. /no_think", inferenceParams, cancellationToken).ConfigureAwait(false))
            {
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    internal async Task<int> CountTokensAsync(string text, CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Null or empty text counts as 0 without taking the semaphore.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // With add_bos false, no start token is added to the count; with special true,
            // special-token text inside the string is counted as those tokens.
            return _weights.Tokenize(text, add_bos: false, special: true, Encoding.UTF8).Length;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async IAsyncEnumerable<string> GenerateAsync(
        string userPrompt,
        int maxTokens,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken,
        string? systemPrompt = null)
    {
        ThrowIfDisposed();
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            StatelessExecutor executor = _executor;
            // A non-blank per-call system prompt gets a fresh executor on the shared weights; null
            // or whitespace falls back to the default one.
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                executor = new(_weights, _parameters)
                {
                    ApplyTemplate = true,
                    SystemMessage = systemPrompt
                };
            }

            InferenceParams inferenceParams = new()
            {
                MaxTokens = Math.Max(64, maxTokens),
                SamplingPipeline = new DefaultSamplingPipeline
                {
                    Temperature = 0,
                    TopP = 0.8f
                }
            };

            await foreach (string token in executor
                .InferAsync(userPrompt, inferenceParams, cancellationToken)
                .ConfigureAwait(false))
            {
                // Tokens are yielded while the semaphore is held, so other operations and Dispose
                // wait until this enumeration ends.
                yield return token;
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public bool UsesGpuLayers => _parameters.GpuLayerCount > 0;
    public int GpuLayerCount => _parameters.GpuLayerCount;

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new ObjectDisposedException(nameof(AssistantChatModelService));
        }
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so only the first Dispose call gets past here.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // This blocks until any current operation, including an unfinished token stream, releases
        // the semaphore.
        _operationGate.Wait();
        try
        {
            _weights.Dispose();
        }
        finally
        {
            _operationGate.Release();
            _operationGate.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
