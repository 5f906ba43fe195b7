/*
 * Replays other players' skill casts on this machine by spawning a hidden pooled entity for each
 * peer slot and running real Skill instances on it through that entity's SkillCaster. Tick runs
 * every frame: it builds, moves or recycles these bodies as peers enter or leave the run, keeps
 * one extra body on clients for the host's meteors, and runs the due diagnostic probes. Play takes
 * a CastMessage and builds a Skill copy per cast key on first use, from a Resources prefab or a
 * local template. It then applies level, counts and area scale, fills the activation parameters
 * and casts. OnChannelAim and OnChannelEnd update the values that open channels poll, and
 * ForgetAll wipes all state when a match starts or its scene goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SoulstoneCoop.Skills;

/// <summary>
/// Playing peers' casts on a stand-in for their character.
///
/// Skills are deliberately not re-implemented here: every cast runs through the game's own skill
/// machinery (<c>SkillCaster.CastSkill</c>) on a real <c>Skill</c> component that was created with the
/// game's own <c>Skill.Setup</c>, so damage, stats, animation events and VFX all come from normal code.
/// </summary>
public static partial class RemoteCaster
{
    /// <summary>
    /// Resources path of the pooled entity used as the body for every caster; CreateCaster throws
    /// when it does not load.
    /// </summary>
    const string CasterPrefabPath = "Creeps/Dummy";

    /// <summary>Resources folder of the skill prefabs.</summary>
    const string SkillPrefabFolder = "Skill-Prefabs/";

    /// <summary>What the pooled entity had before it became a caster, so it can go back into the pool whole.</summary>
    static Team _originalTeam;
    /// <summary>
    /// Both fields are overwritten by every CreateCaster and written back by RestoreForPool, so any
    /// body handed back gets the values read from the most recently created one.
    /// </summary>
    static VfxReferences _originalVfxOnSetup;

    /// <summary>
    /// Set by OnMatchStarted and cleared by Tick once no game manager exists; no caster is built
    /// while it is false.
    /// </summary>
    static bool _matchStarted;
    /// <summary>
    /// Makes EnsureHooked subscribe to Net.Players.Left only once.
    /// </summary>
    static bool _hooked;

    /// <summary>
    /// At most this many probes are queued per cast key, or per animator state name, until
    /// ForgetAll clears ProbeCounts.
    /// </summary>
    const int ProbesPerKey = 3;
    /// <summary>
    /// Measured in unscaled seconds, so a paused or slowed game still runs probes on time.
    /// </summary>
    const float ProbeDelay = 0.25f;

    /// <summary>Key prefix for a copy built from a local template; stripped to find its prefab.</summary>
    internal const string GodKeyPrefix = "god:";

    /// <summary>
    /// Running totals of ghost cross-fades played and not found, bumped by PlayGhostAnimation and
    /// never reset here.
    /// </summary>
    internal static int GhostAnimPlayed;
    internal static int GhostAnimMissing;

    /// <summary>
    /// Per-slot record. It outlives its body: Entity is null until CreateCaster succeeds and again
    /// after ForgetCaster. Ptr and StatsPtr mirror the entries this body holds in CasterPtrs and
    /// StatsPtrs.
    /// </summary>
    sealed class Caster
    {
        public byte Slot;
        public Entity Entity;
        public IntPtr Ptr;
        public IntPtr StatsPtr;
        public ECM2.Characters.ModifiedCharacter Character;
        /// <summary>
        /// Counted down by the frame delta in TryCreate; CreateFailures is compared against
        /// MaxCreateFailures there.
        /// </summary>
        public float RetryTimer;
        public int CreateFailures;
        /// <summary>
        /// Ghost pointer that GhostAnimators was gathered from; a different pointer makes
        /// PlayGhostAnimation gather again.
        /// </summary>
        public IntPtr AnimGhostPtr;
        public Animator[] GhostAnimators;

        /// <summary>Copies keyed by their cast key; they are destroyed with the caster.</summary>
        public readonly Dictionary<string, Copy> Copies = new Dictionary<string, Copy>();

        /// <summary>Keys whose creation failed — a skill that throws on instantiate or setup throws
        /// as badly every cast, so it is not retried every cast.</summary>
        public readonly HashSet<string> FailedKeys = new HashSet<string>();
        /// <summary>
        /// Open or closed state of each channelled key, read by the copy's ChannelFunc. Play sets a
        /// key true and OnChannelEnd sets it false; entries are not removed until ForgetCaster.
        /// </summary>
        public readonly Dictionary<string, bool> Channeling = new Dictionary<string, bool>();

        public Caster() { }
    }

    /// <summary>One skill instance standing in for one cast key.</summary>
    sealed class Copy
    {
        public string Key = "";
        public Skill Skill;
        public IntPtr Ptr;
        /// <summary>
        /// Each delegate is made once by TryGetFuncs and reused on every later cast of this copy.
        /// </summary>
        public Il2CppSystem.Func<bool> ChannelFunc;
        public Il2CppSystem.Func<Skill, Vector3> FrontFunc;
        public Il2CppSystem.Func<Skill, Vector3> GroundFunc;

        /// <summary>Where the caster was aiming this copy, for its channel/front callbacks. Updated
        /// by OnChannelAim while a channel is open.</summary>
        public Vector3 Front, Ground;

        /// <summary>Whether this copy's always-on cast is running.</summary>
        public bool AuraOn;

        /// <summary>The area scale its modifiers are currently set to (-1: unset), so they are
        /// recomputed only when a remote's scale actually changes.</summary>
        public float AppliedScale = -1f;

        /// <summary>The skill's concrete type name, for the log.</summary>
        public string Kind = "";
        public Copy() { }
    }

    /// <summary>One deferred look at a cast's visual result or at an animator state.</summary>
    sealed class Probe
    {
        /// <summary>
        /// A probe is a visual probe when Copy is set and an animator probe when Anim is set;
        /// RunProbes chooses by that. At is the unscaled time it becomes due.
        /// </summary>
        public float At;
        public Caster Caster;
        public Copy Copy;
        public Vector3 Source;
        public bool HasSource;
        public Animator Anim;
        public int Hash;
        public int Layer;
        public string AnimName = "";
        public Probe() { }
    }

    /// <summary>
    /// What Play reports: Culled means the peer is beyond ReplicaCastRadius, and Rejected means
    /// CastSkill returned false.
    /// </summary>
    public enum PlayResult
    {
        Played,
        NoCaster,
        NoSkill,
        Rejected,
        Error,
        Culled,
    }

    /// <summary>
    /// Records stay in here after RemoveCaster; only a player leaving removes the slot's record.
    /// </summary>
    static readonly Dictionary<byte, Caster> Casters = new Dictionary<byte, Caster>();
    /// <summary>
    /// Bodies are matched by native pointer rather than by managed reference.
    /// </summary>
    static readonly HashSet<IntPtr> CasterPtrs = new HashSet<IntPtr>();
    static readonly HashSet<IntPtr> StatsPtrs = new HashSet<IntPtr>();
    static readonly List<Probe> Probes = new List<Probe>();
    /// <summary>
    /// Keys are cast keys for visual probes and "anim:" plus the state name for animator probes, so
    /// the two share one budget map without clashing.
    /// </summary>
    static readonly Dictionary<string, int> ProbeCounts = new Dictionary<string, int>();
    /// <summary>
    /// Entries are "slot:state", so each missing state is logged once per slot until ForgetAll.
    /// </summary>
    static readonly HashSet<string> MissingStateLogged = new HashSet<string>();

    /// <summary>
    /// True only while at least one fully set-up body is registered.
    /// </summary>
    public static bool Active => CasterPtrs.Count > 0;

    /// <summary>The replica entity for a peer slot, or null.</summary>
    internal static Entity CasterOf(byte slot) => Casters.TryGetValue(slot, out var c) ? c.Entity : null;

    public static int CopyCount { get { int n = 0; foreach (var c in Casters.Values) n += c.Copies.Count; return n; } }
    /// <summary>
    /// Only channels still marked true are counted; closed entries stay in the map as false.
    /// </summary>
    public static int OpenChannels { get { int n = 0; foreach (var c in Casters.Values) foreach (var v in c.Channeling.Values) if (v) n++; return n; } }

    /// <summary>
    /// The Count test skips the pointer lookup entirely when no caster exists.
    /// </summary>
    internal static bool IsCaster(Entity e) =>
        e != null && CasterPtrs.Count > 0 && CasterPtrs.Contains(((Il2CppObjectBase)e).Pointer);

    internal static bool IsCasterStats(StatsComponent s) =>
        s != null && StatsPtrs.Count > 0 && StatsPtrs.Contains(((Il2CppObjectBase)s).Pointer);

    public static void EnsureHooked()
    {
        if (_hooked)
        {
            return;
        }
        _hooked = true;
        // The body is recycled first and then the record itself is dropped, so a new player in
        // that slot starts with zero failures and no failed keys.
        Net.Players.Left += slot =>
        {
            RemoveCaster(slot, "player left");
            Casters.Remove(slot);
        };
    }

    public static void OnMatchStarted()
    {
        // Previous match state is wiped before creation is re-enabled, so no pointer or probe from
        // the old scene survives.
        ForgetAll();
        _matchStarted = true;
    }

    /// <summary>
    /// Creates an empty record on first use; it has no body until TryCreate succeeds.
    /// </summary>
    static Caster CasterFor(byte slot)
    {
        if (!Casters.TryGetValue(slot, out var caster))
        {
            caster = new Caster { Slot = slot };
            Casters[slot] = caster;
        }
        return caster;
    }

    // --- probing -------------------------------------------------------------

    static void QueueVisualProbe(Caster caster, Copy c, CastMessage m)
    {
        // A key never probed reads as zero. With ProbesPerKey at 3, the fourth cast of the same
        // key queues nothing.
        ProbeCounts.TryGetValue(c.Key, out var count);
        if (count >= ProbesPerKey)
        {
            return;
        }
        ProbeCounts[c.Key] = count + 1;
        Probes.Add(new Probe
        {
            At = Time.unscaledTime + ProbeDelay,
            Caster = caster,
            Copy = c,
            Source = m.Source,
            HasSource = m.Has(1),
        });
    }

    static void QueueAnimProbe(Animator anim, string name, int hash, int layer)
    {
        // The prefix keeps animator state names apart from cast keys in the shared ProbeCounts
        // map.
        var key = "anim:" + name;
        ProbeCounts.TryGetValue(key, out var count);
        if (count >= ProbesPerKey)
        {
            return;
        }
        ProbeCounts[key] = count + 1;
        Probes.Add(new Probe
        {
            At = Time.unscaledTime + ProbeDelay,
            Anim = anim,
            AnimName = name,
            Hash = hash,
            Layer = layer,
        });
    }

    /// <summary>
    /// Runs every probe whose time has come and leaves the rest queued.
    /// </summary>
    static void RunProbes()
    {
        if (Probes.Count == 0)
        {
            return;
        }
        var now = Time.unscaledTime;
        // Walking backwards lets RemoveAt drop entries without skipping the next one.
        for (var i = Probes.Count - 1; i >= 0; i--)
        {
            var p = Probes[i];
            if (p.At > now)
            {
                continue;
            }
            // A due probe is removed before it runs, so one that throws is logged once and never
            // retried.
            Probes.RemoveAt(i);
            try
            {
                if (p.Copy != null)
                {
                    ProbeVisuals(p);
                }
                else if (p.Anim != null)
                {
                    ProbeAnim(p);
                }
            }
            catch (Exception e)
            {
                Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] Probe: {e.Message}");
            }
        }
    }

    /// <summary>A quarter second after a cast: what the copy shows, for the log.</summary>
    static void ProbeVisuals(Probe p)
    {
        // Logs how many of the copy's renderers are shown and particle systems are playing, plus
        // where the body and the cast source were.
        var c = p.Copy;
        var skill = c.Skill;
        if (skill == null)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Visual probe '{c.Key}': the copy is gone.");
            return;
        }
        // Inactive children are included in the totals; a renderer counts as shown only if enabled
        // and active in the hierarchy.
        int renderers = 0, shown = 0, particles = 0, playing = 0;
        foreach (var r in skill.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null)
            {
                continue;
            }
            renderers++;
            if (r.enabled && r.gameObject.activeInHierarchy)
            {
                shown++;
            }
        }
        foreach (var ps in skill.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null)
            {
                continue;
            }
            particles++;
            if (ps.isPlaying)
            {
                playing++;
            }
        }
        // Falls back to the origin when the caster or its body is already gone.
        var caster = p.Caster != null && p.Caster.Entity != null ? p.Caster.Entity.transform.position : Vector3.zero;
        // The source is shown only when the cast carried one, with its distance from the stand-in.
        var source = p.HasSource ? $", source {p.Source} ({Vector3.Distance(caster, p.Source):0.#} u from the caster)" : "";
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][casts] Visual probe '{c.Key}' ({c.Kind}) on caster {p.Caster?.Slot.ToString() ?? "-"}: active={skill.gameObject.activeInHierarchy} "
            + $"renderers={shown}/{renderers} particles={playing}/{particles} caster at {caster}{source}.");
    }

    /// <summary>
    /// Logs whether the animator reached the state that PlayGhostAnimation cross-faded into.
    /// </summary>
    static void ProbeAnim(Probe p)
    {
        var anim = p.Anim;
        if (anim == null || !anim.isActiveAndEnabled)
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Anim probe '{p.AnimName}': animator gone/inactive.");
            return;
        }
        var current = anim.GetCurrentAnimatorStateInfo(p.Layer);
        var next = anim.GetNextAnimatorStateInfo(p.Layer);
        // The hash is tested against both short and full-path hashes, of both the current and the
        // next state. The state counts as reached whether it is playing or still being blended
        // into.
        var inState = current.shortNameHash == p.Hash || current.fullPathHash == p.Hash;
        var transitioning = next.shortNameHash == p.Hash || next.fullPathHash == p.Hash;
        var controller = anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : "NONE";
        Plugin.StaticLog.LogInfo(
            $"[SoulstoneCoop][casts] Anim probe '{p.AnimName}' on '{anim.gameObject.name}' layer {p.Layer} (weight {anim.GetLayerWeight(p.Layer):0.##}): "
            + $"inState={inState} transitioning={transitioning} normalizedTime={current.normalizedTime:0.00} speed={anim.speed:0.##} "
            + $"controller='{controller}'.");
    }

    // --- casters and copies --------------------------------------------------

    static void PreloadWeaponSkills(Caster c)
    {
        // Only checks and logs whether the peer's main, offhand and artifact skill prefabs exist
        // under "<id>-Skill"; nothing loaded here is kept.
        try
        {
            var info = Lobby.CoopSession.Get(c.Slot)?.Info;
            if (info == null || !info.Known || string.IsNullOrEmpty(info.WeaponId))
            {
                return;
            }
            var collection = Global.WeaponCollection;
            WeaponDefinition weapon = default;
            CharactersType character = default;
            // The (object) cast makes the null test a plain reference comparison, bypassing any
            // overloaded == on the type.
            if (collection == null || !collection.TryGetWeaponDefinitionById(info.WeaponId, ref weapon, ref character) || (object)weapon == null)
            {
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Slot {c.Slot} weapon '{info.WeaponId}' is not in this game's collection.");
                return;
            }
            var results = new List<string>();
            foreach (var id in new[] { weapon.MainSkillId, weapon.OffhandSkillId, weapon.ArtifactPowerSkillId })
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                var prefab = ResourcesUtil.Load<Skill>(SkillPrefabFolder + id + "-Skill");
                results.Add(id + "=" + (prefab != null ? "ok" : "MISSING"));
            }
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Slot {c.Slot} plays {info.CharacterName} with '{info.WeaponId}': {string.Join(", ", results)}.");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] Preloading slot {c.Slot} weapon skills: {e.Message}");
        }
    }

    /// <summary>
    /// Seconds between attempts to build a caster, and the failed attempts after which a slot gets
    /// none for the rest of the match.
    /// </summary>
    const float CreateRetryDelay = 2f;
    /// <summary>
    /// Example: a first attempt fails, the next waits CreateRetryDelay (2 s), and so does the one
    /// after. After the third failure TryCreate stops until ForgetAll resets CreateFailures or the
    /// slot's record is dropped.
    /// </summary>
    const int MaxCreateFailures = 3;

    /// <summary>
    /// Keeps a stand-in for every peer in the run with us (and, on a client, one for the
    /// God-Entity's meteors), following that peer's position, and runs the due probes.
    /// </summary>
    public static void Tick(float unscaledDeltaTime)
    {
        // Errors from any step are logged and the rest of this frame's work is skipped; the next
        // frame tries again.
        try
        {
            // The match scene left: its casters went with it.
            if (!GameManagerUtil.HasGameManager)
            {
                if (_matchStarted)
                {
                    ForgetAll();
                }
                _matchStarted = false;
                return;
            }
            var local = GameState.LocalPlayerEntity;
            // A peer gets a body only while both we and that peer are in the run, a local player
            // exists and the match has started.
            var inRun = _matchStarted && local != null && Lobby.CoopSession.Connected && Lobby.CoopSession.LocalInRun;

            foreach (var remote in Lobby.CoopSession.Remotes)
            {
                // The body is recycled but the record is kept, so failure counts and retry timers
                // survive a peer leaving and rejoining the run.
                if (!inRun || !remote.InRun)
                {
                    if (Casters.TryGetValue(remote.Slot, out var gone) && gone.Entity != null)
                    {
                        RemoveCaster(remote.Slot, "left the run");
                    }
                    continue;
                }
                // No position yet, no stand-in: it is built where the peer is.
                if (!Enemies.RemoteProxy.TryGetPosition(remote.Slot, out var pos, out var rot))
                {
                    continue;
                }
                // The record is created only once a position is known, so a new body always spawns
                // at the peer's position.
                var caster = CasterFor(remote.Slot);
                if (caster.Entity == null)
                {
                    TryCreate(caster, pos, rot, unscaledDeltaTime);
                }
                else
                {
                    MoveCaster(caster, pos, rot);
                }
            }

            // The host's meteors are replayed on clients only, at the host's coordinates, so this
            // stand-in stays where it was built: at the God-Entity, or else at the local player.
            var wantMeteor = _matchStarted && local != null && CoopRole.IsClientSide && Net.NetworkManager.HasPeer;
            // MeteorSlot has no peer behind it; its body is built once and never moved by
            // MoveCaster.
            if (wantMeteor)
            {
                var meteor = CasterFor(SkillCasters.MeteorSlot);
                if (meteor.Entity == null)
                {
                    var god = GameManagerUtil.GameData?.GodEntity;
                    var at = god != null ? god.transform : local.transform;
                    TryCreate(meteor, at.position, at.rotation, unscaledDeltaTime);
                }
            }
            else if (Casters.TryGetValue(SkillCasters.MeteorSlot, out var meteorGone) && meteorGone.Entity != null)
            {
                RemoveCaster(SkillCasters.MeteorSlot, "no meteors to replay");
            }

            RunProbes();
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] RemoteCaster.Tick: {e}");
        }
    }

    /// <summary>
    /// Called every frame while a slot lacks a body. It waits out RetryTimer and attempts creation
    /// once it reaches zero or less.
    /// </summary>
    static void TryCreate(Caster c, Vector3 pos, Quaternion rot, float dt)
    {
        // A body destroyed under us (its scene went away) leaves its pointers behind.
        if (c.Ptr != IntPtr.Zero)
        {
            // Entity reads null but pointers remain, so the stale indices, copies and channels are
            // dropped before a new body is built.
            ForgetCaster(c);
        }
        if (c.CreateFailures >= MaxCreateFailures)
        {
            return;
        }
        // The delta is subtracted before the test. A fresh record at 0 goes to -dt and creates on
        // this very frame, while one at 2 waits about two seconds.
        c.RetryTimer -= dt;
        if (c.RetryTimer > 0f)
        {
            return;
        }
        CreateCaster(c, pos, rot);
        // After a failure the next attempt waits; a success leaves the timer at zero for the next
        // time this slot needs a caster.
        c.RetryTimer = c.Entity == null ? CreateRetryDelay : 0f;
    }

    /// <summary>
    /// GetPrefabInstance spawns the dummy; it is moved to the player team, pinned, kept out of the
    /// unit limit and entity searches, stripped of spawn sound, setup VFX, health bar, minimap
    /// tracking and AI, and its renderers and collider are switched off. RemoveCaster hands it back
    /// to the pool.
    /// </summary>
    static void CreateCaster(Caster c, Vector3 pos, Quaternion rot)
    {
        // Any throw here counts as one failed attempt. A body that was spawned but never
        // registered is restored and recycled.
        Entity e = null;
        try
        {
            var dummy = ResourcesUtil.Load<Entity>(CasterPrefabPath);
            if (dummy == null)
            {
                throw new Exception($"ResourcesUtil.Load<Entity>(\"{CasterPrefabPath}\") returned null");
            }
            ResourcesUtil.GetPrefabInstance(dummy, pos, rot, out e);
            if (e == null)
            {
                throw new Exception("GetPrefabInstance returned null");
            }

            // Both the cached and the looked-up TeamComponent are tried, and a body without one is
            // rejected before any change is made to it.
            var team = e._team ?? e.GetComponent<TeamComponent>();
            if (team == null)
            {
                throw new Exception("Dummy has no TeamComponent");
            }
            // Shared by every caster; RestoreForPool puts it back on any body it returns.
            _originalTeam = team.Team;
            // Moving the body onto the player team is what lets it cast as one of our side.
            team.Team = Team.Team1;

            e.CacheReferences();
            e.CanBeRecycledByDistance = false;
            e.IgnoredByUnitLimit = true;
            e.IgnoredByEntitySearchQueries = true;
            e.HasSpawnSound = false;
            _originalVfxOnSetup = e.VfxOnSetup;
            e.VfxOnSetup = null;

            // The health flags are set before Setup runs, so they are in place when the body is
            // set up.
            var health = e._health;
            if (health != null)
            {
                health.AvoidCreatingHealthBar = true;
                health.IgnoreMinimapTracking = true;
            }

            e.Setup();

            // AI is turned off after Setup, so nothing it starts during setup keeps steering the
            // body.
            var ai = e.GetComponent<BasicAIComponent>();
            if (ai != null)
            {
                ai.StopRefreshingTarget();
                ai.enabled = false;
            }
            var staticAi = e.GetComponent<StaticAIComponent>();
            if (staticAi != null)
            {
                staticAi.enabled = false;
            }
            // Every child renderer is hidden, inactive ones included; RestoreForPool turns them
            // all back on.
            foreach (var r in e.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }
            var collider = e._physical != null ? e._physical.Collider : null;
            if (collider != null)
            {
                collider.enabled = false;
            }

            // Registration comes last, so IsCaster and IsCasterStats only ever match a body that
            // finished every step above.
            c.Entity = e;
            c.Ptr = e.Pointer;
            c.StatsPtr = e._stats != null ? e._stats.Pointer : IntPtr.Zero;
            c.Character = e._character;
            // Only a fully set-up body is indexed: IsCaster and the blocking patches key off these.
            CasterPtrs.Add(c.Ptr);
            if (c.StatsPtr != IntPtr.Zero)
            {
                StatsPtrs.Add(c.StatsPtr);
            }

            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop][casts] Remote caster {c.Slot} created at {pos}: '{e.gameObject.name}' team {_originalTeam}->{team.Team} " +
                $"skillCaster={(e._skillCaster != null)} character={(c.Character != null)}.");
            // The meteor body has no peer session info, so there is no weapon to check.
            if (c.Slot != SkillCasters.MeteorSlot)
            {
                PreloadWeaponSkills(c);
            }
        }
        catch (Exception ex)
        {
            c.CreateFailures++;
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] Creating remote caster {c.Slot} failed (#{c.CreateFailures}): {ex}");
            // Only a body spawned but never registered is handed back.
            if (e != null && c.Entity == null)
            {
                try
                {
                    RestoreForPool(e);
                    e.Recycle();
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// The character is moved as well as the transform, so the two agree; rotation is set on the
    /// transform only.
    /// </summary>
    static void MoveCaster(Caster c, Vector3 pos, Quaternion rot)
    {
        var t = c.Entity.transform;
        if (c.Character != null)
        {
            c.Character.SetPosition(pos);
        }
        t.position = pos;
        t.rotation = rot;
    }

    /// <summary>
    /// Drops the caster's body, copies and channels from every index; the body itself is left
    /// to the caller.
    /// </summary>
    static void ForgetCaster(Caster c)
    {
        // Clears pointers, copies, channels and caches but not CreateFailures or RetryTimer; the
        // caller decides what happens to the body.
        CasterPtrs.Remove(c.Ptr);
        StatsPtrs.Remove(c.StatsPtr);
        c.Entity = null;
        c.Ptr = IntPtr.Zero;
        c.StatsPtr = IntPtr.Zero;
        c.Character = null;
        c.Copies.Clear();
        c.Channeling.Clear();
        // A key that failed on this body is tried again on the next one.
        c.FailedKeys.Clear();
        // Clearing the ghost cache forces PlayGhostAnimation to gather animators again for the
        // next body.
        c.AnimGhostPtr = IntPtr.Zero;
        c.GhostAnimators = null;
    }

    /// <summary>
    /// Plays the cast on the peer's ghost: the first of its animators that has a state named after
    /// the skill cross-fades into it, and a probe checks a moment later that it got there. A ghost
    /// without such a state is counted, and logged once per slot and state.
    /// </summary>
    static void PlayGhostAnimation(Caster caster, Skill skill)
    {
        // A slot without a ghost plays no animation, and nothing is counted.
        var ghost = Lobby.CoopSession.Get(caster.Slot)?.Ghost;
        if (ghost == null)
        {
            return;
        }
        // The animators are gathered once per ghost; a rebuilt ghost has a new pointer.
        if (caster.GhostAnimators == null || caster.AnimGhostPtr != ghost.Pointer)
        {
            // Inactive animators are gathered too; the loop below skips any that are not active
            // and enabled.
            caster.GhostAnimators = ghost.GetComponentsInChildren<Animator>(true).ToArray();
            caster.AnimGhostPtr = ghost.Pointer;
        }
        // SkillName is used when set, otherwise the object name minus Unity's "(Clone)" suffix.
        // For example, "Fireball(Clone)" gives the state "Fireball".
        var state = !string.IsNullOrEmpty(skill.SkillName) ? skill.SkillName : skill.gameObject.name.Replace("(Clone)", "").Trim();
        var hash = Animator.StringToHash(state);
        foreach (var anim in caster.GhostAnimators)
        {
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null)
            {
                continue;
            }
            // The first animator and layer holding the state wins, and the method returns at once,
            // so only one cross-fade starts per cast.
            for (var layer = 0; layer < anim.layerCount; layer++)
            {
                if (!anim.HasState(layer, hash))
                {
                    continue;
                }
                // Animator.CrossFade takes its transition length as a fraction of the state's
                // length, so 0.1 blends over a tenth of the clip.
                anim.CrossFade(hash, 0.1f, layer);
                GhostAnimPlayed++;
                QueueAnimProbe(anim, state, hash, layer);
                return;
            }
        }
        // Reached only when no usable animator on any layer has the state.
        GhostAnimMissing++;
        if (MissingStateLogged.Add(caster.Slot + ":" + state))
        {
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Slot {caster.Slot}'s ghost has no animator state '{state}': its cast plays without it.");
        }
    }

    /// <summary>
    /// Resets every record without recycling bodies. It runs when a new match starts or the scene
    /// is gone, and its bodies with it.
    /// </summary>
    static void ForgetAll()
    {
        // Failures are reset, so each slot gets a fresh MaxCreateFailures allowance in the next
        // match.
        foreach (var caster in Casters.Values)
        {
            ForgetCaster(caster);
            caster.CreateFailures = 0;
        }
        CasterPtrs.Clear();
        StatsPtrs.Clear();
        MissingStateLogged.Clear();
        Probes.Clear();
        ProbeCounts.Clear();
    }

    /// <summary>
    /// Destroys the slot's copies and returns its body to the pool, after unregistering everything
    /// first.
    /// </summary>
    static void RemoveCaster(byte slot, string reason)
    {
        if (!Casters.TryGetValue(slot, out var caster))
        {
            return;
        }
        var entity = caster.Entity;
        // Copies are snapshotted before ForgetCaster clears the dictionary, so they can still be
        // destroyed below.
        var copies = caster.Copies.Values.ToArray();
        ForgetCaster(caster);
        // Queued probes for this caster are dropped, so none runs against a forgotten record.
        Probes.RemoveAll(p => p.Caster == caster);
        if (entity == null)
        {
            return;
        }
        try
        {
            // Copies are children of the body's transform, so they are destroyed before the body
            // goes back to the pool.
            foreach (var copy in copies)
            {
                DestroyCopy(copy);
            }
            RestoreForPool(entity);
            entity.Recycle();
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Remote caster {slot} recycled ({reason}).");
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] RemoveCaster {slot}: {e.Message}");
        }
    }

    /// <summary>
    /// A failure to destroy one copy is logged and does not stop RemoveCaster from destroying the
    /// others.
    /// </summary>
    static void DestroyCopy(Copy c)
    {
        try
        {
            if (c.Skill == null)
            {
                return;
            }
            // The cast is cancelled and the skill recycled before its object is destroyed.
            c.Skill.CancelExecution();
            c.Skill.Recycle();
            UnityEngine.Object.Destroy(c.Skill.gameObject);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] Destroying copy '{c.Key}': {e.Message}");
        }
    }

    /// <summary>
    /// Undoes the team, setup VFX, search exclusion, hidden renderers and disabled collider that
    /// CreateCaster applied.
    /// </summary>
    static void RestoreForPool(Entity e)
    {
        var team = e._team ?? e.GetComponent<TeamComponent>();
        if (team != null)
        {
            team.Team = _originalTeam;
        }
        if (_originalVfxOnSetup != null)
        {
            e.VfxOnSetup = _originalVfxOnSetup;
        }
        e.IgnoredByEntitySearchQueries = false;
        foreach (var r in e.GetComponentsInChildren<Renderer>(true))
        {
            r.enabled = true;
        }
        var collider = e._physical != null ? e._physical.Collider : null;
        if (collider != null)
        {
            collider.enabled = true;
        }
    }

    /// <summary>
    /// Returns the cached copy while its skill object lives; a destroyed copy is dropped and
    /// rebuilt.
    /// </summary>
    static Copy GetOrCreateCopy(Caster caster, string key, SkillType skillType, Skill template = null)
    {
        if (caster.Copies.TryGetValue(key, out var copy))
        {
            if (copy.Skill != null)
            {
                return copy;
            }
            caster.Copies.Remove(key);
        }
        // A key that failed stays refused until ForgetCaster clears FailedKeys for a new body. A
        // missing body yields null without recording a failure.
        if (caster.FailedKeys.Contains(key) || caster.Entity == null)
        {
            return null;
        }
        try
        {
            string how;
            var skill = template != null
                ? CreateFromTemplate(caster, key, template, out how)
                : CreateSkillInstance(caster, key, skillType, out how);
            // The skill's pools are filled once, when the copy is built.
            skill.FillPools(3);
            copy = new Copy
            {
                Key = key,
                Skill = skill,
                Ptr = skill.Pointer,
                Kind = skill.GetIl2CppType().Name,
            };
            caster.Copies[key] = copy;
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Copy '{key}' ({copy.Kind}, type={skillType}, via {how}) set up on remote caster {caster.Slot}.");
            return copy;
        }
        catch (Exception e)
        {
            // Any throw while building marks the key failed, so later casts of it return NoSkill
            // without retrying.
            caster.FailedKeys.Add(key);
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] Could not copy skill '{key}' on caster {caster.Slot} (won't retry this match): {e}");
            return null;
        }
    }

    /// <summary>
    /// The prefab path is the skill folder plus the cast key as sent; the instance is parented to
    /// the body.
    /// </summary>
    static Skill CreateSkillInstance(Caster caster, string key, SkillType skillType, out string how)
    {
        var prefab = ResourcesUtil.Load<Skill>(SkillPrefabFolder + key);
        if (prefab == null)
        {
            throw new Exception("no skill prefab at Resources '" + SkillPrefabFolder + key + "'");
        }
        var inst = UnityEngine.Object.Instantiate(prefab, caster.Entity.transform);
        if (inst == null)
        {
            throw new Exception("Instantiate returned null");
        }
        SetupOnCaster(caster.Entity, inst, skillType);
        how = "prefab + Skill.Setup";
        return inst;
    }

    static void SetupOnCaster(Entity caster, Skill inst, SkillType skillType)
    {
        // The collider is taken only when the body's physical reference resolves; otherwise Setup
        // receives null.
        var physical = caster.Physical;
        var collider = physical.HasReference && physical.Reference != null ? physical.Reference.Collider : null;
        try
        {
            // The two nullable arguments are passed empty.
            inst.Setup(caster, skillType, caster.Team, caster.Stats, caster.PassiveSkills, caster.Animator, collider,
                new Il2CppSystem.Nullable<float>(), new Il2CppSystem.Nullable<bool>());
        }
        catch
        {
            // A failed setup leaves no half-built child under the body, and the rethrow lets
            // GetOrCreateCopy mark the key failed.
            UnityEngine.Object.Destroy(inst.gameObject);
            throw;
        }
    }

    /// <summary>
    /// Prefers a Resources prefab and falls back to cloning the local template; a load error is
    /// only logged.
    /// </summary>
    static Skill CreateFromTemplate(Caster caster, string key, Skill template, out string how)
    {
        // Example: the key "god:X" looks up the prefab "X", and any other key is used as it is.
        var id = key.StartsWith(GodKeyPrefix, StringComparison.Ordinal) ? key.Substring(GodKeyPrefix.Length) : key;
        Skill prefab = null;
        try
        {
            prefab = ResourcesUtil.Load<Skill>(SkillPrefabFolder + id);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] Load '{SkillPrefabFolder}{id}': {e.Message}");
        }
        how = prefab != null ? "Resources prefab" : "clone of the local instance";
        // The (object) cast makes this a plain reference test before the template is substituted.
        if ((object)prefab == null)
        {
            prefab = template;
        }
        var inst = UnityEngine.Object.Instantiate(prefab, caster.Entity.transform);
        if (inst == null)
        {
            throw new Exception("Instantiate returned null");
        }
        // The skill type comes from the template, not from the message.
        SetupOnCaster(caster.Entity, inst, template.SkillType);
        return inst;
    }

    /// <summary>
    /// Builds only the delegates requested and not yet made. Returns false if building them throws,
    /// which makes Play report Error.
    /// </summary>
    static bool TryGetFuncs(Caster caster, Copy c, bool channel, bool front, bool ground)
    {
        try
        {
            // Locals are captured so the delegates read the copy's live fields, and updates from
            // OnChannelAim reach an open cast.
            var copy = c;
            var owner = caster;
            if (channel && c.ChannelFunc == null)
            {
                // The channel reports open only while the body exists and the key is marked true,
                // so ending it or losing the body ends the poll.
                c.ChannelFunc = new Func<bool>(() =>
                    owner.Entity != null && owner.Channeling.TryGetValue(copy.Key, out var on) && on);
            }
            if (front && c.FrontFunc == null)
            {
                c.FrontFunc = new Func<Skill, Vector3>(_ => copy.Front);
            }
            if (ground && c.GroundFunc == null)
            {
                c.GroundFunc = new Func<Skill, Vector3>(_ => copy.Ground);
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] Delegates for '{c.Key}': {e.Message}");
            return false;
        }
    }

    // --- casts ---------------------------------------------------------------

    internal static PlayResult Play(byte slot, CastMessage m, Skill template = null)
    {
        // A body without a SkillCaster cannot cast, so it counts as no caster.
        if (!Casters.TryGetValue(slot, out var caster) || caster.Entity == null || caster.Entity._skillCaster == null)
        {
            return PlayResult.NoCaster;
        }
        // A radius of zero or less, or no setting, turns culling off.
        var radius = Plugin.ReplicaCastRadius?.Value ?? 0f;
        var local = GameState.LocalPlayerEntity;
        if (radius > 0f && local != null && Enemies.RemoteProxy.TryGetPosition(slot, out var remotePos, out _))
        {
            var offset = remotePos - local.transform.position;
            // Squared lengths avoid a square root. Example: with a radius of 30, a peer 31 units
            // away gives 961 > 900 and is culled.
            if (offset.sqrMagnitude > radius * radius)
            {
                return PlayResult.Culled;
            }
        }
        var copy = GetOrCreateCopy(caster, m.Key, (SkillType)m.SkillType, template);
        if (copy == null)
        {
            return PlayResult.NoSkill;
        }
        // A rotating shield is treated as always-on: its first successful cast sets AuraOn, and
        // later casts report Played without casting again.
        var alwaysOn = copy.Skill.TryCast<RotatingShieldSkill>() != null;
        if (alwaysOn && copy.AuraOn)
        {
            return PlayResult.Played;
        }
        try
        {
            var t = caster.Entity.transform;
            // The body is snapped to the peer's latest position, so the cast starts where the peer
            // is now rather than where Tick last put it.
            if (Enemies.RemoteProxy.TryGetPosition(slot, out var pos, out _))
            {
                if (caster.Character != null)
                {
                    caster.Character.SetPosition(pos);
                }
                t.position = pos;
            }
            t.rotation = Quaternion.Euler(0f, m.Yaw, 0f);
            // Level, counts and area scale are applied before the parameters are built.
            ApplyFidelity(caster, copy, m);

            // Flags 1, 2, 4 and 8 say whether the message carries source, ground, front and
            // direction; only carried vectors are written.
            var p = new SkillActivationParameters();
            if (m.Has(1))
            {
                ActivationParamsRaw.SetVector(p, 0, m.Source);
            }
            if (m.Has(2))
            {
                ActivationParamsRaw.SetVector(p, 16, m.Ground);
            }
            if (m.Has(4))
            {
                ActivationParamsRaw.SetVector(p, 32, m.Front);
            }
            if (m.Has(8))
            {
                ActivationParamsRaw.SetVector(p, 48, m.Direction);
            }
            var target = ResolveTarget(caster, m);
            if (target != null)
            {
                p.TargetEntity = target;
                p.TargetTransform = target.transform;
            }
            // Without a front the copy aims 5 units ahead of the body, and without a ground it
            // aims at that front point. These are the values the front and ground delegates
            // return.
            copy.Front = m.Has(4) ? m.Front : t.position + t.forward * 5f;
            copy.Ground = m.Has(2) ? m.Ground : copy.Front;

            // Flags 16, 32 and 64 ask for the channel, front and ground callbacks.
            var channel = m.Has(16);
            var front = m.Has(32);
            var ground = m.Has(64);
            if ((channel || front || ground) && !TryGetFuncs(caster, copy, channel, front, ground))
            {
                return PlayResult.Error;
            }
            if (channel)
            {
                caster.Channeling[m.Key] = true;
                p.IsBeingChanneled = copy.ChannelFunc;
            }
            if (front)
            {
                p.GetTargetFrontPosition = copy.FrontFunc;
            }
            if (ground)
            {
                p.GetTargetFrontPositionGround = copy.GroundFunc;
            }
            // SkillActivationOptions.IgnoreAll is passed on every cast.
            if (!caster.Entity._skillCaster.CastSkill(copy.Skill, p, SkillActivationOptions.IgnoreAll))
            {
                return PlayResult.Rejected;
            }
            if (alwaysOn)
            {
                copy.AuraOn = true;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][casts] Always-on '{m.Key}' of slot {slot} started on its stand-in.");
            }
            QueueVisualProbe(caster, copy, m);
            // Only casts built by key, without a template, drive the peer's ghost animation.
            if (template == null)
            {
                PlayGhostAnimation(caster, copy.Skill);
            }
            return PlayResult.Played;
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] Playing '{m.Key}' for slot {slot}: {e}");
            return PlayResult.Error;
        }
    }

    /// <summary>
    /// Aim updates for an unknown slot or a key with no copy are ignored.
    /// </summary>
    internal static void OnChannelAim(byte slot, string key, Vector3 front, Vector3 ground)
    {
        if (!Casters.TryGetValue(slot, out var caster) || !caster.Copies.TryGetValue(key, out var copy))
        {
            return;
        }
        copy.Front = front;
        copy.Ground = ground;
    }

    /// <summary>
    /// Only an entry already recorded by Play is closed, so an end for a channel never opened adds
    /// nothing.
    /// </summary>
    internal static void OnChannelEnd(byte slot, string key)
    {
        if (Casters.TryGetValue(slot, out var caster) && caster.Channeling.ContainsKey(key))
        {
            caster.Channeling[key] = false;
        }
    }

    /// <summary>
    /// Turns the message's target into a local entity, or null when the kind is unknown or the
    /// target is not found.
    /// </summary>
    static Entity ResolveTarget(Caster caster, CastMessage m)
    {
        switch (m.TargetKind)
        {
            // Kind 1 targets the caster's own body.
            case 1:
                return caster.Entity;
            // Kind 2 is an enemy by network id: the host looks in its synced enemies, and a client
            // looks for a live puppet.
            case 2:
                if (CoopRole.IsHostSide)
                {
                    return Enemies.HostEnemySync.TryGet(m.TargetNetId, out var enemy) ? enemy : null;
                }
                return Enemies.ClientPuppets.TryGetLivePuppet(m.TargetNetId);
            // Kind 3 is a player slot: another peer's body, or our own player when the slot is
            // ours.
            case 3:
                if (m.TargetSlot != Net.Players.MySlot)
                {
                    return CasterOf(m.TargetSlot);
                }
                return GameState.LocalPlayerEntity;
            default:
                return null;
        }
    }

    /// <summary>
    /// Copies the remote cast's level, counts and area scale onto the copy. Zero or negative values
    /// leave the copy's own value in place.
    /// </summary>
    static void ApplyFidelity(Caster caster, Copy c, CastMessage m)
    {
        var skill = c.Skill;
        if (m.Level > 0)
        {
            skill.SkillLevel = m.Level;
        }
        if (m.CountA > 0)
        {
            var projectile = skill.TryCast<ProjectileSkill>();
            if (projectile != null)
            {
                projectile.ProjectilesToFire = m.CountA;
            }
            var area = skill.TryCast<AreaSkill>();
            if (area != null)
            {
                area.AreasToSpawn = m.CountA;
            }
            var multi = skill.TryCast<MultiProjectileSkill>();
            // Multi-projectile bounds are set only when CountB is not below CountA.
            if (multi != null && m.CountB >= m.CountA)
            {
                multi.MinProjectilesQuantity = m.CountA;
                multi.MaxProjectilesQuantity = m.CountB;
            }
        }
        // The scale is recomputed only when it differs from the last applied value by at least
        // 0.001.
        if (m.Scale <= 0f || Mathf.Abs(m.Scale - c.AppliedScale) < 0.001f)
        {
            return;
        }
        var trait = skill.Modifiers;
        var modifiers = trait != null ? trait.Modifiers : null;
        var stats = caster.Entity._stats;
        if ((object)modifiers == null || stats == null)
        {
            return;
        }
        // Both area modifiers are zeroed to measure the unmodified scale.
        modifiers.AreaMultiplicativeModifier = 0f;
        modifiers.AreaModifier = 0f;
        var baseScale = UnitUtil.GetAdjustedScale(trait, stats);
        modifiers.AreaModifier = 1f;
        // This measures the gain from one unit of AreaModifier, assuming scale grows linearly with
        // it.
        var perUnit = UnitUtil.GetAdjustedScale(trait, stats) - baseScale;
        // Example: base 1.0 and 1.5 with the modifier at 1 give 0.5 per unit, so a target of 2.0
        // sets the modifier to (2.0 - 1.0) / 0.5 = 2. A gain of 0.0001 or less sets it to 0.
        modifiers.AreaModifier = perUnit > 0.0001f ? (m.Scale - baseScale) / perUnit : 0f;
        // The scale is recorded even when the modifier was set to 0, so the same scale is not
        // solved again.
        c.AppliedScale = m.Scale;
    }
}
