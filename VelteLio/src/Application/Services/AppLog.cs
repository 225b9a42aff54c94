/*
 * Routes the application's diagnostics through log4net and falls back to a separate emergency file
 * and then to Trace when log4net cannot write. Initialize creates the data and log folders and
 * writes a bootstrap line straight to the main log. It then prepares the user copy of log4net.xml
 * and configures log4net from that file or from a programmatic rolling appender, and points every
 * file appender at the main log. Each public logging method first calls EnsureInitialized, then
 * writes through a logger named after the caller's source file. Error and Fatal record a severity
 * in the exception's Data, so one exception is written at most once per level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;

namespace VelteLio.Application.Services;

/// <summary>
/// Diagnostic log4net logging facade.
/// The application writes to the main log from startup; when file logging fails
/// completely, small emergency writes are still attempted.
/// </summary>
internal static class AppLog
{
    internal const string ConfigurationFileName = "log4net.xml";
    internal const string MainLogFileName = "VelteLio.log";
    internal const string EmergencyLogFileName = "VelteLio-emergency.log";

    /// <summary>
    /// Key in Exception.Data under which the highest severity already written for that exception is
    /// stored, as an int.
    /// </summary>
    private const string ExceptionLoggedKey = "VelteLio.AppLog.ExceptionLoggedSeverity";

    private static readonly object Sync = new();

    /// <summary>
    /// The numbers are compared in TryMarkExceptionAsLogged: Fatal (2) outranks Error (1), and a
    /// missing entry counts as 0.
    /// </summary>
    private enum ExceptionLogSeverity
    {
        Error = 1,
        Fatal = 2
    }

    /// <summary>
    /// Set on both the success path and the failure path of Initialize, so after one pass later
    /// calls return at once instead of retrying.
    /// </summary>
    private static bool _initialized;

    public static string LogDirectory => AppDataPaths.LogsDirectory;
    public static string CurrentLogFilePath => Path.Combine(LogDirectory, MainLogFileName);
    /// <summary>
    /// Kept under the system temp folder rather than the app data folder, so it stays writable when
    /// the log directory cannot be created.
    /// </summary>
    public static string EmergencyLogFilePath => Path.Combine(Path.GetTempPath(), "VelteLio", EmergencyLogFileName);

    /// <summary>
    /// The preferred support input is the complete main diagnostic log. If the
    /// main file is unavailable because initialization failed, use emergency input.
    /// </summary>
    public static string SupportLogFilePath
    {
        get
        {
            try
            {
                // A main log that exists but has length 0 yields the emergency path, as does any
                // exception thrown while checking the file.
                return File.Exists(CurrentLogFilePath) && new FileInfo(CurrentLogFilePath).Length > 0
                    ? CurrentLogFilePath
                    : EmergencyLogFilePath;
            }
            catch
            {
                return EmergencyLogFilePath;
            }
        }
    }

    public static string SupportLogDirectory => Path.GetDirectoryName(SupportLogFilePath) ?? LogDirectory;
    public static string ConfigurationFilePath => Path.Combine(AppDataPaths.RootDirectory, ConfigurationFileName);
    public static string BundledConfigurationFilePath => Path.Combine(AppContext.BaseDirectory, ConfigurationFileName);

    /// <summary>
    /// Runs its body once under Sync. Any exception during configuration is written to the
    /// emergency file, replaced by the programmatic fallback and still marks logging as
    /// initialized.
    /// </summary>
    public static void Initialize()
    {
        lock (Sync)
        {
            if (_initialized)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(AppDataPaths.RootDirectory);
                Directory.CreateDirectory(LogDirectory);

                // Create and flush a file entry before adding a second writer.
                WriteBootstrapEntry("Log file opened during application startup.");

                // Must run before the config file is read below, because it may create or rewrite
                // log4net.xml.
                EnsureUserConfigurationFile();
                // Set before configuring, so patterns in log4net.xml can refer to these values as
                // global properties.
                GlobalContext.Properties["LogDirectory"] = LogDirectory;
                GlobalContext.Properties["ApplicationName"] = "QR Faktura";
                GlobalContext.Properties["ApplicationVersion"] = ProductInfo.Version;

                var repository = LogManager.GetRepository(typeof(AppLog).Assembly);
                var configFile = new FileInfo(ConfigurationFilePath);

                if (configFile.Exists)
                {
                    // The configuration is reloaded when log4net.xml is changed.
                    XmlConfigurator.ConfigureAndWatch(repository, configFile);

                    // A file that loads without leaving the hierarchy configured is treated as a
                    // failure, which sends control to the catch block and the fallback.
                    if (repository is Hierarchy hierarchy && !hierarchy.Configured)
                    {
                        throw new InvalidOperationException("Logging configuration log4net.xml could not be applied.");
                    }
                }
                else
                {
                    ConfigureFallback(repository);
                    EmergencyWrite("No usable log4net.xml configuration was found; programmatic INFO fallback is active.");
                }

                // Applies to the XML setup and the fallback alike; it throws when no FileAppender
                // exists, which also ends in the catch block.
                EnsureFileAppendersTargetPrimaryLog(repository);
                // Must be set before the Info call below: Info calls EnsureInitialized, and the
                // lock is reentrant for this thread, so a false flag would re-run this whole body
                // recursively.
                _initialized = true;

                Info($"Application logging initialized. Level={EffectiveRootLevel(repository)}, Config={ConfigurationFileName}, ConfigLocation=UserData, LogDirectoryConfigured=True");
            }
            catch (Exception exception)
            {
                EmergencyWrite("Application logging initialization failed.", exception);
                TryConfigureFallbackAfterFailure();
                // Lets later log calls use whatever fallback was installed instead of attempting
                // initialization again.
                _initialized = true;

                try
                {
                    // An empty source path gives a logger named AppLog through SourceName.
                    LoggerFor(string.Empty).Error("Application logging initialization failed; programmatic fallback is active.", exception);
                }
                catch (Exception fallbackException)
                {
                    EmergencyWrite("Could not persist the logging initialization failure through the fallback appender.", fallbackException);
                }
            }
        }
    }

    public static void Shutdown()
    {
        try
        {
            Info("Application logging is shutting down.");
            // _initialized stays true, so log calls made after this point do not re-run
            // Initialize.
            LogManager.Shutdown();
        }
        catch (Exception exception)
        {
            EmergencyWrite("Application logging shutdown failed.", exception);
        }
    }

    /// <summary>
    /// Returns the main log folder after making sure the main file exists and is non-empty; on
    /// failure it returns the emergency folder.
    /// </summary>
    public static string EnsureAccessibleLogDirectory()
    {
        EnsureInitialized();

        try
        {
            Directory.CreateDirectory(LogDirectory);
            // A deleted or zero-length main log gets a bootstrap line, so SupportLogFilePath
            // prefers it over the emergency file again.
            if (!File.Exists(CurrentLogFilePath) || new FileInfo(CurrentLogFilePath).Length == 0)
            {
                WriteBootstrapEntry("Log file recreated before opening the log directory.");
            }

            return LogDirectory;
        }
        catch (Exception exception)
        {
            EmergencyWrite("The primary log directory is not accessible.", exception);
            // The caller receives a usable folder even when the primary one cannot be created,
            // which is the temp "VelteLio" folder holding the emergency file.
            return Path.GetDirectoryName(EmergencyLogFilePath) ?? Path.GetTempPath();
        }
    }

    public static void Debug(string message, [CallerFilePath] string sourceFilePath = "")
    {
        EnsureInitialized();
        try
        {
            // The logger name comes from the caller's file; a call from Services/Store.cs logs as
            // "Store". The programmatic fallback sets the root level to Info, so Debug messages
            // are dropped there.
            LoggerFor(sourceFilePath).Debug(message);
        }
        catch (Exception exception)
        {
            EmergencyWrite("DEBUG log write failed: " + message, exception);
        }
    }

    public static void Info(string message, [CallerFilePath] string sourceFilePath = "")
    {
        EnsureInitialized();
        try
        {
            LoggerFor(sourceFilePath).Info(message);
        }
        catch (Exception exception)
        {
            EmergencyWrite("INFO log write failed: " + message, exception);
        }
    }

    public static void Warning(string message, [CallerFilePath] string sourceFilePath = "")
    {
        EnsureInitialized();
        try
        {
            LoggerFor(sourceFilePath).Warn(message);
        }
        catch (Exception exception)
        {
            EmergencyWrite("WARN log write failed: " + message, exception);
        }
    }

    public static void Error(string context, Exception exception, [CallerFilePath] string sourceFilePath = "")
    {
        // Marking happens before the write, so an exception whose write fails still counts as
        // logged at this level.
        ArgumentNullException.ThrowIfNull(exception);
        EnsureInitialized();
        if (!TryMarkExceptionAsLogged(exception, ExceptionLogSeverity.Error))
        {
            return;
        }

        try
        {
            LoggerFor(sourceFilePath).Error(context, exception);
        }
        catch (Exception fallbackException)
        {
            // The original exception is written first, then log4net's own failure, so the
            // emergency file shows them in that order.
            EmergencyWrite(context, exception);
            EmergencyWrite("log4net failed while writing the preceding exception.", fallbackException);
        }
    }

    public static void Fatal(string context, Exception exception, [CallerFilePath] string sourceFilePath = "")
    {
        ArgumentNullException.ThrowIfNull(exception);
        EnsureInitialized();
        if (!TryMarkExceptionAsLogged(exception, ExceptionLogSeverity.Fatal))
        {
            return;
        }

        try
        {
            // An exception already logged through Error still reaches this line, because Fatal
            // outranks Error; the reverse order skips the Error call.
            LoggerFor(sourceFilePath).Fatal(context, exception);
        }
        catch (Exception fallbackException)
        {
            EmergencyWrite(context, exception);
            EmergencyWrite("log4net failed while writing the preceding fatal exception.", fallbackException);
        }
    }

    public static void Error(Exception exception,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "")
    {
        // Example: a call from member Save in Services/Store.cs produces the context "Handled
        // exception in Store.Save."
        string className = SourceName(sourceFilePath);
        Error($"Handled exception in {className}.{memberName}.", exception, sourceFilePath);
    }

    /// <summary>
    /// Uses neither log4net nor _initialized, so it can be called from inside Initialize and from
    /// every failure path. The directory is created on each call.
    /// </summary>
    internal static void EmergencyWrite(string message, Exception? exception = null)
    {
        try
        {
            string path = EmergencyLogFilePath;
            // GetDirectoryName cannot return null here because the path always combines the temp
            // path, "VelteLio" and a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var text = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
                .Append(" ERROR [emergency] ")
                .AppendLine(message);

            if (exception != null)
            {
                text.AppendLine(exception.ToString());
            }

            // Appends UTF-8 without a byte order mark, matching the encoding the main log is
            // written with.
            File.AppendAllText(path, text.ToString(), new UTF8Encoding(false));
        }
        catch
        {
            // Last resort only. No further exception is propagated.
            Trace.WriteLine(message);
            if (exception != null)
            {
                Trace.WriteLine(exception);
            }
        }
    }

    private static void EnsureInitialized()
    {
        // Reads the flag without the lock; Initialize checks it again under Sync before doing any
        // work.
        if (!_initialized)
        {
            Initialize();
        }
    }

    private static bool TryMarkExceptionAsLogged(Exception exception, ExceptionLogSeverity severity)
    {
        try
        {
            // Locking the exception object makes the read-compare-write on Data atomic for threads
            // that log the same exception.
            lock (exception)
            {
                // Accepts an int or a boxed severity enum and treats anything else as 0. Trace:
                // after Error the value is 1, so Fatal (2) is written and stores 2; a later Error
                // sees 2 >= 1 and is skipped.
                int alreadyLoggedSeverity = exception.Data[ExceptionLoggedKey] is int stored
                    ? stored
                    : exception.Data[ExceptionLoggedKey] is ExceptionLogSeverity boxedSeverity
                        ? (int)boxedSeverity
                        : 0;

                if (alreadyLoggedSeverity >= (int)severity)
                {
                    return false;
                }

                exception.Data[ExceptionLoggedKey] = (int)severity;
                return true;
            }
        }
        catch
        {
            // Any failure to read or write Data lets the write go ahead rather than suppressing
            // it.
            return true;
        }
    }

    private static void WriteBootstrapEntry(string message)
    {
        Directory.CreateDirectory(LogDirectory);
        // Writes to the main log directly, without log4net. Read, write and delete sharing lets
        // other writers and readers keep the file open at the same time.
        using var stream = new FileStream(CurrentLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true);
        writer.Write(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"));
        writer.Write(" INFO  [bootstrap] AppLog - ");
        writer.WriteLine(message);
        writer.Flush();
        // Flushing through to disk makes sure the entry is on disk before log4net opens the same
        // file.
        stream.Flush(flushToDisk: true);
    }

    private static void EnsureUserConfigurationFile()
    {
        if (File.Exists(ConfigurationFilePath))
        {
            // An existing user configuration is never replaced by the bundled one; it is only
            // upgraded.
            UpgradeLegacyRollingFileLimit();
            return;
        }

        if (!File.Exists(BundledConfigurationFilePath))
        {
            return;
        }

        try
        {
            // If the copy fails, no user config exists, and Initialize takes the programmatic
            // fallback branch.
            File.Copy(BundledConfigurationFilePath, ConfigurationFilePath);
        }
        catch (Exception exception)
        {
            EmergencyWrite("Could not copy the bundled log4net.xml to the user data directory.", exception);
        }
    }

    private static void UpgradeLegacyRollingFileLimit()
    {
        // Older configurations used ten rolling backups. Keep the primary file
        // plus nine backups for a total maximum of ten files. The replacement
        // only touches the exact legacy limit and leaves custom values untouched.
        try
        {
            string text = File.ReadAllText(ConfigurationFilePath);
            // Only this exact element text matches, compared ordinally. Other spacing or values
            // leave the file unchanged.
            if (!text.Contains("<maxSizeRollBackups value=\"10\" />", StringComparison.Ordinal))
            {
                return;
            }

            text = text.Replace(
                "<maxSizeRollBackups value=\"10\" />",
                "<maxSizeRollBackups value=\"9\" />",
                StringComparison.Ordinal);
            File.WriteAllText(ConfigurationFilePath, text, new UTF8Encoding(false));
        }
        catch (Exception exception)
        {
            EmergencyWrite("Could not upgrade the rolling-file limit in log4net.xml.", exception);
        }
    }

    private static void EnsureFileAppendersTargetPrimaryLog(ILoggerRepository repository)
    {
        // Only FileAppender instances and their subclasses, such as rolling appenders, count here;
        // other appender types are left as configured.
        var appenders = repository.GetAppenders().OfType<FileAppender>().ToArray();
        if (appenders.Length == 0)
        {
            throw new InvalidOperationException("The logging configuration does not contain a writable file appender.");
        }

        foreach (FileAppender appender in appenders)
        {
            // Keep configured locking settings, but always write to the
            // application-owned main log file.
            appender.File = CurrentLogFilePath;
            appender.AppendToFile = true;
            appender.ImmediateFlush = true;
            // Re-applies the changed options; without it the new path and flags do not take
            // effect.
            appender.ActivateOptions();
        }
    }

    private static void TryConfigureFallbackAfterFailure()
    {
        try
        {
            var repository = LogManager.GetRepository(typeof(AppLog).Assembly);
            ConfigureFallback(repository);
        }
        catch (Exception exception)
        {
            EmergencyWrite("Fallback logging initialization failed.", exception);
        }
    }

    private static void ConfigureFallback(ILoggerRepository repository)
    {
        // Clears any appenders and settings left by a partly applied XML configuration before the
        // fallback is added.
        repository.ResetConfiguration();

        var layout = new PatternLayout
        {
            ConversionPattern = "%date{yyyy-MM-dd HH:mm:ss.fff} %-5level [%thread] %logger - %message%newline%exception"
        };
        layout.ActivateOptions();

        // Rolls at 10MB with 9 backups, for at most ten files of about 100MB in total. MinimalLock
        // opens the file only around each write, so bootstrap writes can share it.
        var appender = new RollingFileAppender
        {
            Name = "FallbackRollingFileAppender",
            File = CurrentLogFilePath,
            AppendToFile = true,
            ImmediateFlush = true,
            RollingStyle = RollingFileAppender.RollingMode.Size,
            MaximumFileSize = "10MB",
            MaxSizeRollBackups = 9,
            StaticLogFileName = true,
            LockingModel = new FileAppender.MinimalLock(),
            Encoding = new UTF8Encoding(false),
            Layout = layout,
            Threshold = log4net.Core.Level.Debug
        };
        appender.ActivateOptions();

        BasicConfigurator.Configure(repository, appender);

        if (repository is Hierarchy hierarchy)
        {
            // The root level of Info, not the appender's Debug threshold, is what limits the
            // output. Marking the hierarchy as configured keeps it in use.
            hierarchy.Root.Level = log4net.Core.Level.Info;
            hierarchy.Configured = true;
        }
    }

    private static ILog LoggerFor(string sourceFilePath)
        => LogManager.GetLogger(typeof(AppLog).Assembly, SourceName(sourceFilePath));

    private static string SourceName(string sourceFilePath)
        => string.IsNullOrWhiteSpace(sourceFilePath)
            ? nameof(AppLog)
            : Path.GetFileNameWithoutExtension(sourceFilePath);

    private static string EffectiveRootLevel(ILoggerRepository repository)
        => repository is Hierarchy hierarchy
            ? hierarchy.Root.Level?.DisplayName ?? "UNKNOWN"
            : "UNKNOWN";
}
