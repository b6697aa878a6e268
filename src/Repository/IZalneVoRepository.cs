/*
 * Declares the local store contract. Analyzer codes are homologated to LIS results. Raw messages
 * and results are persisted. Outbound queue items are saved, loaded per analyzer alias, and marked
 * sent or errored.
 */
using ZalneVo.Core.Models;

namespace ZalneVo.Core.Repository;

public interface IZalneVoRepository
{
    /// <summary>
    /// Homologates an analyzer result code to LIS resultId.
    /// Returns null if homologation not found.
    /// </summary>
    Task<HomologatedResult?> HomologateAsync(
        string analyzerType, string analyzerAlias,
        string testCode, string resultCode,
        string suffix = "");

    Task<List<HomologationEntry>> GetAnalyzerHomologationsAsync(string analyzerType, string analyzerAlias);
    Task SaveInboundMessageAsync(string rawMessage, string analyzerAlias, string analyzerType);
    /// <summary>
    /// The long returned here has the same type as the idResult taken by both MarkResult methods.
    /// </summary>
    Task<long> SaveResultAsync(LaboratoryResult result);
    /// <summary>
    /// The long returned here has the same type as the idQueue taken by the MarkQueueItem methods.
    /// </summary>
    Task<long> SaveQueueItemAsync(OutboundQueueItem item);
    Task MarkQueueItemSentAsync(long idQueue);
    Task MarkQueueItemErrorAsync(long idQueue, string errorMessage);
    Task<List<OutboundQueueItem>> LoadPendingQueueAsync(string analyzerAlias);
    Task MarkResultSentAsync(long idResult);
    Task MarkResultNotHomologatedAsync(long idResult);
}
