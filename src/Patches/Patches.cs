/*
 * Harmony patches that connect the mod's run state to the game. A run reset and a battle-start
 * hook call into ModState. On the first player turn, a pending echo card is spawned into the first
 * empty opponent slot after 1.2 seconds and then cleared. Death checks record the first
 * player-side card killed other than by sacrifice as heart-guarded, and a same-named card is then
 * blocked from opponent slots; they also remove Fragile cards from the deck. Other patches
 * suppress some abilities, scale the attack of corrupted cards and strip a recorded number of
 * squirrels from the side deck.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DiskCardGame;
using HarmonyLib;
using UnityEngine;

namespace BloodHornGodMod.Patches;

// 每场新游戏必然 RunState.Initialize，兜底重置运行时标记
[HarmonyPatch(typeof(RunState), nameof(RunState.Initialize))]
internal static class RunResetPatch
{
    private static void Postfix() => ModState.ResetRun();
}

// 战斗开始之后
[HarmonyPatch(typeof(TurnManager), nameof(TurnManager.StartGame), new Type[] { typeof(EncounterData) })]
internal static class BattleStartPatch
{
    private static void Postfix() => ModState.AfterBattleStarted();
}

// 镜中回响：第一回合时让敌方召唤弱化版的卡
[HarmonyPatch(typeof(TurnManager), "PlayerTurn")]
internal static class EchoSpawnPatch
{
    private static void Prefix(TurnManager __instance)
    {
        if (ModState.PendingEcho == null || ModState.EchoSpawned) return;
        if (__instance == null || __instance.TurnNumber > 1) return;   // 只在第一回合
        // Set before the coroutine starts, so later PlayerTurn calls return early while it stays
        // set.
        ModState.EchoSpawned = true;
        Singleton<BoardManager>.Instance.StartCoroutine(SpawnEcho());
    }

    private static IEnumerator SpawnEcho()
    {
        yield return new WaitForSeconds(1.2f);
        CardInfo echo = ModState.PendingEcho;
        try
        {
            CardSlot slot = null;
            // Slots are scanned in list order and the first one without a card is used. If all are
            // full, nothing spawns, but the echo is still cleared below.
            foreach (CardSlot candidate in Singleton<BoardManager>.Instance.OpponentSlotsCopy)
            {
                if (candidate != null && candidate.Card == null) { slot = candidate; break; }
            }
            if (echo != null && slot != null)
            {
                yield return Singleton<BoardManager>.Instance.CreateCardInSlot(echo, slot, 0.5f, true);
                Plugin.LogInfo($"镜中回响：敌方召唤了弱化版 {echo.DisplayedNameLocalized}。");
            }
        }
        finally
        {
            ModState.PendingEcho = null;   // 无论成败都消耗掉，不跨场保留
        }
    }
}

// 褪色记忆 + 心防：死亡发生时检查
[HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.Die))]
internal static class DeathEffectsPatch
{
    private static void Prefix(PlayableCard __instance, bool wasSacrifice)
    {
        if (__instance == null || __instance.Info == null) return;

        // 心防：记下第一张被击杀（非献祭）的己方卡，并拦截敌方随后对它的复制
        if (ModState.HeartGuardPending && !wasSacrifice && __instance.Slot != null && __instance.Slot.IsPlayerSlot)
        {
            ModState.HeartGuardPending = false;
            ModState.HeartGuardCard = __instance.Info;
            Plugin.LogInfo("【心防】生效：第一张被击杀的己方卡受到保护。");
        }

        if (wasSacrifice) return;   // 献祭死亡不触发额外效果
        if (__instance.Slot == null || !__instance.Slot.IsPlayerSlot) return;
        if (!__instance.HasAbility(SigilDefinitions.Fragile)) return;
        // The file is saved only when RemoveFromDeck reports that a card was removed.
        if (ModState.RemoveFromDeck(__instance.Info))
        {
            Plugin.LogInfo($"【褪色记忆】{__instance.Info.DisplayedNameLocalized} 从卡组中永久消失。");
            SaveManager.SaveToFile(true);
        }
    }
}

[HarmonyPatch(typeof(BoardManager), nameof(BoardManager.CreateCardInSlot))]
internal static class HeartGuardCopyBlockPatch
{
    private static bool Prefix(CardInfo info, CardSlot slot)
    {
        // Returning false skips the original CreateCardInSlot. Player slots and unrelated cards
        // pass through untouched.
        if (ModState.HeartGuardCard == null || slot == null || slot.IsPlayerSlot) return true;
        // Matching uses the internal card name, so any card with that name is blocked on the
        // opponent side.
        if (info == null || info.name != ModState.HeartGuardCard.name) return true;
        Plugin.LogInfo($"【心防】拦截了敌方复制被保护卡：{info.DisplayedNameLocalized}。");
        return false;
    }
}

// 腐层：抑制目标能力 + 攻击倍率
[HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.HasAbility))]
internal static class AbilitySuppressionPatch
{
    private static bool Prefix(PlayableCard __instance, Ability ability, ref bool __result)
    {
        if (__instance == null || __instance.Info == null) return true;
        CardInfo info = __instance.Info;
        // Setting __result and returning false makes the check answer false without running the
        // original: Fragile cards never report ability 14.
        if (ability == (Ability)14 && info.HasAbility(SigilDefinitions.Fragile))
        {
            __result = false;
            return false;
        }
        // Corrupted cards lose these four abilities in the same way.
        if (ModState.IsCorrupted(info) && (ability == (Ability)4 || ability == (Ability)13
                || ability == (Ability)19 || ability == (Ability)53))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(PlayableCard), nameof(PlayableCard.Attack), MethodType.Getter)]
internal static class CorruptedAttackPatch
{
    private static void Postfix(PlayableCard __instance, ref int __result)
    {
        if (__instance == null || __instance.Info == null) return;
        if (!ModState.IsCorrupted(__instance.Info)) return;
        // The multipliers do not stack. Ability 100 doubles, and only without it does ability 25
        // triple, so an attack of 2 becomes 4 or 6.
        if (__instance.HasAbility((Ability)100)) __result *= 2;
        else if (__instance.HasAbility((Ability)25)) __result *= 3;
    }
}

// 从边卡堆里拿掉记录下来的松鼠数量。
[HarmonyPatch(typeof(Part1CardDrawPiles), "SideDeckData", MethodType.Getter)]
internal static class SquirrelSideDeckPatch
{
    private static void Postfix(ref List<CardInfo> __result)
    {
        int toRemove = ModState.SquirrelsRemoved;
        if (toRemove <= 0 || __result == null) return;
        // Walking backwards keeps the indices valid while removing, so the last matching cards go
        // first. The loop stops once the count is used up; if fewer squirrels remain, the rest of
        // the count is ignored.
        for (int i = __result.Count - 1; i >= 0 && toRemove > 0; i--)
        {
            CardInfo card = __result[i];
            if (card == null) continue;
            // A card counts as a squirrel if its name contains Squirrel in any case, or if its
            // tribes include Tribe.Squirrel.
            bool isSquirrel = card.name.IndexOf("Squirrel", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isSquirrel && card.tribes != null)
                isSquirrel = card.tribes.Contains(Tribe.Squirrel);
            if (!isSquirrel) continue;
            __result.RemoveAt(i);
            toRemove--;
        }
    }
}
