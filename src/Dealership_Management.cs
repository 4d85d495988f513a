/*
 * Runs as a game script that builds the dealership menu tree, loads saved state, puts dealership
 * and premium-location markers on the map, and draws a full-screen premium preview overlay. The
 * constructor builds the menu pool first, then loads data files from a folder under the user's
 * Documents directory. It refreshes the menus and blips that depend on that data, and only after
 * that subscribes to the tick, key and abort events. Most runtime state lives in fields shared by
 * all methods, many of them dictionaries keyed by dealership name. Blips are created or moved to
 * match the stored entrances, and stale ones are deleted. The overlay draws its feature list each
 * frame and adds an exit prompt once one second has passed since it opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using NativeUI;
using Font = System.Drawing.Font;

public partial class Dealership_Management : Script
{
    /// <summary>
    /// Address opened in the default browser when the upgrade item in the upgrade submenu is
    /// selected.
    /// </summary>
    private const string PremiumUpgradeUrl =
        "https://store.example/products/dealership-management-premium-edition/";

    /// <summary>
    /// Kept as a field, unlike the other main-menu items, so it can be referenced after the
    /// constructor has finished.
    /// </summary>
    private UIMenuItem premiumFeaturesMenuItem;

    /// <summary>
    /// Distance in world units. The notice appears when the player is at or within this distance of
    /// a location, because the comparison uses &lt;=.
    /// </summary>
    private const float PremiumLocationProximity = 25f;

    /// <summary>
    /// Every menu is registered here. Menus made with AddSubMenu are added by that call itself, and
    /// the rest are added explicitly right after they are constructed.
    /// </summary>
    private MenuPool _menuPool;

    /// <summary>
    /// Top-level, skill and service menus are all created in the constructor. Only some are bound
    /// to parent items there.
    /// </summary>
    private UIMenu mainMenu;
    private UIMenu manageMenu;
    private UIMenu createDealershipMenu;
    private UIMenu settingsMenu;
    private UIMenu dealerCoreMenu;
    private UIMenu missionsMenu;
    private UIMenu skillsMenu;
    private UIMenu dealerSkillMenu;
    private UIMenu bargainSkillMenu;
    private UIMenu snatcherSkillMenu;
    private UIMenu servicesMenu;
    private UIMenu cctvMenu;
    private UIMenu guardMenu;
    // The handlers of the shared CCTV and guard menus, replaced (not added to) on each open.
    private MenuOpenEvent cctvMenuOpenHandler;
    private MenuOpenEvent guardMenuOpenHandler;
    private CheckboxChangeEvent cctvCheckboxHandler;
    private ItemSelectEvent guardItemSelectHandler;
    // The service submenus that already have their Free/Paid/Remove handler.
    private readonly HashSet<UIMenu> wiredServiceSubMenus = new HashSet<UIMenu>();
    /// <summary>
    /// Mission category menus are created and pooled in the constructor, and each repopulates
    /// itself through its OnMenuOpen handler.
    /// </summary>
    private UIMenu rideRevenueMenu;
    private UIMenu garageGrowthMenu;
    private UIMenu revenueRiseMenu;
    private UIMenu defenseMenu;
    private UIMenu miscMissionsMenu;

    /// <summary>
    /// These are computed properties, so each access rebuilds the path from docBase.
    /// </summary>
    private string statsFile => Path.Combine(docBase, "dealer_stats.txt");
    private string dealersFile => Path.Combine(docBase, "dealerships.txt");
    private string entrancesFile => Path.Combine(docBase, "dealership_entrances.txt");
    private string slotsFile => Path.Combine(docBase, "dealership_slots.txt");
    private string statusFile => Path.Combine(docBase, "dealership_status.txt");
    private string settingsFile => Path.Combine(docBase, "settings.txt");
    private string servicesFile => Path.Combine(docBase, "dealership_services.txt");
    private string moneyFile => Path.Combine(docBase, "money.txt");
    private string savedVehiclesFile => Path.Combine(docBase, "saved_vehicles.txt");

    // Premium overlay state
    private bool showingPremiumFeatures = false;
    private bool premiumFeaturesSubtitleShown = false;
    private int premiumFeaturesStartTime = 0;

    /// <summary>
    /// Drawn top to bottom, 0.075 screen height apart from 0.17. With these nine entries the last
    /// title sits at 0.77 and its description at 0.80, clear of the footer at 0.938.
    /// </summary>
    private readonly List<PremiumFeatureInfo> premiumFeaturesList = new List<PremiumFeatureInfo>
    {
        new PremiumFeatureInfo("Drag Race", "Compete in straight-line drag races with cash or pink slip bets."),
        new PremiumFeatureInfo("Car Auction", "Join live vehicle auctions and outbid NPCs for rare, exotic cars."),
        new PremiumFeatureInfo("Illegal Car Import System", "Order black market vehicle shipments with real police raid risk."),
        new PremiumFeatureInfo("Modern UI/Menu System", "A fully redesigned, customizable menu with themes and animations."),
        new PremiumFeatureInfo("Multi-Language System", "Switch dialogue, messages, names and blips between 20 languages."),
        new PremiumFeatureInfo("Real CCTV Camera System", "Place physical CCTV cameras and monitor a live security grid."),
        new PremiumFeatureInfo("Cinematic Negotiation Camera", "Enjoy cinematic camera angles while negotiating with customers."),
        new PremiumFeatureInfo("Modern Input Boxes", "Sleek in-game text input UI instead of the default system dialog."),
        new PremiumFeatureInfo("More Missions", "Extra missions tied to Auctions, Imports, and Drag Racing."),
    };

    /// <summary>
    /// Each entry gets a long-range map blip on construction, and its BlipRef is set to that blip
    /// when creation succeeds.
    /// </summary>
    private readonly List<PremiumLocationInfo> premiumLocations = new List<PremiumLocationInfo>
    {
        new PremiumLocationInfo("Drag Race", new Vector3(-884.9245f, -2717.786f, 13.8285f), BlipSprite.RaceCar, BlipColor.Red),
        new PremiumLocationInfo("Car Auction", new Vector3(-1267.627f, -1611.634f, 4.0873f), BlipSprite.PersonalVehicleCar, BlipColor.Yellow),
        new PremiumLocationInfo("Illegal Car Import", new Vector3(-456.1534f, -2265.24f, 8.5152f), BlipSprite.Garage, BlipColor.Green),
    };

    /// <summary>
    /// Entrance positions keyed by dealership name. The blip code compares these keys ignoring
    /// case.
    /// </summary>
    private Dictionary<string, Vector3> dealershipEntrances = new Dictionary<string, Vector3>();

    private Dictionary<string, bool> entranceChangePending = new Dictionary<string, bool>();
    private Dictionary<string, bool> dealershipOpenStatus = new Dictionary<string, bool>();
    /// <summary>
    /// Only this dictionary ignores case, so blip lookups match a name regardless of its
    /// capitalisation.
    /// </summary>
    private Dictionary<string, Blip> dealershipBlips = new Dictionary<string, Blip>(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, UIMenuItem> dealershipStatusItems = new Dictionary<string, UIMenuItem>();
    private Dictionary<string, List<ParkingSlot>> parkingSlots = new Dictionary<string, List<ParkingSlot>>();

    /// <summary>
    /// Uniform size applied to all three axes of a drawn marker.
    /// </summary>
    private readonly Vector3 markerScale = new Vector3(0.6f, 0.6f, 0.6f);

    /// <summary>
    /// Tracks the parking slot the player is currently near, its dealership, and whether the player
    /// has already been notified about it.
    /// </summary>
    private ParkingSlot nearbySlot = null;
    private string nearbySlotDealership = null;
    private bool nearbyNotified = false;

    /// <summary>
    /// Four cost tiers, the first of which is free.
    /// </summary>
    private readonly int[] newDealershipCosts = new[] { 0, 5000, 20000, 50000 };

    private List<CustomerInfo> customers = new List<CustomerInfo>();
    /// <summary>
    /// The constructor seeds this with the current game time and draws the first delay, so the
    /// first spawn waits a full random interval after load.
    /// </summary>
    private int lastCustomerSpawnTime = 0;
    private int nextCustomerSpawnDelay = 0;

    /// <summary>
    /// Negotiation state: the customer, the slot, the offered price, when the offer is revealed,
    /// when activity last happened, and how many attempts failed.
    /// </summary>
    private bool negotiationActive = false;
    private CustomerInfo negotiationCustomer = null;
    private ParkingSlot negotiationSlot = null;
    private int negotiationOfferedPrice = 0;
    private bool negotiationOfferShown = false;
    private int negotiationOfferRevealTime = 0;
    private int negotiationLastActivityTime = 0;
    private int negotiationFailedAttempts = 0;

    /// <summary>
    /// Lines of the current exchange and the position reached in them. The delays are in
    /// milliseconds.
    /// </summary>
    private List<string> negotiationDialogue = null;
    private int negotiationDialogueIndex = 0;
    private int negotiationNextDialogueTime = 0;
    private readonly int[] negotiationDelays = new[] { 600, 800, 700 };

    /// <summary>
    /// Pools of lines for each stage of a customer exchange, including greetings, bargaining,
    /// farewells and walk-outs.
    /// </summary>
    private readonly string[] customerOpenings = new[] {
        "Is this one still available?",
        "I like this model — is it for sale?",
        "Hey, Seller — that car looks clean.",
        "What's the condition on this one?"
    };
    private readonly string[] customerBargains = new[] {
        "Hmm, that's a bit high. Can you go lower?",
        "Can we make that cheaper?",
        "Any chance of a discount?",
        "I was hoping to pay less."
    };
    private readonly string[] sellerReplies = new[] {
        "It's been detailed and set at this price.",
        "The price reflects its condition and mileage.",
        "I priced it fairly — best I can do is near the listed."
    };
    private readonly string[] customerGreetings = new[] {
        "Hi there! I'm checking out your cars.",
        "Hello! How's your day? Looking for something reliable.",
        "Hey! Nice setup. I'm browsing.",
        "Good day — I'm interested in that one."
    };
    private readonly string[] sellerGreetings = new[] {
        "Welcome! Take your time, inspect anything you like.",
        "Hello — happy to help. Ask if you need details.",
        "Hi! Let me know if you'd like a test look.",
        "Greetings — all vehicles properly checked."
    };
    private readonly string[] customerFarewells = new[] {
        "Thanks, have a good one!",
        "Cheers — take care!",
        "Goodbye and good luck with sales.",
        "Appreciate it — see you around."
    };
    private readonly string[] customerMadResponses = new[] {
        "That's disappointing. I expected a fairer deal.",
        "I thought we had a chance to agree — I won't be back.",
        "Fine — not interested anymore. That felt rude.",
        "You drove a hard bargain. I'm leaving."
    };

    private readonly string[] customerTimeoutRude = new[] {
        "This place is a joke. Nobody is helping!",
        "I've been waiting forever. I'm leaving!",
        "Worst service ever. Bye.",
        "Is anyone working here? Forget it."
    };
    private readonly string[] negotiationTimeoutRude = new[] {
        "Are you there? I'm leaving.",
        "You're wasting my time. Deal is off.",
        "I don't have all day. Goodbye.",
        "Silence isn't an answer. I'm out."
    };

    /// <summary>
    /// Display names for spawned customers, split by gender to pair with the ped model lists below.
    /// </summary>
    private readonly string[] femaleNames = new[] {
        "Amelia","Hira","Scarlett","Zoya","Penelope","Leema","Ava","Rabia","Grace","Iqra",
        "Elizabeth","Sara","Aria","Minal","Olivia","Sana","Harper","Mahnoor","Chloe","Emma",
        "Gianna","Zara","Hazel","Mishi","Isabella","Anaya","Eleanor","Stella","Amna","Evelyn",
        "Zainab","Jill","Mia","Sadia","Madison","Camila","Maryam","Avery","Noor","Layla",
        "Eshaal","Emily","Mila","Aleena","Ella","Ayesha","Nora","Luna","Abigail","Sophia"
    };
    private readonly string[] maleNames = new[] {
        "Henry","Zohan","Asher","Hamza","Berry","Samuel","William","Saad","Liam","Mike",
        "Shahzaib","Carter","James","Aryan","Oliver","Bilal","Jack","Ethan","Hassan","Caleb",
        "Daniyal","John","Mack","Arsalan","Owen","Levi","Mason","Charlie","Lucas","Jacob",
        "Marry","Rohaan","Noah","Alexander","Rayyan","Aamir","Sammy","Wyatt","Zubair","Faizan",
        "Michael","Logan","Zain","Ibrahim","Bean","Ayaan","Jackson","Aiden","Luke","Elijah"
    };

    /// <summary>
    /// Ped model names used for customers. They are case-sensitive strings given to the game's
    /// model lookup.
    /// </summary>
    private readonly string[] femaleModels = new[] {
        "a_f_m_bevhills_01","a_f_m_bevhills_02","a_f_m_business_02","a_f_m_downtown_01","a_f_m_eastsa_01","a_f_m_eastsa_02",
        "a_f_m_ktown_01","a_f_m_ktown_02","a_f_m_prolhost_01","a_f_m_soucent_01","a_f_m_soucent_02","a_f_m_tourist_01",
        "a_f_y_bevhills_01","a_f_y_bevhills_02","a_f_y_bevhills_03","a_f_y_bevhills_04","a_f_y_business_01","a_f_y_business_02",
        "a_f_y_business_03","a_f_y_business_04","a_f_y_eastsa_01","a_f_y_eastsa_02","a_f_y_eastsa_03","a_f_y_epsilon_01",
        "a_f_y_fitness_01","a_f_y_fitness_02","a_f_y_genhot_01","a_f_y_golfer_01","a_f_y_hipster_01","a_f_y_hipster_02",
        "a_f_y_hipster_03","a_f_y_hipster_04","a_f_y_indian_01","a_f_y_juggalo_01","a_f_y_runner_01","a_f_y_scdressy_01",
        "a_f_y_skater_01","a_f_y_soucent_01","a_f_y_soucent_02","a_f_y_soucent_03","a_f_y_tennis_01","a_f_y_tourist_01",
        "a_f_y_tourist_02","a_f_y_vinewood_01","a_f_y_vinewood_02","a_f_y_vinewood_03","a_f_y_vinewood_04","a_f_y_yoga_01",
        "g_f_y_families_01","g_f_y_vagos_01"
    };
    private readonly string[] maleModels = new[] {
        "a_m_m_bevhills_01","a_m_m_bevhills_02","a_m_m_business_01","a_m_m_eastsa_01","a_m_m_eastsa_02","a_m_m_farmer_01",
        "a_m_m_genfat_01","a_m_m_genfat_02","a_m_m_golfer_01","a_m_m_hasjew_01","a_m_m_hillbilly_01","a_m_m_indian_01",
        "a_m_m_ktown_01","a_m_m_malibu_01","a_m_m_mexcntry_01","a_m_m_og_boss_01","a_m_m_paparazzi_01","a_m_m_polynesian_01",
        "a_m_m_prolhost_01","a_m_m_salton_01","a_m_m_skater_01","a_m_m_socenlat_01","a_m_m_soucent_01","a_m_m_soucent_02",
        "a_m_m_soucent_03","a_m_m_soucent_04","a_m_m_stlat_02","a_m_m_tennis_01","a_m_m_tourist_01","a_m_y_bevhills_01",
        "a_m_y_bevhills_02","a_m_y_breakdance_01","a_m_y_busicas_01","a_m_y_business_01","a_m_y_business_02","a_m_y_business_03",
        "a_m_y_cyclist_01","a_m_y_dhill_01","a_m_y_downtown_01","a_m_y_eastsa_01","a_m_y_eastsa_02","a_m_y_epsilon_01","a_m_y_epsilon_02",
        "a_m_y_gay_01","a_m_y_gay_02","a_m_y_genstreet_01","a_m_y_genstreet_02","a_m_y_golfer_01","a_m_y_hasjew_01","a_m_y_hiker_01",
        "a_m_y_hipster_01","a_m_y_hipster_02","a_m_y_hipster_03","a_m_y_indian_01","a_m_y_juggalo_01","a_m_y_ktown_01","a_m_y_ktown_02",
        "a_m_y_latino_01","a_m_y_methhead_01","a_m_y_mexthug_01","a_m_y_motox_01","a_m_y_polynesian_01","a_m_y_roadcyc_01","a_m_y_runner_01",
        "a_m_y_runner_02","a_m_y_salton_01","a_m_y_skater_01","a_m_y_skater_02","a_m_y_soucent_01","a_m_y_soucent_02","a_m_y_soucent_03",
        "a_m_y_soucent_04","a_m_y_stbla_01","a_m_y_stbla_02","a_m_y_stlat_01","a_m_y_stwhi_01","a_m_y_stwhi_02","a_m_y_vindouche_01",
        "a_m_y_vinewood_01","a_m_y_vinewood_02","a_m_y_vinewood_03","a_m_y_vinewood_04","a_m_y_yoga_01","g_m_y_ballaorig_01",
        "g_m_y_lost_01","g_m_y_famdnf_01","g_m_m_casrn_01","g_m_y_lost_03"
    };
    /// <summary>
    /// Model lists for service-role peds, each with one or more entries.
    /// </summary>
    private readonly string[] paramedicModels = new[] { "s_m_m_paramedic_01" };
    private readonly string[] copModels = new[] { "s_m_y_cop_01", "s_m_m_fibsec_01", "s_m_m_armoured_01", "s_m_m_security_01" };
    private readonly string[] firefighterModels = new[] { "s_m_y_fireman_01" };

    /// <summary>
    /// Matching ignores case, so "Police" and "police" are treated as the same model.
    /// </summary>
    private readonly HashSet<string> illegalModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "apc","barracks","barracks2","barracks3","barrage","chernobog","crusader","halftrack",
        "khanjali","minitank","rhino","scarab","scarab2","scarab3","thruster","trailersmall2",
        "vetir","fbi","fbi2","pbus","polgauntlet","police","police2","police3","police4","police5",
        "policeb","policeb2","policeold1","policeold2","policet","pranger","riot","riot2","sheriff","sheriff2"
    };

    /// <summary>
    /// One-entry sets that use the same case-insensitive matching as the illegal model set.
    /// </summary>
    private readonly HashSet<string> ambulanceModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ambulance" };
    private readonly HashSet<string> fireTruckModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "firetruk" };

    /// <summary>
    /// The percentage fields are fractions, so 0.20 means 20 per cent. For example, a 0.95–1.05
    /// band around 10,000 spans 9,500 to 10,500.
    /// </summary>
    private readonly int maxCustomersPerSlot = 3;
    private readonly double allowedMarkupPct = 0.20;
    private readonly double nearSuggestedAllowancePct = 0.05;
    private readonly double suggestedOfferLowPct = 0.95;
    private readonly double suggestedOfferHighPct = 1.05;
    private readonly double suggestionVariationPct = 0.20;
    private readonly double suggestedPriceIncreasePct = 0.05;

    /// <summary>
    /// 15,000 ms, which is 15 seconds.
    /// </summary>
    private readonly int forcedDespawnDelayMs = 15000;

    /// <summary>
    /// Defaults that apply until LoadSettings, which runs before the menus are built, replaces
    /// them.
    /// </summary>
    private Keys menuKey = Keys.F6;
    private Keys dealerCoreKey = Keys.F5;
    /// <summary>
    /// Set while the script waits for a key press to rebind. keyToChange names which binding the
    /// press will replace.
    /// </summary>
    private bool isWaitingForKeyInput = false;
    private string keyToChange = "";

    /// <summary>
    /// One shared generator, so repeated random picks are not reseeded from the clock.
    /// </summary>
    private readonly Random rng = new Random();

    /// <summary>
    /// -1 means no day has been checked yet.
    /// </summary>
    private int globalLastDayChecked = -1;

    /// <summary>
    /// The constructor raises the dealer level to at least 1 after loading stats, so a stored 0
    /// reads as 1.
    /// </summary>
    private int skillLevel_Dealer = 0;
    private int skillLevel_Snatcher = 1;
    private int skillPoints = 0;

    private HashSet<string> claimedMissions = new HashSet<string>();

    /// <summary>
    /// Resolves to a folder under the user's Documents directory. As a field initializer it is set
    /// before the constructor body, so the loaders already see it.
    /// </summary>
    private readonly string docBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
        "Rockstar Games", "GTA V", "Dealership Management"
    );

    private Dictionary<string, ServiceProfile> dealershipServices = new Dictionary<string, ServiceProfile>();

    /// <summary>
    /// Game-time threshold for the next automatic save.
    /// </summary>
    private int nextAutoSave = 0;

    /// <summary>
    /// Thieves currently spawned, with the ped models they may be created from.
    /// </summary>
    private List<Thief> activeThieves = new List<Thief>();
    private readonly string[] thiefModels = new[] {
        "g_m_y_ballaorig_01", "g_m_y_famdnf_01", "g_m_y_lost_01",
        "g_m_y_mexgoon_01", "g_m_y_salvagoon_01", "g_m_y_famca_01",
        "g_f_y_families_01", "g_f_y_vagos_01"
    };

    /// <summary>
    /// Guards currently spawned. The setup flag and dealership name hold the state while a guard
    /// location is being chosen, and pendingGuardSpawns counts guards per dealership.
    /// </summary>
    private List<Guard> activeGuards = new List<Guard>();
    private readonly string guardModel = "s_m_m_bouncer_01";
    private bool isSettingGuardLocation = false;
    private string guardSetupDealership = "";
    private Dictionary<string, int> pendingGuardSpawns = new Dictionary<string, int>();

    /// <summary>
    /// Clock overlay settings. The moving and resizing flags below mark an interactive adjustment
    /// in progress.
    /// </summary>
    private bool clockEnabled = true;
    private bool clock24h = false;
    private Point clockPos = new Point(1150, 650);
    private float clockScale = 0.6f;
    private Color clockColor = Color.White;

    private bool isMovingClock = false;
    private bool isResizingClock = false;

    private UIMenu clockConfigMenuSource = null;

    /// <summary>
    /// Stage and timer for a running sting, with the customer and slot involved.
    /// </summary>
    private bool copStingActive = false;
    private int copStingStage = 0;
    private int copStingTimer = 0;
    private CustomerInfo copStingCustomer = null;
    private ParkingSlot copStingSlot = null;

    /// <summary>
    /// Step and timer for the theft sequence, with 0 as the initial step.
    /// </summary>
    private int theftState = 0;
    private int theftTimer = 0;

    public Dealership_Management()
    {
        {
            // Created first, because every menu built below is added to it.
            _menuPool = new MenuPool();

            // Settings, stats, services, money and saved vehicles load before the menus exist, so
            // values such as dealerCoreKey are already final when item descriptions are built.
            EnsureDocsFolder();
            LoadSettings();
            LoadStats();
            LoadServices();
            LoadMoney();
            LoadPersonalVehicles();

            if (skillLevel_Dealer < 1)
                skillLevel_Dealer = 1;

            mainMenu = new UIMenu("Dealerships", "Select an Option");
            _menuPool.Add(mainMenu);

            manageMenu = new UIMenu("Manage Dealerships", "Your Dealerships");
            _menuPool.Add(manageMenu);

            createDealershipMenu = new UIMenu("Create Dealership", "Unlock a new dealership");
            _menuPool.Add(createDealershipMenu);

            settingsMenu = new UIMenu("Settings", "Script Settings");
            _menuPool.Add(settingsMenu);

            dealerCoreMenu = new UIMenu("Dealer Core", "Management System");
            _menuPool.Add(dealerCoreMenu);

            // AddSubMenu creates the menu, pools it, and adds a bound item to dealerCoreMenu in
            // one call.
            missionsMenu = _menuPool.AddSubMenu(dealerCoreMenu, "Missions", "Complete tasks to earn rewards.");
            skillsMenu = _menuPool.AddSubMenu(dealerCoreMenu, "Skills", "Upgrade your abilities.");

            // The skill and mission menus are created standalone here, with no parent item bound
            // to them.
            dealerSkillMenu = new UIMenu("Dealer", "Improve your selling prices.");
            _menuPool.Add(dealerSkillMenu);

            bargainSkillMenu = new UIMenu("Bargain", "Unlock and upgrade negotiation skills.");
            _menuPool.Add(bargainSkillMenu);

            snatcherSkillMenu = new UIMenu("Snatcher", "Reduce wanted level when stealing cars.");
            _menuPool.Add(snatcherSkillMenu);

            rideRevenueMenu = new UIMenu("Ride Revenue", "Vehicle Selling Missions");
            garageGrowthMenu = new UIMenu("Garage Growth", "Vehicle Purchasing Missions");
            revenueRiseMenu = new UIMenu("Revenue Rise", "Earning Revenue Missions");
            defenseMenu = new UIMenu("Defense", "Security Missions");
            miscMissionsMenu = new UIMenu("Miscellaneous", "Other Missions");

            _menuPool.Add(rideRevenueMenu);
            _menuPool.Add(garageGrowthMenu);
            _menuPool.Add(revenueRiseMenu);
            _menuPool.Add(defenseMenu);
            _menuPool.Add(miscMissionsMenu);

            servicesMenu = new UIMenu("Services", "Manage Security Services.");
            _menuPool.Add(servicesMenu);

            cctvMenu = new UIMenu("CCTV System", "Manage CCTV surveillance.");
            _menuPool.Add(cctvMenu);

            guardMenu = new UIMenu("Security Guard", "Manage Security Guard.");
            _menuPool.Add(guardMenu);

            var createItem = new UIMenuItem("Create New Dealership", "Open the menu to unlock a new dealership location.");
            mainMenu.AddItem(createItem);
            mainMenu.BindMenuToItem(createDealershipMenu, createItem);

            var manageItem = new UIMenuItem("Manage Dealerships", "View and manage your existing dealerships.");
            mainMenu.AddItem(manageItem);
            mainMenu.BindMenuToItem(manageMenu, manageItem);

            var deleteItem = new UIMenuItem("Delete Dealership", "Permanently delete one of your dealerships and all its data.");
            // No submenu is bound to this item, so selecting it only raises mainMenu.OnItemSelect.
            mainMenu.AddItem(deleteItem);
            
            // The key name is baked into the text at this point, so rebinding the key later does
            // not update the description.
            var dealerCoreItem = new UIMenuItem("Dealer Core",
                $"Missions, skills, and management tools. (Keyboard: {dealerCoreKey}, Controller: hold D-Pad Left)");
            mainMenu.AddItem(dealerCoreItem);
            mainMenu.BindMenuToItem(dealerCoreMenu, dealerCoreItem);

            var settingsItem = new UIMenuItem("Settings", "Configure script settings.");
            // Its submenu is bound further down, after the index refresh.
            mainMenu.AddItem(settingsItem);

            // The ~h~ and ~b~ tokens are game text codes for bold and blue. ~y~, ~g~, ~r~ and ~w~
            // used elsewhere select yellow, green, red and white.
            premiumFeaturesMenuItem = new UIMenuItem(
                "~h~~b~Premium Features",
                "Preview all features included in the Premium Edition.");
            mainMenu.AddItem(premiumFeaturesMenuItem);

            var upgradeMenu = _menuPool.AddSubMenu(
                mainMenu,
                "~h~~y~Upgrade to Premium",
                "View premium edition options.");
            var editionItem = new UIMenuItem(
                "~h~~b~Edition",
                "You are using the standard edition of the mod.");
            editionItem.SetRightLabel("~g~Standard");
            // Disabled so it is shown for information and cannot be selected.
            editionItem.Enabled = false;
            upgradeMenu.AddItem(editionItem);

            var upgradePremiumItem = new UIMenuItem(
                "~h~~y~Upgrade to Premium",
                "Open the premium upgrade website.");
            upgradeMenu.AddItem(upgradePremiumItem);
            // The handler compares the selected item by reference against the captured item, so
            // only that row reacts.
            upgradeMenu.OnItemSelect += (sender, item, index) =>
            {
                if (item == upgradePremiumItem)
                {
                    // Passing a URL to Process.Start hands it to the shell, which opens it in the
                    // default browser.
                    System.Diagnostics.Process.Start(PremiumUpgradeUrl);
                }
            };

            // Any exception from the refresh is swallowed, so construction continues either way.
            try
            {
                mainMenu.RefreshIndex();
            }
            catch
            {
            }
            mainMenu.BindMenuToItem(settingsMenu, settingsItem);

            // The main menu's select handler also receives items that open bound submenus.
            mainMenu.OnItemSelect += OnMainMenuSelect;
            createDealershipMenu.OnItemSelect += OnCreateMenuSelect;
            settingsMenu.OnItemSelect += OnSettingsMenuSelect;
            settingsMenu.OnCheckboxChange += OnSettingsMenuCheckboxChange;
            // Each of these menus rebuilds itself every time it opens, so it reflects current
            // state rather than construction-time state.
            dealerCoreMenu.OnMenuOpen += (s) => RefreshDealerCoreMenu();

            missionsMenu.OnMenuOpen += (s) => RefreshMissionsMenu();
            skillsMenu.OnMenuOpen += (s) => RefreshSkillsMenu();

            dealerSkillMenu.OnMenuOpen += (s) => RefreshDealerSkillMenu();
            bargainSkillMenu.OnMenuOpen += (s) => RefreshBargainSkillMenu();
            snatcherSkillMenu.OnMenuOpen += (s) => RefreshSnatcherSkillMenu();

            rideRevenueMenu.OnMenuOpen += (s) => RefreshRideRevenueMenu();
            garageGrowthMenu.OnMenuOpen += (s) => RefreshGarageGrowthMenu();
            revenueRiseMenu.OnMenuOpen += (s) => RefreshRevenueRiseMenu();
            defenseMenu.OnMenuOpen += (s) => RefreshDefenseMenu();
            miscMissionsMenu.OnMenuOpen += (s) => RefreshMiscMissionsMenu();
        }

        // Dealership data loads after the menus exist, because the refresh calls below fill those
        // menus from it.
        LoadDealerships();
        LoadEntrances();
        LoadSlots();
        LoadStatus();

        RefreshManageMenu();
        RefreshCreateMenu();
        RefreshSettingsMenu();
        // Entrance blips are drawn only after LoadEntrances has filled dealershipEntrances.
        RefreshEntranceBlips();
        CreatePremiumLocationBlips();

        // The spawn timer starts from load time.
        lastCustomerSpawnTime = Game.GameTime;
        nextCustomerSpawnDelay = GetRandomSpawnDelayMs();

        // Events are subscribed last, so OnTick and OnKeyDown never run against a partly built
        // menu set.
        Tick += OnTick;
        KeyDown += OnKeyDown;
        Aborted += OnAborted;
    }

    // ---------------- Blips ---------------- //

    private void RefreshEntranceBlips()
    {
        // Finds blips whose name, compared ignoring case, has no entrance any more. ToList is
        // needed because the loop removes entries from the dictionary being enumerated.
        var existingKeys = dealershipBlips.Keys.Except(dealershipEntrances.Keys, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var k in existingKeys)
        {
            // A failed delete is ignored, and the entry is removed from the dictionary regardless.
            try { dealershipBlips[k].Delete(); } catch { }
            dealershipBlips.Remove(k);
        }

        // Creates a blip for each new entrance or moves the existing one.
        foreach (var kv in dealershipEntrances)
        {
            CreateOrUpdateBlipForDealership(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Moves the existing blip when possible. If setting the position throws, the blip is dropped,
    /// and the second check below creates a fresh one in the same call.
    /// </summary>
    private void CreateOrUpdateBlipForDealership(string name, Vector3 pos)
    {
        if (string.IsNullOrEmpty(name)) return;
        if (dealershipBlips.ContainsKey(name))
        {
            try
            {
                dealershipBlips[name].Position = pos;
            }
            catch
            {
                try { dealershipBlips[name].Delete(); } catch { }
                dealershipBlips.Remove(name);
            }
        }

        // This is a separate check rather than an else, so it covers both a name never seen before
        // and a blip removed in the failure path above.
        if (!dealershipBlips.ContainsKey(name))
        {
            try
            {
                var nb = World.CreateBlip(pos);
                nb.Sprite = BlipSprite.DollarSign;
                nb.Name = "Dealership: " + name;
                // A non-short-range blip stays on the minimap at any distance.
                nb.IsShortRange = false;
                dealershipBlips[name] = nb;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Empty or unknown names do nothing. Delete errors are ignored, and the entry is always
    /// removed.
    /// </summary>
    private void RemoveBlip(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        if (dealershipBlips.ContainsKey(name))
        {
            try { dealershipBlips[name].Delete(); } catch { }
            dealershipBlips.Remove(name);
        }
    }

    // ---------------- Premium locations (UI only) ---------------- //

    private void CreatePremiumLocationBlips()
    {
        // A location whose blip creation throws is skipped and keeps no BlipRef.
        foreach (var loc in premiumLocations)
        {
            try
            {
                var blip = World.CreateBlip(loc.Position);
                blip.Sprite = loc.Sprite;
                blip.Color = loc.Color;
                blip.Name = "~h~~y~PREMIUM: " + loc.FeatureName;
                blip.IsShortRange = false;
                loc.BlipRef = blip;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only draws while called, so the notice is visible only on frames that call this method.
    /// Distance is measured in 3D from the player ped.
    /// </summary>
    private void ProcessPremiumLocationSubtitles()
    {
        var playerPos = Game.Player.Character.Position;
        foreach (var loc in premiumLocations)
        {
            float dist = playerPos.DistanceTo(loc.Position);
            if (dist <= PremiumLocationProximity)
            {
                DrawTextPF(
                    "~r~Upgrade to Premium to access " + loc.FeatureName,
                    0.5f,
                    0.9f,
                    0.45f,
                    Color.FromArgb(255, 255, 60, 60),
                    true);
            }
        }
    }

    /// <summary>
    /// Disabling controls through this native lasts one frame, so input stays blocked only while
    /// this method is called every frame.
    /// </summary>
    private void DrawPremiumFeaturesScreen()
    {
        Function.Call(Hash.DISABLE_ALL_CONTROL_ACTIONS, 0);

        // Coordinates are fractions of the screen. A translucent full-screen dim is drawn first,
        // then a darker header bar across the top 0.09.
        DrawRectPF(0.5f, 0.5f, 1f, 1f, Color.FromArgb(210, 0, 0, 0));
        DrawRectPF(0.5f, 0.09f, 1f, 0.09f, Color.FromArgb(230, 20, 20, 20));

        DrawTextPF(
            "~y~PREMIUM FEATURES",
            0.5f,
            0.045f,
            0.85f,
            Color.FromArgb(255, 255, 210, 60),
            true);

        const float startY = 0.17f;
        const float spacing = 0.075f;

        for (int i = 0; i < premiumFeaturesList.Count; i++)
        {
            var f = premiumFeaturesList[i];
            // For example, entry i = 2 puts its title at 0.17 + 2 × 0.075 = 0.32 and its
            // description 0.03 lower, at 0.35.
            float y = startY + i * spacing;
            DrawTextPF(
                "~y~" + f.Name,
                0.5f,
                y,
                0.42f,
                Color.White,
                true);
            DrawTextPF(
                f.Desc,
                0.5f,
                y + 0.03f,
                0.32f,
                Color.FromArgb(255, 200, 200, 200),
                true);
        }

        // Once one second has passed since the overlay opened, the exit prompt appears and the
        // flag is set. Nothing in this method clears the flag again.
        int elapsed = Game.GameTime - premiumFeaturesStartTime;
        if (elapsed >= 1000)
        {
            premiumFeaturesSubtitleShown = true;
            DrawRectPF(0.5f, 0.955f, 1f, 0.05f, Color.FromArgb(220, 20, 20, 20));
            DrawTextPF(
                "~w~Press Any Button to Exit",
                0.5f,
                0.938f,
                0.4f,
                Color.White,
                true);
        }
    }
}
