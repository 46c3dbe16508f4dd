/*
 * Detects movement on an entity from its animations and publishes it as a bool in watched
 * attributes under WA_isMoving, which the client footprint behavior listens to. Once the animation
 * manager exists, which may take a 2000 ms retry, start and stop handlers are attached. Starts
 * whose code contains a step keyword are recorded, and the flag clears only after every recorded
 * step animation has stopped.
 */
using System;
using System.Collections.Generic;
using Footprints.src.managers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Footprints.src.behaviors.server;

public class EntityFootprintsBehaviorSync(Entity entity) : EntityBehavior(entity)
{
	private IAnimationManager? animMgr;

	public static string WA_isMoving = "footprintsIsMoving";
	private bool isMoving;

	/// <summary>
	/// Matched as substrings of the lowercased animation code, so a code such as "walkslow" also
	/// counts.
	/// </summary>
	private static readonly string[] stepAnimations =
	{
		"walk", "run", "run2", "hopping", "trot", "galop", "move"
	};

	private readonly HashSet<string> activeStepAnims = new();

	public override string PropertyName() => "footprints";

	public override void OnEntityLoaded()
	{
		base.OnEntityLoaded();
		OnEntityFullyLoaded();
	}

	public override void OnEntitySpawn()
	{
		base.OnEntitySpawn();
		OnEntityFullyLoaded();
	}

	private void OnEntityFullyLoaded()
	{
		if (entity.AnimManager is not null)
		{
			TryAttachAnimEvents();
		}
		else
		{
			entity.Api.Event.RegisterCallback((_) =>
			{
				TryAttachAnimEvents();
			}, 2000);
		}
	}

	public void TryAttachAnimEvents()
	{
		// Guards against subscribing twice, since both load and spawn lead here.
		if (animMgr is not null) return;
		animMgr = entity.AnimManager;
		if (animMgr is null) return;
		animMgr.OnStartAnimation += OnAnimationStart;
		animMgr.OnAnimationStopped += OnAnimationStop;
	}

	private bool OnAnimationStart(ref AnimationMetaData meta, ref EnumHandling handling)
	{
		// Quick null check first
		if (!Core.ConfigServer.AffectAnimals || entity == null || !entity.Alive || entity.World == null)
			return true;

		// Check meta validity before attempting to access Code
		if (meta == null || string.IsNullOrEmpty(meta.Code))
			return true;

		string code = meta.Code.ToLowerInvariant();

		foreach (var keyword in stepAnimations)
		{
			if (!code.Contains(keyword)) continue;
			// Movement anim detected
			activeStepAnims.Add(code);
			isMoving = true;
			entity.WatchedAttributes.SetBool(WA_isMoving, true);
			// Marking the path dirty lets the changed flag be synced.
			entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
			break;
		}

		// Always return true to let other behaviors and systems handle the animation normally
		return true;
	}

	private void OnAnimationStop(string code)
	{
		if (!isMoving) return;

		// Example: with "walk" and "run" both active, stopping "walk" leaves "run", so the entity
		// stays moving.
		if (activeStepAnims.RemoveWhere((a) => a == code.ToLowerInvariant()) > 0 && activeStepAnims.Count == 0)
		{
			isMoving = false;
			entity.WatchedAttributes.SetBool(WA_isMoving, false);
			entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
		}
	}

	public override void OnEntityDespawn(EntityDespawnData despawn)
	{
		base.OnEntityDespawn(despawn);
		Dispose();
	}

	public override void OnEntityDeath(DamageSource damageSourceForDeath)
	{
		base.OnEntityDeath(damageSourceForDeath);
		Dispose();
	}


	/// <summary>
	/// Unsubscribes from the stored manager and forgets the recorded step animations.
	/// </summary>
	private void Dispose()
	{
		if (animMgr is not null)
		{
			animMgr.OnStartAnimation -= OnAnimationStart;
			animMgr.OnAnimationStopped -= OnAnimationStop;
		}
		this.activeStepAnims.Clear();
	}
}
