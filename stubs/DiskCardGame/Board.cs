// Stand-in for the game's battle (DiskCardGame): the board of 4 + 4 slots, playable cards with
// their ability behaviours and triggers, the draw piles, the side deck, the hand and the turns.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using InscryptionAPI.Card;
using UnityEngine;

namespace DiskCardGame
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }
        protected Singleton() { Instance = this as T; }
    }

    public class EncounterData { }

    public class CardSlot : MonoBehaviour
    {
        public bool IsPlayerSlot;
        public PlayableCard Card;
    }

    public class BoardManager : Singleton<BoardManager>
    {
        private const int SLOTS = 4;
        private readonly List<CardSlot> playerSlots = new List<CardSlot>();
        private readonly List<CardSlot> opponentSlots = new List<CardSlot>();

        public List<CardSlot> PlayerSlotsCopy => new List<CardSlot>(playerSlots);
        public List<CardSlot> OpponentSlotsCopy => new List<CardSlot>(opponentSlots);

        private void Awake()
        {
            for (int i = 0; i < SLOTS; i++)
            {
                playerSlots.Add(MakeSlot(i, true));
                opponentSlots.Add(MakeSlot(i, false));
            }
        }

        private static CardSlot MakeSlot(int index, bool player)
        {
            var slot = new GameObject((player ? "p" : "o") + index).AddComponent<CardSlot>();
            slot.IsPlayerSlot = player;
            slot.transform.position = new Vector3(index * 1.5f, 0f, player ? -1.5f : 1.5f);
            return slot;
        }

        /// <summary>Makes a card with a behaviour per registered ability, places it, then resolves its triggers.</summary>
        public IEnumerator CreateCardInSlot(CardInfo info, CardSlot slot, float transitionLength = 0.1f, bool resolveTriggers = true)
        {
            var obj = new GameObject(info.name);
            obj.transform.position = slot.transform.position;
            obj.AddComponent<Collider>();
            PlayableCard card = obj.AddComponent<PlayableCard>();
            card.Info = info;
            foreach (Ability ability in info.Abilities.Distinct())
                if (AbilityManager.Behaviours.TryGetValue(ability, out System.Type type)) obj.AddComponent(type);
            foreach (SpecialTriggeredAbility special in info.SpecialAbilities.Distinct())
                if (SpecialTriggeredAbilityManager.Behaviours.TryGetValue(special, out System.Type type)) obj.AddComponent(type);
            card.Slot = slot;
            card.OpponentCard = !slot.IsPlayerSlot;
            slot.Card = card;
            yield return new WaitForSeconds(transitionLength);
            if (!resolveTriggers) yield break;
            foreach (AbilityBehaviour behaviour in card.GetComponents<AbilityBehaviour>())
                if (behaviour.RespondsToResolveOnBoard()) yield return behaviour.OnResolveOnBoard();
        }

        internal void ClearBoard()
        {
            foreach (CardSlot slot in playerSlots.Concat(opponentSlots).Where(s => s.Card != null))
            {
                Destroy(slot.Card.gameObject);
                slot.Card = null;
            }
        }
    }

    public class PlayableCard : MonoBehaviour
    {
        private int damage;

        public CardInfo Info { get; internal set; }
        public CardSlot Slot { get; internal set; }
        public bool OpponentCard { get; internal set; }
        public bool Dead { get; private set; }
        public int MaxHealth => Info.Health;
        public int Health => MaxHealth - damage;

        public int Attack
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Info.Attack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasAbility(Ability ability) => Info.HasAbility(ability);

        public void HealDamage(int amount) => damage = Mathf.Max(0, damage - amount);
        /// <summary>
        /// Empty here; in the game it redraws the card's face to show its current stats.
        /// </summary>
        public void RenderCard() { }

        public IEnumerator TakeDamage(int amount, PlayableCard attacker)
        {
            damage += amount;
            if (Health <= 0) yield return Die(false, attacker);
        }

        /// <summary>Its own death triggers run while the slot is still set; then every other card hears of it.</summary>
        public IEnumerator Die(bool wasSacrifice, PlayableCard killer = null)
        {
            if (Dead) yield break;
            Dead = true;
            CardSlot deathSlot = Slot;
            foreach (AbilityBehaviour behaviour in GetComponents<AbilityBehaviour>())
                if (behaviour.RespondsToDie(wasSacrifice, killer)) yield return behaviour.OnDie(wasSacrifice, killer);
            if (deathSlot.Card == this) deathSlot.Card = null;
            Slot = null;
            Destroy(gameObject);
            var others = Singleton<BoardManager>.Instance.PlayerSlotsCopy.Concat(Singleton<BoardManager>.Instance.OpponentSlotsCopy)
                .Where(s => s.Card != null).Select(s => s.Card).ToList();
            foreach (PlayableCard other in others)
                foreach (AbilityBehaviour behaviour in other.GetComponents<AbilityBehaviour>())
                    if (behaviour.RespondsToOtherCardDie(this, deathSlot, !wasSacrifice, killer))
                        yield return behaviour.OnOtherCardDie(this, deathSlot, !wasSacrifice, killer);
        }
    }

    public abstract class AbilityBehaviour : MonoBehaviour
    {
        public abstract Ability Ability { get; }
        public PlayableCard Card => GetComponent<PlayableCard>();

        public virtual bool RespondsToResolveOnBoard() => false;
        public virtual IEnumerator OnResolveOnBoard() { yield break; }
        public virtual bool RespondsToDie(bool wasSacrifice, PlayableCard killer) => false;
        public virtual IEnumerator OnDie(bool wasSacrifice, PlayableCard killer) { yield break; }
        public virtual bool RespondsToOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) => false;
        public virtual IEnumerator OnOtherCardDie(PlayableCard card, CardSlot deathSlot, bool fromCombat, PlayableCard killer) { yield break; }

        protected IEnumerator PreSuccessfulTriggerSequence() { yield break; }
    }

    public class SpecialCardBehaviour : MonoBehaviour { }

    public class CardSpawner : Singleton<CardSpawner>
    {
        public readonly List<CardInfo> Hand = new List<CardInfo>();

        public IEnumerator SpawnCardToHand(CardInfo info, float delay = 0f)
        {
            Hand.Add(info);
            yield return new WaitForSeconds(delay);
        }
    }

    public class CardDrawPiles : Singleton<CardDrawPiles>
    {
        public List<CardInfo> Deck = new List<CardInfo>();
        public List<CardInfo> SideDeck = new List<CardInfo>();

        /// <summary>Draws the given card, or else the top of the draw pile, into the hand.</summary>
        public IEnumerator DrawCardFromDeck(CardInfo specificCard = null)
        {
            CardInfo card = specificCard ?? Deck.FirstOrDefault();
            if (card == null) yield break;
            Deck.Remove(card);
            yield return Singleton<CardSpawner>.Instance.SpawnCardToHand(card);
        }
    }

    public class Part1CardDrawPiles : CardDrawPiles
    {
        private const int SIDE_DECK_SIZE = 10;

        /// <summary>The side deck: ten squirrels.</summary>
        public List<CardInfo> SideDeckData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Enumerable.Range(0, SIDE_DECK_SIZE).Select(_ => CardLoader.GetCardByName("Squirrel")).ToList();
        }
    }

    public class TurnManager : Singleton<TurnManager>
    {
        public int TurnNumber { get; private set; }

        /// <summary>Clears the board, builds the draw pile and the side deck, then plays the first turn.</summary>
        public IEnumerator StartGame(EncounterData encounterData)
        {
            TurnNumber = 0;
            Singleton<BoardManager>.Instance.ClearBoard();
            Singleton<CardSpawner>.Instance.Hand.Clear();
            CardDrawPiles piles = Singleton<CardDrawPiles>.Instance;
            piles.Deck = new List<CardInfo>(RunState.DeckList);
            piles.SideDeck = piles is Part1CardDrawPiles part1 ? part1.SideDeckData : new List<CardInfo>();
            yield return PlayerTurn();
        }

        /// <summary>
        /// Only counts the turn here; in the game the player's turn also draws cards, then waits
        /// for plays and combat.
        /// </summary>
        private IEnumerator PlayerTurn()
        {
            TurnNumber++;
            yield break;
        }
    }
}
