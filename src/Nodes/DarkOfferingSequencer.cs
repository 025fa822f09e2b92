/*
 * Runs a node that trades squirrels from a fixed stock of SIDE_DECK_SQUIRRELS for attack on one
 * deck card. The stock left is 10 minus ModState.SquirrelsRemoved. The player picks an offer of 1
 * to 3 squirrels, shown as labelled squirrel clones, and that number is added to SquirrelsRemoved.
 * The player then picks a deck card, which gains that much attack, and the run is saved.
 */
using System.Collections;
using System.Collections.Generic;
using DiskCardGame;
using InscryptionAPI.Nodes;
using UnityEngine;

namespace BloodHornGodMod.Nodes;

/// <summary>
/// 黑暗奉献：献上松鼠，把那些生灵的力量烧进你的造物里。献的越多，给的越多。
/// </summary>
internal class DarkOfferingSequencer : BloodHornChoiceSequencer
{
    // 石槽里松鼠的总数。
    internal const int SIDE_DECK_SQUIRRELS = 10;

    protected override string TagName => "黑暗奉献";

    public override IEnumerator DoCustomSequence(CustomSpecialNodeData node)
    {
        ModState.MarkNodeUsed(NodeDefinitions.DARK_OFFERING);
        TextDisplayer text = Singleton<TextDisplayer>.Instance;
        OpenAltar();

        yield return ShowText(text, "林间祭坛笼罩着暗红色的雾气。");
        yield return ShowText(text, "\"石槽里养着一群饿不死的松鼠。喂它们，力量归你。\"");

        // Max keeps the count from going below zero if more than 10 squirrels have been removed.
        // For example, 8 removed leaves 2 available.
        int available = Mathf.Max(0, SIDE_DECK_SQUIRRELS - ModState.SquirrelsRemoved);
        if (available <= 0)
        {
            yield return ShowText(text, "石槽空了。\n暗雾舔了舔槽底，什么也没剩下。");
            yield break;
        }

        CardInfo squirrel = ModState.TokenCard();
        if (squirrel == null)
        {
            yield return ShowText(text, "祭坛里没有松鼠。");
            yield break;
        }

        // There are never more than three offers; with 2 squirrels available, the options are x1
        // and x2.
        int offer = Mathf.Min(3, available);
        Dictionary<CardInfo, int> counts = new Dictionary<CardInfo, int>();
        List<CardInfo> options = new List<CardInfo>();
        for (int n = 1; n <= offer; n++)
        {
            CardInfo option = ModState.Label(ModState.CloneCard(squirrel), "松鼠 x" + n, "祭坛吞下 " + n + " 只松鼠，换来 " + n + " 点力量。");
            if (option == null)
            {
                continue;
            }
            // Counts are keyed by the option object itself, since every option is a clone of the
            // same squirrel. A pick not found in the map gives 1.
            counts[option] = n;
            options.Add(option);
        }
        yield return ChooseFrom(options);
        if (picked == null)
        {
            yield break;
        }

        int power = counts.ContainsKey(picked) ? counts[picked] : 1;
        picked = null;
        // The squirrels are counted as removed before a card is chosen, so backing out of the
        // second choice, or having no cards to pick, still spends them.
        ModState.SquirrelsRemoved += power;
        Log("献上松鼠 x" + power + "（累计移除 " + ModState.SquirrelsRemoved + "）");

        yield return ShowText(text, "暗雾把 " + power + " 只松鼠绞成了血肉。\n\"谁要领走这份礼物？\"");

        List<CardInfo> vessels = ModState.DeckVessels();
        if (vessels.Count == 0)
        {
            yield return ShowText(text, "可是你已经没有能承载力量的造物了。");
            yield break;
        }

        yield return ChooseFrom(vessels);
        if (picked == null)
        {
            yield break;
        }

        CardInfo vessel = picked;
        picked = null;
        CardModificationInfo mod = new CardModificationInfo();
        // The attack bonus equals the number of squirrels given, from 1 to 3.
        mod.attackAdjustment = power;
        RunState.Run.playerDeck.ModifyCard(vessel, mod);
        SaveManager.SaveToFile(true);
        Log(vessel.DisplayedNameLocalized + " 攻击 +" + power);

        yield return ShowText(text, "力量落进了 " + vessel.DisplayedNameLocalized + " 的身体里。\n攻击 +" + power + "！");
    }
}
