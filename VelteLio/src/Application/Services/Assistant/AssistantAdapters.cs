/*
 * Declares the assistant's rich-text operations and the progress stages reported while drafting
 * invoices, quotes and products; product drafts have no record-matching stage.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services.Assistant;

internal enum AssistantRichTextOperation { Translate, Rewrite, Proofread }

internal enum InvoiceDraftStage { Preparing, LoadingModel, UnderstandingRequest, MatchingRecords, BuildingProposal, Completed }
internal enum QuoteDraftStage    { Preparing, LoadingModel, UnderstandingRequest, MatchingRecords, BuildingProposal, Completed }
internal enum ProductDraftStage  { Preparing, LoadingModel, UnderstandingRequest, BuildingProposal, Completed }
