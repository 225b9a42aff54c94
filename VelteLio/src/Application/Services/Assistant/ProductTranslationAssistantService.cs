/*
 * Translates a German product name and description into French, Italian and English, one language
 * at a time, and returns one ProductTranslation per target in the order of Targets. It first
 * checks that the assistant model is active, then reports progress as a percentage after each
 * language.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant
{
    internal sealed class ProductTranslationAssistantService
    {
        /// <summary>
        /// The order here sets both the order of the returned list and the order of the progress
        /// steps.
        /// </summary>
        private static readonly CustomerLanguage[] Targets =
        {
            CustomerLanguage.FR,
            CustomerLanguage.IT,
            CustomerLanguage.EN,
        };

        internal async Task<IReadOnlyList<ProductTranslation>> TranslateAsync(
            string nameDe,
            string descriptionDe,
            IProgress<int>? progress,
            CancellationToken cancellationToken)
        {
            AssistantModelFiles.ThrowIfInactive();

            // The name is trimmed, but the description is kept untouched because it may carry
            // rich-text markup.
            string sourceName = nameDe?.Trim() ?? string.Empty;
            string sourceDescription = descriptionDe ?? string.Empty;
            AssistantRichTextService textService = new();
            List<ProductTranslation> translations = new(Targets.Length);
            progress?.Report(0);

            for (int index = 0; index < Targets.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                CustomerLanguage language = Targets[index];
                string translatedName = string.Empty;
                string translatedDescription = string.Empty;
                if (!string.IsNullOrWhiteSpace(sourceName))
                {
                    string translation = await textService.TranslateAsync(sourceName, language, cancellationToken).ConfigureAwait(false);
                    // Any markup in the translated name is flattened to plain text.
                    translatedName = RichTextContent.ToPlainText(translation);
                }

                // The description is tested by its plain-text content, so markup with no words is
                // not translated; the translated result stays rich text.
                if (!string.IsNullOrWhiteSpace(RichTextContent.ToPlainText(sourceDescription)))
                {
                    translatedDescription = await textService.TranslateAsync(sourceDescription, language, cancellationToken).ConfigureAwait(false);
                }

                translations.Add(new ProductTranslation
                {
                    ProductId = 0,
                    Language = language,
                    Name = string.IsNullOrWhiteSpace(translatedName) ? sourceName : translatedName.Trim(),
                    Description = translatedDescription,
                });
                // With three targets, integer division reports 33, 66, then 100.
                progress?.Report((index + 1) * 100 / Targets.Length);
            }

            return translations;
        }
    }
}
