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
    const string CasterPrefabPath = "Creeps/Dummy";

    /// <summary>Resources folder of the skill prefabs.</summary>
    const string SkillPrefabFolder = "Skill-Prefabs/";

    /// <summary>What the pooled entity had before it became a caster, so it can go back into the pool whole.</summary>
    static Team _originalTeam;
    static VfxReferences _originalVfxOnSetup;

    static bool _matchStarted;
    static bool _hooked;

    const int ProbesPerKey = 3;
    const float ProbeDelay = 0.25f;

    /// <summary>Key prefix for a copy built from a local template; stripped to find its prefab.</summary>
    internal const string GodKeyPrefix = "god:";

    internal static int GhostAnimPlayed;
    internal static int GhostAnimMissing;

    sealed class Caster
    {
        public byte Slot;
        public Entity Entity;
        public IntPtr Ptr;
        public IntPtr StatsPtr;
        public ECM2.Characters.ModifiedCharacter Character;
        public float RetryTimer;
        public int CreateFailures;
        public IntPtr AnimGhostPtr;
        public Animator[] GhostAnimators;

        /// <summary>Copies keyed by their cast key; they are destroyed with the caster.</summary>
        public readonly Dictionary<string, Copy> Copies = new Dictionary<string, Copy>();

        /// <summary>Keys whose creation failed — a skill that throws on instantiate or setup throws
        /// as badly every cast, so it is not retried every cast.</summary>
        public readonly HashSet<string> FailedKeys = new HashSet<string>();
        public readonly Dictionary<string, bool> Channeling = new Dictionary<string, bool>();

        public Caster() { }
    }

    /// <summary>One skill instance standing in for one cast key.</summary>
    sealed class Copy
    {
        public string Key = "";
        public Skill Skill;
        public IntPtr Ptr;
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

    public enum PlayResult
    {
        Played,
        NoCaster,
        NoSkill,
        Rejected,
        Error,
        Culled,
    }

    static readonly Dictionary<byte, Caster> Casters = new Dictionary<byte, Caster>();
    static readonly HashSet<IntPtr> CasterPtrs = new HashSet<IntPtr>();
    static readonly HashSet<IntPtr> StatsPtrs = new HashSet<IntPtr>();
    static readonly List<Probe> Probes = new List<Probe>();
    static readonly Dictionary<string, int> ProbeCounts = new Dictionary<string, int>();
    static readonly HashSet<string> MissingStateLogged = new HashSet<string>();

    public static bool Active => CasterPtrs.Count > 0;

    /// <summary>The replica entity for a peer slot, or null.</summary>
    internal static Entity CasterOf(byte slot) => Casters.TryGetValue(slot, out var c) ? c.Entity : null;

    public static int CopyCount { get { int n = 0; foreach (var c in Casters.Values) n += c.Copies.Count; return n; } }
    public static int OpenChannels { get { int n = 0; foreach (var c in Casters.Values) foreach (var v in c.Channeling.Values) if (v) n++; return n; } }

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
        Net.Players.Left += slot =>
        {
            RemoveCaster(slot, "player left");
            Casters.Remove(slot);
        };
    }

    public static void OnMatchStarted()
    {
        ForgetAll();
        _matchStarted = true;
    }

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

    static void RunProbes()
    {
        if (Probes.Count == 0)
        {
            return;
        }
        var now = Time.unscaledTime;
        for (var i = Probes.Count - 1; i >= 0; i--)
        {
            var p = Probes[i];
            if (p.At > now)
            {
                continue;
            }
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

    static void ForgetAll()
    {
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

    static void RemoveCaster(byte slot, string reason)
    {
        if (!Casters.TryGetValue(slot, out var caster))
        {
            return;
        }
        var entity = caster.Entity;
        var copies = caster.Copies.Values.ToArray();
        ForgetCaster(caster);
        Probes.RemoveAll(p => p.Caster == caster);
        if (entity == null)
        {
            return;
        }
        try
        {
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

    static void DestroyCopy(Copy c)
    {
        try
        {
            if (c.Skill == null)
            {
                return;
            }
            c.Skill.CancelExecution();
            c.Skill.Recycle();
            UnityEngine.Object.Destroy(c.Skill.gameObject);
        }
        catch (Exception e)
        {
            Plugin.StaticLog.LogWarning($"[SoulstoneCoop][casts] Destroying copy '{c.Key}': {e.Message}");
        }
    }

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
            caster.FailedKeys.Add(key);
            Plugin.StaticLog.LogError($"[SoulstoneCoop][casts] Could not copy skill '{key}' on caster {caster.Slot} (won't retry this match): {e}");
            return null;
        }
    }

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
        var physical = caster.Physical;
        var collider = physical.HasReference && physical.Reference != null ? physical.Reference.Collider : null;
        try
        {
            inst.Setup(caster, skillType, caster.Team, caster.Stats, caster.PassiveSkills, caster.Animator, collider,
                new Il2CppSystem.Nullable<float>(), new Il2CppSystem.Nullable<bool>());
        }
        catch
        {
            UnityEngine.Object.Destroy(inst.gameObject);
            throw;
        }
    }

    static Skill CreateFromTemplate(Caster caster, string key, Skill template, out string how)
    {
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
        if ((object)prefab == null)
        {
            prefab = template;
        }
        var inst = UnityEngine.Object.Instantiate(prefab, caster.Entity.transform);
        if (inst == null)
        {
            throw new Exception("Instantiate returned null");
        }
        SetupOnCaster(caster.Entity, inst, template.SkillType);
        return inst;
    }

    static bool TryGetFuncs(Caster caster, Copy c, bool channel, bool front, bool ground)
    {
        try
        {
            var copy = c;
            var owner = caster;
            if (channel && c.ChannelFunc == null)
            {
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
        if (!Casters.TryGetValue(slot, out var caster) || caster.Entity == null || caster.Entity._skillCaster == null)
        {
            return PlayResult.NoCaster;
        }
        var radius = Plugin.ReplicaCastRadius?.Value ?? 0f;
        var local = GameState.LocalPlayerEntity;
        if (radius > 0f && local != null && Enemies.RemoteProxy.TryGetPosition(slot, out var remotePos, out _))
        {
            var offset = remotePos - local.transform.position;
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
        var alwaysOn = copy.Skill.TryCast<RotatingShieldSkill>() != null;
        if (alwaysOn && copy.AuraOn)
        {
            return PlayResult.Played;
        }
        try
        {
            var t = caster.Entity.transform;
            if (Enemies.RemoteProxy.TryGetPosition(slot, out var pos, out _))
            {
                if (caster.Character != null)
                {
                    caster.Character.SetPosition(pos);
                }
                t.position = pos;
            }
            t.rotation = Quaternion.Euler(0f, m.Yaw, 0f);
            ApplyFidelity(caster, copy, m);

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
            copy.Front = m.Has(4) ? m.Front : t.position + t.forward * 5f;
            copy.Ground = m.Has(2) ? m.Ground : copy.Front;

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

    internal static void OnChannelAim(byte slot, string key, Vector3 front, Vector3 ground)
    {
        if (!Casters.TryGetValue(slot, out var caster) || !caster.Copies.TryGetValue(key, out var copy))
        {
            return;
        }
        copy.Front = front;
        copy.Ground = ground;
    }

    internal static void OnChannelEnd(byte slot, string key)
    {
        if (Casters.TryGetValue(slot, out var caster) && caster.Channeling.ContainsKey(key))
        {
            caster.Channeling[key] = false;
        }
    }

    static Entity ResolveTarget(Caster caster, CastMessage m)
    {
        switch (m.TargetKind)
        {
            case 1:
                return caster.Entity;
            case 2:
                if (CoopRole.IsHostSide)
                {
                    return Enemies.HostEnemySync.TryGet(m.TargetNetId, out var enemy) ? enemy : null;
                }
                return Enemies.ClientPuppets.TryGetLivePuppet(m.TargetNetId);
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
            if (multi != null && m.CountB >= m.CountA)
            {
                multi.MinProjectilesQuantity = m.CountA;
                multi.MaxProjectilesQuantity = m.CountB;
            }
        }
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
        modifiers.AreaMultiplicativeModifier = 0f;
        modifiers.AreaModifier = 0f;
        var baseScale = UnitUtil.GetAdjustedScale(trait, stats);
        modifiers.AreaModifier = 1f;
        var perUnit = UnitUtil.GetAdjustedScale(trait, stats) - baseScale;
        modifiers.AreaModifier = perUnit > 0.0001f ? (m.Scale - baseScale) / perUnit : 0f;
        c.AppliedScale = m.Scale;
    }
}
