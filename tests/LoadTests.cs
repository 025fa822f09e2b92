/*
 * Checks the state that the plugin's load leaves behind. Every custom sigil must carry its
 * rulebook name, and the special ability, the god cards, the pelt, the shard item and the three
 * map nodes must all be registered. Then the plugin is destroyed, which must remove every patch
 * owned by its Harmony GUID. The patches are restored afterwards, because the patched game is
 * shared with the other test classes.
 */
using BloodHornGodMod;
using DiskCardGame;
using HarmonyLib;
using InscryptionAPI.Card;
using InscryptionAPI.Items;
using InscryptionAPI.Nodes;
using InscryptionAPI.Pelts;
using Xunit;

namespace Tests;

public class LoadTests
{
    /// <summary>
    /// Counts only the patched methods that list this plugin's GUID among their owners, so other
    /// mods' patches do not affect the count.
    /// </summary>
    private static int PatchedMethods() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID));

    [Fact]
    public void AwakeRegistersEverythingAndOnDestroyRemovesThePatches()
    {
        Assert.EndsWith("加载完成！", Game.LoadLog.Trim());
        Assert.DoesNotContain("找不到美术文件", Game.LoadLog);
        Ability[] sigils =
        {
            SigilDefinitions.FertileBrood, SigilDefinitions.Ghoul, SigilDefinitions.UndyingBug, SigilDefinitions.EndlessLife,
            SigilDefinitions.Fragile, SigilDefinitions.TalkingStoat, SigilDefinitions.TalkingStinkbug, SigilDefinitions.TalkingWolf
        };
        Assert.Equal(new[] { "丰产之巢", "食尸鬼", "不死之虫", "生生不息", "褪色记忆", "说书人的礼物", "虫语者的礼物", "猎手的礼物" },
            sigils.Select(s => AbilitiesUtil.GetInfo(s).rulebookName));
        Assert.Contains(SpecialTriggeredAbilityManager.All, s => s.Id == SigilDefinitions.Corrupted && s.Name == "CorruptedData");
        foreach (string card in new[] { "BloodHornPelt", "CockroachGod", "WolfKing", "MoleGod" })
            Assert.NotNull(CardLoader.GetCardByName("BloodHornGodMod_" + card));
        Assert.Contains(PeltManager.AllNewPelts, p => p.peltCard == CardDefinitions.BloodHornPelt);
        Assert.Contains(ConsumableItemManager.AllNewItems, i => i.name == "镜之碎片");
        Assert.Equal(new[] { "DarkOffering", "ChaoticData", "MemoryMirror" }, NewNodeManager.NewNodes.Select(n => n.name));
        // Expects exactly one patched method per class marked [HarmonyPatch]. With inherit false,
        // only a class's own attribute counts.
        int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        Assert.Equal(patchClasses, PatchedMethods());

        UnityEngine.Object.Destroy(Game.Host.Plugins[0]);
        try
        {
            // Destroying the plugin must leave zero methods patched under its GUID.
            Assert.Equal(0, PatchedMethods());
        }
        finally
        {
            // The other tests need the patches back.
            new Harmony(Plugin.GUID).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
