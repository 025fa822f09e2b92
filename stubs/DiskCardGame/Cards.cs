// Stand-in for the game's card data (DiskCardGame): CardInfo with its mods, the enums the plug-in
// names, ability infos, and CardLoader with a short list of base-game cards as its data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DiskCardGame
{
    // Only the members the plug-in names; numbers it casts, such as (Ability)14, stay unnamed.
    public enum Ability { None = 0, DrawRabbits = 106, MadeOfStone, DrawCopy, Reach, Sharp, Deathtouch }
    public enum SpecialTriggeredAbility { TalkingCardChooser = 1 }
    public enum Trait { Pelt = 1, Terrain, Uncuttable }
    public enum Tribe { Squirrel = 1, Canine, Hooved, Insect }
    public enum CardTemple { Nature }
    public enum CardMetaCategory { ChoiceNode, TraderOffer, Rare }
    public enum AbilityMetaCategory { Part1Rulebook }

    public class CardModificationInfo
    {
        public int attackAdjustment;
        public int healthAdjustment;
        public int bloodCostAdjustment;
        public int bonesCostAdjustment;
        public List<Ability> abilities = new List<Ability>();
        public List<Ability> negateAbilities = new List<Ability>();
        public List<SpecialTriggeredAbility> specialAbilities = new List<SpecialTriggeredAbility>();

        public CardModificationInfo Clone()
        {
            var copy = (CardModificationInfo)MemberwiseClone();
            copy.abilities = abilities?.ToList();
            copy.negateAbilities = negateAbilities?.ToList();
            copy.specialAbilities = specialAbilities?.ToList();
            return copy;
        }
    }

    public class CardInfo : UnityEngine.Object
    {
        // The plug-in sets these five by name through reflection.
        internal string displayedName;
        internal string displayedNameLocId = string.Empty;
        internal int baseAttack;
        internal int baseHealth;
        internal List<Ability> abilities = new List<Ability>();

        public string description;
        public int cost;
        public int bonesCost;
        public CardTemple temple;
        public bool onePerDeck;
        public Texture2D portraitTex;
        public Texture2D pixelPortraitTex;
        public List<SpecialTriggeredAbility> specialAbilities = new List<SpecialTriggeredAbility>();
        public List<CardMetaCategory> metaCategories = new List<CardMetaCategory>();
        public List<Trait> traits = new List<Trait>();
        public List<Tribe> tribes = new List<Tribe>();
        public List<CardModificationInfo> Mods = new List<CardModificationInfo>();

        /// <summary>
        /// Gives the stored name unchanged here; the game translates it through its localisation
        /// first.
        /// </summary>
        public string DisplayedNameLocalized => displayedName;
        public int Attack => baseAttack + Mods.Sum(m => m.attackAdjustment);
        public int Health => baseHealth + Mods.Sum(m => m.healthAdjustment);
        public int BloodCost => cost + Mods.Sum(m => m.bloodCostAdjustment);
        public int BonesCost => bonesCost + Mods.Sum(m => m.bonesCostAdjustment);

        /// <summary>The base list plus the mods' abilities, less the ones they negate.</summary>
        public List<Ability> Abilities
        {
            get
            {
                var list = abilities.Concat(Mods.Where(m => m.abilities != null).SelectMany(m => m.abilities)).ToList();
                list.RemoveAll(a => Mods.Any(m => m.negateAbilities != null && m.negateAbilities.Contains(a)));
                return list;
            }
        }

        public List<SpecialTriggeredAbility> SpecialAbilities =>
            specialAbilities.Concat(Mods.Where(m => m.specialAbilities != null).SelectMany(m => m.specialAbilities)).ToList();

        public bool HasAbility(Ability ability) => Abilities.Contains(ability);

        /// <summary>A copy with its own lists and mods, so changing it never changes this card.</summary>
        public object Clone()
        {
            var copy = (CardInfo)MemberwiseClone();
            copy.abilities = abilities.ToList();
            copy.specialAbilities = specialAbilities.ToList();
            copy.metaCategories = metaCategories.ToList();
            copy.traits = traits.ToList();
            copy.tribes = tribes.ToList();
            copy.Mods = Mods.Select(m => m.Clone()).ToList();
            return copy;
        }
    }

    public class AbilityInfo
    {
        public Ability ability;
        public string rulebookName;
        public string rulebookDescription;
        public int powerLevel;
        public List<AbilityMetaCategory> metaCategories = new List<AbilityMetaCategory>();
    }

    public static class AbilitiesUtil
    {
        internal static readonly Dictionary<Ability, AbilityInfo> Infos = new Dictionary<Ability, AbilityInfo>();

        /// <summary>
        /// An unknown ability gets a made-up info named after the enum here; the game finds the
        /// info in its loaded data and gives null when there is none.
        /// </summary>
        public static AbilityInfo GetInfo(Ability ability) =>
            Infos.TryGetValue(ability, out AbilityInfo info) ? info : new AbilityInfo { ability = ability, rulebookName = ability.ToString() };
    }

    public static class CardLoader
    {
        /// <summary>The stand-in's data: a few base-game cards; InscryptionAPI adds the plug-in's.</summary>
        internal static readonly List<CardInfo> AllData = new List<CardInfo>
        {
            Make("Squirrel", "松鼠", 0, 1, 0, c => c.tribes.Add(Tribe.Squirrel)),
            Make("Rabbit", "兔子", 0, 1, 0),
            Make("Skeleton", "骷髅", 1, 1, 0),
            Make("Cockroach", "蟑螂", 1, 1, 0, c => c.bonesCost = 4),
            Make("Stoat", "白鼬", 1, 3, 1, c => c.metaCategories.Add(CardMetaCategory.ChoiceNode)),
            Make("Bullfrog", "牛蛙", 1, 2, 1, c => c.metaCategories.Add(CardMetaCategory.ChoiceNode)),
            Make("Wolf", "狼", 3, 2, 2, c => c.metaCategories.Add(CardMetaCategory.ChoiceNode)),
            Make("Stoat_Talking", "白鼬", 1, 3, 1, c => c.specialAbilities.Add(SpecialTriggeredAbility.TalkingCardChooser)),
            Make("Stinkbug_Talking", "臭虫", 1, 2, 0, c => c.specialAbilities.Add(SpecialTriggeredAbility.TalkingCardChooser)),
            Make("Wolf_Talking", "狼", 3, 2, 2, c => c.specialAbilities.Add(SpecialTriggeredAbility.TalkingCardChooser)),
            Make("Ouroboros", "衔尾蛇", 1, 1, 2, c => c.metaCategories.Add(CardMetaCategory.Rare)),
            Make("PeltHare", "兔皮", 0, 1, 0, c => c.traits.Add(Trait.Pelt)),
        };

        private static CardInfo Make(string name, string shown, int attack, int health, int blood, Action<CardInfo> extra = null)
        {
            var card = new CardInfo { name = name, displayedName = shown, baseAttack = attack, baseHealth = health, cost = blood };
            extra?.Invoke(card);
            return card;
        }

        /// <summary>A copy of the named card; an unknown name throws.</summary>
        public static CardInfo GetCardByName(string name) =>
            (CardInfo)(AllData.FirstOrDefault(c => c.name == name) ?? throw new ArgumentException("no card named " + name)).Clone();
    }
}
