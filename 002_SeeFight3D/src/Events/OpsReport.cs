using System;
using System.Collections.Concurrent;
using Unity.Collections;
using UnityEngine;

namespace SeeFight3D.Events
{
    [Serializable]
    public sealed class OpsHealth
    {
        public string map;          // active map id
        public string realm;        // normal, test, staging...
        public string instance;     // process instance id
        public string status;       // running, quitting, restarting
        public string version;      // build label from startup logs
        public int    port;
        public int    clients;
        public int    objects;      // NetworkObjects currently spawned
        public int    tickRate;
        public int    errors;       // Unity Debug.LogError since start
        public int    warnings;     // Unity Debug.LogWarning since start
        public float  uptime;
        public float  fps;
        /// <summary>
        /// Divided by the core count, so a full machine reads 100 whatever the number of cores.
        /// </summary>
        public float  cpu;          // process CPU percent, normalized by core count
        public float  ramMb;        // working set / RSS or managed allocations
        public float  frameMsAvg;   // simulation frame time over the last second
        public float  frameMsMax;
        /// <summary>
        /// The 100 ms threshold matches about ten frames at 100 fps.
        /// </summary>
        public int    stalls;       // frames slower than 100 ms
        public int    npcs;
        /// <summary>
        /// Capped at 20 entries, so older errors are dropped.
        /// </summary>
        public string[] lastErrors; // most recent error/exceptions, trimmed to 20 total
    }

    [Serializable]
    public sealed class OpsPlayer
    {
        public string uid;
        public string account;      // auth account, never in the map payload itself
        public string name;
        public string ship;
        public string rank;
        public string map;          // active map id
        public string status;       // online, suspended, banned, new
        public int    level;
        public int    eliteLevel;
        public int    clientId;
        public float  hp;
        public float  maxHp;
        public float  x;
        public float  z;
        public float  ping;
    }

    [Serializable]
    public sealed class OpsEvent
    {
        public string instanceId;
        public string eventId;
        public string name;
        public string state;        // armed, active, won, failed, cancelled
        public string result;       // won, failed, cancelled
        /// <summary>
        /// Empty means the boss cell is not fixed yet; the probe reads cells in the same text form
        /// as zones.
        /// </summary>
        public string zones;        // empty means no fixed boss cell yet
        public string objective;
        public string startedBy;
        public double createdAt;
        public double activeAt;
        /// <summary>
        /// Zero while the event is armed or run manually, so do not read 0 as a time that has
        /// passed.
        /// </summary>
        public double endsAt;       // Unix attempt deadline, 0 while armed/manual
        public float  secondsLeft;
        public int    wave;
        public int    sunk;
        public int    total;
        public int    bossSunk;
        public int    bossTotal;
        public int    npcsAlive;
        public int    participants;
        public string[] top;
    }

    [Serializable]
    public sealed class OpsEventDef
    {
        public string id;
        public string name;
        public string description;
        public string zones;
        public string objective;
        public bool   enabled;
        public float  nextIn;
        public float  cooldownIn;
        public float  intervalMinutes;
        public float  durationSeconds;
    }

    [Serializable]
    public sealed class OpsFeed
    {
        /// <summary>
        /// Only ever increases, so a reader can skip entries with a seq it has already seen.
        /// </summary>
        public int    seq;          // server sequence id, monotonically increasing
        public string utc;          // ISO 8601 timestamp from the logger
        public string kind;         // info, warn, error on sea, player or event events
        public string text;
    }

    /// <summary>One output, read by the control panel only.</summary>
    [Serializable]
    public sealed class OpsSnapshot
    {
        public string utc;
        public OpsHealth server;
        /// <summary>
        /// Offline players are included as well, so this array can be larger than the clients
        /// count.
        /// </summary>
        public OpsPlayer[] players;     // every player, online or not
        public OpsEvent[] events;       // currently live events
        public OpsEventDef[] definitions; // registry with next-trigger countdown
        public OpsFeed[] feed;          // most recent, trimmed to ~40 entries
        public OpsMap[] maps;           // active maps plus templates
        public OpsNpc[] npcs;           // trimmed NPC and event-participant list
        public string[] validation;     // labeled checks, including World dependencies
        public OpsJolly jolly;          // today's Jolly Roger Day and the stock
    }

    /// <summary>One day of the Jolly Roger Day calendar: its occasion, the
    /// countries and whether it is on.</summary>
    [Serializable]
    public sealed class OpsJollyDay
    {
        public string key;          // yyyy-MM-dd
        public string occasion;     // empty when no day falls on it
        public string countries;
        public bool   enabled;
        /// <summary>
        /// When set, the occasion picks the ship pool instead of the weekday.
        /// </summary>
        public bool   yearly;       // the occasion, not the weekday, picks the pool
    }

    [Serializable]
    public sealed class OpsJolly
    {
        public bool     running;
        public string   mode;       // natural, preview or off
        public string   today;      // yyyy-MM-dd the server sails by, or what would fly
        public string   occasion;   // empty on an ordinary day
        /// <summary>
        /// Empty while a day is running, so check running before reading it.
        /// </summary>
        public string   next;       // empty while one is running
        /// <summary>
        /// Unix seconds held as text, so a client can compute its clock offset.
        /// </summary>
        public string   serverTime; // unix seconds, for a client's own clock
        public int      nextInDays;
        public int      wrecks;
        public string[] ships;     // the evening's own ships, names for the panel
        public string[] nextShips; // the ships of the day named next
        public OpsJollyDay[] days;
    }
}
