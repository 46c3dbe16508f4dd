/*
 * Client-side footprint trail for non-player entities. Initialize reads step spacing, print size
 * and texture from the behavior's attributes, and on the client it listens for the moving flag
 * that EntityFootprintsBehaviorSync writes into watched attributes. When that flag turns true and
 * the config filters pass, the instance registers with FootprintTickManager; it unregisters when
 * the flag turns false, on despawn or on death. While it is registered, GlobalStepTick places a
 * print through Core.renderer once the entity has moved a random, speed-scaled distance, switching
 * between left and right feet.
 */
using System;
using System.Linq;
using Footprints.src.behaviors.server;
using Footprints.src.managers;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Footprints.src.utils;
using Footprints.src.managers.rendering;
using components.Footprints;

namespace Footprints.src.behaviors.client;

public class EntityFootprintsBehavior : EntityBehavior, IDisposable
{
	private static readonly Random Ran = new();
	
	/// <summary>
	/// Shared by all instances, so only the first Initialize creates the rust-creature tag set.
	/// </summary>
	private static bool isTagCached = false;
	private bool leftNext = false;

	private float stepDistance = 1f;
	EPrintTexture texture;
	private static TagSetFast rustCreatureTag;
	float sizeMultiplier = 1f;

	Vec3d lastStepPos = new Vec3d();
	Vec3d lastTickPos = new Vec3d();

	const float StepOffset = 0.15f;//half of voxel.
	const float MinSpeed = 0.001f;
	const float MaxSpeed = 0.015f;
	
	public EntityFootprintsBehavior(Entity entity) : base(entity) { }

	public override string PropertyName() => "footprints";

	public override void Initialize(EntityProperties properties, JsonObject attributes)
	{
		base.Initialize(properties, attributes);
		if (!isTagCached)
		{
			entity.Api.EntityTagRegistry.TryCreateTagSetAndLogIssues(out rustCreatureTag, "rust-creature");
			isTagCached = true;
		}
		stepDistance = attributes["attributes"]["stepDistance"].AsFloat(1.5f);
		sizeMultiplier = attributes["attributes"]["sizeMultiplier"].AsFloat(1f);

		// The string is lowercased and parsed case-insensitively against EPrintTexture; an empty
		// or unrecognized name falls back to EPrintTexture.fallback.
		if (!Enum.TryParse(attributes["attributes"]["texture"].AsString("").ToLower(), true, out texture))
		{
			texture = EPrintTexture.fallback;
		}

		if (entity.Api is ICoreClientAPI)
		{
			entity.WatchedAttributes.RegisterModifiedListener(EntityFootprintsBehaviorSync.WA_isMoving, OnAnimationChange);
		}
	}

	private void OnAnimationChange()
	{
		if (!Core.ConfigClient.FootprintEffect)
		{
			return;
		}
		// Entities with a generation above zero are skipped unless domesticated prints are
		// enabled.
		if (entity.WatchedAttributes.GetInt("generation", 0) > 0 && !Core.ConfigClient.ToggleDomesticated)
		{
			return;
		}
		if (entity.WatchedAttributes.GetBool(EntityFootprintsBehaviorSync.WA_isMoving))
		{
			if (Core.ConfigClient.ToggleAnimalsWhitelist)
			{
				var isWhitelisted = false;
				foreach (var whitelisted in Core.ConfigClient.AnimalsWhitelist.ToList())
				{
					// Prefix match on the full entity code; the first matching entry ends the
					// search.
					isWhitelisted = entity.Code.ToString().StartsWithFast(whitelisted);
					if (isWhitelisted)
						break;
				}

				if (!isWhitelisted)
					return;
			}
			FootprintTickManager.Register(this);
		}
		else
		{
			FootprintTickManager.Unregister(this);
		}
	}

	private bool SpawnFootprint(float speed)
	{
		// Normalizes speed into 0..1: a speed of 0.008 gives (0.008 - 0.001) / 0.014 = 0.5, and
		// speeds of 0.015 or more give 1.
		float t = GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f);
		Vec3d playerPos = entity.Pos.XYZ.Clone();

		float yaw = entity.Pos.Yaw;
		float Degree = yaw * GameMath.RAD2DEG;

		int init = UVCoordStorage.GetInitTextureIndex(texture, Core.ConfigClient.LowResolution);

		Vec3f footprintPos = Footprint.GetGroundedPos(playerPos, yaw, StepOffset, leftNext, texture, init);
		bool Spawned = (Vec3f)null != Core.renderer.AddFootprint(entity, footprintPos, Degree, false, leftNext, t, texture, init, sizeMultiplier);

		// The foot switches only when the renderer accepted the print, so a rejected print is
		// tried again on the same side.
		if (Spawned)
			leftNext = !leftNext;
		return Spawned;
	}

	public void GlobalStepTick(float dt)
	{
		if (!Core.ConfigClient.ToggleAnimals)
		{
			return;
		}
		if (entity == null || !entity.Alive)
		{
			return;
		}
		if (rustCreatureTag.IsFullyContainedIn(ref entity.Tags) && !Core.ConfigClient.ToggleLoreMonster)
		{
			return;
		}
		Vec3d curPos = entity.Pos.XYZ;
		curPos.DistanceTo(lastTickPos);
		lastTickPos.Set(curPos);
		Vec3d vel = entity.Pos.Motion;

		float speed = (float)Math.Sqrt(vel.X * vel.X + vel.Z * vel.Z);

		if (speed < MinSpeed)
			return;

		var RanScale = GameMath.Lerp(0.3f, 1.8f, (float)Ran.NextDouble());
		// Example: a speed of 0.008 gives Lerp(0.6, 2, 0.5) = 1.3, so with stepDistance 1.5 and a
		// random scale of 1 the gap is MinimalStepDistance + 1.95 blocks.
		var minDistance = Core.ConfigClient.MinimalStepDistance + stepDistance * RanScale * GameMath.Lerp(0.6f, 2f, GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f));//speed-based minimal distance
		if (curPos.DistanceTo(lastStepPos) >= minDistance && SpawnFootprint(speed))
		{
			// Updated only after a successful spawn, so a failed attempt is tried again on the
			// next tick.
			lastStepPos.Set(curPos);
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

	public void Dispose()
	{
		FootprintTickManager.Unregister(this);
	}
}
