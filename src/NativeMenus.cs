/*
 * Adjusts the title page by removing the tutorial, random-play and public-game buttons and closing
 * the gaps they leave. It also turns a region choice on the host page into hosting a game.
 * CustomizeTitle finds those buttons with HasMainMenuAction and IsPublicGameButton, which compares
 * text reduced to upper-case letters and digits. PickRegion stores the region, closes all pages
 * and starts a coroutine that waits up to 10 seconds for the region page to be destroyed before
 * hosting. The static opening flag is cleared when that wait ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZALDEDEX.ScoreRace;

/// <summary>
/// Hides title buttons and hosts after a region pick; a second pick is blocked while a host is pending.
/// </summary>
internal static class NativeMenus
{
    /// <summary>
    /// Set by PickRegion and cleared only when HostAfterRegionCloses finishes waiting, whether or
    /// not hosting follows.
    /// </summary>
    private static bool opening;

    public static void CustomizeTitle(MenuPageMain page)
    {
        if (!Plugin.Instance.Ready)
        {
            return;
        }
        // Collects buttons that are themselves active, including those under inactive parents.
        MenuButton[] buttons = (from b in page.GetComponentsInChildren<MenuButton>(true)
            where b.gameObject.activeSelf
            select b).ToArray();
        MenuButton[] hidden = buttons.Where((MenuButton b) => b == page.tutorialButton || NativeMenus.HasMainMenuAction(b, "ButtonEventTutorial") || NativeMenus.HasMainMenuAction(b, "ButtonEventPlayRandom") || NativeMenus.IsPublicGameButton(b)).ToArray();
        if (hidden.Length == 0)
        {
            return;
        }
        Plugin.Log.LogInfo("Title buttons hidden: " + string.Join(", ", hidden.Select((MenuButton b) => b.name).ToArray()));
        // Buttons that share a parent are re-stacked: the visible ones take the original y slots
        // from the top down. For example, with slots 0, -50 and -100 and the middle button hidden,
        // the bottom button moves up to -50.
        foreach (IGrouping<Transform, MenuButton> siblings in (from b in buttons
            group b by b.transform.parent into g
            where g.Count() > 1
            select g).ToArray())
        {
            MenuButton[] ordered = (from b in siblings
                orderby b.transform.localPosition.y descending
                select b).ToArray();
            float[] slotY = (from b in ordered
                select b.transform.localPosition.y).ToArray();
            int slot = 0;
            foreach (MenuButton menuButton in ordered.Where((MenuButton b) => !hidden.Contains(b)))
            {
                Vector3 localPosition = menuButton.transform.localPosition;
                localPosition.y = slotY[slot++];
                menuButton.transform.localPosition = localPosition;
                // originalButtonPosition is updated to the new slot.
                Access.Set(menuButton, "originalButtonPosition", (Vector2)localPosition);
            }
        }
        foreach (MenuButton menuButton in hidden)
        {
            Button button = menuButton.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = false;
            }
            Access.Set(menuButton, "disabled", true);
            menuButton.gameObject.SetActive(false);
        }
        Access.Set(page, "tutorialButtonBlinkActive", false);
        MenuPage menuPage = page.GetComponent<MenuPage>();
        // Selectable elements belonging to hidden buttons are removed from the page's list.
        Access.Read<System.Collections.Generic.List<MenuSelectableElement>>(menuPage, "selectableElements").RemoveAll((MenuSelectableElement e) => e != null && hidden.Any((MenuButton b) => e.transform.IsChildOf(b.transform)));
        MenuButton[] remaining = buttons.Where((MenuButton b) => !hidden.Contains(b)).ToArray();
        if (remaining.Length != 0)
        {
            // The page's bottom position becomes the lowest y among the buttons still shown.
            Access.Set(menuPage, "bottomElementYPos", remaining.Min((MenuButton b) => b.transform.localPosition.y));
        }
    }

    public static bool PickRegion(MenuPageRegions page, string region)
    {
        // Returns true without acting unless the plugin is ready and the page type is HostGame;
        // otherwise it returns false.
        if (!Plugin.Instance.Ready || Access.Read<object>(page, "type").ToString() != "HostGame")
        {
            return true;
        }
        if (opening)
        {
            return false;
        }
        opening = true;
        Access.Set(DataDirector.instance, "networkRegion", region);
        SemiFunc.MainMenuSetMultiplayer();
        MenuManager.instance.PageCloseAll();
        Plugin.Instance.StartCoroutine(HostAfterRegionCloses(page));
        return false;
    }

    private static IEnumerator HostAfterRegionCloses(MenuPageRegions page)
    {
        double deadline = Transport.Now + 10.0;
        // (bool)page turns false once the Unity object is destroyed; the loop yields one frame at
        // a time until then, or until 10 seconds on the Transport clock have passed.
        while ((bool)page && Transport.Now < deadline)
        {
            yield return null;
        }
        opening = false;
        if (Plugin.Instance == null || !Plugin.Instance.Ready)
        {
            yield break;
        }
        // If the page still exists after the deadline, an error is logged and the main page is
        // reopened instead of hosting.
        if ((bool)page)
        {
            Plugin.Log.LogError("The region page did not close before private lobby creation.");
            MenuManager.instance.PageCloseAll();
            MenuManager.instance.PageOpen(MenuPageIndex.Main);
        }
        else
        {
            SemiFunc.MenuActionHostGame();
        }
    }

    internal static bool HasMainMenuAction(MenuButton menuButton, string method)
    {
        Button button = menuButton.GetComponent<Button>();
        if (button == null)
        {
            return false;
        }
        // Only persistent onClick listeners are checked, and a match needs a MenuPageMain target
        // with the given method name.
        return Enumerable.Range(0, button.onClick.GetPersistentEventCount()).Any((int i) => {
            return button.onClick.GetPersistentTarget(i) is MenuPageMain && button.onClick.GetPersistentMethodName(i) == method;
        });
    }

    internal static string Normalize(string text)
    {
        // For example, "Public Game!" becomes "PUBLICGAME"; null becomes an empty string.
        return new string(Enumerable.ToArray<char>(Enumerable.Where<char>(text ?? "", char.IsLetterOrDigit))).ToUpperInvariant();
    }

    internal static bool IsPublicGameButton(MenuButton b)
    {
        // Matches on the button's text string, then its object name, then the text of its first
        // child label.
        if (!(Normalize(b.buttonTextString) == "PUBLICGAME") && !(Normalize(b.name) == "MENUBUTTONPUBLICGAME"))
        {
            TextMeshProUGUI label = b.GetComponentInChildren<TextMeshProUGUI>(true);
            return Normalize(((object)label != null) ? label.text : null ?? "") == "PUBLICGAME";
        }
        return true;
    }
}
