using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SoulstoneCoop.Lobby;
using UnityEngine;
using UnityEngine.Rendering;

namespace SoulstoneCoop;

// Dash afterimages for a remote player's ghost. The look is taken from the local player's own
// DashEffect (prefab, pool size, spawn interval, fade time, shader properties); each image is a
// copy of the ghost's model baked when the dash starts, tinted in the character's accent colour
// and faded out over the effect's life.
internal sealed class GhostDashTrail
{

	private static Template _template;
	private static bool _templateMissingLogged;
	public static int ImagesShown;
	private readonly byte _slot;
	private readonly Color _color;
	
	
	// The holder, its pool and the bake meshes are not built in the constructor: they are created
	// on the first dash, once the model can be baked.
	private GameObject _holder;
    private Mesh _combined;
    private MaterialPropertyBlock _block;
    private float _spawnTimer;
    private bool _wasDashing;
    private bool _meshReady;
    private bool _broken;
    private bool _bakeLogged;


    public GhostDashTrail(byte slot, byte characterId)
	{
		_slot = slot;
		_color = Color.white;
		try
		{
			// Character id 0 keeps the colour white, as does a failed lookup.
			if (characterId != 0)
				_color = CharacterDefinition.GetAccentColor((CharactersType)characterId);
		}
		catch (Exception error)
		{
			Plugin.StaticLog.LogWarning(
				$"[SoulstoneCoop][dash] Ghost {slot} accent color: {error.Message}");
		}
	}

    private readonly List<Mesh> _baked = [];
    private readonly List<Image> _active = [];
    private readonly Stack<Image> _pool = new();

	// Runs every frame for every ghost. The pool and the bake are only built when a dash starts,
	// so a ghost that is not dashing costs almost nothing.
	public void Update(Transform ghostRoot, Transform modelRoot, bool dashing, float speed)
	{
		if (_broken)
			return;
		try
		{
			// The reference is set but Unity reports the object destroyed, so the pool points at
			// dead renderers and is dropped.
			if (_holder is not null && _holder == null)
				Forget();
			var dt = Time.deltaTime;

			// The timer keeps running down between dashes, so after a pause longer than the
			// interval a new dash spawns its first image at once.
			_spawnTimer -= dt;
			// The pose is baked only on the first frame of a dash; if that fails, this dash shows
			// no images.
			if (dashing && !_wasDashing)
				_meshReady = modelRoot != null && EnsurePool() && Rebake(ghostRoot, modelRoot);
			_wasDashing = dashing;
			if (dashing && _meshReady && _spawnTimer < 0f && speed > 0.1f)
			{
				_spawnTimer = _template.Interval;
				Spawn(ghostRoot);
			}
			// Fading also runs outside dashes, so images left at a dash's end still fade out.
			Fade(dt);
		}
		catch (Exception error)
		{
			// One failure (an IL2CPP cast we didn't expect, a mesh we can't bake) must cost a ghost
			// its trail, not break the caller.
			_broken = true;
			Plugin.StaticLog.LogWarning(
				$"[SoulstoneCoop][dash] Ghost {_slot} dash trail off: {error.Message}");
			// _broken is never cleared, so this ghost has no trail from here on.
			Dispose();
		}
	}

	public void Dispose()
	{
		try
		{
			if (_holder != null)
				UnityEngine.Object.Destroy(_holder);
			foreach (var mesh in _baked)
				if (mesh != null)
					UnityEngine.Object.Destroy(mesh);
			if (_combined != null)
				UnityEngine.Object.Destroy(_combined);
		}
		catch
		{
			// Teardown, possibly off a dying scene: nothing here may throw.
		}
		_baked.Clear();
		_combined = null;
		Forget();
	}

	// After Dispose, or when the holder was destroyed behind our back (reload, scene change): the pool
	// refers to renderers inside it, so it is rebuilt lazily on the next dash rather than trusted.
	private void Forget()
	{
		_holder = null;
		_active.Clear();
		_pool.Clear();
		_meshReady = false;
	}

	// The prefab and its numbers, taken from the local player's own DashEffect, so the trail matches
	// the one the game draws for a dashing player. Found through the local player's entity.
	private static Template GetTemplate()
	{
		// The cached template is reused only while its prefab still exists; otherwise it is read
		// again from the local player.
		if (_template != null && _template.Prefab != null)
			return _template;

		var local = GameState.LocalPlayerEntity;
		var effect = local != null ? local.gameObject.GetComponent<DashEffect>() : null;
		if (effect == null || effect.DashEffectPrefab == null)
		{
			if (!_templateMissingLogged)
			{
				_templateMissingLogged = true;
				Plugin.StaticLog.LogWarning(
					"[SoulstoneCoop][dash] No DashEffect on the local player (yet): ghost dash trails wait for it.");
			}
			return null;
		}

		// A fade time of 0.01 s or less falls back to 0.3 s, keeping Fade's division away from
		// zero; the pool size stays between 1 and 64.
		var template = new Template
		{
			Prefab = effect.DashEffectPrefab,
			Interval = effect.TimeBetweenImages,
			Life = effect.FadeSpeed > 0.01f ? effect.FadeSpeed : 0.3f,
			PoolSize = Mathf.Clamp(effect.PoolSize, 1, 64),
			ColorProperty = effect.ColorProperty ?? "",
			FadeProperty = effect.FadeProperty ?? "",
		};
		template.ColorId = Shader.PropertyToID(template.ColorProperty);
		template.FadeId = Shader.PropertyToID(template.FadeProperty);
		Plugin.StaticLog.LogInfo(
			$"[SoulstoneCoop][dash] Dash trail template: prefab '{template.Prefab.name}', pool {template.PoolSize}, " +
			$"every {template.Interval:0.###} s, life {template.Life:0.###} s, color '{template.ColorProperty}', " +
			$"fade '{template.FadeProperty}'.");
		return _template = template;
	}

	// Built lazily on the first dash; once built, the pool lives until the trail is disposed.
	private bool EnsurePool()
	{
		if (_holder != null)
			return true;
		var template = GetTemplate();
		if (template == null)
			return false;

		_holder = new GameObject($"SoulstoneCoop_DashTrail{_slot}");
		if (_combined == null)
			_combined = new Mesh { name = $"SoulstoneCoop_DashTrail{_slot}", indexFormat = IndexFormat.UInt32 };
		if (_block == null)
			_block = new MaterialPropertyBlock();
		for (var i = 0; i < template.PoolSize; i++)
		{
			var copy = UnityEngine.Object.Instantiate(template.Prefab, _holder.transform);
			var filter = copy.GetComponent<MeshFilter>();
			var meshRenderer = copy.GetComponent<MeshRenderer>();
			if (filter == null || meshRenderer == null)
				throw new InvalidOperationException(
					"prefab '" + template.Prefab.name + "' has no MeshFilter/MeshRenderer");
			// Every image shares this one mesh, so a rebake also reshapes images still fading from
			// an earlier dash.
			filter.sharedMesh = _combined;
			meshRenderer.GetPropertyBlock(_block);
			_block.SetColor(template.ColorId, _color);
			meshRenderer.SetPropertyBlock(_block);
			copy.SetActive(false);
			_pool.Push(new Image { Go = copy, Renderer = meshRenderer });
		}
		return true;
	}

	// Bakes the model's current pose into the combined mesh every image shares. A skinned part
	// bakes its current pose; a static part is carried as submesh 0 of its transformed copy, and
	// only if its mesh is readable.
	private bool Rebake(Transform ghostRoot, Transform modelRoot)
	{
		// Parts are stored relative to the ghost root; Spawn puts each image at that root's pose,
		// which places the copy where the model stood.
		var toGhost = ghostRoot.worldToLocalMatrix;
		var parts = new List<CombineInstance>();
		int baked = 0, meshes = 0, skipped = 0;
		foreach (var skinned in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>())
		{
			if (skinned == null || skinned.sharedMesh == null)
			{
				skipped++;
				continue;
			}
			// Bake meshes are reused across dashes; the list only grows, one per skinned renderer
			// seen.
			if (baked >= _baked.Count)
				_baked.Add(new Mesh());
			var bakedMesh = _baked[baked];
			skinned.BakeMesh(bakedMesh, false);
			parts.Add(Part(bakedMesh, toGhost * skinned.localToWorldMatrix));
			baked++;
		}
		foreach (var mesh in modelRoot.GetComponentsInChildren<MeshRenderer>())
		{
			var filter = mesh != null ? mesh.GetComponent<MeshFilter>() : null;
			var source = filter != null ? filter.sharedMesh : null;
			// Skinned renderers have no MeshFilter, so nothing is counted twice; the readability gate
			// keeps a mesh without CPU data off the rebake.
			if (source == null || !source.isReadable)
			{
				skipped++;
				continue;
			}
			parts.Add(Part(source, toGhost * mesh.transform.localToWorldMatrix));
			meshes++;
		}
		if (!_bakeLogged)
		{
			_bakeLogged = true;
			Plugin.StaticLog.LogInfo(
				$"[SoulstoneCoop][dash] Ghost {_slot} dash trail: {baked} skinned + {meshes} mesh renderer(s)" +
				(skipped > 0 ? $", {skipped} skipped" : "") + $", accent {_color}.");
		}
		// With nothing to bake, no images spawn until the next dash starts.
		if (parts.Count == 0)
			return false;
		var array = new Il2CppStructArray<CombineInstance>(parts.Count);
		for (var i = 0; i < parts.Count; i++)
			array[i] = parts[i];
		_combined.Clear();
		_combined.CombineMeshes(array);
		return true;
	}

	private static CombineInstance Part(Mesh mesh, Matrix4x4 m) =>
		new() { m_MeshInstanceID = mesh.GetInstanceID(), m_SubMeshIndex = 0, m_Transform = m };

	private void Spawn(Transform ghostRoot)
	{
		var template = _template;
		// Dead entries are discarded; with an empty pool no image appears, though the spawn timer
		// was already reset.
		while (_pool.Count > 0)
		{
			var image = _pool.Pop();
			if (image.Go == null || image.Renderer == null) // the pool's renderers did not survive a scene change
				continue;
			// Full opacity on the fresh image; the accent colour was set when the pool was built.
			image.Renderer.GetPropertyBlock(_block);
			_block.SetFloat(template.FadeId, 1f);
			image.Renderer.SetPropertyBlock(_block);
			var t = image.Go.transform;
			t.position = ghostRoot.position;
			t.rotation = ghostRoot.rotation;
			t.localScale = ghostRoot.localScale;
			image.Go.SetActive(true);
			image.Remaining = template.Life;
			_active.Add(image);
			ImagesShown++;
			return;
		}
	}

	// Linear fade over the template's life; a finished image goes back to the pool, and an image
	// whose objects were destroyed is dropped.
	private void Fade(float dt)
	{
		if (_active.Count == 0)
			return;
		var template = _template;
		// Walking backwards lets RemoveAt run without skipping an entry.
		for (var i = _active.Count - 1; i >= 0; i--)
		{
			var image = _active[i];
			if (image.Go == null || image.Renderer == null)
			{
				_active.RemoveAt(i);
				continue;
			}
			image.Remaining -= dt;
			image.Renderer.GetPropertyBlock(_block);
			// Opacity is remaining time over life: a 0.3 s life with 0.15 s left gives 0.5; on the
			// last frame it can dip below 0.
			_block.SetFloat(template.FadeId, image.Remaining / template.Life);
			image.Renderer.SetPropertyBlock(_block);
			if (image.Remaining <= 0f)
			{
				image.Go.SetActive(false);
				_active.RemoveAt(i);
				_pool.Push(image);
			}
			else
			{
				// Image is a struct, so the lowered Remaining must be written back.
				_active[i] = image;
			}
		}
	}

	private sealed class Template
	{
		public GameObject Prefab;
		public float Interval, Life;
		public int PoolSize, ColorId, FadeId;
		public string ColorProperty = "", FadeProperty = "";
	}

	private struct Image
	{
		public GameObject Go;
		public MeshRenderer Renderer;
		public float Remaining;
	}
}
