/*
 * Lays out a list of cards as selectable cards on the table, waits until one is clicked, then
 * removes them. ChooseFrom spawns and enables the cards. Select stores the first click in the
 * shared picked field and turns colliders off, and ChooseFrom then clears the spawned cards once
 * picked is set. Subclasses supply TagName, which prefixes every log line, and use the helpers for
 * text, refusal cards and card descriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DiskCardGame;
using InscryptionAPI.Nodes;
using UnityEngine;

namespace BloodHornGodMod.Nodes;

/// <summary>血角之神专用的「择卡」底座。</summary>
internal abstract class BloodHornChoiceSequencer : CustomCardChoiceNodeSequencer
{
    private const int PER_ROW = 3;
    private const float X_SPACING = 1.5f;
    private const float Z_SPACING = 2f;
    private const float LAYOUT_HEIGHT = 5.01f;

    protected CardInfo picked;
    protected abstract string TagName { get; }

    /// <summary>切换视角并把规则书摆上桌面。</summary>
    protected void OpenAltar()
    {
        ViewManager.Instance.SwitchToView((View)3, false, true);
        TableRuleBook.Instance.SetOnBoard(true);
    }

    /// <summary>摆出一排排可选的卡，等玩家点中一张。</summary>
    protected IEnumerator ChooseFrom(List<CardInfo> cards)
    {
        for (int i = 0; i < cards.Count; i++)
        {
            // Rows of PER_ROW are centred across the table; each later row sits Z_SPACING further
            // back.
            int row = i / PER_ROW;
            // inRow is how many cards the current row holds, since the last row may be short. With
            // 7 cards, row 2 holds min(3, 7 - 6) = 1, so that card sits at x = (0 - 0) * 1.5 = 0,
            // while a full row puts cards at -1.5, 0 and 1.5.
            int inRow = Mathf.Min(PER_ROW, cards.Count - row * PER_ROW);
            SelectableCard card = UnityEngine.Object.Instantiate(selectableCardPrefab).GetComponent<SelectableCard>();
            card.transform.position = new Vector3((i % PER_ROW - (inRow - 1) / 2f) * X_SPACING, LAYOUT_HEIGHT, -row * Z_SPACING);
            // Clicks go through Select, so only the first click on any card is recorded.
            card.Initialize(cards[i], c => Select(c.Info), OnCardFlipped, OnCardInspected);
            selectableCards.Add(card);
        }
        // Colliders come on only after every card is placed, and Select turns them off again.
        SetCollidersEnabled(true);
        // picked is left as it is afterwards; the callers clear it themselves.
        while (picked == null) yield return null;
        ClearSpawned();
    }

    protected void Select(CardInfo info)
    {
        // Further clicks are ignored until a caller sets picked back to null.
        if (picked != null) return;
        SetCollidersEnabled(false);
        picked = info;
        Log($"点选：{info.DisplayedNameLocalized}");
    }

    protected void OnCardFlipped(SelectableCard card)
    {
        card.SetLocalPosition(Vector3.zero, 0f, true);
        if (Singleton<InteractionCursor>.Instance.CurrentInteractable == card)
            OnCardInspected(card);
    }

    protected void ClearSpawned()
    {
        ResetLocalRotations();
        foreach (SelectableCard card in selectableCards)
        {
            if (card == null) continue;
            card.SetEnabled(false);
            card.SetInteractionEnabled(false);
            // Destruction is delayed by 0.3 seconds, and the list is cleared so that a later
            // ChooseFrom starts from an empty list.
            UnityEngine.Object.Destroy(card.gameObject, 0.3f);
        }
        selectableCards.Clear();
    }

    protected static IEnumerator ShowText(TextDisplayer text, string message)
    {
        return text.ShowUntilInput(message, -2.5f, 0.5f);
    }

    protected CardInfo RefusalCard(string title, string description)
    {
        // Built by cloning the token card and labelling the clone with the given title and
        // description.
        return ModState.Label(ModState.CloneCard(ModState.TokenCard()), title, description);
    }

    protected static string Describe(CardInfo card)
    {
        return ModState.Describe(card);
    }

    protected void Log(string message)
    {
        Plugin.LogInfo($"[{TagName}] {message}");
    }
}
