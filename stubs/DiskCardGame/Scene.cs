// Stand-in for the game's table scene (DiskCardGame): the view, the text displayer (which prints
// each line it shows), the rule book, the cursor and the selectable cards of a choice node. Views,
// the rule book and the cursor only record their state.
using System;
using System.Collections;
using UnityEngine;

namespace DiskCardGame
{
    public enum View { Board = 1 }
    public enum ViewLockState { Locked, Unlocked }
    public enum Emotion { Neutral }

    public class DialogueEvent
    {
        public enum Speaker { Single }
    }

    public class ViewController
    {
        public ViewLockState LockState { get; set; }
    }

    public class ViewManager : Singleton<ViewManager>
    {
        public View CurrentView { get; private set; }
        public ViewController Controller { get; } = new ViewController();

        public void SwitchToView(View view, bool immediate = false, bool lockAfter = false)
        {
            CurrentView = view;
            if (lockAfter) Controller.LockState = ViewLockState.Locked;
        }
    }

    public class TableRuleBook : Singleton<TableRuleBook>
    {
        public bool OnBoard { get; private set; }
        public void SetOnBoard(bool onBoard) => OnBoard = onBoard;
    }

    public class InteractionCursor : Singleton<InteractionCursor>
    {
        public MonoBehaviour CurrentInteractable { get; set; }
    }

    public class TextDisplayer : Singleton<TextDisplayer>
    {
        public enum LetterAnimation { None }

        /// <summary>Prints the line; the stand-in does not wait for input.</summary>
        public IEnumerator ShowUntilInput(string message, float effectOffset = 0f, float effectIntensity = 0f,
            Emotion emotion = Emotion.Neutral, LetterAnimation letterAnimation = LetterAnimation.None,
            DialogueEvent.Speaker speaker = DialogueEvent.Speaker.Single, string[] formatStrings = null)
        {
            Show(message);
            yield break;
        }

        /// <summary>
        /// This stub ignores length and delay: it prints the line at once, never clears it, and the
        /// routine ends without waiting, whereas the game's version keeps the text on screen for
        /// length seconds and then clears it.
        /// </summary>
        public IEnumerator ShowThenClear(string message, float length, float delay = 0f,
            Emotion emotion = Emotion.Neutral, LetterAnimation letterAnimation = LetterAnimation.None,
            DialogueEvent.Speaker speaker = DialogueEvent.Speaker.Single, string[] formatStrings = null)
        {
            Show(message);
            yield break;
        }

        private static void Show(string message) => Console.WriteLine("[Text] " + message.Replace("\n", "\n       "));
    }

    public class SelectableCard : MonoBehaviour
    {
        private Action<SelectableCard> clicked;
        internal Action<SelectableCard> flipped;
        internal Action<SelectableCard> inspected;
        private bool interactionEnabled = true;

        public CardInfo Info { get; private set; }

        public void Initialize(CardInfo info, Action<SelectableCard> clicked, Action<SelectableCard> flipped,
            Action<SelectableCard> inspected)
        {
            Info = info;
            this.clicked = clicked;
            this.flipped = flipped;
            this.inspected = inspected;
        }

        public void SetLocalPosition(Vector3 position, float speed, bool immediate) => transform.localPosition = position;
        public void SetEnabled(bool enabled) => this.enabled = enabled;
        public void SetInteractionEnabled(bool enabled) => interactionEnabled = enabled;

        /// <summary>The host's click: it lands only on an enabled card whose collider is on.</summary>
        public void Click()
        {
            Collider collider = GetComponent<Collider>();
            if (enabled && interactionEnabled && (collider == null || collider.enabled)) clicked?.Invoke(this);
        }
    }
}
