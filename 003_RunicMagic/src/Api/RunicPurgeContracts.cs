/*
 * Lets a mod, identified by its mod id, register a handler for a named purge effect tagged
 * negative or positive. It gets back a registration object whose disposal and IsRegistered state
 * describe that entry.
 */
using System;

namespace RunicMagic.Api
{
    public enum RunicPurgePolarity
    {
        Negative,
        Positive
    }

    public interface IRunicPurgeRegistry
    {
        bool TryRegister(
            string ownerModId,
            string effectId,
            RunicPurgePolarity polarity,
            Func<RunicPurgeContext, bool> handler,
            out IRunicPurgeRegistration registration);
    }

    public interface IRunicPurgeRegistration : IDisposable
    {
        string OwnerModId { get; }
        string EffectId { get; }
        RunicPurgePolarity Polarity { get; }
        bool IsRegistered { get; }
    }
}
