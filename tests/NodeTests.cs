/*
 * Walks each custom map node through text commands: "node X" enters it, "pick n" chooses by index,
 * and "seed n" fixes the random roll. Offer reads the displayed names of the cards the sequencer
 * lays out, Deck reads internal names, and Map lists the nodes the host would offer. ModState
 * keeps run-wide values: squirrels removed, used nodes, the heart guard and the pending echo.
 * These carry between nodes, and a new "run" resets them.
 */
using BloodHornGodMod;
using DiskCardGame;
using Xunit;

namespace Tests;

public class NodeTests
{
    private static List<string> Map() => Game.Host.OfferedNodes().Select(n => n.name).ToList();
    private static List<string> Offer() => Game.Host.Sequencer.selectableCards.Select(c => c.Info.DisplayedNameLocalized).ToList();
    private static List<string> Deck() => RunState.DeckList.Select(c => c.name).ToList();

    [Fact]
    public void DarkOfferingBurnsSquirrelsIntoADeckCardAndThinsLaterSideDecks()
    {
        // The first offer lists 1 to 3 squirrels. Picking index 2 burns three, then the deck cards
        // are offered. Picking the stoat raises its attack from 1 to 4, and the side deck drops
        // from 10 to 7.
        Game.Do("run Stoat Bullfrog Wolf", "node DarkOffering");
        Assert.Equal(new[] { "松鼠 x1", "松鼠 x2", "松鼠 x3" }, Offer());
        Game.Do("pick 2");
        Assert.Equal(new[] { "白鼬", "牛蛙", "狼" }, Offer());
        Game.Do("pick 0");
        Assert.Equal(4, Game.DeckCard("Stoat").Attack);
        Assert.Contains("side deck: 7 cards", Game.Do("battle"));
    }

    [Fact]
    public void DarkOfferingOffersOnlyTheSquirrelsLeftOfTenAndNeedsADeck()
    {
        Game.Do("run Stoat");
        // With 8 already burned only 2 are left, so the offer stops at x2, and taking both brings
        // the total to 10.
        ModState.SquirrelsRemoved = 8;
        Game.Do("node DarkOffering");
        Assert.Equal(new[] { "松鼠 x1", "松鼠 x2" }, Offer());
        Game.Do("pick 1", "pick 0");
        Assert.Equal(10, ModState.SquirrelsRemoved);

        // At 10 the node leaves the map. A "run" with no cards resets the count but also hides the
        // node, because it needs a deck.
        Game.Do("run Stoat");
        ModState.SquirrelsRemoved = 10;
        Assert.DoesNotContain("DarkOffering", Map());
        Game.Do("run");
        Assert.DoesNotContain("DarkOffering", Map());
    }

    [Fact]
    public void ChaoticDataAddsACorruptedGlitchCardOrLeavesTheDeckAsItWas()
    {
        // Seed 3 builds the glitch card on a talking stoat.
        Game.Do("run Stoat", "seed 3", "node ChaoticData");
        CardInfo glitch = Game.Host.Sequencer.selectableCards[0].Info;
        // The glitch card gets a name of 乱码_ plus three digits, one ability and corruption; the
        // second option, 放手, declines.
        Assert.Matches("^乱码_[0-9]{3}$", glitch.DisplayedNameLocalized);
        Assert.Single(glitch.Abilities);
        Assert.True(ModState.IsCorrupted(glitch));
        Assert.Equal("放手", Offer()[1]);
        string output = Game.Do("pick 0");
        CardInfo added = RunState.DeckList[1];
        Assert.Equal(glitch.DisplayedNameLocalized, added.DisplayedNameLocalized);
        Assert.True(ModState.IsCorrupted(added));
        // The deck card keeps the glitch's ability, and TalkingStoat follows it.
        Assert.Equal(new[] { glitch.Abilities[0], SigilDefinitions.TalkingStoat }, added.Abilities);
        Assert.Contains("挤进了你的卡组", output);
        Assert.Contains("讲个故事吧", output);

        // Declining leaves the deck as it was, with no mod on the stoat.
        Game.Do("run Stoat", "node ChaoticData", "pick 1");
        Assert.Equal(new[] { "Stoat" }, Deck());
        Assert.Empty(RunState.DeckList[0].Mods);
    }

    [Fact]
    public void MemoryMirrorSwapsTwoCardsPaysACostAndDropsAShard()
    {
        Game.Do("run Stoat Wolf Bullfrog");
        Game.WithSigils("Stoat", SigilDefinitions.Ghoul);
        // Seed 1 rolls 褪色记忆, on the first card picked.
        Game.Do("seed 1", "node MemoryMirror", "pick 0");
        // After the stoat is picked, the other deck cards are offered together with a refusal as
        // the last option.
        Assert.Equal(new[] { "狼", "牛蛙", "拒绝交换" }, Offer());
        string output = Game.Do("pick 0");
        CardInfo stoat = Game.DeckCard("Stoat"), wolf = Game.DeckCard("Wolf");
        // Stats swap: the stoat takes the wolf's 3/2 and the wolf the stoat's 1/3. The stoat's
        // Ghoul moves to the wolf, and the stoat gets Fragile as the rolled cost.
        Assert.Equal((3, 2), (stoat.Attack, stoat.Health));
        Assert.Equal((1, 3), (wolf.Attack, wolf.Health));
        Assert.Equal(new[] { SigilDefinitions.Ghoul }, wolf.Abilities);
        Assert.Equal(new[] { SigilDefinitions.Fragile }, stoat.Abilities);
        Assert.Contains("镜之代价 · 褪色记忆", output);
        Assert.Equal(new[] { "镜之碎片" }, RunState.Run.consumables);
    }

    [Fact]
    public void MirrorCostsEchoLossWaiverAndTheOuroborosRule()
    {
        // Seed 5 rolls 镜中回响 of the first card; seed 2 rolls 记忆损耗.
        Game.Do("run Stoat Wolf Bullfrog", "seed 5", "node MemoryMirror", "pick 0", "pick 0");
        Assert.Equal("白鼬", ModState.PendingEcho.DisplayedNameLocalized);
        Assert.Equal(3, RunState.DeckList.Count);

        // The loss cost removes the bullfrog, the card outside the swap.
        Game.Do("run Stoat Wolf Bullfrog", "seed 2", "node MemoryMirror", "pick 0", "pick 0");
        Assert.Equal(new[] { "Stoat", "Wolf" }, Deck());

        // With only two cards, the loss is waived and the deck is unchanged.
        string output = Game.Do("run Stoat Wolf", "seed 2", "node MemoryMirror", "pick 0", "pick 0");
        Assert.Contains("代价被豁免", output);
        Assert.Equal(new[] { "Stoat", "Wolf" }, Deck());

        // With Ouroboros in the deck, the loss turns into an echo of it, and all three cards stay.
        Game.Do("run Stoat Ouroboros Bullfrog", "seed 2", "node MemoryMirror", "pick 0", "pick 0");
        Assert.Equal("衔尾蛇", ModState.PendingEcho.DisplayedNameLocalized);
        Assert.Equal(3, RunState.DeckList.Count);
    }

    [Fact]
    public void RefusingTheMirrorGrantsHeartGuardAndOneKindOfCardGetsNoMirror()
    {
        // Refusing at the first choice grants the guard and drops no shard.
        Game.Do("run Stoat Wolf", "node MemoryMirror", "pick 2");
        Assert.True(ModState.HeartGuardPending);
        Assert.Empty(RunState.Run.consumables);

        // For a two-card deck the refusal is index 1 of the second offer; the guard is granted and
        // the stoat's attack stays 1.
        Game.Do("run Stoat Wolf", "node MemoryMirror", "pick 0", "pick 1");
        Assert.True(ModState.HeartGuardPending);
        Assert.Equal(1, Game.DeckCard("Stoat").Attack);

        // A deck of only one kind of card gets no mirror, and entering it anyway is rejected.
        Game.Do("run Stoat Stoat");
        Assert.DoesNotContain("MemoryMirror", Map());
        Assert.Contains("MemoryMirror is not on the map", Game.Do("node MemoryMirror"));
    }

    [Fact]
    public void EachNodeIsOfferedOnceARunAndANewRunClearsTheRunState()
    {
        Game.Do("run Stoat Wolf", "node ChaoticData", "pick 1");
        Assert.Equal(new[] { "DarkOffering", "MemoryMirror" }, Map());
        // The path so far is checked as well as the used keys.
        ModState.UsedNodes.Clear();
        Assert.Equal(new[] { "DarkOffering", "MemoryMirror" }, Map());

        // Sets every run-wide value, so the new "run" can be seen to reset each of them and offer
        // all three nodes again.
        ModState.SquirrelsRemoved = 3;
        ModState.GrantHeartGuard();
        ModState.SetPendingEcho(Game.DeckCard("Wolf"));
        Game.Do("run Stoat Wolf");
        Assert.Equal(new[] { "DarkOffering", "ChaoticData", "MemoryMirror" }, Map());
        Assert.Equal(0, ModState.SquirrelsRemoved);
        Assert.False(ModState.HeartGuardPending);
        Assert.Null(ModState.PendingEcho);
    }
}
