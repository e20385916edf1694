/*
 * Runs the whole game as one state machine on a single object. Awake builds the world objects,
 * camera, audio and UI panels, then starts at the title. Each frame, Update reads only the keys
 * that belong to the current GameState and calls the matching open, close or confirm method; every
 * one of those checks State first and does nothing in the wrong state. Floors come from LoadFloor
 * or LoadTown, driven by RunSeed and Zone. Battles go from StartBattle to BattleStage and come
 * back through OnBattleEnded. Save gathers the run into SaveData and writes it to the local slot
 * or queues it on OnlineRun, and Resume rebuilds a run from that data.
 */
using System.Collections.Generic;
using LastReliquary.Art;
using LastReliquary.Battle;
using LastReliquary.Rules;
using LastReliquary.UI;
using LastReliquary.World;
using UnityEngine;

namespace LastReliquary.Core
{
    /// <summary>
    /// Game orchestration. Flow: Title → New Game / Load → Town → Explore
    /// (crypt floors) → Battle → back to Explore. Normal floors descend to the
    /// next floor of the zone; a tier's boss floor leads through a portal to the
    /// next zone. Death in battle ends the run: the hero is offered relics and
    /// rises again in town. The run autosaves on descend, purchases and quit.
    /// Settings (Esc) can return to the title.
    /// </summary>
    public sealed class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Camera view heights in pixels, given to PixelCamera. Explore views use 100, and
        /// StartBattle uses the tighter 72 for the battle.
        /// </summary>
        private const float ExploreViewHeightPx = 100f;
        private const float BattleViewHeightPx = 72f;
        /// <summary>
        /// MessageSeconds is ShowMessage's default duration. AnnounceFloor uses HintSeconds when it
        /// adds a shrine hint, so the longer text stays up longer.
        /// </summary>
        private const float MessageSeconds = 3f;
        private const float HintSeconds = 6f;
        /// <summary>
        /// The minimum distance, in world units from the player start, that SetUpSecret asks
        /// TryRandomFloorCell to keep when it places the shrine switch.
        /// </summary>
        private const float SecretMinDistance = 12f;
        private const float FleeGraceSeconds = 2.5f;   // mobs left alone after a flee
        /// <summary>
        /// Floor.Gather also caps the pulled group at BattleSimulation.MaxEnemies, whatever the
        /// radius finds.
        /// </summary>
        private const float GroupRadius = 3f;          // tiles: who gets pulled into a fight
        /// <summary>
        /// Tints for the transition screen: PortalTint for entering the crypt and passing a boss
        /// portal, TownTint for the trip home, and ChallengeTint for the challenge jump.
        /// </summary>
        private static readonly Color PortalTint = new Color(0.62f, 0.4f, 1f, 1f);
        private static readonly Color TownTint = new Color(1f, 0.78f, 0.4f, 1f);
        private static readonly Color ChallengeTint = new Color(1f, 0.3f, 0.25f, 1f);
        /// <summary>
        /// Each ShowMessage call sets this, and MessageVisible compares MessageAge against it, so a
        /// 5-second message outlasts the 3-second default.
        /// </summary>
        private float messageDuration = MessageSeconds;
        /// <summary>
        /// Set in Awake. Every zone change that animates (boss portal, crypt entry, town return,
        /// challenge) goes through it.
        /// </summary>
        private ZoneTransition transition;
        /// <summary>
        /// A vendor whose door spot is exactly this far from the feet still counts, because
        /// FindNearbyVendor compares with &lt;=.
        /// </summary>
        private const float VendorReach = 1.2f;   // tiles, feet to door spot

        /// <summary>
        /// Set by the first GameManager to wake. A second instance destroys its own GameObject in
        /// Awake, and OnDestroy clears this only if it still points at the instance being
        /// destroyed.
        /// </summary>
        public static GameManager Instance { get; private set; }

        public GameState State { get; private set; }
        public Hero Hero { get; private set; }
        /// <summary>
        /// Starts at 1. LoadTown resets it to 1, GoDown adds one per floor, and ConfirmChallenge
        /// jumps it straight to the boss zone.
        /// </summary>
        public int Zone { get; private set; }
        public CryptMap Map { get; private set; }
        public PlayerController Player { get; private set; }

        public FloorDirector Floor { get; private set; }
        public BattleStage Battle { get; private set; }
        public PixelCamera Cam { get; private set; }
        public string Message { get; private set; }
        public float MessageAge { get; private set; }
        /// <summary>
        /// BeginNewGame and every EnterCrypt draw it from Environment.TickCount. Through
        /// Secrets.For it fixes each floor's layout, whether the floor holds a secret, where the
        /// switch sits and which pacts are offered.
        /// </summary>
        public int RunSeed { get; private set; }
        public ShrineSecret Secret { get; private set; }
        public FloorMemory Memory { get; private set; }
        /// <summary>
        /// The return gate. LoadFloor moves it to the player start cell of each crypt floor, and
        /// LoadTown hides it.
        /// </summary>
        private ReturnGate gate;
        /// <summary>
        /// Filled by OpenShrineChoice and read by ChoosePact. An index outside it counts as
        /// declining.
        /// </summary>
        public PactDef[] PactOffer { get; private set; }

        /// <summary>
        /// Text for the on-screen action hint. It is null outside Explore, names the nearby vendor
        /// in town, and in the crypt defers to the shrine secret's own prompt.
        /// </summary>
        public string Prompt
        {
            get
            {
                if (State != GameState.Explore) return null;
                if (InTown) return NearbyVendor != null ? "E: enter the " + NearbyVendor.Name : null;
                return Secret != null ? Secret.Prompt : null;
            }
        }

        /// <summary>
        /// Challenge Mode: floors skipped to reach the boss.
        /// Descending, returning to town or felling the empowered boss resets it to 0.
        /// </summary>
        public int ChallengeFloors { get; private set; }

        /// <summary>
        /// OpenChallenge refuses when this is 0 or less. ConfirmChallenge records it as the number
        /// of skipped floors before Zone moves.
        /// </summary>
        public int FloorsToBoss => BossChallenge.FloorsLeft(Zone);

        // ---- Reliquary ----
        public MetaProgress Meta { get; private set; }
        /// <summary>
        /// The relic choices after a fall, or null when none are pending. Death-state input indexes
        /// into it with keys 1 to 3.
        /// </summary>
        public string[] RelicOffer { get; private set; }
        /// <summary>
        /// RiseAgain needs this set, and Save writes the offer as pendingRelics only while it is
        /// false.
        /// </summary>
        public bool RelicPicked { get; private set; }
        public int LastShards { get; private set; }     // shards banked on the last fall
        public int FellOnZone { get; private set; }     // the zone the last run fell on

        /// <summary>
        /// The demon shop on the current floor. Descend opens a new shop only when none is held for
        /// this Zone, so a later trip to the same stairs goes straight down. GoDown, LoadTown,
        /// EnterCrypt and Resume clear it.
        /// </summary>
        public ShopState Shop { get; private set; }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // The duplicate removes its whole GameObject, so any components added to it go
                // too.
                Destroy(gameObject);
                return;
            }

            Instance = this;
            Zone = 1;
            // MaxValue keeps MessageVisible false until the first ShowMessage resets the age to 0.
            MessageAge = float.MaxValue;

            Cam = SetUpCamera();
            AudioManager.Create(transform);

            var worldRoot = new GameObject("World").transform;
            Map = CryptMap.Create(worldRoot);
            // A fixed placeholder floor (seed 1, no shrine, no portal) gives Map.Grid a value
            // before the player, the fog and the title camera need it; EnterTitle centres on its
            // start cell.
            Map.Generate(seed: 1, floorInTier: 1, withShrine: false, portal: false, art: null);
            Memory = new FloorMemory();
            // Memory must be sized to the grid before the fog starts tracking it.
            Memory.Reset(Map.Grid);
            FogOfWar.Create(worldRoot).Track(Memory);
            if (Debug.isDebugBuild) DebugOverlay.Create(worldRoot);

            // The player is made after the grid exists because it is built on that grid.
            Player = PlayerController.Create(worldRoot, Map.Grid);
            Map.KeepVisible(Player.transform);

            Floor = FloorDirector.Create(worldRoot, Map, Player);
            Secret = ShrineSecret.Create(worldRoot, Map, Player);
            gate = ReturnGate.Create(worldRoot, Player);
            // The battle stage hangs off the manager's own transform, not the World root.
            Battle = BattleStage.Create(transform);

            // All HUD and panel components sit on the manager's GameObject. Which ones draw
            // depends on State.
            gameObject.AddComponent<TitleScreen>();
            gameObject.AddComponent<ExploreHud>();
            gameObject.AddComponent<InventoryPanel>();
            gameObject.AddComponent<BattleHud>();
            gameObject.AddComponent<ShrinePanel>();
            gameObject.AddComponent<MinimapHud>();
            gameObject.AddComponent<SettingsPanel>();
            gameObject.AddComponent<ChallengePanel>();
            gameObject.AddComponent<DeathPanel>();
            gameObject.AddComponent<DemonShopPanel>();
            gameObject.AddComponent<DemoEndPanel>();
            gameObject.AddComponent<ReturnPanel>();
            gameObject.AddComponent<VendorPanel>();
            gameObject.AddComponent<TownSigns>();
            transition = gameObject.AddComponent<ZoneTransition>();

            OnlineRun = gameObject.AddComponent<OnlineRun>();
            // The Lost event only records a reason here. Update acts on it later, once the state
            // allows.
            OnlineRun.Lost += reason => onlineLostReason = reason;
            // A run does not begin on startup. The player stays hidden until NewGame or LoadGame
            // calls StartRun.
            EnterTitle();
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Update()
        {
            // Message ages every frame in every state, so a message shown just before a menu opens
            // can expire while the menu is up.
            MessageAge += Time.deltaTime;

            // an online run lost its lock from the server (another device signed in)
            if (onlineLostReason != null && State != GameState.Title && State != GameState.Battle && State != GameState.Transition)
            {
                string reason = onlineLostReason;
                onlineLostReason = null;
                OnlineGame = false;
                Floor.ClearMobs();
                EnterTitle();
                TitleNotice = reason;
            }
            else if (onlineLostReason != null && State == GameState.Title)
            {
                TitleNotice = onlineLostReason;
                onlineLostReason = null;
            }

            // Each case checks its keys in an else-if chain, so at most one action fires per
            // frame. Title, Battle and Transition have no case and take no keys here.
            switch (State)
            {
                case GameState.Explore:
                    // Health and mana regenerate only while exploring, so menus and panels pause
                    // it.
                    RegenerateOnMap(Time.deltaTime);
                    // Fog is lifted around the feet within the camera's current view rectangle.
                    Memory.Reveal(Player.Feet, Cam.ViewRect);
                    // Rechecked every frame. It is null in the crypt, which also disables the E
                    // branch below.
                    NearbyVendor = InTown ? FindNearbyVendor() : null;
                    if (InputReader.Pressed(KeyCode.I) || InputReader.Pressed(KeyCode.Tab))
                    {
                        OpenInventory();
                    }
                    else if (NearbyVendor != null && InputReader.Pressed(KeyCode.E))
                    {
                        OpenVendor(NearbyVendor);
                    }
                    else if (InputReader.Pressed(KeyCode.M))
                    {
                        OpenMap();
                    }
                    else if (InputReader.Pressed(KeyCode.C))
                    {
                        OpenChallenge();
                    }
                    else if (InputReader.Pressed(KeyCode.Escape))
                    {
                        OpenSettings();
                    }
                    break;
                case GameState.Challenge:
                    // C confirms as well, so the key that opened the prompt also accepts it.
                    if (InputReader.Pressed(KeyCode.Return) || InputReader.Pressed(KeyCode.KeypadEnter) || InputReader.Pressed(KeyCode.C))
                    {
                        ConfirmChallenge();
                    }
                    else if (InputReader.Pressed(KeyCode.Escape))
                    {
                        CancelChallenge();
                    }
                    break;
                case GameState.Shop:
                    if (InputReader.Pressed(KeyCode.Escape))
                        LeaveShop();
                    break;
                case GameState.DemoEnd:
                    if (InputReader.Pressed(KeyCode.Escape))
                        CloseDemoEnd();
                    break;
                case GameState.Vendor:
                    if (InputReader.Pressed(KeyCode.Escape))
                        LeaveVendor();
                    break;
                case GameState.ReturnToTown:
                    if (InputReader.Pressed(KeyCode.Return) || InputReader.Pressed(KeyCode.KeypadEnter))
                    {
                        ConfirmReturnToTown();
                    }
                    else if (InputReader.Pressed(KeyCode.Escape))
                    {
                        CancelReturnToTown();
                    }
                    break;
                case GameState.Death:
                    // Until a relic is picked, only keys 1 to 3 act. After that, only Enter acts.
                    // PickRelic ignores a number past the end of the offer.
                    if (!RelicPicked)
                    {
                        if (InputReader.Pressed(KeyCode.Alpha1)) PickRelic(0);
                        else if (InputReader.Pressed(KeyCode.Alpha2)) PickRelic(1);
                        else if (InputReader.Pressed(KeyCode.Alpha3)) PickRelic(2);
                    }
                    else if (InputReader.Pressed(KeyCode.Return) || InputReader.Pressed(KeyCode.KeypadEnter))
                    {
                        RiseAgain();
                    }
                    break;
                case GameState.Map:
                    if (InputReader.Pressed(KeyCode.M) || InputReader.Pressed(KeyCode.Escape))
                    {
                        CloseMap();
                    }
                    break;
                case GameState.Settings:
                    if (InputReader.Pressed(KeyCode.Escape))
                    {
                        CloseSettings();
                    }
                    break;
                case GameState.Inventory:
                    if (InputReader.Pressed(KeyCode.I) || InputReader.Pressed(KeyCode.Tab) || InputReader.Pressed(KeyCode.Escape))
                    {
                        CloseInventory();
                    }
                    break;

                case GameState.Shrine:
                    // Escape passes -1, which ChoosePact treats as declining the offer.
                    if (InputReader.Pressed(KeyCode.Alpha1)) ChoosePact(0);
                    else if (InputReader.Pressed(KeyCode.Alpha2)) ChoosePact(1);
                    else if (InputReader.Pressed(KeyCode.Escape)) ChoosePact(-1);
                    break;
            }
        }

        /// <summary>
        /// Closing the demo-end panel leaves the hero on the same boss floor. Zone does not
        /// advance.
        /// </summary>
        public void CloseDemoEnd()
        {
            if (State != GameState.DemoEnd) return;
            AudioManager.Play(Sfx.UiClose);
            EnterExplore();
        }

        /// <summary>
        /// LeaveRun saves before returning to the title.
        /// </summary>
        public void QuitFromDemoEnd()
        {
            if (State != GameState.DemoEnd) return;
            AudioManager.Play(Sfx.UiClick);
            LeaveRun();
        }

        public int Slot { get; private set; }

        public bool InTown { get; private set; }
        /// <summary>
        /// LoadTown rolls this when it is null. EnterCrypt, ConfirmReturnToTown and Die null it, so
        /// each new town visit gets new wares.
        /// </summary>
        public TownStock TownStock { get; private set; }
        public VendorDef NearbyVendor { get; private set; }
        public VendorDef Vendor { get; private set; }

        /// <summary>Where the hero is right now, in words: "Town" or the zone's name.</summary>
        public string PlaceName => InTown ? "Town" : Zones.Name(Zone);

        public OnlineRun OnlineRun { get; private set; }
        public bool OnlineGame { get; private set; }
        /// <summary>
        /// Set by the OnlineRun.Lost handler and consumed by Update. Starting or loading an online
        /// game clears any stale value.
        /// </summary>
        string onlineLostReason;
        public string TitleNotice { get; set; }

        /// <summary>Start a fresh run for the chosen class in town. Local save only.</summary>
        public void NewGame(ClassId classId, int slot, string heroName)
        {
            OnlineGame = false;
            BeginNewGame(classId, slot, heroName);
        }

        /// <summary>Start a fresh run on a server-backed account. The lock already belongs to the caller.</summary>
        public void NewOnlineGame(ClassId classId, int slot, string heroName, string lockToken)
        {
            // OnlineGame is set before BeginNewGame, so the Save at its end is queued to the
            // server and not written to the local slot.
            OnlineGame = true;
            onlineLostReason = null;
            OnlineRun.Begin(slot, lockToken);
            BeginNewGame(classId, slot, heroName);
        }

        /// <summary>
        /// Builds a fresh run in town. The fields are reset before StartRun because LoadTown reads
        /// TownStock (null means roll) and Meta.highestZone, and the new Hero is tied to the same
        /// new Meta.
        /// </summary>
        void BeginNewGame(ClassId classId, int slot, string heroName)
        {
            Slot = slot;
            RunSeed = System.Environment.TickCount;
            ChallengeFloors = 0;
            Shop = null;
            Meta = new MetaProgress();
            RelicOffer = null;
            TownStock = null;
            // Save runs last, after StartRun and AnnounceFloor, so the first save already holds
            // the town state.
            StartRun(Hero.Create(classId, heroName, Meta), zone: 1, shrineOpened: false, shrineUsed: false, town: true);
            AnnounceFloor("Welcome to town. Step into the portal to enter the crypt.");
            Save();
        }

        /// <summary>
        /// Resume a saved game. Returns false if the slot's file is gone, unreadable,
        /// or beyond the current demo cap.
        /// </summary>
        public bool LoadGame(int slot)
        {
            if (!SaveSystem.TryLoad(slot, out SaveData data)) return false;
            if (!Demo.Allows(data)) return false; // trial caps progress below the game's
            OnlineGame = false;                   // local save: releases any server lock
            return Resume(slot, data);
        }

        /// <summary>Resume an online account: the latest save held by the server, under the given lock.</summary>
        public bool LoadOnlineGame(int slot, string lockToken, SaveData data)
        {
            // Server data is rejected if it or its hero is missing, or if the demo cap forbids it.
            if (data == null || data.hero == null || !Demo.Allows(data)) return false;
            OnlineGame = true;
            onlineLostReason = null;
            OnlineRun.Begin(slot, lockToken);
            return Resume(slot, data);
        }

        private bool Resume(int slot, SaveData data)
        {
            Slot = slot;
            // A save whose runSeed is 0 gets a new seed here. That seed is saved at the end of
            // this method only if neither early return below is taken.
            bool createdAtLoad = data.runSeed == 0;
            RunSeed = createdAtLoad ? System.Environment.TickCount : data.runSeed;
            // Challenge skips carry over only if the saved zone is a boss floor. Otherwise the
            // boss empowerment count drops to 0.
            ChallengeFloors = Zones.IsBossFloor(data.zone) ? data.challenge : 0;
            // The loaded Meta is normalised and then assigned to the hero, so the hero and the
            // manager share one progress object.
            Meta = data.meta ?? new MetaProgress();
            Meta.Normalize();
            data.hero.meta = Meta;
            RelicOffer = null; // any unpicked relics resume from pendingRelics below
            TownStock = data.inTown ? data.townStock : null;
            // The floor snapshot is reused only in the crypt and only when it was taken on the
            // saved zone. Otherwise the floor is generated fresh from the seed.
            var floor = !data.inTown && data.floor != null && data.floor.zone == data.zone ? data.floor : null;
            // shrineOpened comes only from a matching floor snapshot. shrineUsed falls back to the
            // top-level save field when there is none.
            StartRun(data.hero, data.zone,
                floor != null && floor.shrineOpened,
                shrineUsed: floor != null ? floor.shrineUsed : data.shrineUsed,
                town: data.inTown);
            // Runs after StartRun because it needs the regenerated grid, mobs and player in place.
            if (floor != null) RestoreFloor(floor);
            Shop = null;
            // A saved shop for this zone reopens directly in the Shop state. Empty items are
            // removed from its stock first. No welcome message is shown.
            if (data.shop != null && data.shop.zone == data.zone && data.shop.stock != null)
            {
                data.shop.stock.RemoveAll(Item.IsNullOrEmpty);
                Shop = data.shop;
                State = GameState.Shop;
                return true;
            }
            // Unpicked relics put the player back on the death screen with the banked shard count
            // and fall zone from the save. The shop check above takes priority.
            if (data.pendingRelics != null && data.pendingRelics.Count > 0)
            {
                FellOnZone = data.fellOnZone;
                LastShards = data.lastShards;
                RelicOffer = data.pendingRelics.ToArray();
                RelicPicked = false;
                State = GameState.Death;
                return true;
            }
            AnnounceFloor("Welcome back. " + PlaceName + ".");
            if (createdAtLoad) Save(); // persist the generated seed so future loads match
            return true;
        }

        /// <summary>
        /// Settings overlay: pause the run, adjust the music/sound-effect volume,
        /// or quit to the title. Works from town or the crypt; a battle can not be
        /// paused this way. Closing returns to where it opened.
        /// </summary>
        public void OpenSettings()
        {
            // Settings open only from Explore, so settingsReturn is Explore whenever this path
            // sets it.
            if (State != GameState.Explore) return;
            settingsReturn = State;
            State = GameState.Settings;
            AudioManager.Play(Sfx.UiOpen);
        }

        public void CloseSettings()
        {
            if (State != GameState.Settings) return;
            // Closing returns to whatever state was recorded on opening.
            State = settingsReturn;
            AudioManager.Play(Sfx.UiClose);
        }

        GameState settingsReturn;

        /// <summary>True while the open settings overlay was reached from the crypt (and not the title).</summary>
        public bool SettingsOverRun => State == GameState.Settings && settingsReturn == GameState.Explore;

        /// <summary>Leave the current run: save it and go back to the title screen.</summary>
        public void QuitToTitle()
        {
            // Quitting is allowed only from a settings overlay opened over the run.
            if (!SettingsOverRun) return;
            LeaveRun();
        }

        /// <summary>
        /// Save runs before EnterTitle, because Save leaves out the floor snapshot once State is
        /// Title. It also runs before ClearMobs, so the snapshot still holds the monsters.
        /// </summary>
        void LeaveRun()
        {
            Save();
            Floor.ClearMobs();
            EnterTitle();
            if (OnlineGame)
            {
                OnlineGame = false; // nothing more flushes; the run is over from here
                // The End callback adds a warning notice only when the final online save was not
                // confirmed and no other notice or lost reason is already set.
                OnlineRun.End(() =>
                {
                    if (!OnlineRun.LastEndSaved && onlineLostReason == null && string.IsNullOrEmpty(TitleNotice))
                        TitleNotice = "Couldn't reach the server: the last few moments of that run weren't saved online.";
                });
            }
        }

        public void OpenMap()
        {
            if (State != GameState.Explore) return;
            State = GameState.Map;
            AudioManager.Play(Sfx.UiOpen);
        }

        public void CloseMap()
        {
            if (State != GameState.Map) return;
            State = GameState.Explore;
            AudioManager.Play(Sfx.UiClose);
        }

        public void OpenInventory()
        {
            if (State != GameState.Explore) return;
            State = GameState.Inventory;
            AudioManager.Play(Sfx.UiOpen);
        }

        public void CloseInventory()
        {
            if (State != GameState.Inventory) return;
            // Equipment may have changed, so health and mana are clamped to the newly derived caps
            // before the save.
            Hero.ClampVitals(Hero.Derive(Zone));
            State = GameState.Explore;
            AudioManager.Play(Sfx.UiClose);
            Save();
        }

        /// <summary>
        /// Follow the descend stairs: walk to the next floor of the zone, or through
        /// the big portal after a crypt's final floor.
        /// </summary>
        public void Descend()
        {
            // In town the descend stairs lead to the crypt through EnterCrypt.
            if (State != GameState.Explore) return;
            if (InTown)
            {
                EnterCrypt();
                return;
            }

            // A demon-shop floor offers its wares the moment you reach the stairs.
            if (DemonShop.IsShopFloor(Zone) && (Shop == null || Shop.zone != Zone))
            {
                OpenShop(DemonShop.Roll(Zone));
                return;
            }
            DescendNow();
        }

        /// <summary>
        /// Performs the descent once any shop is done. LeaveShop sets Explore before calling here
        /// so this guard passes.
        /// </summary>
        void DescendNow()
        {
            if (State != GameState.Explore) return;

            // Demo ends here with a tease: a boss floor from zone 10 on.
            if (Demo.Enabled && Zones.IsBossFloor(Zone) && Zone >= 10)
            {
                State = GameState.DemoEnd;
                AudioManager.Play(Sfx.UiOpen);
                return;
            }

            AudioManager.Play(Sfx.Descend);

            // A normal floor is swapped at once, with no transition screen.
            if (!Zones.IsBossFloor(Zone))
            {
                AnnounceFloor(GoDown(viaPortal: false));
                return;
            }

            // A boss floor goes through a portal transition titled for the next zone. The action
            // performs GoDown and stores its text, and onDone reads that text after returning to
            // Explore.
            int next = Zone + 1;
            State = GameState.Transition;
            string announce = null;
            transition.Play(Zones.TierNames[Zones.TierIndex(next)], "Floor " + Zones.FloorInTier(next),
                PortalTint,
                action: () => { announce = GoDown(viaPortal: true); },
                onDone: () => { EnterExplore(); AnnounceFloor(announce); });
        }

        /// <summary>
        /// Advances one zone and builds its floor. Challenge skips and any shop are cleared, the
        /// deepest zone is recorded, and vitals are set before the new floor loads.
        /// </summary>
        string GoDown(bool viaPortal)
        {
            Zone++;
            ChallengeFloors = 0;
            Shop = null;
            Meta.highestZone = Mathf.Max(Meta.highestZone, Zone);
            ArriveVitals();
            LoadFloor(shrineOpened: false, shrineUsed: false);
            // The note appears only on the first floor of any tier after the first, where
            // TierIndex is above 0 and FloorInTier is 1.
            string newZoneNote = Zones.TierIndex(Zone) > 0 && Zones.FloorInTier(Zone) == 1
                ? " New monsters roam here."
                : "";
            // Saves after LoadFloor, so the snapshot holds the new floor. The caller then shows
            // the returned text.
            Save();
            return (viaPortal ? "You step through the portal. " : "You descend. ")
                + Zones.Name(Zone) + newZoneNote;
        }

        /// <summary>Restore what the floor should hand back: a full refill, or just the caps where map regeneration is off.</summary>
        void ArriveVitals()
        {
            if (Hero.Derive(Zone).NoMapRegen) Hero.ClampVitals(Hero.Derive(Zone));
            else Hero.RestoreFully(Zone);
        }

        /// <summary>
        /// Saving with State already set to Shop writes the stock into SaveData, so a reload
        /// returns to the same wares.
        /// </summary>
        void OpenShop(ShopState shop)
        {
            Shop = shop;
            State = GameState.Shop;
            AudioManager.Play(Sfx.Enrage);
            Save();
        }

        /// <summary>
        /// The item must still be in the shop's stock. If the hero cannot pay the BuyPrice, it
        /// stays there and the denied sound plays.
        /// </summary>
        public void BuyFromDemon(Item item)
        {
            if (State != GameState.Shop || Shop == null || !Shop.stock.Contains(item)) return;
            if (!Hero.Buy(item, DemonShop.BuyPrice(item)))
            {
                AudioManager.Play(Sfx.Denied);
                return;
            }
            Shop.stock.Remove(item);
            AudioManager.Play(Sfx.Coins);
            Save();
        }

        /// <summary>
        /// Selling needs only the Shop state. The sold item is not added to the shop's stock.
        /// </summary>
        public void SellToDemon(Item item)
        {
            if (State != GameState.Shop || !Hero.Sell(item, DemonShop.SellPrice(item))) return;
            AudioManager.Play(Sfx.Coins);
            Save();
        }

        /// <summary>Leave the demon's shrine and continue down the stairs.</summary>
        public void LeaveShop()
        {
            // Clamps vitals, since purchases may change the caps, then sets Explore so
            // DescendNow's guard passes. Pending key presses are consumed before the descent.
            if (State != GameState.Shop) return;
            Hero.ClampVitals(Hero.Derive(Zone));
            State = GameState.Explore;
            InputReader.ConsumePresses();
            DescendNow();
        }

        /// <summary>
        /// Challenge Mode: open the skip-ahead prompt (
        /// <c>C</c>
        /// ). Walk into the current zone's boss room; the boss waits there.
        /// </summary>
        public void OpenChallenge()
        {
            // Challenge is offered only while exploring the crypt with at least one floor left
            // before the boss.
            if (State != GameState.Explore || InTown || FloorsToBoss <= 0) return;
            State = GameState.Challenge;
            AudioManager.Play(Sfx.UiOpen);
        }

        public void CancelChallenge()
        {
            if (State != GameState.Challenge) return;
            State = GameState.Explore;
            AudioManager.Play(Sfx.UiClose);
        }

        /// <summary>
        /// Jumps straight to the zone's boss floor. Each skipped floor makes the boss stronger and
        /// its rewards larger.
        /// </summary>
        public void ConfirmChallenge()
        {
            if (State != GameState.Challenge) return;

            // Captured before Zone changes, because FloorsToBoss is computed from the current
            // Zone.
            int towardsBoss = FloorsToBoss;
            State = GameState.Transition;
            AudioManager.Play(Sfx.Enrage);
            // The percentage shown is the stat multiplier above 1, rounded. For example, a
            // multiplier of 1.35 shows +35.
            int pct = Mathf.RoundToInt((BossChallenge.StatMult(towardsBoss) - 1f) * 100f);
            transition.Play("The " + Enemies.BossFor(Zone).Name + " awaits",
                Zones.Name(BossChallenge.BossZone(Zone)) + "  -  " + towardsBoss + (towardsBoss == 1 ? " floor" : " floors") + " skipped, boss +" + pct + "% stronger",
                ChallengeTint,
                action: () =>
                {
                    // After the boss floor loads, the player is moved to the challenge arrival
                    // point instead of the usual start. Memory is invalidated because the hero has
                    // moved.
                    Zone = BossChallenge.BossZone(Zone);
                    // StartBattle later reads this to empower any boss in the fight.
                    ChallengeFloors = towardsBoss;
                    Meta.highestZone = Mathf.Max(Meta.highestZone, Zone);
                    ArriveVitals();
                    LoadFloor(shrineOpened: false, shrineUsed: false);
                    Player.PlaceAt(Floor.ChallengeArrival());
                    Memory.Invalidate();
                    FollowHero();
                    Save();
                },
                onDone: () =>
                {
                    EnterExplore();
                    // The reward multiplier is formatted with "0.#", so 1.5 shows as 1.5 and 2.0
                    // shows as 2.
                    ShowMessage("You challenge the " + Enemies.BossFor(Zone).Name + ". It swells with power: +" + pct + "% health and damage, x"
                        + BossChallenge.RewardMult(towardsBoss).ToString("0.#") + " rewards.", 5f);
                });
        }

        /// <summary>
        /// The map memory is invalidated because a door has opened. Saving keeps the opened state
        /// if the game reloads.
        /// </summary>
        public void OnShrineUnsealed()
        {
            Memory.Invalidate();
            AudioManager.Play(Sfx.Descend);
            ShowMessage("A hidden mechanism clicks. Somewhere, a sealed door grinds open.", 5f);
            Save();
        }

        /// <summary>
        /// Open the pact offer at the unsealed shrine, if it hasn't been sworn yet.
        /// </summary>
        public void OpenShrineChoice()
        {
            // Offered only after the switch opens the shrine and before a pact is sworn. The offer
            // draws from Secrets.For with stream 2. The layout uses 6 and the switch cell 3, so
            // these draws stay separate.
            if (State != GameState.Explore || Secret == null || !Secret.Opened || Secret.Used) return;
            PactOffer = Pacts.Offer(Secrets.For(RunSeed, Zone, 2), Hero.pacts);
            State = GameState.Shrine;
            AudioManager.Play(Sfx.Spell);
        }

        public void ChoosePact(int index)
        {
            if (State != GameState.Shrine)
            {
                return;
            }
            // State returns to Explore before the index check, so declining and any bad index both
            // close the panel. The shrine stays unused and can be opened again.
            State = GameState.Explore;
            if (index < 0 || PactOffer == null || index >= PactOffer.Length)
            {
                AudioManager.Play(Sfx.UiClose);
                return;
            }
            PactDef pact = PactOffer[index];
            Hero.pacts.Add(pact.Id);
            Secret.MarkUsed();
            // The new pact can change the derived stats, so health and mana are clamped to the new
            // caps.
            Hero.ClampVitals(Hero.Derive(Zone));
            AudioManager.Play(Sfx.LevelUp);
            ShowMessage("You swear the " + pact.Name + ": " + pact.Boon + ", but " + pact.Bane.ToLowerInvariant() + ".", 5f);
            Save();
        }

        public bool MessageVisible => MessageAge < messageDuration;

        public void ShowMessage(string text, float seconds = MessageSeconds)
        {
            // A new message replaces any current one and restarts its age.
            Message = text;
            MessageAge = 0f;
            messageDuration = seconds;
        }

        /// <summary>
        /// While the floor has an active, unused secret, the floor text is followed by a
        /// class-specific hint and stays up for HintSeconds.
        /// </summary>
        void AnnounceFloor(string text)
        {
            if (Secret != null && Secret.Active && !Secret.Used)
                ShowMessage(text + "\n" + Secrets.Hint(Hero.classId, RunSeed, Zone), HintSeconds);
            else
                ShowMessage(text);
        }

        /// <summary>
        /// Builds the crypt floor for the current Zone. The layout seed comes from stream 6 of
        /// RunSeed and Zone, so the same run and zone rebuild the same layout. Boss floors get a
        /// portal, and a shrine is generated when the seed gives this floor a secret.
        /// </summary>
        void LoadFloor(bool shrineOpened, bool shrineUsed)
        {
            InTown = false;
            bool hasSecret = Secrets.FloorHasSecret(RunSeed, Zone);
            // The run seed fixes each floor's layout.
            int layoutSeed = Secrets.For(RunSeed, Zone, 6).Next();
            Map.Generate(layoutSeed, Zones.FloorInTier(Zone), hasSecret, Zones.IsBossFloor(Zone), ZoneArt.ForZone(Zone));
            // The player, memory, mob director, secret and gate are pointed at the new grid in
            // this order. The gate and the camera follow use the new start cell and map size.
            Player.SetGrid(Map.Grid);
            Memory.Reset(Map.Grid);
            Map.KeepVisible(Player.transform);
            Floor.BeginFloor(Zone);
            SetUpSecret(shrineOpened, shrineUsed);
            gate.Place(Map.Grid.CellCenter(Map.Grid.PlayerStart));
            FollowHero();
        }

        /// <summary>
        /// Town is always zone 1 with no challenge skips and no shop. Its stock is rolled only if
        /// none is held, scaled by Meta.highestZone, or 1 when Meta is null.
        /// </summary>
        void LoadTown()
        {
            InTown = true;
            Zone = 1;
            ChallengeFloors = 0;
            Shop = null;
            if (TownStock == null)
                TownStock = TownVendors.Roll(Meta != null ? Meta.highestZone : 1);
            NearbyVendor = null;
            Map.GenerateTown();
            Player.SetGrid(Map.Grid);
            Memory.Reset(Map.Grid);
            // Memory is fully revealed, so the town has no fog.
            Memory.RevealAll();
            Map.KeepVisible(Player.transform);
            Floor.BeginTown();
            // The shrine secret is switched off in town and the return gate is hidden.
            Secret.Configure(false, Vector2.zero, false, false);
            gate.Hide();
            FollowHero();
        }

        /// <summary>
        /// Every trip from town starts a new run seed at zone 1, so each trip gets new layouts,
        /// secrets and pact offers. The town stock is dropped so the next visit rerolls it.
        /// </summary>
        void EnterCrypt()
        {
            AudioManager.Play(Sfx.Descend);
            State = GameState.Transition;
            string announce = null;
            transition.Play(Zones.TierNames[0], "Floor 1", PortalTint,
                action: () =>
                {
                    RunSeed = System.Environment.TickCount;
                    TownStock = null;
                    Zone = 1;
                    ChallengeFloors = 0;
                    Shop = null;
                    // Here the floor loads before the vitals are set. GoDown does these in the
                    // reverse order.
                    LoadFloor(shrineOpened: false, shrineUsed: false);
                    ArriveVitals();
                    Save();
                    announce = "You step through the portal. " + Zones.Name(Zone) + ". Find the stairs down.";
                },
                onDone: () => { EnterExplore(); AnnounceFloor(announce); });
        }

        public void OfferReturnToTown()
        {
            // Offered only in the crypt.
            if (State != GameState.Explore || InTown) return;
            State = GameState.ReturnToTown;
            AudioManager.Play(Sfx.UiOpen);
        }

        public void CancelReturnToTown()
        {
            if (State != GameState.ReturnToTown) return;
            AudioManager.Play(Sfx.UiClose);
            EnterExplore();
        }

        /// <summary>
        /// Converts a vendor's door position from pixels to world units, with Y negated because the
        /// map runs downward from 0. With PixelsPerUnit 16, a door at (32, 48) maps to (2, -3).
        /// </summary>
        public static Vector2 VendorSpot(VendorDef v) => new Vector2(v.DoorX / SpriteSheet.PixelsPerUnit, -v.DoorY / SpriteSheet.PixelsPerUnit);

        /// <summary>
        /// Returns the closest vendor within VendorReach of the feet. On equal distances the later
        /// entry in TownVendors.All wins, because of the &lt;=. With doors at 0.8 and 0.5, the 0.5
        /// door is chosen.
        /// </summary>
        VendorDef FindNearbyVendor()
        {
            VendorDef found = null;
            float best = VendorReach;
            var feet = Player.Feet;
            for (int i = 0; i < TownVendors.All.Length; i++)
            {
                var v = TownVendors.All[i];
                float d = Vector2.Distance(feet, VendorSpot(v));
                if (d <= best) { best = d; found = v; }
            }
            return found;
        }

        public void OpenVendor(VendorDef vendor)
        {
            if (State != GameState.Explore || !InTown || vendor == null) return;
            Vendor = vendor;
            State = GameState.Vendor;
            AudioManager.Play(Sfx.UiOpen);
        }

        /// <summary>
        /// This vendor's wares from the town stock; an empty list if there are none.
        /// </summary>
        public List<Item> VendorWares()
        {
            // Returns the stock's own list, so BuyFromVendor's Remove changes the town stock that
            // Save writes. With no vendor, stock or entry, a new empty list is returned and
            // nothing persists.
            var stock = Vendor != null && TownStock != null ? TownStock.For(Vendor.Id) : null;
            return stock != null ? stock.items : new List<Item>();
        }

        public void BuyConsumable(ConsumableDef def, int amount)
        {
            if (State != GameState.Vendor || Vendor == null || def == null)
                return;
            // A consumable can be bought only from a vendor whose Consumables list holds its id.
            if (System.Array.IndexOf(Vendor.Consumables, def.Id) < 0)
                return;

            // The amount taken is the smallest of the request, the carry room and what the gold
            // covers. With price 30, 100 gold and 2 slots of room, a request for 5 takes 2 and
            // costs 60. At price 0, gold does not limit the amount.
            int price = ConsumablePrice(def);
            int room = Consumables.MaxCarried - Consumables.Count(Hero, def.Id);
            int affordable = price > 0 ? Hero.gold / price : amount;
            int take = Mathf.Min(amount, room, affordable);
            // Zero or less, from a full pack, empty purse or non-positive request, is denied
            // without charge.
            if (take <= 0)
            {
                AudioManager.Play(Sfx.Denied);
                return;
            }
            Hero.gold -= take * price;
            Consumables.Add(Hero, def.Id, take);
            AudioManager.Play(Sfx.Coins);
            Save();
        }

        /// <summary>What the vendor asks for this consumable, scaled by the deepest zone reached.</summary>
        public int ConsumablePrice(ConsumableDef def) =>
            Consumables.Price(def, Meta != null ? Meta.highestZone : 1);

        public void BuyFromVendor(Item item)
        {
            // The item must be among the open vendor's current wares, and TownVendors.Price must
            // be payable, for the purchase to happen.
            if (State != GameState.Vendor) return;
            var stock = VendorWares();
            if (!stock.Contains(item)) return;
            if (!Hero.Buy(item, TownVendors.Price(item)))
            {
                AudioManager.Play(Sfx.Denied);
                return;
            }
            stock.Remove(item);
            AudioManager.Play(Sfx.Coins);
            Save();
        }

        public void LeaveVendor()
        {
            if (State != GameState.Vendor) return;
            // Vendor is cleared so VendorWares returns an empty list until another vendor opens.
            Vendor = null;
            AudioManager.Play(Sfx.UiClose);
            EnterExplore();
        }

        /// <summary>
        /// Returning home goes through the town transition. In the action, LoadTown has already
        /// reset Zone to 1 before RestoreFully and Save run.
        /// </summary>
        public void ConfirmReturnToTown()
        {
            if (State != GameState.ReturnToTown) return;
            AudioManager.Play(Sfx.Descend);
            State = GameState.Transition;
            transition.Play("Town", "", TownTint,
                action: () =>
                {
                    TownStock = null; // fresh stock on every return
                    LoadTown();
                    Hero.RestoreFully(Zone);
                    Save();
                },
                onDone: () => { EnterExplore(); AnnounceFloor("You return to town with everything you carried. The portal leads back to the Crypt's first floor."); });
        }

        /// <summary>
        /// A floor holds a secret only if the seed says so and the generated map actually has a
        /// shrine. The switch cell comes from stream 3, at least SecretMinDistance from the player
        /// start. If no such cell is found, the floor has no secret.
        /// </summary>
        void SetUpSecret(bool opened, bool used)
        {
            // The seed decides, per floor, which floors hold a secret.
            bool hasSecret = Secrets.FloorHasSecret(RunSeed, Zone) && Map.HasShrine;
            Vector2 switchPosition = Vector2.zero;
            if (hasSecret)
            {
                Vector2 start = Map.Grid.CellCenter(Map.Grid.PlayerStart);
                hasSecret = Map.Grid.TryRandomFloorCell(Secrets.For(RunSeed, Zone, 3), start, SecretMinDistance, out Vector2Int cell);
                switchPosition = Map.Grid.CellCenter(cell);
            }
            Secret.Configure(hasSecret, switchPosition, opened, used);
        }

        /// <summary>
        /// Handles a lost battle. Shards are banked into Meta before the new hero is created. Then
        /// a relic offer is drawn from an unseeded Random, a hero of the same class and name is
        /// made on the same Meta, and the game moves to town in the Death state.
        /// </summary>
        void Die()
        {
            // Bank this run's soul shards before the next hero is made.
            FellOnZone = Zone;
            // totalKills lives in Meta and is not reset here, so the shard count uses kills from
            // every run so far.
            LastShards = MetaProgress.ShardsFor(Zone, Meta.totalKills);
            Meta.soulShards += LastShards;
            Meta.totalRuns++;

            RelicOffer = MetaProgress.OfferRelics(new System.Random());
            RelicPicked = false;
            var fallen = Hero;
            Hero = Hero.Create(fallen.classId, fallen.name, Meta);
            TownStock = null;
            LoadTown();
            Hero.RestoreFully(Zone);
            State = GameState.Death;
            // The Death state is set before saving, so pendingRelics is written and a reload
            // returns to the relic choice.
            Save(); // slot now holds the reliquary-ready hero
        }

        public void PickRelic(int index)
        {
            // Only one relic can be picked per death, and the index must fall within the offer.
            if (State != GameState.Death || RelicPicked || RelicOffer == null || index < 0 || index >= RelicOffer.Length) return;
            Meta.PickRelic(RelicOffer[index]);
            RelicPicked = true;
            // The relic can change the derived stats, so the fresh hero is restored again to the
            // new caps.
            Hero.RestoreFully(Zone);
            AudioManager.Play(Sfx.LevelUp);
            Save();
        }

        public void BuyPerk(string id)
        {
            // Also plays the denied sound when called outside the Death state.
            if (State != GameState.Death || !Meta.BuyPerk(id)) { AudioManager.Play(Sfx.Denied); return; }
            // Gold is overwritten, not added to.
            Hero.gold = Meta.StartingGold; // the fresh hero starts with the perk's gold
            Hero.RestoreFully(Zone);
            AudioManager.Play(Sfx.Coins);
            Save();
        }

        public void ToggleRelic(string id)
        {
            if (State != GameState.Death || !Meta.ToggleRelic(id)) { AudioManager.Play(Sfx.Denied); return; }
            Hero.RestoreFully(Zone);
            AudioManager.Play(Sfx.Equip);
            Save();
        }

        /// <summary>
        /// Needs a relic to be picked first. Clearing RelicOffer keeps later saves free of pending
        /// relics. The hero is already in town from Die.
        /// </summary>
        public void RiseAgain()
        {
            if (State != GameState.Death || !RelicPicked) return;
            RelicOffer = null;
            Hero.RestoreFully(Zone);
            EnterExplore();
            AnnounceFloor("You rise again in town. Step into the portal to descend once more.");
            Save();
        }

        void RestoreFloor(FloorState saved)
        {
            var grid = Map.Grid;
            // If the saved size differs from the regenerated grid, the saved monsters, player
            // position and discovered tiles are all skipped, and the fresh floor stands.
            if (saved.width != grid.Width || saved.height != grid.Height)
                return; // seed/generator changed since this floor was saved; start fresh

            // Saved monsters are handed back only when the list is non-empty.
            if (saved.monsters != null && saved.monsters.Count > 0)
                Floor.Restore(saved.monsters);

            Player.PlaceAt(saved.playerPosition);
            Player.RestoreMotion(saved.playerFacing, saved.dodgeCooldown);

            if (!string.IsNullOrEmpty(saved.discovered))
                Memory.Import(saved.discovered);
            // Invalidated after the import so the restored discovery shows.
            Memory.Invalidate();
            FollowHero();
        }

        /// <summary>
        /// Records the grid size for RestoreFloor's size check and the zone for Resume's zone
        /// match, together with the player, memory, shrine and monster state.
        /// </summary>
        FloorState CaptureFloor()
        {
            var grid = Map.Grid;
            return new FloorState
            {
                zone = Zone,
                width = grid.Width,
                height = grid.Height,
                playerPosition = Player.Feet,
                playerFacing = Player.Facing,
                dodgeCooldown = Player.DodgeCooldown,
                discovered = Memory.Export(),
                shrineOpened = Secret != null && Secret.Opened,
                shrineUsed = Secret != null && Secret.Used,
                monsters = new List<MobState>(Floor.Capture()),
            };
        }

        void OnApplicationQuit()
        {
            // Nothing is saved from the title. An online run is skipped here; its saves go to the
            // server through Save's queue.
            if (State == GameState.Title) return;
            // An online run does not write a local save here.
            if (!OnlineGame) Save();
        }

        /// <summary>A window event can land while the OS is about to take the process away: save now rather than wait on a quit callback that may not come.</summary>
        public void SaveBeforeQuit()
        {
            if (State != GameState.Title) Save();
        }

        /// <summary>
        /// Hides the player and points the camera at the current map's start cell.
        /// </summary>
        void EnterTitle()
        {
            State = GameState.Title;
            Player.gameObject.SetActive(false);
            Cam.LookAt(Map.Grid.CellCenter(Map.Grid.PlayerStart), ExploreViewHeightPx);
        }

        /// <summary>
        /// Hero and Zone are set before the floor or town loads, because both loaders read Zone.
        /// Vitals are clamped afterwards, once the derived stats for that zone apply. Callers such
        /// as Resume may change State again after this returns.
        /// </summary>
        void StartRun(Hero hero, int zone, bool shrineOpened, bool shrineUsed, bool town)
        {
            Hero = hero;
            Zone = zone;
            Player.gameObject.SetActive(true);
            Player.SetArt(CharacterArtLibrary.Get(hero.Class.ArtId));
            if (town)
            {
                LoadTown();
            }
            else
            {
                LoadFloor(shrineOpened, shrineUsed);
            }
            Hero.ClampVitals(Hero.Derive(Zone));
            EnterExplore();
        }

        void EnterExplore()
        {
            State = GameState.Explore;
            // Pending presses are consumed so keys from the closing panel do not act on the
            // explore view.
            InputReader.ConsumePresses();
            FollowHero();
        }

        void FollowHero()
        {
            // Keeps the camera within the map, which spans y from -Size.y up to 0. A 40 by 30 map
            // gives a rect from (0, -30), 40 wide and 30 high.
            var bounds = new Rect(0f, -Map.Size.y, Map.Size.x, Map.Size.y);
            Cam.Follow(Player.transform, bounds, ExploreViewHeightPx);
        }

        /// <summary>
        /// The mobs in the current fight, kept from StartBattle until OnBattleEnded so the outcome
        /// applies to exactly those mobs.
        /// </summary>
        readonly List<MobController> battleMobs = new List<MobController>();

        /// <summary>Touching a mob pulls it and the nearest others around it into one fight.</summary>
        public void StartBattle(MobController mob)
        {
            if (State != GameState.Explore) return;
            battleMobs.Clear();
            // The touched mob and others within GroupRadius of its feet are gathered, up to
            // BattleSimulation.MaxEnemies. Their definitions become the foe list.
            battleMobs.AddRange(Floor.Gather(mob, mob.Feet, GroupRadius, BattleSimulation.MaxEnemies));
            var foes = new List<EnemyDef>();
            foreach (var m in battleMobs) foes.Add(m.Def);
            State = GameState.Battle;
            AudioManager.Play(Sfx.BattleStart);
            Battle.Begin(Hero, foes, Zone, CharacterArtLibrary.Get(Hero.Class.ArtId), OnBattleEnded);
            // On a challenge floor, bosses in the fight are empowered by the number of floors
            // skipped.
            if (ChallengeFloors > 0) Battle.Sim.EmpowerBosses(ChallengeFloors);
            Cam.LookAt(Battle.CameraFocus, BattleViewHeightPx);
        }

        void OnBattleEnded(BattleOutcome outcome, RewardSummary rewards)
        {
            // The fought mobs are copied and the list is cleared first. Explore is entered before
            // the outcome is handled, so Die can still switch to Death.
            var fought = new List<MobController>(battleMobs);
            battleMobs.Clear();
            EnterExplore();
            switch (outcome)
            {
                case BattleOutcome.Victory:

                    // Every mob in the fight counts toward Meta.totalKills, the figure later used
                    // for soul shards.
                    Meta.totalKills += fought.Count;
                    bool bossFell = false;
                    foreach (var mob in fought)
                    {
                        if (mob != null && mob.IsBoss) bossFell = true;
                        Floor.Remove(mob);
                    }

                    // Messages are chosen in order: empowered boss, boss, level up, several foes.
                    // Killing the empowered boss ends the challenge bonus. A single ordinary kill
                    // without a level shows nothing.
                    if (bossFell && ChallengeFloors > 0)
                    {
                        ShowMessage("The empowered " + Enemies.BossFor(Zone).Name + " falls! The portal is open.", 5f);
                        ChallengeFloors = 0;
                    }
                    else if (bossFell)
                    {
                        ShowMessage("The " + Enemies.BossFor(Zone).Name + " falls. The portal is open.");
                    }
                    else if (rewards != null && rewards.LevelsGained > 0)
                    {
                        ShowMessage("Level up! You are now level " + Hero.level + ".");
                    }
                    else if (fought.Count > 1)
                    {
                        ShowMessage("You cut down " + fought.Count + " foes.");
                    }
                    break;
                case BattleOutcome.Defeat:
                    // Die saves on its own, so this case returns before the shared Save below.
                    Die();
                    return;
                case BattleOutcome.Fled:

                    foreach (var mob in fought)
                    {
                        // Each fled mob is stunned for FleeGraceSeconds so it does not start
                        // another fight at once.
                        if (mob != null) mob.Stun(FleeGraceSeconds);
                    }
                    AudioManager.Play(Sfx.Flee);

                    ShowMessage("You got away.");
                    break;
            }
            Save();
        }

        /// <summary>
        /// Health regains 2% of max per second unless stats forbid map regeneration. Mana regains a
        /// flat 5 per second. With MaxHp 200 that is 4 health per second, so a full refill from 0
        /// takes 50 seconds.
        /// </summary>
        void RegenerateOnMap(float dt)
        {
            var stats = Hero.Derive(Zone);
            if (!stats.NoMapRegen)
                Hero.hp = Mathf.Min(stats.MaxHp, Hero.hp + stats.MaxHp * 0.02f * dt);
            Hero.mana = Mathf.Min(stats.MaxMana, Hero.mana + 5f * dt);
        }

        void Save()
        {
            // There is no hero before the first run, so nothing is saved.
            if (Hero == null) return; // quit before any run began
            // An online run whose lock has ended writes nothing, not even locally.
            if (OnlineGame && !OnlineRun.Active) return; // lock lost: nothing server-side to write to
            // The floor snapshot is left out at the title and in town. The shop is included only
            // while it is open, and relics only while they are still unpicked.
            var data = new SaveData
            {
                zone = Zone,
                hero = Hero,
                runSeed = RunSeed,
                shrineOpened = Secret != null && Secret.Opened,
                shrineUsed = Secret != null && Secret.Used,
                inTown = InTown,
                townStock = InTown ? TownStock : null,
                floor = State == GameState.Title || InTown ? null : CaptureFloor(),
                challenge = ChallengeFloors,
                shop = State == GameState.Shop ? Shop : null,
                meta = Meta,
                pendingRelics = State == GameState.Death && !RelicPicked && RelicOffer != null ? new List<string>(RelicOffer) : null,
                fellOnZone = FellOnZone,
                lastShards = LastShards,
            };
            // Online: the save goes to the server instead of the local slot.
            if (OnlineGame) { OnlineRun.Queue(SaveSystem.ToJson(data, false)); return; }
            SaveSystem.Save(Slot, data);
        }

        /// <summary>
        /// Reuses the main camera, or creates one tagged MainCamera, and adds an AudioListener and
        /// PixelCamera only if they are missing.
        /// </summary>
        static PixelCamera SetUpCamera()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            }
            if (cam.GetComponent<AudioListener>() == null)
            {
                cam.gameObject.AddComponent<AudioListener>();
            }
            var pixelCam = cam.GetComponent<PixelCamera>();
            return pixelCam != null ? pixelCam : cam.gameObject.AddComponent<PixelCamera>();
        }
    }
}
