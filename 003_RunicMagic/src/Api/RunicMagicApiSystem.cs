/*
 * Runs only on the server and gives other mods a registry where they attach purge handlers for a
 * polarity. The mod system owns one RunicPurgeRegistry, created in StartServerSide and cleared and
 * dropped in Dispose, so both properties throw outside that window. TryRegister checks identifiers
 * and stores a disposable Registration handle under a lock. Apply copies the matching handlers,
 * sorted, while holding the lock, then calls them after releasing it and counts the ones that
 * return true. Clear and Dispose both flip a per-handle flag, and Apply checks that flag, so a
 * handle removed mid-run is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RunicMagic.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace RunicMagic.Api
{
    public sealed class RunicMagicApiSystem : ModSystem
    {
        private RunicPurgeRegistry purgeRegistry;

        /// <summary>
        /// On the client StartServerSide never runs, so purgeRegistry stays null there and both
        /// properties throw.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
        public override double ExecuteOrder() => 0.015;

        /// <summary>
        /// Throws before StartServerSide and again after Dispose, because Dispose sets the field
        /// back to null.
        /// </summary>
        public IRunicPurgeRegistry PurgeEffects =>
            purgeRegistry ?? throw new InvalidOperationException("RunicMagic purge integration is not available before server startup.");

        internal RunicPurgeRegistry RuntimePurgeEffects =>
            purgeRegistry ?? throw new InvalidOperationException("RunicMagic purge integration is not available before server startup.");

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            purgeRegistry = new RunicPurgeRegistry(api);
        }

        public override void Dispose()
        {
            // Clear marks every live handle unregistered first, so a later Dispose on a handle a
            // mod still holds does nothing.
            purgeRegistry?.Clear();
            purgeRegistry = null;
            base.Dispose();
        }
    }

    /// <summary>
    /// Immutable, and Apply builds a single instance that it hands to every handler it calls in
    /// that run.
    /// </summary>
    public sealed class RunicPurgeContext
    {
        internal RunicPurgeContext(
            string casterCharacterId,
            EntityAgent target,
            RunicPurgePolarity polarity)
        {
            CasterCharacterId = casterCharacterId;
            Target = target;
            Polarity = polarity;
        }

        public string CasterCharacterId { get; }
        public EntityAgent Target { get; }
        public RunicPurgePolarity Polarity { get; }
    }

    internal sealed class RunicPurgeRegistry : IRunicPurgeRegistry
    {
        /// <summary>
        /// The 257th live registration is refused, and disposing a handle frees its slot again.
        /// </summary>
        private const int MaximumRegistrations = 256;
        private const int MaximumIdentifierLength = 64;

        private readonly ICoreServerAPI api;
        private readonly object sync = new();
        private readonly Dictionary<string, Registration> registrations =
            new(StringComparer.Ordinal);

        public RunicPurgeRegistry(ICoreServerAPI api)
        {
            this.api = api;
        }

        /// <summary>
        /// Bad input, a full registry or a duplicate key returns false with registration left null
        /// and throws nothing. For example, ("mymod", "heal") stores the key "mymod:heal", and a
        /// second identical call returns false while the first handle is still live.
        /// </summary>
        public bool TryRegister(
            string ownerModId,
            string effectId,
            RunicPurgePolarity polarity,
            Func<RunicPurgeContext, bool> handler,
            out IRunicPurgeRegistration registration)
        {
            registration = null;
            // Enum.IsDefined rejects integers cast to the enum type that match no named value.
            if (!IsCanonicalIdentifier(ownerModId) || !IsCanonicalIdentifier(effectId) ||
                handler == null || !Enum.IsDefined(polarity))
            {
                return false;
            }

            string key = MakeKey(ownerModId, effectId);
            lock (sync)
            {
                // The capacity and duplicate checks run inside the same lock as Add, so two
                // threads cannot both claim the last slot or the same key.
                if (registrations.Count >= MaximumRegistrations || registrations.ContainsKey(key))
                {
                    return false;
                }

                var created = new Registration(
                    this,
                    key,
                    ownerModId,
                    effectId,
                    polarity,
                    handler);
                registrations.Add(key, created);
                registration = created;
                return true;
            }
        }

        /// <summary>
        /// Removes the entry only if it is this exact instance, so a stale handle cannot delete a
        /// newer registration that reuses its key.
        /// </summary>
        private void Unregister(Registration registration)
        {
            lock (sync)
            {
                if (registrations.TryGetValue(registration.Key, out var current) &&
                    ReferenceEquals(current, registration))
                {
                    registrations.Remove(registration.Key);
                }
            }

            // Flipped outside the lock. An Apply run that already copied this handle still sees
            // the flag and skips it.
            registration.MarkUnregistered();
        }

        /// <summary>
        /// Copies and sorts the matching handlers while holding the lock, so handlers run without
        /// the lock and cannot disturb the dictionary being read. Order is ordinal by owner and
        /// then by effect. For example, b:x, a:z and a:y run as a:y, a:z, b:x. The result counts
        /// handlers that returned true.
        /// </summary>
        internal int Apply(
            RunicPurgePolarity polarity,
            string casterCharacterId,
            EntityAgent target)
        {
            Registration[] matching;
            lock (sync)
            {
                matching = registrations.Values
                    .Where(registration => registration.Polarity == polarity)
                    .OrderBy(registration => registration.OwnerModId, StringComparer.Ordinal)
                    .ThenBy(registration => registration.EffectId, StringComparer.Ordinal)
                    .ToArray();
            }

            int handled = 0;
            var context = new RunicPurgeContext(casterCharacterId, target, polarity);
            foreach (Registration registration in matching)
            {
                // Skips handles disposed or cleared after the copy was taken.
                if (!registration.IsRegistered)
                {
                    continue;
                }

                try
                {
                    if (registration.Handler(context))
                    {
                        handled++;
                    }
                }
                catch (Exception exception)
                {
                    // Logs only the exception message. That handler counts as not handled, and the
                    // remaining handlers still run.
                    api.Logger.Error(
                        "[runicmagic] Purge integration {0}:{1} failed for entity {2}: {3}",
                        registration.OwnerModId,
                        registration.EffectId,
                        target.EntityId,
                        exception.Message);
                }
            }

            return handled;
        }

        internal void Clear()
        {
            lock (sync)
            {
                foreach (Registration registration in registrations.Values)
                {
                    registration.MarkUnregistered();
                }

                registrations.Clear();
            }
        }

        /// <summary>
        /// Must start with a lowercase ASCII letter, be at most 64 characters, and contain only
        /// lowercase letters, digits, '_', '-' and '.'. "my-mod.v2" passes; "MyMod", "2mod" and
        /// "a:b" fail. The whitespace check runs first, so value[0] is never read on an empty
        /// string.
        /// </summary>
        private static bool IsCanonicalIdentifier(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length <= MaximumIdentifierLength &&
                   value[0] is >= 'a' and <= 'z' &&
                   value.All(character => character is
                       (>= 'a' and <= 'z') or
                       (>= '0' and <= '9') or
                       '_' or '-' or '.');
        }

        /// <summary>
        /// ':' is not allowed in identifiers, so each owner and effect pair maps to exactly one
        /// key.
        /// </summary>
        private static string MakeKey(string ownerModId, string effectId) =>
            ownerModId + ":" + effectId;

        private sealed class Registration : IRunicPurgeRegistration
        {
            private readonly RunicPurgeRegistry owner;
            /// <summary>
            /// Stored as an int (1 = live, 0 = removed) so it can be used with Volatile.Read and
            /// Interlocked.Exchange.
            /// </summary>
            private int isRegistered = 1;

            public Registration(
                RunicPurgeRegistry owner,
                string key,
                string ownerModId,
                string effectId,
                RunicPurgePolarity polarity,
                Func<RunicPurgeContext, bool> handler)
            {
                this.owner = owner;
                Key = key;
                OwnerModId = ownerModId;
                EffectId = effectId;
                Polarity = polarity;
                Handler = handler;
            }

            internal string Key { get; }
            public string OwnerModId { get; }
            public string EffectId { get; }
            public RunicPurgePolarity Polarity { get; }
            public bool IsRegistered => Volatile.Read(ref isRegistered) == 1;
            internal Func<RunicPurgeContext, bool> Handler { get; }

            /// <summary>
            /// Calling it again after removal does nothing. If two threads race here, the second
            /// Unregister finds no matching entry and changes nothing.
            /// </summary>
            public void Dispose()
            {
                if (IsRegistered)
                {
                    owner.Unregister(this);
                }
            }

            internal void MarkUnregistered()
            {
                Interlocked.Exchange(ref isRegistered, 0);
            }
        }
    }
}
