/*
 * Adds a pelt currency that trades for three one-per-deck god cards, a consumable that copies
 * sigils from one friendly card to another, and a static per-run state with helpers for editing
 * cards. Plugin.Awake drives all of it: sigils are registered first, then cards and the pelt
 * trade, then the item and the nodes, and only after that are the assembly's Harmony patches
 * applied. CardDefinitions keeps the created cards in static fields. MirrorShardItem asks the
 * player to click a source card and then a target card, and writes the difference into the deck.
 * ModState holds flags that only ResetRun clears and edits private CardInfo fields through
 * reflection. RunOnceCondition stops a node from being offered when its key is already used or
 * already on the current path.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using DiskCardGame;
using InscryptionAPI.Ascension;
using InscryptionAPI.Card;
using InscryptionAPI.Nodes;
using InscryptionAPI.Guid;
using InscryptionAPI.Pelts;
using InscryptionAPI.Pelts.Extensions;
using InscryptionAPI.Encounters;
using InscryptionAPI.Items;
using InscryptionAPI.Items.Extensions;
using BloodHornGodMod.Nodes;

namespace BloodHornGodMod
{
    // ==================== 血角一族的血脉 ====================
    internal static class CardDefinitions
    {
        /// <summary>
        /// These stay null until Register runs, so nothing should read them before Plugin.Awake
        /// reaches CardDefinitions.Register.
        /// </summary>
        internal static CardInfo BloodHornPelt;      // 血角猎皮（货币）
        internal static CardInfo CockroachGod;       // 蟑螂神
        internal static CardInfo WolfKing;           // 狼王
        internal static CardInfo MoleGod;            // 鼹鼠神

        internal static void Register()
        {
            // The pelt has to exist before RegisterPeltTrade, which passes BloodHornPelt to
            // PeltManager directly. The god cards are read later, when the GetGodChoices callback
            // is invoked.
            CreatePelt();
            CreateGodCards();
            RegisterPeltTrade();
            LogInfo("四张卡牌注册完成。");
        }

        /// <summary>
        /// Creates a 1/8 card with no cost. It is Uncuttable and has no meta categories, which also
        /// keeps it out of ModState.DeckVessels.
        /// </summary>
        private static void CreatePelt()
        {
            BloodHornPelt = CardManager.New(Plugin.CARD_PREFIX, "BloodHornPelt",
                "血角猎皮", 1, 8,
                "一张泛着暗红光泽的猎皮，指甲划过会留下白痕。\n毛皮商愿为它付出神明的底牌。");
            BloodHornPelt.SetCost(0, 0);
            BloodHornPelt.SetTraits(Trait.Uncuttable);
            BloodHornPelt.SetCardTemple(CardTemple.Nature);
            // Clearing every meta category keeps the pelt out of any card pool that selects by
            // category, so the trade is the only way to get it.
            BloodHornPelt.metaCategories.Clear();
            SetArt(BloodHornPelt, "BloodHornPelt");
            LogInfo("血角猎皮：1/8，仅作为交易货币。");
        }

        private static void CreateGodCards()
        {
            // ---- 蟑螂神：1/1，骨币 5，丰产之巢/不死之虫/食尸鬼 ----
            CockroachGod = CardManager.New(Plugin.CARD_PREFIX, "CockroachGod",
                "蟑螂神", 1, 1,
                "踩死一只，还有一只。它的巢、它的粮、它的不死，缺一不可。");
            CockroachGod.SetCost(0, 5);
            CockroachGod.AddTribes(Tribe.Insect);
            CockroachGod.AddAbilities(SigilDefinitions.FertileBrood,
                SigilDefinitions.UndyingBug, SigilDefinitions.Ghoul);
            MarkGodCard(CockroachGod, tier: 1);
            SetArt(CockroachGod, "CockroachGod");
            LogInfo("蟑螂神：1/1，骨币 5，丰产之巢/不死之虫/食尸鬼。");

            // ---- 狼王：1/3，鲜血 4，六印记 ----
            WolfKing = CardManager.New(Plugin.CARD_PREFIX, "WolfKing",
                "狼王", 1, 3,
                "万狼之王。统领群狼，筑坝守疆，生生不息。");
            WolfKing.SetCost(4, 0);
            WolfKing.AddTribes(Tribe.Canine);
            WolfKing.AddAbilities(SigilDefinitions.FertileBrood, SigilDefinitions.UndyingBug,
                Ability.DrawRabbits, Ability.MadeOfStone, Ability.DrawCopy,
                SigilDefinitions.EndlessLife);
            MarkGodCard(WolfKing, tier: 2);
            SetArt(WolfKing, "WolfKing");
            LogInfo("狼王：1/3，鲜血 4，六印记。");

            // ---- 鼹鼠神：0/10，鲜血 4，高跳/丰产之巢/不死之虫/尖刺铠甲/死神之触 ----
            MoleGod = CardManager.New(Plugin.CARD_PREFIX, "MoleGod",
                "鼹鼠神", 0, 10,
                "大地之盾。以血肉筑起不可逾越的防线。");
            MoleGod.SetCost(4, 0);
            MoleGod.AddTribes(Tribe.Hooved);
            MoleGod.AddAbilities(Ability.Reach, SigilDefinitions.FertileBrood,
                SigilDefinitions.UndyingBug, Ability.Sharp, Ability.Deathtouch);
            MarkGodCard(MoleGod, tier: 3);
            SetArt(MoleGod, "MoleGod");
            LogInfo("鼹鼠神：0/10，鲜血 4，高跳/丰产之巢/不死之虫/尖刺铠甲/死神之触。");
        }

        /// <summary>
        /// Shared setup for all three gods. Their properties are stored as strings, so a tier of 2
        /// is kept as "2" and readers must parse it back.
        /// </summary>
        private static void MarkGodCard(CardInfo card, int tier)
        {
            card.metaCategories.Clear();
            card.SetOnePerDeck(true);
            card.SetExtendedProperty("TradeOnly", "BloodHornPelt");
            card.SetExtendedProperty("IsGodCard", "true");
            card.SetExtendedProperty("GodTier", tier.ToString());
        }

        /// <summary>
        /// The numeric arguments are handed to PeltManager unchanged. GetGodChoices is passed as a
        /// delegate, so the offered list is rebuilt from the static fields every time the trader
        /// asks for it.
        /// </summary>
        private static void RegisterPeltTrade()
        {
            PeltManager.PeltData data = PeltManager.New(Plugin.GUID, BloodHornPelt,
                GetGodChoices, 5, 0, 3);
            data.SetTierName("BloodHornPelt");
            LogInfo("血角猎皮已注册为交易货币（可兑换 3 张神卡）。");
        }

        /// <summary>
        /// Returns a new list on each call, which lets callers change it without affecting the next
        /// offer.
        /// </summary>
        private static List<CardInfo> GetGodChoices()
        {
            return new List<CardInfo>
            {
                CockroachGod,
                WolfKing,
                MoleGod
            };
        }

        /// <summary>
        /// Each portrait is optional. A missing or unreadable file makes LoadTexture return null,
        /// and the card keeps whatever portrait it already had.
        /// </summary>
        private static void SetArt(CardInfo card, string artKey)
        {
            Texture2D fullArt = LoadTexture(artKey + ".png");
            if (fullArt != null) card.SetPortrait(fullArt);
            Texture2D pixelArt = LoadTexture(artKey + "_pixel.png");
            if (pixelArt != null) card.SetPixelPortrait(pixelArt);
        }

        /// <summary>
        /// Resolves files from an "art" folder next to the plugin DLL. A missing file and any load
        /// exception both produce a warning and null instead of an error.
        /// </summary>
        internal static Texture2D LoadTexture(string fileName)
        {
            try
            {
                var modDir = Path.GetDirectoryName(typeof(CardDefinitions).Assembly.Location);
                var filePath = Path.Combine(modDir, "art", fileName);
                if (!File.Exists(filePath))
                {
                    LogWarning("找不到美术文件 " + fileName);
                    return null;
                }
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                // match the decoded PNG.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(File.ReadAllBytes(filePath));
                texture.filterMode = FilterMode.Bilinear;
                texture.name = Path.GetFileNameWithoutExtension(fileName);
                return texture;
            }
            catch (Exception ex)
            {
                LogWarning("读取美术 " + fileName + " 失败: " + ex.Message);
                return null;
            }
        }

        private static void LogInfo(string message) => Plugin.LogInfo(message);
        private static void LogWarning(string message) => Plugin.LogWarning(message);
    }

    // ==================== 镜之碎片 ====================
    public class MirrorShardItem : ConsumableItem
    {
        /// <summary>
        /// Null until Register runs. GrantToPlayer checks this before adding the item.
        /// </summary>
        internal static ConsumableItemData ShardData;

        internal static void Register()
        {
            var icon = CardDefinitions.LoadTexture("MemoryMirror_icon.png");
            ShardData = ConsumableItemManager.New(Plugin.GUID,
                "镜之碎片",
                "一块从记忆之镜上剥落的碎片。\n点击一张己方生物，再点击另一张：\n后者会获得前者的全部印记。",
                icon,
                typeof(MirrorShardItem),
                ConsumableItemManager.ModelType.Basic);
            // Keeps the shard out of random item rewards, so GrantToPlayer is the way to obtain
            // it.
            ShardData.SetNotRandomlyGiven(true);
            ShardData.SetAct1();
            Plugin.LogInfo("镜之碎片物品注册完成。");
        }

        /// <summary>
        /// Adds the shard by its registered name. If there is no run, or the inventory already
        /// holds MaxConsumables items, nothing is added and the shard is lost.
        /// </summary>
        internal static void GrantToPlayer()
        {
            if (ShardData == null || RunState.Run == null) return;
            if (RunState.Run.consumables.Count >= RunState.Run.MaxConsumables)
            {
                Plugin.LogInfo("物品栏已满，镜之碎片碎裂了。");
                return;
            }
            RunState.Run.consumables.Add(ShardData.name);
            Plugin.LogInfo("获得物品：镜之碎片。");
        }

        /// <summary>
        /// Runs in two steps: pick a source, then pick a target. A cancel at either step ends with
        /// a message and changes nothing. Otherwise only the sigils the target lacks are added to
        /// its deck entry, and the deck is saved right away.
        /// </summary>
        public override IEnumerator ActivateSequence()
        {
            PlayExitAnimation();
            yield return new WaitForSeconds(0.15f);
            Singleton<ViewManager>.Instance.SwitchToView(View.Board, false, false);
            // The view is unlocked so the player can look over the board while choosing.
            // WaitForCard locks it again only after a successful pick.
            Singleton<ViewManager>.Instance.Controller.LockState = ViewLockState.Unlocked;
            yield return new WaitForSeconds(0.2f);

            CardInfo source = null;
            CardInfo target = null;

            // The prompt is started as its own coroutine, so the click loop below runs while the
            // text is still showing.
            Singleton<TextDisplayer>.Instance.StartCoroutine(Singleton<TextDisplayer>.Instance.ShowThenClear(
                "镜之碎片：点击一张己方生物，借走它的印记。\n（右键取消）", 3f, 0f,
                Emotion.Neutral, TextDisplayer.LetterAnimation.None, DialogueEvent.Speaker.Single, null));

            yield return WaitForCard(null, c => source = c);
            if (source == null)
            {
                yield return Singleton<TextDisplayer>.Instance.ShowUntilInput(
                    "你把碎片收了回去。", -2.5f, 0.5f, Emotion.Neutral,
                    TextDisplayer.LetterAnimation.None, DialogueEvent.Speaker.Single, null);
                yield break;
            }

            Singleton<TextDisplayer>.Instance.StartCoroutine(Singleton<TextDisplayer>.Instance.ShowThenClear(
                "再点击另一张己方生物接收印记。\n（右键取消）", 3f, 0f,
                Emotion.Neutral, TextDisplayer.LetterAnimation.None, DialogueEvent.Speaker.Single, null));

            // The filter compares by name, so a second copy of the source card cannot be the
            // target either.
            yield return WaitForCard(c => c.name != source.name, c => target = c);
            if (target == null)
            {
                yield return Singleton<TextDisplayer>.Instance.ShowUntilInput(
                    "碎片里只留下一个人的影子。", -2.5f, 0.5f, Emotion.Neutral,
                    TextDisplayer.LetterAnimation.None, DialogueEvent.Speaker.Single, null);
                yield break;
            }

            // For example, a source with [Sharp, Reach] and a target with [Reach] gives a mod
            // holding only Sharp. The check is made against the target's current abilities, not
            // against the mod being built.
            var mod = new CardModificationInfo();
            mod.abilities = new List<Ability>();
            foreach (Ability ability in source.Abilities)
            {
                if (!target.Abilities.Contains(ability)) mod.abilities.Add(ability);
            }

            if (mod.abilities.Count > 0)
            {
                // The mod is attached to the deck's CardInfo and not to the card on the board.
                // SaveToFile then writes it out, so the change stays for the rest of the run.
                RunState.Run.playerDeck.ModifyCard(target, mod);
                SaveManager.SaveToFile();
                Plugin.LogInfo("镜之碎片：" + target.DisplayedNameLocalized + " 获得 " + mod.abilities.Count + " 个印记。");
                yield return Singleton<TextDisplayer>.Instance.ShowUntilInput(
                    target.DisplayedNameLocalized + " 接住了 " + source.DisplayedNameLocalized + " 的印记。",
                    -2.5f, 0.5f, Emotion.Neutral, TextDisplayer.LetterAnimation.None,
                    DialogueEvent.Speaker.Single, null);
            }
            else
            {
                yield return Singleton<TextDisplayer>.Instance.ShowUntilInput(
                    "两张生物早已共享同样的印记。", -2.5f, 0.5f, Emotion.Neutral,
                    TextDisplayer.LetterAnimation.None, DialogueEvent.Speaker.Single, null);
            }
        }

        /// <summary>
        /// Polls the mouse once per frame. A right click cancels and reports null. A left click on
        /// a friendly card that passes the filter (or any friendly card when the filter is null)
        /// reports that card and locks the view. Other clicks are ignored.
        /// </summary>
        private IEnumerator WaitForCard(Predicate<CardInfo> filter, Action<CardInfo> onPicked)
        {
            // 右键取消
            while (true)
            {
                // Right click is checked first, so a frame where both buttons go down counts as a
                // cancel.
                if (Input.GetMouseButtonDown(1))
                {
                    break;
                }
                if (Input.GetMouseButtonDown(0))
                {
                    PlayableCard card = ClickedFriendlyCard();
                    if (card != null && card.Info != null && (filter == null || filter(card.Info)))
                    {
                        onPicked(card.Info);
                        Singleton<ViewManager>.Instance.Controller.LockState = ViewLockState.Locked;
                        yield break;
                    }
                }
                yield return null;
            }
            onPicked(null);
        }

        /// <summary>
        /// Casts a 100-unit ray from the main camera through the mouse position.
        /// GetComponentInParent finds the card even when a child collider is hit. Opponent cards,
        /// cards without a slot and any exception all give null.
        /// </summary>
        private static PlayableCard ClickedFriendlyCard()
        {
            try
            {
                if (Camera.main == null) return null;
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                if (Physics.Raycast(ray, out RaycastHit hit, 100f))
                {
                    var card = hit.collider.GetComponentInParent<PlayableCard>();
                    if (card != null && card.Slot != null && card.Slot.IsPlayerSlot)
                    {
                        return card;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
    }

    // ==================== 记忆之镜：状态与工具 ====================
    internal static class ModState
    {
        /// <summary>
        /// Holds keys of nodes already used in this run. RunOnceCondition reads it, and only
        /// ResetRun clears it.
        /// </summary>
        internal static readonly HashSet<string> UsedNodes = new HashSet<string>();
        internal static int SquirrelsRemoved = 0;
        internal static CardInfo PendingEcho = null;
        internal static bool EchoSpawned = false;
        internal static bool HeartGuardPending = false;
        internal static int HeartGuardBattlesLeft = 0;
        // 心防保护的那张卡
        internal static CardInfo HeartGuardCard = null;

        /// <summary>
        /// These reflection handles reach private CardInfo fields. The helpers below use them to
        /// change base values that have no public setter.
        /// </summary>
        internal static readonly FieldInfo DisplayedNameField =
            AccessTools.Field(typeof(CardInfo), "displayedName");
        internal static readonly FieldInfo DisplayedNameLocIdField =
            AccessTools.Field(typeof(CardInfo), "displayedNameLocId");
        internal static readonly FieldInfo BaseAttackField =
            AccessTools.Field(typeof(CardInfo), "baseAttack");
        internal static readonly FieldInfo BaseHealthField =
            AccessTools.Field(typeof(CardInfo), "baseHealth");
        internal static readonly FieldInfo AbilitiesField =
            AccessTools.Field(typeof(CardInfo), "abilities");

        /// <summary>
        /// Puts every per-run field back to its starting value. The reflection handles are left
        /// alone, since they are the same for every run.
        /// </summary>
        internal static void ResetRun()
        {
            UsedNodes.Clear();
            SquirrelsRemoved = 0;
            PendingEcho = null;
            EchoSpawned = false;
            HeartGuardPending = false;
            HeartGuardBattlesLeft = 0;
            HeartGuardCard = null;
            Plugin.LogInfo("新一局：节点与镜之状态已重置。");
        }

        internal static void MarkNodeUsed(string key)
        {
            UsedNodes.Add(key);
        }

        internal static bool IsCorrupted(CardInfo card)
        {
            if (card == null) return false;
            return card.SpecialAbilities.Contains(SigilDefinitions.Corrupted);
        }

        /// <summary>从本局卡组里删掉指定卡。先按引用找，找不到再按同名找（读档重建后引用会变）。</summary>
        internal static bool RemoveFromDeck(CardInfo info)
        {
            // Tries the exact instance first, then falls back to the first card with the same
            // name. Only one card is removed, even if several copies match.
            if (info == null || RunState.Run == null || RunState.Run.playerDeck == null) return false;
            var deck = RunState.Run.playerDeck;
            if (deck.Cards.Contains(info))
            {
                deck.RemoveCard(info);
                return true;
            }
            CardInfo sameName = deck.Cards.FirstOrDefault(c => c != null && c.name == info.name);
            if (sameName != null)
            {
                deck.RemoveCard(sameName);
                return true;
            }
            return false;
        }

        /// <summary>当前卡组里按名字去重后的卡，过滤掉猎皮类卡牌。</summary>
        internal static List<CardInfo> DeckVessels()
        {
            var result = new List<CardInfo>();
            if (RunState.Run == null || RunState.Run.playerDeck == null) return result;
            var seen = new HashSet<string>();
            foreach (CardInfo card in RunState.Run.playerDeck.Cards)
            {
                if (card == null) continue;
                if (card.traits != null && (card.traits.Contains(Trait.Uncuttable) || card.traits.Contains(Trait.Pelt))) continue;
                if (card.name.IndexOf("Pelt", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (!seen.Add(card.name)) continue;
                result.Add(card);
            }
            return result;
        }

        /// <summary>卡组去重后的不同卡牌数量。</summary>
        internal static int DistinctVesselCount()
        {
            return DeckVessels().Count;
        }

        /// <summary>优先找原版的松鼠/灰松鼠/兔子任意一种，都没有就用卡组第一张。</summary>
        internal static CardInfo TokenCard()
        {
            // Names are tried in order, so Squirrel wins when it exists. The fallback returns the
            // deck's own first entry, not a card loaded by name.
            CardInfo token = FindCard("Squirrel", "GreySquirrel", "Rabbit");
            if (token != null) return token;
            if (RunState.Run != null && RunState.Run.playerDeck != null && RunState.Run.playerDeck.Cards.Count > 0)
            {
                return RunState.Run.playerDeck.Cards[0];
            }
            return null;
        }

        /// <summary>
        /// An exception from one lookup is swallowed and the next name is tried. Null means no name
        /// could be loaded.
        /// </summary>
        internal static CardInfo FindCard(params string[] names)
        {
            foreach (string name in names)
            {
                try
                {
                    CardInfo card = CardLoader.GetCardByName(name);
                    if (card != null) return card;
                }
                catch (Exception) { }
            }
            return null;
        }

        internal static CardInfo CloneCard(CardInfo source)
        {
            if (source == null) return null;
            return (CardInfo)source.Clone();
        }

        /// <summary>把一张克隆出来的卡牌改名、换描述。名字走 displayedName 字段，并清空 LocId。</summary>
        internal static CardInfo Label(CardInfo card, string title, string description)
        {
            // Edits the card in place and returns the same instance, which lets it wrap a
            // CloneCard call. The loc id is only cleared when the field was found, while a missing
            // displayedName field would make the first SetValue throw.
            if (card == null) return null;
            DisplayedNameField.SetValue(card, title);
            if (DisplayedNameLocIdField != null) DisplayedNameLocIdField.SetValue(card, string.Empty);
            card.description = description;
            return card;
        }

        /// <summary>
        /// Produces text such as "Name 1/3 [Reach,Sharp]" from current attack and health and the
        /// ability enum names, for use in logs.
        /// </summary>
        internal static string Describe(CardInfo card)
        {
            if (card == null) return "null";
            return $"{card.DisplayedNameLocalized} {card.Attack}/{card.Health} [{string.Join(",", card.Abilities.Select(a => a.ToString()).ToArray())}]";
        }

        /// <summary>
        /// Joins rulebook names with the Chinese enumeration comma. A null card or an empty ability
        /// list both give the same placeholder word.
        /// </summary>
        internal static string FormatAbilities(CardInfo card)
        {
            if (card == null) return "无";
            List<Ability> list = card.Abilities;
            if (list.Count == 0) return "无";
            return string.Join("、", list.Select(a => AbilitiesUtil.GetInfo(a).rulebookName).ToArray());
        }

        /// <summary>
        /// Returns the card's own private list, so changes to the result change the card. The new
        /// empty list returned for a non-list value is not attached to the card.
        /// </summary>
        internal static List<Ability> GetBaseAbilities(CardInfo card)
        {
            object raw = AbilitiesField.GetValue(card);
            if (raw is List<Ability> list) return list;
            return new List<Ability>();
        }

        internal static void SetBaseAbilities(CardInfo card, List<Ability> list)
        {
            AbilitiesField.SetValue(card, list);
        }

        /// <summary>
        /// 清掉一张牌身上所有改动里的数值与印记增减。
        /// </summary>
        internal static void StripStatAndAbilityMods(CardInfo card)
        {
            // Each mod is kept, and so are its other fields. Only attack and health adjustments
            // and the added or negated sigil lists are cleared.
            foreach (CardModificationInfo mod in card.Mods)
            {
                mod.attackAdjustment = 0;
                mod.healthAdjustment = 0;
                if (mod.abilities != null) mod.abilities.Clear();
                if (mod.negateAbilities != null) mod.negateAbilities.Clear();
            }
        }

        /// <summary>记忆交换：两张牌互换当前的印记与攻击/生命。</summary>
        internal static void SwapStatsAndSigils(CardInfo a, CardInfo b)
        {
            // Current values are captured before the mods are stripped, because stripping first
            // would lose bonuses that come from mods. For example, a 2/2 card with a +1 attack mod
            // swaps as 3/2.
            int atkA = a.Attack, hpA = a.Health;
            int atkB = b.Attack, hpB = b.Health;
            var abilitiesA = new List<Ability>(a.Abilities);
            var abilitiesB = new List<Ability>(b.Abilities);

            StripStatAndAbilityMods(a);
            StripStatAndAbilityMods(b);

            BaseAttackField.SetValue(a, atkB);
            BaseHealthField.SetValue(a, hpB);
            BaseAttackField.SetValue(b, atkA);
            BaseHealthField.SetValue(b, hpA);
            // Each card gets the other's captured list, not a list shared with it, so later edits
            // to one card do not reach the other.
            SetBaseAbilities(a, abilitiesB);
            SetBaseAbilities(b, abilitiesA);
        }

        internal static void SetPendingEcho(CardInfo source)
        {
            if (source == null)
            {
                PendingEcho = null;
                return;
            }
            CardInfo echo = (CardInfo)source.Clone();
            // The clone's mods keep no stat adjustments, so the halved base is what the echo shows.
            foreach (CardModificationInfo mod in echo.Mods) { mod.attackAdjustment = 0; mod.healthAdjustment = 0; }
            // Halving uses integer division with a floor of 1. A 5/3 source gives a 2/1 echo, and
            // a 1/1 source gives 0/0 raised to 1/1.
            int echoAttack = Mathf.Max(1, source.Attack / 2);
            int echoHealth = Mathf.Max(1, source.Health / 2);
            echo.SetBaseAttackAndHealth(echoAttack, echoHealth);
            // The echo is free to play. PendingEcho only holds it, and nothing in this method puts
            // it into the deck or onto the board.
            echo.SetCost(0, 0);
            PendingEcho = echo;
            Plugin.LogInfo("镜中回响登记：" + source.DisplayedNameLocalized + "（弱化 " + echoAttack + "/" + echoHealth + "）");
        }

        /// <summary>
        /// Arms the guard for exactly one battle. HeartGuardCard is cleared so that a card from an
        /// earlier battle is not still protected.
        /// </summary>
        internal static void GrantHeartGuard()
        {
            HeartGuardPending = true;
            HeartGuardBattlesLeft = 1;
            HeartGuardCard = null;
            Plugin.LogInfo("【心防】已登记：下一场战斗第一张被击杀的己方卡受到保护。");
        }

        /// <summary>
        /// Called at battle start. With a guard granted, the first call lowers BattlesLeft from 1
        /// to 0 and keeps it pending for that battle, and the second call clears the pending flag.
        /// </summary>
        internal static void AfterBattleStarted()
        {
            EchoSpawned = false;
            HeartGuardCard = null;
            if (HeartGuardPending && HeartGuardBattlesLeft > 0)
            {
                HeartGuardBattlesLeft--;
            }
            else if (HeartGuardPending)
            {
                HeartGuardPending = false;
            }
        }

        /// <summary>
        /// Index 0 and 1 have their own names. Every other value, negatives included, falls through
        /// to the third name.
        /// </summary>
        internal static string MirrorCostName(int index)
        {
            switch (index)
            {
                case 0: return "褪色记忆";
                case 1: return "镜中回响";
                default: return "记忆损耗";
            }
        }
    }

    // ==================== 关卡节点条件 ====================
    /// <summary>本局只出现一次的节点：按 key 判断，同一局不会重复生成。</summary>
    internal class RunOnceCondition : NodeData.SelectionCondition
    {
        /// <summary>
        /// Compared both with ModState.UsedNodes and with the name of any custom special node
        /// already on the path.
        /// </summary>
        private readonly string key;
        private readonly Func<bool> extraCheck;

        internal RunOnceCondition(string key, Func<bool> extraCheck = null)
        {
            this.key = key;
            this.extraCheck = extraCheck;
        }

        /// <summary>
        /// A node is refused when its key is used or already appears earlier on the path. If the
        /// extra check is set, its result decides, and an exception from it counts as false.
        /// </summary>
        public override bool Satisfied(int gridY, List<NodeData> previousNodes)
        {
            if (ModState.UsedNodes.Contains(key)) return false;

            if (previousNodes != null)
            {
                foreach (NodeData prev in previousNodes)
                {
                    if (prev is CustomSpecialNodeData customNode && customNode.name == key) return false;
                }
            }

            if (extraCheck != null)
            {
                try
                {
                    return extraCheck();
                }
                catch (Exception) { }
                return false;
            }
            return true;
        }
    }

    // ==================== 插件入口 ====================
    [BepInPlugin(GUID, MOD_NAME, VERSION)]
    [BepInDependency("cyantist.inscryption.api", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The BepInPlugin id; the same string is used as the Harmony id and as the owner of the
        /// sigils, pelt, item and nodes.
        /// </summary>
        public const string GUID = "com.inscryptionmod.bloodhorngod";
        public const string MOD_NAME = "BloodHornGodMod";
        public const string VERSION = "1.1.0";
        internal const string CARD_PREFIX = "BloodHornGodMod";

        /// <summary>
        /// Set in Awake. These are static so the static helper classes can log without a reference
        /// to the plugin.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Hides BaseUnityPlugin.Logger with a static copy. LogInfo and LogWarning do nothing until
        /// Awake assigns it.
        /// </summary>
        internal static new BepInEx.Logging.ManualLogSource Logger;
        internal static Harmony HarmonyInstance;

        internal static void LogInfo(string message)
        {
            if (Logger != null) Logger.LogInfo($"[{MOD_NAME}] {message}");
        }

        internal static void LogWarning(string message)
        {
            if (Logger != null) Logger.LogWarning($"[{MOD_NAME}] {message}");
        }

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            LogInfo($"v{VERSION} 正在加载...");

            // Sigils are registered before the cards because the god cards add abilities from
            // SigilDefinitions.
            SigilDefinitions.Register();
            CardDefinitions.Register();
            MirrorShardItem.Register();
            NodeDefinitions.Register();

            // Patching happens after all registration, so no patch runs against cards, items or
            // nodes that are only partly set up.
            HarmonyInstance = new Harmony(GUID);
            HarmonyInstance.PatchAll(Assembly.GetExecutingAssembly());

            LogInfo("加载完成！");
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's Harmony id.
            if (HarmonyInstance != null) HarmonyInstance.UnpatchSelf();
        }
    }
}
