/*
 * Places footprints for player entities by subscribing to each player's foot-step and impact
 * events instead of running as an entity behavior. On the client only, the constructor waits 2000
 * ms and then hooks world spawn, load and despawn events. It also attaches to the local player and
 * every known player, starts the LOD manager's footprint processing and logs its stats every 1010
 * ms. Attachment is keyed by player UID, and the stored delegates let detach and Dispose remove
 * exactly the handlers that were added. Each step or hard landing goes through OnFootStep, which
 * checks config and player state, picks the player's texture and adds one or two prints through
 * the renderer.
 */
using System;
using System.Collections.Generic;
using components.Footprints;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Footprints.src.managers;
using Vintagestory.API.MathTools;
using Footprints.src.managers.rendering;
using Footprints.src.utils;

namespace Footprints.src.behaviors.client;
//HANDLES only players. not entity behavior...
public class PlayerFootprintTracker
{
	private readonly ICoreClientAPI capi;
	LODManager lodManager = new LODManager();
	FootprintRenderer renderer;
	HashSet<string> attachedPlayers = new HashSet<string>();
	/// <summary>
	/// Keeps the exact delegate instances for each UID, because newly created lambdas would not
	/// match when unsubscribing.
	/// </summary>
	readonly Dictionary<string, (EntityPlayer player, Action step, Action<double> impact)> handlers = new();

	/// <summary>
	/// Foot side for the next print, shared by all tracked players.
	/// </summary>
	bool leftNext = false;

	public bool AffectPlayer = true;

	const float StepOffset = 0.15f;//half of voxel.

	public PlayerFootprintTracker(ICoreClientAPI capi, FootprintRenderer renderer)
	{
		this.capi = capi;
		this.renderer = renderer;
		//so others dont step on tracker (they have their own tracker already)
		if (capi.Side.IsClient())
		{
			capi.Event.RegisterCallback((dt) =>
			{
				capi.Event.OnEntitySpawn += OnEntitySpawn;//attach new connected player
				capi.Event.OnEntityLoaded += OnEntityLoaded;//attach same player upon seeing them again...
				capi.Event.OnEntityDespawn += OnEntityDespawn;
				var capiPlayer = capi.World.Player?.Entity;
				TryAttachToPlayer(capiPlayer);

				foreach (var player in capi.World.AllPlayers)
				{
					TryAttachToPlayer(player.Entity);
				}
				lodManager.StartFootprintProcessing(capiPlayer, renderer);

				capi.Event.RegisterGameTickListener((dt) => lodManager.statsLogger.TryLog(), 1010);
			}, 2000);
		}
	}
	void OnEntitySpawn(Entity entity) => TryAttachToPlayer(entity as EntityPlayer);
	void OnEntityLoaded(Entity entity) => TryAttachToPlayer(entity as EntityPlayer);
	void OnEntityDespawn(Entity entity, EntityDespawnData reasonData)
	{
		// Only disconnects detach; other despawns leave the handlers in place, and a later load
		// finds the UID already attached.
		if (reasonData.Reason == EnumDespawnReason.Disconnect)
		{
			if (entity is EntityPlayer ep)
				TryDetachFromPlayer(ep);
		}
	}

	void TryAttachToPlayer(EntityPlayer ep)
	{
		if (ep == null) return;
		// A UID that is already present means its handlers are subscribed, so a second spawn or
		// load event does nothing.
		if (!attachedPlayers.Add(ep.PlayerUID)) return;

		Action step = () => OnFootStep(ep);
		Action<double> impact = (velocity) => _OnImpact(velocity, ep);
		handlers[ep.PlayerUID] = (ep, step, impact);
		ep.OnFootStep += step;
		ep.OnImpact += impact;
		
	}

	void TryDetachFromPlayer(EntityPlayer ep)
	{
		if (ep == null) return;
		if (!attachedPlayers.Remove(ep.PlayerUID)) return;

		if (!handlers.Remove(ep.PlayerUID, out var h)) return;
		h.player.OnFootStep -= h.step;
		h.player.OnImpact -= h.impact;
	}


	private void _OnImpact(double velocity, EntityPlayer player)
	{
		// Only downward impacts count: the value is negated, so for example -0.2 becomes 0.2,
		// which is above 0.15 and leaves two prints.
		if (velocity >= 0.0)
		{
			return;
		}
		velocity *= -1.0;
		if (velocity > 0.15)
		{
			OnFootStep(player, dual: true);
		}
		else if (velocity > 0.111)
		{
			// Between 0.111 and 0.15, a single print is placed only when both horizontal motion
			// components exceed 0.0002; otherwise both feet are printed.
			if (player.Pos.Motion.X > 0.0002 && player.Pos.Motion.Z > 0.0002)
			{
				OnFootStep(player, dual: false);
			}
			else
			{
				OnFootStep(player, dual: true);
			}
		}
	}

	private Vec3f OnFootStep(EntityPlayer player, bool dual = false)
	{
		// Returns null without printing when the player is airborne or dead, is sneaking while
		// sneak prints are off, or when any toggle disables players.
		if (!AffectPlayer || !Core.ConfigClient.FootprintEffect || !Core.ConfigClient.TogglePlayers || player == null || !player.Alive || player.Pos == null || renderer == null || !player.OnGround || player.Controls.Sneak && !Core.ConfigClient.ToggleWhenSneaking)
		{
			return null;
		}

		Vec3d playerPos = player.Pos.XYZ.Clone();

		float yaw = (float)player.Pos.Yaw;
		float Degree = yaw * GameMath.RAD2DEG;

		Vec3f footprintPos = null;


		int maxCount = dual ? 2 : 1;
		// Captured so that the second print of a pair takes the opposite side from the first, even
		// though leftNext may flip between them.
		var localLeft = leftNext;
		Vec3f firstPos = null;
		Vec3f beforeSecondPos = null;
		var playerTexture = TexturesManager.GetPlayerTexture(player);
		
		for (int j = 0; j < maxCount; j++)
		{
			
			var leftSide = j == 0 ? localLeft : !localLeft;
			if (j == 1)
			{
				
				int i = UVCoordStorage.GetInitTextureIndex(playerTexture, Core.ConfigClient.LowResolution);
				firstPos = Footprint.GetGroundedPos(playerPos, yaw, StepOffset, leftNext, playerTexture, i);

				if (beforeSecondPos != null && firstPos != null)
				{
					// A squared distance below 0.02 (about 0.14 blocks apart) flips the side and
					// grounds the position again before the print is added.
					var dsq = beforeSecondPos.DistanceSq((double)firstPos.X, firstPos.Y, firstPos.Z);
					if (dsq < 0.02)
					{
						leftSide = !leftSide;
						firstPos = Footprint.GetGroundedPos(playerPos, yaw, StepOffset, leftNext, playerTexture, i);
						
					}
				}
				footprintPos = renderer.AddFootprint(player, firstPos, Degree, true, leftSide, 1f, playerTexture, i, 1f);
			}
			else
			{
				int i = UVCoordStorage.GetInitTextureIndex(playerTexture, Core.ConfigClient.LowResolution);
				beforeSecondPos = Footprint.GetGroundedPos(playerPos, yaw, StepOffset, leftNext, playerTexture, i);
				footprintPos = renderer.AddFootprint(player, beforeSecondPos, Degree, true, leftSide, 1f, playerTexture, i, 1f);
				
			}

			if (footprintPos != null)
			{
				leftNext = !leftNext;
			}
		}


		// Holds the result of the last AddFootprint call, so for a pair it is the second print's
		// position or null.
		return footprintPos;
	}
	public void Dispose()
	{
		//disposing of events and footprints prior or else you cant dispose of the players and you load footprints back again...
		//bug fix for switching realms/worlds without first leaving the current one...
		foreach (var s in attachedPlayers)
		{
			try
			{
				if (handlers.TryGetValue(s, out var h))
				{
					h.player.OnFootStep -= h.step;
					h.player.OnImpact -= h.impact;
				}
			}
			catch (Exception)
			{
				//prevents a crash upon switching worlds or exiting to main menu. File Not found error intependently upon footsteps disposing??
			}
		}
		lodManager.StopFootprintProcessing();
	}

}
