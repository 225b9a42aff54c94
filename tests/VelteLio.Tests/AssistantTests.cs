/*
 * Checks how the assistant downloads and verifies its models and how it parses model answers. The
 * constructor starts a loopback HttpListener that serves two random bodies. Plans and their size
 * and SHA-256 specifications are built from those same bodies, so each download can be compared
 * byte for byte. The integrity check runs on a file written straight into the temporary directory.
 * The draft services' private static parsers are reached by reflection through ParseDraft and
 * Read, so these tests depend on those member names. Dispose closes the listener, which ends the
 * serving loop, and then deletes the directory.
 */
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using VelteLio.Application.Services.Assistant;

namespace VelteLio.Tests;

public sealed class AssistantTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets an empty directory of its
    /// own. The failure test relies on this when it asserts that the directory holds no files at
    /// all.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("veltelio-assistant-").FullName;
    /// <summary>
    /// Random bytes, so a file that matches them byte for byte and by hash can only have come from
    /// this server. 3 MiB plus 17 is 3,145,745 bytes, so the cut route sends the first 1,572,872 of
    /// them.
    /// </summary>
    private readonly byte[] _chat = RandomNumberGenerator.GetBytes(3 * 1024 * 1024 + 17);
    private readonly byte[] _embedding = RandomNumberGenerator.GetBytes(70_000);
    private readonly HttpListener _server = new();
    private readonly Uri _baseUri;

    public AssistantTests()
    {
        // A loopback server of its own: /chat and /embedding serve the files, /cut/... announces the
        // full length, sends half and drops the connection; anything else is 404.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the system pick a free port. The probe is then stopped so that
        // HttpListener can claim that port.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The prefix is built from the Uri so that it ends in a slash, as HttpListener requires.
        _baseUri = new Uri($"http://127.0.0.1:{port}/");
        _server.Prefixes.Add(_baseUri.ToString());
        _server.Start();
        // The loop runs in the background and serves one request at a time; its task is never
        // awaited.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, the pending GetContextAsync fails and the loop
                // returns.
                try { context = await _server.GetContextAsync(); } catch (Exception) { return; }
                var path = context.Request.Url!.AbsolutePath;
                // The path is matched with EndsWith rather than equality, so /cut/chat also serves
                // the chat body. Any other path, such as /missing, gets the 404 below.
                var body = path.EndsWith("/chat") ? _chat : path.EndsWith("/embedding") ? _embedding : null;
                if (body is null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var cut = path.StartsWith("/cut/");
                // The full length is announced even on the cut route, so the client sees the
                // connection end before all the promised bytes have arrived.
                context.Response.ContentLength64 = body.Length;
                try
                {
                    await context.Response.OutputStream.WriteAsync(body.AsMemory(0, cut ? body.Length / 2 : body.Length));
                    // Abort drops the connection without completing the response, whereas Close
                    // ends the response normally.
                    if (cut) context.Response.Abort(); else context.Response.Close();
                }
                catch (Exception) { }
            }
        });
    }

    /// <summary>
    /// A new target is made on each call, naming files inside the temporary directory; the tests
    /// read the same paths back.
    /// </summary>
    private AssistantModelDownloadTarget Target => new(Path.Combine(_directory, "LLM-4B.gguf"), Path.Combine(_directory, "Embedding.gguf"), IsInstalledModelLocation: false);

    /// <summary>
    /// The expected size is the body length. The hash defaults to the body's SHA-256 in uppercase
    /// hex; passing another value, such as "00", makes an otherwise correct download fail
    /// verification.
    /// </summary>
    private static AssistantModelSpecification Spec(string name, byte[] body, string? sha256 = null) =>
        new(name, body.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(body)));

    private AssistantModelDownloadPlan Plan(string chatPath = "chat", string? chatSha256 = null) =>
        new(new Uri(_baseUri, chatPath), new Uri(_baseUri, "embedding"), Spec("LLM-4B.gguf", _chat, chatSha256), Spec("Embedding.gguf", _embedding));

    [Fact]
    public async Task Download_writes_both_verified_models_to_the_target()
    {
        var reports = new List<AssistantModelDownloadProgress>();
        using var downloader = new AssistantModelDownloadService(Target);

        // SyncProgress calls reports.Add immediately on the reporting thread. Progress<T> would
        // instead post to a captured context or the thread pool. As a result, every report is in
        // the list by the time DownloadAsync returns.
        await downloader.DownloadAsync(Plan(), new SyncProgress<AssistantModelDownloadProgress>(reports.Add), CancellationToken.None);

        Assert.Equal(_chat, File.ReadAllBytes(Target.LargeChatModelPath));
        Assert.Equal(_embedding, File.ReadAllBytes(Target.EmbeddingModelPath));
        // Both files must reach 100 percent, reported under the file numbers 1 and 2.
        Assert.Equal(new[] { 1, 2 }, reports.Where(p => p.Percentage == 100).Select(p => p.FileNumber).Distinct());
        // No temporary .download file may be left behind once the download has finished.
        Assert.Empty(Directory.GetFiles(_directory, "*.download"));
    }

    /// <summary>
    /// The three cases are: the right body with the hash "00", half a body followed by a dropped
    /// connection, and a route that answers 404.
    /// </summary>
    [Theory]
    [InlineData("chat", "00", "InvalidDownloadedFile")]
    [InlineData("cut/chat", null, "TransferInterrupted")]
    [InlineData("missing", null, "ServerResponseError")]
    public async Task Failed_download_has_its_kind_and_leaves_no_file(string chatPath, string? chatSha256, string kind)
    {
        using var downloader = new AssistantModelDownloadService(Target);

        var error = await Assert.ThrowsAsync<AssistantModelDownloadException>(
            () => downloader.DownloadAsync(Plan(chatPath, chatSha256), null, CancellationToken.None));

        // Kind is compared by its enum name, because the inline data holds strings.
        Assert.Equal(kind, error.Kind.ToString());
        // Not only the failed chat file is checked: the directory must hold nothing at all,
        // whether complete or partial.
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public async Task Integrity_check_refuses_a_file_whose_size_or_hash_differs()
    {
        var path = Path.Combine(_directory, "Embedding.gguf");
        File.WriteAllBytes(path, _embedding);
        var good = Spec("Embedding.gguf", _embedding);
        // The unchanged specification passes first, so each refusal below comes from the one field
        // changed with the with expression.
        await AssistantModelIntegrity.ValidateAsync([(path, good)], CancellationToken.None);

        async Task<AssistantLoadFailureKind> Refused(string file, AssistantModelSpecification spec) =>
            (await Assert.ThrowsAsync<AssistantLoadException>(() => AssistantModelIntegrity.ValidateAsync([(file, spec)], CancellationToken.None))).Kind;
        Assert.Equal(AssistantLoadFailureKind.CorruptModels, await Refused(path, good with { ExpectedSha256 = new string('0', 64) }));
        Assert.Equal(AssistantLoadFailureKind.CorruptModels, await Refused(path, good with { ExpectedBytes = _embedding.Length + 1 }));
        // A path that does not exist is reported as missing rather than corrupt.
        Assert.Equal(AssistantLoadFailureKind.MissingModels, await Refused(path + ".x", good));
    }

    [Theory]
    [InlineData(typeof(InvoiceDraftAssistantService))]
    [InlineData(typeof(QuoteDraftAssistantService))]
    public void Invoice_and_quote_drafts_read_lines_quantities_and_prices_from_the_model_answer(Type service)
    {
        // The answer puts a JSON object inside a think block and another in a fenced json block.
        // The assertions below show that only the fenced object is read. Numbers with a decimal
        // comma, or with apostrophe grouping and a CHF prefix, are parsed. An item whose texts are
        // all empty is dropped.
        var intent = ParseDraft(service, """
            <think>{ "items": "noch unklar" }</think>
            ```json
            {"customerQuery":"Muster AG","items":[
              {"query":"Beratung","quantity":"2,5","unit":"h","unitPrice":"CHF 1'250.50","discountPercent":10},
              {"query":"","freeText":""},
              {"freeText":"Montage vor Ort","quantity":3,"unitPrice":80}]}
            ```
            """);

        Assert.Equal("Muster AG", Read(intent, "CustomerQuery"));
        var lines = ((IEnumerable)Read(intent, "Items")!).Cast<object>().ToArray();
        // Properties are read by name, because the intent types are only known through reflection.
        // For example, 2,5 becomes 2.5 and CHF 1'250.50 becomes 1250.50.
        Assert.Equal(new object?[] { "Beratung", 2.5m, "h", 1250.50m, 10m }, new[] { "Query", "Quantity", "Unit", "UnitPrice", "DiscountPercent" }.Select(p => Read(lines[0], p)));
        Assert.Equal(new object?[] { "Montage vor Ort", 3m, 80m }, new[] { "FreeText", "Quantity", "UnitPrice" }.Select(p => Read(lines[1], p)));
        // Three items go in and two come out, because the empty second item is not kept.
        Assert.Equal(2, lines.Length);
        // Both text without JSON and JSON with a trailing comma throw InvalidDataException. The
        // exception reaches the test unwrapped because of how ParseDraft invokes the parser.
        Assert.Throws<InvalidDataException>(() => ParseDraft(service, "Dazu kann ich nichts sagen."));
        Assert.Throws<InvalidDataException>(() => ParseDraft(service, """{"items":[{"query":"Beratung",]}"""));
    }

    [Fact]
    public void Product_draft_reads_its_fields_from_the_model_answer()
    {
        // The text before the object is skipped. 150.- becomes 150, 8,1 % becomes 8.1, and the
        // string true becomes a bool.
        var draft = ParseDraft(typeof(ProductDraftAssistantService),
            """Vorschlag: {"sku":"BER-1","nameDe":"Beratung","unit":"h","unitPrice":"150.-","vatRate":"8,1 %","discountType":"percent","discountValue":5,"isPercentBased":"true"}""");

        Assert.Equal(new object?[] { "BER-1", "Beratung", "h", 150m, 8.1m, 5m, true },
            new[] { "Sku", "NameDe", "Unit", "UnitPrice", "VatRate", "DiscountValue", "IsPercentBased" }.Select(p => Read(draft, p)));
        // Unquoted keys are not accepted as JSON.
        Assert.Throws<InvalidDataException>(() => ParseDraft(typeof(ProductDraftAssistantService), "{ sku: BER-1 }"));
    }

    [Theory]
    [InlineData(typeof(InvoiceDraftAssistantService))]
    [InlineData(typeof(QuoteDraftAssistantService))]
    [InlineData(typeof(ProductDraftAssistantService))]
    public void A_price_the_request_states_with_cents_is_kept(Type service)
    {
        // ValidateExplicitUnitPrice is a private static method that takes the request text and a
        // proposed price.
        var validate = service.GetMethod("ValidateExplicitUnitPrice", BindingFlags.NonPublic | BindingFlags.Static)!;
        object? Validate(string request) => validate.Invoke(null, [request, (decimal?)12.5m]);

        // The request names 12.50, which equals the proposed 12.5, so the price is returned. With
        // 12.55 in the request, the result is null.
        Assert.Equal(12.5m, Validate("Beratung zu CHF 12.50 pro Stunde"));
        Assert.Null(Validate("Beratung zu CHF 12.55 pro Stunde"));
    }

    /// <summary>
    /// The service's own private parser: ParseResult(raw, ParseIntent) for invoice and quote,
    /// ParseResult(raw) for the product.
    /// </summary>
    private static object ParseDraft(Type service, string raw)
    {
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        var parse = service.GetMethod("ParseResult", flags)!;
        var parseIntent = service.GetMethod("ParseIntent", flags);
        // When the service has ParseIntent, it is turned into a Func<JsonElement, TIntent> and
        // ParseResult is closed over TIntent. The product service has no ParseIntent, so its
        // ParseResult takes the text alone.
        object[] arguments = parseIntent is null
            ? [raw]
            : [raw, Delegate.CreateDelegate(typeof(Func<,>).MakeGenericType(typeof(JsonElement), parseIntent.ReturnType), parseIntent)];
        // DoNotWrapExceptions lets an InvalidDataException from the parser reach Assert.Throws as
        // itself, rather than wrapped in a TargetInvocationException.
        return (parseIntent is null ? parse : parse.MakeGenericMethod(parseIntent.ReturnType))
            .Invoke(null, BindingFlags.DoNotWrapExceptions, null, arguments, null)!;
    }

    /// <summary>
    /// For a property that does not exist, GetProperty returns null and the call then throws a
    /// NullReferenceException, which fails the test.
    /// </summary>
    private static object? Read(object value, string property) => value.GetType().GetProperty(property)!.GetValue(value);

    /// <summary>
    /// The listener is closed first, so the serving loop ends before the files are deleted.
    /// </summary>
    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, so the download test sees every report as soon
    /// as the download returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
