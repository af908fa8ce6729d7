using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Connectors.Common.MessageRecording
{
    /// <summary>
    /// Interface for message recording manager.
    /// </summary>
    public interface IMessagePersistenceProvider
    {
        /// <summary>
        /// State of Message Recording Connector persistence provider.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Creates and initializes new database tables.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task CreateTablesIfMissingAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks if requested Message Recording exists in file system.
        /// </summary>
        /// <param name="recordingId">Message Recording Id to check if exists</param>
        /// <returns>Returns true if Message Recording Id exists</returns>
        Task<bool> DoesMessageRecordingExist(string recordingId);

        /// <summary>
        /// Get Message Recording primary key.
        /// </summary>
        /// <param name="recordingId">Message Recording Id for which we need to return primary key</param>
        /// <returns></returns>
        Task<int> GetMessageRecordingPrimaryKeyAsync(string recordingId);

        /// <summary>
        /// Returns the collection of MessageRecordingEntry objects for the provided Message Recording session and Digital Twin Model, within specified time interval, sorted by timestamp.
        /// </summary>
        /// <param name="recordingId">The Message Recording session unique id.</param>
        /// <param name="modelName">The Digital Twin Model name.</param>
        /// <param name="startingTimestamp">The time interval starting time.</param>
        /// <param name="endingTimestamp">The time interval ending time.</param>
        /// <returns>All records found withing specified time interval.</returns>
        Task<IQueryable<MessageRecordingEntry>> GetModelMessageRecordingEntriesAsync(string recordingId, string modelName, DateTimeOffset startingTimestamp, DateTimeOffset endingTimestamp);

        /// <summary>
        /// Returns the collection of MessageRecordingEntry objects within specified Message Recording session.
        /// </summary>
        /// <param name="recordingId">The Message Recording session unique id.</param>
        /// <returns>All records found within specified Message Recording session with no sorting applied.</returns>
        Task<IQueryable<MessageRecordingEntry>> GetMessageRecordingEntriesAsync(string recordingId, DateTimeOffset startingTimestamp, DateTimeOffset endingTimestamp);

        /// <summary>
        /// Save Message Recording entries to database.
        /// </summary>
        /// <param name="recordingId">The Message Recording session unique id.</param>
        /// <param name="parentRecordPK">The ModelMessageRecordingMetadata parent record primary key</param>
        /// <param name="partition">The ModelMessageRecordingMetadata parent record partition by name</param>
        /// <param name="recordingEntries">List of ModelMessageEntriesTable entries.</param>
        /// <returns></returns>
        Task SaveMessageRecordingEntriesAsync(string recordingId, int parentRecordPK, string partition, List<MessageRecordingEntry> recordingEntries);

        /// <summary>
        /// Get Message Recording metadata.
        /// </summary>
        /// <param name="recordingId">Returns a MessageRecordingMetadata from a specified Message Recording session.</param>
        /// <returns></returns>
        Task<MessageRecordingMetadata> GetMessageRecordingMetadataAsync(string recordingId);

        /// <summary>
        /// Gets metadata for all message recordings.
        /// </summary>
        /// <returns></returns>
        Task<IQueryable<MessageRecordingMetadata>> GetAllMessageRecordingsMetadataAsync();

        /// <summary>
        /// Save Message Recording metadata.
        /// </summary>
        /// <param name="messageRecordingMetadata">MessageRecordingMetadata to save.</param>
        /// <returns></returns>
        Task SaveMessageRecordingMetadataAsync(MessageRecordingMetadata messageRecordingMetadata);

        /// <summary>
        /// Delete a message recording session.
        /// </summary>
        /// <param name="recordingId">Message Recording Id to delete</param>
        /// <returns></returns>
        Task DeleteMessageRecordingAsync(string recordingId);

        /// <summary>
        /// Deletes all message recordings from storage.
        /// </summary>
        /// <returns></returns>
        Task DeleteAllMessageRecordingsAsync();
    }
}
