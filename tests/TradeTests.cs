/*
 * Buys the blood-horn pelt at the trapper: 7 teeth drop to 2, so it costs 5. The trader then
 * offers the three god cards, and picking index 1 swaps the pelt for the wolf king, checked by
 * their printed stats, costs and sigils.
 */
using DiskCardGame;
using Xunit;

namespace Tests;

public class TradeTests
{
    [Fact]
    public void TheTrapperSellsTheBloodHornPeltAndTheTraderSwapsItForAGodCard()
    {
        Game.Do("run Stoat", "teeth 7", "buy BloodHornGodMod_BloodHornPelt");
        Assert.Equal(2, RunState.Run.currency);
        Assert.NotNull(Game.DeckCard("BloodHornGodMod_BloodHornPelt"));
        string offer = Game.Do("trade");
        Assert.Contains("蟑螂神 1/1 blood 0 bones 5 [丰产之巢, 不死之虫, 食尸鬼]", offer);
        Assert.Contains("狼王 1/3 blood 4 bones 0 [丰产之巢, 不死之虫, DrawRabbits, MadeOfStone, DrawCopy, 生生不息]", offer);
        Assert.Contains("鼹鼠神 0/10 blood 4 bones 0 [Reach, 丰产之巢, 不死之虫, Sharp, Deathtouch]", offer);
        Game.Do("pick 1");
        Assert.Equal(new[] { "Stoat", "BloodHornGodMod_WolfKing" }, RunState.DeckList.Select(c => c.name));
    }
}
