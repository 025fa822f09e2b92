/*
 * Drives whole battles through Game.Do's text commands: "run" builds a deck, "battle" starts a
 * fight, and "play", "enemy", "hit", "kill" and "sacrifice" act on slots named p0–p3 for the
 * player and o0–o3 for the opponent. Results are read back with Game.At for the board and
 * RunState.DeckList for the deck. Sigils go onto deck cards with Game.WithSigils, Corrupt or
 * ModState.SetBaseAbilities after "run" and before "battle", so the played copies carry them.
 */
using BloodHornGodMod;
using DiskCardGame;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class BattleTests
{
    /// <summary>
    /// Gives internal card names, not displayed names, in deck order, so a test can see which cards
    /// stayed in the deck.
    /// </summary>
    private static List<string> Deck() => RunState.DeckList.Select(c => c.name).ToList();

    /// <summary>
    /// Gives the deck card the listed sigils, then adds the Corrupted special ability as a mod on
    /// the run's deck, so the battle copy is both sigiled and corrupted.
    /// </summary>
    private static void Corrupt(string name, params Ability[] abilities)
    {
        Game.WithSigils(name, abilities);
        RunState.Run.playerDeck.ModifyCard(Game.DeckCard(name),
            new CardModificationInfo { specialAbilities = { SigilDefinitions.Corrupted } });
    }

    [Fact]
    public void FertileBroodMakesACockroachInTheNearestEmptySlotOfItsSide()
    {
        // Slots 0 and 2 are equally near the god in slot 1, and the cockroach lands in p0, so a
        // tie goes to the lower slot.
        Game.Do("run BloodHornGodMod_CockroachGod Stoat Bullfrog Wolf", "battle", "play BloodHornGodMod_CockroachGod 1");
        Assert.Equal("Cockroach", Game.At("p0").Info.name);
        Assert.Null(Game.At("p2"));

        // With all four player slots full, no cockroach is made, and none spills into the
        // opponent's row either.
        Game.Do("battle", "play Stoat 0", "play Bullfrog 2", "play Wolf 3", "play BloodHornGodMod_CockroachGod 1");
        Assert.Equal(new[] { "Stoat", "BloodHornGodMod_CockroachGod", "Bullfrog", "Wolf" },
            new[] { "p0", "p1", "p2", "p3" }.Select(s => Game.At(s).Info.name));
        Assert.All(new[] { "o0", "o1", "o2", "o3" }, s => Assert.Null(Game.At(s)));
    }

    [Fact]
    public void GhoulHealsOneWhenAnOpponentCardDiesWhileItIsHurt()
    {
        Game.Do("run Wolf Stoat");
        Game.WithSigils("Wolf", SigilDefinitions.Ghoul);
        // "hit p0 1" takes the wolf from 2 health to 1, so it is hurt. The player's own stoat
        // dying must leave it at 1; only the opponent's bullfrog dying heals it, to 2.
        Game.Do("battle", "play Wolf 0", "play Stoat 1", "enemy Bullfrog 0", "hit p0 1", "kill p1");
        Assert.Equal(1, Game.At("p0").Health);
        Game.Do("kill o0");
        Assert.Equal(2, Game.At("p0").Health);

        // On the opponent's side, its enemies are the player's cards.
        CardInfo wolf = CardLoader.GetCardByName("Wolf");
        // This wolf is created straight into o0 rather than played from a deck, so the sigil is
        // added to its CardInfo's mods.
        wolf.Mods.Add(new CardModificationInfo { abilities = { SigilDefinitions.Ghoul } });
        BoardManager board = Singleton<BoardManager>.Instance;
        Game.Do("battle", "play Stoat 1", "enemy Bullfrog 1");
        board.StartCoroutine(board.CreateCardInSlot(wolf, Host.Slot("o0")));
        Game.Do("hit o0 1", "kill o1");
        Assert.Equal(1, Game.At("o0").Health);
        Game.Do("kill p1");
        // Mirror of the first case: the opponent's wolf goes from 1 to 2 health only when the
        // player's stoat dies.
        Assert.Equal(2, Game.At("o0").Health);
    }

    [Theory]
    [InlineData("UndyingBug", "白鼬（残躯）")]
    [InlineData("EndlessLife", "白鼬（余烬）")]
    public void ARevivingSigilBringsTheCardBackWithoutItUnlessSacrificed(string sigil, string revivedName)
    {
        Game.Do("run Stoat");
        // InlineData carries the sigil as a string, and this maps it to the Ability value.
        Ability ability = sigil == "UndyingBug" ? SigilDefinitions.UndyingBug : SigilDefinitions.EndlessLife;
        // The first case puts the sigil on the card's base abilities; the second case gives it
        // through a mod.
        ModState.SetBaseAbilities(Game.DeckCard("Stoat"), new List<Ability> { ability });
        Game.Do("battle", "play Stoat 0", "kill p0");
        // Each sigil brings the card back under its own displayed name and with no abilities, so
        // the revived card cannot revive again.
        Assert.Equal(revivedName, Game.At("p0").Info.DisplayedNameLocalized);
        Assert.Empty(Game.At("p0").Info.Abilities);

        // Given by a mod, as the mirror shard gives it, the sigil is gone from the revived card too.
        Game.Do("run Wolf");
        Game.WithSigils("Wolf", ability);
        Game.Do("battle", "play Wolf 0", "kill p0");
        Assert.Empty(Game.At("p0").Info.Abilities);

        // A sacrifice, unlike a kill, leaves the slot empty.
        Game.Do("battle", "play Stoat 0", "sacrifice p0");
        Assert.Null(Game.At("p0"));
    }

    [Fact]
    public void ARevivalWaitsASecondAndGivesWayToALivingCardInTheSlot()
    {
        Game.Do("run BloodHornGodMod_CockroachGod Stoat", "battle", "play BloodHornGodMod_CockroachGod 1");
        BoardManager board = Singleton<BoardManager>.Instance;
        // Die(false) kills the god in p1. Half a second later the slot is still empty, because the
        // revival has not happened yet.
        board.StartCoroutine(Game.At("p1").Die(false));
        FrameLoop.RunFor(0.5f);
        Assert.Null(Game.At("p1"));
        // A stoat is put in the emptied slot before the revival comes; after five more seconds the
        // slot still holds the stoat, so the revival gave way.
        board.StartCoroutine(board.CreateCardInSlot(Game.DeckCard("Stoat"), Host.Slot("p1")));
        FrameLoop.RunFor(5f);
        Assert.Equal("Stoat", Game.At("p1").Info.name);
    }

    [Fact]
    public void AFragileCardThatDiesLeavesTheDeckForGoodButNotWhenSacrificed()
    {
        Game.Do("run Wolf Stoat");
        // The played wolf must not have ability 14, even though its deck card was given it
        // together with Fragile.
        Game.WithSigils("Wolf", SigilDefinitions.Fragile, (Ability)14);
        Game.WithSigils("Stoat", SigilDefinitions.Fragile);
        Game.Do("battle", "play Wolf 0", "play Stoat 1");
        Assert.False(Game.At("p0").HasAbility((Ability)14));
        // Sacrificing the fragile stoat keeps it in the deck, and killing the fragile wolf removes
        // it. Exactly one "run saved" appears, so only the wolf's removal saves the run.
        string output = Game.Do("sacrifice p1", "kill p0");
        Assert.Equal(new[] { "Stoat" }, Deck());
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "run saved"));
    }

    [Fact]
    public void TheGiftSigilsFillTheHand()
    {
        Game.Do("run Stoat Bullfrog Wolf Rabbit Skeleton");
        Game.WithSigils("Stoat", SigilDefinitions.TalkingStoat);
        Game.WithSigils("Bullfrog", SigilDefinitions.TalkingStinkbug);
        Game.WithSigils("Wolf", SigilDefinitions.TalkingWolf);
        // The cards the gift sigils spawn collect here. It is cleared between plays, so each check
        // sees only one gift.
        List<CardInfo> hand = Singleton<CardSpawner>.Instance.Hand;

        Game.Do("battle", "play Stoat 0");
        // Every card from the stoat's gift reads 空容器 with 0 attack, 1 health and one ability, and
        // the hand holds two different abilities between them.
        Assert.All(hand, c => Assert.Equal(("空容器", 0, 1, 1), (c.DisplayedNameLocalized, c.Attack, c.Health, c.Abilities.Count)));
        Assert.Equal(2, hand.SelectMany(c => c.Abilities).Distinct().Count());
        hand.Clear();
        Game.Do("play Bullfrog 1");
        // The stinkbug gift gives two skeletons; the wolf gift gives a rabbit and a skeleton.
        Assert.Equal(new[] { "Skeleton", "Skeleton" }, hand.Select(c => c.name));
        hand.Clear();
        Game.Do("play Wolf 2");
        Assert.Equal(new[] { "Rabbit", "Skeleton" }, hand.Select(c => c.name));
    }

    [Fact]
    public void CorruptedCardsLoseFourSigilsAndMultiplyTheirAttack()
    {
        Game.Do("run Wolf Stoat Rabbit Skeleton");
        // The wolf's base attack of 3 reads 6 and the stoat's 1 reads 3 once corrupted. The rabbit
        // has four sigils, and none of them is active in battle.
        Corrupt("Wolf", (Ability)100);
        Corrupt("Stoat", (Ability)25);
        Corrupt("Rabbit", (Ability)4, (Ability)13, (Ability)19, (Ability)53);
        // The skeleton gets sigils without corruption as the control case: it keeps attack 1 and
        // still has ability 4.
        Game.WithSigils("Skeleton", (Ability)100, (Ability)4);
        Game.Do("battle", "play Wolf 0", "play Stoat 1", "play Rabbit 2", "play Skeleton 3");
        Assert.Equal(6, Game.At("p0").Attack);
        Assert.Equal(3, Game.At("p1").Attack);
        Assert.DoesNotContain(Game.At("p2").Info.Abilities, Game.At("p2").HasAbility);
        Assert.Equal(1, Game.At("p3").Attack);
        Assert.True(Game.At("p3").HasAbility((Ability)4));
    }

    [Fact]
    public void TheMirrorEchoJoinsTheOpponentOnceHalvedAndFree()
    {
        // Seed 5 rolls 镜中回响 of the first card picked: the stoat, which takes the mole god's 0/10.
        Game.Do("run Stoat BloodHornGodMod_MoleGod Bullfrog", "seed 5", "node MemoryMirror", "pick 0", "pick 0", "battle");
        PlayableCard echo = Game.At("o0");
        // The echo shows the stoat's displayed name, 5 health (half of the 10 it took) and blood
        // cost 0.
        Assert.Equal(("白鼬", 1, 5, 0), (echo.Info.DisplayedNameLocalized, echo.Attack, echo.Health, echo.Info.BloodCost));
        // In the next battle o0 stays empty, so the echo joins only once.
        Game.Do("battle");
        Assert.Null(Game.At("o0"));
    }

    [Fact]
    public void HeartGuardKeepsTheOpponentFromMakingTheFirstFallenCardForOneBattle()
    {
        // Picking index 2 at the mirror refuses the swap, and refusing grants the guard. The wolf
        // is killed first, so the opponent cannot make a wolf in o0, but it can still make a stoat
        // in o1.
        Game.Do("run Stoat Wolf", "node MemoryMirror", "pick 2");
        Game.Do("battle", "play Wolf 0", "play Stoat 1", "kill p0", "kill p1", "enemy Wolf 0", "enemy Stoat 1");
        Assert.Null(Game.At("o0"));
        Assert.Equal("Stoat", Game.At("o1").Info.name);
        // In the following battle the guard is spent, and an enemy wolf appears again.
        Game.Do("battle", "enemy Wolf 0");
        Assert.Equal("Wolf", Game.At("o0").Info.name);

        // A sacrifice is not a kill: the guard waits for the first card killed.
        Game.Do("run Stoat Wolf", "node MemoryMirror", "pick 2");
        Game.Do("battle", "play Stoat 1", "play Wolf 0", "sacrifice p1", "kill p0", "enemy Wolf 0", "enemy Stoat 1");
        Assert.Null(Game.At("o0"));
        Assert.Equal("Stoat", Game.At("o1").Info.name);

        // A guard that no death used is gone after its one battle.
        Game.Do("run Stoat Wolf", "node MemoryMirror", "pick 2", "battle", "battle", "play Wolf 0", "kill p0", "enemy Wolf 0");
        Assert.Equal("Wolf", Game.At("o0").Info.name);
    }
}
