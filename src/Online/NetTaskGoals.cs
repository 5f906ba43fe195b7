using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoulstoneCoop.Online;

/// <summary>Kill-in-area map tasks shared between the players (multiplayer).
/// The host watches its own tasks and sends each change of their score to the guests.
/// A guest that sees the host's task spawns its own barrier for it, puts the reward icon
/// away and keeps the host's score. On every machine the task's objective line is shown
/// only while a hero of that machine is inside the task's barrier.</summary>
internal static class NetTaskGoals
{
	/// <summary>The local objectives panel, to find the item of an objective.</summary>
	private static ObjectivesPanelReferences _panel;

	/// <summary>Pointer of the MapTask -> its cast to the two kill-in-area task types.</summary>
	private static readonly Dictionary<nint, (MapKillElitesInAreaTask Elite, MapKillBossesInAreaTask Boss)> _cast = new();

	/// <summary>A task goal: the map task, its objective and barrier, and what last went to
	/// the guests.</summary>
	private sealed class Goal
	{
		internal MapTask Task;
		internal EliminateSpecificEntitiesObjective Objective;
		internal CrusadePlayerBarrier Barrier;
		/// <summary>The objective was added to the local panel.</summary>
		internal bool Tracked;
		/// <summary>Centre of the barrier area.</summary>
		internal UnityEngine.Vector3 Center;
		/// <summary>The objective line is currently shown.</summary>
		internal bool Shown = true;
		/// <summary>Radius of the barrier area (-1 = not measured yet).</summary>
		internal float Radius = -1f;
		/// <summary>Last score sent to the guests (-1 = never sent).</summary>
		internal int SentCurrent = -1;
		/// <summary>Total (-1 = never sent).</summary>
		internal int SentTotal = -1;
	}

#nullable disable
	private static readonly Dictionary<ushort, Goal> _guest = new();
	private static readonly Dictionary<nint, Goal> _host = new();
	/// <summary>The last scores received, for tasks that were not yet here.</summary>
	private static readonly Dictionary<ushort, byte[]> _lastScore = new();
	/// <summary>The activations received for tasks that were not yet here.</summary>
	private static readonly HashSet<ushort> _activated = new();
#nullable restore

	/// <summary>A new Crusade run: the goals of the last run go.</summary>
	[HarmonyPatch(typeof(GameManagerUtil), nameof(GameManagerUtil.StartMatch))]
	[HarmonyPostfix]
	private static void NewMatch()
	{
		_guest.Clear();
		_host.Clear();
		_panel = null;
		_lastScore.Clear();
		_activated.Clear();
	}

	/// <summary>
	/// Needs a lobby with at least two members and a running match.
	/// </summary>
	private static bool Online => OnlineSession.InLobby && OnlineSession.Members.Count >= 2 && CoopInput.InMatch();

	/// <summary>The objective, the barrier instance and the barrier prefab of a kill-in-area task.</summary>
	private static void Read(MapTask t, out EliminateSpecificEntitiesObjective objective, out CrusadePlayerBarrier barrier, out CrusadePlayerBarrier prefab)
	{
		objective = null;
		barrier = null;
		prefab = null;
		if (!_cast.TryGetValue(t.Pointer, out var cast))
		{
			// Caps the cast cache. Clearing it only costs new casts on the next lookups.
			if (_cast.Count > 200)
				_cast.Clear();
			cast = (t.TryCast<MapKillElitesInAreaTask>(), t.TryCast<MapKillBossesInAreaTask>());
			_cast[t.Pointer] = cast;
		}
		MapKillElitesInAreaTask elite = cast.Elite;
		if (elite != null)
		{
			objective = elite._eliminationObjective;
			barrier = elite._playerBarrierInstance;
			// The prefab is given only when the task uses a barrier, so no barrier is spawned on a
			// guest otherwise.
			prefab = elite.UsePlayerBarrier ? elite.PlayerBarrierPrefab : null;
			return;
		}
		MapKillBossesInAreaTask boss = cast.Boss;
		if (boss != null)
		{
			objective = boss._eliminationObjective;
			barrier = boss._playerBarrierInstance;
			prefab = boss.UsePlayerBarrier ? boss.PlayerBarrierPrefab : null;
		}
	}

	/// <summary>The host's task update: every change of its score goes to the guests.</summary>
	[HarmonyPatch(typeof(MapKillElitesInAreaTask), "DoOnUpdate")]
	[HarmonyPatch(typeof(MapKillBossesInAreaTask), "DoOnUpdate")]
	[HarmonyPostfix]
	private static void HostScore(MapTask __instance)
	{
		if (!OnlineSession.IsHost || !Online)
			return;
		try
		{
			Read(__instance, out var objective, out var barrier, out _);
			if (objective == null || barrier == null)
				return;
			if (!_host.TryGetValue(__instance.Pointer, out Goal goal))
			{
				goal = new Goal { Task = __instance };
				_host[__instance.Pointer] = goal;
				// Reported only the first time the host sees this task.
				NetTasks.HostActivated(__instance);
			}
			goal.Objective = objective;
			goal.Barrier = barrier;
			// Only a changed score or total is sent. ResendScoresTo sets SentCurrent to -1 to
			// force the next send.
			if (objective.Current == goal.SentCurrent && objective.Total == goal.SentTotal)
				return;
			// The score counts as sent before the host id is looked up, so a task with no id yet
			// is not retried until its score changes again.
			goal.SentCurrent = objective.Current;
			goal.SentTotal = objective.Total;
			if (!NetTasks.TryHostId(__instance, out ushort id))
				return;
			byte[] key = Encoding.UTF8.GetBytes(objective.Id ?? "");
			// Layout: bytes 0-1 are the fixed header, 2-3 the task id, 4-7 the current score, 8-11
			// the total, then the objective id in UTF-8. An id "abc" gives a 15-byte message, and
			// a null id gives 12.
			byte[] msg = new byte[12 + key.Length];
			msg[0] = 37;
			msg[1] = 4;
			BitConverter.TryWriteBytes(new Span<byte>(msg, 2, 2), id);
			BitConverter.TryWriteBytes(new Span<byte>(msg, 4, 4), objective.Current);
			BitConverter.TryWriteBytes(new Span<byte>(msg, 8, 4), objective.Total);
			Array.Copy(key, 0, msg, 12, key.Length);
			OnlineSession.SendGuests(msg, true);
			Plugin.Log.LogInfo($"[Tasks] task #{id} score {objective.Current}/{objective.Total}: sent to the guests.");
		}
		catch
		{
		}
	}

	/// <summary>The host's task was activated here on a guest: its own barrier is spawned,
	/// the reward icon put away and the last score received applied.</summary>
	internal static void GuestActivated(ushort id, MapTask t)
	{
		// Each host task is set up only once per run.
		if (_guest.ContainsKey(id))
			return;
		Goal goal = new Goal { Task = t };
		_guest[id] = goal;
		try
		{
			Read(t, out _, out _, out var prefab);
			if (prefab != null)
			{
				// The spawned barrier is also written into the task's own field, so Read and
				// GuestEnded find it there.
				ResourcesUtil.GetPrefabInstance<CrusadePlayerBarrier>(prefab, t.transform.position, Quaternion.identity, out CrusadePlayerBarrier barrier);
				barrier?.EnableBarrier();
				goal.Barrier = barrier;
				MapKillElitesInAreaTask elite = t.TryCast<MapKillElitesInAreaTask>();
				if (elite != null)
					elite._playerBarrierInstance = barrier;
				MapKillBossesInAreaTask boss = t.TryCast<MapKillBossesInAreaTask>();
				if (boss != null)
					boss._playerBarrierInstance = barrier;
			}
			Plugin.Log.LogInfo($"[Tasks] host's task #{id} activated: its barrier here {(goal.Barrier != null ? "on" : "none")}.");
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"[Tasks] barrier of #{id}: {e.Message}");
		}
		try
		{
			WorldSpaceTextReferences icon = t.WorldSpaceMapTaskIcon;
			if (icon != null)
			{
				ResourcesUtil.StoreInstance<WorldSpaceTextReferences>(icon, true, false);
				t.WorldSpaceMapTaskIcon = null;
				Plugin.Log.LogInfo($"[Tasks] host's task #{id}: its reward icon put away here (as the game does on activation).");
			}
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning($"[Tasks] reward icon of #{id}: {e.Message}");
		}
		// Applies a score that arrived before this activation.
		if (_lastScore.TryGetValue(id, out byte[] score))
			GuestProgress(id, t, score);
	}

	internal static void KeepScore(ushort id, byte[] b)
	{
		_lastScore[id] = b;
	}

	internal static void KeepActivation(ushort id)
	{
		_activated.Add(id);
	}

	/// <summary>A guest's copy of the host's task is made: an activation that came before it is
	/// applied, and so is a score, which the host only sends for an activated task.</summary>
	internal static void TaskMade(ushort id, MapTask t)
	{
		if (_activated.Remove(id) | _lastScore.ContainsKey(id))
			GuestActivated(id, t);
	}

	/// <summary>A guest joined again: every score is sent anew on the next update.</summary>
	internal static void ResendScoresTo(ulong guest)
	{
		foreach (KeyValuePair<nint, Goal> pair in _host)
		{
			Goal goal = pair.Value;
			// Only goals that have a host id are sent again.
			if (goal.Objective != null && NetTasks.TryHostId(goal.Task, out _))
				goal.SentCurrent = -1;
		}
	}

	/// <summary>A score of the host's task arrived on a guest.</summary>
	internal static void GuestProgress(ushort id, MapTask t, byte[] b)
	{
		// Stored before any check, so a score that arrives before the task is activated here is
		// applied later by GuestActivated.
		_lastScore[id] = b;
		if (b.Length < 12)
			return;
		if (!_guest.TryGetValue(id, out Goal goal))
			return;
		int current = BitConverter.ToInt32(b, 4);
		int total = BitConverter.ToInt32(b, 8);
		// The guest has none of the host's objectives, so it builds its own from the key and total
		// sent. Later messages only update the numbers.
		if (goal.Objective == null)
		{
			string key = Encoding.UTF8.GetString(b, 12, b.Length - 12);
			goal.Objective = new EliminateSpecificEntitiesObjective(key, total);
		}
		goal.Objective.Total = total;
		// The current score is capped at the total, so the objective never shows more than it
		// needs.
		goal.Objective.Current = Math.Min(current, total);
		Plugin.Log.LogInfo($"[Tasks] host's task #{id} score {current}/{total}: kept here.");
	}

	/// <summary>The host's task ended: its objective is filled and shown, and a failed task's
	/// barrier is dissipated here.</summary>
	internal static void GuestEnded(ushort id, bool completed)
	{
		if (!_guest.TryGetValue(id, out Goal goal))
			return;
		_guest.Remove(id);
		try
		{
			if (goal.Objective != null)
			{
				// Filled so Apply treats it as complete. The line is shown again in case it was
				// hidden, and the goal was already removed so it is no longer updated.
				goal.Objective.Current = goal.Objective.Total;
				ObjectivesPanelItem item = ItemOf(goal.Objective);
				if (item != null)
					item.gameObject.SetActive(true);
			}
			// WasCollected means the native object is already freed, so it is not touched.
			if (!completed && goal.Barrier != null && !goal.Barrier.WasCollected)
			{
				goal.Barrier.DissipateBarrier();
				MapKillElitesInAreaTask elite = goal.Task?.TryCast<MapKillElitesInAreaTask>();
				if (elite != null)
					elite._playerBarrierInstance = null;
				MapKillBossesInAreaTask boss = goal.Task?.TryCast<MapKillBossesInAreaTask>();
				if (boss != null)
					boss._playerBarrierInstance = null;
			}
		}
		catch
		{
		}
	}

	/// <summary>The panel item of an objective, or null.</summary>
	private static ObjectivesPanelItem ItemOf(ObjectiveBase objective)
	{
		// The panel is found again when it was never found or its native object was freed.
		if (_panel == null || _panel.WasCollected)
			_panel = Object.FindObjectOfType<ObjectivesPanelReferences>();
		Il2CppSystem.Collections.Generic.List<ObjectivesPanelItem> items = _panel?.ActiveItems;
		for (int i = 0; items != null && i < items.Count; i++)
		{
			if (items[i] != null && items[i].ReferenceObjective != null && items[i].ReferenceObjective.Pointer == objective.Pointer)
				return items[i];
		}
		return null;
	}

	/// <summary>Whether a hero of this PC stands inside the goal's barrier; the barrier area is
	/// measured from its colliders the first time.</summary>
	private static bool LocalHeroInside(Goal g)
	{
		if (g.Barrier == null || g.Barrier.WasCollected)
			return false;
		if (g.Radius < 0f)
		{
			bool found = false;
			Bounds bounds = default;
			foreach (Collider collider in g.Barrier.GetComponentsInChildren<Collider>(true))
			{
				if (collider == null)
					continue;
				if (!found)
				{
					bounds = collider.bounds;
					found = true;
				}
				else
				{
					bounds.Encapsulate(collider.bounds);
				}
			}
			if (!found)
				bounds = new Bounds(g.Task.transform.position, Vector3.zero);
			StringBuilder list = new StringBuilder();
			foreach (Collider collider in g.Barrier.GetComponentsInChildren<Collider>(true))
			{
				if (collider != null)
					list.Append($" {collider.name} {collider.GetIl2CppType().Name} {collider.bounds.size.x:0.0}x{collider.bounds.size.z:0.0} on {collider.enabled && collider.gameObject.activeInHierarchy};");
			}
			Plugin.Log.LogInfo($"[Tasks] altar barrier colliders:{list}");
			g.Center = bounds.center;
			// The larger horizontal half-size is used as a circle radius: bounds of 12 x 20 m give
			// 10 m. Under 0.5 m (e.g. no colliders, giving zero-size bounds at the task) it falls
			// back to 8 m.
			g.Radius = Mathf.Max(bounds.extents.x, bounds.extents.z);
			if (g.Radius < 0.5f)
				g.Radius = 8f;
			Plugin.Log.LogInfo($"[Tasks] altar barrier at {g.Center.x:0},{g.Center.z:0}: radius {g.Radius:0.0} m.");
		}
		Il2CppSystem.Collections.Generic.List<Entity> players = GameManagerUtil.PlayerEntities;
		float radiusSquared = g.Radius * g.Radius;
		for (int i = 0; players != null && i < players.Count; i++)
		{
			Entity player = players[i];
			// Heroes driven over the network are skipped, so only this machine's own heroes decide
			// what it shows.
			if (player == null || CoopPlayers.IsNetDevice(CoopPlayers.DeviceOf(i)))
				continue;
			Vector3 offset = player.transform.position - g.Center;
			// Height is ignored, so a hero above or below the area still counts as inside.
			offset.y = 0f;
			if (offset.sqrMagnitude <= radiusSquared)
				return true;
		}
		return false;
	}

	/// <summary>Each frame: the objective of every goal is shown where a local hero is inside its
	/// barrier; the host's finished or gone goals are dropped.</summary>
	[HarmonyPatch(typeof(GameLoop), "Update")]
	[HarmonyPostfix]
	private static void ShowWhereInside()
	{
		if (_guest.Count == 0 && _host.Count == 0 || !Online)
			return;
		try
		{
			foreach (Goal goal in _guest.Values)
				Apply(goal, true);
			// Keys are gathered first because the dictionary cannot change while it is being
			// enumerated.
			List<nint> gone = null;
			foreach (KeyValuePair<nint, Goal> pair in _host)
			{
				Goal goal = pair.Value;
				if (goal.Task == null || goal.Task.WasCollected || goal.Objective == null || goal.Objective.IsComplete())
				{
					gone ??= new List<nint>();
					gone.Add(pair.Key);
				}
				else
				{
					Apply(goal, false);
				}
			}
			if (gone != null)
			{
				foreach (nint key in gone)
					_host.Remove(key);
			}
		}
		catch
		{
		}
	}

	private static void Apply(Goal g, bool guest)
	{
		if (g.Objective == null || g.Objective.IsComplete())
			return;
		bool inside = LocalHeroInside(g);
		// Only a guest adds the objective to its panel, once, when a local hero first enters.
		if (guest && inside && !g.Tracked)
		{
			if (_panel == null || _panel.WasCollected)
				_panel = Object.FindObjectOfType<ObjectivesPanelReferences>();
			// With no panel yet, Tracked stays false and the next frame tries again.
			if (_panel == null)
				return;
			_panel.TrackObjective(g.Objective);
			g.Tracked = true;
			g.Shown = true;
			Plugin.Log.LogInfo($"[Tasks] altar objective shown here ({g.Objective.Current}/{g.Objective.Total}): a hero of this PC is inside its barrier.");
		}
		// Shown starts true, so the first check with no hero inside hides the line.
		if (inside == g.Shown)
			return;
		ObjectivesPanelItem item = ItemOf(g.Objective);
		if (item == null)
			return;
		item.gameObject.SetActive(inside);
		g.Shown = inside;
		Plugin.Log.LogInfo($"[Tasks] altar objective {(inside ? "shown" : "hidden")} here: {(inside ? "a hero of this PC is inside" : "no hero of this PC inside")} its barrier.");
	}
}
