using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoulstoneCoop
{
    internal static class CoopDeath
    {
        internal sealed class PlayerState
        {
            public int Deaths;
            public bool Downed;
            public float ReviveRemaining;
            public float InvulnerableUntil;
            public bool AllyInZone;
            public float ZoneSeconds;
            public float ReviveTotal;
            public ReviveZone Zone;
            public Vector3 FellAt;            // where the body fell (restored if it rolled off)
            public float DownSince;           // when it went down
            public bool BodyFrozen;           // the body is frozen in place
            public Vector3? Ground;           // spot where the body lies (raycast result)
            public int SyncedLives = -1;      // the shared pool as the mod last saw it
            public List<Rigidbody> Frozen = new List<Rigidbody>();
        }

        /// <summary>
        /// Keyed by the entity's native pointer; entries live until ClearAll runs outside a match.
        /// </summary>
        internal static readonly Dictionary<nint, PlayerState> States = new Dictionary<nint, PlayerState>();
        private static void FreezeBody(Entity e, PlayerState s, bool freeze)
        {
            try
            {
                if (freeze)
                {
                    s.BodyFrozen = true;
                    s.Frozen.Clear();

                    // The per-part rigidbodies can live under the ragdoll's root
                    // bone instead of under the hero, so they are gathered under
                    // the hero AND under the ragdoll root.
                    RagdollComponent ragdoll = e._ragdoll;
                    List<Rigidbody> rigs = new List<Rigidbody>(e.GetComponentsInChildren<Rigidbody>(true));
                    if (ragdoll?.RagdollRootBone != null)
                        rigs.AddRange(ragdoll.RagdollRootBone.GetComponentsInChildren<Rigidbody>(true));
                    foreach (Rigidbody rb in rigs)
                    {
                        // Parts already kinematic are left out of the list, so unfreezing never
                        // makes kinematic a part the game kept kinematic itself.
                        if (rb == null || rb.isKinematic) continue;
                        // The two searches can return the same rigidbody twice; pointers are
                        // compared so each part is frozen and later let go once.
                        if (s.Frozen.Exists(x => x.Pointer == rb.Pointer)) continue;

                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.isKinematic = true;
                        s.Frozen.Add(rb);
                    }

                    // Only parts that were still simulated are frozen (and later let
                    // go); afterwards the body is put on the ground.
                    string settle = SettleBody(e, s);
                    Info($"{e.name}'s body frozen in place ({s.Frozen.Count} part(s), ragdoll {(ragdoll != null && ragdoll.Ragdolled)}{settle}).");
                }
                else
                {
                    foreach (Rigidbody rb in s.Frozen)
                    {
                        // A part destroyed while frozen is skipped; the list is cleared either
                        // way.
                        if (rb != null && !rb.WasCollected) rb.isKinematic = false;
                    }
                    s.Frozen.Clear();
                    s.BodyFrozen = false;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] body freeze: {ex.Message}"); }
        }

        private const float FreezeBodyAfter = 0.5f;      // seconds down before the body is frozen
        private const float ThrowDistance = 6f;          // farther than this from the fall spot: put back
        private const float GroundTolerance = 0.15f;
        private static readonly RaycastHit[] _groundHits = new RaycastHit[16];
        private static float FloorAt(float x, float z, float bodyY, float fellY)
        {
            // The ray starts 8 m above the higher of the body and the fall spot, so a body that
            // sank under the floor still finds the floor above it.
            float from = System.Math.Max(bodyY, fellY) + 8f;
            int hits = Physics.RaycastNonAlloc(new Vector3(x, from, z), Vector3.down, _groundHits, 120f, -1, QueryTriggerInteraction.Ignore);
            float below = float.NegativeInfinity;
            float above = float.PositiveInfinity;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit h = _groundHits[i];
                if (h.collider == null) continue;
                // Hits on colliders with a rigidbody are ignored, so the ragdoll's own parts or
                // other moving bodies are never taken for the floor.
                if (h.collider.attachedRigidbody != null) continue;   // the body itself
                float y = h.point.y;
                // The highest hit at most 0.5 m above the body's lowest point is preferred; only
                // when none exists is the lowest hit above it used, and with no hit at all the
                // fall height.
                if (y <= bodyY + 0.5f) { if (y > below) below = y; }
                else { if (y < above) above = y; }
            }
            if (!float.IsNegativeInfinity(below)) return below;
            if (!float.IsPositiveInfinity(above)) return above;
            return fellY;
        }
        private static string SettleBody(Entity e, PlayerState s)
        {
            try
            {
                RagdollComponent ragdoll = e._ragdoll;
                Transform tagora = ragdoll != null && ragdoll.Ragdolled ? ragdoll.RagdollRootBone : null;
                System.Text.StringBuilder info = new System.Text.StringBuilder();

                // Too far from where it fell = it rolled off: it is put back.
                Transform moving = tagora != null ? tagora : e.transform;
                Vector3 now = moving.position;
                Vector3 gone = now - s.FellAt;
                gone.y = 0f;
                // Only horizontal distance counts; the height is set just below against the floor.
                if (Plugin.KeepDownedBodyNear.Value && gone.magnitude > ThrowDistance)
                {
                    moving.position = new Vector3(s.FellAt.x, now.y, s.FellAt.z);
                    info.Append($", put back {gone.magnitude:0} m");
                }

                // The lowest point of the frozen parts under the ragdoll root is
                // what has to touch the floor; without a ragdoll the moved
                // transform itself is used.
                float fall = float.MaxValue;
                if (tagora != null)
                {
                    foreach (Rigidbody rb in s.Frozen)
                    {
                        if (rb == null || rb.WasCollected || !rb.transform.IsChildOf(tagora)) continue;
                        Collider cd = rb.GetComponent<Collider>();
                        float y = cd != null && cd.enabled ? cd.bounds.min.y : rb.position.y;
                        fall = System.Math.Min(fall, y);
                    }
                }
                // With no ragdoll root, or no frozen part under it, the moved transform's own
                // height stands for the body's lowest point.
                if (fall == float.MaxValue) fall = moving.position.y;

                now = moving.position;
                float floor = FloorAt(now.x, now.z, fall, s.FellAt.y);
                float throwY = floor - fall;
                // Gaps within 0.15 m are left as they are, so a body resting on the floor is not
                // nudged each time.
                if (System.Math.Abs(throwY) > GroundTolerance)
                {
                    moving.position = now + Vector3.up * throwY;
                    info.Append(throwY < 0f
                        ? $", dropped {-throwY:0.0} m to the ground"
                        : $", raised {throwY:0.0} m out of the ground");
                }
                Vector3 head = tagora != null ? tagora.position : moving.position;
                // Ground keeps the body's horizontal position with the floor height; BodyPosition
                // and Revive use it while the player is down.
                s.Ground = new Vector3(head.x, floor, head.z);
                info.Append($"; floor {floor:0.0}, fell at {s.FellAt.y:0.0}, hero object at {e.transform.position.y:0.0}");
                return info.ToString();
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] body on the ground: {ex.Message}"); return ""; }
        }
        private static void Info(string msg) => Plugin.Log.LogInfo($"[Death] {msg}");

        internal static PlayerState Get(Entity e)
        {
            if (!States.TryGetValue(e.Pointer, out PlayerState s))
                States[e.Pointer] = s = new PlayerState();
            return s;
        }

        /// <summary>Is that player on the ground? (for other patches to check)</summary>
        internal static bool IsDowned(Entity e)
        {
            return e != null && States.TryGetValue(e.Pointer, out PlayerState s) && s.Downed;
        }

        /// <summary>The match's shared extra lives: the pool held by the host.</summary>
        internal static int SharedExtraLives()
        {
            // Player 0 is taken as the host; any failure or missing inventory reads as no lives.
            try { return GameManagerUtil.PlayerEntities?[0]?._inventory?.InventoryData?.DeathGuards ?? 0; }
            catch { return 0; }
        }

        // The game spent an extra life on its own (ProcDeathGuard): when it was
        // another player's, the shared pool on the host goes down with it.
        [HarmonyPrefix, HarmonyPatch(typeof(InventoryComponent), nameof(InventoryComponent.ProcDeathGuard))]
        private static void GameUsedExtraLife(InventoryComponent __instance)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> list = GameManagerUtil.PlayerEntities;
                int owner = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    InventoryComponent inv = list[i]?._inventory;
                    if (inv != null && inv.Pointer == __instance.Pointer) { owner = i; break; }
                }
                Info($"the game used an extra life of {(owner >= 0 ? $"P{owner + 1}" : "someone")} ({__instance.InventoryData?.DeathGuards} before).");

                // the host's own spend already comes off the pool; only the
                // others' is mirrored
                InventoryData shared = owner > 0 ? list[0]?._inventory?.InventoryData : null;
                if (shared != null)
                {
                    shared.DeathGuards = Math.Max(0, shared.DeathGuards - 1);
                    Info($"shared extra lives: {shared.DeathGuards} left.");
                }
            }
            catch { }
        }

        private static float MaxHealth(Entity e)
        {
            // 100 is used when the stats cannot be read, so a revive still sets some health.
            try { return e._stats != null ? e._stats.GetMaxHealth() : 100f; }
            catch { return 100f; }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameLoop), "Update")]
        private static void Tick()
        {
            // The slow motion runs out even with the coop rules off.
            SlowMotionTick();
            if (!Plugin.CoopDeathRules.Value) return;
            try
            {
                // Leaving a match drops every player's state, zone, slow motion and surrender
                // flag, so the next match starts fresh.
                if (!CoopInput.InMatch())
                {
                    ClearAll();
                    return; // between matches / not entered yet
                }
                Il2CppSystem.Collections.Generic.List<Entity> list = GameManagerUtil.PlayerEntities;
                // The rules apply only with two or more players; a solo death keeps the game's own
                // handling.
                if (list.Count < 2) return; // solo: the native rule is untouched

                if (Surrendered)
                {
                    KillAllForSurrender();
                    return;   // nobody gets up: the match is cut short
                }

                // The host's pool is the match's: lives collected by the others
                // join it, and their own count mirrors it.
                InventoryData host = list[0]?._inventory?.InventoryData;

                for (int i = 0; i < list.Count; i++)
                {
                    Entity e = list[i];
                    HealthComponent h = e?._health;
                    if (h == null) continue;
                    PlayerState s = Get(e);

                    InventoryData inv = i > 0 ? e._inventory?.InventoryData : null;
                    if (inv != null && host != null)
                    {
                        // a life collected by an extra player joins the pool (once)
                        if (s.SyncedLives >= 0 && inv.DeathGuards > s.SyncedLives)
                        {
                            host.DeathGuards += inv.DeathGuards - s.SyncedLives;
                            Info($"P{i + 1} got {inv.DeathGuards - s.SyncedLives} extra life(s): shared pool now {host.DeathGuards}.");
                        }
                        int pool = Math.Max(0, host.DeathGuards); // the pool never goes negative
                        // Every extra player's count is overwritten with the pool each frame, so a
                        // death guard spent by the game on them is also taken off the host through
                        // GameUsedExtraLife.
                        if (inv.DeathGuards != pool) inv.DeathGuards = pool;
                        s.SyncedLives = pool;
                    }

                    // A player counts as newly down only on the first frame HasBeenKilled is seen
                    // while Downed is still false. From then on the Downed flag stops the death
                    // count and the timer from being reset.
                    if (h.HasBeenKilled && !s.Downed)                     // this one just went down
                    {
                        // Only extra players draw from the pool here; the host's own lives are
                        // spent by the game through ProcDeathGuard.
                        if (i > 0 && host != null && host.DeathGuards > 0)
                        {
                            host.DeathGuards -= 1;
                            Info($"P{i + 1} died and used a shared extra life ({host.DeathGuards} left).");
                            Revive(e, i, s, "extra life");
                            continue;
                        }
                        s.Downed = true;
                        s.Deaths++;
                        s.FellAt = e.transform.position; // where the fall started
                        s.DownSince = Time.time;
                        s.Ground = null;
                        s.ZoneSeconds = 0f;
                        // The first time the clock starts at BaseSeconds, each later time adds Increment.
                        float window = Plugin.ReviveBaseSeconds.Value + Plugin.ReviveIncrementSeconds.Value * (s.Deaths - 1);
                        if (Plugin.ReviveMaxSeconds.Value > 0f) window = Math.Min(window, Plugin.ReviveMaxSeconds.Value);
                        s.ReviveRemaining = s.ReviveTotal = window;
                        Info($"P{i + 1} is down (death #{s.Deaths}); gets up on their own in {s.ReviveRemaining:0} s.");
                        // death with the others still standing: only the game's
                        // slow motion is played; when everyone is down at once the
                        // game's sequence runs for real
                        if (AliveCount(list) > 0) StartSlowMotion(FindDeathSequence());
                        DropAsTarget(e); // the enemies stop chasing it
                        if (Plugin.ShowReviveZone.Value)
                            s.Zone = ReviveZone.Create(BodyPosition(e), Plugin.ReviveZoneRadius.Value);
                    }

                    if (s.Downed)
                    {
                        // A downed player whose health component clears HasBeenKilled on its own
                        // is treated as already back: the body is let go and the zone hidden, with
                        // no teleport or invulnerability.
                        if (!h.HasBeenKilled)
                        {
                            s.Downed = false;     // healed before the timer ran out
                            FreezeBody(e, s, false);
                            s.Ground = null;
                            HideZone(s);
                            continue;
                        }
                        // With everyone down the timer and the freeze stop, so nobody gets up
                        // while the game's death sequence ends the match.
                        if (AliveCount(list) == 0) continue;  // everyone down: the game's own death sequence takes over
                        // after a moment the body is frozen where it lies
                        if (!s.BodyFrozen && Time.time - s.DownSince >= FreezeBodyAfter)
                            FreezeBody(e, s, true);

                        s.AllyInZone = AllyNear(list, e);
                        if (s.AllyInZone) s.ZoneSeconds += Time.deltaTime;
                        // Time.deltaTime follows the slow motion scale, so the timer also slows
                        // during it. An ally in the zone multiplies the countdown rate.
                        s.ReviveRemaining -= Time.deltaTime * (s.AllyInZone ? Plugin.ReviveZoneMultiplier.Value : 1f);

                        if (s.Zone != null)
                        {
                            s.Zone.SetPosition(BodyPosition(e));
                            // The divisor is at least 0.01, so a zero-length window does not
                            // divide by zero.
                            s.Zone.SetProgress(1f - s.ReviveRemaining / Math.Max(0.01f, s.ReviveTotal));
                        }
                        if (s.ReviveRemaining <= 0f)
                            Revive(e, i, s,
                                s.ZoneSeconds > 0f
                                    ? $"timer, after {Time.time - s.DownSince:0} s of {s.ReviveTotal:0}; an ally in the zone for {s.ZoneSeconds:0} s"
                                    : $"timer, {s.ReviveTotal:0} s, nobody in the zone");
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[Death] error: {ex}"); }
        }

        private static int AliveCount(Il2CppSystem.Collections.Generic.List<Entity> list)
        {
            int alive = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i]?._health != null && !list[i]._health.HasBeenKilled) alive++;
            return alive;
        }

        internal static Vector3 BodyPosition(Entity e)
        {
            try
            {
                // a body on the ground is at the floor found under it
                if (States.TryGetValue(e.Pointer, out PlayerState s) && s.Downed && s.Ground.HasValue)
                    return s.Ground.Value;
                RagdollComponent ragdoll = e._ragdoll;
                if (ragdoll != null && ragdoll.Ragdolled && ragdoll.RagdollRootBone != null)
                {
                    Vector3 p = ragdoll.RagdollRootBone.position;
                    // The ragdoll root gives the horizontal position, while the height stays on
                    // the hero object, since the bones may sit above or below it.
                    return new Vector3(p.x, e.transform.position.y, p.z);
                }
            }
            catch { }
            return e.transform.position;
        }

        private static bool AllyNear(Il2CppSystem.Collections.Generic.List<Entity> list, Entity downed)
        {
            Vector3 at = BodyPosition(downed);
            float rSq = Plugin.ReviveZoneRadius.Value * Plugin.ReviveZoneRadius.Value;
            for (int i = 0; i < list.Count; i++)
            {
                Entity other = list[i];
                if (other == null || other.Pointer == downed.Pointer) continue;
                if (other._health == null || other._health.HasBeenKilled) continue;
                // The distance is horizontal only, so allies on a ledge or a slope still count
                // inside the radius.
                Vector3 d = other.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude <= rSq) return true;
            }
            return false;
        }

        private static void Revive(Entity e, int index, PlayerState s, string reason)
        {
            HealthComponent h = e._health;

            // the frozen parts are let go
            FreezeBody(e, s, false);

            // invulnerable for a moment so the enemy landing the killing blow
            // cannot send the player back down with the revive
            s.Downed = false;
            // Time.time is scaled, so slow motion stretches this window in real time as well.
            s.InvulnerableUntil = Time.time + Plugin.ReviveInvulnerableSeconds.Value;
            HideZone(s);

            // HasBeenKilled is cleared before health is set, so Tick does not see the player as
            // downed on the next frame.
            h.HasBeenKilled = false;
            h.TriggeredDissolve = false;
            h.CurrentHealth = MaxHealth(e) * Plugin.ReviveHealthFraction.Value;

            // back into the entity registry it left when it died
            try
            {
                if (h.DegisteredEntity)
                {
                    EntityRegistry.RegisterEntity(e);
                    h.DegisteredEntity = false;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] RegisterEntity on revive: {ex.Message}"); }

            // the death moved the hero's parts onto the dead layer: they go back
            // onto the living one
            try
            {
                CharacterLayerComponent cl = e._characterLayer;
                if (cl != null)
                {
                    int dead = LayerMask.NameToLayer(cl.TargetDeadLayer);
                    int alive = LayerMask.NameToLayer(cl.TargetAliveLayer);
                    cl.OnDeathCalled = false;
                    if (alive >= 0)
                        foreach (Transform t in e.GetComponentsInChildren<Transform>(true))
                            if (t.gameObject.layer == dead) t.gameObject.layer = alive;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] layer on revive: {ex.Message}"); }

            // the hero is put back on the spot where the body came to rest
            ECM2.Characters.PlayerCharacter ch = null;
            try { ch = e.GetComponent<ECM2.Characters.PlayerCharacter>(); } catch { }
            try
            {
                Vector3 at = s.Ground.HasValue ? s.Ground.Value + Vector3.up * 0.1f : BodyPosition(e);
                // The teleport is skipped when the hero is within 0.5 m of the spot (0.25
                // squared).
                if (ch != null && (at - e.transform.position).sqrMagnitude > 0.25f) ch.Teleport(at);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] teleport on revive: {ex.Message}"); }
            s.Ground = null;

            // the ragdoll gives the body back to the animator
            try { if (e._ragdoll != null && e._ragdoll.Ragdolled) e._ragdoll.SetToAnimator(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] SetToAnimator: {ex.Message}"); }

            // the animators are switched back on and rebound
            try
            {
                AnimatorComponent anim = e._animator;
                if (anim != null)
                {
                    anim.EnableAnimators();
                    Il2CppSystem.Collections.Generic.List<Animator> animators = anim.Animators;
                    for (int i = 0; animators != null && i < animators.Count; i++)
                    {
                        Animator a = animators[i];
                        if (a == null) continue;
                        // Rebind and a zero-length update bring the animators back from the death
                        // pose in the same frame, before the body is shown again.
                        a.Rebind();
                        a.Update(0f);
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] animation on revive: {ex.Message}"); }

            try
            {
                if (ch != null)
                {
                    ch.enabled = true;
                    ch.SetMovementMode(ECM2.Characters.MovementMode.Walking);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] movement on revive: {ex.Message}"); }

            // the HUD and the ascensions learn that the hero is back
            CoopHud.OnRevived(e);
            CoopAscensions.OnRevived(e, index);

            Info($"P{index + 1} got up ({reason}) with {h.CurrentHealth:0} health.");
        }

        /// <summary>Every enemy that is chasing the downed player drops it as its target.</summary>
        private static void DropAsTarget(Entity downed)
        {
            Entity target = null;
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> all = EntityRegistry.AllEntities;
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    BasicAIComponent ai = all[i]?._basicAI;
                    if (ai != null && ai.TryGetCurrentTarget(ref target) && target != null && target.Pointer == downed.Pointer)
                        ai.RemoveTarget();
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] DropAsTarget: {ex.Message}"); }
        }

        /// <summary>An enemy looking for the nearest player gets the nearest one
        /// that is up, not one on the ground.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(AIUtil), nameof(AIUtil.TryGetEntityByDistanceCondition))]
        private static void RetargetFromDowned(Vector3 requesterPosition, ref Entity resultEntity, ref bool __result)
        {
            // A false result is left as is; when the nearest player is downed and nobody else is
            // up, the result becomes false and the enemy gets no target.
            if (!__result || resultEntity == null) return;       // the game found nobody: leave it that way
            // States is filled only while Tick runs in a match with two or more players; without
            // entries solo targeting is untouched.
            if (!Plugin.CoopDeathRules.Value || States.Count == 0) return; // solo / no coop state: untouched
            if (!IsDowned(resultEntity)) return;
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> list = GameManagerUtil.PlayerEntities;
                Entity best = null;
                float bestSq = float.MaxValue;
                for (int i = 0; i < list.Count; i++)
                {
                    Entity p = list[i];
                    if (p == null || p._health == null || p._health.HasBeenKilled || IsDowned(p)) continue;
                    float d = (p.transform.position - requesterPosition).sqrMagnitude;
                    if (d < bestSq) { bestSq = d; best = p; }
                }
                resultEntity = best;
                __result = best != null;
            }
            catch { }
        }

        private static void HideZone(PlayerState s)
        {
            s.Zone?.Destroy();
            s.Zone = null;
        }

        private static void ClearAll()
        {
            foreach (PlayerState s in States.Values)
                HideZone(s);
            States.Clear();
            // A slow motion in progress is ended so the time scale and physics step are not left
            // slowed between matches.
            if (_slowElapsed >= 0f) EndSlowMotion();
            Surrendered = false;
        }

        // ============================================================
        // The game's death sequence

        private static float _slowElapsed = -1f;   // -1: no slow motion in progress
        private static AnimationCurve _slowCurve;
        private static float _slowDuration;
        private static bool _loggedSequence;

        /// <summary>The scene's death sequence manager, looked up once.</summary>
        private static DeathSequenceManager _deathSequence;
        internal static bool Surrendered;          // the match was given up: everyone goes down
        private static float _nextSurrenderKill;   // rate limit for the per-second kills below

        /// <summary>With others still standing, the game's death sequence only
        /// plays its slow motion instead of ending the match.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(DeathSequenceManager._DeathSequenceRoutine_d__20), "MoveNext")]
        private static bool DeathSequence(DeathSequenceManager._DeathSequenceRoutine_d__20 __instance, ref bool __result)
        {
            try
            {
                // The game's sequence runs as is when the rules are off, after a surrender, with
                // no extra players, outside a match, or when nobody is left standing. Only then
                // does the match end.
                if (!Plugin.CoopDeathRules.Value || Surrendered || CoopPlayers.Extras.Count == 0
                    || !CoopInput.InMatch() || AliveCount(GameManagerUtil.PlayerEntities) == 0)
                {
                    if (_slowElapsed >= 0f) EndSlowMotion();
                    return true;   // the game's own sequence
                }
                StartSlowMotion(__instance.__4__this);
                // Returning false with a false result ends the coroutine at once, so the
                // sequence's match-ending steps never run; only its slow motion is copied.
                __result = false;
                return false;
            }
            catch { return true; }
        }

        private static void StartSlowMotion(DeathSequenceManager m)
        {
            // The negated test also rejects a NaN duration. Without a usable curve or duration any
            // running slow motion is ended, so time never stays scaled.
            if (m == null || m.SlowTimeCurve == null || !(m.SlowTimeDuration > 0f))
            {
                EndSlowMotion();
                return;
            }
            _slowCurve = m.SlowTimeCurve;
            _slowDuration = m.SlowTimeDuration;
            _slowElapsed = 0f;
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
                    _deathSequence = UnityEngine.Object.FindObjectOfType<DeathSequenceManager>();
                return _deathSequence;
            }
            catch { return null; }
        }

        private static void SlowMotionTick()
        {
            if (_slowElapsed < 0f) return;
            try
            {
                _slowElapsed += Time.unscaledDeltaTime;
                if (_slowElapsed >= _slowDuration || !CoopInput.InMatch())
                {
                    EndSlowMotion();
                    // The curve is sampled by elapsed over duration, so it is read on 0..1: with a
                    // 2 s duration, 0.5 s in reads the curve at 0.25. Unscaled time is used so the
                    // slow motion cannot stretch its own length.
                    return;
                }
                float scale = _slowCurve.Evaluate(_slowElapsed / _slowDuration);
                // The scale is kept in 0.01..1; the negated test also catches NaN. A zero scale
                // would stop the clock and the physics step.
                if (!(scale > 0.01f)) scale = 0.01f;
                else if (scale > 1f) scale = 1f;
                TimeUtil.SlowMotionTime = scale;
                // The physics step follows the time scale at 50 steps per game second: a scale of
                // 0.5 gives 0.01 s. EndSlowMotion puts it back to 0.02 s.
                Time.fixedDeltaTime = scale / 50f;
            }
            catch { EndSlowMotion(); }
        }

        private static void EndSlowMotion()
        {
            _slowElapsed = -1f;
            _slowCurve = null;
            try
            {
                TimeUtil.SlowMotionTime = 1f;
                Time.fixedDeltaTime = 0.02f;
            }
            catch { }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(GameManagerUtil), "Surrender")]
        private static void SurrenderPre()
        {
            if (!CoopInput.InMatch() || CoopPlayers.Extras.Count == 0) return;
            // Setting this before the game's Surrender runs makes BlockDamage and the death
            // sequence patch step aside. Clearing Downed means the kill below is not absorbed for
            // players already down.
            Surrendered = true;
            foreach (PlayerState s in States.Values)
            {
                s.Downed = false;
                HideZone(s);
            }
            Info("Surrender: the match ends for everyone.");
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GameManagerUtil), "Surrender")]
        private static void SurrenderPost()
        {
            // Resetting the limit lets the first kill run at once, right after the game's own
            // surrender handling.
            _nextSurrenderKill = 0f;
            if (Surrendered) KillAllForSurrender();
        }

        private static void KillAllForSurrender()
        {
            // Runs from every Tick while surrendered, so kills are tried at most once per unscaled
            // second until every player reports killed.
            if (Time.unscaledTime < _nextSurrenderKill) return;
            _nextSurrenderKill = Time.unscaledTime + 1f;
            float effective = 0f, absorbed = 0f;
            bool immune = false;
            try
            {
                Il2CppSystem.Collections.Generic.List<Entity> list = GameManagerUtil.PlayerEntities;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    HealthComponent h = list[i]?._health;
                    if (h == null || h.HasBeenKilled || h.CurrentHealth <= 0f) continue;
                    InventoryData inv = list[i]._inventory?.InventoryData;
                    if (inv != null && inv.DeathGuards > 0) inv.DeathGuards = 0;   // no extra life saves anyone
                    // The damage is the current health plus a million, so no armour or partial
                    // absorption leaves the player standing. The null source goes through
                    // BlockDamage, which lets everything through once Surrendered is set.
                    UnitUtil.ChangeEntityHealth(null, list[i], -(h.CurrentHealth + 1e6f), false, ref effective, ref absorbed, ref immune);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"[Death] Surrender: {ex.Message}"); }
        }

        /// <summary>A downed or freshly revived player takes no damage.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(UnitUtil), "ChangeEntityHealth")]
        private static bool BlockDamage(Entity targetEntity, float healthChange, ref float effectiveHealthChange, ref float absorbedDamage, ref bool isImmune)
        {
            // Healing always passes. During a surrender all damage passes so the match can end.
            if (healthChange >= 0f || targetEntity == null || !Plugin.CoopDeathRules.Value || Surrendered) return true;
            if (!States.TryGetValue(targetEntity.Pointer, out PlayerState s)) return true;
            // Damage is blocked while down and until InvulnerableUntil; entities without a state,
            // such as enemies, are never touched.
            if (!s.Downed && Time.time >= s.InvulnerableUntil) return true;
            effectiveHealthChange = 0f;
            absorbedDamage = 0f;
            isImmune = true;
            return false;
        }
    }
}
