using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SoulstoneCoop.Lobby;
using UnityEngine;
using Animator = UnityEngine.Animator;

namespace SoulstoneCoop
{
    /// <summary>
    /// Builds the visual body of a remote player's puppet. When the partner's <see cref="PlayerInfo"/>
    /// is known, the partner's character prefab is instantiated with the chosen skin and weapon.
    /// Otherwise the local body is cloned as a fallback. Either way the result is stripped to
    /// visual-only components.
    /// </summary>
    public static partial class VisualGhostFactory
    {
        /// <summary>
        /// Whether the last <see cref="Create"/> built the body from the partner's own profile.
        /// </summary>
        private static bool BuiltFromRemote;

        /// <summary>
        /// The animator the last <see cref="Create"/> bound. It is handed to
        /// <see cref="RemotePlayer.ModelAnimator"/> and cleared at the end of Create.
        /// </summary>
        private static Animator ModelAnimator;

        /// <summary>
        /// The inactive holder the character prefab is instantiated under while the model is built
        /// (see <see cref="TryBuildRemoteModel"/>). It is destroyed as soon as the build is done.
        /// </summary>
        private static GameObject _buildHolder;

        /// <summary>
        /// The key that identifies the profile a ghost was built from, so that a ghost built here is
        /// recognised as current instead of being rebuilt.
        /// </summary>
        public static string KeyFor(PlayerInfo p)
        {
            // Every profile that is not Known gets the same key. For example, character 3, skin
            // "Red" and weapon "Axe" give "3|Red|Axe".
            if (!p.Known) return "unknown";
            return $"{p.CharacterId}|{p.SkinId}|{p.WeaponId}";
        }

        /// <summary>
        /// The ghost's body as a separate GameObject: a clone of the source, whose body is replaced by
        /// the partner's own model when it can be built.
        /// </summary>
        public static GameObject Create(Entity source, RemotePlayer who, Vector3 position, Quaternion rotation, string name)
        {
            var clone = UnityEngine.Object.Instantiate(source.gameObject, position, rotation);
            clone.name = name;

            // A default, non-Known info makes the build fall back to the LOCAL character and say why.
            var info = who?.Info ?? new PlayerInfo();
            // The key names the requested profile even when the build falls back. GhostFromRemote
            // is what tells the two cases apart.
            var key = KeyFor(info);

            // These statics outlive a call. Resetting them keeps a failed build from reporting the
            // previous ghost's result.
            BuiltFromRemote = false;
            ModelAnimator = null;
            string why;
            try
            {
                var remote = TryBuildRemoteModel(info, out why, out var bondAnimator);
                if (remote != null)
                {
                    // The cloned character body is replaced by the partner's model.
                    foreach (var inert in clone.GetComponentsInChildren<PlayerPrefabReferences>(true))
                        if (inert != null) UnityEngine.Object.DestroyImmediate(inert.gameObject);
                    // Reparent only after the old body's PlayerPrefabReferences objects are gone:
                    // the partner's model carries one too, so doing this first would destroy it
                    // along with them. Moving it out of the build holder here also keeps it alive
                    // when the holder is destroyed in finally.
                    remote.transform.SetParent(clone.transform, false);
                    remote.SetActive(true);
                    BuiltFromRemote = true;
                    ModelAnimator = bondAnimator;
                }
            }
            catch (Exception ex) { why = "building the partner's model threw: " + ex.Message; }
            finally
            {
                // TryBuildRemoteModel leaves _buildHolder for its caller to destroy, even when it
                // returns null after creating it. A successful model has already been moved out
                // from under it, so only failed leftovers go with it.
                if (_buildHolder != null) UnityEngine.Object.Destroy(_buildHolder);
                _buildHolder = null;
            }

            // The partner model's bone followers are kept so the weapons stay attached to the
            // hands. In the fallback, nothing outside the visual list survives.
            var root = BuiltFromRemote ? ModelRoot(clone) : null;
            StripToVisualOnly(clone, root);

            // This reads the static ModelAnimator, so it has to run after the build set it and
            // before it is cleared below.
            if (BuiltFromRemote) DescribeModel(clone);

            if (!BuiltFromRemote)
            {
                // The fallback takes the first animator in hierarchy order, including inactive
                // ones.
                var animators = clone.GetComponentsInChildren<Animator>(true);
                ModelAnimator = animators.Length > 0 ? animators[0] : null;
                Plugin.StaticLog.LogWarning(
                    $"[SoulstoneCoop] VisualGhostFactory: '{name}' uses the LOCAL character as fallback ({why}).");
            }
            else
            {
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop] VisualGhostFactory: '{name}' built as slot {who?.Slot.ToString() ?? "-"}: {why}.");
            }

            // The slot colour is used when the remote player is known, and the generic ally colour
            // otherwise.
            TintBodyEffects(clone, who != null ? GhostOverhead.ColorFor(who.Slot) : GhostOverhead.AllyColor);

            if (who != null)
            {
                who.GhostKey = key;
                who.GhostFromRemote = BuiltFromRemote;
                who.ModelAnimator = ModelAnimator;

                // The nametag and status display attach to this body from here.
                GhostOverhead.Attach(who.Slot, clone, EstimateHeight(clone));
            }

            Plugin.StaticLog.LogInfo(
                $"[SoulstoneCoop] VisualGhostFactory: created '{name}' (visual-only, no Entity, " +
                $"slot={who?.Slot.ToString() ?? "-"}, key={key}).");
            // Cleared so the static holds no animator between builds; who already has its own
            // reference.
            ModelAnimator = null;
            return clone;
        }

        /// <summary>
        /// Builds only the partner's model under a new holder at the given pose, without name tag or tint.
        /// </summary>
        internal static GameObject CreateModelOnly(PlayerInfo info, string name, Vector3 position, Quaternion rotation, out string what)
        {
            try
            {
                var built = TryBuildRemoteModel(info, out what, out var animator);
                // The reason from TryBuildRemoteModel is passed on as is, and finally still
                // removes the holder.
                if (built == null) return null;
                var holder = new GameObject(name);
                holder.transform.SetPositionAndRotation(position, rotation);
                // This keeps the model's local pose, so it takes the holder's position and
                // rotation.
                built.transform.SetParent(holder.transform, false);
                built.SetActive(true);

                if (animator != null)
                    // Keep the model animating even when it is off screen.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                return holder;
            }
            catch (Exception ex) { what = "building the model threw: " + ex.Message; return null; }
            finally
            {
                if (_buildHolder != null) UnityEngine.Object.Destroy(_buildHolder);
                _buildHolder = null;
            }
        }

        /// <summary>
        /// Instantiates the partner's character prefab with the requested skin (or the character's default)
        /// under the inactive build holder, sizes it, spawns its weapon and strips it to visual-only
        /// components. Returns null with the reason in <paramref name="what"/> when it cannot be built.
        /// </summary>
        private static GameObject TryBuildRemoteModel(PlayerInfo info, out string what, out Animator modelAnimator)
        {
            modelAnimator = null;
            if (!info.Known)
            {
                what = "partner's Hello not received yet";
                return null;
            }
            if (info.CharacterId == 0)
            {
                what = "the Hello has no character (partner's profile not loaded?)";
                return null;
            }

            var character = (CharactersType)info.CharacterId;
            var skins = Global.CharacterSkinCollection;
            if (skins == null)
            {
                what = "Global.CharacterSkinCollection is null";
                return null;
            }

            string skinNote = "";
            CharacterSkinData skin = null;
            if (!string.IsNullOrEmpty(info.SkinId))
            {
                CharacterSkinData found = null;
                CharactersType owner = default;
                // The requested skin is used only if it belongs to this character and is neither a
                // mod skin nor 2D. Otherwise the note records why, and the default is used.
                if (skins.TryGetCharacterSkinById(info.SkinId, ref found, ref owner) && found != null)
                {
                    if (owner != character)
                        skinNote = $" (skin '{info.SkinId}' belongs to {owner}, using the default)";
                    else if (found.IsMod())
                        skinNote = " (skin '" + info.SkinId + "' is a mod skin, not loadable here; using the default)";
                    else if (found.IsSprite2D)
                        skinNote = " (skin '" + info.SkinId + "' is 2D, needs CharacterSkin2DController; using the default)";
                    else
                        skin = found;
                }
                else
                {
                    skinNote = " (skin '" + info.SkinId + "' not in this game's collection, using the default)";
                }
            }

            if (skin == null)
            {
                skin = skins.GetDefaultCharacterSkinByCharacterId(character);
                if (skin == null)
                {
                    what = $"no default skin for {character}";
                    return null;
                }
                // There is no fallback past the default skin, so a mod or 2D default ends the
                // build.
                if (skin.IsMod() || skin.IsSprite2D)
                {
                    what = $"default skin of {character} is mod/2D";
                    return null;
                }
            }

            var prefab = skin.LoadCharacterSkin(false);
            if (prefab == null)
            {
                what = "Resources 'Characters/" + skin.CharacterSkinID + "' not found";
                return null;
            }

            WeaponDefinition weapon = null;
            var weapons = Global.WeaponCollection;
            if (weapons != null)
            {
                WeaponDefinition foundWeapon = null;
                CharactersType weaponOwner = default;
                // A requested weapon that belongs to another character is ignored, and the
                // character's default is used. If the collection is null, the model gets no
                // weapon.
                if (!string.IsNullOrEmpty(info.WeaponId)
                    && weapons.TryGetWeaponDefinitionById(info.WeaponId, ref foundWeapon, ref weaponOwner)
                    && foundWeapon != null && weaponOwner == character)
                    weapon = foundWeapon;
                if (weapon == null)
                    weapon = weapons.GetDefaultWeaponDefinitionByCharacterId(character);
            }

            // From here on every return leaves this holder set; Create and CreateModelOnly destroy
            // it in their finally blocks.
            _buildHolder = new GameObject("SoulstoneCoop_GhostModelBuild");
            // The holder is made inactive before the prefab is instantiated under it, so the
            // character's scripts do not wake up before they are stripped.
            _buildHolder.SetActive(false);
            var refs = UnityEngine.Object.Instantiate(prefab, _buildHolder.transform);
            if (refs == null)
            {
                what = "Instantiate of the character prefab returned null";
                return null;
            }

            var model = refs.gameObject;
            // Sizes of 0.01 or less count as unset. A size of 0 gives scale 1, and 1.3 gives 1.3.
            var size = skin.CharacterSkinSize > 0.01f ? skin.CharacterSkinSize : 1f;
            model.transform.localScale = Vector3.one * size;
            refs.SpawnedCharacterId = character;
            refs.SpawnedCharacterSkinId = skin.CharacterSkinID;
            // The prefab's own reference is preferred. The search only fills it in when it was
            // left unset.
            if (refs.ItemFollowBone == null)
                refs.ItemFollowBone = model.GetComponentInChildren<ItemFollowBoneUtil>(true);

            var boneNote = refs.ItemFollowBone != null ? "bone follower ok" : "NO ItemFollowBoneUtil";
            // Weapons are spawned before stripping, so their non-visual components are removed
            // along with the body's.
            var weaponNote = weapon == null ? "no weapon definition" : SpawnWeapons(refs, weapon, skin.CharacterSkinID);

            try
            {
                var animators = refs.AnimatorComponent != null ? refs.AnimatorComponent.Animators : null;
                if (animators != null && animators.Count > 0)
                    modelAnimator = animators[0];
            }
            catch { }
            // When the prefab's animator list is missing, empty or throws, the first animator in
            // the hierarchy is used.
            if (modelAnimator is null)
                modelAnimator = model.GetComponentInChildren<Animator>(true);

            StripToVisualOnly(model, model.transform);
            // With root motion off, animation clips cannot move the model away from the pose its
            // parent gives it.
            foreach (var animator in model.GetComponentsInChildren<Animator>(true))
            {
                try
                {
                    if (animator != null) animator.applyRootMotion = false;
                }
                catch { }
            }

            what = $"{character} skin '{skin.CharacterSkinID}'{skinNote}, weapon '{(weapon != null ? weapon.WeaponId : "-")}' ({weaponNote}, {boneNote}), size {size:0.##}";
            return model;
        }

        /// <summary>
        /// Runs the game's weapon spawn routine for the model synchronously, for a few steps at most.
        /// </summary>
        private static string SpawnWeapons(PlayerPrefabReferences refs, WeaponDefinition weapon, string characterSkinId)
        {
            try
            {
                refs.WeaponDefinition = weapon;
                var routine = CharacterModelHolder.SpawnWeaponsAsyncRoutine(
                    new SkinData { CharacterSkinId = characterSkinId, WeaponSkinId = "" }, false, refs, false);
                int steps = 0;
                // There are at most 8 steps. A non-null yield is a wait or a nested routine that
                // nothing here would drive, so stepping stops and the weapons may be incomplete.
                while (steps < 8 && routine.MoveNext())
                {
                    steps++;
                    if (routine.Current != null)
                        return "weapon routine yielded a sub-routine, stopped";
                }
                bool main = refs.MainWeaponInstance != null;
                bool offhand = refs.OffhandWeaponInstance != null;
                return $"main={main} offhand={offhand}";
            }
            catch (Exception ex)
            {
                Plugin.StaticLog.LogWarning(
                    $"[SoulstoneCoop] VisualGhostFactory: weapon spawn failed, the ghost goes without weapons: {ex.Message}");
                return "weapon spawn failed";
            }
        }

        /// <summary>
        /// Diagnostics for the model's animator: its layers, runtime controller, avatar, how many skinned
        /// meshes the model carries and how many of their root bones sit under the animator. Also switches
        /// the animator to AlwaysAnimate.
        /// </summary>
        private static void DescribeModel(GameObject root)
        {
            try
            {
                var animator = ModelAnimator;
                if (animator == null) { Plugin.StaticLog.LogWarning("[SoulstoneCoop] VisualGhostFactory: no model animator to describe."); return; }

                var culling = animator.cullingMode;
                // This changes the animator as a side effect; the old mode is only logged.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                var controller = animator.runtimeAnimatorController;
                var avatar = animator.avatar;
                var layers = new List<string>();
                for (int i = 0; i < animator.layerCount; i++)
                    layers.Add($"{animator.GetLayerName(i)}={animator.GetLayerWeight(i):0.##}");

                int meshes = 0, bound = 0;
                foreach (var skinned in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skinned == null) continue;
                    meshes++;
                    var rootBone = skinned.rootBone;
                    // A skinned mesh whose root bone lies outside the animator's hierarchy is not
                    // moved by that animator.
                    if (rootBone != null && rootBone.IsChildOf(animator.transform)) bound++;
                }

                string controllerName = controller != null ? controller.name : "NONE";
                string avatarName = avatar != null ? avatar.name : "NONE";
                bool human = avatar != null && avatar.isHuman, valid = avatar != null && avatar.isValid;
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop] VisualGhostFactory: model animator '{animator.gameObject.name}' active={animator.isActiveAndEnabled} " +
                    $"initialized={animator.isInitialized} " +
                    $"controller='{controllerName}' avatar='{avatarName}' human={human} valid={valid} culling={culling}->AlwaysAnimate " +
                    $"speed={animator.speed:0.##} layers=[{string.Join(", ", layers)}] skinnedMeshes={meshes} boundUnderAnimator={bound}.");
            }
            catch (Exception ex) { Plugin.StaticLog.LogWarning("[SoulstoneCoop] VisualGhostFactory: describing the model animator: " + ex.Message); }
        }

        /// <summary>The renderer materials' main-color properties tried by the ally tint.</summary>
        private static readonly string[] TintProperties = { "_BaseColor", "_Color", "_TintColor", "_MainColor" };

        /// <summary>
        /// Tints the ghost's non-skinned renderers outside the model root in the ally's colour, keeping
        /// each material's alpha. Skinned meshes, trails and lines keep their colours.
        /// </summary>
        private static void TintBodyEffects(GameObject root, Color tint)
        {
            try
            {
                // Renderers under the model root are left as they are, so only the clone's
                // leftover effects take the tint. When ModelRoot gives null, this rule skips
                // nothing.
                var localRoot = ModelRoot(root);
                var tinted = new List<string>();
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    if (renderer.TryCast<SkinnedMeshRenderer>() != null) continue;
                    if (renderer.TryCast<TrailRenderer>() != null) continue;
                    if (renderer.TryCast<LineRenderer>() != null) continue;
                    if (localRoot != null && renderer.transform.IsChildOf(localRoot)) continue;

                    bool any = false;
                    // Reading renderer.materials gives this renderer its own material copies, so
                    // the tint does not change the shared assets.
                    foreach (var material in renderer.materials)
                    {
                        if (material == null) continue;
                        foreach (var prop in TintProperties)
                        {
                            if (!material.HasProperty(prop)) continue;
                            var current = material.GetColor(prop);
                            // Every matching property is set, not just the first. For example,
                            // tint (0.2, 0.6, 1) on a colour with alpha 0.4 gives (0.2, 0.6, 1,
                            // 0.4).
                            material.SetColor(prop, new Color(tint.r, tint.g, tint.b, current.a));
                            any = true;
                        }
                    }
                    if (any) tinted.Add(renderer.gameObject.name);
                }
                Plugin.StaticLog.LogInfo(
                    $"[SoulstoneCoop] VisualGhostFactory: ally tint on {tinted.Count} body renderer(s): {string.Join(", ", tinted)}.");
            }
            catch (Exception ex) { Plugin.StaticLog.LogWarning("[SoulstoneCoop] VisualGhostFactory: ally tint skipped: " + ex.Message); }
        }

        /// <summary>
        /// The character model inside a ghost, or null when there is none: the object that carries
        /// its <see cref="PlayerPrefabReferences"/>, or, once stripping has removed those, the
        /// ghost's child that holds the animator this <see cref="Create"/> bound (the partner's
        /// model, or the cloned body in the fallback).
        /// </summary>
        private static Transform ModelRoot(GameObject ghost)
        {
            var refs = ghost.GetComponentInChildren<PlayerPrefabReferences>(true);
            if (refs != null) return refs.transform;
            // An animator on the ghost's root itself walks past it to null: no model root then.
            var t = ModelAnimator != null ? ModelAnimator.transform : null;
            while (t != null && t.parent != ghost.transform) t = t.parent;
            return t;
        }

        /// <summary>The ghost's visible height for the overhead widget: the body's current world height.</summary>
        private static float EstimateHeight(GameObject root)
        {
            var feet = root.transform.position.y;
            float head = float.MinValue;
            try
            {
                // Only active renderers count.
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer == null) continue;
                    // Particles, trails and lines can reach far beyond the body and must not push the
                    // name tag upward.
                    if (renderer.TryCast<ParticleSystemRenderer>() != null) continue;
                    if (renderer.TryCast<TrailRenderer>() != null) continue;
                    if (renderer.TryCast<LineRenderer>() != null) continue;
                    head = Mathf.Max(head, renderer.bounds.max.y);
                }
            }
            catch { }
            var height = head > float.MinValue ? head - feet : 0f;
            // If no renderer was found or the height falls outside 1.2 to 8, the default of 2.6 is
            // used. For example, bounds top 12.1 with feet at 10 gives 2.1, plus 0.4 of headroom
            // makes 2.5.
            return height < 1.2f || height > 8f ? 2.6f : height + 0.4f;
        }

        /// <summary>
        /// Removes every joint and every non-visual component under <paramref name="root"/>. Bone
        /// followers under <paramref name="keepBoneFollowersUnder"/> are kept.
        /// </summary>
        internal static void StripToVisualOnly(GameObject root, Transform keepBoneFollowersUnder = null)
        {
            // Joints go first. A Rigidbody cannot be destroyed while a Joint that requires it is
            // still there, so destroying Rigidbodies first would fail.
            foreach (var joint in root.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);

            // Any other failed destroy, for example one blocked by a component that depends on it,
            // is logged. Stripping then continues with the rest.
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null || IsVisualComponent(component)) continue;
                // Bone followers survive only under the given transform; anywhere else they are
                // removed like any other script.
                if (keepBoneFollowersUnder != null && component.TryCast<ItemFollowBoneUtil>() != null
                    && component.transform.IsChildOf(keepBoneFollowersUnder)) continue;
                try
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
                catch (Exception ex)
                {
                    Plugin.StaticLog.LogWarning("[SoulstoneCoop] StripToVisualOnly: failed to destroy component: " + ex.Message);
                }
            }
        }

        /// <summary>Whether the component is part of what the ghost needs to be seen and animated.</summary>
        private static bool IsVisualComponent(Component c)
        {
            // Any component type not listed here is destroyed by StripToVisualOnly, so a new
            // visual type has to be added here to survive. Transform is always kept.
            return c.TryCast<Transform>() != null
                || c.TryCast<Animator>() != null
                || c.TryCast<SkinnedMeshRenderer>() != null
                || c.TryCast<MeshRenderer>() != null
                || c.TryCast<MeshFilter>() != null
                || c.TryCast<ParticleSystem>() != null
                || c.TryCast<ParticleSystemRenderer>() != null
                || c.TryCast<TrailRenderer>() != null
                || c.TryCast<LineRenderer>() != null;
        }
    }
}
