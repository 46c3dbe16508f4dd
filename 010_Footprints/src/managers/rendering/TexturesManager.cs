/*
 * Keeps a registry of footprint textures keyed by a string id, in one low-resolution and one
 * high-resolution table, and turns footprint kinds into loaded texture ids. Init recreates the
 * path tables, registers the default pair, then runs callbacks queued with AddPostInitMethod,
 * which is where further keys can be registered. LoadAtlas must follow: it loads every registered
 * path under the footprints asset domain and records the id for each key. GetTexture maps an
 * EPrintTexture value to one of those keys, GetPlayerTexture chooses the value for a player, and
 * Dispose empties every table and the callback queue.
 */
using Footprints.src.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using System.Collections.Concurrent;
using Vintagestory.GameContent;

namespace Footprints.src.managers.rendering
{
    internal class TexturesManager
    {
        /// <summary>
        /// Set by LoadAtlas so that a later load first releases the textures loaded before; cleared
        /// by Dispose.
        /// </summary>
        private static bool atlasLoaded = false;
        /// <summary>
        /// Callbacks that Init runs in the order they were added; they persist across Init calls
        /// and are cleared only by Dispose.
        /// </summary>
        private static Action[] postInitMethods = [];
        /// <summary>
        /// Created only by Init or Dispose, so the RegisterTexturePath methods need one of them to
        /// have run first.
        /// </summary>
        private static Dictionary<string, string> Textures_Dictionary_low;
        private static Dictionary<string, string> Textures_Dictionary_high;
        /// <summary>
        /// Texture ids from LoadAtlas for each key; Init does not reset these, so ids from an
        /// earlier load remain until LoadAtlas overwrites them or Dispose clears them.
        /// </summary>
        private static Dictionary<string, int> Textures_ID_Dictionary_low = [];
        private static Dictionary<string, int> Textures_ID_Dictionary_high = [];
        public static void Init()
        {
            Textures_Dictionary_low = [];
            Textures_Dictionary_high = [];
            RegisterTexturePath_Low("default", "textures/decals/low.png");
            RegisterTexturePath_High("default", "textures/decals/high.png");
            postInit();
        }
        private static void postInit()
        {
            foreach (var method in postInitMethods)
            {
                method.Invoke();
            }
        }
        public static void AddPostInitMethod(Action method)
        {
            // Builds a new array with the callback appended, so the same callback added twice runs
            // twice.
            var list = postInitMethods.ToList();
            list.Add(method);
            postInitMethods = list.ToArray();
        }
        public static void RegisterTexturePath_High(string modId, string texturePath)
        {
            // TryAdd keeps the first path for each key and ignores later ones, so callbacks cannot
            // replace the default path set in Init.
            Textures_Dictionary_high.TryAdd(modId, texturePath);
        }
        public static void RegisterTexturePath_Low(string modId, string texturePath)
        {
            Textures_Dictionary_low.TryAdd(modId, texturePath);
        }
        public static void LoadAtlas(ICoreClientAPI capi)
        {
            if (atlasLoaded)
            {
                // On a reload, the textures for every registered path are removed first, and then
                // all paths are loaded again below.
                foreach (var entry in Textures_Dictionary_low)
                    capi.Render.RemoveTexture(new AssetLocation("footprints", entry.Value));

                foreach (var entry in Textures_Dictionary_high)
                    capi.Render.RemoveTexture(new AssetLocation("footprints", entry.Value));
            }
            foreach (var entry in Textures_Dictionary_low)
            {
                // Paths are resolved in the footprints asset domain, and the resulting id is
                // stored under the same key as its path.
                int id = capi.Render.GetOrLoadTexture(new AssetLocation("footprints", entry.Value));
                Textures_ID_Dictionary_low[entry.Key] = id;
            }

            foreach (var entry in Textures_Dictionary_high)
            {
                int id = capi.Render.GetOrLoadTexture(new AssetLocation("footprints", entry.Value));
                Textures_ID_Dictionary_high[entry.Key] = id;
            }
            atlasLoaded = true;
        }
        /// <summary>
        /// -1 marks a key that has no loaded texture.
        /// </summary>
        private static int TryGetTexture(Dictionary<string, int> dict, string key)
        {
            return dict.TryGetValue(key, out int value) ? value : -1;
        }

        /// <summary>
        /// Chooses the low or high id table, maps the kind to a key, and returns that key's id, or
        /// -1 when the key was never loaded or the kind is not listed. Most built-in creatures and
        /// the plain player share the default key. Several kinds depend on resolution: hedgehog
        /// gives the default id at low resolution but the thecritterpack id at high resolution, and
        /// spheniscidae falls back to thecritterpack at low resolution.
        /// </summary>
        internal static int GetTexture(bool isLowRes, EPrintTexture texture)
        {
            var dict = isLowRes ? Textures_ID_Dictionary_low : Textures_ID_Dictionary_high;

            return texture switch
            {
                // Vintage Story Mod - Animal Prints
                EPrintTexture.bear
                or EPrintTexture.chicken
                or EPrintTexture.deer
                or EPrintTexture.fox
                or EPrintTexture.elk
                or EPrintTexture.gazelle
                or EPrintTexture.goat
                or EPrintTexture.hare
                or EPrintTexture.hyena
                or EPrintTexture.moose
                or EPrintTexture.pig
                or EPrintTexture.raccoon
                or EPrintTexture.sheep
                or EPrintTexture.wolf
                or EPrintTexture.bowtorn
                or EPrintTexture.drifter
                or EPrintTexture.locust
                or EPrintTexture.shiver
                or EPrintTexture.player
                or EPrintTexture.fallback => TryGetTexture(dict, "default"),

                // Other mods, optional prints
                EPrintTexture.playerCustom => TryGetTexture(dict, "custom"),
                EPrintTexture.horse => TryGetTexture(dict, "equus"), // Real Horses And Other Animals
                EPrintTexture.cat => TryGetTexture(dict, "cats"), // Cats
                EPrintTexture.playerfox => TryGetTexture(dict, "simpleanthrofoxplayer"), // Fox Anthro Race
                EPrintTexture.playerkobold => TryGetTexture(dict, "koboldrdx"), // Kobold Race
                EPrintTexture.playerlupine => TryGetTexture(dict, "lupines"), // Lupine Race
                EPrintTexture.playeravali => TryGetTexture(dict, "vintagebirbs"), // Avali Race
                EPrintTexture.playerfeatherbornhuman
                or EPrintTexture.playerraptori => TryGetTexture(dict, "featherborn"), // Featherborn Race
                EPrintTexture.playerskaven => TryGetTexture(dict, "vintageskavenrat"), // Skaven Race
                EPrintTexture.playerdragon => TryGetTexture(dict, "kcsdragons"), // Dragons Race
                EPrintTexture.playerexpie => TryGetTexture(dict, "expie"), // Expies Race
                EPrintTexture.auroch => TryGetTexture(dict, "medievalexpansionpatch"), // Medieval Expansion Patch 
                EPrintTexture.hedgehog
                or EPrintTexture.squirrel => isLowRes ? TryGetTexture(dict, "default") : TryGetTexture(dict, "thecritterpack"), // Critter Pack
                EPrintTexture.bird
                or EPrintTexture.duck => TryGetTexture(dict, "thecritterpack"), // Critter Pack
                EPrintTexture.yak => TryGetTexture(dict, "default"), // Outlands: Redux
                EPrintTexture.dragon => TryGetTexture(dict, "draconis"), // Draconis
                EPrintTexture.dasyuridae => TryGetTexture(dict, "thylacinidae"), // Australian Animals Mod
                EPrintTexture.meiolaniidae => TryGetTexture(dict, "meiolaniidae"), // Australian Animals Mod
                EPrintTexture.bovinae => isLowRes ? TryGetTexture(dict, "default") : TryGetTexture(dict, "bovinae"), // Animals Enhancement
                EPrintTexture.diprotodontidae => TryGetTexture(dict, "default"), // Australian Animals Mod
                EPrintTexture.thylacoleonidae
                or EPrintTexture.vombatidae => TryGetTexture(dict, "vombatidae"), // Australian Animals Mod
                EPrintTexture.elephantidae => TryGetTexture(dict, "elephantidae"), // Asiatic Animals Mod
                EPrintTexture.spheniscidae => isLowRes ? TryGetTexture(dict, "thecritterpack") : TryGetTexture(dict, "spheniscidae"), // Tetracorphos Animals
                EPrintTexture.manidae => TryGetTexture(dict, "manidae"), // Animal Pangolins
                EPrintTexture.acanthisittidae
                or EPrintTexture.rallidae
                or EPrintTexture.strigopidae => TryGetTexture(dict, "thecritterpack"), // Critter Pack
                EPrintTexture.aegothelidae
                or EPrintTexture.anatidae
                or EPrintTexture.apterygidae
                or EPrintTexture.aptornithidae
                or EPrintTexture.dinornithidae => TryGetTexture(dict, "dinornithidae"), // Animalia Reworked
                EPrintTexture.emeidae => TryGetTexture(dict, "default"), // Tetracorphos Animals
                EPrintTexture.megalapterygidae => TryGetTexture(dict, "thecritterpack"), // Critter Pack
                EPrintTexture.rhinocerotidae => TryGetTexture(dict, "rhinocerotidae"), // Many Asiatic Animals
                EPrintTexture.casuariidae => TryGetTexture(dict, "casuariidae"), // Tetracorphos Animals
                EPrintTexture.machairodontinae => TryGetTexture(dict, "machairodontinae"), // Animalia Reworked
                EPrintTexture.ferocidon => TryGetTexture(dict, "archosaur"), // Archosaurs Mod
                EPrintTexture.ent
                or EPrintTexture.goblin
                or EPrintTexture.ork
                or EPrintTexture.skeleton
                or EPrintTexture.treant => TryGetTexture(dict, "fantasycreatures"), // Fantasy Creatures
                _ => -1,
            };
        }
        /// <summary>
        /// Checks run in a fixed order and the first match wins. The custom prints setting
        /// overrides everything. Next, an enabled simpleanthrofoxplayer mod applies to every player
        /// whatever the skin. Only then is the skinModel attribute searched by substring. For
        /// example, a model string containing both kcsdragons and kobold yields playerdragon
        /// because that test comes first; a missing skinModel, or one that matches nothing, yields
        /// player.
        /// </summary>
        internal static EPrintTexture GetPlayerTexture(EntityPlayer player)
        {
            EPrintTexture index = EPrintTexture.player;
            if (Core.ConfigClient.CustomPlayerPrints)
            {
                index = EPrintTexture.playerCustom;
                return index;
            }
            if (Core.cApi.ModLoader.IsModEnabled("simpleanthrofoxplayer"))
            {
                index = EPrintTexture.playerfox;
                return index;
            }
            var playerModel = player.WatchedAttributes.GetString("skinModel");
            if (playerModel != null && playerModel.Contains("kcsdragons"))
            {
                index = EPrintTexture.playerdragon;
                return index;
            }
            if (playerModel != null && playerModel.Contains("kobold"))
            {
                index = EPrintTexture.playerkobold;
                return index;
            }
            if (playerModel != null && playerModel.Contains("lupine"))
            {
                index = EPrintTexture.playerlupine;
                return index;
            }
            if (playerModel != null && playerModel.Contains("avali"))
            {
                index = EPrintTexture.playeravali;
                return index;
            }
            // Three featherborn model prefixes share one kind, while featherborn:raptori gets its
            // own kind below.
            if (playerModel != null && (playerModel.Contains("featherborn:avian") || playerModel.Contains("featherborn:harpy") || playerModel.Contains("featherborn:cyndari")))
            {
                index = EPrintTexture.playerfeatherbornhuman;
                return index;
            }
            if (playerModel != null && playerModel.Contains("featherborn:raptori"))
            {
                index = EPrintTexture.playerraptori;
                return index;
            }
            // This model maps to the generic fox kind rather than a player-specific one.
            if (playerModel != null && playerModel.Contains("fluffydreg"))
            {
                index = EPrintTexture.fox;
                return index;
            }
            if (playerModel != null && playerModel.Contains("skaven"))
            {
                index = EPrintTexture.playerskaven;
                return index;
            }
            if (playerModel != null && playerModel.Contains("expie:"))
            {
                index = EPrintTexture.playerexpie;
                return index;
            }
            return index;
        }

        /// <summary>
        /// After this, Init must run again before keys can be registered, and post-init callbacks
        /// must be added again because the queue is emptied.
        /// </summary>
        public static void Dispose()
        {
            atlasLoaded = false;
            postInitMethods = [];
            Textures_Dictionary_low = [];
            Textures_Dictionary_high = [];
            Textures_ID_Dictionary_low = [];
            Textures_ID_Dictionary_high = [];
        }
    }
}
