/*
 * Server-side captain actions on the boat object, and the client RPCs that answer them. Client
 * requests (tavern, leaving the sea, shop) arrive as server RPCs that return early when Guard
 * refuses, then change Captain.Profile and write ledger entries. ServerRefresh then copies the
 * profile into the networked mirror fields that the public readers expose. Renown, XP and
 * pirate-rank changes fire owner-side events through client RPCs, and map travel and logout hand
 * control to the client or drop the connection. The logout countdown lives in _leaveAt and is
 * advanced by ServerLeaveTick.
 */
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Combat;
using SeeFight3D.Combat.Fx;
using SeeFight3D.Net.Security;

namespace SeeFight3D.Net.Profiles
{
    /// <summary>
    /// The boat-intrinsic story: profile identity, balances, ship state, shop, harbor.
    /// Always on the boat object (with ShipLoadout/ShipHullHealth) so the same object
    /// carries through every zone; only server code fills it in.
    /// </summary>
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        [ServerRpc]
        void TavernServerRpc()
        {
            var ship = GetComponent<ShipLoadout>();
            var hp = GetComponent<ShipHullHealth>();
            // The checks run in a fixed order: berth, combat, gold, then full hull. A broke
            // captain with a sound hull is told about gold, not the hull.
            if (!Guard("Tavern", 2f, 4f)) return;
            if (Captain == null) return;
            if (!TavernCatalog.AtBerth(transform.position))
            {
                if (ship != null) ship.ServerNotice("Tie up at The Salty Lantern first.", false);
                return;
            }
            if (hp != null && hp.InCombat)
            {
                if (ship != null) ship.ServerNotice("In combat: no time for a drink.", false);
                return;
            }
            var d = Captain.Profile;
            if (d.gold < TavernCatalog.GrogCost)
            {
                if (ship != null) ship.ServerNotice("Not enough gold for a grog.", false);
                return;
            }
            // The hull counts as sound within half a point of MaxHp, so with MaxHp 1000, Hp 999.6
            // is refused and no gold is taken.
            if (hp != null && hp.Hp >= hp.MaxHp - 0.5f)
            {
                if (ship != null) ship.ServerNotice("Your hull is already sound.", false);
                return;
            }
            // Gold is deducted before the heal, and nothing below this point can refuse the
            // purchase.
            d.gold -= TavernCatalog.GrogCost;
            Captain.Ledger("tavern", "grog,gold:-50");
            ServerLog("paid", "A grog at The Salty Lantern: 50 gold.");
            // The heal is a fraction of MaxHp added to the current Hp, not a fraction of the
            // damage taken.
            if (hp != null) hp.ServerSetHp(hp.Hp + hp.MaxHp * TavernCatalog.GrogHullFraction);
            Captain.Dirty = true;
            if (ship != null) ship.ServerNotice(
                "A grog at The Salty Lantern: the crew patches the hull  (+25% hull, -50 gold)",
                true);
            // Pushes the new gold balance to the networked mirror so the client sees the charge.
            ServerRefresh();
            return;
        }

        // ----- Renown: the sailing reward. Grades are monotonic, so we pay
        //       every grade crossed (a mass hit can jump two at once).
        void ServerGrantRenown(long amount)
        {
            // Zero or negative grants do nothing, so renown can't be lowered through this path.
            if (amount <= 0 || Captain == null) return;
            var d = Captain.Profile;
            int before = RankCatalog.RenownGrade(d.renown);
            d.renown += amount;
            int after = RankCatalog.RenownGrade(d.renown);
            Captain.Ledger("renown", $"renown:+{amount}");
            Captain.Hall("renown", amount);
            // Each grade crossed is paid once: going from grade 2 to grade 4 runs g = 3 and g = 4.
            // A grade-up ledger line is written even when that grade carries no reward.
            for (int g = before + 1; g <= after; g++)
            {
                Captain.Ledger("renown_grade", $"grade:{g}");
                var (gold, pearls) = RankCatalog.RankReward(g);
                if (gold > 0 || pearls > 0)
                {
                    d.gold += gold;
                    d.pearls += pearls;
                    Captain.Ledger("rank_reward", $"grade:{g},gold:+{gold},pearls:+{pearls}");
                    ServerLog("rank", $"Renown grade {g} reached.");
                    if (gold > 0) ServerLog("received", $"You received {gold:N0} x Gold.");
                    if (pearls > 0) ServerLog("received", $"You received {pearls:N0} x Pearls.");
                    GetComponent<ShipLoadout>()?.ServerNotice(
                        $"Renown grade {g}: +{gold:N0} gold, +{pearls:N0} pearls", true);
                }
            }
        }

        /// <summary>Owner-side hook for the rank-up banner.</summary>
        public static event System.Action<int> RankUp;

        [ClientRpc]
        void RankUpClientRpc(int rank)
        {
            // The RPC goes to every client, but only the owning client raises the banner event.
            if (!IsOwner) return;
            RankUp?.Invoke(rank);
            var (gold, pearls) = RankCatalog.RankReward(rank);
            // The reward suffix depends only on gold, so a grade that gives only pearls logs no
            // reward text.
            string reward = gold > 0 ? $"  ·  +{gold:N0} gold, +{pearls:N0} pearls" : "";
            Debug.Log($"[SeeFight3D] Rank up: {rank} {RankCatalog.Name(rank)}{reward}");
        }

        void Grant(long xp, long elp, long gold, string reason)
        {
            // Captain is not checked for null here, unlike the other server methods in this file.
            var d = Captain.Profile;
            int oldElite = d.eliteLevel;
            var boat = GetComponent<ShipLoadout>();
            // Boat multipliers apply only to positive amounts, and Math.Round uses banker's
            // rounding: 10 xp at 1.25 gives 12.5, which rounds to 12. Negative amounts pass
            // through unscaled.
            if (xp > 0 && boat != null) xp = (long)System.Math.Round(xp * boat.XpMultiplier);
            if (elp > 0 && boat != null) elp = (long)System.Math.Round(elp * boat.ElpMultiplier);
            d.xp += xp;
            d.elitePoints += elp;
            d.gold += gold;
            Captain.Hall("xp", xp);
            // ---- Elite track: levels come from elitePoints
            d.eliteLevel = EconomyCatalog.EliteLevelOf(d.elitePoints);
            // With a reason the grant is ledgered and logged to the player; without one it only
            // goes into the XP and ELP counters.
            if (reason != null)
            {
                Captain.Ledger(reason, $"xp:+{xp},gold:+{gold}");
                if (gold > 0) ServerLog("received", $"You received {gold:N0} x Gold.");
                if (xp > 0) ServerLog("received", $"You received {xp:N0} XP (experience points).");
            }
            else
            {
                Captain.Count("xp", xp);
                Captain.Count("elp", elp);
            }
            if (d.eliteLevel > oldElite)
            {
                ServerLog("rank", $"You reached elite level {d.eliteLevel}.");
            }
            if (d.eliteLevel > oldElite) LevelUpClientRpc(true, d.eliteLevel);
            ServerRefresh();
        }

        /// <summary>Owner-side hooks for the level-up banner (HUD subscribes).</summary>
        public static event System.Action<bool, int> LevelUp;

        // ---- Map edge travel: same boat object, the scene moves under it ----
        public bool TravelPending { get; private set; }

        /// <summary>Server: we are past the scene edge, into `target`. Park the
        /// profile at `arrive`, tell the owning client to walk into the new scene.</summary>
        public void ServerTravelEdge(SeeFight3D.World.Maps.MapDefinition target,
            SeeFight3D.World.Maps.EdgeDir leaving, Vector3 arrive, float yaw)
        {
            // TravelPending is set here and never cleared in this file, so repeat edge crossings
            // are ignored once travel starts.
            if (!IsServer || Captain == null || TravelPending || target == null) return;
            TravelPending = true;
            var d = Captain.Profile;
            // arrival data describes "approaching target via this edge" so a
            // relogin at either end spawns at the established approach point
            d.arrivalMap = target.id;
            d.arrivalGate = "edge";
            d.arrivalX = arrive.x;
            d.arrivalZ = arrive.z;
            d.arrivalYaw = yaw;
            GetComponent<SeeFight3D.Ships.ShipMotor>()?.ServerHalt();
            Captain.Ledger("travel", $"{SeeFight3D.World.Maps.MapSession.CurrentMapId}->{target.id}@{leaving}");
            Debug.Log($"[SeeFight3D] {d.name} sails off the {leaving} edge into {target.id}, " +
                      $"arriving at ({arrive.x:0},{arrive.z:0})");
            // The RPC is addressed only to the owner's client id, and the IsOwner check in the
            // handler guards it as well.
            TravelClientRpc(target.id, new ClientRpcParams
            {
                Send = new ClientRpcSendParams { TargetClientIds = new[] { OwnerClientId } }
            });
        }

        [ClientRpc]
        void TravelClientRpc(string targetMap, ClientRpcParams _ = default)
        {
            if (!IsOwner) return;
            // An unknown map id does nothing on the client, while the server still has
            // TravelPending set.
            var t = SeeFight3D.World.Maps.MapCatalog.Load()?.Get(targetMap);
            if (t != null) SeeFight3D.World.Maps.MapTravel.Begin(t);
        }

        [ClientRpc]
        void LevelUpClientRpc(bool elite, int level)
        {
            // The effect plays on every client that has naval effects available; the HUD event
            // fires only for the owner.
            if (NavalFx.Available)
                AmmoFx.Ensure().LevelUp(transform, elite); // for everyone watching
            if (IsOwner) LevelUp?.Invoke(elite, level);
        }

        // ----- refresh mirror (server, on ApplyState and after loot) -----

        public void ServerRefresh()
        {
            if (!IsServer || Captain == null) return;
            var d = Captain.Profile;
            // A null uid or name becomes an empty string. Names are cut to 60 characters and
            // designs to 30 before they go into network variables.
            _uid.Value = d.uid ?? "";
            _name.Value = Clip(d.name, 60);
            _design.Value = Clip(d.activeDesign, 30);
            _level.Value = d.level;
            _eliteLevel.Value = d.eliteLevel;
            _renown.Value = d.renown;
            _pirateRank.Value = RankCatalog.RankOf(d);
            // Deck counts are squeezed into a byte, so 300 is sent as 255 and -1 as 0.
            _goldDecks.Value = (byte)Mathf.Clamp(d.goldDecks, 0, 255);
            _eliteDecks.Value = (byte)Mathf.Clamp(d.eliteDecks, 0, 255);
            _xp.Value = d.xp;
            _elp.Value = d.elitePoints;
            _gold.Value = d.gold;
            _pearls.Value = d.pearls;
            _crystals.Value = d.crystals;
            _mojo.Value = d.mojoFlasks;
            _quests.Value = ServerQuestJson(d);
        }

        /// <summary>Pull live boat state into the profile (disconnect / world save).</summary>
        public void ServerPullInto(ProfileData p)
        {
            var ls = GetComponent<ShipLoadout>();
            // Only the loadout writes into the profile; without a ShipLoadout the profile stays as
            // it is.
            if (ls != null) ls.ServerSaveInto(p);
        }

        static string Clip(string s, int n) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) : s);

        // ----- market pricing (shared shop): ceil(unit100 * n / 100), round up -----

        /// <summary>Ceil per-100-shot price for n shots.</summary>
        public static long AmmoPrice(LoadoutEntry e, long shots) =>
            e != null && shots > 0 ? (e.PricePer100 * shots + 99) / 100 : 0;

        /// <summary>Largest batch that fits the captain's purse for this entry.</summary>
        public static long MaxAffordableShots(LoadoutEntry e, ProfileData p)
        {
            if (e == null || p == null || e.PricePer100 <= 0) return 0;
            // Any currency other than gold or pearls counts as a zero balance, so nothing is
            // affordable.
            long bal = (e.PriceCurrency == Currency.Gold) ? p.gold :
                       (e.PriceCurrency == Currency.Pearls) ? p.pearls : 0;
            // This is the inverse of AmmoPrice: 250 gold at 7 per 100 gives 25000 / 7 = 3571
            // shots, which AmmoPrice prices at exactly 250. The result is capped at MaxAmmoOrder.
            return System.Math.Min(MaxAmmoOrder, bal * 100 / e.PricePer100);
        }

        // ----- readers -----
        public long Renown => _renown.Value;        // honor score (victories)
        /// <summary>
        /// An unranked value of 0 reads as rank 1 here.
        /// </summary>
        public int Rank => Mathf.Clamp(_pirateRank.Value, 1, RankCatalog.MaxRank);
        public int RenownGrade => RankCatalog.RenownGrade(_renown.Value);

        /// <summary>Server: set the live rank (from the daily standings job);
        /// notify the owner when it changes.</summary>
        public void ServerSetPirateRank(int rank)
        {
            // Non-positive ranks are ignored, and an unchanged rank returns before any ledger
            // entry or refresh.
            if (!IsServer || Captain == null || rank <= 0) return;
            var d = Captain.Profile;
            int old = d.pirateRank;
            if (old == rank) return;
            d.pirateRank = rank;
            // The best rank and rank history grow only on a new best, so a later drop leaves
            // highestRank untouched.
            if (rank > d.highestRank)
            {
                long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                d.highestRank = rank;
                d.highestRankUnix = now;
                d.rankHistory ??= new System.Collections.Generic.List<RankStep>();
                d.rankHistory.Add(new RankStep { rank = rank, atUnix = now });
            }
            Captain.Ledger("pirate_rank", $"rank:{old}->{rank}");
            ServerLog("rank", "Your pirate rank is now " + RankCatalog.Name(System.Math.Max(1, rank)) + ".");
            // Here a larger number counts as a rise. Going from unranked (0) to a rank gives no
            // banner, and only a drop sends the "moved ahead" notice.
            if (rank > old && old > 0) RankUpClientRpc(rank);
            else if (rank < old)
                GetComponent<ShipLoadout>()?.ServerNotice(
                    $"Today's ranking: " + RankCatalog.Name(rank) + " (other captains moved ahead)", false);
            ServerRefresh();
            ServerSendSnapshot(); // live HUD
        }
        public int GoldDecks => _goldDecks.Value;
        public int EliteDecks => _eliteDecks.Value;
        public Vector3 Harbor => IsServer ? HarborCentre : _harbor.Value;
        public double LeaveAt => _leaveAt.Value;          // >0 while logging out

        // logout: 30 s at sea, being shot at cancels
        public float LeaveSecondsLeft =>
            _leaveAt.Value <= 0 || NetworkManager == null
                ? 0f : (float)System.Math.Max(0, _leaveAt.Value - NetworkManager.ServerTime.Time);

        [ServerRpc]
        public void LeaveSeaServerRpc(bool devNow = false)
        {
            var hp = GetComponent<ShipHullHealth>();
            var ship = GetComponent<ShipLoadout>();
            if (!Guard("LeaveSea", 1f, 3f)) return;
            // A second press while counting down cancels the logout instead of restarting it.
            if (_leaveAt.Value > 0) // press again to stay
            {
                _leaveAt.Value = 0;
                if (ship != null) ship.ServerNotice("You stay at sea", true);
                return;
            }
            // A sunk ship may leave even while flagged in combat.
            if (hp != null && hp.InCombat && !hp.IsSunk)
            {
                if (ship != null) ship.ServerNotice("In combat: you cannot leave the sea yet.", false);
                return;
            }
            if (devNow && ProfileArgs.Has("--dev-cheats")) { ServerLeaveNow(); return; }
            // The start time is kept in local Time.time so ServerLeaveTick can compare it with
            // hull hit times. The deadline itself uses the network server time.
            _leaveStartedAt = Time.time;
            _leaveAt.Value = NetworkManager.ServerTime.Time + LogoutSeconds;
            if (ship != null) ship.ServerNotice($"Leaving the sea in {LogoutSeconds:0} s: any attack stops it", true);
        }

        /// <summary>Server: called by other systems when the player acts (banking
        /// action, ship change, new loot decision): stop the logout countdown with a notice.</summary>
        public void ServerActionCancelsLeave(string what)
        {
            // With no countdown running this does nothing, so callers can call it on every action.
            if (!IsServer || _leaveAt.Value <= 0) return;
            _leaveAt.Value = 0;
            GetComponent<ShipLoadout>()?.ServerNotice("Leaving stopped: you " + what, false);
        }

        void ServerLeaveTick()
        {
            if (_leaveAt.Value <= 0) return;
            var hp = GetComponent<ShipHullHealth>();
            // Any attack or hit after the countdown began cancels it, unless the ship is already
            // sunk.
            if (hp != null && !hp.IsSunk &&
                (hp.LastAttackedTime > _leaveStartedAt || hp.LastHitTime > _leaveStartedAt))
            {
                _leaveAt.Value = 0;
                GetComponent<ShipLoadout>()?.ServerNotice("Leaving stopped: you are under attack", false);
                return;
            }
            if (NetworkManager.ServerTime.Time >= _leaveAt.Value)
            {
                // The deadline is cleared before the disconnect so the next tick can't trigger a
                // second leave.
                _leaveAt.Value = 0;
                ServerLeaveNow();
            }
        }

        void ServerLeaveNow()
        {
            var hp = GetComponent<ShipHullHealth>();
            if (Captain != null)
            {
                Captain.Ledger("logout", "leave_sea");
                // At sea out there, the unit lingers as the bank's sinkable wreck;
                // in a port/station scene the disconnect path parks normally.
                if (SeeFight3D.World.Maps.SeaWorld.Active && hp != null && !hp.IsSunk)
                {
                    var here = GetComponent<ShipLoadout>();
                    Vector3 at = transform.position; float yaw = transform.eulerAngles.y;
                    // Without a loadout the transform's spot is stored; with one, the sea position
                    // is saved only when ServerSeaSpot returns true.
                    if (here == null || here.ServerSeaSpot(out at, out yaw))
                    {
                        Captain.Profile.seaAt = SeeFight3D.World.Maps.MapSession.CurrentMapId;
                        Captain.Profile.seaX = at.x; Captain.Profile.seaZ = at.z;
                        Captain.Profile.seaYaw = yaw;
                    }
                }
            }
            Debug.Log($"[SeeFight3D] Captain {OwnerClientId} leaves the sea (logout)");
            // The profile fields above are set before the disconnect, so the disconnect path sees
            // the stored sea spot.
            NetworkManager.DisconnectClient(OwnerClientId, "logout");
        }

        public bool InHarbor
        {
            get
            {
                var p = transform.position;
                var h = Harbor;
                // Only horizontal distance counts, and comparing squared lengths avoids a square
                // root.
                var flat = new Vector3(p.x, 0, p.z) - new Vector3(h.x, 0, h.z);
                return flat.sqrMagnitude < HarborRadius * HarborRadius;
            }
        }

        public void Shop(ShopOp op, string id, int level, int amount)
        {
            // Only the spawned owner sends the request; a null id is sent as an empty string.
            if (IsSpawned && IsOwner) ShopServerRpc((byte)op, id ?? "", level, amount);
        }

        [ServerRpc]
        void ShopServerRpc(byte op, string id, int level, int amount)
        {
            if (!Guard("Shop", 8f, 20f)) return;
            if (id != null && id.Length > 64)
            {
                // An oversized id is a strike against the client as well as being refused.
                PacketGuard.Strike(OwnerClientId, "shop id too long");
                return;
            }
            if (Captain == null) return;
            // Any shop request stops a logout, even one refused further down.
            ServerActionCancelsLeave("gave an order");
            // On top of Guard, a one-second window allows at most 10 operations; the eleventh in
            // that window is dropped with no notice.
            if (Time.time > _shopWindow) { _shopWindow = Time.time + 1f; _shopOps = 0; }
            if (++_shopOps > 10) return;

            var ship = GetComponent<ShipLoadout>();
            // Max orders may go up to MaxAmmoOrder, while every other operation is capped at 1000.
            int limit = op == (byte)ShopOp.Max ? MaxAmmoOrder : 1000;
            if (op == (byte)ShopOp.RepairShip || op == (byte)ShopOp.BuyShip)
                amount = 1; // ignore whatever the client put in the field
            if (amount < 1 || amount > limit)
            {
                ship?.ServerNotice($"Order refused: amount must be 1 to {limit:N0}", false);
                return;
            }

            // ServerShop returns an error string, or null on success with the message in msg; the
            // notice's success flag follows that null.
            string err = ServerShop((ShopOp)op, id, level, amount, out var msg);
            if (ship != null) ship.ServerNotice(err ?? msg, err == null);
            if (err == null)
            {
                // The ship is rebuilt, mirrored and sent to the HUD only after a successful order.
                ServerApplyShip();
                ServerRefresh();
                ServerSendSnapshot();
            }
        }
    }
}
