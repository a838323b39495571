/*
 * Tracks which powered buildings are switched off, takes them out of their electric grid, and puts
 * them back when switched on. Harmony patches tie this to the game: spawn restores loaded state,
 * despawn forgets destroyed buildings, grid updates show the unpowered sign after a switch-on, and
 * the inspect panel shows the state. Save writes one line per off building on the home map, plus a
 * prefixed line for each order held in the stash. Load fills pending sets that Restore empties as
 * buildings spawn. Before the game writes its save, switch jobs are stopped and switch orders are
 * moved into the stash, then put back once the save flag clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace AshPatches;

/// <summary>
/// Lets the player switch a powered building off and on through two orders.
/// A building switched off leaves the power grid and shows an off marker; the
/// state is kept in the mod's own save data, keyed by map cell and dec name.
/// </summary>
internal static class PowerSwitch
{
    /// <summary>
    /// Load reads data only when its version is at most this; newer data leaves nothing pending.
    /// </summary>
    internal const int BlobVersion = 1;

    // ---- the state --------------------------------------------------------
    private static readonly ConditionalWeakTable<Entity, object> _off = new();
    /// <summary>
    /// The only value ever stored in _off, so being a key alone means switched off, and a collected
    /// entity drops out of the weak table by itself.
    /// </summary>
    private static readonly object Marked = new();

    /// <summary>
    /// The world that Load filled the pending sets for; Restore drops all pending keys once the
    /// active world differs.
    /// </summary>
    private static WeakReference<World> _pendingWorld;
    /// <summary>
    /// Keys of buildings to switch off as they spawn; Restore removes each key when it matches, so
    /// a key is used at most once.
    /// </summary>
    private static readonly HashSet<string> _pending = new();

    /// <summary>
    /// Flipped counts only real state changes made by Set; Faults counts caught exceptions.
    /// </summary>
    internal static long Flipped, Faults;
    /// <summary>
    /// Set logs only the first successful flip.
    /// </summary>
    private static bool _announced;

    // ---- the orders ---------------------------------------------------------
    //
    // Two orders, one per way round. Orders of these kinds are kept out of the
    // game save: the mod's save keeps them in its own lines instead.
    private const string OrderOnPrefix = "order-on ";
    /// <summary>
    /// Both prefixes end in a space, and a key starts with a coordinate number, so Load can tell
    /// order lines from plain keys.
    /// </summary>
    private const string OrderOffPrefix = "order-off ";

    /// <summary>
    /// Looked up on every access; callers treat a null result as the order being absent.
    /// </summary>
    internal static OrderDec OffOrder => Database<OrderDec>.Get("AshPowerSwitchOff");
    internal static OrderDec OnOrder => Database<OrderDec>.Get("AshPowerSwitchOn");

    /// <summary>
    /// Key to the order to give back after load: true for the switch-on order, false for the
    /// switch-off order.
    /// </summary>
    private static readonly Dictionary<string, bool> _pendingOrders = new();

    // Orders taken off before the game save is written and put back after it,
    // keyed by entity.
    private static readonly FieldInfo _saveBusy = AccessTools.Field(typeof(SaveMenu), "OperationInProgress");
    /// <summary>
    /// Invoked by reflection on a worker whose active task is a switch job.
    /// </summary>
    private static readonly MethodInfo _stopTask = AccessTools.Method(typeof(Agent), "StopCurrentTask");
    /// <summary>
    /// Null when the private queue field cannot be bound, which leaves the save guard unpatched.
    /// </summary>
    private static readonly AccessTools.FieldRef<TaskQueue, List<Task>> _queue = QueueRef();
    /// <summary>
    /// Entity to the order it should have once the save is written; Save also writes these entries
    /// as prefixed lines.
    /// </summary>
    private static readonly Dictionary<Entity, OrderDec> _stash = new();
    /// <summary>
    /// Buildings switched on since the last grid update; GridUpdatePostfix checks them and then
    /// empties the set.
    /// </summary>
    private static readonly HashSet<Entity> _checkAfterGrid = new();

    /// <summary>
    /// Closed generic of a private SpatialUI method; when it is not found, FindIndicator always
    /// returns null and the off marker is never drawn.
    /// </summary>
    private static readonly MethodInfo _findIndicator = typeof(SpatialUI)
        .GetMethod("TryGetSpatialControlFor", BindingFlags.NonPublic | BindingFlags.Static)
        ?.MakeGenericMethod(typeof(NoPowerIndicator), typeof(Entity));

    /// <summary>
    /// Cached off-marker texture; the flag below makes a missing icon count as tried, so it is not
    /// looked up again.
    /// </summary>
    private static Texture2D _offMarker;
    private static bool _offMarkerTried;

    // ---- apply ------------------------------------------------------------
    internal static void Apply(Harmony harmony)
    {
        // Finds this class's private static patch methods by name.
        MethodInfo M(string n) => typeof(PowerSwitch).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static);

        MethodInfo spawn = AccessTools.Method(typeof(PoweredComp), "OnSpawn");
        MethodInfo despawn = AccessTools.Method(typeof(PoweredComp), "OnDespawn");
        MethodInfo readout = AccessTools.Method(typeof(PoweredComp), "MakeInfoReadout");
        MethodInfo unregister = AccessTools.Method(typeof(ElectricGrid), "UnregisterConsumer");

        // All four methods are required; if any is missing, nothing is patched, including the
        // optional hooks below.
        if (spawn == null || despawn == null || readout == null || unregister == null)
        {
            PatchesMod.Log("power switch: ✗ NOT applied — the game code it depends on has changed.");
            return;
        }

        PatchesMod.PatchShared(harmony, spawn, null, M(nameof(SpawnPostfix)));
        PatchesMod.PatchShared(harmony, despawn, null, M(nameof(DespawnPostfix)));
        PatchesMod.PatchShared(harmony, readout, null, M(nameof(ReadoutPostfix)));
        MethodInfo gridUpdate = AccessTools.Method(typeof(ElectricGrid), "Update");

        if (gridUpdate != null)
        {
            PatchesMod.PatchShared(harmony, gridUpdate, null, M(nameof(GridUpdatePostfix)));
        }
        else
        {
            PatchesMod.Log("power switch: ElectricGrid.Update not found — a building switched back on without power shows no sign");
        }

        MethodInfo openCategory = AccessTools.Method(typeof(ArchitectMenu), "OpenCategory");

        if (openCategory != null)
        {
            PatchesMod.PatchShared(harmony, openCategory, M(nameof(OpenCategoryPrefix)), null);
        }
        else
        {
            PatchesMod.Log("power switch: ArchitectMenu.OpenCategory not found — the Orders menu keeps the game's icons until a powered building spawns");
        }

        // Hands Save and Load to the mod's save data under the given name and BlobVersion; the
        // last argument sends its messages to the log.
        RenriMex.NativeKit.SaveData.Register(
            "renrimex.patches", "powerswitch", BlobVersion, Save, Load, s => PatchesMod.Log(s));

        // Anything keyed by (World, Entity) or holding a switch-off job is
        // invalid once the world closes.
        RenriMex.NativeKit.LoaderBus.Subscribe("WorldClosed", "renrimex.patches", _ =>
        {
            _off.Clear();
            ClearPending();
            _checkAfterGrid.Clear();
            _stash.Clear();
        });

        MethodInfo saveToFile = AccessTools.Method(typeof(SaveMenu), "StartSaveToFile");

        // The save guard needs the save method and all three reflection handles.
        if (saveToFile != null && _saveBusy != null && _stopTask != null && _queue != null)
        {
            PatchesMod.PatchShared(harmony, saveToFile, M(nameof(SavePrefix)), null);
        }
        else
        {
            PatchesMod.Log("power switch: ✗ save guard NOT applied — a save made while a switch is ordered keeps a Patches type in the game save.");
        }

        PatchesMod.Log("power switch: applied");
    }

    // ---- switching off without the game knowing --------------------------

    internal static bool IsSwitchable(Entity e) =>
        e is StaticEntity && e.Dec != null && e.Dec.HasComponentProps<PoweredProps>();

    /// <summary>
    /// Null counts as on.
    /// </summary>
    internal static bool IsOff(Entity e) => e != null && _off.TryGetValue(e, out _);

    private static IEnumerable<Entity> OffEntities() => _off.Select(kv => kv.Key);

    private static void ClearPending()
    {
        _pending.Clear();
        _pendingOrders.Clear();
        _pendingWorld = null;
    }

    private static AccessTools.FieldRef<TaskQueue, List<Task>> QueueRef()
    {
        // FieldRefAccess throws when the field cannot be bound; that is turned into null.
        try { return AccessTools.FieldRefAccess<TaskQueue, List<Task>>("queue"); }
        catch { return null; }
    }

    internal static bool SaveBusy
    {
        // Anything other than a boxed true, including a reflection failure or a missing field,
        // reads as not busy.
        get { try { return _saveBusy?.GetValue(null) is true; } catch { return false; } }
    }

    /// <summary>Before the game writes its save: stops switch jobs and takes switch orders off, keeping what was asked for.</summary>
    private static void SavePrefix()
    {
        // Runs before the game starts writing its save file; Distinct keeps a map from being
        // walked twice when the home map is also the active one.
        try
        {
            World world = World.Active;
            if (world == null)
            {
                return;
            }

            int stopped = 0, orders = 0;

            foreach (Map map in new[] { world.HomeMap, world.ActiveMap }.Where(m => m != null).Distinct())
            {
                // Works on a list copy, since stopping tasks changes workers while the loop runs.
                foreach (Agent worker in map.GetSpawnedEntities<Agent>().ToList())
                {
                    if (worker.ActiveTask is TaskAshPowerSwitch task)
                    {
                        // The intent is recorded before the job is stopped, so the building still
                        // gets an order afterwards.
                        StashIntent(task.Target);
                        _stopTask.Invoke(worker, null);
                        stopped++;
                    }

                    List<Task> queue = worker.Tasks == null ? null : _queue(worker.Tasks);

                    if (queue != null)
                    {
                        // Queued switch jobs are taken out of the private queue list, and each
                        // target's intent is kept; RemoveAll's count is added to the stopped
                        // total.
                        stopped += queue.RemoveAll(x =>
                        {
                            if (x is not TaskAshPowerSwitch tx)
                            {
                                return false;
                            }

                            StashIntent(tx.Target);
                            return true;
                        });
                    }
                }

                foreach (OrderDec order in new[] { OffOrder, OnOrder })
                {
                    if (order == null)
                    {
                        continue;
                    }

                    // Copied to a list because Order is cleared inside the loop; an order found
                    // here overwrites nothing, since StashIntent skips buildings that already have
                    // an order.
                    foreach (Entity e in map.OrderManager.GetEntitiesWith(order).ToList())
                    {
                        _stash[e] = order;
                        e.Order = null;
                        orders++;
                    }
                }
            }

            // A handler is registered only when there is something to put back.
            if (_stash.Count > 0)
            {
                WaitForSave();
            }

            if (stopped + orders > 0)
            {
                PatchesMod.Log(
                    $"power switch: save: {stopped} switch job(s) stopped, {orders} order(s) kept out of the game save");
            }
        }
        catch (Exception ex)
        {
            Faults++;
            PatchesMod.Log("power switch: save guard: " + ex.Message);
        }
    }

    /// <summary>Keeps the way a stopped job would have switched the building, unless it already has an order or a kept one.</summary>
    private static void StashIntent(Entity e)
    {
        // Direction comes from the current state: an off building gets the switch-on order, an on
        // one the switch-off order, the same way the toil decides when no order is set.
        if (e != null && !e.IsDestroyed && IsSwitchable(e)
            && !_stash.ContainsKey(e) && e.Order == null)
        {
            _stash[e] = IsOff(e) ? OnOrder : OffOrder;
        }
    }

    /// <summary>Puts the kept orders back once the game has finished writing its save.</summary>
    private static void WaitForSave()
    {
        // Only one handler is registered at a time; without a scene tree the stash is not put back
        // here.
        if (_waitingForSave
            || Engine.GetMainLoop() is not SceneTree tree)
        {
            return;
        }

        _waitingForSave = true;
        tree.ProcessFrame += AfterSave;
    }

    private static bool _waitingForSave;

    /// <summary>
    /// Called every frame until the save flag clears, then unregisters itself.
    /// </summary>
    private static void AfterSave()
    {
        if (SaveBusy)
        {
            return; // still writing; checked again next frame
        }

        if (Engine.GetMainLoop() is SceneTree tree)
        {
            tree.ProcessFrame -= AfterSave;
        }

        _waitingForSave = false;

        try
        {
            World world = World.Active;

            foreach (KeyValuePair<Entity, OrderDec> kv in _stash)
            {
                Entity e = kv.Key;

                if (world == null || e == null || e.IsDestroyed)
                {
                    continue;
                }

                // The == operators bind left to right, so the check is (stored is OnOrder) ==
                // IsOff(e). A switch-on order kept for a building that is still off gives true ==
                // true and is put back. If the building was switched on meanwhile, it gives true
                // == false and the order is dropped.
                if ((e.Map == world.HomeMap || e.Map == world.ActiveMap)
                    && IsSwitchable(e) && e.Order == null
                    && kv.Value == OnOrder == IsOff(e))
                {
                    e.Order = kv.Value;
                }
            }
        }
        catch (Exception ex)
        {
            Faults++;
            PatchesMod.Log("power switch: orders after save: " + ex.Message);
        }

        // Emptied even when putting orders back throws, so old entries never reach a later save.
        _stash.Clear();
    }

    /// <summary>
    /// Map-space cell plus dec name; a building of dec Lamp at cell (4,0,-2) gives "4,0,-2|Lamp".
    /// </summary>
    private static string Key(Entity e)
    {
        Vector3I c = e.PositionWorld.ToMapSpace();
        return $"{c.X},{c.Y},{c.Z}|{e.Dec.DecName}";
    }

    /// <summary>
    /// Does nothing for buildings that are not switchable or have no PoweredComp. A switch that
    /// does not change the state returns before Flipped is counted.
    /// </summary>
    internal static void Set(Entity e, bool on)
    {
        if (!IsSwitchable(e) || !e.TryGetComponent(out PoweredComp pc))
        {
            return;
        }

        if (on)
        {
            // Remove returns false when the building was not off, so switching on an on building
            // is a no-op.
            if (!_off.Remove(e))
            {
                return;
            }

            // Re-registers the consumer with its own map's grid and drops any sign, since power is
            // only known after the next grid update.
            e.Map.ElectricGrid.RegisterConsumer(pc);
            SpatialUI.RemoveSpatialControl<NoPowerIndicator>(e);

            // Whether it has power is checked again once the grid has updated.
            _checkAfterGrid.Add(e);
        }
        else
        {
            // TryAdd fails when the building is already off, so it is not cut twice.
            if (!_off.TryAdd(e, Marked))
            {
                return;
            }

            Cut(e, pc);
        }

        Flipped++;

        if (!_announced)
        {
            _announced = true;
            PatchesMod.Log($"power switch: ✔ {e.ShortNameOrLabel} switched {(on ? "on" : "off")} — first use; " +
                           "not logged again.");
        }
    }

    /// <summary>After a grid update: drops what a load left pending and shows the unpowered sign on buildings switched on without power.</summary>
    private static void GridUpdatePostfix(double deltaTime)
    {
        // A grid update with no elapsed time does nothing here.
        if (deltaTime == 0)
        {
            return;
        }

        // Keys still pending at the first grid update with time passing are dropped, so Restore
        // stops matching from then on.
        if (_pending.Count > 0 || _pendingOrders.Count > 0)
        {
            ClearPending();
        }

        if (_checkAfterGrid.Count == 0)
        {
            return;
        }

        try
        {
            foreach (Entity e in _checkAfterGrid)
            {
                if (e is null || e.IsDestroyed || IsOff(e))
                {
                    continue;
                }

                // Only home-map buildings get the sign; buildings on other maps are still taken
                // out of the set below.
                if (e.Map == World.Active?.HomeMap && e.TryGetComponent(out PoweredComp pc) && !pc.HasPower)
                {
                    SpatialUI.CreateSpatialControl<NoPowerIndicator>(e);
                }
            }
        }
        catch (Exception ex)
        {
            Faults++;
            PatchesMod.Log("power switch: sign check: " + ex.Message);
        }

        _checkAfterGrid.Clear();
    }

    private static void Cut(Entity e, PoweredComp pc)
    {
        // The building leaves the grid and is marked unpowered before the marker is scheduled.
        e.Map.ElectricGrid.UnregisterConsumer(pc);
        pc.SetPowered(false);

        ShowSwitchedOff(e);
    }

    /// <summary>Marks a switched-off building on the home map, deferred to the next idle moment.</summary>
    private static void ShowSwitchedOff(Entity e)
    {
        if (e.Map != World.Active?.HomeMap)
        {
            return;
        }

        // Runs at Godot's next idle moment; the captured entity is checked again then, since it
        // may have changed state.
        Callable.From(() => ApplyOffMarker(e, true)).CallDeferred();
    }

    /// <summary>
    /// If an indicator exists, its texture is swapped for the off marker. If not, and creation is
    /// allowed, one is created and a second pass with mayCreate false is deferred. That pass only
    /// swaps the texture, so each call chain creates at most one indicator.
    /// </summary>
    private static void ApplyOffMarker(Entity e, bool mayCreate)
    {
        try
        {
            // Checked again because a deferred call can run after the building was switched on,
            // destroyed or moved off the home map.
            if (e is null || e.IsDestroyed || !IsOff(e) || e.Map != World.Active?.HomeMap)
            {
                return;
            }

            NoPowerIndicator icon = FindIndicator(e);

            if (icon != null)
            {
                Texture2D marker = OffMarker();

                if (marker != null)
                {
                    // Without the marker, the indicator keeps the game's unpowered texture.
                    icon.Texture = marker;
                }

                return;
            }

            if (!mayCreate)
            {
                return;
            }

            SpatialUI.CreateSpatialControl<NoPowerIndicator>(e);
            Callable.From(() => ApplyOffMarker(e, false)).CallDeferred();
        }
        catch (Exception ex)
        {
            Faults++;
            PatchesMod.Log("power switch: off marker: " + ex.Message);
        }
    }

    /// <summary>The off marker icon, loaded once.</summary>
    private static Texture2D OffMarker()
    {
        // A null result is cached as well.
        if (_offMarkerTried)
        {
            return _offMarker;
        }

        _offMarkerTried = true;
        _offMarker = LoadIcon("AshSwitchedOffMarker");
        return _offMarker;
    }

    private static NoPowerIndicator FindIndicator(Entity e)
    {
        if (_findIndicator == null)
        {
            return null;
        }

        // The out argument comes back through args[1].
        object[] args = { e, null };
        return (bool)_findIndicator.Invoke(null, args) ? args[1] as NoPowerIndicator : null;
    }

    /// <summary>Loads one of the mod's icons, or null when it is missing and the loader is not there.</summary>
    private static Texture2D LoadIcon(string file)
    {
        string path = "res://renrimex.patches/Icons/" + file + ".png";

        // Returns null only when the resource does not exist and the loader bus is not present;
        // otherwise it loads with cache reuse.
        if (!ResourceLoader.Exists(path) && !RenriMex.NativeKit.LoaderBus.Present)
        {
            return null;
        }

        return ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
    }

    // ---- save -------------------------------------------------------------
    //
    // One line per building switched off: its map cell and dec name. Orders
    // kept out of the game save get a line of their own with a prefix.

    private static string Save()
    {
        // Only home-map buildings are written; for example, an off lamp with a switch-on order
        // stashed gives "4,0,-2|Lamp" and "order-on 4,0,-2|Lamp". Nothing to write gives an empty
        // string.
        Map home = World.Active?.HomeMap;

        var lines = OffEntities()
            .Where(e => !e.IsDestroyed && e.Map == home)
            .Select(Key).ToList();

        foreach (KeyValuePair<Entity, OrderDec> kv in _stash)
        {
            if (kv.Key != null && !kv.Key.IsDestroyed && kv.Key.Map == home)
            {
                // Any stashed order other than the switch-on order is written with the switch-off
                // prefix.
                lines.Add((kv.Value == OnOrder ? OrderOnPrefix : OrderOffPrefix) + Key(kv.Key));
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Clears all state first, so a load never inherits the last world's switches.
    /// </summary>
    private static void Load(string data, int version, bool existed)
    {
        SwapOrderIcons();
        _off.Clear();
        ClearPending();

        // Missing data, a newer version or empty data leaves both pending sets empty.
        if (existed && version <= BlobVersion && !string.IsNullOrEmpty(data))
        {
            foreach (string line in data.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith(OrderOnPrefix, StringComparison.Ordinal))
                {
                    // A later line for the same key overwrites an earlier one; repeated plain keys
                    // merge in the set.
                    _pendingOrders[line[OrderOnPrefix.Length..]] = true;
                }
                else if (line.StartsWith(OrderOffPrefix, StringComparison.Ordinal))
                {
                    _pendingOrders[line[OrderOffPrefix.Length..]] = false;
                }
                else
                {
                    _pending.Add(line);
                }
            }
        }

        Map home = World.Active?.HomeMap;

        // Returns before _pendingWorld is set when there is no home map or nothing is pending.
        if (home == null || _pending.Count + _pendingOrders.Count == 0)
        {
            return;
        }

        // A weak reference, so the pending state does not keep the world alive.
        _pendingWorld = new WeakReference<World>(World.Active);
        // Counted before Restore runs, so the log shows matches: 3 saved and 2 matched reads "2 of
        // the save's 3".
        int switched = _pending.Count, ordered = _pendingOrders.Count;

        // Cover what is already here; OnSpawn catches the rest as the world is built.
        foreach (Entity e in home.SpawnedEntities.ToList())
        {
            Restore(e);
        }

        PatchesMod.Log($"power switch: {switched - _pending.Count} of the save's {switched} switched off, " +
                       $"{ordered - _pendingOrders.Count} of {ordered} switch orders back");
    }

    /// <summary>Switches a loaded building off and gives back its order, as the save asked.</summary>
    private static void Restore(Entity e)
    {
        // Cheap exits first: nothing pending, null, not on the home map, or not switchable.
        if (_pending.Count + _pendingOrders.Count == 0 || e is null || e.Map != World.Active?.HomeMap || !IsSwitchable(e))
        {
            return;
        }

        if (_pendingWorld == null || !_pendingWorld.TryGetTarget(out World w) || w != World.Active)
        {
            ClearPending();
            return;
        }

        string key = Key(e);

        // The key is consumed even when the building is already off; Cut runs only for a new entry
        // that has a PoweredComp.
        if (_pending.Remove(key) && _off.TryAdd(e, Marked) && e.TryGetComponent(out PoweredComp pc))
        {
            Cut(e, pc);
        }

        // The order comes back only if the building has none and it still fits: the switch-on
        // order (true) needs the building to be off.
        if (_pendingOrders.Remove(key, out bool on) && e.Order == null && on == IsOff(e))
        {
            e.Order = on ? OnOrder : OffOrder;
        }
    }

    /// <summary>
    /// Runs before the architect menu opens a category, so the orders have their icons before they
    /// are shown.
    /// </summary>
    private static void OpenCategoryPrefix()
    {
        SwapOrderIcons();
    }

    private static bool _iconsDone;

    /// <summary>Gives the two orders the mod's icons, once.</summary>
    private static void SwapOrderIcons()
    {
        // Stays false while either order is missing, so the swap is tried again later; after an
        // attempt, even a failed one, it is not repeated.
        if (_iconsDone)
        {
            return;
        }

        try
        {
            if (OffOrder == null || OnOrder == null)
            {
                return;
            }

            (OrderDec order, string file)[] pair =
            {
                (OffOrder, "AshPowerSwitchOff"),
                (OnOrder, "AshPowerSwitchOn"),
            };

            foreach ((OrderDec order, string file) in pair)
            {
                Texture2D tex = LoadIcon(file);

                // A missing icon leaves the game's icon on that order.
                if (tex != null)
                {
                    order.Icon = tex;
                }
            }

            _iconsDone = true;
        }
        catch (Exception ex)
        {
            _iconsDone = true;
            PatchesMod.Log("power switch: icons: " + ex.Message);
        }
    }

    // ---- entity hooks -----------------------------------------------------

    private static void SpawnPostfix(PoweredComp __instance, Entity ___Entity)
    {
        // ___Entity is Harmony's injection of the patched PoweredComp's Entity field.
        SwapOrderIcons();

        try
        {
            // The game's OnSpawn registered the building again; one that is off leaves the grid.
            if (IsOff(___Entity))
            {
                Cut(___Entity, __instance);
            }

            Restore(___Entity);
        }
        catch (Exception ex) { Faults++; PatchesMod.Log("power switch: spawn: " + ex.Message); }
    }

    /// <summary>
    /// A despawn without destruction keeps the off state, so the building stays off if it spawns
    /// again.
    /// </summary>
    private static void DespawnPostfix(Entity ___Entity)
    {
        // A destroyed building is forgotten.
        try
        {
            if (___Entity != null && ___Entity.IsDestroyed)
            {
                _off.Remove(___Entity);
            }
        }
        catch
        {
        }
    }

    /// <summary>Adds the switch state to the building's inspect panel.</summary>
    private static void ReadoutPostfix(Control parent, Entity ___Entity)
    {
        try
        {
            if (___Entity is null || !IsSwitchable(___Entity))
            {
                return;
            }

            // The text comes from a lambda, so the line follows later switches.
            WidgetMaker.MakeText("Power Switch", () => IsOff(___Entity) ? "Switch: off" : "Switch: on", parent);
        }
        catch (Exception ex)
        {
            Faults++;
            PatchesMod.Log("power switch: readout: " + ex.Message);
        }
    }

}
