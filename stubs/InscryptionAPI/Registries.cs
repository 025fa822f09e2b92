// Stand-in for InscryptionAPI's pelt, item and node registries (InscryptionAPI.Pelts, .Items,
// .Nodes): each keeps what is registered for the host's trapper, trader, inventory and map.
using System;
using System.Collections;
using System.Collections.Generic;
using DiskCardGame;
using UnityEngine;

namespace InscryptionAPI.Pelts
{
    public static class PeltManager
    {
        public class PeltData
        {
            public CardInfo peltCard;
            public Func<List<CardInfo>> cardChoices;
            public int buyPrice;
            public int choicesOffered;
            public string tierName;
        }

        public static readonly List<PeltData> AllNewPelts = new List<PeltData>();

        /// <summary>Registers a pelt: the trapper sells it for buyPrice teeth, the trader offers choicesOffered cards for it.</summary>
        public static PeltData New(string pluginGuid, CardInfo peltCard, Func<List<CardInfo>> cardChoices, int buyPrice,
            int extraAbilitiesToAdd, int choicesOffered)
        {
            var data = new PeltData
            {
                peltCard = peltCard, cardChoices = cardChoices, buyPrice = buyPrice, choicesOffered = choicesOffered,
                tierName = peltCard.name
            };
            AllNewPelts.Add(data);
            return data;
        }
    }
}

namespace InscryptionAPI.Pelts.Extensions
{
    public static class PeltDataExtensions
    {
        public static PeltManager.PeltData SetTierName(this PeltManager.PeltData data, string tierName)
        {
            data.tierName = tierName;
            return data;
        }
    }
}

namespace InscryptionAPI.Items
{
    public static class ConsumableItemManager
    {
        public enum ModelType { Basic }

        public static readonly List<ConsumableItemData> AllNewItems = new List<ConsumableItemData>();

        public static ConsumableItemData New(string pluginGuid, string name, string description, Texture2D icon, Type itemType,
            ModelType modelType)
        {
            var data = new ConsumableItemData { name = name, description = description, icon = icon, itemType = itemType };
            AllNewItems.Add(data);
            return data;
        }
    }
}

namespace InscryptionAPI.Items.Extensions
{
    public static class ConsumableItemDataExtensions
    {
        public static ConsumableItemData SetNotRandomlyGiven(this ConsumableItemData data, bool notRandomlyGiven)
        {
            data.notRandomlyGiven = notRandomlyGiven;
            return data;
        }

        public static ConsumableItemData SetAct1(this ConsumableItemData data)
        {
            data.act1 = true;
            return data;
        }
    }
}

namespace InscryptionAPI.Nodes
{
    public enum GenerationType { SpecialEvent }

    public class CustomSpecialNodeData : NodeData
    {
        public string name;
    }

    public static class NewNodeManager
    {
        public class Node
        {
            public string name;
            public Type sequencerType;
            public List<NodeData.SelectionCondition> prerequisites;
            public List<NodeData.SelectionCondition> conditions;
        }

        public static readonly List<Node> NewNodes = new List<Node>();

        /// <summary>Registers a map node; the map offers it while every condition in both lists holds.</summary>
        /// <remarks>The last four arguments stand for settings the plug-in leaves null.</remarks>
        public static Node New(string guid, string name, GenerationType generationType, Type sequencerType, List<Texture2D> icons,
            List<NodeData.SelectionCondition> prerequisites, List<NodeData.SelectionCondition> conditions,
            object unused1 = null, object unused2 = null, object unused3 = null, object unused4 = null)
        {
            var node = new Node
            {
                name = name, sequencerType = sequencerType, prerequisites = prerequisites, conditions = conditions
            };
            NewNodes.Add(node);
            return node;
        }
    }

    /// <summary>The base of a choice node: the prefab its cards are made from, and the cards on offer.</summary>
    public abstract class CustomCardChoiceNodeSequencer : MonoBehaviour
    {
        public GameObject selectableCardPrefab;
        public List<SelectableCard> selectableCards = new List<SelectableCard>();

        public abstract IEnumerator DoCustomSequence(CustomSpecialNodeData node);

        protected void SetCollidersEnabled(bool enabled)
        {
            foreach (SelectableCard card in selectableCards)
            {
                Collider collider = card.GetComponent<Collider>();
                if (collider != null) collider.enabled = enabled;
            }
        }

        // The stand-in has no card rotations and no close-up view, so these have nothing to record.
        protected void ResetLocalRotations() { }
        protected void OnCardInspected(SelectableCard card) { }
    }
}

// Named by the plug-in's using lines only. A namespace exists for another assembly only when it
// holds a type, so each holds one empty marker.
namespace InscryptionAPI.Ascension { internal static class NamespaceMarker { } }
namespace InscryptionAPI.Guid { internal static class NamespaceMarker { } }
namespace InscryptionAPI.Encounters { internal static class NamespaceMarker { } }
