/*
 * Reads, adds and updates the rows of one job's event table on one server. The constructor fixes
 * the connection and the table name. TryGetSavedEvents turns rows into EventType objects.
 * SaveEvent, UpdateEvent and DeleteEvent all pass the event through Values, which stamps its
 * modification time before the parameters are built. The table is created only by SaveEvent, so
 * reading from a job that has never saved an event fails in the query and returns false. A caller
 * can keep the latest ModificationDateTimeUTC it has seen and pass it back to fetch only later
 * changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace dmslib
{
    /// <summary>
    /// Events of a job in its {id}_Events table. Deleting marks an event deleted; every change sets
    /// ModificationDateTimeUTC so that readers can fetch only what changed.
    /// </summary>
    public class EventLogger
    {
        public class EventType
        {
            /// <summary>
            /// Stored as an int in TypeOfEvent; reading casts any stored number to this enum, so
            /// values other than 0, 1 and 2 come through unchanged.
            /// </summary>
            public enum Types { Event = 0, Warning = 1, Alarm = 2 }

            /// <summary>
            /// ID of the row. It stays 0 until SaveEvent or a read sets it, and it is the key that
            /// UpdateEvent and DeleteEvent match on.
            /// </summary>
            public int databaseID;
            public DateTime Datetime;
            public string Text = "";
            public string Parameters = "";
            public Types TypeOfEvent = Types.Event;
            public int EventState;
            public int MessageCode;
            public int SenderMessageID;
            public string SenderName = "";
            public string SenderUID = "";
            public DateTime SenderDateTimeUTC;
            public DateTime ModificationDateTimeUTC;
            public bool Deleted;
        }

        readonly DB db;
        readonly string table;

        public EventLogger(string jobIdentifier, MainData mainData, string serverIp)
        {
            db = new DB(DB.GetConnectionString(serverIp, mainData), mainData);
            table = DB.Q(jobIdentifier + "_Events");
        }

        /// <summary>
        /// The order of these columns fixes the reader indexes 0 to 12 used in TryGetSavedEvents.
        /// </summary>
        private const string Columns = "[ID],[DateTime],[EventText],[Parameters],[TypeOfEvent],[EventState],[MessageCode],[SenderMessageID],[SenderName],[SenderUID],[SenderDateTimeUTC],[ModificationDateTimeUTC],[IsDeleted]";

        public bool TryGetSavedEvents(out List<EventType> events)
        {
            // DateTime.MinValue is below the range of SQL Server datetime, so the other overload
            // maps it to the lowest datetime value and every row is returned.
            return TryGetSavedEvents(out events, DateTime.MinValue);
        }

        /// <summary>
        /// Events (deleted ones too) changed after modifiedAfterUtc, oldest first
        /// </summary>
        public bool TryGetSavedEvents(out List<EventType> events, DateTime modifiedAfterUtc)
        {
            // The list is created before the try, so on failure the caller gets an empty or partly
            // filled list along with false.
            events = new List<EventType>();
            try
            {
                // A row that was never modified counts as modified at the start of 1900, and any
                // cutoff before 1900 becomes the smallest datetime value. With the default cutoff
                // such rows are returned; with a cutoff from 1900 onward they are not.
                using (SqlConnection connection = db.Open())
                using (SqlCommand command = DB.Command(connection, "SELECT " + Columns + " FROM " + table +
                    " WHERE ISNULL([ModificationDateTimeUTC], '19000101') > @after ORDER BY [DateTime], [ID]", "@after", modifiedAfterUtc < new DateTime(1900, 1, 1) ? new DateTime(1753, 1, 1) : modifiedAfterUtc))
                using (SqlDataReader r = command.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Null integer columns read as 0 or Event, and a null IsDeleted reads as
                        // not deleted.
                        events.Add(new EventType()
                        {
                            databaseID = Convert.ToInt32(r.GetValue(0)),
                            Datetime = DB.Date(r, 1),
                            Text = DB.Text(r, 2),
                            Parameters = DB.Text(r, 3),
                            TypeOfEvent = r.IsDBNull(4) ? EventType.Types.Event : (EventType.Types)Convert.ToInt32(r.GetValue(4)),
                            EventState = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                            MessageCode = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6)),
                            SenderMessageID = r.IsDBNull(7) ? 0 : Convert.ToInt32(r.GetValue(7)),
                            SenderName = DB.Text(r, 8),
                            SenderUID = DB.Text(r, 9),
                            SenderDateTimeUTC = DB.Date(r, 10),
                            ModificationDateTimeUTC = DB.Date(r, 11),
                            Deleted = !r.IsDBNull(12) && Convert.ToBoolean(r.GetValue(12))
                        });
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                db.Log("TryGetSavedEvents", ex);
                return false;
            }
        }

        private object[] Values(EventType ev)
        {
            // This changes the passed event itself: the caller sees the new modification time and,
            // when no sender time was set, a sender time equal to it.
            ev.ModificationDateTimeUTC = DateTime.UtcNow;
            if (ev.SenderDateTimeUTC == default(DateTime)) ev.SenderDateTimeUTC = ev.ModificationDateTimeUTC;
            // Alternating parameter names and values. A null Text is sent as empty because
            // EventText is NOT NULL.
            return new object[] { "@id", ev.databaseID, "@dt", ev.Datetime, "@text", ev.Text ?? "", "@parameters", ev.Parameters, "@type", (int)ev.TypeOfEvent,
                "@state", ev.EventState, "@code", ev.MessageCode, "@senderMessageId", ev.SenderMessageID, "@senderName", ev.SenderName, "@senderUid", ev.SenderUID,
                "@senderDt", ev.SenderDateTimeUTC, "@modified", ev.ModificationDateTimeUTC, "@deleted", ev.Deleted };
        }

        /// <summary>
        /// Adds the event (creating the table if the job has none); databaseID gets the new row's ID
        /// </summary>
        public bool SaveEvent(EventType ev)
        {
            // One batch creates the table when OBJECT_ID finds none, inserts the row, then selects
            // the new identity. That selection is the only result set, so it is the value
            // ExecuteScalar returns.
            string sql = "IF OBJECT_ID(@tableName, N'U') IS NULL CREATE TABLE " + table + " ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [DateTime] datetime NOT NULL, " +
                "[EventText] nvarchar(200) NOT NULL, [Parameters] nvarchar(20) NULL, [TypeOfEvent] int NULL, [EventState] int NULL, [MessageCode] int NULL, [SenderMessageID] int NULL, " +
                "[SenderName] nvarchar(100) NULL, [SenderUID] nvarchar(100) NULL, [SenderDateTimeUTC] datetime NULL, [ModificationDateTimeUTC] datetime NULL, [IsDeleted] bit NULL); " +
                "INSERT INTO " + table + " ([DateTime],[EventText],[Parameters],[TypeOfEvent],[EventState],[MessageCode],[SenderMessageID],[SenderName],[SenderUID],[SenderDateTimeUTC],[ModificationDateTimeUTC],[IsDeleted]) " +
                "VALUES (@dt,@text,@parameters,@type,@state,@code,@senderMessageId,@senderName,@senderUid,@senderDt,@modified,@deleted); SELECT CAST(SCOPE_IDENTITY() AS int)";
            try
            {
                // The table name is added as the value checked by OBJECT_ID; the same string is
                // concatenated into CREATE TABLE and INSERT.
                List<object> values = new List<object>(Values(ev)) { "@tableName", table };
                using (SqlConnection connection = db.Open())
                using (SqlCommand command = DB.Command(connection, sql, values.ToArray()))
                {
                    ev.databaseID = Convert.ToInt32(command.ExecuteScalar());
                }
                return true;
            }
            catch (Exception ex)
            {
                db.Log("SaveEvent", ex);
                return false;
            }
        }

        public bool UpdateEvent(EventType ev)
        {
            // Every column of the row with the given ID is overwritten, so fields left at their
            // defaults replace the stored values.
            return db.Execute("UpdateEvent", "UPDATE " + table + " SET [DateTime] = @dt, [EventText] = @text, [Parameters] = @parameters, [TypeOfEvent] = @type, [EventState] = @state, " +
                "[MessageCode] = @code, [SenderMessageID] = @senderMessageId, [SenderName] = @senderName, [SenderUID] = @senderUid, [SenderDateTimeUTC] = @senderDt, " +
                "[ModificationDateTimeUTC] = @modified, [IsDeleted] = @deleted WHERE [ID] = @id", Values(ev));
        }

        /// <summary>
        /// Marks the event deleted
        /// </summary>
        public bool DeleteEvent(EventType ev)
        {
            // The row stays in the table. Because UpdateEvent stamps a new modification time,
            // readers that fetch changes after their last time get this event back with Deleted
            // true.
            ev.Deleted = true;
            return UpdateEvent(ev);
        }
    }
}
