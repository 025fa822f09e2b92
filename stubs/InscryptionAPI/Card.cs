// Stand-in for InscryptionAPI's card and ability registries (InscryptionAPI.Card): new cards join
// the game's card list, and each new ability or special ability gets a new id above every number
// the plug-in casts, with its behaviour type remembered for the board.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DiskCardGame;
using UnityEngine;

namespace InscryptionAPI.Card
{
    public static class CardManager
    {
        /// <summary>Makes and registers a card named prefix_name, offered at choice nodes and by the trader.</summary>
        public static CardInfo New(string modPrefix, string name, string displayName, int attack, int health, string description = null)
        {
            var card = new CardInfo { name = modPrefix + "_" + name, description = description };
            card.displayedName = displayName;
            card.SetBaseAttackAndHealth(attack, health);
            card.metaCategories.AddRange(new[] { CardMetaCategory.ChoiceNode, CardMetaCategory.TraderOffer });
            CardLoader.AllData.Add(card);
            return card;
        }

        public static List<CardInfo> AllCardsCopy => CardLoader.AllData.Select(c => (CardInfo)c.Clone()).ToList();
    }

    public static class CardExtensions
    {
        private static readonly ConditionalWeakTable<CardInfo, Dictionary<string, string>> extended =
            new ConditionalWeakTable<CardInfo, Dictionary<string, string>>();

        public static CardInfo SetCost(this CardInfo card, int bloodCost, int bonesCost)
        {
            card.cost = bloodCost;
            card.bonesCost = bonesCost;
            return card;
        }

        public static CardInfo SetBaseAttackAndHealth(this CardInfo card, int attack, int health)
        {
            card.baseAttack = attack;
            card.baseHealth = health;
            return card;
        }

        public static CardInfo SetTraits(this CardInfo card, params Trait[] traits)
        {
            card.traits = traits.ToList();
            return card;
        }

        public static CardInfo SetCardTemple(this CardInfo card, CardTemple temple)
        {
            card.temple = temple;
            return card;
        }

        public static CardInfo AddTribes(this CardInfo card, params Tribe[] tribes)
        {
            card.tribes.AddRange(tribes);
            return card;
        }

        public static CardInfo AddAbilities(this CardInfo card, params Ability[] abilities)
        {
            card.abilities.AddRange(abilities);
            return card;
        }

        public static CardInfo SetOnePerDeck(this CardInfo card, bool onePerDeck)
        {
            card.onePerDeck = onePerDeck;
            return card;
        }

        public static CardInfo SetPortrait(this CardInfo card, Texture2D portrait)
        {
            card.portraitTex = portrait;
            return card;
        }

        public static CardInfo SetPixelPortrait(this CardInfo card, Texture2D portrait)
        {
            card.pixelPortraitTex = portrait;
            return card;
        }

        public static CardInfo SetExtendedProperty(this CardInfo card, string key, string value)
        {
            extended.GetOrCreateValue(card)[key] = value;
            return card;
        }

        public static AbilityInfo AddMetaCategories(this AbilityInfo info, params AbilityMetaCategory[] categories)
        {
            info.metaCategories.AddRange(categories);
            return info;
        }

        public static AbilityInfo SetRulebookName(this AbilityInfo info, string name)
        {
            info.rulebookName = name;
            return info;
        }

        public static AbilityInfo SetPowerlevel(this AbilityInfo info, int powerLevel)
        {
            info.powerLevel = powerLevel;
            return info;
        }
    }

    public static class AbilityManager
    {
        internal static readonly Dictionary<Ability, Type> Behaviours = new Dictionary<Ability, Type>();
        private static int nextId = 200;

        /// <summary>
        /// Here guid and icon are ignored and ids simply count up from 200; InscryptionAPI derives
        /// the id from the guid and name, so it stays the same between sessions.
        /// </summary>
        public static AbilityInfo New(string guid, string rulebookName, string rulebookDescription, Type behaviour, Texture2D icon)
        {
            var info = new AbilityInfo { ability = (Ability)nextId++, rulebookName = rulebookName, rulebookDescription = rulebookDescription };
            AbilitiesUtil.Infos[info.ability] = info;
            Behaviours[info.ability] = behaviour;
            return info;
        }
    }

    public static class SpecialTriggeredAbilityManager
    {
        public class Registered
        {
            public SpecialTriggeredAbility Id;
            public string Name;
        }

        internal static readonly Dictionary<SpecialTriggeredAbility, Type> Behaviours = new Dictionary<SpecialTriggeredAbility, Type>();
        public static readonly List<Registered> All = new List<Registered>();
        private static int nextId = 200;

        /// <summary>
        /// guid is ignored here too; InscryptionAPI derives this id from the guid and name as well.
        /// </summary>
        public static Registered Add(string guid, string name, Type behaviour)
        {
            var added = new Registered { Id = (SpecialTriggeredAbility)nextId++, Name = name };
            Behaviours[added.Id] = behaviour;
            All.Add(added);
            return added;
        }
    }
}
