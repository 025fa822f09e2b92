/*
 * Registers the mod's sigils through the API and defines the behaviour behind each one. Each
 * Ability field keeps its default value until Register stores the id returned by Add. Add loads an
 * icon, falling back to the undying-bug texture, lists the sigil in the Part 1 rulebook, and sets
 * its name and power. The behaviours react to game triggers: entering the board spawns a
 * cockroach, vessels or skeletons, or draws cards; other deaths heal a damaged Ghoul; and deaths
 * other than by sacrifice queue a delayed copy without the sigil. Fragile and Corrupted have no
 * logic of their own and are checked by the Harmony patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DiskCardGame;
using InscryptionAPI.Card;
using InscryptionAPI.Guid;
using UnityEngine;

namespace BloodHornGodMod;

/// <summary>由血角之神封存的印记。</summary>
internal static class SigilDefinitions
{
    internal static Ability FertileBrood;
    internal static Ability Ghoul;
    internal static Ability UndyingBug;
    internal static Ability EndlessLife;
    internal static Ability Fragile;
    internal static Ability TalkingStoat;
    internal static Ability TalkingStinkbug;
    internal static Ability TalkingWolf;
    internal static SpecialTriggeredAbility Corrupted;

    internal static void Register()
    {
        FertileBrood = Add("FertileBrood", "丰产之巢", "入场时：在一个空位生成一只蟑螂。",
            typeof(FertileBroodAbility), "Sigil_FertileBrood.png", 2);
        Ghoul = Add("Ghoul", "食尸鬼", "每当有敌方生物死去：这只生物恢复 1 点生命。",
            typeof(GhoulAbility), "Sigil_Ghoul.png", 2);
        UndyingBug = Add("UndyingBug", "不死之虫", "死去时（非献祭）：在原位复活一次，复活后的它不再有本印记。",
            typeof(UndyingBugAbility), "Sigil_UndyingBug.png", 3);
        EndlessLife = Add("EndlessLife", "生生不息", "死去时（非献祭）：在原地留下一个不含本印记的复制体。",
            typeof(EndlessLifeAbility), "Sigil_UndyingBug.png", 3);
        Fragile = Add("Fragile", "褪色记忆", "死去时（非献祭）：这张牌会从卡组中永久消失。亡语仍会触发。",
            typeof(FragileBehaviour), "Sigil_Ghoul.png", 1);
        TalkingStoat = Add("TalkingStoat", "说书人的礼物", "入场时：获得两张「空容器」，各带一个随机印记。",
            typeof(TalkingStoatAbility), "Sigil_FertileBrood.png", 1);
        TalkingStinkbug = Add("TalkingStinkbug", "虫语者的礼物", "入场时：获得两张骷髅。",
            typeof(TalkingStinkbugAbility), "Sigil_FertileBrood.png", 1);
        TalkingWolf = Add("TalkingWolf", "猎手的礼物", "入场时：抽两张牌。",
            typeof(TalkingWolfAbility), "Sigil_FertileBrood.png", 1);
        // Corrupted does not go through Add, so it gets no icon, rulebook category or power level
        // here.
        Corrupted = SpecialTriggeredAbilityManager.Add(Plugin.GUID, "CorruptedData",
            typeof(CorruptedMarkerBehaviour)).Id;
        Plugin.LogInfo($"印记注册完成：{(int)FertileBrood}/{(int)Ghoul}/{(int)UndyingBug}/{(int)EndlessLife}/{(int)Fragile}");
    }

    private static Ability Add(string key, string displayName, string description, Type behaviour,
        string iconFile, int power)
    {
        Texture2D icon = CardDefinitions.LoadTexture(iconFile);
        Texture2D fallback = CardDefinitions.LoadTexture("Sigil_UndyingBug.png");
        AbilityInfo info = AbilityManager.New(Plugin.GUID, key, description, behaviour,
            icon != null ? icon : fallback);
        info.AddMetaCategories(AbilityMetaCategory.Part1Rulebook);
        info.SetRulebookName(displayName);
        info.SetPowerlevel(power);
        return info.ability;
    }

    /// <summary>丰产之巢生成的蟑螂：取已存在的同名卡，否则克隆母版并改成一只普通蟑螂。</summary>
    internal static CardInfo BroodToken()
    {
        CardInfo existing = null;
        // An existing Cockroach card is preferred. A lookup that throws counts as not found and
        // falls through to building a token.
        try { existing = CardLoader.GetCardByName("Cockroach"); } catch (Exception) { }
        if (existing != null) return existing;

        // Each call builds a new clone of the CockroachGod template, then gives it cost (0, 1), no
        // base abilities, a fixed display name and an empty localisation id.
        CardInfo token = (CardInfo)CardDefinitions.CockroachGod.Clone();
        token.name = "BloodHornBrood";
        token.SetCost(0, 1);
        ModState.SetBaseAbilities(token, new List<Ability>());
        ModState.DisplayedNameField.SetValue(token, "蟑螂");
        ModState.DisplayedNameLocIdField.SetValue(token, string.Empty);
        token.description = "从巢穴里钻出来的普通蟑螂。";
        return token;
    }
}

/// <summary>「腐层」的标记。</summary>
internal class CorruptedMarkerBehaviour : SpecialCardBehaviour { }

/// <summary>丰产之巢：入场时在一个空位生成一只蟑螂。</summary>
internal class FertileBroodAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.FertileBrood;

    public override bool RespondsToResolveOnBoard()
    {
        // The sigil responds only while an empty slot exists, so no trigger sequence plays on a
        // full row.
        return Card != null && Card.Slot != null && FindSlot() != null;
    }

    public override IEnumerator OnResolveOnBoard()
    {
        yield return PreSuccessfulTriggerSequence();
        // The slot is searched again after the trigger sequence, and the spawn is dropped if none
        // is free by then.
        CardSlot slot = FindSlot();
        if (slot == null) yield break;
        CardInfo token = SigilDefinitions.BroodToken();
        if (token == null) yield break;
        yield return new WaitForSeconds(0.2f);
        yield return Singleton<BoardManager>.Instance.CreateCardInSlot(token, slot, 0.45f);
    }

    /// <summary>优先挨着本牌的空位。</summary>
    private CardSlot FindSlot()
    {
        if (Card == null || Card.Slot == null) return null;
        // Slots come from this card's own side, so an opponent's brood fills the opponent's row.
        List<CardSlot> slots = Card.Slot.IsPlayerSlot
            ? Singleton<BoardManager>.Instance.PlayerSlotsCopy
            : Singleton<BoardManager>.Instance.OpponentSlotsCopy;
        CardSlot best = null;
        float bestDist = float.MaxValue;
        foreach (CardSlot slot in slots)
        {
            if (slot == null || slot.Card != null) continue;
            // Distance is measured along x only. Because the comparison is strictly less than, a
            // tie keeps the earlier slot in the list; for example, empty slots 1.5 away on both
            // sides give the first one listed.
            float dist = Mathf.Abs(slot.transform.position.x - Card.Slot.transform.position.x);
            if (dist < bestDist) { bestDist = dist; best = slot; }
        }
        return best;
    }
}

/// <summary>食尸鬼：每当有敌方生物死去，这只生物恢复 1 点生命。</summary>
internal class GhoulAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.Ghoul;

    public override bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer)
    {
        // This fires only for deaths on the other side from this card and only while this card is
        // damaged, so at full health no trigger sequence plays.
        return card != null && Card != null && card.OpponentCard != Card.OpponentCard && !Card.Dead && Card.Health < Card.MaxHealth;
    }

    public override IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer)
    {
        yield return PreSuccessfulTriggerSequence();
        yield return new WaitForSeconds(0.2f);
        // The heal is capped by missing health: at 2 of 3 health it is min(1, 1) = 1. It stays 0,
        // and nothing is applied, if the card is back at full health by now.
        int heal = Mathf.Min(1, Card.MaxHealth - Card.Health);
        if (heal > 0)
        {
            Card.HealDamage(heal);
            Card.RenderCard();
        }
    }
}

/// <summary>不死之虫：死去时（非献祭）在原位复活一次，复活后的它不再有本印记。</summary>
internal class UndyingBugAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.UndyingBug;

    public override bool RespondsToDie(bool wasSacrifice, PlayableCard killer)
    {
        // Sacrifices and cards without a slot do not respond.
        return !wasSacrifice && Card != null && Card.Slot != null;
    }

    public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer)
    {
        // The slot is captured now, while the dying card still holds it.
        CardSlot slot = Card.Slot;
        CardInfo revived = (CardInfo)Card.Info.Clone();
        List<Ability> abilities = new List<Ability>(ModState.GetBaseAbilities(revived));
        // List.Remove drops only one instance. A card carrying this sigil twice therefore comes
        // back still holding one, and can revive again.
        // A sigil that a mod gave, as the mirror shard gives its sigils, is dropped from that mod.
        if (!abilities.Remove(SigilDefinitions.UndyingBug))
            revived.Mods.Find(m => m.abilities != null && m.abilities.Contains(SigilDefinitions.UndyingBug))?.abilities.Remove(SigilDefinitions.UndyingBug);
        ModState.SetBaseAbilities(revived, abilities);
        // The shown name is the original's localized name plus a suffix, and the localisation id
        // is emptied alongside it.
        ModState.DisplayedNameField.SetValue(revived, Card.Info.DisplayedNameLocalized + "（残躯）");
        ModState.DisplayedNameLocIdField.SetValue(revived, string.Empty);
        revived.description = "从巢穴里爬回来的那一只，已经不会再爬第二次了。";
        // 复活延后到本次死亡动画收尾之后
        if (slot != null)
            Singleton<BoardManager>.Instance.StartCoroutine(ReviveLater(slot, revived));
        yield break;
    }

    private IEnumerator ReviveLater(CardSlot slot, CardInfo revived)
    {
        yield return new WaitForSeconds(1f);
        // After 1 second, a slot holding a living card cancels the revive, while an empty slot or
        // one still holding a dead card lets it proceed.
        if (slot == null || (slot.Card != null && !slot.Card.Dead)) yield break;   // 槽位已被占用则放弃
        yield return Singleton<BoardManager>.Instance.CreateCardInSlot(revived, slot, 0.6f);
    }
}

/// <summary>生生不息：死去时（非献祭）在原地留下一个不含本印记的复制体。</summary>
internal class EndlessLifeAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.EndlessLife;

    public override bool RespondsToDie(bool wasSacrifice, PlayableCard killer)
    {
        return !wasSacrifice && Card != null && Card.Slot != null;
    }

    public override IEnumerator OnDie(bool wasSacrifice, PlayableCard killer)
    {
        CardSlot slot = Card.Slot;
        // Unlike UndyingBug, the description here says no further copy follows. The same
        // single-instance removal applies, so a card with the sigil twice leaves one on the copy.
        CardInfo copy = (CardInfo)Card.Info.Clone();
        List<Ability> abilities = new List<Ability>(ModState.GetBaseAbilities(copy));
        // A sigil that a mod gave, as the mirror shard gives its sigils, is dropped from that mod.
        if (!abilities.Remove(SigilDefinitions.EndlessLife))
            copy.Mods.Find(m => m.abilities != null && m.abilities.Contains(SigilDefinitions.EndlessLife))?.abilities.Remove(SigilDefinitions.EndlessLife);
        ModState.SetBaseAbilities(copy, abilities);
        ModState.DisplayedNameField.SetValue(copy, Card.Info.DisplayedNameLocalized + "（余烬）");
        ModState.DisplayedNameLocIdField.SetValue(copy, string.Empty);
        copy.description = "生生不息留下的余烬。它不会再留下第二个自己。";
        if (slot != null)
            Singleton<BoardManager>.Instance.StartCoroutine(SpawnLater(slot, copy));
        yield break;
    }

    private IEnumerator SpawnLater(CardSlot slot, CardInfo copy)
    {
        yield return new WaitForSeconds(1f);
        // Same check as the revive: a living occupant cancels the copy, and a dead one does not.
        if (slot == null || (slot.Card != null && !slot.Card.Dead)) yield break;
        yield return Singleton<BoardManager>.Instance.CreateCardInSlot(copy, slot, 0.6f);
    }
}

/// <summary>褪色记忆：死去时（非献祭）这张牌会从卡组中永久消失。</summary>
internal class FragileBehaviour : AbilityBehaviour
{
    /// <summary>
    /// No trigger is defined here. The death patch removes the card from the deck when it sees this
    /// ability on a player-side death that was not a sacrifice.
    /// </summary>
    public override Ability Ability => SigilDefinitions.Fragile;
}

/// <summary>说书人的礼物：入场时获得两张携带随机印记的空容器。</summary>
internal class TalkingStoatAbility : AbilityBehaviour
{
    /// <summary>
    /// The pool of four abilities that vessels draw from.
    /// </summary>
    private static readonly Ability[] VESSEL_SIGILS =
    {
        (Ability)15, (Ability)23, (Ability)18,
        (Ability)62
    };

    public override Ability Ability => SigilDefinitions.TalkingStoat;
    public override bool RespondsToResolveOnBoard() => Singleton<CardSpawner>.Instance != null;

    public override IEnumerator OnResolveOnBoard()
    {
        yield return PreSuccessfulTriggerSequence();
        List<Ability> picks = new List<Ability>(VESSEL_SIGILS);
        // Each pick is removed from the pool, so the two vessels never share a sigil. The loop
        // also ends early if the pool runs out.
        for (int i = 0; i < 2 && picks.Count > 0; i++)
        {
            Ability sigil = picks[UnityEngine.Random.Range(0, picks.Count)];
            picks.Remove(sigil);
            CardInfo vessel = MakeVessel(sigil);
            if (vessel != null)
                yield return Singleton<CardSpawner>.Instance.SpawnCardToHand(vessel, 0.25f);
        }
    }

    private static CardInfo MakeVessel(Ability sigil)
    {
        // The token is cloned before labelling. Each vessel gets attack 0, health 1, cost (0, 0)
        // and exactly one base ability.
        CardInfo token = ModState.TokenCard();
        if (token == null) return null;
        CardInfo vessel = (CardInfo)token.Clone();
        ModState.Label(vessel, "空容器", "一只空空的容器，里面装着一个印记。");
        vessel.SetBaseAttackAndHealth(0, 1);
        vessel.SetCost(0, 0);
        ModState.SetBaseAbilities(vessel, new List<Ability> { sigil });
        return vessel;
    }
}

/// <summary>虫语者的礼物：入场时获得两张骷髅。</summary>
internal class TalkingStinkbugAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.TalkingStinkbug;
    public override bool RespondsToResolveOnBoard() => Singleton<CardSpawner>.Instance != null;

    public override IEnumerator OnResolveOnBoard()
    {
        yield return PreSuccessfulTriggerSequence();
        for (int i = 0; i < 2; i++)
        {
            // Skeleton is looked up on every pass, and a failed lookup stops spawning, possibly
            // after only one card.
            CardInfo skeleton = ModState.FindCard("Skeleton");
            if (skeleton == null) break;
            yield return Singleton<CardSpawner>.Instance.SpawnCardToHand(skeleton, 0.25f);
        }
    }
}

/// <summary>猎手的礼物：入场时直接抽两张牌。</summary>
internal class TalkingWolfAbility : AbilityBehaviour
{
    public override Ability Ability => SigilDefinitions.TalkingWolf;
    public override bool RespondsToResolveOnBoard() => Singleton<CardDrawPiles>.Instance != null;

    public override IEnumerator OnResolveOnBoard()
    {
        yield return PreSuccessfulTriggerSequence();
        // Two draws run one after the other, each waiting for the previous one to finish.
        yield return Singleton<CardDrawPiles>.Instance.DrawCardFromDeck(null);
        yield return Singleton<CardDrawPiles>.Instance.DrawCardFromDeck(null);
    }
}
