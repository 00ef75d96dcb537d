/*
 * Draws a full-screen overlay in the native lobby where players are moved between Spectators,
 * Random and numbered team cards. Render runs every frame: it builds the UI objects once, then
 * hides everything and shows and repositions only what is needed, scaled from a 1280x720 layout. A
 * move starts either by dragging a member chip onto a card or by clicking a chip and then a card.
 * Both paths end in Assign, which checks team size, the competitor cap and LobbyRoles.CanAssign
 * before calling race.AssignRole. The shared MemberDrag gesture carries the selected id across
 * frames and is cleared when the panel closes, the window loses focus or a move resolves.
 * TeamCheckpoint is a separate data holder whose collection fields start empty rather than null.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using ZALDEDEX.ScoreRace.Core;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ZALDEDEX.ScoreRace
{
    internal sealed class TeamLobbyUI
    {
        /// <summary>
        /// One card per slot number: -1 for spectators, 0 for random, then 1 through
        /// Teams.MaximumTeams.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Pooled chips reused every frame; rosterMembers holds one per visible roster row and
        /// teamMembers is the pool that team cards draw from in order.
        /// </summary>
        private readonly List<Member> rosterMembers = new List<Member>();
        private readonly List<Member> teamMembers = new List<Member>();
        private readonly MemberDrag gesture = new MemberDrag();
        /// <summary>
        /// Footer text, replaced after each selection, failed drop and Assign outcome.
        /// </summary>
        private string hint = "Drag a member row, or click a member and then a destination. One player per team is individual competition.";
        private RectTransform root;
        private Image backdrop;
        private SimpleButton toggle, close, title, roster, previous, next, footer, dragLabel;
        /// <summary>
        /// Row offset into the roster page; it is clamped every frame because the row count can
        /// shrink.
        /// </summary>
        private int scroll;
        private const int VisibleMembers = 13;
        public static bool Open { get; private set; }

        /// <summary>
        /// Truncates to the given length including the ellipsis, so a 20-character name with length
        /// 12 becomes its first 11 characters plus "…".
        /// </summary>
        private static string Name(PeerRow row, int length) => row.Name.Length <= length ? row.Name : row.Name.Substring(0, length - 1) + "…";
        /// <summary>
        /// Spectators map to -1 so they match the Spectators card, and team 0 matches the Random
        /// card.
        /// </summary>
        private static int SlotOf(PeerRow row) => row.Spectator ? -1 : row.Team;

        public void Render(Race race)
        {
            var visible = race.State == Phase.Lobby && GameBridge.InNativeLobby && race.Net.LobbyId.Length > 0;
            if (!visible)
            {
                Open = false;
                gesture.Clear();
                if (root != null) root.gameObject.SetActive(false);
                return;
            }
            if (root == null)
            {
                // Buttons copy their text style from a lobby label, so nothing is built until that
                // page exists; the next frame tries again.
                var source = MenuPageLobby.instance?.GetComponentInChildren<TextMeshProUGUI>(true); if (source == null) return;
                root = new GameObject("ScoreRace Assignment", typeof(RectTransform), typeof(Canvas), typeof(Image)).GetComponent<RectTransform>();
                UnityEngine.Object.DontDestroyOnLoad(root.gameObject);
                // The high sorting order keeps the overlay above the game's own canvases.
                var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 30000;
                backdrop = root.GetComponent<Image>(); backdrop.color = new Color(.015f, .015f, .020f, .985f); backdrop.raycastTarget = false;
                toggle = new SimpleButton(root, source, "PLAYERS [TAB]");
                close = new SimpleButton(root, source, "CLOSE");
                title = new SimpleButton(root, source, "");
                roster = new SimpleButton(root, source, "");
                previous = new SimpleButton(root, source, "< UP");
                next = new SimpleButton(root, source, "DOWN >");
                footer = new SimpleButton(root, source, "");
                foreach (var number in new[] { -1, 0 }.Concat(Enumerable.Range(1, Teams.MaximumTeams)))
                    slots.Add(new Slot { Number = number, Card = new SimpleButton(root, source, "") });
                for (var i = 0; i < VisibleMembers; i++) rosterMembers.Add(new Member { Chip = new SimpleButton(root, source, "") });
                for (var i = 0; i < Rules.MaximumCompetitors; i++) teamMembers.Add(new Member { Chip = new SimpleButton(root, source, "") });
                dragLabel = new SimpleButton(root, source, "");
            }
            root.gameObject.SetActive(true);
            // Fits the 1280x720 layout inside the screen; 1920x1080 gives 1.5, while 1280x1024
            // gives min(1.42, 1.0) = 1.0. It never drops below .1.
            var scale = Mathf.Max(.1f, Mathf.Min(Screen.height / 720f, Screen.width / 1280f));
            toggle.Label.text = "PLAYERS [TAB]"; toggle.Place(445, 290, 300, 54, 28, scale); toggle.Rect.gameObject.SetActive(!Open);
            // Tab toggles the panel in both directions, but the toggle button only opens it
            // because it is hidden while the panel is open.
            if (Application.isFocused && (Input.GetKeyDown(KeyCode.Tab) || (!Open && toggle.Draw())))
            { Open = !Open; gesture.Clear(); }
            if (Open && Input.GetKeyDown(KeyCode.Escape)) { Open = false; gesture.Clear(); }
            if (!Application.isFocused) gesture.Clear();
            backdrop.enabled = Open; toggle.Rect.gameObject.SetActive(!Open);
            foreach (var slot in slots) slot.Card.Rect.gameObject.SetActive(Open);
            // All chips are hidden here, and only the ones filled in this frame are turned back on
            // below.
            foreach (var member in rosterMembers.Concat(teamMembers)) member.Chip.Rect.gameObject.SetActive(false);
            foreach (var item in new[] { close, title, roster, previous, next, footer }) item.Rect.gameObject.SetActive(Open);
            dragLabel.Rect.gameObject.SetActive(false);
            if (!Open) return;
            // Called each frame while open, so the cursor stays unlocked for as long as the panel
            // is shown.
            CursorManager.instance?.Unlock(.2f); MenuPointerOverlay.Request();
            var competitors = race.Rows.Count(r => !r.Spectator);
            title.Place(0, 326, 1240, 44, 24, scale); title.Label.text = "ASSIGN PLAYERS  " + race.Rows.Length + " / 150    COMPETITORS " + competitors + " / 144    SPECTATORS " + (race.Rows.Length - competitors); title.Draw(false, true, false);
            roster.Place(-493, -3, 250, 594, 18, scale); roster.Label.alignment = TextAlignmentOptions.Top; roster.Label.text = "MEMBERS"; roster.Draw(false, true, false); roster.Background.color = new Color(.040f, .040f, .050f);
            var others = race.Rows.Count(r => r.Id != race.Net.Self);
            // The local player's row takes one place on the page, so with 20 rows including
            // yourself, others is 19, pageSize is 12 and maximumScroll is 7.
            var pageSize = VisibleMembers - (race.Rows.Any(r => r.Id == race.Net.Self) ? 1 : 0);
            var maximumScroll = Math.Max(0, others - pageSize);
            scroll = Math.Max(0, Math.Min(scroll, maximumScroll));
            // The wheel moves one row at a time; scrolling up gives a positive delta, which lowers
            // the offset.
            if (roster.Over() && Input.mouseScrollDelta.y != 0) scroll = Math.Max(0, Math.Min(maximumScroll, scroll - Math.Sign(Input.mouseScrollDelta.y)));
            previous.Place(-556, -282, 118, 34, 20, scale); next.Place(-430, -282, 118, 34, 20, scale);
            if (previous.Draw(enabled: scroll > 0)) scroll = Math.Max(0, scroll - pageSize);
            if (next.Draw(enabled: scroll < maximumScroll)) scroll = Math.Min(maximumScroll, scroll + pageSize);
            Member dragTarget = null;
            // The loop indexes rosterMembers by position, so this page must not return more than
            // VisibleMembers ids.
            var pageIds = MemberList.Page(race.Rows.Select(r => r.Id).ToArray(), race.Net.Self, scroll, VisibleMembers);
            for (var i = 0; i < pageIds.Length; i++)
            {
                var row = race.Rows.First(r => r.Id == pageIds[i]);
                var member = rosterMembers[i]; member.Id = row.Id; member.Chip.Rect.gameObject.SetActive(true); member.Chip.Place(-493, 244 - i * 40, 244, 38, 18, scale);
                // For example "YOU: " plus up to 12 characters of the name, then a tag of [S], [R]
                // or [T3].
                member.Chip.Label.text = (row.Id == race.Net.Self ? "YOU: " : "") + Name(row, row.Id == race.Net.Self ? 12 : 17) + "  " + (row.Spectator ? "[S]" : row.Team == 0 ? "[R]" : "[T" + row.Team + "]");
                member.Chip.Label.alignment = TextAlignmentOptions.MidlineLeft;
                // Only the host or the player themselves may drag a row; other chips are drawn
                // disabled and never become dragTarget.
                var draggable = race.Host || row.Id == race.Net.Self;
                member.Chip.Draw(selected: row.Id == gesture.Selected, enabled: draggable);
                if (draggable && member.Chip.Over()) dragTarget = member;
            }
            // Running index into the teamMembers pool, shared by every team card.
            int used = 0;
            foreach (var slot in slots)
            {
                var extra = slot.Number <= 0; float x, y, width, height;
                if (extra) { x = slot.Number < 0 ? -116 : 374; y = -281; width = 478; height = 64; }
                else { var index = slot.Number - 1; x = -280 + (index % 6) * 164; y = 222 - (index / 6) * 134; width = 154; height = 128; }
                slot.Card.Place(x, y, width, height, extra ? 22 : 18, scale);
                var members = race.Rows.Where(r => SlotOf(r) == slot.Number).ToArray();
                slot.Card.Label.alignment = extra ? TextAlignmentOptions.Center : TextAlignmentOptions.Top;
                slot.Card.Label.text = slot.Number < 0 ? "SPECTATORS  " + members.Length : slot.Number == 0 ? "RANDOM  " + members.Length : "TEAM " + slot.Number + "  " + members.Length + "/6";
                var over = slot.Card.Over();
                slot.Card.Draw(false, true, false, over); if (!over) slot.Card.Background.color = new Color(.040f, .040f, .050f);
                // A card lists at most six names, while its label counts every member.
                if (!extra)
                    for (var i = 0; i < members.Length && i < 6; i++)
                    {
                        var row = members[i];
                        var member = teamMembers[used++]; member.Id = row.Id; member.Chip.Rect.gameObject.SetActive(true);
                        member.Chip.Place(x, y + height / 2 - 31 - i * 17, width - 8, 17, 14, scale);
                        member.Chip.Label.text = Name(row, 16);
                        var draggable = race.Host || row.Id == race.Net.Self;
                        member.Chip.Draw(selected: row.Id == gesture.Selected, enabled: draggable);
                        if (draggable && member.Chip.Over()) dragTarget = member;
                    }
            }
            // Drops the selection if that player has left the room.
            if (!string.IsNullOrEmpty(gesture.Selected) && !race.Rows.Any(r => r.Id == gesture.Selected)) gesture.Clear();
            // Computed after the cards are placed this frame, so hover tests use current
            // positions.
            var target = slots.FirstOrDefault(s => s.Card.Over());
            if (Application.isFocused && Input.GetMouseButtonDown(0))
            {
                var selectedRow = race.Rows.FirstOrDefault(r => r.Id == gesture.Selected);
                // Click-to-move: with a selection, clicking a different card assigns it. Clicking
                // the card the player is already in falls through to picking a hovered chip
                // instead.
                if (selectedRow != null && target != null && SlotOf(selectedRow) != target.Number) Assign(race, target.Number, competitors);
                else if (dragTarget != null)
                {
                    // The gesture keeps the id and press position; later Move calls update it each
                    // frame.
                    gesture.Press(dragTarget.Id, Input.mousePosition.x, Input.mousePosition.y);
                    hint = "Selected " + (race.Rows.FirstOrDefault(r => r.Id == gesture.Selected)?.Name ?? "member") + ". Drag to a slot, or click the destination.";
                }
            }
            gesture.Move(Input.mousePosition.x, Input.mousePosition.y);
            if (gesture.Dragging)
            {
                dragLabel.Rect.gameObject.SetActive(true); dragLabel.Place(0, 0, 230, 40, 21, scale);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(root, Input.mousePosition, null, out var local);
                // Puts the label to the right of and below the cursor, clamped horizontally so it
                // stays on screen. The null camera suits a screen-space overlay canvas.
                dragLabel.Rect.anchoredPosition = new Vector2(Mathf.Clamp(local.x + 130 * scale, -Screen.width / 2f + 120 * scale, Screen.width / 2f - 120 * scale), local.y - 30 * scale);
                dragLabel.Rect.SetAsLastSibling(); dragLabel.Label.text = race.Rows.FirstOrDefault(r => r.Id == gesture.Selected)?.Name ?? ""; dragLabel.Draw(true, true, false);
            }
            // A drop onto a card assigns; releasing anywhere else clears the selection and shows
            // guidance.
            if (Input.GetMouseButtonUp(0) && gesture.Release())
            {
                if (target != null) Assign(race, target.Number, competitors);
                else { gesture.Clear(); hint = "Drop onto Spectators, a team or Random. You can also click a member and then a slot."; }
                dragLabel.Rect.gameObject.SetActive(false);
            }
            close.Place(517, -341, 200, 36, 26, scale);
            if (close.Draw()) { Open = false; gesture.Clear(); }
            footer.Place(-119, -341, 990, 36, 16, scale);
            // The "all spectating" prompt takes precedence only while nothing is selected.
            footer.Label.text = competitors == 0 && string.IsNullOrEmpty(gesture.Selected) ? "All players are spectating. Move a player to a team or Random to start." : hint;
            footer.Draw(false, true, false);
        }
        /// <summary>
        /// Checks run in order and the first failure sets the hint; in every case, including
        /// success, the selection is cleared at the end.
        /// </summary>
        private void Assign(Race race, int destination, int competitors)
        {
            var selected = race.Rows.FirstOrDefault(r => r.Id == gesture.Selected);
            if (selected == null) { gesture.Clear(); return; }
            // The selected player is excluded from the count, so the move is refused only when six
            // other competitors already hold that team.
            if (destination > 0 && race.Rows.Count(r => !r.Spectator && r.Team == destination && r.Id != selected.Id) >= 6)
                hint = "That team already has six members.";
            else if (destination >= 0 && selected.Spectator && competitors >= Rules.MaximumCompetitors)
                hint = "All 144 competitor slots are occupied.";
            else if (!LobbyRoles.CanAssign(race.Net.Self, race.Net.Host, race.Rows.Select(r => r.Id).ToArray(),
                race.Rows.Where(r => r.Spectator).Select(r => r.Id).ToArray(), race.Rows.ToDictionary(r => r.Id, r => r.Team), selected.Id, destination))
                hint = "You can move yourself; the host can move anyone.";
            else
            {
                race.AssignRole(selected.Id, destination);
                MenuManager.instance?.MenuEffectClick(MenuManager.MenuClickEffectType.Action, null);
                // Warns when the last remaining competitor moves to spectators.
                hint = destination < 0 && !selected.Spectator && competitors <= 1 ? "Spectating selected. Add a competitor before starting." : "Assignment requested.";
            }
            gesture.Clear();
        }
        public void Dispose()
        {
            // Clearing the pools as well as root means the next Render rebuilds every object from
            // scratch.
            Open = false; gesture.Clear(); if (root != null) UnityEngine.Object.Destroy(root.gameObject); root = null; slots.Clear(); rosterMembers.Clear(); teamMembers.Clear();
        }

        /// <summary>
        /// Number uses the same encoding as SlotOf: -1 is spectators, 0 is random, and higher
        /// values are team numbers.
        /// </summary>
        private sealed class Slot
        {
            public int Number;
            public SimpleButton Card;
        }

        private sealed class Member
        {
            public SimpleButton Chip;
            /// <summary>
            /// Set each frame to the row the chip currently shows, so hover and selection map back
            /// to a player.
            /// </summary>
            public string Id = "";
        }
    }

    /// <summary>
    /// Fields are public for serialization-style use, and each collection starts as an empty
    /// instance so a new checkpoint has no null members.
    /// </summary>
    internal sealed class TeamCheckpoint
    {
        public int Revision;
        public int Host;
        public double Seconds;
        public long Damage;
        public string Round = "";
        public string Finish = "";
        public Dictionary<string, long> MemberDamage = new Dictionary<string, long>();
        public DeliverySnapshot Delivery = new DeliverySnapshot();
        public CosmeticDelivery[] Boxes = Array.Empty<CosmeticDelivery>();
        public HuntSnapshot Hunts = new HuntSnapshot();
    }
}
