/*
 * Declares reading a job's events after an id, newer than a time for one type, or singly by id,
 * and writing them with all their columns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.Common.Enums;
using dmsCloudService.DbLayer.Entities;

namespace dmsCloudService.DbLayer.Repositories.Interfaces
{
    public interface IEventRepository
    {
        /// <summary>
        /// When the caller gives no lastProcessedId, it defaults to 0.
        /// </summary>
        Task<IEnumerable<Event>> GetEventsByJobIdentifier(string jobIdentifier, int lastProcessedId = 0);

        Task<IEnumerable<Event>> GetNewerEventsByJobIdentifierAndType(string jobIdentifier,
            EventType eventType, DateTime lastProcessedDateTime);

        Task<Event> GetEventByJobIdentifierAndId(string jobIdentifier, int eventId);

        /// <summary>
        /// Event state, message code and sender message id are strings here, although Event stores
        /// them as nullable ints. The type arrives as an EventType, and the sender time is a
        /// non-nullable DateTime.
        /// </summary>
        Task InsertEvent(string jobIdentifier, DateTime dateTime, string eventText, string parameters, EventType type,
            string eventState, string messageCode, string senderMessageId, string senderName, string senderUId,
            DateTime senderDateTimeUtc, DateTime modificationDateTimeUtc, bool isDeleted);

        /// <summary>
        /// Takes the same fields as InsertEvent, plus the id of the row to change.
        /// </summary>
        Task UpdateEvent(string jobIdentifier, int id, DateTime dateTime, string eventText, string parameters, EventType type,
            string eventState, string messageCode, string senderMessageId, string senderName, string senderUId,
            DateTime senderDateTimeUtc, DateTime modificationDateTimeUtc, bool isDeleted);
    }
}
