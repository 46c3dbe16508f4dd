/*
 * Loads the server config from the mod config folder, validates it and writes the normalized
 * result back, creating the file when it is absent.
 */
using System;
using Vintagestory.API.Server;

namespace RunicMagic.Core.Configuration
{
    public static class RunicServerConfigLoader
    {
        public const string FileName = "runicmagic-server.json";

        public static RunicServerConfig Load(ICoreServerAPI api)
        {
            ArgumentNullException.ThrowIfNull(api);
            RunicServerConfig config;
            bool missing;
            try
            {
                config = api.LoadModConfig<RunicServerConfig>(FileName);
                // A null result is treated as a missing file and replaced by defaults, which are
                // then written out.
                missing = config is null;
                config ??= new RunicServerConfig();
                RunicServerConfigValidator.Validate(config);
            }
            catch (Exception exception)
            {
                // A read or validation failure returns fresh defaults and skips the write-back, so
                // the bad file stays on disk to be corrected.
                api.Logger.Error(
                    "RunicMagic could not load '{0}'. Defaults will be used without overwriting the invalid file.",
                    FileName);
                api.Logger.Error("{0}", exception);
                return new RunicServerConfig();
            }

            try
            {
                api.StoreModConfig(config, FileName);
            }
            catch (Exception exception)
            {
                // A failed write is only logged, and the loaded config is still returned.
                api.Logger.Warning(
                    "RunicMagic loaded '{0}' but could not write the normalized config back to disk: {1}",
                    FileName,
                    exception.Message);
            }

            api.Logger.Notification(missing
                ? "RunicMagic created default server config '{0}'."
                : "RunicMagic loaded server config '{0}'.",
                FileName);
            return config;
        }
    }
}
