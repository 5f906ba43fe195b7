/*
 * Runs an in-game automation bridge for test processes. Each frame, Tick moves a few timed helpers
 * forward: god mode, the scripted Fight menu steps, automatic level-up picks and forced walking.
 * Every 0.2 seconds it also looks for a request file in a per-test folder, passes its text to Run
 * and writes the answer to a reply file. The first time it runs, it empties that folder, writes a
 * ready marker and fills the Commands table with named probes and cheats that read or change live
 * game objects. Commands only set static fields such as _fightStep, _god, _autoPick and
 * _walkUntil, and the per-frame helpers act on them later.
 */
using BepInEx.Logging;
using ECM2.Characters;
using LiteNetLib.Utils;
using SoulstoneCoop.Enemies;
using SoulstoneCoop.Lobby;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Globalization;
using Object = UnityEngine.Object;

namespace SoulstoneCoop;

/// <summary>
/// Test-only automation bridge. It runs only when the process was started with a test name: it then
/// reads commands from a request file in a per-test folder under the user profile, answers them in a
/// reply file next to it and drives scripted menu steps from inside the game.
/// </summary>
public static class TestBridge
{
    /// <summary>
    /// Path of the per-test folder. It stays null until the first active Tick builds it, and that
    /// null check is what triggers the one-time folder and command setup.
    /// </summary>
    private static string _dir;
    /// <summary>
    /// Seconds left until the next check of the request file. It counts down by frame time and is
    /// set back to 0.2 once it runs out, so at most five requests a second are read. It starts at
    /// zero, so the setup tick also polls.
    /// </summary>
    private static float _poll;

    /// <summary>True when a test name was given: only then does the bridge run.</summary>
    public static bool Enabled => Plugin.TestArg != null;

    /// <summary>Runs every frame: keeps the scripted steps going and answers the request file.</summary>
    public static void Tick(float dt)
    {
        // With no test name, Tick returns at once, so SaveMerge.Tick below does not run either.
        if (Plugin.TestArg == null)
        {
            return;
        }
        // An exception from TickGod pushes its next attempt 5 seconds out instead of failing every
        // frame, and the rest of Tick still runs.
        try
        {
            TickGod(dt);
        }
        catch
        {
            _godTimer = 5f;
        }
        // SaveMerge.Tick runs every frame outside any try block, so an exception from it leaves
        // Tick and skips the polling below for that frame.
        SaveMerge.Tick();
        try
        {
            // The path is assigned before any other setup step, so later ticks skip this block
            // even if a step inside it throws.
            if (_dir == null)
            {
                // The folder is soulstone-uitest/<test name> under the user profile, so game
                // processes started with different test names keep separate request and reply
                // files.
                _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "soulstone-uitest", Plugin.TestArg);
                Directory.CreateDirectory(_dir);
                // Leftover files from an earlier run are removed first, so a stale request is not
                // run again and an old reply is not taken as the answer to a new request.
                foreach (var f in Directory.GetFiles(_dir))
                {
                    File.Delete(f);
                }
                // The ready marker is written before the command table is filled, and in the same
                // frame.
                File.WriteAllText(Path.Combine(_dir, "ready.txt"), "starting");
                // Each entry maps the word after "cmd" to a handler that gets the remaining words
                // and returns the reply text. Registering a name a second time would replace the
                // earlier handler.
                Commands["affixes"] = RunSync.TestSetOwnAffixes;
                Commands["healorb"] = Life.HealOrbs.TestFire;
                Commands["hurt"] = Hurt;
                Commands["chest"] = Loot.ChestSync.TestSpawn;
                Commands["chests"] = Loot.ChestSync.TestInfo;
                Commands["tp"] = Teleport;
                Commands["dashtest"] = ClientIncomingDamage.TestDashDodge;
                Commands["minimap"] = GhostOverhead.TestInfo;
                Commands["hint"] = Net.PauseSync.TestHint;
                Commands["down"] = Life.CoopLife.TestDown;
                Commands["animparams"] = AnimParams;
                Commands["ghostdown"] = Life.GhostDowned.TestInfo;
                Commands["walk"] = Walk;
                Commands["aims"] = Skills.CastSync.TestAims;
                Commands["godcast"] = GodCast;
                Commands["skills"] = ListSkills;
                Commands["auras"] = Skills.CastSync.TestAuras;
                // The reply is fixed text and does not confirm that ForceBoss changed anything.
                Commands["boss"] = _ =>
                {
                    SoulstoneCoop.Enemies.SpecialsDebug.ForceBoss();
                    return "boss objective completed";
                };
                Commands["ethereal"] = _ =>
                {
                    // Outside a run the affix data is null, so the command answers "no affix data"
                    // and changes nothing.
                    var p = GameManagerUtil.AffixGameplayData;
                    if (p == null)
                    {
                        return "no affix data";
                    }
                    p.EnableEtherealBosses = true;
                    return "ethereal bosses on";
                };
                Commands["bosses"] = Bosses;
                Commands["autopick"] = a =>
                {
                    // No argument, or any argument other than "off", turns auto-picking on.
                    // TickAutoPick then picks option 0 whenever the level-up panel is showing.
                    _autoPick = a.Length == 0 || a[0] != "off";
                    return "autopick " + _autoPick;
                };
                Commands["killbosses"] = args =>
                {
                    // The living bosses are copied into a separate list first, so the damage loop
                    // below does not walk the game's own boss list while health changes run.
                    var list = GameManagerUtil.BossEntities;
                    if (list == null)
                    {
                        return "no boss list";
                    }
                    var bosses = new List<Entity>();
                    foreach (var b in list)
                    {
                        if (b != null && b._health != null && !b._health.HasBeenKilled)
                        {
                            bosses.Add(b);
                        }
                    }
                    foreach (var boss in bosses)
                    {
                        // Invulnerability is cleared so the hit lands. The change is current
                        // health plus 1e9, so a boss at 5000 health gets -1000005000, far more
                        // than it has.
                        boss._health.InvulnerabilityTime = 0f;
                        UnitUtil.ChangeEntityHealth(GameState.LocalPlayerEntity, boss,
                            -(boss._health.CurrentHealth + 1000000000f), true, out _, out _, out _);
                    }
                    return "killed " + bosses.Count;
                };
                Commands["bossvis"] = BossVis;
                Commands["statuesync"] = StatueSync.TestInfo;
                Commands["tasks"] = Tasks;
                Commands["inv"] = Inventory;
                Commands["hpbonus"] = EnemyHealthBonus.TestInfo;
                Commands["mastery"] = Mastery;
                Commands["masterysync"] = MasterySync.TestInfo;
                Commands["hit"] = a =>
                {
                    var p = GameState.LocalPlayerEntity;
                    if (p == null)
                    {
                        return "no player";
                    }
                    // The damage comes from the first argument, parsed with the current culture,
                    // and defaults to 1000 when it is missing or not a number.
                    float dmg = a.Length != 0 && float.TryParse(a[0], out var d) ? d : 1000f;
                    Entity best = null;
                    float bd = float.MaxValue;
                    foreach (var e in Object.FindObjectsOfType<Entity>())
                    {
                        // The target must be on an enemy or boss team, alive, have at least twice
                        // the damage in health, and have no more than 1,000,000 health. At the
                        // default 1000, an enemy needs at least 2000 health, so the hit cannot
                        // kill it.
                        if (e == null || e._health == null || e._team == null
                            || (e._team.Team & (Team.Enemy | Team.Boss)) == 0 || e._health.HasBeenKilled
                            || e._health.CurrentHealth < dmg * 2 || e._health.CurrentHealth > 1000000f)
                        {
                            continue;
                        }
                        // Squared distance is enough for choosing the nearest target and avoids a
                        // square root.
                        float d2 = (e.transform.position - p.transform.position).sqrMagnitude;
                        if (d2 < bd)
                        {
                            bd = d2;
                            best = e;
                        }
                    }
                    if (best == null)
                    {
                        return "no enemy with enough health";
                    }
                    // Health is read before and after the hit, so the reply shows the loss that
                    // actually happened after the game applied its own rules to the damage.
                    float before = best._health.CurrentHealth;
                    UnitUtil.ChangeEntityHealth(p, best, -dmg, false, out _, out _, out _);
                    return $"{best.gameObject.name}: hit {dmg:0}, health {before:0} -> {best._health.CurrentHealth:0} (lost {before - best._health.CurrentHealth:0})";
                };
                Commands["itemdiag"] = Loot.ItemDiag.Info;
                Commands["ore"] = a =>
                {
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // X and Z are parsed with the invariant culture and Y is fixed at zero.
                    // Missing coordinates throw, and Tick turns that into an "error" reply.
                    var pos = new Vector3(float.Parse(a[0], inv), 0f, float.Parse(a[1], inv));
                    string prefab = a.Length > 2 ? a[2] : "Minerals/CommonCopper-Ore";
                    SpecialsDebug.SpawnManual(prefab, pos, false);
                    return $"spawned {prefab} at {pos}";
                };
                Commands["statues"] = _ =>
                {
                    // "live" lists statue instances in the scene. "all" also includes loaded
                    // assets, which are tagged [asset] because they belong to no valid scene.
                    var live = Object.FindObjectsOfType<StatueComponent>().Where(x => x != null).Select(x =>
                        $"{x.gameObject.name}@{x.transform.position:0.0} root={x.transform.root.name} scale={x.transform.lossyScale.x:0.00}");
                    var all = Resources.FindObjectsOfTypeAll<StatueComponent>().Where(x => x != null)
                        .Select(x => x.gameObject.name + (x.gameObject.scene.IsValid() ? "" : "[asset]")).Distinct();
                    return "live: " + string.Join("; ", live) + " || all: " + string.Join(", ", all);
                };
                Commands["near"] = a =>
                {
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    // The radius defaults to 40. Distances are measured on the ground plane
                    // because the bounds centres have their Y set to zero.
                    var at = new Vector3(float.Parse(a[0], inv), 0f, float.Parse(a[1], inv));
                    float r = a.Length > 2 ? float.Parse(a[2], inv) : 40f;
                    var hits = new List<string>();
                    foreach (var x in Resources.FindObjectsOfTypeAll<Renderer>())
                    {
                        if (x == null || !x.gameObject.scene.IsValid())
                        {
                            continue;
                        }
                        var b = x.bounds;
                        var c = b.center;
                        c.y = 0f;
                        // Only wide renderers (more than 25 units on X) count. Roots whose name
                        // contains "(Clone)" and the root named "Player" are skipped, which leaves
                        // mostly static level geometry.
                        if ((c - at).magnitude > r || b.size.x < 25f
                            || x.transform.root.name.Contains("(Clone)") || x.transform.root.name == "Player")
                        {
                            continue;
                        }
                        hits.Add($"R {x.transform.root.name}/{x.gameObject.name} act={x.gameObject.activeInHierarchy} en={x.enabled} vis={x.isVisible} size={b.size:0} y={b.center.y:0.0}");
                    }
                    // Solid colliders wider than 8 units are inserted at the front, and cameras
                    // are then inserted ahead of them. The reply therefore lists cameras first,
                    // then colliders, then renderers.
                    foreach (var c in Resources.FindObjectsOfTypeAll<Collider>())
                    {
                        if (c == null || c.isTrigger || !c.gameObject.scene.IsValid())
                        {
                            continue;
                        }
                        var b = c.bounds;
                        var bc = b.center;
                        bc.y = 0f;
                        if ((bc - at).magnitude > r || b.size.x < 8f)
                        {
                            continue;
                        }
                        hits.Insert(0, $"C {c.transform.root.name}/{c.gameObject.name} act={c.gameObject.activeInHierarchy} en={c.enabled} layer={c.gameObject.layer} size={b.size:0}");
                    }
                    foreach (var camera in Resources.FindObjectsOfTypeAll<Camera>())
                    {
                        if (camera == null || !camera.gameObject.scene.IsValid())
                        {
                            continue;
                        }
                        hits.Insert(0, $"CAM {camera.transform.root.name}/{camera.name} act={camera.gameObject.activeInHierarchy} en={camera.enabled} mask={camera.cullingMask:X} far={camera.farClipPlane:0} pos={camera.transform.position:0}");
                    }
                    // The count is taken before Distinct and Take(60), so it can be larger than
                    // the number of entries shown.
                    return hits.Count + " | " + string.Join(" ; ", hits.Distinct().Take(60));
                };
                Commands["loadscene"] = MasterySync.TestLoadScene;
                Commands["crusade"] = Lobby.CrusadeSync.Test;
                Commands["options"] = Ui.CoopUi.TestOptions;
                Commands["char"] = SelectCharacter;
                Commands["maps"] = _ =>
                {
                    // The map screen has to be open. Casting each item to Object makes the null
                    // test use Unity's destroyed-object check, and the selected map gets a
                    // trailing *.
                    var m = Object.FindObjectOfType<MapSelectionScreenPanel>()?.SurvivorsScreenPanel
                        ?.LevelSelectionModule;
                    if (m?.MapItems == null)
                    {
                        return "open the map screen first (run does)";
                    }
                    return string.Join(", ", m.MapItems.ToArray()
                        .Where(x => (Object)x != null)
                        .Select(x => x.MapId + ((Object)x == m.SelectedMapItem ? "*" : "")));
                };
                Commands["run"] = a =>
                {
                    // The first argument chooses mastery, crusade or normal (the default). An
                    // optional second argument is a map name fragment. Step 1 starts on the next
                    // tick because the timer is zero.
                    _fightMode = a.Length != 0 && a[0] == "mastery" ? GameModes.Mastery
                        : a.Length != 0 && a[0] == "crusade" ? GameModes.Crusade : GameModes.Normal;
                    _fightMap = a.Length > 1 ? a[1] : null;
                    _fightStep = 1;
                    _fightTimer = 0f;
                    return $"run {_fightMode} map={_fightMap ?? "(profile's)"}";
                };
                Commands["savepath"] = TestSave.Info;
                Commands["perf"] = _ => Perf.LastReport;
                Commands["bossvissync"] = _ => Enemies.BossVisualSync.TestInfo();
                Commands["prestige"] = a =>
                {
                    // Finds the progression entry of the currently selected character by its enum
                    // id. Without a profile or selection, entry stays null and the reply shows -1.
                    var profile = Global.PlayerProfile;
                    var id = profile?.SelectedCharacter?.CharacterIdAsEnum;
                    PlayerProfileCharacterProgressionData entry = null;
                    if (profile?.CharacterProgression?.Progress != null && id != null)
                    {
                        foreach (var x in profile.CharacterProgression.Progress)
                        {
                            if (x != null && x.CharacterIdAsEnum == id.Value)
                            {
                                entry = x;
                                break;
                            }
                        }
                    }
                    // A new prestige level is written only when an argument was given, an entry
                    // exists and TestSave.Folder is set. int.Parse throws on a non-number, which
                    // gives an "error" reply.
                    if (a.Length != 0 && entry != null && TestSave.Folder != null)
                    {
                        entry.CharacterPrestigeLevel = int.Parse(a[0]);
                    }
                    PrestigeConfigSO cfg = null;
                    // Uses the first non-null prestige config found among all loaded objects,
                    // assets included, and reports its star count and sprite for a fixed list of
                    // sample levels.
                    foreach (var c in Resources.FindObjectsOfTypeAll<PrestigeConfigSO>())
                    {
                        if (c != null)
                        {
                            cfg = c;
                            break;
                        }
                    }
                    var stars = cfg == null ? "no config" : string.Join(",",
                        new[] { 0, 1, 3, 5, 10, 20, 40, 84, 150 }.Select(l =>
                            $"{l}:{cfg.GetStarCountPerLevel(l)}/{cfg.GetStarSpritePerLevel(l)?.name ?? "-"}"));
                    return $"{id} prestige={entry?.CharacterPrestigeLevel ?? -1} sent={CoopSession.Local.Prestige} stars[{stars}] partners="
                        + string.Join(",", CoopSession.Remotes.Select(r => $"{r.Slot}:{r.Info.CharacterName}/p{r.Info.Prestige}"));
                };
                Commands["portal"] = a =>
                {
                    // Any argument other than "bossrush", including none, enters the Endless
                    // portal.
                    var kind = a.Length != 0 && a[0] == "bossrush"
                        ? PortalKind.BossRush : PortalKind.Endless;
                    return PortalSync.EnterPortal(kind) ? "entered" : "not entered";
                };
                Commands["endless"] = a =>
                {
                    // A missing endless data object or time panel shows as -1 or "-" instead of
                    // throwing.
                    var d = GameManagerUtil.InitialEndlessData;
                    return $"level={GameManagerUtil.CurrentEndlessLevel} data={d?.GetEndlessLevel() ?? -1} "
                        + $"type={d?.EndlessType.ToString() ?? "-"}"
                        + $" label={Object.FindObjectOfType<TimeAlivePanelReferences>()?.EndlessLabel?.text ?? "-"}";
                };
                // The slot id must parse as a ushort, and a missing argument throws into an
                // "error" reply.
                Commands["puppet"] = a => ClientPuppets.TestPuppet(ushort.Parse(a[0]));
                Commands["masterytier"] = a =>
                {
                    // Enum.Parse is called without ignoreCase here, so the tier name must match
                    // its exact case. The tier and dynamic level are set globally and copied onto
                    // every non-null mastery entry in the profile, and the reply counts those
                    // entries.
                    var tier = (DifficultyTierType)Enum.Parse(typeof(DifficultyTierType), a[0]);
                    int dl = int.Parse(a[1]);
                    Global.MasteryDifficultyTier = tier;
                    Global.MasteryDynamicLevel = dl;
                    int stamped = 0;
                    var prog = Global.PlayerProfile?.MasteryProgression?.Progress;
                    if (prog != null)
                    {
                        foreach (var m in prog)
                        {
                            if (m != null)
                            {
                                m.CharacterMasteryDifficultyTier = tier;
                                m.CharacterMasteryDynamicLevel = dl;
                                stamped++;
                            }
                        }
                    }
                    return $"mastery {tier}/{dl} (profile entries {stamped})";
                };
                Commands["vis"] = _ =>
                {
                    var counts = new SortedDictionary<string, int>();
                    // Counts visible, enabled, non-particle renderers by their root's name with
                    // the clone suffix removed. Roots named with the SoulstoneCoop prefix are
                    // skipped. The sorted dictionary keeps the reply in alphabetical order.
                    foreach (var r in Object.FindObjectsOfType<Renderer>())
                    {
                        if (r == null || !r.isVisible || !r.enabled || r.TryCast<ParticleSystemRenderer>() != null)
                        {
                            continue;
                        }
                        var name = Enemies.EnemyPrefabKeys.StripClone(r.transform.root.name);
                        if (name.StartsWith("SoulstoneCoop"))
                        {
                            continue;
                        }
                        counts[name] = counts.TryGetValue(name, out var c) ? c + 1 : 1;
                    }
                    return string.Join(" | ", counts.Select(kv => $"{kv.Key} x{kv.Value}"));
                };
                Commands["dmgstats"] = a =>
                {
                    // "reset" zeroes both network damage counters and clears the baseline values
                    // that are subtracted from the per-skill totals.
                    if (a.Length != 0 && a[0] == "reset")
                    {
                        SoulstoneCoop.Enemies.HostEnemySync.ClientDamageTotal = 0;
                        ClientPuppets.DamageSentTotal = 0;
                        _dmgBase.Clear();
                    }
                    var gs = GameManagerUtil.GameStats;
                    if (gs == null)
                    {
                        return "no game stats";
                    }
                    var eff = new Dictionary<string, double>();
                    var tot = new Dictionary<string, double>();
                    var arrE = gs.DamageDonePerSkillIdNew;
                    // Each loop stops at the smaller of the reported count and the array length.
                    // Heal entries are dropped by checking that the enum name contains "Heal", and
                    // a null skill id is grouped under "?".
                    for (int i = 0; i < gs.DamageDonePerSkillIdNewCount && arrE != null && i < arrE.Length; i++)
                    {
                        var d = arrE[i];
                        if (d.DamageOrHealType.ToString().Contains("Heal"))
                        {
                            continue;
                        }
                        eff[d.Id ?? "?"] = (eff.TryGetValue(d.Id ?? "?", out var x) ? x : 0) + d.FloatValue;
                    }
                    var arrT = gs.TotalDamageDonePerSkillIdNew;
                    for (int i = 0; i < gs.TotalDamageDonePerSkillIdNewCount && arrT != null && i < arrT.Length; i++)
                    {
                        var d = arrT[i];
                        if (d.DamageOrHealType.ToString().Contains("Heal"))
                        {
                            continue;
                        }
                        tot[d.Id ?? "?"] = (tot.TryGetValue(d.Id ?? "?", out var x) ? x : 0) + d.FloatValue;
                    }
                    // Delta is effective damage minus its "e"-prefixed baseline. DeltaT is total
                    // damage minus its "t"-prefixed baseline, with missing values taken as zero.
                    // With eff {fire:300, ice:100} and no baselines, the list starts
                    // "fire=300/...". It is ordered by effective damage and capped at eight
                    // skills.
                    double Delta(string k) => eff[k] - (_dmgBase.TryGetValue("e" + k, out var v) ? v : 0);
                    double DeltaT(string k) => (tot.TryGetValue(k, out var v) ? v : 0)
                        - (_dmgBase.TryGetValue("t" + k, out var w) ? w : 0);
                    return $"effective={eff.Keys.Sum(Delta):0} total={tot.Keys.Sum(DeltaT):0} sentToHost={ClientPuppets.DamageSentTotal:0} fromGuests={SoulstoneCoop.Enemies.HostEnemySync.ClientDamageTotal:0} | "
                        + string.Join(", ", eff.Keys.OrderByDescending(Delta).Take(8)
                            .Select(k => $"{k}={Delta(k):0}/{DeltaT(k):0}"));
                };
                Commands["netsim"] = a =>
                {
                    if (a.Length >= 3)
                    {
                        // All three integers are needed to reconfigure the simulator. With fewer
                        // arguments the command only reports the current settings and link state.
                        Net.NetSim.Configure(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]));
                    }
                    return $"{Net.NetSim.Describe(false)} blackout={Net.NetSim.Blackout}"
                        + $" ping={Net.NetworkManager.PingMs} silence={Net.NetworkManager.SilenceSeconds:F1}s";
                };
                Commands["netdrop"] = a =>
                {
                    // The blackout length is parsed with the invariant culture and defaults to 15
                    // seconds.
                    double s = a.Length != 0 ? double.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture) : 15;
                    Net.NetSim.StartBlackout(s);
                    return $"blackout {s:0.0}s";
                };
                Commands["snap"] = Snapshot;
                Commands["guestcc"] = Enemies.GuestEffects.TestApply;
                Commands["enemycc"] = Enemies.GuestEffects.TestInspect;
                Commands["levelup"] = _ =>
                {
                    // Adds exactly one level through the experience component and replies with the
                    // resulting level.
                    var xp = GameState.LocalPlayerEntity?._experience;
                    if (xp == null)
                    {
                        return "no xp";
                    }
                    xp.LevelUpMultipleTimes(1);
                    return "level " + xp.Level;
                };
                Commands["healpath"] = _ => GameManagerHealingCrystalSpawnComponent.PrefabPath ?? "-";
                Commands["forcecast"] = args =>
                {
                    // The first two words are case-insensitive name fragments: one for the casting
                    // entity and one for the skill object. The optional third is the channel time
                    // in seconds, default 5.
                    if (args.Length < 2)
                    {
                        return "usage: forcecast ENTITY_PART SKILL_PART [SECONDS]";
                    }
                    float secs = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 5f;
                    foreach (var e in Object.FindObjectsOfType<Entity>())
                    {
                        // Only entities with a skill caster are considered. The command returns
                        // after the first matching skill's cast attempt, so later matches are
                        // never tried.
                        if (e == null || e.gameObject.name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) < 0 || e._skillCaster == null)
                        {
                            continue;
                        }
                        foreach (var sk in e.GetComponentsInChildren<Skill>(true))
                        {
                            if (sk == null || sk.gameObject.name.IndexOf(args[1], StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            // The channel callback stays true until the deadline, so a channelled
                            // skill keeps going for the requested seconds.
                            var until = Time.time + secs;
                            var p = new SkillActivationParameters { TargetEntity = GameState.LocalPlayerEntity };
                            p.IsBeingChanneled = (System.Func<bool>)(() => Time.time < until);
                            var player = GameState.LocalPlayerEntity;
                            // The aim point is captured once. Both callbacks return that fixed
                            // point and do not follow the player, and it falls back to the
                            // caster's position when there is no local player.
                            Vector3 aim = player != null ? player.transform.position : e.transform.position;
                            p.GetTargetFrontPosition = (System.Func<Skill, Vector3>)(_ => aim);
                            p.GetTargetFrontPositionGround = (System.Func<Skill, Vector3>)(_ => aim);
                            Skills.ActivationParamsRaw.SetVector(p, 32, aim);
                            // The cast uses SkillActivationOptions.IgnoreAll, and the reply shows
                            // the boolean CastSkill returned.
                            bool ok = e._skillCaster.CastSkill(sk, p, SkillActivationOptions.IgnoreAll);
                            return $"cast {sk.gameObject.name} by {e.gameObject.name}: {ok}";
                        }
                    }
                    return "not found";
                };
                Commands["find"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: find NAME_PART";
                    }
                    var found = new List<string>();
                    // "specialhealth" lists every ChangeSpecialHealthEffect, including asset
                    // copies (scene=False), and then the current special health values on each
                    // SpecialHealthComponent, capped at 30 distinct lines.
                    if (args[0] == "specialhealth")
                    {
                        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<ChangeSpecialHealthEffect>()))
                        {
                            var e = o?.TryCast<ChangeSpecialHealthEffect>();
                            if (e == null)
                            {
                                continue;
                            }
                            var obj = e.transform.root;
                            found.Add($"{obj.name}/{e.gameObject.name} scene={e.gameObject.scene.IsValid()} on={e.isActiveAndEnabled} type={e.HealthChange.HealthType} value={e.HealthChange.HealthValue:0}");
                        }
                        foreach (var c in Object.FindObjectsOfType<SpecialHealthComponent>())
                        {
                            if (c?.CurrentSpecialHealths != null)
                            {
                                found.Add("target " + c.gameObject.name + ": " + string.Join(",", c.CurrentSpecialHealths.Select(h => h.HealthType + "=" + h.HealthValue.ToString("0"))));
                            }
                        }
                        return found.Count + ": " + string.Join(" | ", found.Distinct().Take(30));
                    }
                    // Any other argument lists entities whose name contains it: team, setup,
                    // network id from HostEnemySync, minimap data, health, and health thresholds
                    // with their current index. Values that cannot be read show as -9, -1 or "-".
                    // At most 8 are shown, but all are counted.
                    foreach (var e in Object.FindObjectsOfType<Entity>())
                    {
                        if (e == null || e.gameObject.name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        found.Add($"{e.gameObject.name}@{e.transform.position:0} team={(e._team != null ? e._team.Team.ToString() : "-")} setup={e.HasBeenSetUp} tracked={HostEnemySync.TryGetNetId(e, out var tid)}#{tid} icon={(e._health != null ? e._health.MinimapIconId : -9)} ignore={e._health != null && e._health.IgnoreMinimapTracking} hp={(e._health != null ? e._health.CurrentHealth : -1):0} noSearch={e.IgnoredByEntitySearchQueries} unitLimit={e.IgnoredByUnitLimit} thr={(e._health?.HealthThresholds == null ? "-" : string.Join(",", e._health.HealthThresholds.ToArray().Select(t => $"{t.Min:0.###}-{t.Max:0.###}")))} idx={(e._health != null ? e._health.CurrentThresholdIndex : -1)}");
                    }
                    return found.Count + ": " + string.Join(" | ", found.Take(8));
                };
                Commands["comps"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: comps NAME_PART";
                    }
                    var found = new List<string>();
                    // Matches transforms by name fragment. Parents are listed from nearest to
                    // root, joined by "<", followed by the Il2Cpp type names of the components. At
                    // most 10 matches are shown.
                    foreach (var t in Object.FindObjectsOfType<Transform>())
                    {
                        if (t == null || t.name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        var parents = new List<string>();
                        for (var p = t.parent; p != null; p = p.parent)
                        {
                            parents.Add(p.name);
                        }
                        var comps = t.GetComponents<Component>()
                            .Where(c => c != null).Select(c => c.GetIl2CppType().Name);
                        found.Add($"{t.name}@{t.position:0.0} id={t.gameObject.GetInstanceID()} parents=[{string.Join("<", parents)}] comps=[{string.Join(",", comps)}]");
                    }
                    return found.Count + ": " + string.Join(" || ", found.Take(10));
                };
                Commands["questlines"] = _ =>
                {
                    var found = new List<string>();
                    // Walks every loaded questline collection. The reward prefab is loaded per
                    // questline, and a load failure is swallowed and shown as "not loaded".
                    foreach (var o in Resources.FindObjectsOfTypeAll(
                        Il2CppInterop.Runtime.Il2CppType.Of<QuestlineCollectionSO>()))
                    {
                        var col = o?.TryCast<QuestlineCollectionSO>();
                        var lines = col?.Questlines;
                        if (lines == null)
                        {
                            continue;
                        }
                        foreach (var ql in lines)
                        {
                            if (ql == null)
                            {
                                continue;
                            }
                            // Each quest prefab lists what finishing it rewards: the achievement ids
                            // the kills count toward and the map it unlocks.
                            Questline prefab = null;
                            try { prefab = ResourcesUtil.Load<Questline>(ql.QuestLinePath); } catch { }
                            var rewards = prefab?.Rewards == null ? "not loaded"
                                : string.Join(",", prefab.Rewards.ToArray().Where(r => r != null).Select(r =>
                                {
                                    var killed = r.TryCast<GrantDestroyObjectAchievementQuestlineReward>();
                                    if (killed != null)
                                    {
                                        return $"DestroyAchv({killed.EliminatedEntityName} x{killed.EliminatedAmount})";
                                    }
                                    var portal = r.TryCast<UnlockPortalQuestlineReward>();
                                    if (portal != null)
                                    {
                                        return $"Portal({portal.TargetMapId})";
                                    }
                                    return r.GetIl2CppType().Name;
                                }));
                            // Only MapQuestRequirement entries contribute map ids. Other
                            // requirement kinds become null and are filtered out.
                            var unlocks = ql.Requirements == null ? ""
                                : string.Join(",", ql.Requirements.ToArray()
                                    .Select(q => q?.TryCast<MapQuestRequirement>()?.RequiredMapId)
                                    .Where(m => m != null));
                            found.Add($"{ql.Id} path={ql.QuestLinePath} maps=[{unlocks}] rewards=[{rewards}]");
                        }
                    }
                    return found.Count + ": " + string.Join(" | ", found);
                };
                Commands["achv"] = args =>
                {
                    // With no argument the needle is empty, and IndexOf with an empty string
                    // returns 0, so every achievement and definition matches.
                    var needle = args.Length != 0 ? args[0] : "";
                    var found = new List<string>();
                    var progress = Global.PlayerProfile?.AchievementProgression?.Achievements;
                    if (progress != null)
                    {
                        foreach (var a in progress)
                        {
                            if (a != null && a.AchievementId.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // An achievement counts as unlocked when its unlock date ticks are
                                // nonzero.
                                found.Add($"{a.AchievementId}={a.Progression:0.###}{(a.UnlockDateAsTicks != 0 ? " unlocked" : "")}");
                            }
                        }
                    }
                    // Also searches the destroy-objects achievement definitions by id or object
                    // name, including asset copies.
                    foreach (var o in Resources.FindObjectsOfTypeAll(
                        Il2CppInterop.Runtime.Il2CppType.Of<AchievementDestroyObjectsWithCurseIntensitySO>()))
                    {
                        var def = o?.TryCast<AchievementDestroyObjectsWithCurseIntensitySO>();
                        if (def != null && (def.Id.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                            || def.ObjectName.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            found.Add($"def {def.Id}: {def.ObjectName} x{def.ObjectQuantity} curse>={def.MinCurseIntensity} reward={def.RewardType}:{def.RewardId}");
                        }
                    }
                    return found.Count + ": " + string.Join(" | ", found);
                };
                Commands["achvdel"] = args =>
                {
                    // Refuses unless TestSave.Folder is set, so the live profile is only edited on
                    // a test save.
                    if (TestSave.Folder == null)
                    {
                        return "refused: not on a test save";
                    }
                    var list = Global.PlayerProfile?.AchievementProgression?.Achievements;
                    // Without an argument the predicate matches nothing, so the command answers
                    // "not found" before args[0] is read.
                    var entry = list?.ToArray().FirstOrDefault(x => x != null && args.Length != 0 && x.AchievementId == args[0]);
                    if (entry == null)
                    {
                        return "not found";
                    }
                    // The achievement is removed from the profile list and its id's hash code is
                    // removed from AchievementUtil.Unlocked.
                    Global.PlayerProfile.AchievementProgression.RemoveAchievement(entry);
                    var unlocked = AchievementUtil.Unlocked;
                    unlocked?.Remove(entry.AchievementId.GetHashCode());
                    return "removed " + args[0];
                };
                Commands["questreward"] = args =>
                {
                    if (TestSave.Folder == null)
                    {
                        return "refused: not on a test save";
                    }
                    // Builds a payload holding one string, the questline path or a fixed default,
                    // and passes a reader over a copy of it to QuestSync.OnQuestReward, the
                    // handler that takes a packet reader.
                    var w = new LiteNetLib.Utils.NetDataWriter();
                    w.Put(args.Length != 0 ? args[0] : "Quests/ValentinesSeasonalQuestline");
                    SoulstoneCoop.Loot.QuestSync.OnQuestReward(new LiteNetLib.Utils.NetDataReader(w.CopyData()));
                    return $"granted={SoulstoneCoop.Loot.QuestSync.Granted} skipped={SoulstoneCoop.Loot.QuestSync.Skipped}";
                };
                Commands["runes"] = args =>
                {
                    // An optional index activates that rune through QuestSync first. The reply
                    // then lists each rune's activation, visual state and expected soulstone
                    // counts, plus the quest state.
                    var a = ActivateBossRunesQuestAction.Instance;
                    if (a?.Runes == null)
                    {
                        return "no rune quest";
                    }
                    if (args.Length != 0)
                    {
                        SoulstoneCoop.Loot.QuestSync.ActivateRune(a, int.Parse(args[0]));
                    }
                    return string.Join(" | ", a.Runes.Select((r, i) =>
                    {
                        var v = r.ExpectedValue;
                        return $"{i}:{r.name} active={r.Activated} vis={r.RuneActiveVisual != null && r.RuneActiveVisual.activeSelf}"
                            + $" want=minor{v.MinorSoulstones:0}/c{v.CorruptedSoulstones}/v{v.VileSoulstones}"
                            + $"/w{v.WickedSoulstones}/h{v.HatefulSoulstones}/r{v.RogueSoulstones}";
                    })) + $" | state={a.State}";
                };
                Commands["questsync"] = _ => Loot.QuestSync.TestInfo();
                Commands["reconnect"] = _ => Net.Reconnect.TestInfo();
                Commands["victory"] = _ =>
                {
                    Life.CoopLife.DebugVictory();
                    return "main objective forced";
                };
                Commands["fakesoul"] = args =>
                {
                    var item = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<SoulstoneItem>())
                        .Select(o => o.TryCast<SoulstoneItem>()).FirstOrDefault(x => x != null);
                    var rune = Loot.QuestSync.TestRune(args.Length != 0 ? int.Parse(args[0]) : 0);
                    if (item == null || rune == null)
                    {
                        return $"item={item != null} rune={rune != null}";
                    }
                    var orig = item.SoulstoneValue;
                    // The item's value is swapped to the rune's expected value only for the
                    // collected hook. The finally block restores it even if the hook throws.
                    item.SoulstoneValue = rune.ExpectedValue;
                    try
                    {
                        Loot.QuestSync.AfterSoulstoneCollected(item);
                    }
                    finally
                    {
                        item.SoulstoneValue = orig;
                    }
                    return $"collected a {rune.name} soulstone at {GameState.LocalPlayerEntity?.transform.position:0}";
                };
                Commands["questgrant"] = _ =>
                {
                    // Only the first manager with an active questline is granted.
                    foreach (var mgr in Object.FindObjectsOfType<QuestManager>())
                    {
                        if (mgr?.ActiveQuestline != null)
                        {
                            mgr.ActiveQuestline.GrantRewards();
                            return "granted " + mgr.ActiveQuestline.name;
                        }
                    }
                    return "no questline";
                };
                Commands["quest"] = _ =>
                {
                    var parts = new List<string>();
                    // One header per quest manager, then one line per quest action with extra
                    // fields by action type. A manager without a questline still adds a line.
                    foreach (var qm in Object.FindObjectsOfType<QuestManager>())
                    {
                        var q = qm != null ? qm.ActiveQuestline : null;
                        if (q == null)
                        {
                            parts.Add("manager without questline");
                            continue;
                        }
                        parts.Add($"{q.name} state={q._questlineState} index={q._currentQuestIndex}");
                        foreach (var quest in q.Quests)
                        {
                            foreach (var a in quest.QuestActions)
                            {
                                if (a == null)
                                {
                                    continue;
                                }
                                string extra = "";
                                // Each type match below assigns a new extra string and replaces
                                // anything set before. Only the deliver details append to the
                                // collectable text.
                                var spawn = a.TryCast<SpawnEntitiesOverProgressionQuestAction>();
                                if (spawn != null)
                                {
                                    Entity prefab = null;
                                    try { prefab = ResourcesUtil.Load<Entity>(spawn.EntityPrefabAddress); } catch { }
                                    extra = $" address={spawn.EntityPrefabAddress} perTier={spawn.AdjustEntityAddressPerTier}"
                                        + $" loads={(prefab != null ? prefab.name : "no")}";
                                }
                                var kill = a.TryCast<KillEntityInTimeQuestAction>();
                                if (kill != null)
                                {
                                    extra = " prefab=" + (kill.EntityPrefab != null ? kill.EntityPrefab.name : "-");
                                }
                                var collect = a.TryCast<SpawnCollectablesOverProgressionQuestAction>();
                                if (collect != null)
                                {
                                    var active = collect.ActiveCollectables?.ToArray()
                                        .Where(c => c != null).Select(c => $"{c.name}@{c.transform.position:0}"
                                            + (c.HasBeenCollected ? "*" : ""));
                                    // A null collectables list becomes an empty array, so the join
                                    // shows "active=[]".
                                    active ??= new string[0];
                                    extra = $" prefab={(collect.CollectablePrefab != null ? collect.CollectablePrefab.name : "-")}"
                                        + $" active=[{string.Join(",", active)}]";
                                    var deliver = a.TryCast<CollectAndDeliverCollectablesOverProgressionQuestAction>();
                                    if (deliver != null)
                                    {
                                        extra += $" delivered={deliver.QuantityDelivered}/{deliver.QuantityToDeliverForCompletion}"
                                            + $" carried={deliver.CurrentCarriedItemsQuantity}"
                                            + $" receiver={(deliver.Receiver != null ? deliver.Receiver.name + "@" + deliver.Receiver.transform.position.ToString("0") : "-")}"
                                            + $" receiverPrefab={(deliver.ReceiverEntity != null ? deliver.ReceiverEntity.name : "-")}"
                                            + $" maxCarry={deliver.MaxObjectsPlayerCanCarry} slow={deliver.PlayerSpeedDecreasePercentageModifier}/{deliver.PlayerMaxPercentageSpeedDecrease}"
                                            + $" playerChar={(deliver.PlayerCharacter != null ? deliver.PlayerCharacter.name : "-")}"
                                            + $" ownSpeed={GameState.LocalPlayerEntity?._character?.GetMaxSpeed() ?? -1:0.00}"
                                            + $" egg={((collect.CollectablePrefab?.TryCast<CollectableSecretObject>()) is var sec && sec != null ? $"time={sec.TimeToCollect} cd={sec.InitialCooldown}" : "-")}";
                                    }
                                }
                                var runes = a.TryCast<ActivateBossRunesQuestAction>();
                                if (runes?.Runes != null)
                                {
                                    extra = $" range={runes.RuneRange} runes=["
                                        + string.Join(",", runes.Runes.Select(r => r == null ? "-"
                                            : r.name + "@" + r.transform.position.ToString("0")
                                            + (r.Activated ? "*" : "") + $" root={r.transform.root.name}")) + "]";
                                }
                                parts.Add($"  {a.GetIl2CppType().Name} {a.State}{extra}");
                            }
                        }
                    }
                    return string.Join(" | ", parts);
                };
                Commands["objs"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: objs NAME_PART";
                    }
                    var counts = new Dictionary<string, int>();
                    // Counts active objects whose name contains the fragment, grouped by name and
                    // parent name. Any second argument raises the cap from 20 to 1000 groups.
                    foreach (var t in Object.FindObjectsOfType<Transform>())
                    {
                        if (t == null || !t.gameObject.activeInHierarchy
                            || t.name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        var key = t.name + (t.parent != null ? "<" + t.parent.name : "");
                        counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
                    }
                    return counts.Count + ": " + string.Join(" | ", counts.OrderBy(kv => kv.Key)
                        .Take(args.Length > 1 ? 1000 : 20).Select(kv => $"{kv.Key} x{kv.Value}"));
                };
                Commands["fog"] = _ =>
                {
                    var sb = new System.Text.StringBuilder();
                    // Reports the render settings fog, the main camera, and each VolumetricFog
                    // profile with its distance and fade values.
                    sb.Append($"rs fog={RenderSettings.fog} mode={RenderSettings.fogMode}"
                        + $" start={RenderSettings.fogStartDistance:0.0} end={RenderSettings.fogEndDistance:0.0}"
                        + $" density={RenderSettings.fogDensity:0.0000} color={RenderSettings.fogColor}");
                    var cam = Camera.main;
                    if (cam != null)
                    {
                        sb.Append($" | cam {cam.name} pos={cam.transform.position:0.0} far={cam.farClipPlane:0}");
                    }
                    foreach (var vf in Object.FindObjectsOfType<VolumetricFogAndMist2.VolumetricFog>())
                    {
                        var p = vf != null ? vf.profile : null;
                        if (p == null)
                        {
                            continue;
                        }
                        sb.Append($" | vfog {vf.name} density={p.density:0.00} distance={p.distance:0.0}"
                            + $" fallOff={p.distanceFallOff:0.00} max={p.maxDistance:0} maxFallOff={p.maxDistanceFallOff:0.00}"
                            + $" distant={p.distantFogStartDistance:0} instanced={vf.profileIsInstanced}"
                            + $" fade={vf.enableFade}/{vf.fadeDistance:0}");
                    }
                    // Scans every component for a type name containing "fog" or "Volume", or an
                    // object name containing "fog", ignoring case.
                    foreach (var comp in Object.FindObjectsOfType<Component>())
                    {
                        if (comp == null)
                        {
                            continue;
                        }
                        var t = comp.GetIl2CppType().FullName;
                        if (t.IndexOf("fog", StringComparison.OrdinalIgnoreCase) < 0
                            && comp.gameObject.name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) < 0
                            && t.IndexOf("Volume", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        sb.Append($" | {comp.gameObject.name}:{t} on={comp.gameObject.activeInHierarchy} pos={comp.transform.position:0} scale={comp.transform.lossyScale:0.0}");
                    }
                    return sb.ToString();
                };
                // Lists each character model holder's transform, placeholder, spawned model and
                // the main camera position.
                Commands["holders"] = _ => string.Join(" | ", Object.FindObjectsOfType<CharacterModelHolder>()
                    .Where(h => h != null).Select(h => $"{h.gameObject.name} on={h.isActiveAndEnabled}"
                        + $" pos={h.transform.position:0.00} rot={h.transform.eulerAngles:0}"
                        + $" place={(h.ModelPlaceholder != null ? h.ModelPlaceholder.position.ToString("0.00") + "/" + h.ModelPlaceholder.lossyScale.ToString("0.00") : "-")} "
                        + $"spawned={(h.SpawnedCharacter != null ? h.SpawnedCharacter.name + "@" + h.SpawnedCharacter.transform.position.ToString("0.00") : "-")}"
                        + $" cam={(Camera.main != null ? Camera.main.transform.position.ToString("0.0") : "-")}"));
                // Indexes follow ClickableTexts order, top to bottom and then left to right. Line
                // breaks are flattened and at most 80 entries are listed.
                Commands["ui"] = _ => string.Join(" | ", ClickableTexts().Select((t, i) => $"{i}:{t.text.Trim().Replace("\n", " ")}").Take(80));
                Commands["uiclick"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: uiclick TEXT [N]";
                    }
                    // The last word is taken as an index only when there are at least two words
                    // and it parses as an integer. "uiclick Play 2" clicks the third text
                    // containing "Play", while "uiclick 2" searches for the text "2".
                    int n = args.Length > 1 && int.TryParse(args[args.Length - 1], out var v) ? v : 0;
                    string want = string.Join(" ",
                        args.Length > 1 && int.TryParse(args[args.Length - 1], out _)
                            ? args.Take(args.Length - 1) : args);
                    var all = ClickableTexts().Where(t => t.text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    // N counts only among matching texts. If it is beyond the last match, the
                    // reply gives the number of matches.
                    if (n >= all.Count)
                    {
                        return $"no '{want}' #{n} ({all.Count} found)";
                    }
                    var t = ClickTarget(all[n]);
                    // PointerClickHandler works even when there is no input module focused.
                    ExecuteEvents.Execute(t, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
                    return $"clicked '{all[n].text.Trim()}' ({t.name})";
                };
                // Lists distinct names of active Selectables, optionally filtered by a
                // case-insensitive fragment, capped at 120.
                Commands["buttons"] = args => string.Join(" | ",
                    Object.FindObjectsOfType<Selectable>().Where(b => b != null && b.isActiveAndEnabled
                        && (args.Length == 0 || b.name.IndexOf(args[0], StringComparison.OrdinalIgnoreCase) >= 0))
                        .Select(b => b.name).Distinct().Take(120));
                Commands["uiobj"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: uiobj NAME";
                    }
                    // Needs an exact name match and clicks the first active Selectable with that
                    // name.
                    var b = Object.FindObjectsOfType<Selectable>().FirstOrDefault(s => s != null && s.isActiveAndEnabled && s.name == args[0]);
                    if (b == null)
                    {
                        return "no button " + args[0];
                    }
                    ExecuteEvents.Execute(b.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
                    return "clicked " + b.name;
                };
                Commands["uiat"] = args =>
                {
                    if (args.Length < 2 || EventSystem.current == null)
                    {
                        return "usage: uiat X Y";
                    }
                    // Y is measured from the top of the screen and flipped, because UI pointer
                    // positions start at the bottom-left. Both values are parsed with the current
                    // culture.
                    var ped = new PointerEventData(EventSystem.current)
                    {
                        position = new Vector2(float.Parse(args[0]), Screen.height - float.Parse(args[1])),
                    };
                    var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
                    EventSystem.current.RaycastAll(ped, results);
                    var hits = new List<string>();
                    foreach (var r in results)
                    {
                        var go = r.gameObject;
                        if (go == null)
                        {
                            continue;
                        }
                        var path = new List<string>();
                        // Each hit shows up to six names up the hierarchy, its component types and
                        // its parent's component types. At most six hits are listed.
                        for (var t = go.transform; t != null && path.Count < 6; t = t.parent)
                        {
                            path.Add(t.name);
                        }
                        var comps = go.GetComponents<Component>()
                            .Select(c => c.GetIl2CppType().Name);
                        var parent = go.transform.parent != null
                            ? go.transform.parent.GetComponents<Component>()
                                .Select(c => c.GetIl2CppType().Name) : Enumerable.Empty<string>();
                        hits.Add($"{string.Join("<", path)} [{string.Join(",", comps)}] parent[{string.Join(",", parent)}]");
                    }
                    return hits.Count + ": " + string.Join(" | ", hits.Take(6));
                };
                Commands["hover"] = a =>
                {
                    if (a.Length < 2 || EventSystem.current == null)
                    {
                        return "usage: hover X Y [off]";
                    }
                    var ped = new PointerEventData(EventSystem.current)
                    {
                        position = new Vector2(float.Parse(a[0]), Screen.height - float.Parse(a[1])),
                    };
                    var results = new Il2CppSystem.Collections.Generic.List<RaycastResult>();
                    EventSystem.current.RaycastAll(ped, results);
                    if (results.Count == 0)
                    {
                        return "nothing there";
                    }
                    // Uses the first raycast result, which RaycastAll's sorting puts in front.
                    // "off" sends pointer exit instead of enter to the same point.
                    var go = results[0].gameObject;
                    if (a.Length > 2 && a[2] == "off")
                    {
                        ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerExitHandler);
                    }
                    else
                    {
                        ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerEnterHandler);
                    }
                    return "hover " + go.name;
                };
                Commands["lineskills"] = _ =>
                {
                    // Finds non-player entities that have a skill with a
                    // SkillChargingTimeTraitLineArea somewhere below it. The set removes duplicate
                    // entity and skill pairs.
                    var found = new HashSet<string>();
                    foreach (var e in Object.FindObjectsOfType<Entity>())
                    {
                        if (e == null || e.IsPlayer())
                        {
                            continue;
                        }
                        foreach (var s in e.GetComponentsInChildren<Skill>(true))
                        {
                            if (s != null && s.GetComponentInChildren<SkillChargingTimeTraitLineArea>(true) != null)
                            {
                                found.Add(e.gameObject.name + ":" + s.gameObject.name);
                            }
                        }
                    }
                    return found.Count + ": " + string.Join(" | ", found);
                };
                Commands["mmicons"] = _ =>
                {
                    // Reads the minimap list's backing array directly, bounded by both Count and
                    // the array length, because the array can be longer than the list.
                    var items = MinimapManager._items;
                    if (items == null)
                    {
                        return "no items";
                    }
                    var arr = items._elements;
                    int len = Mathf.Min(items.Count, arr != null ? arr.Length : 0);
                    var counts = new Dictionary<string, int>();
                    for (int i = 0; i < len; i++)
                    {
                        var m = arr[i];
                        // Only active items are counted, grouped by icon type and the name of the
                        // transform they follow.
                        if (m == null || m.State != MinimapItemState.Active)
                        {
                            continue;
                        }
                        var key = m.Type.ToString() + ":"
                            + (m.TransformToFollow != null ? m.TransformToFollow.name : "-");
                        counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
                    }
                    return string.Join(" | ", counts.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));
                };
                Commands["spawn"] = args =>
                {
                    if (args.Length == 0)
                    {
                        return "usage: spawn RESOURCE_PATH";
                    }
                    // Spawns 6 units along +X from the first remote ghost found, or from the local
                    // player when there is none, or from the origin.
                    var at = GameState.LocalPlayerEntity != null
                        ? GameState.LocalPlayerEntity.transform.position : Vector3.zero;
                    foreach (var p in CoopSession.Remotes)
                    {
                        if (p.Ghost != null)
                        {
                            at = p.Ghost.transform.position;
                            break;
                        }
                    }
                    var eSpawned = SpecialsDebug.SpawnManual(args[0], at + new Vector3(6, 0, 0), false);
                    return "spawned " + eSpawned.gameObject.name;
                };
                Commands["xpmult"] = _ => Loot.LootSync.MultiplierInfo();
                // Adds experience straight to the local player. The amount is parsed with the
                // invariant culture.
                Commands["pickup"] = args =>
                {
                    var xp = GameState.LocalPlayerEntity?._experience;
                    if (xp == null || args.Length == 0 || !float.TryParse(args[0],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
                    {
                        return "usage: pickup N";
                    }
                    xp.AddExperience(a);
                    return $"lv={xp._level} exp={xp._experience:F1} toAdd={xp._experienceToAdd:F1}";
                };
                Commands["xpmod"] = _ =>
                {
                    var xp = GameState.LocalPlayerEntity?._stats?.Stats;
                    if (xp == null)
                    {
                        return "no stats";
                    }
                    // The lambda parameter named _ holds the arguments. A number is added to
                    // ExperienceModifier rather than replacing it, so repeated calls add up.
                    if (_ is { Length: > 0 } && float.TryParse(_[0],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    {
                        xp.ExperienceModifier += d;
                    }
                    return $"ExperienceModifier={xp.ExperienceModifier:F3}";
                };
                Commands["xp"] = _ =>
                {
                    var xp = GameState.LocalPlayerEntity?._experience;
                    if (xp == null)
                    {
                        return "no xp";
                    }
                    // Optional argument grants that much experience.
                    string describe() => $"lv={xp._level} exp={xp._experience:F1} toAdd={xp._experienceToAdd:F1}"
                        + $" req={xp._requiredExperience:F1} hidden={xp.HiddenExperienceMultiplier:F2}"
                        + $" disc={xp._endlessExperienceDiscount:F2}";
                    // The state is taken before and after, so one reply shows how the added
                    // experience changed level, pending and required values.
                    var before = describe();
                    if (_ is { Length: > 0 } && float.TryParse(_[0],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var amt))
                    {
                        // LootSync.ApplyingSharedXp is set only around this AddExperience call and
                        // cleared in finally, so it cannot stay set if the call throws. "pickup"
                        // adds experience without setting it.
                        Loot.LootSync.ApplyingSharedXp = true;
                        try
                        {
                            xp.AddExperience(amt);
                        }
                        finally
                        {
                            Loot.LootSync.ApplyingSharedXp = false;
                        }
                    }
                    return before + " -> " + describe();
                };
                Commands["pick"] = args =>
                {
                    var panel = GameManagerUtil.GameplayUIManager?.LevelUpPanel;
                    if (panel == null)
                    {
                        return "no level-up panel";
                    }
                    // Picks option 0 unless the first argument parses as another index.
                    Ui.LevelUpOverlay.Pick(panel, args.Length != 0 && int.TryParse(args[0], out var n) ? n : 0);
                    return "picked";
                };
                Commands["god"] = _ =>
                {
                    // God mode is switched on even when there is no health yet, so TickGod applies
                    // it once a local player exists.
                    _god = true;
                    var h = GameState.LocalPlayerEntity?._health;
                    if (h == null)
                    {
                        return "no health (kept on)";
                    }
                    // Also applies 100000 seconds of invulnerability at once, without waiting for
                    // TickGod.
                    h.InvulnerabilityTime = 100000f;
                    return "invulnerable";
                };
                Commands["panel"] = a =>
                {
                    // Any argument other than "off" opens the panel.
                    Ui.CoopUi.TestOpen(a.Length == 0 || a[0] != "off");
                    return "panel toggled";
                };
                Commands["speeds"] = _ => Net.PlayerSync.TestSpeeds();
                Commands["savemerge"] = SaveMerge.Run;
                Commands["slotcheck"] = SaveMerge.Check;
                Commands["treediff"] = SaveMerge.TreeDiff;
                Commands["autocast"] = _ =>
                {
                    var lp = GameState.LocalPlayerEntity;
                    // Reports whether auto-casting can run: combat flag, force-stop, caster
                    // timers, number of targets in the trigger (-1 when unknown), and each skill's
                    // cooldown, setup and charging state.
                    var ac = lp != null ? lp._playerSkillAutoCast : null;
                    if (ac == null)
                    {
                        return "no autocast";
                    }
                    var sc = lp._skillCaster;
                    return $"combat={GameManagerUtil.CombatActive} forceStop={ac.ForceStopAutoCasting} enabled={ac.isActiveAndEnabled} trigger={(ac.TargetAreaTrigger != null ? ac.TargetAreaTrigger.isActiveAndEnabled.ToString() : "-")} "
                        + $"busy={sc?.RemainingBusyTime:0.00} gcd={sc?.RemainingGlobalCooldown:0.00} skills={sc?.Skills?.Count} onCd={sc?.SkillsOnCooldown?.Count} casterOn={sc?.isActiveAndEnabled} "
                        + $"targets={(ac.TargetAreaTrigger != null && ac.TargetAreaTrigger.AffectedEntities != null ? ac.TargetAreaTrigger.AffectedEntities.Count : -1)} "
                        + string.Join(",", (sc?.Skills?.ToArray() ?? new Skill[0]).Where(s => s != null)
                            .Select(s => $"{s.name}:cd={s.RemainingCooldown:0.0}/{s.Cooldown:0.0}:set={s.IsSetUp}:charging={s.IsCharging}"));
                };
                // Spaces in the affix list become commas, so the value stays a single token in the
                // space-separated "state" line.
                StateProviders["affix"] = () => Lobby.RunSync.LastRunAffixes.Replace(' ', ',');
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] bridge '{Plugin.TestArg}' in {_dir}");
            }
            // These helpers run every frame after setup, before the 0.2 second polling throttle.
            TickFight(dt);
            TickAutoPick(dt);
            TickWalk();
            _poll -= dt;
            if (_poll > 0f)
            {
                return;
            }
            _poll = 0.2f;
            var req = Path.Combine(_dir, "request.txt");
            if (!File.Exists(req))
            {
                return;
            }
            string cmd;
            // A failed read leaves the request in place, and it is read again 0.2 seconds later.
            try
            {
                cmd = File.ReadAllText(req).Trim();
            }
            catch (IOException)
            {
                return;
            }
            // The request is deleted before it runs, so a command that throws or changes the scene
            // is not run a second time.
            File.Delete(req);
            string reply;
            try
            {
                // Any exception becomes an "error <message>" reply, and the full exception is
                // logged with the command text.
                reply = Run(cmd);
            }
            catch (Exception e)
            {
                reply = "error " + e.Message;
                Plugin.StaticLog.LogError($"[SoulstoneCoop][test] '{cmd}': {e}");
            }
            // Each reply overwrites the previous reply file.
            File.WriteAllText(Path.Combine(_dir, "reply.txt"), reply);
        }
        catch (Exception e)
        {
            // Errors in setup or file handling are only logged. Tick keeps running on later
            // frames.
            Plugin.StaticLog.LogError($"[SoulstoneCoop][test] {e}");
        }
    }

    /// <summary>Runs one request line: "shot [NAME]", "state", "play", "fight [MODE]", "quit" or
    /// "cmd NAME ARGS..." for the named commands.</summary>
    private static string Run(string line)
    {
        // Words are split on single spaces with empty parts removed, so arguments cannot contain
        // spaces. "uiclick" joins its words back together.
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "empty";
        }
        switch (parts[0])
        {
            case "shot":
            {
                // The image file is named after the optional word. CaptureScreenshot writes at the
                // end of the frame, so the reply can exist before the image does.
                var path = Path.Combine(_dir, (parts.Length > 1 ? parts[1] : "shot") + ".png");
                ScreenCapture.CaptureScreenshot(path);
                return "shot " + path;
            }
            case "state":
                return State();
            case "play":
                return PressPlay();
            case "fight":
                // Sets the mode like "run" but takes no map. Any _fightMap already set is left as
                // it was.
                _fightMode = parts.Length > 1 && parts[1] == "mastery" ? GameModes.Mastery
                    : parts.Length > 1 && parts[1] == "crusade" ? GameModes.Crusade : GameModes.Normal;
                _fightStep = 1;
                _fightTimer = 0f;
                return "fight started";
            case "quit":
                Application.Quit();
                return "quitting";
            case "cmd":
                // The handler gets every word after the command name, possibly none.
                if (parts.Length > 1 && Commands.TryGetValue(parts[1], out var command))
                {
                    return command(parts.Skip(2).ToArray());
                }
                return "unknown cmd; have: " + string.Join(",", Commands.Keys);
            default:
                return "unknown " + parts[0];
        }
    }

    /// <summary>Clicks the splash screen's play button.</summary>
    private static string PressPlay()
    {
        // Clicks only when the splash screen's play button exists and is active, using a pointer
        // click event.
        var splash = Object.FindObjectOfType<SplashScreenPanel>();
        if (splash == null || splash.PlayButton == null || !splash.PlayButton.gameObject.activeInHierarchy)
        {
            return "no play button";
        }
        ExecuteEvents.Execute(splash.PlayButton.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        return "play pressed";
    }

    /// <summary>"god": keeps the test player invulnerable and tops its health up.</summary>
    private static bool _god;
    /// <summary>
    /// Countdown to the next god-mode refresh: 0.3 seconds normally, or 5 seconds after TickGod
    /// threw.
    /// </summary>
    private static float _godTimer;

    /// <summary>
    /// While god mode is on, every 0.3 seconds it renews the local player's invulnerability and
    /// heals to full once health falls below 60 percent of max. With max 200 and current 110, 110
    /// &lt; 120, so 90 is added. Without stats, max falls back to current health and no healing
    /// happens.
    /// </summary>
    private static void TickGod(float dt)
    {
        if (!_god)
        {
            return;
        }
        _godTimer -= dt;
        if (_godTimer > 0)
        {
            return;
        }
        _godTimer = 0.3f;
        var p = GameState.LocalPlayerEntity;
        var h = p?._health;
        if (p == null || h == null || h.HasBeenKilled)
        {
            return;
        }
        h.InvulnerabilityTime = 100000f;
        float max = p._stats != null ? p._stats.GetMaxHealth() : h.CurrentHealth;
        if (h.CurrentHealth < max * 0.6f)
        {
            UnitUtil.ChangeEntityHealth(p, p, max - h.CurrentHealth, false, out _, out _, out _);
        }
    }

    /// <summary>
    /// Scripted Fight sequence state: 0 idle, 1 press Fight on the fight screen, 2 set up and start
    /// on the map selection screen.
    /// </summary>
    private static int _fightStep;
    /// <summary>
    /// Mode the map screen is switched to before Fight is pressed.
    /// </summary>
    private static GameModes _fightMode = GameModes.Normal;
    /// <summary>
    /// Map name fragment to select in Normal mode, or null to keep the profile's map. It is cleared
    /// once handled.
    /// </summary>
    private static string _fightMap;
    /// <summary>
    /// Counts map select presses for the current request. After three presses the sequence gives up
    /// on the map.
    /// </summary>
    private static int _fightMapTries;
    /// <summary>
    /// Delay before the next Fight step. It gives each menu press time to open the next screen.
    /// </summary>
    private static float _fightTimer;

    /// <summary>
    /// Set by "autopick". TickAutoPick only acts while it is true.
    /// </summary>
    private static bool _autoPick;
    /// <summary>
    /// Countdown between auto-pick checks, 0.25 seconds apart.
    /// </summary>
    private static float _autoPickTimer;

    /// <summary>
    /// World velocity on the ground plane, in units per second, set by "walk".
    /// </summary>
    private static Vector3 _walkVel;
    /// <summary>
    /// Unscaled time when forced walking stops. Zero means no walk has been requested.
    /// </summary>
    private static float _walkUntil;

    /// <summary>"walk VX VZ SECONDS": slides the local player along a world direction.</summary>
    private static string Walk(string[] args)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (args.Length < 3)
        {
            return "usage: walk VX VZ SECONDS";
        }
        // Velocity and duration are parsed with the invariant culture. A bad number throws and
        // gives an "error" reply.
        _walkVel = new Vector3(float.Parse(args[0], inv), 0f, float.Parse(args[1], inv));
        // The deadline uses unscaled time, but TickWalk moves by scaled delta time. While the time
        // scale is zero, the deadline passes without any movement.
        _walkUntil = UnityEngine.Time.unscaledTime + float.Parse(args[2], inv);
        var lp = GameState.LocalPlayerEntity;
        var ownMax = lp != null ? lp._character : null;
        return $"walking at {_walkVel.magnitude:0.0} u/s (own max speed {(ownMax != null ? ownMax.GetMaxSpeed() : -1):0.0})";
    }

    /// <summary>
    /// Moves the local player by velocity times frame time each frame until the deadline. The
    /// transform and the rigidbody are both set, so the body's position matches the transform.
    /// </summary>
    private static void TickWalk()
    {
        if (UnityEngine.Time.unscaledTime >= _walkUntil)
        {
            return;
        }
        var lp = GameState.LocalPlayerEntity;
        if (lp == null)
        {
            return;
        }
        var target = lp.transform.position + _walkVel * UnityEngine.Time.deltaTime;
        lp.transform.position = target;
        var rb = lp.GetComponent<UnityEngine.Rigidbody>();
        if (rb != null)
        {
            rb.position = target;
        }
    }

    /// <summary>"tp X Z": moves the local player (in a run only).</summary>
    private static string Teleport(string[] args)
    {
        var p = GameState.LocalPlayerEntity;
        if (p == null || args.Length < 2)
        {
            return "usage: tp X Z (in a run)";
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // X and Z come from the arguments, and the player's current height is kept.
        var pos = new Vector3(float.Parse(args[0], inv), p.transform.position.y, float.Parse(args[1], inv));
        p.transform.position = pos;
        var rb = p.GetComponent<UnityEngine.Rigidbody>();
        if (rb != null)
        {
            rb.position = pos;
        }
        return "at " + p.transform.position.ToString("0.0");
    }

    /// <summary>The text itself or its nearest parent that is a Selectable or takes a pointer click.</summary>
    private static GameObject ClickTarget(TMP_Text t)
    {
        // Climbs from the text itself up through its parents. It returns null when nothing takes a
        // click, and ClickableTexts uses that to exclude the text.
        for (var g = t.transform; g != null; g = g.parent)
        {
            if (g.GetComponent<Selectable>() != null
                || ExecuteEvents.CanHandleEvent<IPointerClickHandler>(g.gameObject))
            {
                return g.gameObject;
            }
        }
        return null;
    }

    /// <summary>Every visible, non-empty text that can be clicked, top to bottom, then left to right.</summary>
    private static List<TMP_Text> ClickableTexts()
    {
        // Sorting by descending world Y and then X puts texts in reading order, top row first.
        return Object.FindObjectsOfType<TMP_Text>()
            .Where(t => t != null && t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && ClickTarget(t) != null)
            .OrderBy(t => -t.transform.position.y)
            .ThenBy(t => t.transform.position.x)
            .ToList();
    }

    /// <summary>
    /// Every 0.25 seconds, if a game manager exists and the level-up panel is active, picks option
    /// 0.
    /// </summary>
    private static void TickAutoPick(float dt)
    {
        if (!_autoPick)
        {
            return;
        }
        _autoPickTimer -= dt;
        if (_autoPickTimer > 0)
        {
            return;
        }
        _autoPickTimer = 0.25f;
        var panel = GameManagerUtil.HasGameManager ? GameManagerUtil.GameplayUIManager?.LevelUpPanel : null;
        if (panel != null && panel.gameObject.activeInHierarchy)
        {
            Ui.LevelUpOverlay.Pick(panel, 0);
        }
    }

    /// <summary>
    /// Moves one menu step per timer expiry. Step 1 presses Fight and waits 2.5 seconds. Step 2
    /// first matches the mode (rechecked every 2 seconds), then the optional Normal map (1.5
    /// seconds per press), then presses the crusade or map screen's Fight and returns to idle. A
    /// missing panel logs a warning and stops the sequence.
    /// </summary>
    private static void TickFight(float dt)
    {
        if (_fightStep == 0)
        {
            return;
        }
        _fightTimer -= dt;
        if (_fightTimer > 0)
        {
            return;
        }
        if (_fightStep == 1)
        {
            var p = Object.FindObjectOfType<FightScreenPanel>();
            if (p == null)
            {
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][test] fight: no FightScreenPanel");
                _fightStep = 0;
                return;
            }
            p.OnFightPressed();
            _fightStep = 2;
            _fightTimer = 2.5f;
        }
        else if (_fightStep == 2)
        {
            var map = Object.FindObjectOfType<MapSelectionScreenPanel>();
            if (map == null)
            {
                Plugin.StaticLog.LogWarning("[SoulstoneCoop][test] fight: no MapSelectionScreenPanel");
                _fightStep = 0;
                return;
            }
            // A mode change ends the tick, and the whole step 2 check runs again after 2 seconds
            // until the screen reports the wanted mode.
            if (map.CurrentSelectedGameMode != _fightMode)
            {
                map.SelectGameMode(_fightMode);
                _fightTimer = 2.0f;
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] fight: mode -> {_fightMode}");
                return;
            }
            // Normal follows the character's own selection, so a requested map is selected explicitly
            // ("run normal MAP").
            if (_fightMap != null && _fightMode == GameModes.Normal)
            {
                var module = map.SurvivorsScreenPanel?.LevelSelectionModule;
                var entry = module?.MapItems?.ToArray()
                    .FirstOrDefault(m => m != null && m.MapId.IndexOf(_fightMap, StringComparison.OrdinalIgnoreCase) >= 0);
                // Short-circuiting means the try count only goes up when a different map is still
                // selected. Presses happen at counts 1, 2 and 3. At count 4 the sequence warns and
                // carries on with whatever map is selected. An already selected map clears
                // _fightMap without a warning.
                if (entry == null || module.SelectedMapItem == entry || ++_fightMapTries > 3)
                {
                    if (entry == null || module.SelectedMapItem != entry)
                    {
                        Plugin.StaticLog.LogWarning($"[SoulstoneCoop][test] fight: map '{_fightMap}' not selected, staying on {module?.SelectedMapItem?.MapId}");
                    }
                    _fightMap = null;
                    _fightMapTries = 0;
                }
                else
                {
                    entry.OnSelectPressed();
                    _fightTimer = 1.5f;
                    Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] fight: map -> {entry.MapId}");
                    return;
                }
            }
            // Crusade ends the sequence after its own Fight press, whether or not the press
            // succeeded.
            if (_fightMode == GameModes.Crusade)
            {
                // Crusade starts from its own panel's Fight press.
                var crusade = Object.FindObjectOfType<MapSelectionCrusadeScreenPanel>();
                bool ok = crusade != null && crusade.OnFightPressed();
                Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] fight: crusade Fight pressed: {(crusade == null ? "no panel" : ok.ToString())} (available {crusade?.GetIsAvailableAndUpdateAchievementLabel()}).");
                _fightStep = 0;
                return;
            }
            // Every other mode starts from the map selection screen's Fight button, and then the
            // sequence ends.
            map.OnFightPressed();
            Plugin.StaticLog.LogInfo($"[SoulstoneCoop][test] fight: map screen Fight pressed (mode {map.CurrentSelectedGameMode}).");
            _fightStep = 0;
        }
    }

    /// <summary>Test commands by name, run through "cmd NAME ARGS...".</summary>
    internal static readonly Dictionary<string, Func<string[], string>> Commands = new();

    /// <summary>
    /// Per-skill baselines used by "dmgstats", keyed "e" plus skill id for effective damage and "t"
    /// plus skill id for total damage. "dmgstats reset" clears them.
    /// </summary>
    private static readonly Dictionary<string, double> _dmgBase = new();

    /// <summary>Named extra values appended to the "state" reply.</summary>
    internal static readonly Dictionary<string, Func<string>> StateProviders = new();

    /// <summary>"state": one line with scene, network role, session, local player and remotes.</summary>
    private static string State()
    {
        var sb = new StringBuilder();
        // Builds space-separated key=value pairs, so a test driver can split the reply into
        // fields.
        sb.Append("scene=").Append(SceneManager.GetActiveScene().name);
        sb.Append(" role=").Append(Net.NetworkManager.Role).Append(" status=").Append(Net.NetworkManager.Status);
        sb.Append(" players=").Append(Net.Players.Count).Append(" place=").Append(CoopSession.LocalPlace);
        sb.Append(" timeScale=").Append(UnityEngine.Time.timeScale.ToString("0.00"));
        var p = GameState.LocalPlayerEntity;
        if (p != null)
        {
            sb.Append(" pos=").Append(p.transform.position.ToString("0.0"));
            // A failing health read drops only the hp field, and the rest of the state line is
            // kept.
            try
            {
                var h = p.GetComponent<HealthComponent>();
                if (h != null)
                {
                    sb.Append($" hp={h.CurrentHealth:0}");
                }
            }
            catch
            {
            }
        }
        foreach (var r in CoopSession.Remotes)
        {
            sb.Append($" remote{r.Slot}={r.Name}/{r.Place}/ghost={(r.Ghost != null ? r.Ghost.transform.position.ToString("0.0") : "-")}");
        }
        // A provider that throws shows as "key=err:<message>", so one bad provider does not spoil
        // the reply.
        foreach (var kv in StateProviders)
        {
            try
            {
                sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value());
            }
            catch (Exception e)
            {
                sb.Append(' ').Append(kv.Key).Append("=err:").Append(e.Message);
            }
        }
        return sb.ToString();
    }

    /// <summary>"char [ID]": shows or sets the profile's selected character and rebuilds the hub model.</summary>
    private static string SelectCharacter(string[] args)
    {
        var profile = Global.PlayerProfile;
        if (profile?.SelectedCharacter == null)
        {
            return "no profile";
        }
        if (args.Length == 0)
        {
            return profile.SelectedCharacter.CharacterIdAsEnum.ToString();
        }
        // The id is parsed ignoring case. The enum and its string id are both written, so the two
        // stay in step.
        var id = (CharactersType)Enum.Parse(typeof(CharactersType), args[0], true);
        profile.SelectedCharacter.CharacterIdAsEnum = id;
        profile.SelectedCharacter.CharacterId = CharactersTypeNames.GetStringId(id);
        string result = "no hub model";
        // Only the first active model holder is rebuilt, using the character definition from the
        // collection.
        var holder = Object.FindObjectsOfType<CharacterModelHolder>().FirstOrDefault(h => h != null && h.isActiveAndEnabled);
        var def = Global.CharacterCollection?.GetCharacterDefinitionById(id);
        if (holder != null && def != null)
        {
            WeaponDefinition weapon = null;
            var weapons = Global.WeaponCollection;
            string weaponId = profile.SelectedWeaponPerCharacter?.GetWeaponIdByCharacterId(id) ?? "";
            if (weapons != null)
            {
                CharactersType owner = default;
                // Falls back to the character's default weapon when no weapon id is stored, the
                // lookup fails, or it returns null.
                if (weaponId.Length == 0 || !weapons.TryGetWeaponDefinitionById(weaponId, ref weapon, ref owner) || weapon == null)
                {
                    weapon = weapons.GetDefaultWeaponDefinitionByCharacterId(id);
                }
            }
            var skins = profile.SelectedSkinPerCharacter;
            // Skin ids default to empty strings when the profile has no skin selections.
            holder.SpawnCharacterAndWeapon(def, weapon, false, false, false,
                skins?.GetCharacterSkinIdByCharacterId(id) ?? "", skins?.GetWeaponSkinIdByCharacterId(id) ?? "", false);
            result = "hub model rebuilt";
        }
        return $"character {id} ({result})";
    }

    /// <summary>
    /// Produces a multi-line summary of a run: combat flag, players, enemy counts by kind, living
    /// bosses with health percent, local level, player names and active skill areas. Outside a run
    /// it returns only the scene line.
    /// </summary>
    private static string Snapshot(string[] args)
    {
        var list = new List<string>();
        var inv = CultureInfo.InvariantCulture;
        list.Add("scene " + SceneManager.GetActiveScene().name);
        if (!GameManagerUtil.HasGameManager)
        {
            return string.Join("\n", list);
        }
        list.Add("combat " + GameManagerUtil.CombatActive);
        // Enemies counted by kind, not one line each.
        var kinds = new Dictionary<string, int>();
        int players = 0;
        foreach (var e in Object.FindObjectsOfType<Entity>())
        {
            // Dead and inactive entities are ignored. Players are counted separately, before the
            // team check.
            if (e == null || e._health == null || e._health.HasBeenKilled
                || !e.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (e.IsPlayer())
            {
                players++;
                continue;
            }
            if (e._team == null
                || (e._team.Team & (Team.Enemy | Team.Boss)) == 0)
            {
                continue;
            }
            // The clone suffix is removed, so every instance of one prefab is counted under the
            // same name.
            var kind = e.gameObject.name.Replace("(Clone)", "").Trim();
            kinds[kind] = kinds.TryGetValue(kind, out var c) ? c + 1 : 1;
        }
        list.Add("players " + players);
        list.Add("enemies " + kinds.Values.Sum());
        foreach (var kv in kinds)
        {
            list.Add($"enemy {kv.Key} x{kv.Value}");
        }
        // Living bosses with their health in percent.
        var list2 = GameManagerUtil.BossEntities;
        if (list2 != null)
        {
            foreach (var b in list2)
            {
                if (b != null && b._health != null && !b._health.HasBeenKilled)
                {
                    // Health is shown as a percent of max, with max held at least 1. A boss at
                    // 2500 of 10000 prints "25%". Without stats, max is 1, so the figure is
                    // current health times 100.
                    list.Add($"boss {b.gameObject.name.Replace("(Clone)", "").Trim()} hp {(b._health.CurrentHealth / Mathf.Max(1f, b._stats != null ? b._stats.GetMaxHealth() : 1f) * 100f).ToString("0", inv)}%");
                }
            }
        }
        var xp = GameState.LocalPlayerEntity?._experience;
        if (xp != null)
        {
            list.Add("level " + xp._level);
        }
        // The local player is listed by its name argument. Remotes without a ghost are flagged.
        list.Add("player " + (Plugin.NameArg ?? "-"));
        foreach (var p in CoopSession.Remotes)
        {
            list.Add("player " + p.Name + (p.Ghost != null ? "" : " (no ghost)"));
        }
        // Persistent skill areas (fire fields, curse puddles).
        var areas = new Dictionary<string, int>();
        foreach (var a in Object.FindObjectsOfType<SkillAreaEffect>())
        {
            if (a != null && a.isActiveAndEnabled)
            {
                var n = a.gameObject.name.Replace("(Clone)", "").Trim();
                areas[n] = areas.TryGetValue(n, out var c) ? c + 1 : 1;
            }
        }
        foreach (var kv in areas)
        {
            list.Add($"area {kv.Key} x{kv.Value}");
        }
        // Sorted so consecutive snapshots compare line by line.
        list.Sort(StringComparer.Ordinal);
        return string.Join("\n", list);
    }

    /// <summary>"hurt [N]": takes N health (30 by default) from the local player, never below 1.</summary>
    private static string Hurt(string[] args)
    {
        var p = GameState.LocalPlayerEntity;
        var h = p != null ? p.GetComponent<HealthComponent>() : null;
        if (h == null)
        {
            return "no local health";
        }
        // The amount is parsed with the current culture. With 20 health, hurting by 30 gives
        // max(1, -10), so health stays at 1.
        float amount = args.Length != 0 && float.TryParse(args[0], out var d) ? d : 30f;
        h.CurrentHealth = Mathf.Max(1f, h.CurrentHealth - amount);
        return $"hp={h.CurrentHealth:0}";
    }

    /// <summary>"animparams": the animator parameters of each remote player's model.</summary>
    private static string AnimParams(string[] args)
    {
        var list = new List<string>();
        foreach (var r in CoopSession.Remotes)
        {
            var animator = r.ModelAnimator;
            if (animator == null)
            {
                list.Add($"slot{r.Slot}:no animator");
                continue;
            }
            var parameters = new List<string>();
            // Lists every animator parameter's name and type per remote. A missing animator is
            // reported for that slot.
            for (int i = 0; i < animator.parameterCount; i++)
            {
                var parameter = animator.GetParameter(i);
                parameters.Add($"{parameter.name}:{parameter.type}");
            }
            list.Add($"slot{r.Slot}:{animator.name}:[{string.Join(",", parameters)}]");
        }
        return string.Join(" ", list);
    }

    /// <summary>"skills": the local player's skills with type and whether they are active.</summary>
    private static string ListSkills(string[] args)
    {
        var p = GameState.LocalPlayerEntity;
        if (p == null)
        {
            return "no local player";
        }
        var list = new List<string>();
        foreach (var s in p.GetComponentsInChildren<Skill>(true))
        {
            if (s != null)
            {
                // Includes inactive skills, shown as "off".
                list.Add($"{s.gameObject.name}:{s.GetIl2CppType().Name}:{s.SkillType}:{(s.isActiveAndEnabled ? "on" : "off")}");
            }
        }
        return string.Join(" | ", list);
    }

    /// <summary>"godcast [list|INDEX]": lists the GameManager god entity's skills or casts one of them
    /// next to the local player.</summary>
    private static string GodCast(string[] args)
    {
        // Needs a game manager with a god entity that has a skill caster, and a local player.
        var god = GameManagerUtil.HasGameManager ? GameManagerUtil.GameData?.GodEntity : null;
        var p = GameState.LocalPlayerEntity;
        if (god == null || p == null || god._skillCaster == null)
        {
            return "no god entity";
        }
        var skills = god.GetComponentsInChildren<Skill>(true).Where(x => x != null).ToList();
        if (args.Length != 0 && args[0] == "list")
        {
            return string.Join(",", skills.Select(x => x.gameObject.name + ":" + x.SkillType));
        }
        // The index defaults to 0. An index at or past the end is refused with the skill count.
        int idx = args.Length != 0 && int.TryParse(args[0], out var n) ? n : 0;
        if (idx >= skills.Count)
        {
            return $"only {skills.Count} skills";
        }
        var skill = skills[idx];
        var param = new SkillActivationParameters();
        // The same point, 3 units along +X from the player, is written at two raw positions in the
        // parameters through ActivationParamsRaw, and the cast uses IgnoreAll.
        Skills.ActivationParamsRaw.SetVector(param, 16, p.transform.position + new Vector3(3, 0, 0));
        Skills.ActivationParamsRaw.SetVector(param, 32, p.transform.position + new Vector3(3, 0, 0));
        bool ok = god._skillCaster.CastSkill(skill, param, SkillActivationOptions.IgnoreAll);
        return $"god cast '{skill.gameObject.name}' ok={ok}";
    }

    /// <summary>"bosses": the roster the game tracks for its boss bar and death condition.</summary>
    private static string Bosses(string[] args)
    {
        var list = GameManagerUtil.BossEntities;
        if (list == null)
        {
            return "no boss list";
        }
        var parts = new List<string>();
        Entity first = null;
        foreach (var e in list)
        {
            if (e == null)
            {
                continue;
            }
            // Only the first non-null boss is remembered, and it is the only one "kill" affects.
            first ??= e;
            parts.Add($"{e.gameObject.name}@{e.transform.position:0}");
        }
        if (args.Length != 0 && args[0] == "kill" && first != null && first._health != null)
        {
            first._health.InvulnerabilityTime = 0f;
            // Invulnerability is cleared, and damage of current health plus 1e9 is dealt from the
            // local player.
            UnitUtil.ChangeEntityHealth(GameState.LocalPlayerEntity, first,
                -( first._health.CurrentHealth + 1e9f), true, out _, out _, out _);
            return "killed " + first.gameObject.name;
        }
        return $"{parts.Count}: " + string.Join(", ", parts);
    }

    /// <summary>"bossvis": each boss's renderers, materials, children and health.</summary>
    private static string BossVis(string[] args)
    {
        var list = GameManagerUtil.BossEntities;
        if (list == null)
        {
            return "no boss list";
        }
        var parts = new List<string>();
        foreach (var e in list)
        {
            if (e == null)
            {
                continue;
            }
            var rs = e.GetComponentsInChildren<Renderer>(true);
            // Counts enabled renderers on active objects out of all renderers, including inactive
            // ones. Up to four distinct material names are shown.
            int visible = rs.Count(r => r != null && r.enabled && r.gameObject.activeInHierarchy);
            var mats = rs.Where(r => r != null && r.enabled && r.gameObject.activeInHierarchy)
                .SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name)
                .Distinct().Take(4);
            var kids = new List<string>();
            for (int i = 0; i < e.transform.childCount; i++)
            {
                var c = e.transform.GetChild(i);
                // Inactive children get a leading "-". At most eight are shown.
                kids.Add((c.gameObject.activeSelf ? "" : "-") + c.name);
            }
            parts.Add($"{e.gameObject.name}: renderers {visible}/{rs.Length} mats=[{string.Join(",", mats)}]"
                + $" children=[{string.Join(",", kids.Take(8))}]"
                + $" hp={e._health?.CurrentHealth:0} invuln={e._health?.InvulnerabilityTime:0.0}");
        }
        return string.Join(" || ", parts);
    }

    /// <summary>"tasks [list|spawn NAME|new]": the map task prefabs, a spawned task, a new task request,
    /// or the spawner and live tasks.</summary>
    private static string Tasks(string[] args)
    {
        GameManagerMapTaskSpawnerComponent spawner = Object.FindObjectOfType<GameManagerMapTaskSpawnerComponent>();
        if (args.Length != 0 && args[0] == "list")
        {
            // Lists every task prefab under the MapTasks/Tasks resources folder with its type.
            var loaded = Resources.LoadAll<MapTask>("MapTasks/Tasks");
            return string.Join(",", loaded.Where(x => x != null).Select(x => x.gameObject.name + ":" + x.GetIl2CppType().Name));
        }
        // Spawn one task prefab next to the local player and start it.
        if (args.Length > 1 && args[0] == "spawn")
        {
            var prefab = Resources.Load<MapTask>("MapTasks/Tasks/" + args[1]);
            var p = GameState.LocalPlayerEntity;
            if (prefab == null || p == null)
            {
                return "no prefab / player";
            }
            // The copy is set up first and then started 20 units along -X from the player.
            var t = Object.Instantiate(prefab.gameObject).GetComponent<MapTask>();
            t.Setup();
            t.StartTaskAtPosition(p.transform.position + new Vector3(-20, 0, 0), Quaternion.identity);
            return $"spawned {t.gameObject.name} stage={t.Stage}";
        }
        // "new": ask the live spawner for the next task.
        if (args.Length != 0 && args[0] == "new")
        {
            if (spawner == null)
            {
                return "no task spawner";
            }
            spawner.GetNewTask();
            return "asked for a task";
        }
        // The first entry describes the spawner, followed by one entry per live task with its
        // trigger and metadata.
        var sb = new List<string> { "spawner=" + (spawner != null ? $"active={spawner._isActive} pending={spawner._pendingTasks} simultaneous={spawner.SimultaneousTasks}" : "none") };
        foreach (var t in Object.FindObjectsOfType<MapTask>())
        {
            if (t == null)
            {
                continue;
            }
            var trig = t._taskTriggerObjectInstance;
            string text = "";
            // The icon text is read inside a try block and stays empty if the lookup throws.
            try
            {
                var reference = t.WorldSpaceMapTaskIcon;
                var tmp = reference != null ? reference.GetComponentInChildren<TMPro.TextMeshProUGUI>(true) : null;
                text = tmp != null ? tmp.text : "";
            }
            catch
            {
            }
            sb.Add($"{t.gameObject.name}({t.GetIl2CppType().Name}) stage={t.Stage} at={t.transform.position:0}"
                + $" trig={(trig != null ? $"{trig.gameObject.name}@{trig.transform.position:0}:{trig.OneTimeTrigger?.State}" : "-")}"
                + $" addr={t.TaskMetadata.TaskAddress} diff={t.TaskMetadata.Difficulty} text='{text}'");
        }
        return string.Join(" | ", sb);
    }

    /// <summary>"inv": the local player's in-run currencies and items.</summary>
    private static string Inventory(string[] args)
    {
        var inv = GameState.LocalPlayerEntity?._inventory;
        var d = inv != null ? inv.InventoryData : null;
        if (d == null)
        {
            return "no inventory";
        }
        var items = new List<string>();
        if (d.Items != null)
        {
            // Null items are skipped. Each item is shown as id=quantity.
            foreach (var it in d.Items)
            {
                if (it != null)
                {
                    items.Add($"{it.ItemId}={it.Quantity:0}");
                }
            }
        }
        return $"minor={d.MinorSoulstones:0} corrupted={d.CorruptedSoulstones} vile={d.VileSoulstones}"
               + $" wicked={d.WickedSoulstones} hateful={d.HatefulSoulstones} rogue={d.RogueSoulstones}"
               + $" prestige={d.Prestige:0} items=[{string.Join(",", items)}]";
    }

    /// <summary>"mastery [next|finale|hp F]": advances a mastery cycle, starts the finale, sets the main
    /// boss's health, or shows the mastery state.</summary>
    private static string Mastery(string[] args)
    {
        var mgm = UnityEngine.Object.FindObjectOfType<MasteryGameManager>();
        if (mgm == null)
        {
            return "no MasteryGameManager";
        }
        if (args.Length != 0 && args[0] == "next")
        {
            mgm.AdvanceCycle();
            return $"advanced to cycle {mgm.CurrentMasteryCycle}";
        }
        if (args.Length != 0 && args[0] == "finale")
        {
            mgm.ActivateSpecialBossRoutine();
            return "finale started";
        }
        // Sets the main boss to the given fraction of its max health.
        if (args.Length > 1 && args[0] == "hp" && mgm._mainBossEntity != null)
        {
            var boss = mgm._mainBossEntity;
            var h = boss._health;
            // The argument is a fraction of max health. With max 10000, fraction 0.25 and current
            // 8000, the target is 2500, so -5500 is applied. A target above current health gives a
            // positive change instead.
            float target = float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) * boss._stats.GetMaxHealth();
            h.InvulnerabilityTime = 0f;
            UnitUtil.ChangeEntityHealth(GameState.LocalPlayerEntity, boss,
                -(h.CurrentHealth - target), true, out _, out _, out _);
            return $"boss health {h.CurrentHealth:0}/{boss._stats.GetMaxHealth():0}";
        }
        // Without a known subcommand, the command reports cycle, spawn flags, lords killed, main
        // boss, endless values, objectives, pillars, boss spawners and boss AI states.
        var b = new List<string>
        {
            $"special={mgm.BossSpawnDetails?.SpecialBossInfo?.Entity?.gameObject.name ?? "-"}"
            + $" tracker={mgm._mainBossTrackerComponentReference != null}"
            + $" cycle={mgm.CurrentMasteryCycle}/{mgm.TotalCyclesAmount} setUp={mgm.IsSetUp}"
            + $" spawnTriggered={mgm._bossSpawnTriggered} spawnFinished={mgm._bossSpawnFinished}"
            + $" lords={mgm._lordsKilled} mainBoss={(mgm._mainBossEntity != null ? mgm._mainBossEntity.gameObject.name : "-")}"
            + $" mainId={mgm._mainBossId} endless={GameManagerUtil.CurrentEndlessLevel} dataEndless={GameManagerUtil.InitialEndlessData?.GetEndlessLevel() ?? -1}"
            + $" dataType={GameManagerUtil.InitialEndlessData?.EndlessType.ToString() ?? "-"}"
            + $" label={Object.FindObjectOfType<TimeAlivePanelReferences>()?.EndlessLabel?.text ?? "-"}"
        };
        var pillars = mgm.DisruptThePillarsObjective;
        if (pillars != null)
        {
            b.Add($"pillarsObj={pillars.GetCurrentProgressPercent():0.00} done={pillars.IsComplete()}");
        }
        var obj = mgm.MainObjective;
        if (obj != null)
        {
            b.Add($"main={obj.Current}/{obj.Total}");
        }
        var pl = UnityEngine.Object.FindObjectsOfType<MasteryPillar>();
        b.Add("pillars=" + string.Join(",", pl.Where(x => x != null).Select(x => $"{x.gameObject.name}:{(x.Destroyed ? "X" : "ok")}@{x.transform.position:0}")));
        foreach (var s in UnityEngine.Object.FindObjectsOfType<MasteryBossSpawner>())
        {
            if (s != null)
            {
                b.Add($"spawner@{s.transform.position:0} active={s.gameObject.activeInHierarchy} triggered={s._triggered} timer={s._currentTimer:0.0}/{s.TimeToEnter:0.0}");
            }
        }
        foreach (var comp in UnityEngine.Object.FindObjectsOfType<MasteryBossComponent>())
        {
            if (comp != null)
            {
                b.Add($"bossAI:{comp.gameObject.name}@{comp.transform.position:0} state={comp.CurrentState} registered={comp.BossRegistered}");
            }
        }
        return string.Join(" | ", b);
    }
}
