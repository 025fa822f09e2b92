/*
 * Runs a special map node that builds one random creature and offers it to the player next to a
 * refusal card. DoCustomSequence calls BuildGlitchCard, which picks a base card from the catalog,
 * or from the deck as a fallback. It attaches one sigil from SAFE_ABILITIES and the Corrupted
 * special ability to the base card. If the player accepts, the card is added to the run deck and
 * saved. It then gets one random stat or cost change from ApplyRandomReward and, if it is a
 * talking card, an extra voice sigil from ApplyTalkingBonus. The run is saved again after these
 * changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DiskCardGame;
using InscryptionAPI.Card;
using InscryptionAPI.Nodes;
using UnityEngine;

namespace BloodHornGodMod.Nodes;

/// <summary>
/// 混乱的数据：凝聚一张新造物加进卡组。
/// 形状随机——池里随便抽一张 1 攻以上的造物作底（毛皮、地形类不算），
/// 再随机抽一个印记挂上去。
/// 拒绝是一张真实的取舍卡。
/// </summary>
internal class ChaoticDataSequencer : BloodHornChoiceSequencer
{
    // 随机印记只从这些里挑。
    private static readonly Ability[] SAFE_ABILITIES = new Ability[]
    {
        (Ability)15, (Ability)3, (Ability)11, (Ability)9, (Ability)10,
        (Ability)28, (Ability)18, (Ability)20, (Ability)21, (Ability)22,
        (Ability)30, (Ability)34, (Ability)35, (Ability)54, (Ability)12,
        (Ability)1, (Ability)2, (Ability)8, (Ability)105, (Ability)104
    };

    /// <summary>
    /// Names here are matched exactly in IsTalkingCard, and each is looked up on its own in
    /// BuildGlitchCard, so these cards can join the pool without the catalog categories the main
    /// filter asks for.
    /// </summary>
    private static readonly string[] TALKING_CARD_NAMES = { "Stoat_Talking", "Stinkbug_Talking", "Wolf_Talking" };

    protected override string TagName => "混乱的数据";

    // 说话牌：带说话特殊能力，或名字是已知的说话牌。
    private static bool IsTalkingCard(CardInfo card)
    {
        if (card == null)
        {
            return false;
        }
        // Either test is enough. A card with the TalkingCardChooser special ability counts even if
        // its name is not listed, and a listed name counts even without the ability.
        if (card.SpecialAbilities != null && card.SpecialAbilities.Contains(SpecialTriggeredAbility.TalkingCardChooser))
        {
            return true;
        }
        for (int i = 0; i < TALKING_CARD_NAMES.Length; i++)
        {
            if (card.name == TALKING_CARD_NAMES[i])
            {
                return true;
            }
        }
        return false;
    }

    public override IEnumerator DoCustomSequence(CustomSpecialNodeData node)
    {
        // The node is marked before anything else, so it stays used even when no card can be built
        // or the player refuses.
        ModState.MarkNodeUsed(NodeDefinitions.CHAOTIC_DATA);
        TextDisplayer text = Singleton<TextDisplayer>.Instance;
        OpenAltar();

        yield return ShowText(text, "屏幕开始闪烁，数据流扭曲变形。\n\"01001000 01000101 01001100 01010000\"");

        CardInfo glitch = BuildGlitchCard();
        // A null result means neither the catalog nor the deck gave a card with at least 1 attack,
        // so the node ends without offering a choice.
        if (glitch == null)
        {
            yield return ShowText(text, "数据没能凝聚成形状。\n屏幕暗了下去。");
            yield break;
        }
        Log("乱码牌：" + ModState.Describe(glitch));

        CardInfo refuse = RefusalCard("放手", "把数据推回屏幕里。什么都不会发生。");
        List<CardInfo> options = new List<CardInfo> { glitch };
        // If RefusalCard returns null, the glitch card is offered alone.
        if (refuse != null)
        {
            options.Add(refuse);
        }

        yield return ShowText(text, "一段混乱的数据凝成了一张牌。\n\n" + glitch.DisplayedNameLocalized + " " + glitch.Attack + "/" + glitch.Health + "\n印记：" + ModState.FormatAbilities(glitch) + "\n\n\"它还不稳定。你要带走它吗？\"");
        yield return ChooseFrom(options);

        // Acceptance is a reference comparison with the built card, so any other pick, including
        // the refusal, ends the node. picked is cleared so it is null before the next ChooseFrom.
        bool accepted = picked == glitch;
        picked = null;
        if (!accepted)
        {
            yield return ShowText(text, "你松开了手。\n数据散成一片雪花点。");
            yield break;
        }

        // Both bonus steps modify the card returned by AddCard, not glitch.
        CardInfo added = RunState.Run.playerDeck.AddCard(glitch);
        SaveManager.SaveToFile(true);

        // 印记已经带在牌上了；再往它身上叠属性改动。
        string reward = ApplyRandomReward(added);
        string talk = ApplyTalkingBonus(added);
        // This second save records the reward and talking changes that came after the save made
        // when the card was added.
        SaveManager.SaveToFile(true);
        Log("加入卡组：" + ModState.Describe(added) + " 奖励=" + reward + " 语音=" + talk);

        yield return ShowText(text, added.DisplayedNameLocalized + " 挤进了你的卡组。\n数据稳定下来，它被改写了一行：\n" + reward);
        // talk is null for cards that are not talking cards, or whose kind is not recognised, so
        // this extra line appears only when a voice sigil was attached.
        if (!string.IsNullOrEmpty(talk))
        {
            yield return ShowText(text, talk);
        }
    }

    /// <summary>随机挑底牌 + 随机印记，拼成这一张乱码牌。找不到底牌就返回 null。</summary>
    private CardInfo BuildGlitchCard()
    {
        List<CardInfo> pool = new List<CardInfo>();
        // poolNames keeps only the first card seen for each name, so a name met again in the
        // catalog or in the talking-card pass is not added twice.
        HashSet<string> poolNames = new HashSet<string>();
        try
        {
            foreach (CardInfo candidate in CardManager.AllCardsCopy)
            {
                if (candidate == null)
                {
                    continue;
                }
                // Cards with 0 attack or 0 health are never used as a base.
                if (candidate.Attack < 1 || candidate.Health < 1)
                {
                    continue;
                }
                // 模组自己的牌不当底牌
                if (candidate.name.StartsWith(Plugin.CARD_PREFIX))
                {
                    continue;
                }
                // 毛皮类不当底牌
                if (candidate.name.IndexOf("Pelt", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }
                // 毛皮 / 地形特性的牌不当底牌
                if (candidate.traits != null && (candidate.traits.Contains(Trait.Pelt) || candidate.traits.Contains(Trait.Terrain)))
                {
                    continue;
                }
                // 只收能在选牌、交易或稀有池里出现的牌。
                if (candidate.metaCategories == null)
                {
                    continue;
                }
                // A card must carry at least one of ChoiceNode, TraderOffer or Rare to be used; a
                // card with none of them is skipped.
                bool fromOfficialCatalog =
                    candidate.metaCategories.Contains(CardMetaCategory.ChoiceNode)
                    || candidate.metaCategories.Contains(CardMetaCategory.TraderOffer)
                    || candidate.metaCategories.Contains(CardMetaCategory.Rare);
                if (!fromOfficialCatalog)
                {
                    continue;
                }
                // 同名只收一张。
                if (!poolNames.Add(candidate.name))
                {
                    continue;
                }
                pool.Add(candidate);
            }

            // 说话牌：按 name 定向补到池里。
            foreach (string talkingName in TALKING_CARD_NAMES)
            {
                // Talking cards skip the prefix, pelt, trait and category tests and only need the
                // attack and health check. If one already passed the main loop, poolNames.Add
                // rejects it here.
                CardInfo talkingCard = CardManager.AllCardsCopy.Find(c => c != null && c.name == talkingName);
                if (talkingCard == null)
                {
                    continue;
                }
                if (talkingCard.Attack < 1 || talkingCard.Health < 1)
                {
                    continue;
                }
                if (!poolNames.Add(talkingCard.name))
                {
                    continue;
                }
                pool.Add(talkingCard);
            }
        }
        catch (System.Exception ex)
        {
            // After a failure, the cards added before the throw stay in the pool; only an empty
            // pool leads to the deck fallback.
            Log("取卡池失败：" + ex.Message);
        }

        if (pool.Count == 0)
        {
            // The fallback takes deck cards with at least 1 attack. Unlike the catalog filter, it
            // does not check health.
            pool = RunState.DeckList.Where(c => c.Attack >= 1).ToList();
        }
        if (pool.Count == 0)
        {
            return null;
        }

        // Unity's integer Random.Range excludes the upper bound, so each of the 20 sigils is
        // equally likely. The same holds for the base card index on the next line.
        Ability ability = SAFE_ABILITIES[Random.Range(0, SAFE_ABILITIES.Length)];
        CardInfo glitch = ModState.CloneCard(pool[Random.Range(0, pool.Count)]);
        // The label gets a three-digit suffix: Range(0, 1000) gives 0 to 999, and D3 pads it, so 7
        // becomes 007.
        ModState.Label(glitch, "乱码_" + Random.Range(0, 1000).ToString("D3"), "一段没能完全解析的数据。\n它自己抓走了一个印记。");

        // The sigil and the Corrupted special ability are added to the clone as two separate
        // modifications before it reaches the deck.
        CardModificationInfo sigilMod = new CardModificationInfo();
        sigilMod.abilities = new List<Ability> { ability };
        glitch.Mods.Add(sigilMod);
        // 破碎只写在数据上，战斗里才生效。
        CardModificationInfo corruptedMod = new CardModificationInfo();
        corruptedMod.specialAbilities = new List<SpecialTriggeredAbility> { SigilDefinitions.Corrupted };
        glitch.Mods.Add(corruptedMod);

        Texture2D glitchArt = CardDefinitions.LoadTexture("GlitchCard.png");
        // If a texture is missing, the base card's portrait stays in place.
        if (glitchArt != null)
        {
            glitch.SetPortrait(glitchArt);
        }
        Texture2D glitchPixel = CardDefinitions.LoadTexture("GlitchCard_pixel.png");
        if (glitchPixel != null)
        {
            glitch.SetPixelPortrait(glitchPixel);
        }
        return glitch;
    }

    /// <summary>随机加一个中等强化属性，返回一句"数据怎么改写它的"说明。</summary>
    private string ApplyRandomReward(CardInfo card)
    {
        CardModificationInfo mod = new CardModificationInfo();
        string reward;

        // Range(0, 4) gives 0 to 3, so each of the four changes has a one-in-four chance; a roll
        // of 3 reaches the default bone-cost cut.
        switch (Random.Range(0, 4))
        {
            case 0:
            {
                mod.attackAdjustment = 3;
                reward = "攻击力 +3";
                break;
            }
            case 1:
            {
                mod.attackAdjustment = 2;
                mod.healthAdjustment = 2;
                reward = "攻击力 +2，生命值 +2";
                break;
            }
            case 2:
            {
                mod.bloodCostAdjustment = -1;
                reward = "献祭需求 -1";
                break;
            }
            default:
            {
                mod.bonesCostAdjustment = -4;
                reward = "骨币消耗 -4";
                break;
            }
        }

        // The modification is applied through the run deck's ModifyCard.
        RunState.Run.playerDeck.ModifyCard(card, mod);
        return reward;
    }

    /// <summary>说话牌按种类额外挂一个说话印记，返回它的台词；不是说话牌或认不出种类就返回 null。</summary>
    private string ApplyTalkingBonus(CardInfo card)
    {
        if (!IsTalkingCard(card))
        {
            return null;
        }

        Ability bonus = Ability.None;
        // The kind is found by substring in the lower-cased name, tested in the order stoat,
        // stinkbug, wolf. A talking card that matches none of them gets no sigil and returns null.
        string lowerName = card.name.ToLowerInvariant();
        if (lowerName.Contains("stoat")) bonus = SigilDefinitions.TalkingStoat;
        else if (lowerName.Contains("stinkbug")) bonus = SigilDefinitions.TalkingStinkbug;
        else if (lowerName.Contains("wolf")) bonus = SigilDefinitions.TalkingWolf;
        if (bonus == Ability.None)
        {
            return null;
        }

        CardModificationInfo mod = new CardModificationInfo();
        mod.abilities = new List<Ability> { bonus };
        RunState.Run.playerDeck.ModifyCard(card, mod);

        if (bonus == SigilDefinitions.TalkingStoat)
        {
            return "\"讲个故事吧。\"\n它决定在入场时送你两张空容器。";
        }
        if (bonus == SigilDefinitions.TalkingStinkbug)
        {
            return "\"虫子，虫子，到处都是虫子。\"\n它决定在入场时召唤两只骷髅。";
        }
        // Only three values other than None can reach this point, so a bonus that is neither stoat
        // nor stinkbug is the wolf sigil and gets this line.
        return "\"跟我来。\"\n它决定在入场时抽两张牌。";
    }
}
