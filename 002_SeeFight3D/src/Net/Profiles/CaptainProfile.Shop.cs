/*
 * Runs the captain's shop, rigging, preset, storage and crew orders on the server, against the
 * captain's own ProfileData. ServerShop takes one ShopOp order. It returns a refusal text, or null
 * with the success text in done. It pays through Pay before changing any stack, then records the
 * change with Captain.Ledger and, for purchases, ServerLog. ServerBuyCrew handles hires for
 * ServerShop. ServerQuartermaster restocks the explosive ammunition by sending a BuyAmmoShots
 * order back through ServerShop. ServerCrewExpiry and the two grant methods change the profile
 * directly, then call ServerApplyShip, ServerRefresh and ServerSendSnapshot in that order.
 */
#nullable disable
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using SeeFight3D.Combat;
using System.Collections.Generic;

namespace SeeFight3D.Net.Profiles
{
    public sealed partial class CaptainProfile : NetworkBehaviour
    {
        // Every order the owner's client can make, so the server answers for
        // the captain and not for a shop another captain is standing at.
        private string ServerShop(ShopOp op, string id, int level, int amount, out string done)
        {
            // done starts as null so that each refusal leaves it unset. Callers treat a non-null
            // return as a refusal and read done only when the return is null.
            done = null;
            var p = Captain.Profile;
            // Selling and rigging go through the captain's own hold, so at sea
            // they wait for a rest, as the cannons do.
            var hb = GetComponent<ShipHullHealth>();
            // This check comes before the switch, so every order is refused while the hull reports
            // combat, including equipping, presets, designs and storage moves. A ship without
            // ShipHullHealth skips the check.
            if (hb != null && hb.InCombat)
                return "In combat: break off for a few seconds to trade.";
            switch (op)
            {
                case ShopOp.BuyCannon:
                {
                    // A null definition means the id is not in the catalog. Catalog entries
                    // flagged NotSold are refused next, with their Source text in lower case.
                    var c = EconomyCatalog.Cannon(id);
                    if (c == null) return "Unknown cannon.";
                    if (c.NotSold)
                        return c.Name + " is not sold: it comes from "
                            + (c.Source?.ToLowerInvariant() ?? "elsewhere") + ".";
                    // The total is the unit price times the count. For example, a price of 500 and
                    // an amount of 3 charges 1500.
                    long price = c.Price * amount;
                    // Payment is tried before any stack is touched, so a refused payment leaves
                    // the hold exactly as it was.
                    if (!Pay(c.Currency, price))
                        return $"Not enough {Cur(c.Currency)}: {price:N0} needed.";
                    // Bought cannons always land in the level 0 stack. A new stack starts with
                    // owned 0 and equipped untouched, so the purchase sits in storage unmounted.
                    var st = p.Cannon(id, 0);
                    if (st == null) { st = new CannonStack { type = id, level = 0 }; p.cannons.Add(st); }
                    st.owned += amount;
                    Captain.Ledger("shop_cannon", $"{id}:+{amount},{Cur(c.Currency)}:-{price}");
                    ServerLog("paid", $"{amount:N0} x {c.Name} bought for {price:N0} {Cur(c.Currency)}.");
                    done = $"Bought {amount} × {c.Name}: in storage, mount them in Ship Equipment (E)";
                    return null;
                }
                case ShopOp.BuySail:
                case ShopOp.EquipSail:
                case ShopOp.UnequipSail:
                {
                    var s = EconomyCatalog.Sail(id);
                    if (s == null) return "Unknown sail.";
                    // Sails reuse CannonStack but are matched by type alone, with no level. The
                    // list is created here if it is null so that Find and Add can work.
                    p.sails ??= new List<CannonStack>();
                    var st = p.sails.Find(x => x.type == id);
                    if (op == ShopOp.BuySail)
                    {
                        long price = s.Price * amount;
                        if (!Pay(s.Currency, price))
                            return $"Not enough {Cur(s.Currency)}: {price:N0} needed.";
                        if (st == null) { st = new CannonStack { type = id }; p.sails.Add(st); }
                        st.owned += amount;
                        Captain.Ledger("shop_sail", $"{id}:+{amount},{Cur(s.Currency)}:-{price}");
                        ServerLog("paid", $"{amount:N0} x {s.Name} bought for {price:N0} {Cur(s.Currency)}.");
                        done = $"Bought {amount} × {s.Name}: in storage, hoist them in Ship Equipment › Sails";
                        return null;
                    }
                    // Hoisting and striking need a stack the captain already owns. Only buying may
                    // create one.
                    if (st == null) return "You have no " + s.Name + ".";
                    if (op == ShopOp.EquipSail)
                    {
                        // Free sail slots are the catalog total minus every sail currently
                        // hoisted, across all sail types.
                        int free = EconomyCatalog.SailSlots
                                   - SeeFight3D.Combat.EconomyCatalog.SailsMounted(p);
                        // The amount hoisted is the smallest of the request, the unhoisted count
                        // and the free slots. For example, a request of 3 with 5 owned, 4 hoisted
                        // and 2 free hoists 1.
                        int use = Mathf.Min(new[] { amount, st.owned - st.equipped, free });
                        // When slots are free, a zero comes from the request or the unhoisted
                        // count. Otherwise it comes from the full rig.
                        if (use <= 0)
                            return free > 0 ? "Every " + s.Name + " you own is hoisted."
                                : "All 4 sail slots are taken.";
                        st.equipped += use;
                        done = $"Hoisted {use} × {s.Name}";
                    }
                    else
                    {
                        // Striking is capped by what is hoisted. For example, a request of 5 with
                        // 2 hoisted strikes 2.
                        int use = Mathf.Min(amount, st.equipped);
                        if (use <= 0) return "None hoisted.";
                        st.equipped -= use;
                        done = $"Struck {use} × {s.Name}";
                    }
                    return null;
                }
                case ShopOp.UnequipAll:
                {
                    // Landing the whole rig is one order, not one rpc per stack
                    // (and it cannot be half-applied from two tabs): cannons
                    // only, the ammunition rides the ship's own mount.
                    int mounted = 0;
                    // The id is used as a filter here. "damage" skips repair cannons and "repair"
                    // keeps only repair cannons. Any other id clears every stack. A cannon type
                    // missing from the catalog counts as not a repair cannon.
                    foreach (var s in p.cannons)
                    {
                        var cd = EconomyCatalog.Cannon(s.type);
                        bool repair = cd != null && cd.Repair;
                        if (id == "damage" && repair) continue;
                        if (id == "repair" && !repair) continue;
                        mounted += s.equipped;
                        s.equipped = 0;
                    }
                    // The count covers only the stacks that passed the filter. Sails are not
                    // touched by this order.
                    if (mounted == 0) return "Nothing is mounted.";
                    done = $"Unmounted {mounted:N0} cannons";
                    return null;
                }
                case ShopOp.PresetSave:
                case ShopOp.PresetLoad:
                case ShopOp.PresetDelete:
                {
                    // A set is the captain's own words, so every check the shop
                    // makes, this one makes again: a tampered rpc cannot mount
                    // a cannon the captain does not have or a slot the ship has
                    // not got.
                    string name = (id ?? "").Trim();
                    // The name is checked after trimming, and a null id becomes empty, so a blank
                    // name is refused. The limit is 1 to 16 characters.
                    if (name.Length < 1 || name.Length > 16)
                        return "A set name is 1 to 16 characters.";
                    p.presets ??= new List<EquipPreset>();
                    // Sets are matched by exact, case-sensitive name. Saving under an existing
                    // name overwrites that set in place.
                    var ex = p.presets.Find(x => x.name == name);
                    if (op == ShopOp.PresetDelete)
                    {
                        if (ex == null) return "No such set.";
                        p.presets.Remove(ex);
                        done = $"Set '{name}' deleted";
                        return null;
                    }
                    if (op == ShopOp.PresetSave)
                    {
                        if (ex == null)
                        {
                            // The MaxPresets cap applies only when a new set is created, so an
                            // existing set can still be overwritten when the list is full.
                            if (p.presets.Count >= MaxPresets)
                                return "At most 6 sets: delete one first.";
                            ex = new EquipPreset { name = name };
                            p.presets.Add(ex);
                        }
                        // Only the mounted part: storage is the round pool, the
                        // rest of the hold stays where it was.
                        ex.stacks = new List<CannonStack>();
                        // The set's old stacks are replaced. Each mounted stack is copied with its
                        // type, level and mounted count. Owned counts are not stored, so a set
                        // records what is mounted, not what is owned.
                        foreach (var s in p.cannons)
                            if (s.equipped > 0)
                                ex.stacks.Add(new CannonStack
                                    { type = s.type, level = s.level, equipped = s.equipped });
                        done = $"Set '{name}' saved ({ex.stacks.Count} kinds of cannon)";
                        return null;
                    }
                    // Loading needs the named set. Saving and deleting have already returned
                    // above.
                    if (ex == null) return "No such set.";
                    // Mount from what the captain owns, in the set's order;
                    // whatever does not fit is reported, not invented.
                    foreach (var s in p.cannons) s.equipped = 0;
                    // Every cannon was unmounted on the line above, so the full slot count is
                    // free. A set whose cannons are all gone leaves the ship with nothing mounted.
                    int slots = EconomyCatalog.CannonSlots(p);
                    int mounted = 0, lacking = 0;
                    foreach (var w in ex.stacks)
                    {
                        var s = p.Cannon(w.type, w.level);
                        // Each entry mounts the smallest of its saved count, the owned count at
                        // that exact type and level, and the slots left. For example, a set asking
                        // for 10 with 7 owned and 8 slots left mounts 7, leaves 1 slot and adds 3
                        // to lacking.
                        int n = s == null ? 0 : Mathf.Min(new[] { w.equipped, s.owned, slots });
                        // The mounted count is assigned, not added, so a stack is set to the set's
                        // figure. A missing stack mounts 0.
                        if (s != null) s.equipped = n;
                        slots -= n;
                        mounted += n;
                        // lacking adds up the shortfall of every entry, whether the cannon is
                        // missing or slots ran out. It is only reported, never made up.
                        lacking += w.equipped - n;
                    }
                    done = $"Set '{ex.name}': {mounted:N0} cannons mounted"
                           + (lacking > 0 ? $", {lacking:N0} missing or no slot" : "");
                    return null;
                }
                case ShopOp.Equip:
                case ShopOp.Unequip:
                {
                    var s = p.Cannon(id, level);
                    if (s == null) return "You don't own that cannon.";
                    if (op == ShopOp.Equip)
                    {
                        // Free slots are the ship's cannon slots minus everything mounted across
                        // all stacks.
                        int free = EconomyCatalog.CannonSlots(p) - EconomyCatalog.Equipped(p);
                        // The count mounted is the smallest of the request, the unmounted count in
                        // this stack and the free slots. With 3 requested, 4 owned, 2 mounted and
                        // 5 free, 2 are mounted.
                        int n = Mathf.Min(new[] { amount, s.owned - s.equipped, free });
                        if (n <= 0)
                            return free > 0 ? "Every " + EconomyCatalog.Cannon(id)?.Name
                                + " you own is already mounted." : "No free cannon slots: buy a deck.";
                        s.equipped += n;
                        done = $"Mounted {n} × {EconomyCatalog.Cannon(id)?.Name}";
                    }
                    else
                    {
                        // Unmounting is capped by what this stack has mounted.
                        int n = Mathf.Min(amount, s.equipped);
                        if (n <= 0) return "None mounted.";
                        s.equipped -= n;
                        done = $"Unmounted {n} × {EconomyCatalog.Cannon(id)?.Name}";
                    }
                    return null;
                }
                case ShopOp.Upgrade:
                {
                    var d = EconomyCatalog.Cannon(id);
                    var s = p.Cannon(id, level);
                    if (d == null || s == null) return "You don't own that cannon.";
                    // level is the stack being upgraded, so a stack already at MaxLevel cannot go
                    // higher.
                    if (level >= d.MaxLevel) return d.Name + " is at its highest level.";
                    // The count is capped at what the stack owns.
                    int n = Mathf.Min(amount, s.owned);
                    // The crystal cost is the price of the target level times the count. For
                    // example, UpgradeCrystals(2) of 50 for 4 cannons costs 200.
                    long cost = d.UpgradeCrystals(level + 1) * n;
                    if (p.crystals < cost)
                        return $"Not enough crystals: {cost:N0} needed.";
                    p.crystals -= cost;
                    // A stack keeps what it has: the mounted part of it, too.
                    int keep = Mathf.Max(0, n - (s.owned - s.equipped));
                    s.owned -= n;
                    s.equipped -= keep;
                    // The upgraded cannons join the stack at level + 1, which is created if it
                    // does not exist.
                    var up = p.Cannon(id, level + 1);
                    if (up == null) { up = new CannonStack { type = id, level = level + 1 }; p.cannons.Add(up); }
                    up.owned += n;
                    up.equipped += keep;
                    // A stack left with nothing owned is dropped from the list.
                    if (s.owned <= 0) p.cannons.Remove(s);
                    Captain.Ledger("upgrade", $"{id}:L{level}->L{level + 1}x{n},crystals:-{cost}");
                    done = $"{n} × {d.Name} upgraded to level {level + 1}";
                    return null;
                }
                case ShopOp.BuyAmmo:
                {
                    // An id outside the catalog, or an entry that is not ammunition, is refused.
                    int index = LoadoutCatalog.IndexOf(id);
                    if (index < 0 || !LoadoutCatalog.IsAmmo(index)) return "Unknown ammunition.";
                    var entry = LoadoutCatalog.All[index];
                    // A zero or negative price per 100, or the Event currency, marks ammunition
                    // that cannot be bought here.
                    if (entry.PricePer100 <= 0 || entry.PriceCurrency == Currency.Event)
                        return entry.Name + " is not sold here.";
                    // Here amount counts hundreds. For example, an amount of 3 at 40 per 100
                    // charges 120 and adds 300 rounds.
                    long total = entry.PricePer100 * amount;
                    if (!Pay(entry.PriceCurrency, total))
                        return $"Not enough {Cur(entry.PriceCurrency)}: {total:N0} needed.";
                    // The rounds go straight into the ship's loadout, not into storage.
                    GetComponent<ShipLoadout>()?.ServerAdd(index, amount * 100);
                    Captain.Ledger("shop_ammo",
                        $"{id}:+{amount * 100},{Cur(entry.PriceCurrency)}:-{total}");
                    ServerLog("paid", $"{amount * 100:N0} x {entry.Name} bought for {total:N0} {Cur(entry.PriceCurrency)}.");
                    done = $"Bought {amount * 100:N0} {entry.Name}";
                    return null;
                }
                case ShopOp.BuyAmmoShots:
                {
                    int index = LoadoutCatalog.IndexOf(id);
                    if (index < 0 || !LoadoutCatalog.IsAmmo(index)) return "Unknown ammunition.";
                    var entry = LoadoutCatalog.All[index];
                    if (entry.PricePer100 <= 0 || entry.PriceCurrency == Currency.Event)
                        return entry.Name + " is not sold here.";
                    // Here amount counts single shots and is checked against the most the captain
                    // can afford before any payment.
                    long shots = MaxAffordableShots(entry, Captain.Profile);
                    // When the request is too high, the refusal quotes the affordable maximum and
                    // its price, both from MaxAffordableShots and AmmoPrice.
                    if (amount > shots)
                        return shots > 0
                            ? $"You can afford at most {shots:N0} {entry.Name} ({AmmoPrice(entry, shots):N0} {Cur(entry.PriceCurrency)})."
                            : "Not enough " + Cur(entry.PriceCurrency) + " for any " + entry.Name + ".";
                    // The price comes from AmmoPrice for the exact shot count, not from a per-100
                    // multiple. Pay is still checked below.
                    long total = AmmoPrice(entry, amount);
                    if (!Pay(entry.PriceCurrency, total))
                        return $"Not enough {Cur(entry.PriceCurrency)}: {total:N0} needed.";
                    GetComponent<ShipLoadout>()?.ServerAdd(index, amount);
                    Captain.Ledger("shop_ammo",
                        $"{id}:+{amount},{Cur(entry.PriceCurrency)}:-{total}");
                    ServerLog("paid", $"{amount:N0} x {entry.Name} bought for {total:N0} {Cur(entry.PriceCurrency)}.");
                    done = $"Bought {amount:N0} {entry.Name} for {total:N0} {Cur(entry.PriceCurrency)}";
                    return null;
                }
                case ShopOp.BuyItem:
                {
                    int index = LoadoutCatalog.IndexOf(id);
                    if (index < 0) return "Unknown item.";
                    var entry = LoadoutCatalog.All[index];
                    // Items need a positive price and must be neither retired nor locked.
                    if (entry.PriceEach <= 0 || entry.Retired || entry.Locked)
                        return entry.Name + " is not sold here.";
                    // This one item has a per-captain purchase cap. LionKeyPurchaseRefused returns
                    // a reason, which gets a full stop added, or null to allow the sale.
                    if (id == "lion_key")
                    {
                        // The captain's own record is here, and it is the real
                        // check: the client's cap is a guard, this is the law.
                        string cap = SeeFight3D.Events.JollyRogerDay.LionKeyPurchaseRefused(p, amount);
                        if (cap != null) return cap + ".";
                    }
                    // The total is the price of one item times the count. Items go into the ship's
                    // loadout, like ammunition.
                    long total = entry.PriceEach * amount;
                    if (!Pay(entry.PriceCurrency, total))
                        return $"Not enough {Cur(entry.PriceCurrency)}: {total:N0} needed.";
                    GetComponent<ShipLoadout>()?.ServerAdd(index, amount);
                    Captain.Ledger("shop_item", $"{id}:+{amount},{Cur(entry.PriceCurrency)}:-{total}");
                    ServerLog("paid", $"{amount:N0} x {entry.Name} bought for {total:N0} {Cur(entry.PriceCurrency)}.");
                    done = $"Bought {amount} {entry.Name}";
                    return null;
                }
                case ShopOp.MoveToStorage:
                case ShopOp.MoveToShip:
                {
                    int index = LoadoutCatalog.IndexOf(id);
                    if (index < 0) return "Unknown item.";
                    var entry = LoadoutCatalog.All[index];
                    // What never ran out on the sea is not something to tuck away.
                    if (entry.Unlimited || entry.Locked || entry.Retired)
                        return entry.Name + " cannot be stored.";
                    // Both directions need the ship's loadout, so a ship without one refuses.
                    var loadout = GetComponent<ShipLoadout>();
                    if (loadout == null) return "No ship.";
                    bool toStorage = op == ShopOp.MoveToStorage;
                    // The count moved is the smaller of what the source holds and the request.
                    // level == 1 lifts the request limit and moves everything. For example, with
                    // 250 aboard and a request of 100, level 0 moves 100 and level 1 moves 250.
                    long have = System.Math.Min(
                        toStorage ? loadout.Count(index) : p.StorageCount(id),
                        level == 1 ? long.MaxValue : amount);
                    // An empty source is refused, and so is a request of 0 or less.
                    if (have <= 0)
                        return toStorage ? "No " + entry.Name + " in the ship's hold."
                                         : "No " + entry.Name + " in your inventory.";
                    if (toStorage)
                    {
                        loadout.ServerConsume(index, (int)have);
                        // Storage is written as a new total: the old count plus what left the
                        // hold.
                        p.SetStorage(id, p.StorageCount(id) + have);
                    }
                    else
                    {
                        // The amount is taken from storage before it is added aboard. have never
                        // exceeds the storage count, so the total cannot go negative.
                        p.SetStorage(id, p.StorageCount(id) - have);
                        loadout.ServerAdd(index, (int)have);
                    }
                    Captain.Ledger("storage", $"{id}:{(toStorage ? "ship->inventory" : "inventory->ship")}:{have}");
                    done = toStorage
                        ? $"{have:N0} {entry.Name} stored in your inventory"
                        : $"{have:N0} {entry.Name} loaded onto the ship";
                    return null;
                }
                case ShopOp.BuyDeck:
                {
                    // An elite deck may be built in place of a gold deck:
                    // DeckBuyCheck says whether it is allowed and whether it replaces one.
                    bool elite = id == EconomyCatalog.EliteDeck.Id;
                    var def = elite ? EconomyCatalog.EliteDeck : EconomyCatalog.GoldDeck;
                    int have = elite ? p.eliteDecks : p.goldDecks;
                    // DeckBuyCheck returns a refusal or null. It also reports whether the elite
                    // deck replaces a gold one.
                    string why = EconomyCatalog.DeckBuyCheck(p, elite, out bool replaced);
                    if (why != null) return why;
                    // The price is indexed by decks already owned and clamped to the last entry.
                    // With three costs, owning 0 pays Costs[0] and owning 5 pays Costs[2].
                    long price = def.Costs[Mathf.Clamp(have, 0, def.Costs.Length - 1)];
                    if (!Pay(def.Currency, price))
                        return $"Not enough {Cur(def.Currency)}: {price:N0} needed.";
                    if (elite) p.eliteDecks++; else p.goldDecks++;
                    // A replacing elite deck removes one gold deck, so the total deck count stays
                    // the same.
                    if (replaced) p.goldDecks--;
                    Captain.Ledger("shop_deck",
                        $"{def.Id}:{have}->{have + 1}{(replaced ? ",replaced:gold_deck" : "")}" +
                        $",{Cur(def.Currency)}:-{price}");
                    ServerLog("paid", $"{def.Name} {have + 1} built for {price:N0} {Cur(def.Currency)}.");
                    // When a gold deck was replaced, the message reports only the net gain in
                    // slots and hull over a gold deck.
                    done = replaced
                        ? $"{def.Name} {have + 1} built in place of a Gold Deck: " +
                          $"+{def.Slots - EconomyCatalog.GoldDeck.Slots} cannon slots, " +
                          $"+{def.Hp - EconomyCatalog.GoldDeck.Hp:N0} hull"
                        : $"{def.Name} {have + 1} built: +{def.Slots} cannon slots, " +
                          $"+{def.Hp:N0} hull";
                    return null;
                }
                case ShopOp.BuyDesign:
                {
                    var d = DesignCatalog.Find(id);
                    if (d == null) return "Unknown design.";
                    // Event and admin designs are never sold. The others must be unlocked by elite
                    // level and not already owned.
                    if (d.Kind == DesignKind.Event)
                        return d.Name + " is an event design: it is won in events, never sold.";
                    if (d.Kind == DesignKind.Admin)
                        return d.Name + " belongs to the admin fleet.";
                    if (!DesignCatalog.Unlocked(p, d))
                        return $"{d.Name} comes with elite level {d.EliteLevel}.";
                    if (DesignCatalog.Owned(p, id))
                        return d.Name + " is already yours: choose Sail this design.";
                    if (!Pay(d.Currency, d.Price))
                        return $"Not enough {Cur(d.Currency)}: {d.Price:N0} needed.";
                    // A bought design becomes the active one at once.
                    p.designs.Add(id);
                    p.activeDesign = id;
                    Captain.Ledger("shop_design", $"{id},{Cur(d.Currency)}:-{d.Price}");
                    ServerLog("paid", $"Design {d.Name} bought for {d.Price:N0} {Cur(d.Currency)}.");
                    done = d.Name + " is yours, and the crew is repainting her now";
                    return null;
                }
                case ShopOp.BuyCrew:
                    // Hiring has its own checks and payment in ServerBuyCrew, which fills done.
                    return ServerBuyCrew(p, id, amount, out done);
                case ShopOp.CrewAboard:
                case ShopOp.CrewAshore:
                {
                    long now = CrewEffects.NowUnix;
                    // A null crew list is treated like a missing member.
                    var c = p.crew?.Find(x => x.id == id);
                    if (c == null) return "You don't have that crew member.";
                    var def = CrewCatalog.Get(id);
                    // Forced aboard crew decide for themselves: nothing goes
                    // ashore, nothing comes aboard.
                    if (!CrewCatalog.Movable(def))
                        return (def != null ? def.name : id) + " serves as soon as hired and cannot be sent ashore.";
                    // Going ashore only clears the flag. The contract keeps running.
                    if (op == ShopOp.CrewAshore)
                    {
                        if (!c.equipped) return (def != null ? def.name : id) + " is already ashore.";
                        c.equipped = false;
                        Captain.Ledger("crew", "ashore:" + id);
                        done = (def != null ? def.name : id) + " went ashore";
                        return null;
                    }
                    // EquipRefusal decides at the current time whether this member may come
                    // aboard. It returns a reason, or null to allow it.
                    string why = CrewEffects.EquipRefusal(p, c, now);
                    if (why != null) return why;
                    c.equipped = true;
                    Captain.Ledger("crew", "aboard:" + id);
                    done = def.name + " came aboard";
                    return null;
                }
                case ShopOp.EquipDesign:
                    // Only owned designs can be chosen. No payment is made.
                    if (!DesignCatalog.Owned(p, id)) return "You don't own that design.";
                    p.activeDesign = id;
                    done = "Now sailing the " + DesignCatalog.Get(id).Name;
                    return null;
            }
            // Any op this switch does not handle is refused here.
            return "Unknown order.";
        }

        /// <summary>Signs a crew member on: gold and pearls out of the account,
        /// and for timed crew the days laid on top of anything left
        /// (at most maxStackDays ahead).</summary>
        private string ServerBuyCrew(ProfileData p, string id, int units, out string done)
        {
            done = null;
            var def = CrewCatalog.Get(id);
            // Unknown ids and members marked unavailable cannot be hired.
            if (def == null || !def.available) return "That crew member is not for hire.";
            p.crew ??= new List<CrewOwned>();
            var c = p.crew.Find(x => x.id == id);
            long now = CrewEffects.NowUnix;
            // For crew who cannot be moved, a hire is refused while a higher level of the same key
            // is still active. A lower or expired one does not block it.
            if (!CrewCatalog.Movable(def))
            {
                // Forced aboard on level, not on key: a def whose key no level
                // outranks (the singular ones) keeps the one-at-a-time rule.
                foreach (var o in p.crew)
                {
                    var od = CrewCatalog.Get(o.id);
                    if (od != null && od.key == def.key && od.level > def.level
                        && CrewEffects.Active(o, now))
                        return $"Your {od.name} level {od.level} already serves: level {def.level} would add nothing.";
                }
            }
            // Untimed crew are hired once. units is forced to 1, so the price is never multiplied.
            if (!def.Timed)
            {
                if (c != null) return def.name + " already serves you.";
                units = 1;
            }
            // Both prices scale by units. Gold and pearls can both be charged.
            long gold = def.priceGold * units, pearls = def.pricePearls * units;
            long ends = 0;
            if (def.Timed)
            {
                // New days are added to a contract still running, or start from now if it has
                // lapsed. With 2 days left and 3 units of 7 days, the contract ends 23 days from
                // now. daysPerUnit is treated as at least 1.
                ends = (c != null && c.expiresUnix > now ? c.expiresUnix : now)
                       + (long)units * Mathf.Max(1, def.daysPerUnit) * 86400;
                // The limit on days ahead is checked before any payment, so a refused hire costs
                // nothing. A maxStackDays of 0 means no limit.
                if (def.maxStackDays > 0 && ends - now > (long)def.maxStackDays * 86400)
                    return $"{def.name}: at most {def.maxStackDays} days ahead.";
            }
            // Both balances are checked before either is debited, so a pearl shortfall takes no
            // gold.
            if (p.gold < gold)
                return $"Not enough gold ({gold:N0} needed).";
            if (p.pearls < pearls)
                return $"Not enough pearls ({pearls:N0} needed).";
            p.gold -= gold; p.pearls -= pearls;
            // acquiredUnix is set only when the member is first hired, not when a contract is
            // extended.
            if (c == null) { c = new CrewOwned { id = id, acquiredUnix = now }; p.crew.Add(c); }
            // An expiry of 0 marks an untimed member.
            c.expiresUnix = def.Timed ? ends : 0;
            // The house staff is always aboard: bought, she is in place, and
            // nobody has to know to press a button.
            if (!CrewCatalog.Movable(def)) c.equipped = true;
            Captain.Ledger("crew", $"buy:{id},units:{units},gold:-{gold},pearls:-{pearls},until:{c.expiresUnix}");
            ServerLog("paid", def.name + " hired for "
                      + (gold > 0 && pearls > 0 ? $"{gold:N0} gold and {pearls:N0} pearls."
                         : gold > 0 ? $"{gold:N0} gold." : $"{pearls:N0} pearls."));
            // The remaining days are shown with at most one decimal. For example, 23 days shows as
            // "23" and 2.5 days as "2.5".
            done = def.Timed ? $"{def.name}: serves {(c.expiresUnix - now) / 86400.0:0.#} more days"
                             : def.name + " joined your crew";
            return null;
        }

        /// <summary>Auto-restock: while the ammunition is below RestockBelow,
        /// buy what the captain can afford, up to RestockTo.</summary>
        private void ServerQuartermaster()
        {
            // This runs only when the crew grant the AmmoRestock effect.
            if (!Crew.AmmoRestock) return;
            var loadout = GetComponent<ShipLoadout>();
            if (loadout == null) return;
            // Only the catalog's Explosive entry is restocked. An unlimited supply needs no
            // restock.
            int i = LoadoutCatalog.Explosive;
            if (loadout.IsUnlimited(i)) return;
            int have = loadout.Count(i);
            if (have >= RestockBelow) return;
            var entry = LoadoutCatalog.All[i];
            // The purchase tops up to RestockTo, limited by what the captain can afford. If
            // RestockBelow is 200, RestockTo is 500 and 120 are aboard, it buys 380, or 300 if
            // only 300 are affordable.
            long shots = System.Math.Min((long)(RestockTo - have), MaxAffordableShots(entry, Captain.Profile));
            if (shots <= 0) return;
            // Through the guarded shop order, so the purchase is checked and
            // logged the same way as any other.
            if (ServerShop(ShopOp.BuyAmmoShots, entry.Id, 0, (int)shots, out _) != null) return;
            Captain.Ledger("crew", $"quartermaster:{entry.Id}:+{shots}");
            loadout.ServerNotice(
                $"Quartermaster: bought {shots:N0} {entry.Name} ({AmmoPrice(entry, shots):N0} pearls)", true);
            // The ship, the profile view and the snapshot are pushed only after a purchase went
            // through.
            ServerApplyShip();
            ServerRefresh();
            ServerSendSnapshot();
        }

        /// <summary>Takes crew whose contract has run out off duty and says
        /// so aboard.</summary>
        private void ServerCrewExpiry()
        {
            // This runs only on the server, and only for a captain with a crew list.
            if (!IsServer || Captain?.Profile?.crew == null) return;
            long now = CrewEffects.NowUnix;
            bool any = false;
            foreach (var c in Captain.Profile.crew)
            {
                // Only members who are aboard and whose contract is no longer active are taken
                // off. They stay in the list, so a renewal can bring them back.
                if (!c.equipped || CrewEffects.Active(c, now)) continue;
                c.equipped = false;
                any = true;
                Captain.Ledger("crew", "expired:" + c.id);
                GetComponent<ShipLoadout>()?.ServerNotice(
                    (CrewCatalog.Get(c.id)?.name ?? c.id) + "'s contract ran out", false);
            }
            // The account is pushed out once, and only if someone went off duty.
            if (any)
            {
                ServerApplyShip();
                ServerRefresh();
                ServerSendSnapshot();
            }
        }

        // Every cannon type, +amount at level 0, unmounted in storage.
        public string ServerGrantCannons(int amount, string source)
        {
            // Refusals and success are plain strings: "no captain", or "ok:" with the number of
            // types granted.
            if (!IsServer || Captain == null) return "no captain";
            var p = Captain.Profile;
            p.cannons ??= new List<CannonStack>();
            int n = 0;
            // Every catalog cannon gets the grant, including those flagged NotSold.
            foreach (var def in EconomyCatalog.Cannons)
            {
                var s = p.Cannon(def.Id, 0);
                if (s == null) { s = new CannonStack { type = def.Id, level = 0 }; p.cannons.Add(s); }
                // Granted cannons go into the level 0 stack and stay unmounted.
                s.owned += amount;
                n++;
            }
            Captain.Ledger("cannon_grant", $"all:+{amount},types:{n},source:{source}");
            Debug.Log($"[SeeFight3D] Cannon grant {amount} x {n} types ({source}) -> {p.uid} {p.name}");
            GetComponent<ShipLoadout>()?.ServerNotice(
                $"{amount} of every cannon type added to your storage " +
                "(Ship Equipment, E)", true);
            ServerApplyShip();
            ServerRefresh();
            ServerSendSnapshot();
            return "ok:" + n;
        }

        /// <summary>A crew grant: acquires the member (timed: serves "days"
        /// longer, stacking), brings the always-aboard ones aboard, then
        /// pushes the account out.</summary>
        public string ServerGrantCrew(string id, int days, string source)
        {
            if (!IsServer || Captain == null) return "no captain";
            var def = CrewCatalog.Get(id);
            if (def == null) return "unknown crew id";
            var p = Captain.Profile;
            p.crew ??= new List<CrewOwned>();
            var c = p.crew.Find(x => x.id == id);
            long now = CrewEffects.NowUnix;
            if (c == null) { c = new CrewOwned { id = id, acquiredUnix = now }; p.crew.Add(c); }
            // Timed grants extend from the later of the current expiry and now, by at least 1 day,
            // so a days value of 0 or less still gives 1 day. Unlike a hire, there is no
            // availability check and no maxStackDays limit.
            c.expiresUnix = def.Timed ? System.Math.Max(c.expiresUnix, now) + System.Math.Max(1, days) * 86400L : 0;
            // Crew who cannot be moved are brought aboard as soon as they are granted. Movable
            // crew keep their current aboard flag.
            if (!CrewCatalog.Movable(def)) c.equipped = true;
            Captain.Ledger("crew", $"grant:{id},days:{days},source:{source},until:{c.expiresUnix}");
            Debug.Log($"[SeeFight3D] Crew grant {id} ({days} d, {source}) -> {p.uid} {p.name}");
            GetComponent<ShipLoadout>()?.ServerNotice(def.Timed
                ? $"{def.name} joined your crew: +{System.Math.Max(1, days)} day{(days > 1 ? "s" : "")} (Crew page, C)"
                : def.name + " joined your crew (Crew page, C)", true);
            ServerApplyShip();
            ServerRefresh();
            ServerSendSnapshot();
            return "ok";
        }

        /// <summary>Dev: asks the server to let a crew member's contract run
        /// out in the given number of seconds; owner only.</summary>
        public void DevCrewExpireIn(string id, int seconds)
        {
            // Only the owning client of a spawned object sends the request. The id is packed into
            // a FixedString64Bytes so it can travel in the rpc.
            if (IsSpawned && IsOwner) DevCrewExpireInServerRpc(new FixedString64Bytes(id), seconds);
        }
    }
}
