/*
 * Tests the mirror shard. "use 0" takes the shard from the inventory, the first "click" picks the
 * card whose sigils are lent, the second picks the card that receives them, and "rightclick"
 * cancels. The shard writes the lent sigils to the receiver's deck card and saves the run.
 */
using BloodHornGodMod;
using DiskCardGame;
using Xunit;

namespace Tests;

public class ShardTests
{
    [Fact]
    public void TheMirrorShardLendsOneCardsSigilsToAnother()
    {
        // Seed 1 rolls 褪色记忆 for the swap of the stoat and the bullfrog; the shard drops either way.
        Game.Do("run Wolf BloodHornGodMod_CockroachGod Stoat Bullfrog", "seed 1", "node MemoryMirror", "pick 2", "pick 2");
        Assert.Equal(new[] { "镜之碎片" }, RunState.Run.consumables);
        // The wolf in p0 receives all three of the god's sigils, in the god's order, on its deck
        // card; the shard is used up and the run is saved.
        string output = Game.Do("battle", "play Wolf 0", "play BloodHornGodMod_CockroachGod 1", "use 0", "click p1", "click p0");
        Assert.Equal(new[] { SigilDefinitions.FertileBrood, SigilDefinitions.UndyingBug, SigilDefinitions.Ghoul },
            Game.DeckCard("Wolf").Abilities);
        Assert.Contains("狼 接住了 蟑螂神 的印记。", output);
        Assert.Contains("run saved", output);
        Assert.Empty(RunState.Run.consumables);
    }

    [Fact]
    public void TheShardCanBeCancelledSkipsTheSameNameAndSavesNothingWhenNothingIsNew()
    {
        Game.Do("run Wolf Wolf Stoat");
        Game.WithSigils("Wolf", SigilDefinitions.Ghoul);
        Game.Do("battle", "play Wolf 0", "play Wolf 1", "play Stoat 2");
        // Cancelling before any click and cancelling after one click give different messages.
        Assert.Contains("你把碎片收了回去。", Game.Do("give 镜之碎片", "use 0", "rightclick"));
        Assert.Contains("碎片里只留下一个人的影子。", Game.Do("give 镜之碎片", "use 0", "click p0", "rightclick"));

        // The second wolf has the giver's name, so clicking it is skipped, and the stoat in p2
        // receives Ghoul instead.
        Game.Do("give 镜之碎片", "use 0", "click p0", "click p1", "click p2");
        Assert.Empty(Game.At("p1").Info.Abilities);
        Assert.Equal(new[] { SigilDefinitions.Ghoul }, Game.At("p2").Info.Abilities);

        // Ghoul given again to a card that already has it: only a message appears, and nothing is
        // saved.
        string output = Game.Do("give 镜之碎片", "use 0", "click p0", "click p2");
        Assert.Contains("两张生物早已共享同样的印记。", output);
        Assert.DoesNotContain("run saved", output);
    }

    [Fact]
    public void WithAFullInventoryTheMirrorsShardBreaks()
    {
        // Three shards fill the inventory, so the mirror's shard breaks and the count stays at 3.
        Game.Do("run Stoat Wolf", "give 镜之碎片", "give 镜之碎片", "give 镜之碎片");
        string output = Game.Do("seed 1", "node MemoryMirror", "pick 0", "pick 0");
        Assert.Contains("物品栏已满，镜之碎片碎裂了。", output);
        Assert.Equal(3, RunState.Run.consumables.Count);
    }
}
