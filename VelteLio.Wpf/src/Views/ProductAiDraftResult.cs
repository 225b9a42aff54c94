/*
 * Pairs one product with a read-only list of its translations as a single value.
 */
using System.Collections.Generic;
using VelteLio.Domain;

namespace VelteLio.Wpf.Views;

internal sealed record ProductAiDraftResult(Product Product, IReadOnlyList<ProductTranslation> Translations);
