/*
 * Plain serializable data types for world events, with no behaviour: the configured event
 * definition and a list wrapper for it, a running instance with its participants, schedule
 * entries, and pending rewards gathered into one saved state file. EventNotice is the message body
 * that EventHud parses with JsonUtility. Its field names must match the JSON keys, because that
 * parser maps values by field name.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace SeeFight3D.Events
{
    [Serializable]
    public sealed class EventDef
    {
        public string id;
        public string name;
        public string description;
        public int objectiveCount;

        public bool enabled = true;
        /// <summary>
        /// Starts as an empty array, not null, so the field can be read without a null check.
        /// </summary>
        public string[] zones = new string[0];

        public float firstDelayMinutes = 10f;
        public float intervalMinutes = 60f;
        public float cooldownSeconds = 1200f;
        public float startingSeconds = 60f;
        public float durationSeconds = 900f;
        public float endingSeconds = 20f;
        public int minPlayers = 1;
        public int minLevel = 1;

        /// <summary>
        /// The HUD recognises the objectives "sink_boss" and "jolly" on notices. Any other value is
        /// shown as a plain sunk counter.
        /// </summary>
        public string objective = "sink_boss";
        public float nextWaveAtFraction = 0.75f;

        public string announceStarting;
        public string announceActive;
        public string announceWave;
        public string announceSuccess;
        public string announceFail;

        public EventSpawnDef[] spawns = new EventSpawnDef[0];

        public EventRewardDef reward = new EventRewardDef();
    }

    [Serializable]
    public sealed class EventDefList
    {
        public EventDef[] events = new EventDef[0];
    }

    // ============ runtime instance + persistence ============

    [Serializable]
    public sealed class EventParticipant
    {
        public string uid;
        public string name;
        public float damage;
        public int kills;
        public double firstSeen;
        public double lastSeen;
        public bool rewarded;
        public long gold;
        public long xp;
        public long pearls;
    }

    // One spawned instance of an event.
    [Serializable]
    public sealed class EventInstance
    {
        public string instanceId;
        public string eventId;
        /// <summary>
        /// Notices carry this state as its name. The HUD acts on "Starting", "Active", "Completed"
        /// and "Cancelled".
        /// </summary>
        public EventState state;
        public double createdAt;
        public double stateSince;
        public double activeAt, endsAt;
        public string startedBy = "schedule";
        public int wave;
        public int sunk, total;
        public int bossSunk, bossTotal;
        public string result = "";
        public int[] waveSunk = new int[0];
        /// <summary>
        /// Initialized to an empty list, so a new instance can accept participants without a null
        /// check.
        /// </summary>
        public List<EventParticipant> participants = new List<EventParticipant>();
    }

    [Serializable]
    public sealed class EventSchedule
    {
        public string eventId;
        public double nextAt;
        public double cooldownUntil;
    }

    [Serializable]
    public sealed class PendingReward
    {
        public string key;
        public string uid;
        public string eventName;
        public long gold, xp, pearls;
        public double createdAt;
        public int crewDays;
        public string crew = "";
    }

    [Serializable]
    public sealed class EventStateFile
    {
        public string realm;
        public double savedAt;
        public List<EventInstance> instances = new List<EventInstance>();
        public List<EventSchedule> schedule = new List<EventSchedule>();
        public List<PendingReward> pending = new List<PendingReward>();
        public List<string> rewardedKeys = new List<string>();
    }

    // Wire notice shared with the client HUD.
    [Serializable]
    public sealed class EventNotice
    {
        /// <summary>
        /// EventHud treats "restart", "announce" and "ended" specially. Any other kind is shown as
        /// a banner line and/or updates a card.
        /// </summary>
        public string kind;
        public string objective;
        public string eventId, instanceId, name, text;
        public string zone;
        public string state;              // EventState name
        /// <summary>
        /// The HUD counts down locally from the moment the notice arrives, clamping at zero.
        /// </summary>
        public float secondsLeft;
        public float x, z;
        /// <summary>
        /// Shown as "progress/total". For "sink_boss" the total is shown as at least 1.
        /// </summary>
        public int progress, total;
    }
}
