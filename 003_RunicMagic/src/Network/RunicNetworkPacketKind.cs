/*
 * Numbers the packet kinds exchanged over the network, with explicit values 0 to 5, so each kind's
 * number does not depend on member order.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Core;
using RunicMagic.Discovery.Model;
using RunicMagic.Discovery.Services;
using RunicMagic.Research.Model;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Network;

internal enum RunicNetworkPacketKind
{
    Cast = 0,
    ResearchRequest = 1,
    ResearchUpdate = 2,
    SpellbookSelection = 3,
    SpellbookCast = 4,
    ActiveEffectSnapshot = 5
}
