/*
 * Draws a copy of the menu cursor's pointer image at the mouse position on its own screen-space
 * overlay canvas, and hides the original pointer while the copy is shown. Request marks the
 * current frame. Render draws only if Request was called in the same frame, the application is
 * focused and the pointer has a texture. Otherwise Render hides the overlay and reactivates the
 * original pointer. nativePointer and restoreNative remember which pointer was hidden and whether
 * it had been active, so RestoreNative turns it back on only in that case. Dispose restores the
 * pointer, destroys the overlay and clears the cached objects.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALDEDEX.ScoreRace;

internal static class MenuPointerOverlay
{
    /// <summary>
    /// Starts at -1 so it cannot match Time.frameCount before the first Request.
    /// </summary>
    private static int requestedFrame = -1;

    private static RectTransform root;

    private static RectTransform arrow;

    private static RawImage image;

    /// <summary>
    /// Reused buffer for GetWorldCorners, filled bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[4];

    private static GameObject nativePointer;

    private static bool restoreNative;

    public static void Request()
    {
        if (Application.isFocused)
        {
            requestedFrame = Time.frameCount;
        }
    }

    public static void Render()
    {
        GameObject pointer = ((MenuCursor.instance != null && MenuCursor.instance.transform.childCount > 0) ? MenuCursor.instance.transform.GetChild(0).gameObject : null);
        RawImage pointerImage = ((pointer != null) ? pointer.GetComponentInChildren<RawImage>(includeInactive: true) : null);
        if (requestedFrame != Time.frameCount || !Application.isFocused || pointerImage == null || pointerImage.texture == null)
        {
            if (root != null)
            {
                root.gameObject.SetActive(value: false);
            }
            RestoreNative();
            return;
        }
        // When MenuCursor's first child changes, the previously hidden pointer is restored before
        // the new one is tracked; restoreNative records whether the new one starts out active.
        if (nativePointer != pointer)
        {
            RestoreNative();
            nativePointer = pointer;
            restoreNative = pointer.activeSelf;
        }
        if (root == null)
        {
            // The overlay is built once and survives scene loads; overlay canvases with a lower
            // sortingOrder draw beneath it, and the arrow is anchored at the center.
            GameObject rootObject = new GameObject("ScoreRace Foreground Cursor", typeof(RectTransform), typeof(Canvas));
            Object.DontDestroyOnLoad(rootObject);
            root = rootObject.GetComponent<RectTransform>();
            Canvas overlayCanvas = rootObject.GetComponent<Canvas>();
            overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            overlayCanvas.sortingOrder = 32760;
            GameObject arrowObject = new GameObject("Native pointer", typeof(RectTransform), typeof(RawImage));
            arrowObject.transform.SetParent(root, worldPositionStays: false);
            arrow = arrowObject.GetComponent<RectTransform>();
            arrow.anchorMax = (arrow.anchorMin = new Vector2(0.5f, 0.5f));
            image = arrowObject.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.maskable = false;
        }
        root.gameObject.SetActive(value: true);
        image.texture = pointerImage.texture;
        image.material = pointerImage.material;
        image.color = pointerImage.color;
        image.uvRect = pointerImage.uvRect;
        pointerImage.rectTransform.GetWorldCorners(corners);
        Canvas canvas = pointerImage.canvas;
        // Overlay canvases map world positions straight to screen, so camera stays null; otherwise
        // the canvas camera is used, falling back to the CameraOverlay camera.
        Camera camera = ((canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? (canvas?.worldCamera ?? CameraOverlay.instance?.GetComponent<Camera>()) : null);
        Vector2 ScreenPoint(Vector3 world)
        {
            if (camera == null)
            {
                return RectTransformUtility.WorldToScreenPoint(null, world);
            }
            Vector3 viewport = camera.WorldToViewportPoint(world);
            return new Vector2(viewport.x * (float)Screen.width, viewport.y * (float)Screen.height);
        }
        // Size comes from the screen lengths of the bottom edge (corner 0 to 3) and the left edge
        // (0 to 1), and rotation from the bottom edge's angle; for example, a bottom edge of (0,
        // 32) gives 90 degrees.
        Vector2 bottomEdge = ScreenPoint(corners[3]) - ScreenPoint(corners[0]);
        Vector2 leftEdge = ScreenPoint(corners[1]) - ScreenPoint(corners[0]);
        arrow.sizeDelta = new Vector2(bottomEdge.magnitude, leftEdge.magnitude);
        arrow.pivot = pointerImage.rectTransform.pivot;
        arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(bottomEdge.y, bottomEdge.x) * Mathf.Rad2Deg);
        // offset keeps the image's screen displacement from the MenuCursor transform, so the copy
        // sits at the mouse plus that displacement.
        Vector2 offset = ScreenPoint(pointerImage.rectTransform.position) - ScreenPoint(MenuCursor.instance.transform.position);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, (Vector2)Input.mousePosition + offset, null, out var localPoint);
        arrow.anchoredPosition = localPoint;
        // Once the pointer has been seen active, restoreNative stays true, because the next line
        // deactivates it and later frames would otherwise read it as inactive.
        restoreNative |= pointer.activeSelf;
        pointer.SetActive(value: false);
    }

    private static void RestoreNative()
    {
        if (nativePointer != null && restoreNative)
        {
            nativePointer.SetActive(value: true);
        }
        nativePointer = null;
        restoreNative = false;
    }

    public static void Dispose()
    {
        RestoreNative();
        if (root != null)
        {
            Object.Destroy(root.gameObject);
        }
        arrow = null;
        root = null;
        image = null;
        requestedFrame = -1;
    }
}
