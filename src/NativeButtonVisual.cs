/*
 * Styles a caller-owned button background and label on each call from its selected, enabled, hover
 * and pressed flags, and plays menu hover and click sounds. The instance remembers the previous
 * hover state, so the hover sound plays only on the call where hover begins. It also keeps a flash
 * deadline, so a press colors the button for 0.2 seconds of unscaled time. A four-edge outline is
 * created under the background the first time it is needed, then shown or hidden, colored and
 * sized on every later call.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALDEDEX.ScoreRace;

internal sealed class NativeButtonVisual
{
    private static readonly Color Hover = new Color(0.08f, 0.2f, 0.4f, 0.9f);

    private static readonly Color Click = new Color(1f, 0.55f, 0f);

    private Image[] frame;

    private bool wasHover;

    private float flashUntil;

    public void Draw(Image background, TextMeshProUGUI label, bool selected, bool enabled, bool hover, bool pressed, float scale = 1f, bool sounds = true)
    {
        if (hover && !wasHover && sounds)
        {
            MenuManager.instance?.MenuEffectHover(-1f, -1f);
        }
        if (pressed)
        {
            flashUntil = Time.unscaledTime + 0.2f;
            if (sounds)
            {
                MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Action, null, -1f, -1f, overrideCooldown: true);
            }
        }
        wasHover = hover;
        bool flashing = pressed || Time.unscaledTime < flashUntil;
        // During a flash the background fades from Click to Hover: 0.1 s after a press the ratio
        // is 1 - 0.5 = 0.5, so the color is halfway between the two.
        background.color = (enabled ? (flashing ? Color.Lerp(Click, Hover, 1f - Mathf.Clamp01((flashUntil - Time.unscaledTime) / 0.2f)) : ((hover || selected) ? Hover : Color.clear)) : Color.clear);
        label.color = (enabled ? ((flashing || selected) ? Click : (hover ? Color.white : Color.gray)) : new Color(0.3f, 0.3f, 0.3f));
        // A hovered label is raised by scale units.
        label.rectTransform.anchoredPosition = new Vector2(0f, hover ? scale : 0f);
        bool outlined = enabled && (hover || selected || flashing);
        // A null frame[0] also covers edges destroyed along with their parent, which makes the
        // outline rebuild.
        if (outlined && (frame == null || frame[0] == null))
        {
            frame = new Image[4];
            for (int i = 0; i < frame.Length; i++)
            {
                GameObject edgeObject = new GameObject("Focus outline " + i, typeof(RectTransform), typeof(Image));
                edgeObject.layer = background.gameObject.layer;
                edgeObject.transform.SetParent(background.transform, worldPositionStays: false);
                frame[i] = edgeObject.GetComponent<Image>();
                frame[i].raycastTarget = false;
                RectTransform edge = frame[i].rectTransform;
                // Edges 0 and 1 are bottom and top strips across the full width; edges 2 and 3 are
                // left and right strips over the full height.
                if (i < 2)
                {
                    edge.anchorMin = new Vector2(0f, i);
                    edge.anchorMax = new Vector2(1f, i);
                    edge.pivot = new Vector2(0.5f, i);
                }
                else
                {
                    edge.anchorMin = new Vector2(i - 2, 0f);
                    edge.anchorMax = new Vector2(i - 2, 1f);
                    edge.pivot = new Vector2(i - 2, 0.5f);
                }
                edge.anchoredPosition = Vector2.zero;
            }
        }
        if (frame != null && frame[0] != null)
        {
            // Thickness is 2 × scale, at least 0.75, and capped at 8% of the background height;
            // for example, scale 1 with height 20 gives min(2, 1.6) = 1.6.
            float thickness = Mathf.Min(Mathf.Max(0.75f, 2f * scale), background.rectTransform.rect.height * 0.08f);
            for (int j = 0; j < frame.Length; j++)
            {
                frame[j].gameObject.SetActive(outlined);
                frame[j].color = (hover ? Color.white : Click);
                frame[j].rectTransform.sizeDelta = ((j < 2) ? new Vector2(0f, thickness) : new Vector2(thickness, 0f));
            }
        }
    }
}
