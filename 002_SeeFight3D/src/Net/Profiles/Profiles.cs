using System;

namespace SeeFight3D.Net.Profiles
{
	// One entry of the fleet's server list — a server instance
	// publishing itself.
	[Serializable]
	public sealed class OpsServerEntry
	{
		public int port;
		public string map;
		public string instance;
		public string snapshot;
		/// <summary>
		/// Age is carried as a float and its unit is not set here.
		/// </summary>
		public float age;
	}

	// One ownership claim: the key, the instance holding it, and its age.
	[Serializable]
	public sealed class OpsClaim
	{
		public string key;
		public string instance;
		/// <summary>
		/// Read together with key and instance to see who holds a claim and how fresh it is.
		/// </summary>
		public float age;
	}

	// What a server learns about the rest of the fleet.
	[Serializable]
	public sealed class OpsState
	{
		/// <summary>
		/// Kept as text; this type never parses it.
		/// </summary>
		public string utc;
		public OpsServerEntry[] servers;
		public OpsCommand[] commands;
		public OpsClaim[] claims;
	}
}
