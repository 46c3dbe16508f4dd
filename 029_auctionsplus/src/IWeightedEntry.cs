/*
 * Declares a contract for any entry that exposes an integer Weight.
 */
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace auctionsplus;

public interface IWeightedEntry
{
  int Weight { get; }
}
