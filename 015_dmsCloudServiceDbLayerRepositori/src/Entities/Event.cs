/*
 * Holds one row of a job's event table. It carries the event's text, type and state, the sender
 * that reported it, and a UTC modification time and deleted flag. Most of its columns may be null.
 */
using System;

namespace dmsCloudService.DbLayer.Entities
{
    /// <summary>
    /// Row of [{job}_Events]
    /// </summary>
    public class Event
    {
        public int Id { get; set; }

        public DateTime DateTime { get; set; }

        public string EventText { get; set; }

        public string Parameters { get; set; }

        /// <summary>
        /// This is nullable, so a row may have no type. Where it is set, it holds an EventType
        /// value from 0 to 2.
        /// </summary>
        public int? TypeOfEvent { get; set; }

        public int? EventState { get; set; }

        public int? MessageCode { get; set; }

        public int? SenderMessageID { get; set; }

        public string SenderName { get; set; }

        public string SenderUID { get; set; }

        public DateTime? SenderDateTimeUTC { get; set; }

        public DateTime ModificationDateTimeUTC { get; set; }

        public bool? IsDeleted { get; set; }
    }
}
