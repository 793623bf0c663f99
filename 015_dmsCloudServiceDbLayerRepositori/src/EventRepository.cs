/*
 * Reads, inserts and updates rows of a job's events table, named job identifier + "_Events". Both
 * list queries wrap their select in an IF EXISTS check on sys.Tables, so the select runs only when
 * that table exists. Inserts and updates share one column layout: timestamps, the event type and
 * the flags are formatted into the SQL text, and the text fields are bound as Dapper parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using dmsCloudService.Common.Enums;
using dmsCloudService.Common.Providers;
using dmsCloudService.DbLayer.Entities;
using dmsCloudService.DbLayer.Repositories.Interfaces;

namespace dmsCloudService.DbLayer.Repositories
{
    public class EventRepository : Repository, IEventRepository
    {
        /// <summary>
        /// Slots: {0} escaped job identifier, {1} event DateTime, {2} numeric event type, {3} state
        /// code, {4} sender time, {5} modification time, {6} deleted bit.
        /// </summary>
        private const string InsertEventSql = @"
            INSERT INTO [dbo].[{0}_Events]
            ([DateTime]
            ,[EventText]
            ,[Parameters]
            ,[TypeOfEvent]
            ,[EventState]
            ,[MessageCode]
            ,[SenderMessageID]
            ,[SenderName]
            ,[SenderUID]
            ,[SenderDateTimeUTC]
            ,[ModificationDateTimeUTC]
            ,[IsDeleted])
            values
            ('{1}', @EventText, @Parameters, {2}, {3}, @MessageCode, @SenderMessageId, @SenderName, @SenderUId, '{4}', '{5}', {6});";

        /// <summary>
        /// {1} is the row Id used in the where clause, so each later slot is one higher than its
        /// counterpart in the insert template.
        /// </summary>
        private const string UpdateEventSql = @"
            update [dbo].[{0}_Events]
            set [DateTime] = '{2}',
                [EventText] = @EventText,
                [Parameters] = @Parameters,
                [TypeOfEvent] = {3},
                [EventState] = {4},
                [MessageCode] = @MessageCode,
                [SenderMessageID] = @SenderMessageId,
                [SenderName] = @SenderName,
                [SenderUID] = @SenderUId,
                [SenderDateTimeUTC] = '{5}',
                [ModificationDateTimeUTC] = '{6}',
                [IsDeleted] = {7}
            where Id = {1}";

        public EventRepository(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Returns rows whose ID is above lastProcessedId (written as a quoted literal). Passing
        /// the largest ID already handled fetches only later events, and the default 0 returns
        /// every row.
        /// </summary>
        public async Task<IEnumerable<Event>> GetEventsByJobIdentifier(string jobIdentifier, int lastProcessedId = 0)
        {
            var sql = $"IF EXISTS(SELECT 1 FROM sys.Tables WHERE  Name = @TableName AND Type = N'U') BEGIN " +
                      $"select * from [{EscapeIdentifier(jobIdentifier)}_Events] " +
                      $"where ID > '{lastProcessedId}' " +
                      $"END";

            // TableName is the unescaped name because the existence check compares it with the
            // catalog name, not with a bracketed identifier.
            return await LoadCollectionAsync<Event>(sql, new { TableName = $"{jobIdentifier}_Events" });
        }

        public async Task<IEnumerable<Event>> GetNewerEventsByJobIdentifierAndType(string jobIdentifier,
            EventType eventType, DateTime lastProcessedDateTime)
        {
            // Filters on the enum's integer value and on a ModificationDateTimeUTC strictly later
            // than the given time, so rows edited after the last pass are returned again.
            var sql = $"IF EXISTS(SELECT 1 FROM sys.Tables WHERE  Name = @TableName AND Type = N'U') BEGIN " +
                      $"select * from [{EscapeIdentifier(jobIdentifier)}_Events] " +
                      $"where TypeOfEvent = {(int)eventType} and ModificationDateTimeUTC > '{DateTimeProvider.Format(lastProcessedDateTime)}' " +
                      $"END";

            return await LoadCollectionAsync<Event>(sql, new { TableName = $"{jobIdentifier}_Events" });
        }

        /// <summary>
        /// When no row has the Id, QuerySingleOrDefault gives null.
        /// </summary>
        public async Task<Event?> GetEventByJobIdentifierAndId(string jobIdentifier, int eventId)
        {
            var sql = $"select * from {$"[{EscapeIdentifier(jobIdentifier)}_Events]"} " +
                      $"where Id = {eventId}";

            return await LoadSingleAsync<Event?>(sql);
        }

        public async Task InsertEvent(string jobIdentifier, DateTime dateTime, string eventText, string parameters, EventType type,
            string eventState, string messageCode, string senderMessageId, string senderName, string senderUId,
            DateTime senderDateTimeUtc, DateTime modificationDateTimeUtc, bool isDeleted)
        {
            // An eventState of exactly "inactive" is stored as 1; any other value, including null
            // or a different casing, is stored as 2. isDeleted becomes 1 or 0, and timestamps are
            // written with millisecond precision.
            var sql = string.Format(InsertEventSql, EscapeIdentifier(jobIdentifier), dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                (int)type, eventState == "inactive" ? 1 : 2,
                senderDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"), modificationDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                isDeleted ? 1 : 0);

            // MessageCode and SenderMessageId are bound as given, so a null reaches the database
            // as NULL; the other text fields fall back to empty strings.
            await ExecuteAsync(sql, new
            {
                EventText = eventText ?? string.Empty,
                Parameters = parameters ?? string.Empty,
                MessageCode = messageCode,
                SenderMessageId = senderMessageId,
                SenderName = senderName ?? string.Empty,
                SenderUId = senderUId ?? string.Empty
            });
        }

        public async Task UpdateEvent(string jobIdentifier, int id, DateTime dateTime, string eventText, string parameters, EventType type,
            string eventState, string messageCode, string senderMessageId, string senderName, string senderUId,
            DateTime senderDateTimeUtc, DateTime modificationDateTimeUtc, bool isDeleted)
        {
            // Applies the same conversions as InsertEvent, with id placed in slot {1}.
            var sql = string.Format(UpdateEventSql, EscapeIdentifier(jobIdentifier), id, dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                (int)type, eventState == "inactive" ? 1 : 2,
                senderDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"), modificationDateTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                isDeleted ? 1 : 0);

            await ExecuteAsync(sql, new
            {
                EventText = eventText ?? string.Empty,
                Parameters = parameters ?? string.Empty,
                MessageCode = messageCode,
                SenderMessageId = senderMessageId,
                SenderName = senderName ?? string.Empty,
                SenderUId = senderUId ?? string.Empty
            });
        }

        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
