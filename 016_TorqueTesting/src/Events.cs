/*
 * Keeps a local copy of a job's saved events, fetched from an EventLogger by modification time,
 * and uses it to decide whether a new event updates an existing one with the same message code or
 * is saved as new. Each AddOrModifyEvent refreshes the copy first, so the lookup sees events
 * stored since the previous call.
 */
using dmslib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorqueTesting
{
    public class Events
    {
        EventLogger eventLogger;
        List<EventLogger.EventType> eventList = new List<EventLogger.EventType>();
        DateTime previousReadEventsTimeStamp = new DateTime();

        public Events(string jobIdentifier, MainData mainData, string server)
        {
            eventLogger = new EventLogger(jobIdentifier, mainData, server);
        }
        private void ReadEvents()
        {
            // Only events modified since the newest timestamp seen so far are requested; entries
            // are replaced by databaseID, so an event returned twice is not duplicated.
            if (eventLogger.TryGetSavedEvents(out List<EventLogger.EventType> returnedEvents, previousReadEventsTimeStamp))
            {
                if (returnedEvents.Count > 0)
                {
                    foreach (var ev in returnedEvents)
                    {
                        if (ev.ModificationDateTimeUTC > previousReadEventsTimeStamp)
                            previousReadEventsTimeStamp = ev.ModificationDateTimeUTC;
                        int index = eventList.FindIndex(x => x.databaseID == ev.databaseID);
                        if (index != -1)
                            eventList[index] = ev;
                        else
                            eventList.Add(ev);
                    }
                }
            }
        }
        public bool AddOrModifyEvent(EventLogger.EventType newEvent)
        {
            ReadEvents();
            // A message code of 0 never matches, so such events are always saved as new. The
            // matched object is the cached instance and is edited in place before UpdateEvent.
            if (CheckIfEventExists(newEvent, out EventLogger.EventType existingEvent))
            {
                existingEvent.Datetime = newEvent.Datetime;
                existingEvent.Text = newEvent.Text;
                return eventLogger.UpdateEvent(existingEvent);
            }
            else
            {
                return eventLogger.SaveEvent(newEvent);
            }
        }
        private bool CheckIfEventExists(EventLogger.EventType ev, out EventLogger.EventType existingEvent)
        {
            int index = eventList.FindIndex(x => x.MessageCode == ev.MessageCode && ev.MessageCode != 0);
            if (index != -1)
                existingEvent = eventList[index];
            else
                existingEvent = null;
            return index != -1;
        }
    }
}
