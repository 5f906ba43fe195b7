// Stand-in for the game's Entity (Assembly-CSharp): only the members the plug-in uses. An entity is
// the root behaviour of every unit (hero, enemy, summon); its components hang on the same object.
using System;
using UnityEngine;

public class Entity : MonoBehaviour
{
    public Entity() { }
    public Entity(IntPtr pointer) : base(pointer) { }

    // Components, as the entity caches them.
    public HealthComponent _health;
    public TeamComponent _team;
    public StatsComponent _stats;
    public ExperienceComponent _experience;
    public RunesComponent _runes;
    public BasicAIComponent _basicAI;
    public AbnormalStatusComponent _abnormalStatus;
    public AnimatorComponent _animator;
    public ECM2.Characters.ModifiedCharacter _character;
    public CharacterLayerComponent _characterLayer;
    public InventoryComponent _inventory;
    public PhysicalComponent _physical;
    public PlayerSkillAutoCastComponent _playerSkillAutoCast;
    public PlayerSkillSlotsComponent _playerSkillSlots;
    public PowerUpsComponent _powerUps;
    public RagdollComponent _ragdoll;
    public SkillCasterComponent _skillCaster;
    public StunnableComponent _stunnable;

    // The same components as optional references (value types: a copy must be written back).
    public HealthComponentReference Health;
    public TeamComponentReference Team;
    public StatsComponentReference Stats;
    public AbnormalStatusComponentReference AbnormalStatus;
    public BuffStatusComponentReference BuffStatus;
    public RagdollComponentReference Ragdoll;
    public StunnableComponentReference Stunnable;
    public PassiveSkillsComponentReference PassiveSkills;
    public AnimatorComponentReference Animator;
    public PhysicalComponentReference Physical;
    public CharacterComponentReference Character;
    public InventoryComponentReference Inventory;
    public EntityReference Summoner;

    public int Id;
    public string EntityName = "";
    public PlayerPrefabReferences PlayerPrefabReference;
    public VfxReferences VfxOnSetup;

    public bool HasBeenSetUp;
    public bool HasCachedId;
    public bool HasCachedReferences;
    public bool HasSpawnSound;
    public bool CanBeRecycledByDistance = true;
    public bool IgnoredByEntitySearchQueries;
    public bool IgnoredByUnitLimit;
    /// <summary>Set on the heroes' prefabs.</summary>
    public bool _isPlayer;

    public bool IsPlayer() => _isPlayer;

    /// <summary>Finds the entity's components on its object and fills the fields and references.</summary>
    public void CacheReferences()
    {
        _health = GetComponent<HealthComponent>();
        _team = GetComponent<TeamComponent>();
        _stats = GetComponent<StatsComponent>();
        _experience = GetComponent<ExperienceComponent>();
        _runes = GetComponent<RunesComponent>();
        _basicAI = GetComponent<BasicAIComponent>();
        _abnormalStatus = GetComponent<AbnormalStatusComponent>();
        _animator = GetComponent<AnimatorComponent>();
        _character = GetComponent<ECM2.Characters.ModifiedCharacter>();
        _characterLayer = GetComponent<CharacterLayerComponent>();
        _inventory = GetComponent<InventoryComponent>();
        _physical = GetComponent<PhysicalComponent>();
        _playerSkillAutoCast = GetComponent<PlayerSkillAutoCastComponent>();
        _playerSkillSlots = GetComponent<PlayerSkillSlotsComponent>();
        _powerUps = GetComponent<PowerUpsComponent>();
        _ragdoll = GetComponent<RagdollComponent>();
        _skillCaster = GetComponent<SkillCasterComponent>();
        _stunnable = GetComponent<StunnableComponent>();
        Health = new HealthComponentReference(_health);
        Team = new TeamComponentReference(_team);
        Stats = new StatsComponentReference(_stats);
        AbnormalStatus = new AbnormalStatusComponentReference(_abnormalStatus);
        BuffStatus = new BuffStatusComponentReference(GetComponent<BuffStatusComponent>());
        Ragdoll = new RagdollComponentReference(_ragdoll);
        Stunnable = new StunnableComponentReference(_stunnable);
        PassiveSkills = new PassiveSkillsComponentReference(GetComponent<PassiveSkillsComponent>());
        Animator = new AnimatorComponentReference(_animator);
        Physical = new PhysicalComponentReference(_physical);
        Character = new CharacterComponentReference(_character);
        Inventory = new InventoryComponentReference(_inventory);
        HasCachedReferences = true;
    }

    public void Setup()
    {
        if (!HasCachedReferences) CacheReferences();
        HasBeenSetUp = true;
    }

    /// <summary>Back to the pool: the object is switched off.</summary>
    public void Recycle()
    {
        HasBeenSetUp = false;
        gameObject.SetActive(false);
    }

    // The hero's unique skill (ascension): started or paused, as last asked.
    public bool AscensionStarted;
    public void StartAscension() { AscensionStarted = true; }
    public void PauseAscension() { AscensionStarted = false; }
    public void ResetAscensions() { }
    public void SetAscensionWithSpawnPoints() { }
}
