/*
 * Holds a unit's identity, its data port and its channel list, plus readiness tracking. Setting
 * IsReady to a different value raises a one-shot flag that the next read of StateChanged consumes,
 * so a poller sees each transition once.
 */
using CloudExport.DBLayer.Entities;
using System;
using System.Collections.Generic;
using DataPort = CloudExport.DataReader.DataPorts.DataPortBase;

namespace CloudExport.DataReader.Models
{
    public class Unit
    {
        private bool _isReady = false;
        private bool _stateChanged = false;
        private bool _dbUpdateRequired = false;
        public DataPort DataPort { get; init; }
        public int Id { get; set; }
        public int JobId { get; set; }
        public string Connection { get; set; }
        public string Name { get; set; }
        public string UId { get; set; }
        public List<Channel> Channels { get; set; }

        /// <summary>
        /// For Simplified mode only.Read will be used once it's true.
        /// </summary>
        public bool IsReady
        {
            get { return _isReady; }
            // Assigning the value it already holds leaves the flag untouched: going from false to
            // true sets it, but a second true does not.
            set { if (_isReady != value) { _isReady = value; _stateChanged = true; } }
        }

        public bool StateChanged
        {
            // Reading clears the flag, so a second read returns false until IsReady changes again.
            get { if (_stateChanged) { _stateChanged = false; return true; } else return false; }
        }

        public bool IsSwapped { get; set; }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private DateTime _lastUpdate = new();
        /// <summary>
        /// Defaults to DateTime.MinValue until assigned.
        /// </summary>
        public DateTime LastUpdate { get => _lastUpdate; set => _lastUpdate = value; }

        public Unit(DataPort dataPort, string connection, string name, string uid, List<Channel> channels)
        {
            DataPort = dataPort;
            Connection = connection;
            Name = name;
            UId = uid;
            Channels = channels;
        }
    }

  }
