/*
 * Checks that a new game registers all sixteen features, leaves patches under each of the
 * plug-in's Harmony owner ids, and logs no errors.
 */
using System.Linq;
using BasicModPack;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void AwakeRegistersEveryFeatureAndAppliesEveryPatchGroup()
    {
        World.NewGame();
        Assert.Equal(16, Plugin.Features.Count);
        // Gathers the distinct Harmony owner ids across every patched method.
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList();
        foreach (var id in new[] { Plugin.Guid, Plugin.Guid + ".UI", "bug.dsp.basicmodpack.Game", "bug.dsp.basicmodpack.Frames", "bug.dsp.basicmodpack.Pump" })
            Assert.Contains(id, owners);
        Assert.Empty(World.Errors);
    }
}
