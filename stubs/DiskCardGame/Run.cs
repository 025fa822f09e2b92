// Stand-in for the game's run state (DiskCardGame): the run with its deck, teeth and items, saving
// (a printed line), map node data and consumable items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiskCardGame
{
    public class DeckInfo
    {
        private readonly List<CardInfo> cards = new List<CardInfo>();
        public List<CardInfo> Cards => cards;

        /// <summary>Adds a copy of the card, and returns the copy that is now in the deck.</summary>
        public CardInfo AddCard(CardInfo card)
        {
            var added = (CardInfo)card.Clone();
            cards.Add(added);
            return added;
        }

        public void RemoveCard(CardInfo card) => cards.Remove(card);
        public void ModifyCard(CardInfo card, CardModificationInfo mod) => card.Mods.Add(mod);
    }

    public class RunState
    {
        public static RunState Run { get; private set; }
        public static List<CardInfo> DeckList => Run.playerDeck.Cards;

        public DeckInfo playerDeck = new DeckInfo();
        public List<string> consumables = new List<string>();
        public int currency;
        public int MaxConsumables => 3;

        /// <summary>Starts a new run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() => Run = new RunState();
    }

    public static class SaveManager
    {
        public static void SaveToFile(bool saveActiveScene = true) => Console.WriteLine("[Save] run saved");
    }

    public class NodeData
    {
        public abstract class SelectionCondition
        {
            public abstract bool Satisfied(int gridY, List<NodeData> previousNodes);
        }
    }

    public class ConsumableItemData : UnityEngine.Object
    {
        public string description;
        public Texture2D icon;
        public Type itemType;
        public bool notRandomlyGiven;
        public bool act1;
    }

    public abstract class ConsumableItem : MonoBehaviour
    {
        public bool ExitAnimationPlayed { get; private set; }
        public abstract IEnumerator ActivateSequence();
        protected void PlayExitAnimation() => ExitAnimationPlayed = true;
    }
}
