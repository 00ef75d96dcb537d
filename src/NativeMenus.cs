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
/// Blocks a second region pick while a host is still pending.
/// </summary>
internal static class NativeMenus
{
    private static bool opening;

    public static void CustomizeTitle(MenuPageMain page)
    {
        if (!Plugin.Instance.Ready)
        {
            return;
        }
        MenuButton[] array = (from b in ((Component)page).GetComponentsInChildren<MenuButton>(true)
            where ((Component)b).gameObject.activeSelf
            select b).ToArray();
        // Hidden buttons are the tutorial, random play and public game buttons.
        MenuButton[] hidden = array.Where((MenuButton b) => (UnityEngine.Object)(object)b == page.tutorialButton || NativeMenus.HasMainMenuAction(b, "ButtonEventTutorial") || NativeMenus.HasMainMenuAction(b, "ButtonEventPlayRandom") || NativeMenus.IsPublicGameButton(b)).ToArray();
        if (hidden.Length == 0)
        {
            return;
        }
        Plugin.Log.LogInfo((object)("Title buttons hidden: " + string.Join(", ", hidden.Select((MenuButton b) => ((UnityEngine.Object)(object)b).name).ToArray())));
        // In each parent holding more than one button, visible buttons move up into the highest
        // slots in order. With slots 100, 50, 0 and -50 and the second button hidden, the others
        // take 100, 50 and 0.
        foreach (IGrouping<Transform, MenuButton> item in (from b in array
            group b by ((Component)b).transform.parent into ds
            where ds.Count() > 1
            select ds).ToArray())
        {
            MenuButton[] array3 = (from ds in item
                orderby ((Component)ds).transform.localPosition.y descending
                select ds).ToArray();
            float[] arrYPositions = (from ds in array3
                select ((Component)ds).transform.localPosition.y).ToArray();
            int num = 0;
            MenuButton[] array4 = array3;
            foreach (MenuButton menuButton in array4.Where((MenuButton b) => !hidden.Contains(b)))
            {
                Vector3 localPosition = ((Component)menuButton).transform.localPosition;
                localPosition.y = arrYPositions[num++];
                ((Component)menuButton).transform.localPosition = localPosition;
                // The stored original position is updated so it matches the new slot.
                Access.Set(menuButton, "originalButtonPosition", (Vector2)localPosition);
            }
        }
        MenuButton[] array5 = hidden;
        foreach (MenuButton menuButton2 in array5)
        {
            Button component = ((Component)menuButton2).GetComponent<Button>();
            if (component != null)
            {
                component.interactable = false;
            }
            Access.Set(menuButton2, "disabled", true);
            ((Component)menuButton2).gameObject.SetActive(false);
        }
        Access.Set(page, "tutorialButtonBlinkActive", false);
        MenuPage component2 = ((Component)page).GetComponent<MenuPage>();
        // Selectable elements under hidden buttons are dropped so menu navigation skips them.
        Access.Read<System.Collections.Generic.List<MenuSelectableElement>>(component2, "selectableElements").RemoveAll((MenuSelectableElement e) => (UnityEngine.Object)(object)e != null && hidden.Any((MenuButton b) => ((Component)e).transform.IsChildOf(((Component)b).transform)));
        MenuButton[] array6 = array.Where((MenuButton b) => !hidden.Contains(b)).ToArray();
        if (array6.Length != 0)
        {
            // Recomputed from the remaining buttons after they have been moved.
            Access.Set(component2, "bottomElementYPos", array6.Min((MenuButton b) => ((Component)b).transform.localPosition.y));
        }
    }

    /// <summary>
    /// Applies only to the HostGame region page. It stores the region and closes all pages, and
    /// hosting then waits in a coroutine.
    /// </summary>
    public static bool PickRegion(MenuPageRegions page, string region)
    {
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
        ((MonoBehaviour)Plugin.Instance).StartCoroutine(HostAfterRegionCloses(page));
        return false;
    }

    /// <summary>
    /// Waits up to 10 s for the page to be destroyed. opening is cleared before any early exit so a
    /// later pick works. On timeout the main page is reopened instead of hosting.
    /// </summary>
    private static IEnumerator HostAfterRegionCloses(MenuPageRegions page)
    {
        double deadline = Transport.Now + 10.0;
        while ((bool)page && Transport.Now < deadline)
        {
            yield return null;
        }
        opening = false;
        if (Plugin.Instance == null || !Plugin.Instance.Ready)
        {
            yield break;
        }
        if ((bool)page)
        {
            Plugin.Log.LogError((object)"The region page did not close before private lobby creation.");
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
        Button button = ((Component)menuButton).GetComponent<Button>();
        if ((UnityEngine.Object)button == (UnityEngine.Object)null)
        {
            return false;
        }
        // Only persistent listeners that target MenuPageMain are checked. Listeners added at
        // runtime are not seen.
        return Enumerable.Range(0, ((UnityEvent)button.onClick).GetPersistentEventCount()).Any((int i) => {
            return (object)((UnityEvent)button.onClick).GetPersistentTarget(i) is MenuPageMain && ((UnityEvent)button.onClick).GetPersistentMethodName(i) == method;
        });
    }

    internal static string Normalize(string text)
    {
        // Keeps only letters and digits, then uppercases them. "Public Game" becomes "PUBLICGAME",
        // and null becomes empty.
        return new string(Enumerable.ToArray<char>(Enumerable.Where<char>((IEnumerable<char>)(text ?? ""), (Func<char, bool>)char.IsLetterOrDigit))).ToUpperInvariant();
    }

    /// <summary>
    /// Matches on the button text, the object name, or the text of a child TextMeshPro label.
    /// </summary>
    internal static bool IsPublicGameButton(MenuButton b)
    {
        if (!(Normalize(b.buttonTextString) == "PUBLICGAME") && !(Normalize(((UnityEngine.Object)b).name) == "MENUBUTTONPUBLICGAME"))
        {
            TextMeshProUGUI componentInChildren = ((Component)b).GetComponentInChildren<TextMeshProUGUI>(true);
            return Normalize(((object)componentInChildren != null) ? componentInChildren.text : null ?? "") == "PUBLICGAME";
        }
        return true;
    }
}
