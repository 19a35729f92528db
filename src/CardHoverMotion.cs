/*
 * Lifts and slightly enlarges a UI card while the pointer is over it, and draws it above its
 * siblings. OnEnable records the resting pose, the pointer handlers toggle hovering and the
 * sibling order, Update eases toward the hovered pose, and OnDisable restores everything.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TabsTeamfightTactics.Next {
    public sealed class CardHoverMotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
        private RectTransform card;
        private Vector2 restingPosition;
        private Vector3 restingScale;
        private int restingSibling;
        private bool hovering;
        private bool captured;
        private float progress;

        private void OnEnable() {
            card = GetComponent<RectTransform>();
            if (card == null) return;
            restingPosition = card.anchoredPosition; restingScale = card.localScale;
            // Update and the pointer handlers do nothing until this is set, which happens only
            // when a RectTransform exists.
            captured = true;
        }

        public void OnPointerEnter(PointerEventData data) {
            if (!captured || hovering) return;
            restingSibling = card.GetSiblingIndex();
            hovering = true; card.SetAsLastSibling();
        }

        public void OnPointerExit(PointerEventData data) {
            if (!hovering) return;
            hovering = false; RestoreSibling();
        }

        private void Update() {
            if (!captured) return;
            // Unscaled time keeps the motion running during a pause; at rate 9, a full transition
            // takes about 0.11 seconds.
            progress = Mathf.MoveTowards(progress, hovering ? 1f : 0f, Time.unscaledDeltaTime * 9f);
            card.localScale = restingScale * (1f + 0.04f * progress);
            card.anchoredPosition = restingPosition + new Vector2(0f, 4f * progress);
        }

        private void RestoreSibling() {
            if (card != null && card.parent != null)
                card.SetSiblingIndex(Mathf.Clamp(restingSibling, 0, card.parent.childCount - 1));
        }

        private void OnDisable() {
            if (!captured) return;
            if (hovering) RestoreSibling();
            hovering = false; progress = 0f; card.anchoredPosition = restingPosition;
            card.localScale = restingScale; captured = false;
        }
    }
}
