/*
 * Runs the title menu as a small state machine over MenuScreen, drawn each frame through Unity's
 * immediate-mode GUI in OnGUI and moved on by button presses, by Escape in Update, and by
 * callbacks from Online. Local slots come from SaveSystem and online slots from a server list
 * fetched by FetchOnlineSlots. ReadSummaries turns either source into display strings and reruns
 * whenever summariesFresh is cleared; the server list is refetched whenever onlineFresh is
 * cleared. Actions that need approval go through one pending confirmation. Asynchronous requests
 * set busy, which disables the screen's controls and Escape until their callback clears it.
 * Starting or loading a run hands off to GameManager.
 */
using System;
using LastReliquary.Art;
using LastReliquary.Core;
using LastReliquary.Rules;
using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>Main menu shown while the game is in <see cref="GameState.Title"/>.</summary>
    public sealed class TitleScreen : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in the coordinate space set up by GuiKit.Begin. Card* size the class cards
        /// and Slot* the save-slot cards, but several are also reused as plain offsets elsewhere:
        /// CardGap as top padding in panels, SlotWidth and SlotHeight in the account panel,
        /// ButtonHeight in the password row and volume sliders. Changing one therefore moves more
        /// than its namesake.
        /// </summary>
        private const float CardWidth = 220f;
        private const float CardHeight = 250f;
        private const float CardGap = 18f;
        private const float MenuWidth = 240f;
        private const float ButtonHeight = 34f;
        private const float SlotWidth = 200f;
        private const float SlotHeight = 168f;
        private const float SlotGap = 16f;
        private const float TabHeight = 26f;

        private static readonly Color TitleColor = new Color(0.85f, 0.95f, 0.88f);
        /// <summary>
        /// Highlight fill drawn just outside the active tab and the selected slot card, so it shows
        /// as a border.
        /// </summary>
        private static readonly Color Selected = new Color(0.95f, 0.82f, 0.45f);

        /// <summary>
        /// Joined with newlines and shown in a scrolling rich-text label; the empty entries become
        /// blank lines between sections.
        /// </summary>
        private static readonly string[] Credits =
        {
            "<b>THE LAST RELIQUARY</b>",
            "",
            "Game design and development",
            "<color=#d8cbb8>The Last Reliquary team</color>",
            "",
            "Pixel art",
            "<color=#d8cbb8>Minifantasy by Krishna Palacio: Crypt of the Forgotten, True Heroes III & IV,\n" +
            "Undead Creatures, True Villains I, UI Overhaul, Crafting & Professions, Wizard's Academy</color>",
            "",
            "Font",
            "<color=#d8cbb8>KenPixel by Kenney (CC0)</color>",
            "",
            "Sound effects",
            "<color=#d8cbb8>RPG Audio and Interface Sounds by Kenney (CC0)\n" +
            "RPG Sound Pack by artisticdude (CC0)</color>",
            "",
            "Music",
            "<color=#d8cbb8>Cave Theme by Brandon Morris (CC0)\n" +
            "Dungeon Ambience by yd (CC0)\n" +
            "JRPG Epic Rock Battle Theme #1 by HydroGene (CC0)</color>",
            "",
            "Made with Unity"
        };

        /// <summary>
        /// Selects which Draw method OnGUI calls. Escape steps back from ClassSelect to NewSlots,
        /// from Account to the screen it was opened from, and from every other screen to Main.
        /// </summary>
        private enum MenuScreen { Main, NewSlots, ClassSelect, LoadSlots, Settings, Credits, Account }

        /// <summary>
        /// GameManager on the same GameObject, fetched in Awake; Update and OnGUI both do nothing
        /// while it is null.
        /// </summary>
        private GameManager game;
        private MenuScreen screen;
        /// <summary>
        /// Per-slot display text built by ReadSummaries; null means the slot is empty, which
        /// decides whether a click loads, asks to replace, or reports an empty slot.
        /// </summary>
        private readonly string[] summaries = new string[SaveSystem.SlotCount];
        /// <summary>
        /// Hero names used in the delete and replace confirmations; "?" when the slot has no
        /// readable save.
        /// </summary>
        private readonly string[] slotNames = new string[SaveSystem.SlotCount];
        /// <summary>
        /// -1 means no slot. On the load screen it is the selected card. On the class screen it is
        /// the slot the new run will use.
        /// </summary>
        private int chosenSlot = -1;
        /// <summary>
        /// Contents of the name field; cleared once a local run starts or once the online start
        /// request returns a lock.
        /// </summary>
        private string heroName = "";
        /// <summary>
        /// Single status line drawn near the bottom; Go and SetOnline clear it.
        /// </summary>
        private string notice;
        private Vector2 creditsScroll;
        /// <summary>
        /// Pending confirmation dialog; confirmAction being non-null is what marks a dialog as
        /// open.
        /// </summary>
        private string confirmText, confirmLabel;
        private Action confirmAction;
        /// <summary>
        /// When false, the next OnGUI rebuilds summaries from the current tab's source.
        /// </summary>
        private bool summariesFresh;
        /// <summary>
        /// True while the Online tab is selected; the slot screens, summaries and deletes all
        /// branch on it.
        /// </summary>
        private bool online;
        /// <summary>
        /// Last list the server returned. It is kept when a refetch fails while still signed in, so
        /// the list stays visible.
        /// </summary>
        private OnlineSlot[] onlineSlots;
        private string onlineError;
        /// <summary>
        /// True while a list request is in flight, so frames drawn meanwhile do not start another
        /// one.
        /// </summary>
        private bool onlineLoading;
        /// <summary>
        /// Cleared to request a new server list on the next OnGUI of a slot screen.
        /// </summary>
        private bool onlineFresh;
        /// <summary>
        /// Non-null while a server request runs; its text is shown, and controls and Escape stay
        /// disabled until the callback sets it back to null.
        /// </summary>
        private string busy;
        /// <summary>
        /// Device name holding each online slot's lock, or null when the slot is free or the local
        /// tab is shown.
        /// </summary>
        private readonly string[] occupiedBy = new string[SaveSystem.SlotCount];
        /// <summary>
        /// True where Demo.Allows rejects the slot's save; Load refuses such slots with a notice.
        /// </summary>
        private readonly bool[] beyondDemo = new bool[3];
        /// <summary>
        /// game.OnlineRun.Ending as seen on the previous Update, used to catch the moment it turns
        /// false.
        /// </summary>
        private bool wasEnding;

        private string email = "";
        private string password = "";
        /// <summary>
        /// Screen that Back or a finished sign-in returns to from Account.
        /// </summary>
        private MenuScreen accountReturn;
        private string signInError;
        /// <summary>
        /// Browser sign-in in progress; while set, the account panel shows its code and PollLink
        /// queries the server.
        /// </summary>
        private OnlineLink link;
        /// <summary>
        /// Time.unscaledTime at or after which the next poll may be sent.
        /// </summary>
        private float linkPollAt;
        /// <summary>
        /// True while a poll request is in flight, so at most one is pending.
        /// </summary>
        private bool linkPolling;

        /// <summary>
        /// Static, so the texture and style are shared by every instance. backgroundLoaded stays
        /// true even when neither texture is found, so loading is tried only once.
        /// </summary>
        private static Texture2D background;
        private static bool backgroundLoaded;
        private static GUIStyle nameStyle;

        private void Awake()
        {
            game = GetComponent<GameManager>();
        }

        private void Update()
        {
            // All title logic, polling included, stops while a run is being played.
            if (game == null || game.State != GameState.Title) return;

            // Polling runs here rather than in OnGUI, which Unity can call several times per
            // frame, so the poll interval is checked once per frame.
            PollLink();

            bool ending = game.OnlineRun.Ending;
            // Falling edge of Ending: the end-of-run save has just finished, so both the server
            // list and the summaries are stale.
            if (wasEnding && !ending)
            {
                // The end-game save finished; browse what it left on the server.
                onlineFresh = false;
                summariesFresh = false;
            }
            wasEnding = ending;

            // Escape does nothing while a request is pending. An open confirmation is dismissed
            // before any screen change, so one press only closes the dialog.
            if (!InputReader.Pressed(KeyCode.Escape) || busy != null) return;
            if (confirmAction != null) CloseConfirm();
            else if (screen == MenuScreen.ClassSelect) Go(MenuScreen.NewSlots);
            else if (screen == MenuScreen.Account) LeaveAccount();
            else if (screen != MenuScreen.Main) Go(MenuScreen.Main);
        }

        private void OnGUI()
        {
            if (game == null) return;
            // Leaving the title resets the menu, so coming back shows Main with freshly read
            // summaries.
            if (game.State != GameState.Title)
            {
                summariesFresh = false;
                screen = MenuScreen.Main;
                return;
            }

            // A notice posted by GameManager is taken once and then cleared on the manager, so it
            // is not picked up again on the next call.
            if (!string.IsNullOrEmpty(game.TitleNotice))
            {
                notice = game.TitleNotice;
                game.TitleNotice = null;
                // The notice may come from a failed end-game save; whatever is
                // on the server now is what the slot list must show.
                onlineFresh = false;
                summariesFresh = false;
            }

            // Only the slot screens need the server list; FetchOnlineSlots itself returns early
            // when a list is current or already loading.
            if (online && (screen == MenuScreen.NewSlots || screen == MenuScreen.LoadSlots))
                FetchOnlineSlots();
            // Runs after the fetch call, but the fetch is asynchronous: its callback clears
            // summariesFresh again, and the summaries are rebuilt on a later call.
            if (!summariesFresh) ReadSummaries();

            // Begin must come first; Width and Height are read from GuiKit afterwards.
            GuiKit.Begin();
            float w = GuiKit.Width, h = GuiKit.Height;
            DrawBackground(w, h);
            GuiKit.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.55f));
            GuiKit.Shadowed(new Rect(0f, 30f, w, 50f), "THE LAST RELIQUARY", GuiKit.Title, TitleColor);

            // While a dialog is open, a request is pending or an online run is still saving, every
            // control on the current screen is drawn disabled.
            bool busyNow = confirmAction != null || busy != null || game.OnlineRun.Ending;
            GUI.enabled = !busyNow;
            switch (screen)
            {
                case MenuScreen.Main:
                    DrawMain(w, h);
                    break;
                case MenuScreen.NewSlots:
                    DrawSlots(w, "New game: choose a save slot", forNewGame: true);
                    break;
                case MenuScreen.ClassSelect:
                    DrawClasses(w);
                    break;
                case MenuScreen.LoadSlots:
                    DrawSlots(w, "Load game", forNewGame: false);
                    break;
                case MenuScreen.Settings:
                    DrawSettings(w);
                    break;
                case MenuScreen.Credits:
                    DrawCredits(w, h);
                    break;
                case MenuScreen.Account:
                    DrawAccount(w);
                    break;
            }
            GUI.enabled = true;

            // busy takes precedence over the end-of-run saving message.
            string busyLine = busy ?? (game.OnlineRun.Ending ? "Saving your online run…" : null);
            if (busyLine != null)
                GuiKit.Shadowed(new Rect(0f, h - 76f, w, 20f), busyLine, GuiKit.LabelCenter, GuiKit.Gold);

            if (!string.IsNullOrEmpty(notice))
                GuiKit.Shadowed(new Rect(0f, h - 52f, w, 20f), notice, GuiKit.LabelCenter, GuiKit.HpColor);

            // Drawn last so it sits on top, and after GUI.enabled is restored so its own buttons
            // stay usable while the screen beneath is disabled.
            if (confirmAction != null) DrawConfirm(w, h);
        }

        /// <summary>Fullscreen pixel-art cave behind the menu, scaled cover-wise so
        /// it fills any window without stretching.</summary>
        private static void DrawBackground(float w, float h)
        {
            // First call only; falls back to a map texture when the menu background is absent.
            if (!backgroundLoaded)
            {
                backgroundLoaded = true;
                background = Resources.Load<Texture2D>("Art/UI/MenuBackground")
                          ?? Resources.Load<Texture2D>("Art/Maps/Crypt/Premade");
                // Point filtering keeps the pixel art sharp when it is scaled up.
                if (background != null) background.filterMode = FilterMode.Point;
            }

            GuiKit.Fill(new Rect(0f, 0f, w, h), Color.black);
            if (background == null) return;

            // Whole-pixel scale to cover the backbuffer; the excess is cropped evenly.
            int scale = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(
                (float)Screen.width / background.width,
                (float)Screen.height / background.height)));
            // The whole-number scale is computed in screen pixels, then divided by GuiKit.Scale to
            // get GUI units. Example: a 640x360 texture on a 1366x768 screen gives ratios 2.13 and
            // 2.13, so scale is 3. The image becomes 1920x1080 pixels, and the centred rect has
            // negative offsets that crop it evenly on both sides.
            float bgW = background.width * scale / GuiKit.Scale;
            float bgH = background.height * scale / GuiKit.Scale;
            GUI.DrawTexture(new Rect((w - bgW) * 0.5f, (h - bgH) * 0.5f, bgW, bgH), background);
        }

        private void DrawMain(float w, float h)
        {
            // Demo builds show a gold line in place of the usual tagline.
            if (Demo.Enabled)
                GuiKit.Shadowed(new Rect(0f, 78f, w, 24f), "DEMO: the Crypt, its ten floors and its boss.", GuiKit.LabelCenter, GuiKit.Gold);
            else
                GuiKit.Shadowed(new Rect(0f, 78f, w, 24f), "Descend the crypt. Choose your vessel.", GuiKit.LabelCenter, GuiKit.Muted);

            float y = 140f;
            // MenuButton moves r down after every button, so each call lays out the next row.
            var r = new Rect(w * 0.5f - MenuWidth * 0.5f, y, MenuWidth, ButtonHeight);
            if (MenuButton(ref r, "New game")) Go(MenuScreen.NewSlots);
            if (MenuButton(ref r, "Load game")) Go(MenuScreen.LoadSlots);
            if (MenuButton(ref r, "Online account")) OpenAccount(MenuScreen.Main);
            if (MenuButton(ref r, "Settings")) Go(MenuScreen.Settings);
            if (MenuButton(ref r, "Credits")) Go(MenuScreen.Credits);
            if (MenuButton(ref r, "Exit")) Exit();

            // By this point r.y has already moved one row below the last button, which places the
            // account line there.
            string who = Online.SignedIn
                ? "Online as <color=#fde68a>" + Online.Account.email + "</color>"
                : "Not signed in: online slots need an account";
            GuiKit.Shadowed(new Rect(0f, r.y + 4f, w, 20f), who, GuiKit.LabelCenter, GuiKit.Muted);
        }

        private static bool MenuButton(ref Rect r, string label)
        {
            // r advances whether or not the button was pressed, so the layout never shifts on the
            // frame of a click.
            bool pressed = GUI.Button(r, label, GuiKit.Button);
            r.y += ButtonHeight + 10f;
            if (pressed) AudioManager.Play(Sfx.UiClick, 1f);
            return pressed;
        }

        private void Go(MenuScreen next)
        {
            // Every screen change clears the notice.
            screen = next;
            notice = null;
            // chosenSlot survives only into LoadSlots and ClassSelect, which use it.
            if (next != MenuScreen.LoadSlots && next != MenuScreen.ClassSelect) chosenSlot = -1;
            // Entering a slot list always rereads both sources.
            if (next == MenuScreen.NewSlots || next == MenuScreen.LoadSlots)
            {
                summariesFresh = false;
                onlineFresh = false;
            }
        }

        private void SetOnline(bool value)
        {
            // Switching tabs drops the selection and invalidates caches, because a slot index
            // means a different save on each tab.
            if (online == value) return;
            online = value;
            chosenSlot = -1;
            notice = null;
            summariesFresh = false;
            onlineFresh = false;
        }

        private void DrawSlots(float w, string heading, bool forNewGame)
        {
            GuiKit.Shadowed(new Rect(0f, 84f, w, 24f), heading, GuiKit.HeadingCenter, Color.white);

            DrawTabs(w, 114f);

            float top = 150f;
            // When the online tab cannot show slots, DrawOnlineState draws a message panel with
            // its own Back button, and the list is skipped.
            if (online && !DrawOnlineState(w, top)) return;

            // The row is centred for three cards side by side.
            float rowWidth = 3f * SlotWidth + 2f * SlotGap;
            float x0 = w * 0.5f - rowWidth * 0.5f;
            float step = SlotWidth + SlotGap;
            for (int slot = 0; slot < SaveSystem.SlotCount; slot++)
            {
                var card = new Rect(x0 + slot * step, top, SlotWidth, SlotHeight);
                // Only the load screen highlights a selected card; the new-game screen acts on the
                // click at once.
                DrawSlotCard(card, slot, selected: !forNewGame && slot == chosenSlot);
                bool used = summaries[slot] != null;
                // An invisible button over the already drawn card makes the whole card clickable.
                if (GUI.Button(card, GUIContent.none, GUIStyle.none))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    if (forNewGame)
                    {
                        PickNewGameSlot(slot);
                    }
                    else if (used)
                    {
                        chosenSlot = slot;
                    }
                    else
                    {
                        notice = "Slot " + (slot + 1) + " is empty.";
                    }
                }
            }

            float y = top + SlotHeight + SlotGap;
            // Load and Delete appear beneath the selected card, and only while it still holds a
            // save.
            if (!forNewGame && chosenSlot >= 0 && summaries[chosenSlot] != null)
            {
                float cardCenterX = x0 + chosenSlot * step + SlotWidth * 0.5f;
                if (GUI.Button(new Rect(cardCenterX - 96f, y, 92f, TabHeight + 6f), "Load", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    // The demo restriction is checked first, then the tab decides between a server
                    // lock and a local load.
                    if (beyondDemo[chosenSlot])
                        notice = "This hero has been further than the demo reaches. Continue them in the full game.";
                    else if (online)
                        OpenOnline(chosenSlot, force: false);
                    else if (!game.LoadGame(chosenSlot))
                        notice = "This save could not be read.";
                }
                if (GUI.Button(new Rect(cardCenterX + 4f, y, 92f, TabHeight + 6f), "Delete", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    // Copied so the confirmation acts on this slot even if chosenSlot changes
                    // before it is approved.
                    int slot = chosenSlot;
                    Confirm("Delete the run in " + (online ? "online " : "") + "slot " + (slot + 1) + " (" +
                            slotNames[slot] + ")?\n\nThis can't be undone.", "Delete", () =>
                    {
                        // The online delete is asynchronous; its callback clears the selection and
                        // requests a new list.
                        if (online) { DeleteOnline(slot, force: false); return; }
                        SaveSystem.Delete(slot);
                        chosenSlot = -1; summariesFresh = false;
                    });
                }
                y += 44f;
            }

            if (GUI.Button(new Rect(w * 0.5f - 55f, y, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                Go(MenuScreen.Main);

            // The empty hint shows only on the load screen; the online explanation shows otherwise
            // when on the Online tab.
            bool empty = true;
            for (int slot = 0; slot < SaveSystem.SlotCount; slot++) if (summaries[slot] != null) empty = false;
            if (!forNewGame && empty)
                GuiKit.Shadowed(new Rect(0f, y + 44f, w, 20f),
                    "No saved runs " + (online ? "online" : "on this computer") + " yet. Start one with New game.",
                    GuiKit.LabelCenter, GuiKit.Muted);
            else if (online)
                GuiKit.Shadowed(new Rect(0f, y + 44f, w, 20f),
                    "Online heroes are saved on the server: continue them on any computer, one at a time.",
                    GuiKit.LabelCenter, GuiKit.Muted);
        }

        private const float LinkPollSeconds = 3f;

        private void DrawTabs(float w, float y)
        {
            var local = new Rect(w / 2f - 150f - 4f, y, 150f, TabHeight);
            var cloud = new Rect(w / 2f + 4f, y, 150f, TabHeight);
            // A slightly larger fill behind the active tab gives it a two-unit border.
            GuiKit.Fill(new Rect((online ? cloud : local).x - 2f, y - 2f, 154f, TabHeight + 4f), Selected);
            if (GUI.Button(local, "This computer", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                SetOnline(false);
            }
            if (GUI.Button(cloud, "Online", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                SetOnline(true);
            }
        }

        /// <summary>Replaces the slot list when an online browse is impossible.</summary>
        private bool DrawOnlineState(float w, float top)
        {
            // Returns true when the slot list can be drawn. Checks run in order: not signed in,
            // then an error with no cached list, then no list yet. An error with a cached list
            // falls through, so the old list stays and the notice carries the error.
            string message = null;
            bool signIn = false, retry = false;
            if (!Online.SignedIn)
            {
                message = "Sign in with your The Last Reliquary website account to keep heroes online\n" +
                          "and continue them on any computer.";
                signIn = true;
            }
            else if (onlineError != null && onlineSlots == null)
            {
                message = "<color=#fca5a5>" + onlineError + "</color>";
                retry = true;
            }
            else if (onlineSlots == null)
            {
                message = "Loading online slots…";
            }
            if (message == null) return true;

            var panel = new Rect(w * 0.5f - 260f, top, 520f, 130f);
            GuiKit.Panel(panel);
            GUI.Label(new Rect(panel.x + 20f, panel.y + CardGap, panel.width - 40f, 54f), message, GuiKit.LabelCenter);
            float by = panel.yMax - ButtonHeight - 12f;
            if (signIn && GUI.Button(new Rect(panel.center.x - 60f, by, 120f, TabHeight + 6f), "Sign in", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                // Passing the current screen makes LeaveAccount come back here and switch to the
                // Online tab.
                OpenAccount(screen);
            }
            if (retry && GUI.Button(new Rect(panel.center.x - 60f, by, 120f, TabHeight + 6f), "Try again", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                // Clearing onlineFresh makes the next OnGUI send a new list request.
                onlineFresh = false;
            }
            if (GUI.Button(new Rect(w / 2f - 55f, panel.yMax + SlotGap, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                Go(MenuScreen.Main);
            return false;
        }

        private void DrawSlotCard(Rect r, int slot, bool selected)
        {
            if (selected) GuiKit.Fill(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Selected);
            GuiKit.Panel(r);
            GuiKit.Shadowed(new Rect(r.x, r.y + 10f, r.width, 20f), "Slot " + (slot + 1),
                GuiKit.HeadingCenter, Color.white);

            // Empty slots get a placeholder; the lock holder line is added only on the Online tab.
            string info = summaries[slot] ?? "\n\n<color=#d8cbb8>Empty</color>";
            if (online && occupiedBy[slot] != null) info += "\n<color=#fca5a5>Open on " + occupiedBy[slot] + "</color>";
            GUI.Label(new Rect(r.x + SlotGap, r.y + 38f, r.width - 32f, r.height - 44f), info, GuiKit.Small);
        }

        private void PickNewGameSlot(int slot)
        {
            // Empty slots go straight to class selection; occupied ones ask first. The screen is
            // set directly rather than through Go, so the notice is kept and no cache is
            // invalidated.
            if (summaries[slot] == null)
            {
                chosenSlot = slot;
                screen = MenuScreen.ClassSelect;
                return;
            }
            Confirm((online ? "Online slot " : "Slot ") + (slot + 1) + " already holds " + slotNames[slot] +
                    "'s run.\n\nReplace it with a new game?", "Replace", () =>
            {
                chosenSlot = slot;
                screen = MenuScreen.ClassSelect;
            });
        }

        /// <summary>Reads the slot summaries the menu shows, from local saves or
        /// the server depending on tab.</summary>
        private void ReadSummaries()
        {
            // Each slot is reset before it is read, so values from the previous source or tab do
            // not carry over.
            summariesFresh = true;
            for (int slot = 0; slot < SaveSystem.SlotCount; slot++)
            {
                summaries[slot] = null;
                slotNames[slot] = "?";
                occupiedBy[slot] = null;
                beyondDemo[slot] = false;

                SaveData data;
                bool parsed;
                if (online)
                {
                    // Server entries are matched by their slot field. A locked slot records its
                    // holder even when it has no save data, and empty save data counts as an empty
                    // slot.
                    OnlineSlot entry = OnlineSlotAt(slot);
                    if (entry == null) continue;
                    if (entry.inUse) occupiedBy[slot] = string.IsNullOrEmpty(entry.inUseBy) ? "another computer" : entry.inUseBy;
                    if (string.IsNullOrEmpty(entry.saveData)) continue;
                    parsed = SaveSystem.TryParse(entry.saveData, out data);
                }
                else
                {
                    // Local slots are checked for existence first, so a missing file reads as
                    // empty rather than unreadable.
                    if (!SaveSystem.Exists(slot)) continue;
                    parsed = SaveSystem.TryLoad(slot, out data);
                }
                // A save that exists but fails to parse still counts as used, so it can be
                // selected and deleted but not loaded.
                if (!parsed)
                {
                    summaries[slot] = "<color=#fca5a5>Unreadable save</color>";
                    continue;
                }
                Hero hero = data.hero;
                // The zone is raised to at least 1 before it is mapped to a tier name and floor
                // number.
                int zone = Mathf.Max(1, data.zone);
                beyondDemo[slot] = !Demo.Allows(data);
                slotNames[slot] = hero.DisplayName;
                summaries[slot] =
                    "<color=#fde68a>" + hero.DisplayName + "</color>\n" +
                    "Class: " + ClassDefs.Get(hero.classId).Name + "\n" +
                    "Level: " + hero.level + "\n" +
                    "Gold: <color=#fcd34d>" + hero.gold + "</color>\n" +
                    "Zone: " + Zones.TierNames[Zones.TierIndex(zone)] + "\n" +
                    "Floor: " + Zones.FloorInTier(zone) +
                    (string.IsNullOrEmpty(data.savedAt) ? "" : "\n<color=#d8cbb8>Saved " + data.savedAt + "</color>") +
                    (beyondDemo[slot] ? "\n<color=#fca5a5>Beyond the demo</color>" : "");
            }
        }

        private void DrawClasses(float w)
        {
            GuiKit.Shadowed(new Rect(0f, 80f, w, 24f),
                (online ? "Online slot " : "Slot ") + (chosenSlot + 1) + ": name your hero and choose a vessel",
                GuiKit.HeadingCenter, Color.white);

            // Name the hero at birth; it shows in the HUD and headings from then.
            GUI.Label(new Rect(w / 2f - 160f, 112f, 60f, TabHeight), "Name", GuiKit.Label);
            GUI.SetNextControlName("HeroName");
            // Input is capped at 16 characters; a null name is shown as empty.
            heroName = GUI.TextField(
                new Rect(w / 2f - 100f, 108f, 260f, TabHeight), heroName ?? "", 16, NameStyle());

            float top = 146f;
            // The row is centred for however many classes exist. With three classes it is 3*220 +
            // 2*18 = 696 units wide.
            float rowWidth = ClassDefs.All.Length * CardWidth + (ClassDefs.All.Length - 1) * CardGap;
            float x = w * 0.5f - rowWidth * 0.5f;
            foreach (ClassDef cls in ClassDefs.All)
            {
                DrawCard(new Rect(x, top, CardWidth, CardHeight), cls);
                x += CardWidth + CardGap;
            }

            if (GUI.Button(new Rect(w * 0.5f - 55f, top + CardHeight + 14f, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                Go(MenuScreen.NewSlots);
            GuiKit.Shadowed(new Rect(0f, top + CardHeight + 50f, w, 20f),
                "Leave the name empty to be called by your class.", GuiKit.LabelCenter, GuiKit.Muted);
        }

        /// <summary>One class to pick: animated idle portrait, flavour, base stats
        /// and the button that starts the run.</summary>
        private void DrawCard(Rect r, ClassDef cls)
        {
            GuiKit.Panel(r);
            GuiKit.Shadowed(new Rect(r.x, r.y + 10f, r.width, 24f), cls.Name, GuiKit.HeadingCenter, Color.white);

            AnimClip idle = CharacterArtLibrary.Get(cls.ArtId).Get(AnimKind.Idle);
            if (idle != null)
            {
                Sprite[] frames = idle.ForFacing(Facing.FrontRight);
                if (frames.Length != 0)
                {
                    // Frame index comes from elapsed time. With FrameDuration 0.1, four frames and
                    // Time.time 2.35: floor(23.5) = 23, and 23 % 4 gives frame 3.
                    int frame = Mathf.FloorToInt(Time.time / idle.FrameDuration) % frames.Length;
                    GuiKit.DrawSprite(new Rect(r.center.x - 48f, r.y + 20f, 96f, 96f), frames[frame]);
                }
            }

            Stats stats = cls.BaseStats;
            string statLine =
                "HP " + cls.BaseHp + "   DMG " + cls.BaseDamage + "\n" +
                "STR " + stats.str + "  DEX " + stats.dex + "  INT " + stats.intel +
                "  VIT " + stats.vit + "  DEF " + stats.def;
            GUI.Label(new Rect(r.x + 10f, r.y + 118f, r.width - 20f, 40f), cls.Flavor, GuiKit.Small);
            GUI.Label(new Rect(r.x + 10f, r.y + 150f, r.width - 20f, 40f), statLine, GuiKit.Small);

            if (GUI.Button(new Rect(r.x + 14f, r.yMax - 46f, r.width - 28f, TabHeight + 6f), "Begin as " + cls.Name, GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                // Falls back to slot 0 when class selection was reached without a chosen slot.
                if (chosenSlot < 0) chosenSlot = 0;
                // The online start waits for the server lock and clears heroName in its callback;
                // the local start clears it right away.
                if (online)
                {
                    StartOnline(cls.Id, chosenSlot, heroName, force: false);
                    return;
                }
                game.NewGame(cls.Id, chosenSlot, heroName);
                heroName = "";
            }
        }

        /// <summary>Text field styled after the game's stone slots, with white type.</summary>
        private static GUIStyle NameStyle()
        {
            // Built lazily and cached, since GUI.skin is only usable while OnGUI runs. If UiSkin
            // is not ready on the first call, the cached style keeps the plain skin for the rest
            // of the session.
            if (nameStyle != null) return nameStyle;

            nameStyle = new GUIStyle(GUI.skin.textField)
            {
                font = GuiKit.Label.font,
                fontSize = GuiKit.Label.fontSize,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 8, 4, 4)
            };
            if (UiSkin.Ready)
            {
                nameStyle.normal.background = UiSkin.Slot.normal.background;
                nameStyle.focused.background = UiSkin.Slot.normal.background;
                nameStyle.hover.background = UiSkin.Slot.normal.background;
                nameStyle.border = UiSkin.Slot.border;
            }
            nameStyle.normal.textColor = nameStyle.focused.textColor = nameStyle.hover.textColor = Color.white;
            return nameStyle;
        }

        private OnlineSlot OnlineSlotAt(int index)
        {
            // Searches by each entry's slot number rather than by array position, so order and
            // gaps in the server list do not matter.
            if (onlineSlots == null) return null;
            foreach (OnlineSlot entry in onlineSlots)
                if (entry != null && entry.slot == index) return entry;
            return null;
        }

        /// <summary>Loads the server list once per visit to an online screen.</summary>
        private void FetchOnlineSlots()
        {
            // onlineFresh is set before the request is sent, so frames drawn while it runs do not
            // send it again.
            if (onlineFresh || onlineLoading || !Online.SignedIn || game.OnlineRun.Ending) return;
            onlineFresh = true;
            onlineLoading = true;
            onlineError = null;
            Online.ListSlots((slots, error) =>
            {
                onlineLoading = false;
                onlineError = error;
                // A new list replaces the old one. After a sign-out the list is dropped. Otherwise
                // the old list stays and the error becomes the notice.
                if (slots != null) onlineSlots = slots;
                else if (!Online.SignedIn) onlineSlots = null;
                else if (onlineSlots != null) notice = error; // keep what we know, say it is stale
                summariesFresh = false;
            });
        }

        /// <summary>Picks an online slot up: locks it and loads its save.
        /// <paramref name="force"/> takes over from whichever computer holds it.</summary>
        private void OpenOnline(int slot, bool force)
        {
            // Acquire locks the slot. If another device holds it, the user is asked, and approval
            // retries with force. If the save cannot be parsed or loaded, the lock is released
            // with its token before the notice is shown.
            busy = "Opening online slot " + (slot + 1) + "…";
            Online.Acquire(slot, force, (reply, error) =>
            {
                busy = null;
                if (reply == null) { notice = error; return; }
                if (reply.status == "in_use")
                {
                    AskTakeOver(reply.device, () => OpenOnline(slot, force: true));
                    return;
                }
                if (!SaveSystem.TryParse(reply.saveData, out SaveData data) ||
                    !game.LoadOnlineGame(slot, reply.lockToken, data))
                {
                    Online.Release(slot, reply.lockToken, null);
                    notice = "This online save could not be read.";
                }
            });
        }

        /// <summary>
        /// Same locking flow as OpenOnline, but the slot's contents are not read; GameManager
        /// starts a new run under the returned lock token.
        /// </summary>
        private void StartOnline(ClassId classId, int slot, string name, bool force)
        {
            busy = "Preparing online slot " + (slot + 1) + "…";
            Online.Acquire(slot, force, (reply, error) =>
            {
                busy = null;
                if (reply == null) { notice = error; return; }
                if (reply.status == "in_use")
                {
                    AskTakeOver(reply.device, () => StartOnline(classId, slot, name, force: true));
                    return;
                }
                game.NewOnlineGame(classId, slot, name, reply.lockToken);
                heroName = "";
            });
        }

        private void DeleteOnline(int slot, bool force)
        {
            busy = "Deleting online slot " + (slot + 1) + "…";
            // "in_use" is checked before null, and occupiedBy supplies the holder's name because
            // this reply carries only a status.
            Online.Delete(slot, force, (status, error) =>
            {
                busy = null;
                if (status == "in_use")
                {
                    AskTakeOver(occupiedBy[slot], () => DeleteOnline(slot, force: true));
                    return;
                }
                if (status == null) { notice = error; return; }
                // On success the selection is dropped and the list refetched, which rebuilds the
                // summaries when it arrives.
                chosenSlot = -1;
                onlineFresh = false;
            });
        }

        private void AskTakeOver(string device, Action takeOver)
        {
            string on = string.IsNullOrEmpty(device) ? "another computer" : device;
            Confirm("This hero is open on " + on + " right now.\n\nTake it over? That computer stops saving it.",
                "Take over", takeOver);
        }

        private void OpenAccount(MenuScreen back)
        {
            // Opening from Account itself would leave Back with nowhere to go, so that case
            // returns to Main.
            accountReturn = back == MenuScreen.Account ? MenuScreen.Main : back;
            signInError = null;
            password = "";
            Go(MenuScreen.Account);
        }

        private void LeaveAccount()
        {
            // Dropping link stops polling, and any poll still in flight is ignored because its
            // link no longer matches.
            link = null;
            password = "";
            MenuScreen back = accountReturn;
            bool fromSlots = back == MenuScreen.NewSlots || back == MenuScreen.LoadSlots;
            Go(back);
            // Signing in is how you reach your online heroes; land there, not on
            // the local tab where they'd be hidden.
            if (fromSlots) SetOnline(true);
        }

        private void DrawAccount(float w)
        {
            GuiKit.Shadowed(new Rect(0f, 84f, w, 24f), "Online account", GuiKit.HeadingCenter, Color.white);

            var panel = new Rect(w / 2f - 230f, 120f, 460f, 290f);
            GuiKit.Panel(panel);
            float cx = panel.x + 24f, cw = panel.width - 48f, y = panel.y + CardGap;

            // The panel has three states: signed in, waiting on a browser code, or the email and
            // password form.
            if (Online.SignedIn)
            {
                GUI.Label(new Rect(cx, y, cw, 44f),
                    "Signed in as <color=#fde68a>" + Online.Account.email + "</color>.\n" +
                    "Online slots are saved on the server under this account.",
                    GuiKit.LabelCenter);
                if (GUI.Button(new Rect(panel.center.x - 60f, y + 60f, 120f, TabHeight + 6f), "Sign out", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    // Signing out drops the cached server list and forces a reread of both
                    // sources.
                    Online.SignOut();
                    onlineSlots = null;
                    onlineFresh = false;
                    summariesFresh = false;
                }
            }
            else if (link != null)
            {
                GUI.Label(new Rect(cx, y, cw, 40f),
                    "Approve this code in your browser, signed in with your account:", GuiKit.LabelCenter);
                GuiKit.Shadowed(new Rect(cx, y + 44f, cw, 40f), link.code, GuiKit.Title, GuiKit.Gold);
                GUI.Label(new Rect(cx, y + 92f, cw, 40f), "<color=#d8cbb8>Waiting for the browser…</color>",
                    GuiKit.LabelCenter);
                if (GUI.Button(new Rect(panel.center.x - 130f, y + 136f, 124f, TabHeight + 6f), "Open page again", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    Application.OpenURL(link.url);
                }
                if (GUI.Button(new Rect(panel.center.x + 6f, y + 136f, 124f, TabHeight + 6f), "Cancel", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClose, 1f);
                    // Cancelling only drops the link; a reply to a poll still in flight is then
                    // ignored.
                    link = null;
                }
            }
            else
            {
                // Enter submits only while focus is in the email or password field; at 728 it also
                // requires GUI.enabled, so it cannot sign in while a request is pending.
                bool submit = Event.current.type == EventType.KeyDown &&
                              (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter) &&
                              (GUI.GetNameOfFocusedControl() == "Email" || GUI.GetNameOfFocusedControl() == "Password");

                GUI.Label(new Rect(cx, y + 4f, 90f, TabHeight), "Email", GuiKit.Label);
                GUI.SetNextControlName("Email");
                email = GUI.TextField(new Rect(cx + 96f, y, cw - 96f, TabHeight), email ?? "", 255, NameStyle());
                GUI.Label(new Rect(cx, y + 38f, 90f, TabHeight), "Password", GuiKit.Label);
                GUI.SetNextControlName("Password");
                password = GUI.PasswordField(new Rect(cx + 96f, y + ButtonHeight, cw - 96f, TabHeight), password ?? "", '*',
                    128, NameStyle());

                if (GUI.Button(new Rect(panel.center.x - 60f, y + 72f, 120f, TabHeight + 6f), "Sign in", GuiKit.Button) || (submit && GUI.enabled))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    SignIn();
                }
                if (!string.IsNullOrEmpty(signInError))
                    GUI.Label(new Rect(cx, y + 108f, cw, 36f), "<color=#fca5a5>" + signInError + "</color>",
                        GuiKit.LabelCenter);

                GUI.Label(new Rect(cx, y + 146f, cw, 20f), "<color=#d8cbb8>Signed up with Google, Apple or an email link?</color>",
                    GuiKit.LabelCenter);
                if (GUI.Button(new Rect(panel.center.x - 100f, y + SlotHeight, SlotWidth, TabHeight + 4f), "Sign in with browser", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    StartBrowserSignIn();
                }
                if (GUI.Button(new Rect(panel.center.x - 100f, y + 206f, SlotWidth, TabHeight + 4f), "Create an account", GuiKit.Button))
                {
                    AudioManager.Play(Sfx.UiClick, 1f);
                    Application.OpenURL(Online.Server + "/auth");
                }
            }

            if (GUI.Button(new Rect(panel.center.x - 55f, panel.yMax + 14f, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                LeaveAccount();
        }

        private void SignIn()
        {
            // Empty fields are rejected locally, without a request.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                signInError = "Enter your email and password.";
                return;
            }
            signInError = null;
            busy = "Signing in…";
            Online.Login(email, password, error =>
            {
                busy = null;
                if (error != null) signInError = error;
                else SignedIn();
            });
        }

        private void StartBrowserSignIn()
        {
            signInError = null;
            busy = "Contacting the server…";
            // On success the link is stored, the first poll is set LinkPollSeconds ahead, and the
            // approval page is opened.
            Online.StartLink((started, error) =>
            {
                busy = null;
                if (started == null) { signInError = error; return; }
                link = started;
                linkPollAt = Time.unscaledTime + LinkPollSeconds;
                Application.OpenURL(started.url);
            });
        }

        private void PollLink()
        {
            // Sends at most one poll at a time, and only once the interval has passed.
            if (link == null || linkPolling || Time.unscaledTime < linkPollAt) return;
            linkPolling = true;
            // Captured so a reply can be matched against the link that is current when it arrives.
            OnlineLink asked = link;
            Online.PollLink(asked, status =>
            {
                linkPolling = false;
                // The next poll is scheduled after every reply; any status other than approved or
                // expired leaves the link in place and polling goes on.
                linkPollAt = Time.unscaledTime + LinkPollSeconds;
                if (link != asked) return; // the screen closed meanwhile
                if (status == "approved")
                {
                    link = null;
                    SignedIn();
                }
                else if (status == "expired")
                {
                    link = null;
                    signInError = "That code expired. Start the browser sign-in again.";
                }
            });
        }

        private void SignedIn()
        {
            // LeaveAccount goes through Go, which clears notice, so the signed-in message is set
            // only after it.
            password = "";
            onlineSlots = null;
            onlineFresh = false;
            summariesFresh = false;
            LeaveAccount();
            notice = "Signed in as " + Online.Account.email + ".";
        }

        private void DrawSettings(float w)
        {
            GuiKit.Shadowed(new Rect(0f, 84f, w, 24f), "Settings", GuiKit.HeadingCenter, Color.white);

            var panel = new Rect(w * 0.5f - 170f, 124f, 340f, 176f);
            GuiKit.Panel(panel);
            GUI.Label(new Rect(panel.x + 20f, panel.y + 16f, 300f, 20f), "Volume", GuiKit.Label);

            VolumeControl.Effects(new Rect(panel.x + 20f, panel.y + 40f, panel.width - 40f, ButtonHeight));
            VolumeControl.Music(new Rect(panel.x + 20f, panel.y + 82f, panel.width - 40f, ButtonHeight));

            if (GUI.Button(new Rect(panel.center.x - 55f, panel.yMax - 46f, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                Go(MenuScreen.Main);
        }

        private void DrawCredits(float w, float h)
        {
            GuiKit.Shadowed(new Rect(0f, 84f, w, 24f), "Credits", GuiKit.HeadingCenter, Color.white);

            var panel = new Rect(w * 0.5f - 300f, 120f, 600f, h - 200f);
            GuiKit.Panel(panel);

            string text = string.Join("\n", Credits);
            var viewport = new Rect(panel.x + 20f, panel.y + 16f, panel.width - 40f, panel.height - 70f);
            // Height is measured at the width given to the label, which leaves 20 units beside the
            // text for the scrollbar.
            float contentHeight = GuiKit.LabelCenter.CalcHeight(new GUIContent(text), viewport.width - 20f);
            // The content rect is at least as tall as the viewport, so short text does not shrink
            // the scroll area.
            creditsScroll = GUI.BeginScrollView(viewport, creditsScroll,
                new Rect(0f, 0f, viewport.width - 20f, Mathf.Max(viewport.height, contentHeight)));
            GUI.Label(new Rect(0f, 0f, viewport.width - 20f, contentHeight), text, GuiKit.LabelCenter);
            GUI.EndScrollView();

            if (GUI.Button(new Rect(panel.center.x - 55f, panel.yMax - 46f, 110f, TabHeight + 6f), "Back [Esc]", GuiKit.Button))
                Go(MenuScreen.Main);
        }

        private static void Exit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Only one confirmation can be pending; a later call replaces the earlier one.
        /// </summary>
        private void Confirm(string text, string label, Action action)
        {
            confirmText = text;
            confirmLabel = label;
            confirmAction = action;
        }

        private void CloseConfirm()
        {
            confirmAction = null;
            confirmText = null;
        }

        private void DrawConfirm(float w, float h)
        {
            GuiKit.Fill(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.55f));
            var panel = new Rect(w * 0.5f - 210f, h * 0.5f - 90f, 420f, 180f);
            GuiKit.Panel(panel);
            GUI.Label(new Rect(panel.x + 20f, panel.y + CardGap, panel.width - 40f, panel.height - 70f),
                confirmText, GuiKit.LabelCenter);
            if (GUI.Button(new Rect(panel.center.x - 130f, panel.yMax - 46f, 120f, TabHeight + 6f), confirmLabel, GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClick, 1f);
                // The action is copied and the dialog closed before it runs, so an action that
                // opens a new confirmation, such as a takeover question, keeps it.
                Action action = confirmAction;
                CloseConfirm();
                action();
            }
            if (GUI.Button(new Rect(panel.center.x + 10f, panel.yMax - 46f, 120f, TabHeight + 6f), "Cancel [Esc]", GuiKit.Button))
            {
                AudioManager.Play(Sfx.UiClose, 1f);
                CloseConfirm();
            }
        }
    }
}
