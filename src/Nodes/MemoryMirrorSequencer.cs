/*
 * Runs a node where the player picks two deck cards, swaps them through
 * ModState.SwapStatsAndSigils, and then pays one random cost from ApplyMirrorCost. It needs at
 * least two cards from DeckVessels. A refusal card is offered at both picks, and choosing it ends
 * the node with a heart guard grant instead of a swap. After a full swap and cost, the player also
 * receives a mirror shard item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using InscryptionAPI.Nodes;
using UnityEngine;

namespace BloodHornGodMod.Nodes;

/// <summary>
/// 记忆镜：挑卡组里两张不同的生灵，交换它们的身体，然后支付一种代价。
/// </summary>
internal class MemoryMirrorSequencer : BloodHornChoiceSequencer
{
    protected override string TagName => "记忆镜";

    /// <summary>交换后随机支付一种代价：
    /// 褪色记忆-两张之一获得【褪色记忆】；
    /// 镜中回响-下一场战斗敌方多召唤一张弱化版；
    /// 记忆损耗-从卡组里随机永久拿走一张别的牌。</summary>
    private IEnumerator ApplyMirrorCost(TextDisplayer text, CardInfo first, CardInfo second)
    {
        // If either card's name contains Ouroboros, in any letter case, the cost is forced to 1.
        // Otherwise the roll is 0 to 2, each equally likely.
        bool ouroboros = first.name.IndexOf("Ouroboros", System.StringComparison.OrdinalIgnoreCase) >= 0
                         || second.name.IndexOf("Ouroboros", System.StringComparison.OrdinalIgnoreCase) >= 0;
        int roll = Random.Range(0, 3);
        if (ouroboros) roll = 1;  // 衔尾蛇固定给镜中回响
        Log("代价=" + ModState.MirrorCostName(roll) + (ouroboros ? "（衔尾蛇特判）" : ""));

        if (roll == 0)
        {
            // Random.value < 0.5 picks either card with about even odds.
            CardInfo tainted = Random.value < 0.5f ? first : second;
            CardModificationInfo fragile = new CardModificationInfo();
            fragile.abilities = new List<Ability> { SigilDefinitions.Fragile };
            RunState.Run.playerDeck.ModifyCard(tainted, fragile);
            SaveManager.SaveToFile(true);
            yield return ShowText(text, "【镜之代价 · 褪色记忆】\n" + tainted.DisplayedNameLocalized + " 获得了【褪色记忆】。\n它死后会从卡组中永久消失，但它的亡语仍会照常触发。");
        }
        else if (roll == 1)
        {
            // With Ouroboros, the echo source is the Ouroboros card, and the first card wins when
            // both names match.
            CardInfo source = ouroboros
                ? (first.name.IndexOf("Ouroboros", System.StringComparison.OrdinalIgnoreCase) >= 0 ? first : second)
                : (Random.value < 0.5f ? first : second);
            ModState.SetPendingEcho(source);
            yield return ShowText(text, "【镜之代价 · 镜中回响】\n下一场战斗中，敌方会召唤一个弱化版的 " + source.DisplayedNameLocalized + "。\n它的力气和皮肉只剩一半，费用为零。");
        }
        else
        {
            // 从卡组里永久拿走一张交换之外的牌。
            List<CardInfo> deck = RunState.DeckList.Where(c => c != first && c != second).ToList();
            // The candidates exclude the two swapped cards by reference, so another copy with the
            // same name can still be taken. If no other card is left, the cost is waived.
            if (deck.Count == 0)
            {
                // 没有别的牌可拿时，代价被豁免。
                yield return ShowText(text, "【镜之代价 · 记忆损耗】\n已经没有别的记忆可以拿走了。\n代价被豁免。");
            }
            else
            {
                CardInfo victim = deck[Random.Range(0, deck.Count)];
                RunState.Run.playerDeck.RemoveCard(victim);
                SaveManager.SaveToFile(true);
                Log("记忆损耗移除 " + ModState.Describe(victim));
                yield return ShowText(text, "【镜之代价 · 记忆损耗】\n" + victim.DisplayedNameLocalized + " 从你的卡组里被永久抹去。\n\n\"有些记忆，注定要消逝。\"");
            }
        }
    }

    public override IEnumerator DoCustomSequence(CustomSpecialNodeData node)
    {
        ModState.MarkNodeUsed(NodeDefinitions.MEMORY_MIRROR);
        TextDisplayer text = Singleton<TextDisplayer>.Instance;
        List<CardInfo> vessels = ModState.DeckVessels();
        Log("可选卡牌 " + vessels.Count);
        // 至少要两张才能交换。
        if (vessels.Count < 2)
        {
            yield return ShowText(text, "镜中空空如也。\n\"下次多带些故事来吧。\"");
            yield break;
        }

        OpenAltar();
        yield return ShowText(text, "林间立着一面布满裂纹的铜镜。\n镜子里映出的不是你的脸，是你卡组里的生灵。");
        yield return ShowText(text, "\"挑两个。它们的力气、皮肉和印记会整个调换过来。\n名字、费用、种族不变。交换永久生效。\"");

        CardInfo refuse = RefusalCard("拒绝交换", "退后一步。镜子记住了你的克制。");
        List<CardInfo> first = new List<CardInfo>(vessels);
        if (refuse != null)
        {
            first.Add(refuse);
        }
        yield return ChooseFrom(first);

        // Choosing the refusal at either pick grants the heart guard and ends the node before any
        // swap.
        if (refuse != null && picked == refuse)
        {
            picked = null;
            ModState.GrantHeartGuard();
            yield return ShowText(text, "你拒绝交换。\n镜子裂开一道缝，替你挡下了一次未来的窥视。\n【心防】已获得：下一场战斗第一张被击杀的己方卡不会被复制或窃取。");
            yield break;
        }

        CardInfo a = picked;
        picked = null;
        if (a == null)
        {
            yield break;
        }

        yield return ShowText(text, "镜中记下：" + ModState.Describe(a));

        // Filtering by name removes every card that shares the first pick's name, not just that
        // card, so two copies of one creature can never be swapped with each other.
        List<CardInfo> rest = vessels.Where(c => c.name != a.name).ToList();
        if (refuse != null)
        {
            rest.Add(refuse);
        }
        yield return ChooseFrom(rest);

        if (refuse != null && picked == refuse)
        {
            picked = null;
            ModState.GrantHeartGuard();
            yield return ShowText(text, "你放下了第一张。\n镜子裂开一道缝，替你挡下了一次未来的窥视。\n【心防】已获得。");
            yield break;
        }

        CardInfo b = picked;
        picked = null;
        if (b == null)
        {
            yield break;
        }

        yield return ShowText(text, "镜中又记下：" + ModState.Describe(b) + "\n\n两段记忆开始互换。");

        // The swap is saved before the cost is paid; the Fragile and deck-removal costs each save
        // again on their own.
        ModState.SwapStatsAndSigils(a, b);
        SaveManager.SaveToFile(true);
        Log("交换后 " + ModState.Describe(a) + " / " + ModState.Describe(b));

        yield return ShowText(text, "[" + a.DisplayedNameLocalized + "]\n→ " + ModState.Describe(a) + "\n\n[" + b.DisplayedNameLocalized + "]\n→ " + ModState.Describe(b));

        yield return ApplyMirrorCost(text, a, b);

        // The shard is given only after both picks, the swap and the cost; a refusal or an empty
        // pick returns earlier.
        MirrorShardItem.GrantToPlayer();

        yield return ShowText(text, "古镜的光渐渐黯淡。\n\"记忆已交换，代价已支付。\"\n\n镜底掉落了一块【镜之碎片】。");
    }
}
