using System;
using System.Text.Json;
using RunicMagic.Artifacts.Model;
using RunicMagic.Core;

namespace RunicMagic.Artifacts.Persistence
{
    public static class ArtifactBindingStateSerializer
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        /// <summary>
        /// Null state is rejected before the count check, which would otherwise fail reading
        /// Bindings on a null object.
        /// </summary>
        public static byte[] Serialize(ArtifactBindingStoreState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // The registry count is validated before serializing so an oversized registry fails
            // without building the full JSON payload.
            PersistenceHardening.ValidateRegistryCount(state.Bindings.Count, "Artifact binding registry");
            return PersistenceHardening.ValidateSerialized(
                JsonSerializer.SerializeToUtf8Bytes(state, Options),
                "Artifact binding registry");
        }
    }
}
