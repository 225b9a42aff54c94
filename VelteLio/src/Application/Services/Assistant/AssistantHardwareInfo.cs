namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// A concrete model download.
/// </summary>
internal enum AssistantChatModelProfile
{
    /// <summary>
    /// Default model with 4B parameters.
    /// </summary>
    Large4B
}

/// <summary>
/// Hardware performance tier, shown to the user as a recommendation.
/// </summary>
internal enum AssistantHardwareRating
{
    /// <summary>
    /// Tiers run from best to worst, as a recommendation only.
    /// </summary>
    Good,
    Limited,
    Poor
}

/// <summary>
/// Why loading the chat model failed.
/// </summary>
internal enum AssistantLoadFailureKind
{
    /// <summary>
    /// Missing and corrupt model files are kept apart so the user can be told to download again or
    /// to repair.
    /// </summary>
    MissingModels,
    CorruptModels,
    InsufficientResources,
    /// <summary>
    /// A missing native backend is a separate case from hardware that cannot run the model.
    /// </summary>
    MissingNativeBackend,
    UnsupportedHardware,
    InitializationFailed
}

/// <summary>
/// Why downloading a model failed.
/// </summary>
internal enum AssistantModelDownloadFailureKind
{
    /// <summary>
    /// ServerUnreachable means no reply; ServerResponseError means the server replied with an
    /// error.
    /// </summary>
    ServerUnreachable,
    ServerResponseError,
    TransferInterrupted,
    InvalidDownloadedFile,
    /// <summary>
    /// Disk space is kept apart from other local storage errors so the user can be told to free
    /// space.
    /// </summary>
    InsufficientDiskSpace,
    LocalStorageError
}
