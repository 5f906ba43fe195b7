using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using SoulstoneCoop.Online;
using static SoulstoneCoop.Plugin;
using static SoulstoneCoop.CoopInput;
using static SoulstoneCoop.CoopPlayers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoulstoneCoop;

// ================================================================
// La partida no acaba cuando uno muere: se queda tirado en el suelo
// y se levanta solo al cabo de un tiempo, antes si alguno de los que
// siguen en pie se para en su zona. Mientras tanto no recibe daño y
// los enemigos pasan de él.
// ================================================================
[HarmonyPatch]
internal static class CoopDeath
{
    // ---- estado cooperativo, por jugador ----------------------------
    internal sealed class PlayerState
    {
        public int Deaths;
        public bool Downed;
        public float ReviveRemaining;
        /// <summary>
        /// Compared against Time.time, so slow motion stretches the invulnerability in real time.
        /// </summary>
        public float InvulnerableUntil;
        public bool AllyInZone;
        public float ZoneSeconds;     // segundos con un aliado en la zona en esta caída
        public float ReviveTotal;     // duración total de esta caída
        public ReviveZone Zone;        // la zona que se muestra en el suelo
        public Vector3 FellAt;         // dónde cayó
        public float DownSince;
        public bool BodyFrozen;
        // El suelo de verdad, debajo del cuerpo.
        public Vector3? Ground;
        /// <summary>
        /// -1 means not synced yet, so the first sync cannot be counted as lives gained.
        /// </summary>
        public int SyncedLives = -1;
        public List<Rigidbody> Frozen = new();
    }

    /// <summary>
    /// Shared hit buffer for every floor probe, so a ray that crosses more than 16 colliders only
    /// considers the first 16 hits returned.
    /// </summary>
    private static readonly RaycastHit[] _groundHits = new RaycastHit[16];

    /// <summary>
    /// Keyed by the entity's native pointer. Entries are created on first lookup and are all
    /// dropped when the match ends.
    /// </summary>
    internal static readonly Dictionary<nint, PlayerState> States = new();

    private const float FreezeBodyAfter = 0.5f;   // segundos tras caer antes de congelar el cuerpo

    private const float GroundTolerance = 0.15f;  // por debajo de esto, el reposo es normal


    private static void FreezeBody(Entity e, PlayerState s, bool freeze)
    {
        try
        {
            if (freeze)
            {
                s.BodyFrozen = true;
                s.Frozen.Clear();

                var rag = e._ragdoll;
                // Los huesos de la ragdoll no siempre están entre los hijos del
                // objeto del personaje: se congelan también.
                var frozen = new List<Rigidbody>(e.GetComponentsInChildren<Rigidbody>(true));
                if (rag?.RagdollRootBone != null)
                    frozen.AddRange(rag.RagdollRootBone.GetComponentsInChildren<Rigidbody>(true));

                foreach (var rb in frozen)
                {
                    // Bodies that were already kinematic are skipped, so unfreezing only releases
                    // the ones changed here. The same rigidbody can come from both searches, so
                    // duplicates are dropped by pointer.
                    if (rb == null || rb.isKinematic || s.Frozen.Exists(x => x.Pointer == rb.Pointer))
                        continue;
                    rb.velocity        = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                    rb.isKinematic     = true;
                    s.Frozen.Add(rb);
                }

                string ground = SettleBody(e, s);
                Info($"{e.name}'s body frozen in place ({s.Frozen.Count} part(s), ragdoll {rag != null && rag.Ragdolled}{ground}).");
            }
            else
            {
                foreach (var rb in s.Frozen)
                    if (rb != null && !rb.WasCollected)
                        rb.isKinematic = false;
                s.Frozen.Clear();
                s.BodyFrozen = false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Death] body freeze: " + ex.Message);
        }
    }

    // El suelo bajo el cuerpo: el más alto de los que quedan a la altura de
    // los pies o por debajo; si no hay ninguno, el más bajo de los de encima;
    // si no hay suelo, la altura de la caída.
    private static float FloorAt(float x, float z, float bodyY, float fellY)
    {
        // The ray starts 8 m above the higher of body and fall point and reaches 120 m down. For
        // body 3 and fall 5, it runs from 13 down to -107.
        float top    = Math.Max(bodyY, fellY) + 8f;
        int   n      = Physics.RaycastNonAlloc(new Vector3(x, top, z), Vector3.down, _groundHits, 120f,
                                               Physics.AllLayers, QueryTriggerInteraction.Ignore);
        float below  = float.NegativeInfinity;
        float above  = float.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            var hit = _groundHits[i];
            // Colliders with a rigidbody are moving bodies such as ragdoll parts, not floor.
            if (hit.collider == null || hit.collider.attachedRigidbody != null)
                continue;
            float y = hit.point.y;
            // A hit up to half a metre above the belly still counts as floor below. With the belly
            // at 2.0, a hit at 2.4 is floor, and one at 2.6 is above.
            if (y <= bodyY + 0.5f) { if (y > below) below = y; }
            else                   { if (y < above) above = y; }
        }
        if (!float.IsNegativeInfinity(below)) return below;
        if (!float.IsPositiveInfinity(above)) return above;
        return fellY;
    }

    // Devuelve el cuerpo junto al sitio de la caída si se ha alejado, y lo
    // asienta sobre el suelo que tiene debajo.
    private static string SettleBody(Entity e, PlayerState s)
    {
        try
        {
            var rag  = e._ragdoll;
            var root = rag != null && rag.Ragdolled && rag.RagdollRootBone != null
                       ? rag.RagdollRootBone : null;
            var note = new System.Text.StringBuilder();

            // ---- el cuerpo vuelve a su sitio, si se ha alejado --------
            var body = root != null ? root : e.transform;
            var pos  = body.position;
            var h    = pos - s.FellAt;
            h.y = 0f;
            // Only horizontal distance counts, and height is kept. With a fall at (0,0,0) and the
            // body at (5,0,4), the distance is 6.4 m, which is more than 6, so the body is put
            // back.
            if (KeepDownedBodyNear.Value && h.magnitude > ThrowDistance)
            {
                body.position = new Vector3(s.FellAt.x, pos.y, s.FellAt.z);
                note.Append($", put back {h.magnitude:0} m");
            }

            // ---- a la vertical del suelo que pisa ---------------------
            // El cuerpo se sube o se baja lo que separe su parte más baja
            // del suelo.
            float   bellyY = float.MaxValue;
            if (root != null)
                foreach (var rb in s.Frozen)
                {
                    // Only frozen parts under the ragdoll root count. A part with a disabled or
                    // missing collider uses its rigidbody position.
                    if (rb == null || rb.WasCollected || !rb.transform.IsChildOf(root))
                        continue;
                    var col = rb.GetComponent<Collider>();
                    bellyY  = Math.Min(bellyY, col != null && col.enabled ? col.bounds.min.y : rb.position.y);
                }
            if (bellyY == float.MaxValue)
                bellyY = body.position.y;

            pos = body.position;
            float ground = FloorAt(pos.x, pos.z, bellyY, s.FellAt.y);
            float drop   = ground - bellyY;
            // Small gaps are left alone. A drop of -0.1 is ignored, while -0.3 moves the whole
            // body down 0.3 m.
            if (Math.Abs(drop) > GroundTolerance)
            {
                body.position = pos + Vector3.up * drop;
                note.Append(drop < 0f
                    ? $", dropped {-drop:0.0} m to the ground"
                    : $", raised {drop:0.0} m out of the ground");
            }

            var planted = root != null ? root.position : body.position;
            // Revive and BodyPosition use this planted point instead of the moving ragdoll.
            s.Ground    = new Vector3(planted.x, ground, planted.z);

            note.Append($"; floor {ground:0.0}, fell at {s.FellAt.y:0.0}, hero object at {e.transform.position.y:0.0}");
            return note.ToString();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Death] body on the ground: " + ex.Message);
            // On failure Ground keeps its previous value, which is null right after going down.
            return "";
        }
    }

    private static void Info(string msg) => Plugin.Log.LogInfo("[Death] " + msg);

    internal static PlayerState Get(Entity e)
    {
        if (!States.TryGetValue(e.Pointer, out var s))
            States[e.Pointer] = s = new PlayerState();
        return s;
    }

    internal static bool IsDowned(Entity e)
        => e != null && States.TryGetValue(e.Pointer, out var s) && s.Downed;

    /// <summary>
    /// The pool is the first player's DeathGuards, or 0 when that chain is missing or throws.
    /// </summary>
    internal static int SharedExtraLives()
    {
        try { return GameManagerUtil.PlayerEntities[0]?._inventory?.InventoryData?.DeathGuards ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// This runs before the game spends the life, so the logged count is the value before.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryComponent), nameof(InventoryComponent.ProcDeathGuard))]
    private static void GameUsedExtraLife(InventoryComponent __instance)
    {
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            int index = -1;
            for (int i = 0; i < list.Count; i++)
            {
                var inv = list[i]?._inventory;
                if (inv != null && inv.Pointer == __instance.Pointer) { index = i; break; }
            }
            Info($"the game used an extra life of {(index >= 0 ? $"P{index + 1}" : "someone")} ({__instance.InventoryData?.DeathGuards} before).");
            // Player 1 spending a life already lowers the pool. Another local player spending one
            // lowers the pool too, never below 0. An unknown inventory (-1) leaves it alone.
            var data = index > 0 ? list[0]?._inventory?.InventoryData : null;
            if (data != null)
            {
                data.DeathGuards = Math.Max(0, data.DeathGuards - 1);
                Info($"shared extra lives: {data.DeathGuards} left.");
            }
        }
        catch { }
    }

    private static float MaxHealth(Entity e)
    {
        try { return e._stats != null ? e._stats.GetMaxHealth() : 100f; }
        catch { return 100f; }
    }

    [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), nameof(GameLoop.Update))]
    private static void Tick()
    {
        // Runs even with the rules off, so a slow motion that has started always ends.
        SlowMotionTick();
        if (!CoopDeathRules.Value) return;

        try
        {
            if (!InMatch())      { ClearAll(); return; }

            var list = GameManagerUtil.PlayerEntities;
            // With fewer than two players nothing is tracked, and existing state is kept.
            if (list.Count < 2)
            {
                return;
            }
            if (Surrendered)     { KillAllForSurrender(); return; }

            // Las vidas extra son un fondo común: el del primer jugador. Los
            // demás jugadores locales lo copian, y lo que ganen se le suma.
            var data = list[0]?._inventory?.InventoryData;

            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                var h = e?._health;
                if (h == null) continue;
                var s = Get(e);

                // Los jugadores remotos llevan su propio contador.
                bool remote = i > 0 && IsNetDevice(DeviceOf(i));
                // Only local players other than the first mirror the pool. The first player is the
                // pool, and remote players keep their own count.
                var inv = i > 0 && !remote ? e._inventory?.InventoryData : null;
                if (inv != null && data != null)
                {
                    // Gains since the last sync go into the pool. With 2 synced and 3 now held,
                    // the pool gets 1.
                    if (s.SyncedLives >= 0 && inv.DeathGuards > s.SyncedLives)
                    {
                        data.DeathGuards += inv.DeathGuards - s.SyncedLives;
                        Info($"P{i + 1} got {inv.DeathGuards - s.SyncedLives} extra life(s): shared pool now {data.DeathGuards}.");
                    }
                    // A negative pool is mirrored as 0.
                    int shared = Math.Max(0, data.DeathGuards);
                    if (inv.DeathGuards != shared)
                        inv.DeathGuards = shared;
                    s.SyncedLives = shared;
                }

                if (h.HasBeenKilled && !s.Downed)
                {
                    // A local non-first player with pool lives gets up at once and never goes
                    // down. Player 1 and remote players fall through to going down.
                    if (i > 0 && !remote && data != null && data.DeathGuards > 0)
                    {
                        data.DeathGuards -= 1;
                        Info($"P{i + 1} died and used a shared extra life ({data.DeathGuards} left).");
                        Revive(e, i, s, "extra life");
                        continue;
                    }

                    s.Downed   = true;
                    s.Deaths++;
                    s.FellAt   = e.transform.position;
                    s.DownSince = Time.time;
                    s.Ground    = null;
                    s.ZoneSeconds  = 0f;

                    // El tiempo hasta levantarse solo crece con cada muerte.
                    float secs = ReviveBaseSeconds.Value + ReviveIncrementSeconds.Value * (s.Deaths - 1);
                    if (ReviveMaxSeconds.Value > 0f) secs = Math.Min(secs, ReviveMaxSeconds.Value);
                    s.ReviveRemaining = s.ReviveTotal = secs;
                    Info($"P{i + 1} is down (death #{s.Deaths}); gets up on their own in {s.ReviveRemaining:0} s.");

                    // The fallen player already counts as killed, so this needs someone else still
                    // standing.
                    if (AliveCount(list) > 0)
                        StartSlowMotion(FindDeathSequence());

                    DropAsTarget(e);
                    if (ShowReviveZone.Value)
                        s.Zone = ReviveZone.Create(BodyPosition(e), ReviveZoneRadius.Value);
                }

                if (s.Downed)
                {
                    // The game brought the player back itself, so only this state is cleared and
                    // no revive steps run.
                    if (!h.HasBeenKilled)
                    {
                        // Revivido por el juego sin pasar por aquí.
                        s.Downed = false;
                        FreezeBody(e, s, false);
                        s.Ground = null;
                        HideZone(s);
                        continue;
                    }
                    // The timer stops here, which leaves the end of the match to the game.
                    if (AliveCount(list) == 0)
                        continue;   // todos caídos: el juego cierra la partida
                    // Freezing waits half a second so the ragdoll can land first.
                    if (!s.BodyFrozen && Time.time - s.DownSince >= FreezeBodyAfter)
                        FreezeBody(e, s, true);

                    // Con un aliado en la zona el tiempo corre más deprisa.
                    s.AllyInZone = AllyNear(list, e);
                    if (s.AllyInZone) s.ZoneSeconds += Time.deltaTime;
                    // With a multiplier of 2 and an ally there throughout, a 30 s timer runs out
                    // in 15 s.
                    s.ReviveRemaining -= Time.deltaTime * (s.AllyInZone ? ReviveZoneMultiplier.Value : 1f);

                    if (s.Zone != null)
                    {
                        s.Zone.SetPosition(BodyPosition(e));
                        // The 0.01 floor avoids dividing by zero when the total is 0.
                        s.Zone.SetProgress(1f - s.ReviveRemaining / Math.Max(0.01f, s.ReviveTotal));
                    }

                    // Un jugador remoto se levanta en su propio PC (RemoteUp).
                    if (s.ReviveRemaining <= 0f & remote)
                    {
                        // A remote player is held at 0 until RemoteUp arrives.
                        s.ReviveRemaining = 0f;
                    }
                    else if (s.ReviveRemaining <= 0f)
                    {
                        Revive(e, i, s, s.ZoneSeconds > 0f
                            ? $"timer, after {Time.time - s.DownSince:0} s of {s.ReviveTotal:0}; an ally in the zone for {s.ZoneSeconds:0} s"
                            : $"timer, {s.ReviveTotal:0} s, nobody in the zone");
                    }
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogError("[Death] error: " + ex); }
    }

    // ---- lo que manda la red ----------------------------------------
    internal static void RemoteDown(Entity e)
    {
        // Se quita la invulnerabilidad y las vidas extra, y se aplica la
        // bajada con NetHurt.Applying activo.
        Get(e).InvulnerableUntil = 0f;
        // Zero extra lives keep the game from absorbing the hit. The damage is health plus 1e6, so
        // it is always lethal.
        var data = e._inventory?.InventoryData;
        if (data != null) data.DeathGuards = 0;
        NetHurt.Applying = true;
        try { UnitUtil.ChangeEntityHealth(null, e, -(e._health.CurrentHealth + 1e6f), false,
                                           out _, out _, out _); }
        finally { NetHurt.Applying = false; }
    }

    // El tiempo de levantarse ha corrido en su PC.
    internal static void RemoteUp(Entity e, int index)
    {
        // Revive runs whether or not this player is marked downed locally.
        Revive(e, index, Get(e), "on their own PC");
    }

    // Queda un solo jugador: si estaba caído, se levanta.
    internal static void AloneNow()
    {
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            // Only acts when exactly one player entity remains.
            var e = list != null && list.Count == 1 ? list[0] : null;
            if (e == null || !IsDowned(e)) return;
            Revive(e, 0, Get(e), "the others left");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] alone: " + ex.Message); }
    }

    // Cuántos siguen en pie.
    private static int AliveCount(Il2CppSystem.Collections.Generic.List<Entity> list)
    {
        int n = 0;
        for (int k = 0; k < list.Count; k++)
            if (list[k]?._health != null && !list[k]._health.HasBeenKilled) n++;
        return n;
    }

    // Dónde está el cuerpo tirado: el suelo asentado si lo hay; si no, la
    // ragdoll a la altura del objeto del personaje.
    internal static Vector3 BodyPosition(Entity e)
    {
        try
        {
            if (States.TryGetValue(e.Pointer, out var s) && s.Downed && s.Ground.HasValue)
                return s.Ground.Value;

            var rag = e._ragdoll;
            if (rag != null && rag.Ragdolled && rag.RagdollRootBone != null)
            {
                var p = rag.RagdollRootBone.position;
                // Horizontal position comes from the ragdoll, and height comes from the hero
                // object.
                return new Vector3(p.x, e.transform.position.y, p.z);
            }
        }
        catch { }
        return e.transform.position;
    }

    private static bool AllyNear(Il2CppSystem.Collections.Generic.List<Entity> list, Entity downed)
    {
        var body   = BodyPosition(downed);
        float r    = ReviveZoneRadius.Value;
        for (int k = 0; k < list.Count; k++)
        {
            var e = list[k];
            if (e == null || e.Pointer == downed.Pointer) continue;
            if (e._health == null || e._health.HasBeenKilled) continue;
            // Horizontal distance only, compared squared. With a radius of 3, an ally 2 m off on
            // both x and z gives 8 ≤ 9, which is inside.
            var d = e.transform.position - body;
            d.y = 0f;
            if (d.sqrMagnitude <= r * r) return true;
        }
        return false;
    }

    private static void Revive(Entity e, int index, PlayerState s, string reason)
    {
        var h = e._health;

        // Unfreezing comes first so the teleport and animator reset can move the bones. Ground is
        // read before it is cleared below.
        FreezeBody(e, s, false);
        Vector3? reviveGround = s.Ground;
        s.Downed            = false;
        // After getting up, BlockDamage ignores hits until this time.
        s.InvulnerableUntil = Time.time + ReviveInvulnerableSeconds.Value;
        HideZone(s);

        h.HasBeenKilled   = false;
        h.TriggeredDissolve = false;
        // With max health 200 and a fraction of 0.5, the player gets up with 100.
        h.CurrentHealth   = MaxHealth(e) * ReviveHealthFraction.Value;

        // El juego desregistra a la entidad al morir; se vuelve a registrar.
        try
        {
            if (h.DegisteredEntity)
            {
                EntityRegistry.RegisterEntity(e);
                h.DegisteredEntity = false;
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] RegisterEntity on revive: " + ex.Message); }

        // El cuerpo vuelve de la capa de muerto a la de vivo.
        try
        {
            var cl       = e._characterLayer;
            // NameToLayer gives -1 for an unknown name. Without a valid alive layer, no object is
            // moved.
            var deadLayer  = cl != null ? LayerMask.NameToLayer(cl.TargetDeadLayer)  : -1;
            var aliveLayer = cl != null ? LayerMask.NameToLayer(cl.TargetAliveLayer) : -1;
            if (cl != null)
                cl.OnDeathCalled = false;

            if (cl != null && aliveLayer >= 0)
                foreach (var t in e.GetComponentsInChildren<Transform>(true))
                    if (t.gameObject.layer == deadLayer)
                        t.gameObject.layer = aliveLayer;
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] layer on revive: " + ex.Message); }

        // Sin volver a habilitar el PlayerCharacter aparece de pie pero sin
        // poder andar.
        ECM2.Characters.PlayerCharacter pc = null;
        try { pc = e.GetComponent<ECM2.Characters.PlayerCharacter>(); } catch { }

        // Se lleva al personaje al suelo donde cayó, si está a más de medio metro.
        try
        {
            // The target sits 0.1 m above the planted floor. 0.25 squared is 0.5 m, so smaller
            // offsets skip the teleport.
            var to = reviveGround.HasValue ? reviveGround.Value + Vector3.up * 0.1f : BodyPosition(e);
            if (pc != null)
            {
                if ((to - e.transform.position).sqrMagnitude > 0.25f)
                    pc.Teleport(to);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] teleport on revive: " + ex.Message); }
        s.Ground = null;

        try { if (e._ragdoll != null && e._ragdoll.Ragdolled) e._ragdoll.SetToAnimator(); }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] SetToAnimator: " + ex.Message); }

        try
        {
            var anim = e._animator;
            if (anim != null)
            {
                anim.EnableAnimators();
                var animators = anim.Animators;
                for (int i = 0; animators != null && i < animators.Count; i++)
                {
                    var a = animators[i];
                    if (a == null) continue;
                    // Rebind and Update(0) reset the pose left by the ragdoll in the same frame.
                    a.Rebind();
                    a.Update(0f);
                }
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] animation on revive: " + ex.Message); }

        try
        {
            if (pc != null)
            {
                pc.enabled = true;
                pc.SetMovementMode(ECM2.Characters.MovementMode.Walking);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] movement on revive: " + ex.Message); }

        CoopHud.OnRevived(e);
        CoopAscensions.OnRevived(e, index);
        Info($"P{index + 1} got up ({reason}) with {h.CurrentHealth:0} health.");
    }

    // Los enemigos que la tienen de objetivo la sueltan.
    private static void DropAsTarget(Entity downed)
    {
        Entity t = null;
        try
        {
            var list = EntityRegistry.AllEntities;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var ai = list[i]?._basicAI;
                if (ai == null) continue;
                // t is reused across iterations, and only the AI aiming at this body drops it.
                if (ai.TryGetCurrentTarget(ref t) && t != null && t.Pointer == downed.Pointer)
                    ai.RemoveTarget();
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] DropAsTarget: " + ex.Message); }
    }

    // Todas las búsquedas de objetivo pasan por aquí. Si el objetivo que
    // el juego eligió es uno de los caídos, se le da al jugador en pie más
    // cercano; si no queda ninguno, no hay objetivo.
    [HarmonyPostfix, HarmonyPatch(typeof(AIUtil), nameof(AIUtil.TryGetEntityByDistanceCondition))]
    private static void RetargetFromDowned(Vector3 requesterPosition, ref Entity resultEntity, ref bool __result)
    {
        // Cheap exits come first. Only results that picked a downed player are changed.
        if (!__result || resultEntity == null || !CoopDeathRules.Value || States.Count == 0)
            return;
        if (!IsDowned(resultEntity)) return;
        try
        {
            var list  = GameManagerUtil.PlayerEntities;
            Entity best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p == null || p._health == null || p._health.HasBeenKilled) continue;
                if (IsDowned(p)) continue;
                float d = (p.transform.position - requesterPosition).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            resultEntity = best;
            // With nobody standing, the search reports no target.
            __result     = best != null;
        }
        catch { /* deja el objetivo que había elegido */ }
    }

    private static void HideZone(PlayerState s)
    {
        s.Zone?.Destroy();
        s.Zone = null;
    }

    private static void ClearAll()
    {
        foreach (var s in States.Values) HideZone(s);
        States.Clear();
        // Ends a running slow motion and resets the surrender flag for the next match.
        if (_slowElapsed >= 0f) EndSlowMotion();
        Surrendered = false;
    }

    // ---- secuencia de muerte -------------------------------------------
    // Mientras quede alguien en pie, la secuencia de fin de partida no se
    // ejecuta: solo se reproduce su cámara lenta.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DeathSequenceManager._DeathSequenceRoutine_d__20), nameof(DeathSequenceManager._DeathSequenceRoutine_d__20.MoveNext))]
    private static bool DeathSequence(DeathSequenceManager._DeathSequenceRoutine_d__20 __instance, ref bool __result)
    {
        try
        {
            // In any of these cases the game's own routine runs and this slow motion is ended.
            if (!CoopDeathRules.Value || Surrendered || Extras.Count == 0 || !InMatch()
 || AliveCount(GameManagerUtil.PlayerEntities) == 0) { if (_slowElapsed >= 0f) EndSlowMotion(); return true; }
            StartSlowMotion(__instance.__4__this);
            // False ends the coroutine, so the match-ending steps never run.
            __result = false;
            return false;
        }
        catch { return true; }
    }

    private static void StartSlowMotion(DeathSequenceManager m)
    {
        // A missing curve or a zero duration restores normal time instead.
        if (m == null || m.SlowTimeCurve == null || m.SlowTimeDuration <= 0f)
        {
            EndSlowMotion();
            return;
        }
        _slowCurve    = m.SlowTimeCurve;
        _slowDuration = m.SlowTimeDuration;
        _slowElapsed  = 0f;
        // Logged only once for the whole session.
        if (!_loggedSequence)
        {
            _loggedSequence = true;
            Info($"a player died with others still standing: the game's death slow motion is played ({_slowDuration:0.##} s), not the end of the match.");
        }
    }

    private static DeathSequenceManager FindDeathSequence()
    {
        try
        {
            if (_deathSequence == null || _deathSequence.WasCollected)
                _deathSequence = Object.FindObjectOfType<DeathSequenceManager>();
            return _deathSequence;
        }
        catch { return null; }
    }

    private static void SlowMotionTick()
    {
        if (_slowElapsed < 0f) return;
        try
        {
            // Unscaled time keeps the slow motion from stretching its own length.
            _slowElapsed += Time.unscaledDeltaTime;
            if (_slowElapsed >= _slowDuration || !InMatch())
            {
                EndSlowMotion();
                return;
            }

            float scale = _slowCurve.Evaluate(_slowElapsed / _slowDuration);
            // Clamped to [0.01, 1]. The negated test also sends NaN to 0.01.
            if      (!(scale > 0.01f)) scale = 0.01f;
            else if (scale > 1f) scale = 1f;

            TimeUtil.SlowMotionTime = scale;
            // Physics steps follow the time scale. A scale of 0.5 gives 0.01 s, against the 0.02
            // restored in EndSlowMotion.
            Time.fixedDeltaTime     = scale / 50f;
        }
        catch { EndSlowMotion(); }
    }

    private static void EndSlowMotion()
    {
        _slowElapsed = -1f;
        _slowCurve   = null;
        try
        {
            TimeUtil.SlowMotionTime = 1f;
            Time.fixedDeltaTime     = 0.02f;
        }
        catch { }
    }

    // "Me rindo": la partida acaba de verdad aunque quede alguien
    // en pie.
    [HarmonyPrefix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.Surrender))]
    private static void SurrenderPre()
    {
        // En una partida online se sale de la sala y los demás siguen jugando.
        if (InMatch() && NetPeer.Count > 0)
        {
            Info("Surrender online: leaving the room, the others go on.");
            OnlineSession.Leave();
        }

        // The online leave above happens first. Surrender rules only apply in a match with Extras.
        if (!InMatch() || Extras.Count == 0) return;
        Surrendered = true;
        // No one counts as downed anymore, so targeting and the revive timers stop treating anyone
        // as fallen.
        foreach (var s in States.Values) { s.Downed = false; HideZone(s); }
        Info("Surrender: the match ends for everyone.");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.Surrender))]
    private static void SurrenderPost()
    {
        // Resets the throttle so the first kill happens right away.
        _nextSurrenderKill = 0f;
        if (Surrendered) KillAllForSurrender();
    }

    // Al rendirse se deja a cero a todos los que siguen en pie, como mucho
    // una vez por segundo.
    private static float _nextSurrenderKill;

    private static void KillAllForSurrender()
    {
        // Tick calls this every frame, so kills are spaced one unscaled second apart.
        if (Time.unscaledTime < _nextSurrenderKill) return;
        _nextSurrenderKill = Time.unscaledTime + 1f;
        try
        {
            var list = GameManagerUtil.PlayerEntities;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var h = list[i]?._health;
                if (h == null || h.HasBeenKilled || h.CurrentHealth <= 0f) continue;
                var data = list[i]._inventory?.InventoryData;
                // Extra lives are emptied so the lethal hit cannot be absorbed.
                if (data != null && data.DeathGuards > 0) data.DeathGuards = 0;
                UnitUtil.ChangeEntityHealth(null, list[i], -(h.CurrentHealth + 1e6f),
                                            false, out _, out _, out _);
            }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Death] Surrender: " + ex.Message); }
    }

    // Los caídos y los recién levantados (mientras dura la invulnerabilidad)
    // no reciben daño.
    [HarmonyPrefix, HarmonyPatch(typeof(UnitUtil), nameof(UnitUtil.ChangeEntityHealth))]
    private static bool BlockDamage(Entity targetEntity, float healthChange,
                                    ref float effectiveHealthChange, ref float absorbedDamage, ref bool isImmune)
    {
        // Healing always passes, and only losses are blocked.
        if (healthChange >= 0f || targetEntity == null) return true;               // curación: siempre
        if (!CoopDeathRules.Value || Surrendered) return true;
        if (!States.TryGetValue(targetEntity.Pointer, out var s)) return true;     // sin estado: normal
        // Anyone downed, or inside the window after getting up, takes no damage and is reported
        // immune.
        if (!s.Downed && Time.time >= s.InvulnerableUntil) return true;            // jugador normal

        effectiveHealthChange = 0f;
        absorbedDamage        = 0f;
        isImmune              = true;
        return false;
    }

    private static float _slowElapsed = -1f;
    private static AnimationCurve _slowCurve;
    private static float _slowDuration;
    private static DeathSequenceManager _deathSequence;
    private static bool _loggedSequence;

    internal static bool Surrendered;

    /// <summary>
    /// Measured horizontally from where the player fell.
    /// </summary>
    private const float ThrowDistance   = 6f;     // más lejos de la caída, el cuerpo se devuelve
}
