/*
 * Integration tests for the RunicMagic mod: every fact starts a HostSession over a data directory,
 * drives it with chat and console commands through Run, and asserts on the returned text, on
 * entity and inventory state read from the server or client world, and on the mod's own runtime
 * services. The test assembly has no compile-time reference to the mod, so mod types are looked up
 * by name in the loaded assembly and reached through reflection, dynamic and compiled expression
 * trees. Spells are built as the mod's model objects and serialized by its own codec, so their
 * words match the current world's generated language. Tests that open several sessions on one
 * directory check what a restart keeps.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Facts share no instance fields; the only shared state is the mod's static runtime services,
    /// read through Runtime, which belong to whatever copy of the mod assembly is last in the
    /// AppDomain's list when the helper runs.
    /// </summary>
    public class RunicMagicTests
    {
        /// <summary>
        /// Assembly simple name, used both to find the loaded mod assembly and as the mod that each
        /// HostSession is asked to start.
        /// </summary>
        const string Mod = "003_RunicMagic";

        /// <summary>The mod's assembly as the host loaded it (the tests do not reference the mods).</summary>
        static Assembly ModAssembly => AppDomain.CurrentDomain.GetAssemblies().Last(a => a.GetName().Name == Mod);

        /// <summary>
        /// Passing true makes GetType throw when the name does not resolve, so a missing mod type
        /// fails the test at the lookup itself rather than later as a null dereference.
        /// </summary>
        static Type ModType(string name) => ModAssembly.GetType(name, true);

        /// <summary>RunicMagicRuntime's service of that name.</summary>
        static dynamic Runtime(string name) => ModType("RunicMagic.Core.RunicMagicRuntime").GetProperty(name).GetValue(null);

        /// <summary>The spell in this world's words and grammar.</summary>
        static string Spell(string subject, string action, params string[] descriptors)
        {
            // Builds a one-effect Spell by reflection; the effects array is created with the mod's
            // SpellEffect element type so Activator.CreateInstance can match a constructor
            // parameter typed as an array of that type, which an object[] would not.
            var effectType = ModType("RunicMagic.Magic.Model.SpellEffect");
            var effects = Array.CreateInstance(effectType, 1);
            // The action and the whole descriptors array are passed as the two constructor
            // arguments; with no descriptors the effect gets an empty array, not null.
            effects.SetValue(Activator.CreateInstance(effectType, action, descriptors), 0);
            var spell = Activator.CreateInstance(ModType("RunicMagic.Magic.Model.Spell"), subject, effects);
            // The codec instance is read twice, once to find Serialize on its runtime type and
            // once as the call target; the text returned is made of the current world's tokens, so
            // a spell must be built in the session that will use it.
            return (string)((object)Runtime("SpellCodec")).GetType().GetMethod("Serialize").Invoke((object)Runtime("SpellCodec"), new[] { spell });
        }

        /// <summary>
        /// Maps a semantic id such as subject:self to the token the current world's language uses
        /// for it; tests splice these tokens into command text and into expected output.
        /// </summary>
        static string Token(string semanticId) => (string)Runtime("WorldLanguage").SemanticToToken[semanticId];

        /// <summary>
        /// Number of written spell bindings in the runtime's state; admin bindspell and
        /// giveparchment each add one, as the admin command test shows by reaching 2.
        /// </summary>
        static int Bindings() => (int)Runtime("WrittenSpellBindings").State.Bindings.Count;

        /// <summary>
        /// Single throws unless exactly one binding exists, so this doubles as an assertion that
        /// the session created only one.
        /// </summary>
        static string OnlyBindingId() => ((IEnumerable<string>)Runtime("WrittenSpellBindings").State.Bindings.Keys).Single();

        /// <summary>
        /// Each call makes a new uniquely named directory under the temp path; handing the same
        /// DirectoryInfo to a second HostSession is how the tests model a server restart on the
        /// same save.
        /// </summary>
        static DirectoryInfo FreshData() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "runic-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// Pulls the id out of the startup log, e.g. "world language runic-3fa9" gives
        /// "runic-3fa9"; when the pattern does not match, Groups[1].Value is an empty string.
        /// </summary>
        static string LanguageId(string startup) => Regex.Match(startup, @"world language (runic-[0-9a-f]+)").Groups[1].Value;

        [Fact]
        public void LexiconIsGeneratedForTheWorldAndKeptInTheSave()
        {
            // Two sessions share this directory so the second must read the language back from the
            // save; a third session on a new directory must generate a different language id.
            var data = FreshData();
            string id, token;
            using (var s = new HostSession(data, Mod))
            {
                id = LanguageId(s.Startup);
                token = Token("subject:self");
                // The lookup command answers in both directions, by semantic id and by token, with
                // the same "id = token" line.
                Assert.Contains("subject:self = " + token, s.Run("/runicadmin lookup subject:self"));
                Assert.Contains("subject:self = " + token, s.Run("/runicadmin lookup " + token));
            }
            using (var s = new HostSession(data, Mod))
            {
                // Both the language id and the token for subject:self are unchanged after the
                // restart.
                Assert.Equal(id, LanguageId(s.Startup));
                Assert.Equal(token, Token("subject:self"));
            }
            using (var s = new HostSession(FreshData(), Mod))
                Assert.NotEqual(id, LanguageId(s.Startup));
        }

        [Fact]
        public void ServerConfigIsLoadedAndWrittenBackNormalized()
        {
            var data = FreshData();
            var file = Path.Combine(data.FullName, "ModConfig", "runicmagic-server.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A cooldownScale of 2 is accepted: it is loaded, and the file is rewritten in full
            // form, gaining keys such as maximumExhaustionStacks that the input lacked.
            File.WriteAllText(file, "{ \"casting\": { \"cooldownScale\": 2 } }");
            using (var s = new HostSession(data, Mod))
            {
                Assert.Contains("loaded server config", s.Startup);
                Assert.Equal(2, (double)Runtime("ServerConfig").Casting.CooldownScale);
                Assert.Contains("\"maximumExhaustionStacks\"", File.ReadAllText(file));
            }
            // A cooldownScale of 99 is rejected: startup reports that it could not load, the
            // default scale of 1 is used, and the file still holds the rejected value instead of
            // being overwritten.
            File.WriteAllText(file, "{ \"casting\": { \"cooldownScale\": 99 } }");
            using (var s = new HostSession(data, Mod))
            {
                Assert.Contains("could not load", s.Startup);
                Assert.Equal(1, (double)Runtime("ServerConfig").Casting.CooldownScale);
                Assert.Contains("99", File.ReadAllText(file));
            }
        }

        [Fact]
        public void AdminCommandsReportAndChangeTheRegistries()
        {
            using var s = new HostSession(FreshData(), Mod);
            Assert.Contains("World language runic-", s.Run("/runicadmin status"));
            var page1 = s.Run("/runicadmin words");
            // The first page of the words listing holds twelve "id = token" lines; the multiline
            // regex counts lines that start with that shape.
            Assert.Equal(12, Regex.Matches(page1, @"^\w+:[\w.]+ = \w+", RegexOptions.Multiline).Count);
            // Page 0 lies outside the accepted range of 1 to 9999.
            Assert.Contains("Number must be between 1 and 9999", s.Run("/runicadmin words 0"));
            // Words are discovered before binding, because binding refuses spells whose words the
            // player does not know, as the next test shows.
            s.Run("/runicadmin discoverall");
            var heal = Spell("subject:self", "action:heal");
            s.Run("/runicadmin bindspell player_parchment " + heal);
            var bindingId = OnlyBindingId();
            Assert.Contains(bindingId, s.Run("/runicadmin binding " + bindingId));
            // giveparchment puts a parchment signed by runicmagic into the active hotbar slot and
            // creates the second binding.
            s.Run("/runicadmin giveparchment server_parchment " + heal);
            var parchment = s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack;
            Assert.Equal("game:paper-parchment", parchment.Collectible.Code.ToString());
            Assert.Equal("runicmagic", parchment.Attributes.GetString("signedbyuid"));
            Assert.Equal(2, Bindings());
            Assert.Contains("Inscription for parchment_player_written", s.Run("/runicadmin inscriptionrequirements player_parchment " + heal));
            // validate counts both bindings made above, and repair reports that it finished.
            Assert.Contains("Integrity healthy: 2 written spell bindings", s.Run("/runicadmin validate"));
            Assert.Contains("Repair done", s.Run("/runicadmin repair"));
        }

        [Fact]
        public void AdminBindingsRefuseWordsThePlayerDoesNotKnow()
        {
            using var s = new HostSession(FreshData(), Mod);
            var heal = Spell("subject:self", "action:heal");
            // Without discoverall both admin paths refuse; Run takes several commands, so the
            // parchment is given first and inscribeparchment has something to act on.
            Assert.Contains("[error] The spell uses words you do not know.", s.Run("/runicadmin bindspell player_parchment " + heal));
            Assert.Contains("[error] The inscription uses words you do not know.", s.Run("give game:paper-parchment", "/runicadmin inscribeparchment " + heal));
            // Neither refusal leaves a binding behind.
            Assert.Equal(0, Bindings());
        }

        [Fact]
        public void AdminCommandsNeedControlServer()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Removing controlserver is enough to lose the command; only the absence of an
            // integrity report is checked, not the refusal text.
            s.Host.Server.Player.PrivilegeSet.Remove(Privilege.controlserver);
            Assert.DoesNotContain("Integrity", s.Run("/runicadmin validate"));
        }

        [Fact]
        public void OtherModsRegisterPurgeHandlersWithCheckedIds()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The purge registry is reached through the PurgeEffects property of the mod's API
            // system, as another mod would reach it.
            var system = s.Host.Server.ModLoaderImpl.GetModSystem("RunicMagic.Api.RunicMagicApiSystem");
            var purge = system.GetType().GetProperty("PurgeEffects").GetValue(system);
            var tryRegister = ModType("RunicMagic.Api.IRunicPurgeRegistry").GetMethod("TryRegister");
            var contextType = ModType("RunicMagic.Api.RunicPurgeContext");
            // Compiles a Func<RunicPurgeContext, bool> that returns true; expression trees are
            // used because the context type is only known at run time.
            var handler = Expression.Lambda(typeof(Func<,>).MakeGenericType(contextType, typeof(bool)), Expression.Constant(true), Expression.Parameter(contextType)).Compile();
            object registration = null;
            // TryRegister's fifth parameter is an out value that reflection writes back into
            // args[4]; the ??= keeps the first registration received so it can be checked and
            // disposed later.
            bool Register(string owner, string effect, int polarity = 0)
            {
                // The polarity int is converted to the mod's RunicPurgePolarity enum, so the
                // undefined value 7 reaches the registry as an enum value too.
                var args = new object[] { owner, effect, Enum.ToObject(ModType("RunicMagic.Api.RunicPurgePolarity"), polarity), handler, null };
                bool ok = (bool)tryRegister.Invoke(purge, args);
                registration ??= args[4];
                return ok;
            }
            Assert.True(Register("othermod", "frost-curse"));
            var first = registration;
            bool IsRegistered() => (bool)ModType("RunicMagic.Api.IRunicPurgeRegistration").GetProperty("IsRegistered").GetValue(first);
            Assert.True(IsRegistered());
            // A second registration of the same owner and effect pair is refused.
            Assert.False(Register("othermod", "frost-curse"));
            // Ids are checked: a capitalised owner, an effect id with a space and polarity 7 are
            // each refused.
            Assert.False(Register("OtherMod", "x"));
            Assert.False(Register("othermod", "bad id", 1));
            Assert.False(Register("othermod", "x", 7));
            // frost-curse plus effect1 to effect255 give this owner 256 registrations; the 257th
            // is refused, and disposing the first registration frees a place so the same call then
            // succeeds.
            for (int i = 1; i < 256; i++) Assert.True(Register("othermod", "effect" + i, 1));
            Assert.False(Register("othermod", "one-too-many", 1));
            ((IDisposable)registration).Dispose();
            Assert.False(IsRegistered());
            Assert.True(Register("othermod", "one-too-many", 1));
        }

        [Fact]
        public void KnowledgeAndBindingsSurviveARestartWithTheSameData()
        {
            var data = FreshData();
            string bindingId;
            using (var s = new HostSession(data, Mod))
            {
                // Both commands run in one call; the binding is created after discovery so the
                // knowledge check accepts it.
                s.Run("/runicadmin discoverall", "/runicadmin bindspell player_parchment " + Spell("subject:self", "action:heal"));
                bindingId = OnlyBindingId();
            }
            // Closing the session leaves savegame.json in the data directory, which the next
            // session loads.
            Assert.True(File.Exists(Path.Combine(data.FullName, "savegame.json")));
            using (var s = new HostSession(data, Mod))
            {
                Assert.Equal(1, Bindings());
                Assert.Contains(bindingId, s.Run("/runicadmin binding " + bindingId));
                // A freshly serialized heal spell passes the known-token check for the host
                // player, so the discovered words came back from the save along with the binding.
                Assert.True((bool)Runtime("CharacterKnowledge").CheckKnownTokens(global::Host.GameHost.PlayerUid, Spell("subject:self", "action:heal")).Allowed);
            }
        }

        [Fact]
        public void VerbalCastGoesToTheServerAndBack()
        {
            using var s = new HostSession(FreshData(), Mod);
            var harm = Spell("subject:projectile", "action:harm");
            // Before discovery a well-formed spell is refused by the knowledge check, while text
            // that does not parse is refused earlier, by the parser.
            Assert.Contains("Cast refused: knowledge rejected.", s.Run(".runiccast " + harm));
            Assert.Contains("Cast refused: parse rejected.", s.Run(".runiccast foo bar"));
            s.Run("/runicadmin discoverall");
            var cast = s.Run(".runiccast " + harm);
            // A projectile subject spawns a carrier entity, and the cast reply gives the cooldown
            // time.
            Assert.Contains("Spawned runicmagic:spell-projectile", cast);
            Assert.Contains("The spell is cast; it can be cast again in", cast);
            // Casting the same spell again at once is refused while its cooldown runs.
            Assert.Contains("Cast refused: cooldown active; retry in", s.Run(".runiccast " + harm));
        }

        [Fact]
        public void HealOnSelfRestoresHealth()
        {
            using var s = new HostSession(FreshData(), Mod);
            var health = s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            // Health is set to 10, below its maximum, so a successful heal shows as a rise.
            health.Health = 10;
            s.Run("/runicadmin discoverall");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:heal")));
            Assert.True(health.Health > 10);
            // The pos command reports the same health value the server now holds.
            Assert.Contains(", health " + health.Health, s.Run("pos"));
        }

        /// <summary>
        /// Reads an entity's current health by id; the tests address creatures as 1, 2, 3 in the
        /// order they spawned them in a fresh world.
        /// </summary>
        static float Health(HostSession s, long id) => s.Host.Server.WorldImpl.GetEntityById(id).GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>().Health;

        [Fact]
        public void TouchAndProjectileHarmHitTheAimedCreature()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The near sheep at z -3 is within touch reach of the aimed point; the far one at z
            // -12 is only reached by the projectile.
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "spawn game:sheep 0.5 1 -12", "aim 0.5 1 -3");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:harm")));
            Assert.True(Health(s, 1) < 20);
            s.Run("aim 0.5 1 -12");
            Assert.Contains("Spawned runicmagic:spell-projectile", s.Run(".runiccast " + Spell("subject:projectile", "action:harm")));
            // Straight after the cast the projectile has not yet arrived, so the far sheep still
            // has its full 20 health; after tick 3 it has been hit.
            Assert.Equal(20, Health(s, 2));
            s.Run("tick 3");
            Assert.True(Health(s, 2) < 20);
        }

        [Fact]
        public void ExecuteKillsWeakCreaturesButSparesBosses()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", "spawn game:bossdrifter 0.5 1 -3", "aim 0.5 1 -3");
            var execute = Spell("subject:touch", "action:execute");
            // The boss is not executed: the cast is refused and the boss stays alive.
            Assert.Contains("Cast refused", s.Run(".runiccast " + execute));
            Assert.True(s.Host.Server.WorldImpl.GetEntityById(1).Alive);
            s.Run("spawn game:sheep -2.5 1 -3", "aim -2.5 1 -3");
            // The sheep is set to 2 health so it counts as weak enough to execute.
            s.Host.Server.WorldImpl.GetEntityById(2).GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>().Health = 2;
            Assert.Contains("The spell is cast", s.Run(".runiccast " + execute));
            // The executed sheep is removed from the world, so the lookup by id returns null.
            Assert.Null(s.Host.Server.WorldImpl.GetEntityById(2));
        }

        /// <summary>Registers a purge handler for the polarity (0 negative, 1 positive) that counts its calls.</summary>
        static int[] RegisterCountingPurge(HostSession s, int polarity)
        {
            var system = s.Host.Server.ModLoaderImpl.GetModSystem("RunicMagic.Api.RunicMagicApiSystem");
            var purge = system.GetType().GetProperty("PurgeEffects").GetValue(system);
            var contextType = ModType("RunicMagic.Api.RunicPurgeContext");
            // A one-element array is the counter; the compiled lambda holds it as a constant and
            // increments calls[0], so the test reads the number of handler calls afterwards.
            var calls = new int[1];
            // The block increments the counter and then yields true as the handler's result.
            var body = Expression.Block(Expression.PostIncrementAssign(Expression.ArrayAccess(Expression.Constant(calls), Expression.Constant(0))), Expression.Constant(true));
            var handler = Expression.Lambda(typeof(Func<,>).MakeGenericType(contextType, typeof(bool)), body, Expression.Parameter(contextType)).Compile();
            // The effect id is effect0 or effect1 depending on polarity, under the owner testmod.
            var args = new object[] { "testmod", "effect" + polarity, Enum.ToObject(ModType("RunicMagic.Api.RunicPurgePolarity"), polarity), handler, null };
            Assert.True((bool)ModType("RunicMagic.Api.IRunicPurgeRegistry").GetMethod("TryRegister").Invoke(purge, args));
            return calls;
        }

        /// <summary>
        /// Watched attributes of the server-side entity; the timed effects are checked through
        /// runicmagic: expiry keys there, and GetDouble gives 0 for a key that is not set.
        /// </summary>
        static Vintagestory.API.Datastructures.ITreeAttribute Watched(HostSession s, long id) => s.Host.Server.WorldImpl.GetEntityById(id).WatchedAttributes;

        [Fact]
        public void SelfBuffsShowInTheHudAndDispelEndsThem()
        {
            using var s = new HostSession(FreshData(), Mod);
            var positive = RegisterCountingPurge(s, 1);
            s.Run("/runicadmin discoverall");
            // Four self buffs are cast in turn, each of which must be accepted.
            foreach (var action in new[] { "action:levitate", "action:haste", "action:shield", "action:water_breathing" })
                Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", action)));
            // One tick lets the effects reach the client, and frame renders the HUD whose text is
            // checked.
            var hud = s.Run("tick 1", "frame");
            foreach (var line in new[] { "Active effects", "Levitation", "Haste", "Ward (3 hits)", "Water breathing" }) Assert.Contains(line, hud);
            Assert.True(s.Host.Server.Player.Entity.GetWalkSpeedMultiplier() > 1);
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:dispel")));
            // dispel calls the registered positive purge handler exactly once.
            Assert.Equal(1, positive[0]);
            // dispel also clears the levitate expiry back to 0, and the HUD no longer lists it a
            // tick later.
            Assert.Equal(0, Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:levitateExpiresAtMs"));
            Assert.DoesNotContain("Levitation", s.Run("tick 1", "frame"));
        }

        [Fact]
        public void CreatureIsRootedStunnedPoisonedAndCleansed()
        {
            using var s = new HostSession(FreshData(), Mod);
            var negative = RegisterCountingPurge(s, 0);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            // A shock descriptor on a harm effect adds a stun on top of the damage, next to the
            // root cast just before it.
            s.Run(".runiccast " + Spell("subject:touch", "action:root"), ".runiccast " + Spell("subject:touch", "action:harm", "descriptor:element.shock"));
            Assert.True(Watched(s, 1).GetDouble("runicmagic:rootExpiresAtMs") > 0);
            Assert.True(Watched(s, 1).GetDouble("runicmagic:stunExpiresAtMs") > 0);
            s.Run(".runiccast " + Spell("subject:touch", "action:poison"));
            var health = s.Host.Server.WorldImpl.GetEntityById(1).GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            // poison adds exactly one damage-over-time effect, and two ticks of it lower health.
            Assert.Single(health.ActiveDoTEffects);
            float before = health.Health;
            s.Run("tick 2");
            Assert.True(health.Health < before);
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:cleanse")));
            Assert.Empty(health.ActiveDoTEffects);
            // cleanse removes the damage-over-time effect and calls the negative purge handler
            // once.
            Assert.Equal(1, negative[0]);
        }

        [Fact]
        public void AShockRiderDoesNotStunACreatureTheCasterMayNotHarm()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Without attackcreatures the caster may not harm the sheep, so even a heal carrying a
            // shock rider must leave the stun expiry unset.
            s.Host.Server.Player.PrivilegeSet.Remove(Privilege.attackcreatures);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            s.Run(".runiccast " + Spell("subject:touch", "action:heal", "descriptor:element.shock"));
            Assert.Equal(0, Watched(s, 1).GetDouble("runicmagic:stunExpiresAtMs"));
        }

        [Fact]
        public void WardAbsorbsHits()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", ".runiccast " + Spell("subject:self", "action:shield"));
            var player = s.Host.Server.Player.Entity;
            var health = player.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            // One blunt hit of 1 damage from an entity source is absorbed: health stays at 15 and
            // the ward drops from 3 hits to 2.
            player.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack }, 1);
            Assert.Equal(15, health.Health);
            Assert.Equal(2, player.WatchedAttributes.GetInt("runicmagic:shieldHits"));
        }

        [Fact]
        public void VerbalCastsCostSaturationAndOverdrawExhausts()
        {
            using var s = new HostSession(FreshData(), Mod);
            var player = s.Host.Server.Player.Entity;
            var hunger = player.GetBehavior<Vintagestory.GameContent.EntityBehaviorHunger>();
            var health = player.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            s.Run("/runicadmin discoverall", ".runiccast " + Spell("subject:self", "action:haste"));
            // A verbal cast takes saturation, leaving it below 1500.
            Assert.True(hunger.Saturation < 1500);
            // With satiety at 0 the next cast is an overdraw, which adds one exhaustion stack.
            s.Run("satiety 0", ".runiccast " + Spell("subject:self", "action:levitate"));
            Assert.Equal(1, player.WatchedAttributes.GetInt("runicmagic:verbalExhaustionStacks"));
            // Ten ticks bring 0.75 hunger damage, so health goes from 15 to 14.25, compared to
            // three decimal places.
            Assert.Contains("Player takes 0.75 Hunger damage", s.Run("tick 10"));
            Assert.Equal(14.25f, health.Health, 3);
            // With saturation restored to 1000, 400 ticks clear the exhaustion stacks back to 0.
            hunger.Saturation = 1000;
            s.Run("tick 400");
            Assert.Equal(0, player.WatchedAttributes.GetInt("runicmagic:verbalExhaustionStacks"));
        }

        [Fact]
        public void LightCarrierFollowsAndExpires()
        {
            using var s = new HostSession(FreshData(), Mod);
            Assert.Contains("Spawned runicmagic:spell-light", s.Run("/runicadmin discoverall", ".runiccast " + Spell("subject:self", "action:light")));
            // The player is moved about seven blocks away so the light has to follow.
            s.Host.Server.Player.Entity.TeleportTo(new Vintagestory.API.MathTools.Vec3d(5.5, 1, 5.5));
            s.Run("tick 1");
            var light = s.Host.Server.WorldImpl.Entities.Single(e => e.Code.Path == "spell-light");
            // After one tick the light entity is within 3 blocks of the player's new position.
            Assert.True(light.Pos.XYZ.DistanceTo(new Vintagestory.API.MathTools.Vec3d(5.5, 1, 5.5)) < 3);
            // After a further 61 ticks the light is despawned with reason Expire.
            Assert.Contains("spell-light despawned (Expire)", s.Run("tick 61"));
        }

        [Fact]
        public void ActiveEffectsComeBackAfterARestart()
        {
            var data = FreshData();
            using (var s = new HostSession(data, Mod))
                s.Run("/runicadmin discoverall", ".runiccast " + Spell("subject:self", "action:levitate"));
            using (var s = new HostSession(data, Mod))
            {
                s.Run("tick 1");
                // A tick is run first so the restored effect has been applied before the expiry is
                // read.
                Assert.True(Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:levitateExpiresAtMs") > 0);
            }
        }

        [Fact]
        public void AreaAndConeHitCreaturesAroundButNotTheCaster()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Sheep 1 is two blocks to the side, sheep 2 is ahead at the aimed point, and sheep 3
            // is far behind at z 20.
            s.Run("/runicadmin discoverall", "spawn game:sheep 2.5 1 0.5", "spawn game:sheep 0.5 1 -3", "spawn game:sheep 0.5 1 20", "aim 0.5 1 -3");
            // The area around the caster hurts sheep 1 and 2, spares the distant sheep 3, and
            // leaves the caster's own health at 15.
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:area_self", "action:harm")));
            Assert.True(Health(s, 1) < 20);
            Assert.True(Health(s, 2) < 20);
            Assert.Equal(20, Health(s, 3));
            Assert.Equal(15, s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>().Health);
            float before = Health(s, 2);
            // The cone, aimed at z -3, hurts sheep 2 again but still not sheep 3 behind the
            // caster.
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:cone", "action:harm")));
            Assert.True(Health(s, 2) < before);
            Assert.Equal(20, Health(s, 3));
        }

        [Fact]
        public void ColdFreezesStillWaterAndTheFieldRelaxesUntilItMelts()
        {
            using var s = new HostSession(FreshData(), Mod);
            var world = s.Host.Server.WorldImpl;
            var pos = new Vintagestory.API.MathTools.BlockPos(2, 1, 0);
            // Still water is placed two blocks from the caster, inside the area of the cold cast.
            s.Run("/runicadmin discoverall", "place game:water-still-7 2 1 0");
            // The host temperature is set to 0 for the cast and raised to 20 afterwards.
            s.Host.Temperature = 0;
            s.Run(".runiccast " + Spell("subject:area_self", "action:harm", "descriptor:element.cold"));
            // The cold area turns the still water into lake ice.
            Assert.Equal("game:lakeice", world.GetBlock(pos).Code.ToString());
            s.Host.Temperature = 20;
            s.Run("tick 600");
            // With the warmer temperature, 600 ticks turn the ice back into the same still water
            // block.
            Assert.Equal("game:water-still-7", world.GetBlock(pos).Code.ToString());
        }

        [Fact]
        public void DyeEntityTintsTheCreatureOnTheClient()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:dye_entity", "descriptor:color.red")));
            // The colour is stored on the server as a runicmagicColor tree attribute.
            Assert.NotNull(Watched(s, 1).GetTreeAttribute("runicmagicColor"));
            s.Run("tick 1");
            // After a tick the client-side copy of the sheep carries a render colour.
            var tint = s.Host.Client.WorldImpl.GetEntityById(1).RenderColor;
            Assert.NotEqual(-1, tint);
            // The tint is not -1 and its lowest byte is 0xCC.
            Assert.Equal(0xCC, tint & 0xFF);
        }

        [Fact]
        public void BlinkMovesTheCasterAlongTheView()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The aim point lies 20 blocks ahead along negative z at about eye height.
            s.Run("/runicadmin discoverall", "aim 0.5 2.6 -20");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:blink")));
            // After the blink the player stands beyond z -2, well past where they started.
            Assert.True(s.Host.Server.Player.Entity.Pos.Z < -2);
        }

        /// <summary>
        /// Wraps each serialized spell in the world's spell_start and spell_finish tokens and joins
        /// the blocks with spaces, e.g. two spells give "start A finish start B finish".
        /// </summary>
        static string SpellBody(params string[] spells)
            => string.Join(" ", spells.Select(spell => Token("other:spell_start") + " " + spell + " " + Token("other:spell_finish")));

        /// <summary>
        /// The item stack in the server player's active hotbar slot, or null when it is empty.
        /// </summary>
        static ItemStack Held(HostSession s) => s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.Itemstack;

        [Fact]
        public void SigningARunicBookBindsItsSpellsAndShiftRightClickCastsTheSelectedOne()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The title is the spell_container token followed by Tome, and the text after | holds
            // the haste and levitate spells in that order.
            string sign = "book sign " + Token("other:spell_container") + " Tome | " + SpellBody(Spell("subject:self", "action:haste"), Spell("subject:self", "action:levitate"));
            s.Run("/runicadmin discoverall", "give game:book-normal", "book edit");
            // With no writing tool in the left hand the signing is refused and the book stays
            // unsigned.
            Assert.Contains("Hold a writing tool in your left hand to sign the spellbook.", s.Run(sign));
            Assert.Null(Held(s).Attributes.GetString("signedby"));
            // The commands move an ink and quill into the left hand, return to the book and sign
            // it again, which now binds both spells.
            Assert.Contains("The book is bound with 2 spells.", s.Run("slot 2", "give game:inkandquill", "click hotbar 1", "click hotbar 11", "slot 1", "book edit", sign));
            Assert.NotNull(Held(s).Attributes.GetString("runicmagic:spellbookBindingId"));
            Assert.Contains("2 spells", s.Run("inv"));
            var clientSlot = s.Host.Client.Player.InventoryManager.ActiveHotbarSlot;
            // The client offers one tool mode per bound spell, in the order they were written.
            var modes = clientSlot.Itemstack.Collectible.GetToolModes(clientSlot, s.Host.Client.Player, null);
            Assert.Equal(new[] { "runicmagic:spell-1", "runicmagic:spell-2" }, modes.Select(m => m.Code.ToString()));
            // With no mode chosen yet, shift and hold casts the first spell, haste.
            Assert.Contains("The spell is cast", s.Run("shift on", "hold 0.2"));
            Assert.True(Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:hasteExpiresAtMs") > 0);
            // Selecting mode 1 picks the second spell; a short tick runs before holding again so
            // the next cast is levitate.
            clientSlot.Itemstack.Collectible.SetToolMode(clientSlot, s.Host.Client.Player, null, 1);
            s.Run("tick 0.1");
            Assert.Contains("The spell is cast", s.Run("hold 0.2"));
            Assert.True(Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:levitateExpiresAtMs") > 0);
        }

        [Fact]
        public void ParchmentSignedWithOneSpellIsCastOnceAndConsumed()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Three parchments are given, but editing splits one off, leaving 1 in the active slot
            // and 2 in hotbar slot 1.
            s.Run("/runicadmin discoverall", "give game:paper-parchment 3", "book tool game:inkandquill", "book edit");
            Assert.Equal(1, Held(s).StackSize);
            Assert.Equal(2, s.Host.Server.Player.InventoryManager.GetHotbarInventory()[1].StackSize);
            // A parchment signed with a single spell between the container title and | becomes a
            // written spell with its own binding id.
            Assert.Contains("The spell is inscribed on the parchment.", s.Run("book sign " + Token("other:spell_container") + " | " + SpellBody(Spell("subject:self", "action:water_breathing"))));
            Assert.NotNull(Held(s).Attributes.GetString("runicmagic:writtenSpellBindingId"));
            // The ink and quill set by book tool still occupies the off hand, so the cast is
            // refused until the click below clears it.
            Assert.Contains("Your off hand must be empty.", s.Run("shift on", "hold 0.2"));
            var cast = s.Run("click hotbar 11", "hold 0.2");
            Assert.Contains("The spell is cast", cast);
            Assert.Contains("The parchment is used up.", cast);
            // Casting uses the parchment up, and the active slot is empty afterwards.
            Assert.Null(Held(s));
        }

        /// <summary>
        /// Whether the host player has met the semantic id, according to the runtime's character
        /// knowledge.
        /// </summary>
        static bool Encountered(string semanticId) => (bool)Runtime("CharacterKnowledge").HasEncountered(global::Host.GameHost.PlayerUid, semanticId);

        /// <summary>Breaks the tier-1 cache placed at the position and walks the player there to pick up what fell out.</summary>
        static string LootCache(HostSession s, int x, int z)
        {
            var output = s.Run($"place runicmagic:runiccache-1 {x} 1 {z}", $"break {x} 1 {z}");
            // The half-block offsets put the player in the middle of the broken block, where the
            // drops fell.
            s.Host.Server.Player.Entity.TeleportTo(new Vintagestory.API.MathTools.Vec3d(x + 0.5, 1, z + 0.5));
            s.Run("tick 2");
            // The returned text is that of the place and break commands, which holds the drop
            // messages.
            return output;
        }

        [Fact]
        public void RunicCacheAsksToBeBrokenAndDropsItsArtifactAndLoot()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Using a sealed cache only tells the player to break it.
            Assert.Contains("Break the cache to open it.", s.Run("place runicmagic:runiccache-1 3 1 10", "use 3 1 10"));
            var info = s.Run("block 3 1 10");
            Assert.Contains("Tier: 1", info);
            Assert.Contains("Sealed: break it to open it", info);
            var broken = s.Run("break 3 1 10");
            // Breaking it drops its artifact and other loot such as a stick, but never the cache
            // block itself.
            Assert.Contains("Dropped 1x Ancient tome", broken);
            Assert.Contains("Stick", broken);
            Assert.Contains("You open the tier 1 cache and find: Ancient tome (tier 1).", broken);
            Assert.DoesNotContain("Dropped 1x Runic cache", broken);
        }

        [Fact]
        public void AncientTomeTeachesItsRunesAndCastsItsSpell()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The cache at 3, 10 yields an ancient tome, which the player holds after the pickup.
            LootCache(s, 3, 10);
            Assert.Equal("runicmagic:ancient-tome", Held(s).Collectible.Code.ToString());
            Assert.False(Encountered("action:heal"));
            s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>().Health = 10;
            // Using the tome casts its heal spell and marks its words as encountered.
            Assert.Contains("The spell is cast", s.Run("shift on", "hold 0.2"));
            Assert.True(Encountered("action:heal"));
            Assert.True(Encountered("subject:self"));
            Assert.True(s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>().Health > 10);
        }

        [Fact]
        public void RunicFragmentTeachesOneRune()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The cache at 10, 10 yields a runic fragment.
            LootCache(s, 10, 10);
            Assert.Equal("runicmagic:runic-fragment", Held(s).Collectible.Code.ToString());
            s.Run("hold 0.2");
            // Using the fragment leaves exactly one entry in the research journal.
            Assert.Equal(1, ((IEnumerable<dynamic>)Runtime("CharacterKnowledge").GetResearchJournal(global::Host.GameHost.PlayerUid)).Count());
        }

        [Fact]
        public void AncientScrollCastsItsSpellOnceAndIsConsumed()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The cache at 1, 0 yields an ancient scroll.
            LootCache(s, 1, 0);
            Assert.Equal("runicmagic:ancient-scroll", Held(s).Collectible.Code.ToString());
            var used = s.Run("shift on", "hold 0.2");
            Assert.Contains("The spell is cast", used);
            Assert.Contains("The scroll crumbles away.", used);
            // The scroll is consumed by the cast, so the active slot is empty.
            Assert.Null(Held(s));
        }

        [Fact]
        public void LootVesselsAddATierOneArtifactByTheConfiguredChance()
        {
            var data = FreshData();
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            // The config enables vanilla loot vessel artifacts with chance 1, so breaking the
            // vessel must drop one of the three artifact kinds.
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "runicmagic-server.json"), "{ \"loot\": { \"vanillaLootVesselArtifactsEnabled\": true, \"vanillaLootVesselArtifactChance\": 1 } }");
            using (var s = new HostSession(data, Mod))
                Assert.Matches("Dropped 1x (Ancient tome|Runic fragment|Ancient scroll)", s.Run("place game:lootvessel-seed 5 1 5", "break 5 1 5"));
            // A fresh directory has no such config, and the same vessel drops no artifact.
            using (var s = new HostSession(FreshData(), Mod))
                Assert.DoesNotMatch("Dropped 1x (Ancient|Runic)", s.Run("place game:lootvessel-seed 5 1 5", "break 5 1 5"));
        }

        [Fact]
        public void ResearchJournalShowsEncounteredWordsAndSavesNotes()
        {
            using var s = new HostSession(FreshData(), Mod);
            LootCache(s, 3, 10);
            // Using the tome teaches the heal and self words before the journal is opened.
            s.Run("shift on", "hold 0.2", "shift off");
            // The journal goes into slot 5 so it does not land on top of the tome in the active
            // slot.
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 5;
            s.Run("give runicmagic:research-journal");
            var frame = s.Run("hold 0.2", "tick 0.2", "frame");
            // The self token and its trailing comma are removed, so the check finds the heal token
            // first in the dropdown list whatever order the two words were listed in.
            Assert.Contains("dropdown [" + Token("action:heal"), frame.Replace(Token("subject:self") + ", ", ""));
            // Clicking the text area from the rendered frame and typing shows the typed note in
            // the next frame, with one GUI open.
            Assert.Contains("text area \"cures\"", s.Run(GuiFrame.ClickOn(frame, "text area"), "type cures", "frame"));
            Assert.Single(s.Host.Client.GuiImpl.OpenedGuis);
            s.Run("gui interpretation mends wounds");
            Thread.Sleep(200);
            // Save is clicked at the position found in the earlier frame, and a tick lets the note
            // reach the server.
            s.Run(GuiFrame.ClickOn(frame, "button \"Save\""), "tick 0.2");
            var notes = ((IEnumerable<dynamic>)Runtime("CharacterKnowledge").GetResearchJournal(global::Host.GameHost.PlayerUid)).Select(e => (string)e.Interpretation);
            // The journal entries read from the server now include the typed interpretation.
            Assert.Contains("mends wounds", notes);
        }

        /// <summary>Signs a runic book with the haste and levitate spells in the active slot.</summary>
        static void SignRunicBook(HostSession s)
        {
            // Unlike the first book test, book tool supplies the writing tool, so signing succeeds
            // at once.
            s.Run("/runicadmin discoverall", "give game:book-normal", "book tool game:inkandquill", "book edit",
                "book sign " + Token("other:spell_container") + " Tome | " + SpellBody(Spell("subject:self", "action:haste"), Spell("subject:self", "action:levitate")));
        }

        /// <summary>
        /// Every non-empty stack in every one of the server player's inventories.
        /// </summary>
        static IEnumerable<ItemStack> Stacks(HostSession s)
            => s.Host.Server.Player.InventoryManager.Inventories.Values.SelectMany(inv => inv).Where(slot => !slot.Empty).Select(slot => slot.Itemstack);

        [Fact]
        public void TranscribingARunicBookCopiesTheSelectedSpellOntoParchment()
        {
            using var s = new HostSession(FreshData(), Mod);
            SignRunicBook(s);
            // The parchment goes into slot 3, and slot 0, which holds the book, is made active
            // again before transcribing.
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 3;
            s.Run("give game:paper-parchment 2");
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 0;
            // Transcribes spell number 1 of the book with some typed text.
            s.Run("book transcribe 1 | copied text");
            // Exactly one stack carries a written spell binding after the transcription.
            var copy = Stacks(s).Single(stack => stack.Attributes.HasAttribute("runicmagic:writtenSpellBindingId"));
            // The typed text is not stored on any stack; the copy takes the spell instead.
            Assert.DoesNotContain(Stacks(s), stack => stack.Attributes.GetString("text") == "copied text");
            // The copied binding's inscription equals the haste spell, the first one in the book.
            Assert.Equal(Spell("subject:self", "action:haste"), (string)Runtime("WrittenSpellBindings").State.Bindings[copy.Attributes.GetString("runicmagic:writtenSpellBindingId")].InscriptionText);
        }

        [Fact]
        public void PlainBooksStillTranscribeTheVanillaWay()
        {
            using var s = new HostSession(FreshData(), Mod);
            // A book signed with an ordinary title and text has no spell container, so
            // transcription follows the vanilla path.
            s.Run("give game:book-normal", "book edit", "book sign Diary | dear diary");
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 3;
            s.Run("give game:paper-parchment 1");
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 0;
            s.Run("book transcribe 1 | dear diary");
            // The vanilla transcription records the transcriber as Player.
            Assert.Equal("Player", Stacks(s).Single(stack => stack.Attributes.HasAttribute("transcribedby")).Attributes.GetString("transcribedby"));
        }

        /// <summary>Signs a parchment as the lesson of the heal rune.</summary>
        static string SignRuneLesson(HostSession s)
        {
            // The lesson sentence is the rune_lesson token, the heal token and rune_lesson again,
            // signed under the rune_lesson_container title.
            string lesson = Token("other:rune_lesson");
            s.Run("/runicadmin discoverall", "give game:paper-parchment", "book tool game:inkandquill", "book edit");
            return s.Run("book sign " + Token("other:rune_lesson_container") + " | " + lesson + " " + Token("action:heal") + " " + lesson);
        }

        [Fact]
        public void RuneLessonParchmentIsSignedFromTheLessonSentence()
        {
            using var s = new HostSession(FreshData(), Mod);
            Assert.Contains("The rune lesson for " + Token("action:heal") + " is sealed.", SignRuneLesson(s));
            // The sealed lesson carries schema version 1 and an instance id.
            Assert.Equal(1, Held(s).Attributes.GetInt("runicmagic:schemaVersion"));
            Assert.NotNull(Held(s).Attributes.GetString("runicmagic:instanceId"));
        }

        [Fact]
        public void APlayerWhoPicksUpARuneLessonLearnsItsRuneByShiftRightClick()
        {
            using var s = new HostSession(FreshData(), Mod);
            SignRuneLesson(s);
            // The host drops the lesson, Bob joins, and a tick for Bob lets him pick it up.
            s.Run("drop", "join Bob", "as Bob tick 1");
            var bob = s.Host.Server.WorldImpl.OtherPlayers.Single();
            // Bob has not met the heal word before using the lesson.
            Assert.False((bool)Runtime("CharacterKnowledge").HasEncountered(bob.PlayerUID, "action:heal"));
            Assert.Contains("You learn the rune; the lesson is used up.", s.Run("as Bob shift on", "as Bob hold 0.2"));
            Assert.True((bool)Runtime("CharacterKnowledge").HasEncountered(bob.PlayerUID, "action:heal"));
            // Learning the rune consumes the lesson, leaving Bob's active slot empty.
            Assert.True(bob.InventoryManager.ActiveHotbarSlot.Empty);
        }

        [Fact]
        public void NumberKeysPickASpellWhileTheToolModeMenuIsOpen()
        {
            using var s = new HostSession(FreshData(), Mod);
            SignRunicBook(s);
            var client = s.Host.Client;
            // The bound book's held interaction help includes entries with the runicmagic: prefix.
            var help = client.Player.InventoryManager.ActiveHotbarSlot.Itemstack.Collectible.GetHeldInteractionHelp(client.Player.InventoryManager.ActiveHotbarSlot);
            Assert.Contains(help, h => h.ActionLangCode.StartsWith("runicmagic:"));
            // With the tool mode menu key down, number key 2 is taken as a spell choice and no GUI
            // is left open.
            Assert.Contains("Key 2 handled", s.Run("key toolmodeselect", "slot 2"));
            Assert.Empty(client.GuiImpl.OpenedGuis);
            // After a tick, shift and hold cast the chosen second spell, levitate, and leave haste
            // unset.
            s.Run("tick 0.1", "shift on", "hold 0.2");
            Assert.True(Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:levitateExpiresAtMs") > 0);
            Assert.Equal(0, Watched(s, global::Host.GameHost.PlayerEntityId).GetDouble("runicmagic:hasteExpiresAtMs"));
        }

        /// <summary>
        /// Spawns a single dropped item of the given code at x 0.5, y 1 and the given z, and
        /// returns the item entity so its stack can be inspected later.
        /// </summary>
        static Vintagestory.API.Common.Entities.EntityItem Drop(HostSession s, string code, double z)
        {
            var world = s.Host.Server.WorldImpl;
            var stack = new ItemStack(world.GetItem(new AssetLocation(code)));
            return (Vintagestory.API.Common.Entities.EntityItem)world.SpawnItemEntity(stack, new Vintagestory.API.MathTools.Vec3d(0.5, 1, z));
        }

        [Fact]
        public void ProjectileDyesAndMendsDroppedItems()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall");
            var clay = Drop(s, "game:clay-blue", -4);
            // The projectile, aimed slightly above the clay, turns blue clay into red clay.
            s.Run("aim 0.5 1.2 -4", ".runiccast " + Spell("subject:projectile", "action:dye_item", "descriptor:color.red"), "tick 3");
            Assert.Equal("game:clay-red", clay.Itemstack.Collectible.Code.ToString());
            var knife = Drop(s, "game:knife-flint", 6);
            // The knife is set to 50 durability; mend_item brings it to 75.
            knife.Itemstack.Collectible.SetDurability(knife.Itemstack, 50);
            s.Run("aim 0.5 1.2 6", ".runiccast " + Spell("subject:projectile", "action:mend_item"), "tick 3");
            Assert.Equal(75, knife.Itemstack.Collectible.GetRemainingDurability(knife.Itemstack));
        }

        [Fact]
        public void RainbowDyeTakesTheColourOfTheMomentItHits()
        {
            using var s = new HostSession(FreshData(), Mod);
            // The world is advanced before the cast so the projectile's hit falls at the moment
            // described below.
            s.Run("/runicadmin discoverall", "tick 11.8");
            var clay = Drop(s, "game:clay-blue", -4);
            // It hits at tick 244: orange (255, 180, 52), at a brightness above 1.
            s.Run("aim 0.5 1.2 -4", ".runiccast " + Spell("subject:projectile", "action:dye_item", "descriptor:color.rainbow"), "tick 3");
            Assert.Equal("game:clay-red", clay.Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void PiercingProjectileHitsSeveralCreaturesInALine()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Two sheep stand in one line at z -3 and z -6, with the aim at the far one.
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "spawn game:sheep 0.5 1 -6", "aim 0.5 1 -6");
            s.Run(".runiccast " + Spell("subject:piercing_projectile", "action:harm"), "tick 3");
            // A piercing projectile passes the first sheep and hurts both.
            Assert.True(Health(s, 1) < 20);
            Assert.True(Health(s, 2) < 20);
        }

        [Fact]
        public void ThermoregulateNeedsItsCatalystAndWarmsTheBody()
        {
            using var s = new HostSession(FreshData(), Mod);
            var body = s.Host.Server.Player.Entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorBodyTemperature>();
            // Body temperature starts at 33 so a warming effect shows as a rise.
            body.CurBodyTemperature = 33;
            var spell = Spell("subject:self", "action:thermoregulate");
            // With no catalyst in the inventory the cast is refused.
            Assert.Contains("Cast refused: catalyst unavailable.", s.Run("/runicadmin discoverall", ".runiccast " + spell));
            // The bone is given into slot 4, which is made active first.
            s.Host.Server.Player.InventoryManager.ActiveHotbarSlotNumber = 4;
            Assert.Contains("The spell is cast", s.Run("give game:bone", ".runiccast " + spell));
            Assert.True(body.CurBodyTemperature > 33);
            // One bone remains in that slot after the accepted cast.
            Assert.Equal(1, s.Host.Server.Player.InventoryManager.ActiveHotbarSlot.StackSize);
        }

        [Fact]
        public void FireHarmSetsTheCreatureAlight()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:harm", "descriptor:element.fire")));
            // Fire harm leaves the sheep burning.
            Assert.True(s.Host.Server.WorldImpl.GetEntityById(1).IsOnFire);
        }

        [Fact]
        public void StrongFireSeedsWildfireUpToTheCap()
        {
            var data = FreshData();
            Directory.CreateDirectory(Path.Combine(data.FullName, "ModConfig"));
            // The config lowers the ignition threshold to 1, allows wildfire above power 1.5, and
            // caps seeds at 2.
            File.WriteAllText(Path.Combine(data.FullName, "ModConfig", "runicmagic-server.json"),
                "{ \"environment\": { \"highPowerObjectIgnitionThreshold\": 1, \"wildfirePowerThresholdExclusive\": 1.5, \"wildfireMaximumSeeds\": 2 } }");
            using var s = new HostSession(data, Mod);
            s.Run("/runicadmin discoverall");
            // A row of six oak planks at z 2 gives the fire something to catch.
            for (int x = -2; x <= 3; x++) s.Run($"place game:planks-oak {x} 1 2");
            // Two strong power descriptors push the cast over the configured thresholds.
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:area_self", "action:harm", "descriptor:power.strong", "descriptor:power.strong", "descriptor:element.fire")));
            var world = s.Host.Server.WorldImpl;
            int fires = 0;
            // Counts fire blocks in a box around the planks.
            for (int x = -4; x <= 5; x++) for (int y = 0; y <= 3; y++) for (int z = -1; z <= 4; z++)
                if (world.GetBlock(new Vintagestory.API.MathTools.BlockPos(x, y, z)).Code.Path == "fire") fires++;
            // At least one fire exists and never more than the cap of 2.
            Assert.InRange(fires, 1, 2);
        }

        [Fact]
        public void KnowledgeIsKeptInThePlayersDataToo()
        {
            var data = FreshData();
            using (var s = new HostSession(data, Mod))
                s.Run("/runicadmin discoverall");
            // Knowledge is stored twice: in the world data and in the player's mod data.
            var save = global::Host.SaveGameData.Load(data.FullName);
            Assert.NotNull(save.GetData("runicmagic:character-knowledge"));
            Assert.NotNull(save.ModdataOf(global::Host.GameHost.PlayerUid).GetValueOrDefault("runicmagic:character-knowledge-v1"));
            // Removing the world copy and writing the save back leaves only the player's copy.
            save.Data.Remove("runicmagic:character-knowledge");
            save.Write(data.FullName);
            using (var s = new HostSession(data, Mod))
                Assert.True(Encountered("action:heal"));
        }

        [Fact]
        public void TheServerDropsCastRequestsBeyondTwelveAWindow()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Twelve unparseable requests each get a refusal.
            for (int i = 0; i < 12; i++) Assert.Contains("Cast refused", s.Run(".runiccast foo"));
            // The thirteenth gets no refusal at all, showing that it was dropped.
            Assert.DoesNotContain("Cast refused", s.Run(".runiccast foo"));
        }

        [Fact]
        public void HeatItemSmeltsADroppedNugget()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall");
            var nugget = Drop(s, "game:nugget-nativecopper", -4);
            s.Run("aim 0.5 1.2 -4", ".runiccast " + Spell("subject:projectile", "action:heat_item"), "tick 3");
            // The heated nugget of native copper becomes a copper ingot.
            Assert.Equal("game:ingot-copper", nugget.Itemstack.Collectible.Code.ToString());
        }

        [Fact]
        public void AreaProjectileHarmsAroundWhereItLands()
        {
            using var s = new HostSession(FreshData(), Mod);
            // Both sheep stand near the landing point eight blocks away, two blocks apart.
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -8", "spawn game:sheep 2.5 1 -8", "aim 0.5 1 -8");
            s.Run(".runiccast " + Spell("subject:area_projectile", "action:harm"), "tick 3");
            Assert.True(Health(s, 1) < 20);
            // The area projectile hurts both where it lands.
            Assert.True(Health(s, 2) < 20);
        }

        [Fact]
        public void GroundStorageHelpMovesToCtrlShiftForBoundBooks()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("give game:book-normal");
            var slot = s.Host.Client.Player.InventoryManager.ActiveHotbarSlot;
            // GetHeldInteractionHelp takes the handling flag by ref, so it is kept in a local.
            var handling = EnumHandling.PassThrough;
            var storable = new Vintagestory.GameContent.CollectibleBehaviorGroundStorable(slot.Itemstack.Collectible);
            // An unsigned book shows ground storage under shift.
            Assert.Equal(new[] { "shift" }, storable.GetHeldInteractionHelp(slot, ref handling)[0].HotKeyCodes);
            SignRunicBook(s);
            slot = s.Host.Client.Player.InventoryManager.ActiveHotbarSlot;
            // Once the book is signed, the same help moves to ctrl plus shift.
            Assert.Equal(new[] { "ctrl", "shift" }, storable.GetHeldInteractionHelp(slot, ref handling)[0].HotKeyCodes);
        }

        [Fact]
        public void ColdHarmSlowsTheCreature()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            var sheep = (EntityAgent)s.Host.Server.WorldImpl.GetEntityById(1);
            // The sheep starts with a walk speed multiplier of 1.
            Assert.Equal(1, sheep.GetWalkSpeedMultiplier());
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:harm", "descriptor:element.cold")));
            Assert.True(sheep.WatchedAttributes.GetDouble("runicmagic:coldSlowExpiresAtMs") > 0);
            // Cold harm sets a slow expiry and lowers the multiplier below 1.
            Assert.True(sheep.GetWalkSpeedMultiplier() < 1);
        }

        [Fact]
        public void BloodStrengthCostsTheCasterHealthAndDrainHealsIt()
        {
            using var s = new HostSession(FreshData(), Mod);
            long player = global::Host.GameHost.PlayerEntityId;
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "aim 0.5 1 -3");
            // Blood power with a plus one damage tier gives a tier 2 hit in the damage log.
            var cast = s.Run(".runiccast " + Spell("subject:touch", "action:harm", "descriptor:power.blood", "descriptor:damage_tier.plus1"));
            Assert.Contains("The spell is cast", cast);
            Assert.Matches(@"game:sheep #1 takes \S+ \w+ damage from game:player #\d+, tier 2", cast);
            // The blood cost takes 1.5 from the caster, 15 down to 13.5, while the sheep drops
            // from 20 to 15.
            Assert.Equal(13.5f, Health(s, player));
            Assert.Equal(15, Health(s, 1));
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:harm", "descriptor:drain")));
            // A drain harm brings the caster back up to 15.
            Assert.Equal(15, Health(s, player));
        }

        [Fact]
        public void SolarStrengthHoldsByDayAndLunarByNight()
        {
            using var s = new HostSession(FreshData(), Mod);
            var lunar = Spell("subject:self", "action:haste", "descriptor:power.lunar");
            s.Run("/runicadmin discoverall");
            // In the session's starting hours the lunar cast is refused and a solar one is
            // accepted.
            Assert.Contains("Cast refused: condition unavailable.", s.Run(".runiccast " + lunar));
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:levitate", "descriptor:power.solar")));
            // After ten more hours the lunar cast is accepted and a solar one is refused.
            s.Run("hours 10");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + lunar));
            Assert.Contains("Cast refused: condition unavailable.", s.Run(".runiccast " + Spell("subject:self", "action:light", "descriptor:power.solar")));
        }

        [Fact]
        public void OverwhelmingStrengthLocksOutTheCastsAfterIt()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:heal", "descriptor:power.overwhelming")));
            // The overwhelming cast sets a global lockout, so the next cast of any spell is
            // refused for 200 s.
            Assert.Contains("Cast refused: global lockout active; retry in 200 s.", s.Run(".runiccast " + Spell("subject:self", "action:haste")));
        }

        [Fact]
        public void WideAreaReachesFartherAndLongRangeProjectilesFlyLonger()
        {
            using var s = new HostSession(FreshData(), Mod);
            // A sheep five blocks away is outside the default area, so the first cast leaves it at
            // 20.
            s.Run("/runicadmin discoverall", "spawn game:sheep 5.5 1 0.5", ".runiccast " + Spell("subject:area_self", "action:harm"));
            Assert.Equal(20, Health(s, 1));
            // The wide radius descriptor reaches it.
            s.Run(".runiccast " + Spell("subject:area_self", "action:harm", "descriptor:area_radius.wide"));
            Assert.True(Health(s, 1) < 20);
            // Aiming at y 30 keeps both projectiles clear of hits; the second one has the long
            // range descriptor.
            s.Run("aim 0.5 30 -12", ".runiccast " + Spell("subject:projectile", "action:haste"), ".runiccast " + Spell("subject:projectile", "action:haste", "descriptor:projectile_range.long"));
            // Within 3.5 ticks only the normal projectile despawns, and 1.5 ticks later the long
            // range one does.
            Assert.Single(Regex.Matches(s.Run("tick 3.5"), "spell-projectile despawned"));
            Assert.Single(Regex.Matches(s.Run("tick 1.5"), "spell-projectile despawned"));
        }

        [Fact]
        public void RainbowAndAnimatedColorsKeepChangingTheCreaturesTint()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall", "spawn game:sheep 0.5 1 -3", "spawn game:sheep -2.5 1 -3", "aim 0.5 1 -3");
            // Sheep 1 gets the rainbow tint and sheep 2 the animated tint.
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:touch", "action:dye_entity", "descriptor:color.rainbow")));
            Assert.Contains("The spell is cast", s.Run("aim -2.5 1 -3", ".runiccast " + Spell("subject:touch", "action:dye_entity", "descriptor:color.animated")));
            var world = s.Host.Client.WorldImpl;
            s.Run("tick 1");
            // Tints are sampled one tick after casting and compared again three ticks later.
            int[] tints = { world.GetEntityById(1).RenderColor, world.GetEntityById(2).RenderColor };
            s.Run("tick 3");
            Assert.NotEqual(tints[0], world.GetEntityById(1).RenderColor);
            // Both tints have changed between the two samples.
            Assert.NotEqual(tints[1], world.GetEntityById(2).RenderColor);
        }

        [Fact]
        public void AdminCommandsAreRefusedToAJoinedPlayer()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("join Bob");
            // A joined player without the privilege gets the refusal, while the host is still
            // allowed to run the same command.
            Assert.Contains("[error] You don't have the privilege to use this command", s.Run("as Bob /runicadmin validate"));
            Assert.Contains("Integrity healthy", s.Run("/runicadmin validate"));
        }

        /// <summary>The game seconds the player takes to walk three blocks on along x; 0 when it stops on the way.</summary>
        static double WalkTime(HostSession s)
        {
            // Walks to three blocks on along x from the client's current position, rounded down to
            // a whole block.
            var walked = Regex.Match(s.Run($"walk {(int)s.Host.Client.Player.Entity.Pos.X + 3} 1 0"), @"Walked to .* in ([\d.]+) s");
            // The time is parsed with the invariant culture so the decimal point is read the same
            // on any machine; a stopped walk does not match and gives 0.
            return walked.Success ? double.Parse(walked.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        [Fact]
        public void RootStopsAndColdSlowsThePlayer()
        {
            using var s = new HostSession(FreshData(), Mod);
            s.Run("/runicadmin discoverall");
            // The unaffected walk time is the baseline.
            double free = WalkTime(s);
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:root")));
            // While rooted the walk stops on the way, so WalkTime gives 0.
            Assert.Equal(0, WalkTime(s));
            // Thirty ticks pass before the cold cast, so the root is over.
            s.Run("tick 30");
            Assert.Contains("The spell is cast", s.Run(".runiccast " + Spell("subject:self", "action:harm", "descriptor:element.cold")));
            // Cold on the player makes the same walk take more than 10 percent longer than the
            // baseline.
            Assert.True(WalkTime(s) > free * 1.1);
        }
    }
}
