/*
 * Builds the in-app help library as an ordered list of topics, each pairing a lookup key, a
 * category, a title and its body text. Keys are written in lowercase, and the 34 keys in the list
 * are all distinct. Only the strings marked with `$` pull in `BrandInfo` values, so branded names
 * and the data-folder path are filled in when the list is built. Categories are not kept together:
 * Settings, Results and the opening Events topic sit apart from the rest of their groups. Anything
 * that groups or orders topics by category must therefore do its own grouping rather than rely on
 * neighbours.
 */
using System.Collections.Generic;
using WelriLix.Branding;

namespace WelriLix.Views
{
    /// <summary>
    /// Single source of truth for in-app help content. Topics are returned in manual order.
    /// </summary>
    public static class HelpContent
    {
        /// <summary>
        /// Creates a new list on every call, so a caller may reorder or change its copy without
        /// affecting later calls, and each call reads the `BrandInfo` values afresh. Body text
        /// relies on explicit `\n` breaks, including mid-paragraph wraps, so a viewer must keep
        /// newlines to show the intended layout. The braces in `{your API key}` are in a plain
        /// string and so print as written. Adding `$` to that string would turn those braces into
        /// an interpolation hole and break compilation. Topics come back in the written order, with
        /// "events" first even though it is not in the "Getting Started" category.
        /// </summary>
        public static List<HelpTopic> GetTopics() => new List<HelpTopic>
            {
                new HelpTopic { Key = "events", Category = "Events", Title = "Event Management", Content =
                    "Events are the top-level container for all race data. Each event represents a race day or multi-day race meeting.\n\n" +
                    "CREATING AN EVENT:\n1. Go to Event Management (top of sidebar)\n2. Enter the event name (e.g., \"Spring Nationals 2026\")\n3. Enter the venue name\n4. Set the start and end dates\n5. Click CREATE EVENT\n\n" +
                    "The new event becomes the active event automatically. All previous events are deactivated.\n\n" +
                    "ACTIVE EVENT:\n- Only one event is active at a time\n- The active event name shows in the top bar\n- All race operations (results, staging, brackets) are tied to the active event\n- Driver registrations are per-event — a driver can be in different classes at different events\n\n" +
                    "SWITCHING EVENTS:\n- Select an event from the list and click \"Activate Event\"\n- This switches all operations to that event\n- Previous event data is preserved and can be recalled\n\n" +
                    "MULTI-DAY EVENTS:\n- Set the end date to span multiple days\n- All data accumulates under the same event across days\n\n" +
                    "CLOSING (ARCHIVING) EVENTS:\n- Click \"Close\" to archive a finished event. Its data is kept and stays available in\n" +
                    "  Reports and Run History, but it's deactivated and out of the day-to-day flow (an\n" +
                    "  archived event is never the active event). Archived events show an \"ARCHIVED\" badge.\n" +
                    "- Click \"Reopen\" to un-archive, or \"Activate\" to make it the current event again.\n" +
                    "- This is the safe way to finish an event — prefer it over Delete.\n\n" +
                    "DELETING EVENTS:\n- Only inactive events can be deleted\n- Deleting removes all registrations, results, brackets, and staging data for that event\n- This cannot be undone\n\n" +
                    "REPORTING:\n- Select any event to see its driver count and run count\n- Switch to an old event to view its standings, ladders, and results" },

                new HelpTopic { Key = "overview", Category = "Getting Started", Title = "System Overview", Content =
                    $"{BrandInfo.AppName} is a professional drag racing timing and scoring system.\n\n" +
                    $"The software communicates with {BrandInfo.CompanyName} 2750 XL Wireless or 2700 timing hardware via a serial COM port to control the Christmas tree, receive timing data from track sensors, and display results on LED scoreboards.\n\n" +
                    "KEY FEATURES:\n" +
                    "- Full tree control (PRO .400, FULL .500, Stage-to-Green)\n" +
                    "- Real-time timing from prestage through finish line\n" +
                    "- Half-track times (330ft, 660ft, 1000ft) on 2750 hardware\n" +
                    "- Practice, Qualifying, and Elimination rounds\n" +
                    "- Ladder and No-Ladder bracket racing\n" +
                    "- Live web-based scoreboard, announcer, and standings pages\n" +
                    "- Staging queue management\n" +
                    "- Multi-client support for data entry from multiple PCs\n" +
                    "- Sensor alignment and RF diagnostics\n\n" +
                    $"HARDWARE REQUIREMENTS:\n" +
                    $"- {BrandInfo.CompanyName} 2750 XL Wireless or 2700 timing console\n" +
                    "- USB-to-Serial adapter (if no native COM port)\n" +
                    "- Windows 10 or later" },

                new HelpTopic { Key = "startup", Category = "Getting Started", Title = "First Launch & Setup", Content =
                    "FIRST LAUNCH:\nWhen you start the application for the first time, you'll be asked to choose a mode:\n\n" +
                    $"RACE CONTROLLER (MASTER):\n- This PC is connected to the timing hardware\n- Uses the local Documents\\{BrandInfo.DataFolderName} folder for data\n- Shows the splash screen with hardware diagnostics\n- Has full control over the timing system\n\n" +
                    $"DATA ENTRY CLIENT:\n- This PC connects to a shared data folder on the network\n- You'll be prompted to browse to the shared folder (e.g., \\\\MASTER-PC\\{BrandInfo.DataFolderName})\n- Used for driver registration, class editing, and staging\n- No hardware connection needed\n\n" +
                    "The choice is remembered. To change it later, go to System Settings and click \"Reset Mode.\"\n\n" +
                    "HARDWARE CONNECTION:\nIf only one COM port is found, the system auto-connects and runs diagnostics on the splash screen showing sensor alignment and RF signal strength. Click anywhere to dismiss the splash after reviewing." },

                new HelpTopic { Key = "hotkeys", Category = "Getting Started", Title = "Keyboard Shortcuts", Content =
                    "The tower operator runs most of a race day without touching the mouse. These function keys are active from any screen in the app.\n\n" +
                    "NAVIGATION:\n" +
                    "- F1 — Help (this window; opens the topic for the current screen)\n" +
                    "- F2 — Race Control\n" +
                    "- F12 — System Settings\n" +
                    "- Alt+E — Event Management\n" +
                    "- Alt+U — Run Event\n" +
                    "- Alt+S — Staging Queue\n" +
                    "- Alt+A — Announcer\n" +
                    "- Alt+P — Practice Standings\n" +
                    "- Alt+Q — Qualify Standings\n" +
                    "- Alt+L — Ladder Eliminations\n" +
                    "- Alt+N — No-Ladder Eliminations\n" +
                    "- Alt+H — Run History\n" +
                    "- Alt+T — Reports\n" +
                    "- Alt+C — Edit Classes\n" +
                    "- Alt+R — Driver Registration\n\n" +
                    "RACE CONTROL ACTIONS (available whenever the hardware is connected):\n" +
                    "- F4 — Start Race (arms the tree and fires)\n" +
                    "- F5 — End Run (aborts a run in progress)\n" +
                    "- F6 — Reset Tree (clears the tree display)\n" +
                    "- F7 — Clear Scoreboard (blanks the LED boards)\n" +
                    "- F8 — Accept Run (saves the last result — enabled only when a result is waiting)\n" +
                    "- F9 — Flash Reds on Tree (toggle; press again to stop flashing)\n\n" +
                    "NOTES:\n" +
                    "- If focus is inside a text field that captures the key (rare), the hotkey is ignored until you click outside the field\n" +
                    "- F8 stays disabled until a run completes and is waiting to be accepted\n" +
                    "- F4/F5/F6 require the hardware to be connected — if the connection drops, the keys are dimmed\n" +
                    "- F9 uses the 2750's correct stop-flash sequence (F4 F followed by F4 C) so reds do not get stuck on" },

                new HelpTopic { Key = "quickstart", Category = "Getting Started", Title = "Quick Start Guide", Content =
                    "STEP-BY-STEP TO RUN YOUR FIRST RACE:\n\n" +
                    "1. CONNECT HARDWARE\n" +
                    "   - Plug in the USB-to-Serial adapter connected to the 2750/2700\n" +
                    "   - The splash screen should auto-detect and connect\n" +
                    "   - Verify green \"Connected\" status in Race Control\n\n" +
                    "2. SET UP CLASSES\n" +
                    "   - Go to Edit Classes in the sidebar\n" +
                    "   - Create your race classes (e.g., Pro, Street, Junior Dragster)\n" +
                    "   - Set tree type, min/max ET, and elimination format for each\n\n" +
                    "3. REGISTER DRIVERS\n" +
                    "   - Go to Driver Registration\n" +
                    "   - Select a class and add drivers with car numbers and dial-ins\n" +
                    "   - Custom fields (City, Make, Engine, etc.) are configurable in Settings\n\n" +
                    "4. START RACING\n" +
                    "   - Go to Race Control\n" +
                    "   - Select the operating mode (Practice, Qualifying, or Eliminations)\n" +
                    "   - Select the class from the dropdown\n" +
                    "   - Use the search fields above each lane to assign drivers\n" +
                    "   - Click START RACE or press the physical start button on the tree\n" +
                    "   - Results appear automatically after the run\n\n" +
                    "5. ACCEPT RESULTS\n" +
                    "   - Click \"Accept Run\" to save the result\n" +
                    "   - Or enable auto-accept in Settings for hands-free operation" },

                new HelpTopic { Key = "racecontrol", Category = "Race Operations", Title = "Race Control Screen", Content =
                    "The Race Control screen is the main operating screen during racing.\n\n" +
                    "TOP BAR:\n" +
                    "- Mode selector: Practice, Qualifying, Eliminations, Manual\n" +
                    "- Class dropdown: Select the active race class\n" +
                    "- Connection status indicator (green/red dot)\n\n" +
                    "DRIVER ASSIGNMENT:\n" +
                    "- Type a car number or driver name in the search field above each lane\n" +
                    "- Results filter by the selected class\n" +
                    "- Click a match to assign that driver to the lane (sets name + dial-in)\n" +
                    "- When the staging queue is active, drivers advance automatically\n\n" +
                    "TIMING DISPLAY:\n" +
                    "- Shows RT, Dial-In, 60ft, 330ft, 660ft, 1000ft, 1320ft times\n" +
                    "- The half-track / 1000ft rows shown follow the class's Race Length (Edit Classes)\n" +
                    "- WIN/REDLIGHT/BREAKOUT indicators at the bottom\n\n" +
                    "BOTTOM ACTION BAR:\n" +
                    "- START RACE (F4): Sends the tree start command with the current class tree type\n" +
                    "- Accept Run (F8): Saves the result to the database (enabled only when a result is waiting)\n" +
                    "- End Run (F5): Aborts a run in progress (sends F4 X)\n" +
                    "- Reset Tree (F6): Clears the tree display (sends F4 C)\n" +
                    "- Clear (F7): Clears the scoreboard/result display, unstages the left & right lane drivers (back to \"Next Up\"), discards the pending result, and resets the tree + wall display (sends F4 C). Does not change the staging queue.\n" +
                    "- Check Sensors: Runs a wireless sensor-alignment check on a 2750 — the trip chips show each beam green (aligned/receiving) or red (no signal); stops automatically on Start\n" +
                    "- Flash Reds (F9): Flashes all red bulbs on the tree (2750); press again to stop\n" +
                    "- Tree brightness slider: Sets DTSS tree brightness 1–8 (1 = dim, 8 = bright) on a 2750\n\n" +
                    "In offline mode two extra buttons appear — \"Staged\" and \"Simulate Run\" — to mimic a run without hardware for testing.\n\n" +
                    "PHYSICAL START BUTTON:\nWhen someone presses the start button on the 2750, the tree starts automatically using the selected class's tree type and dial-ins." },

                new HelpTopic { Key = "staging", Category = "Race Operations", Title = "Staging Queue", Content =
                    "The Staging Queue manages the order of drivers waiting to race.\n\n" +
                    "HOW IT WORKS:\n- Drivers are paired in the queue with left/right lane assignments\n- When a run is accepted, the next pair automatically loads into Race Control\n- The class is also auto-selected based on the staging slot\n\n" +
                    "ADDING DRIVERS:\n- Use the staging screen to add pairs to the queue\n- Or use the Race Control search fields for manual assignment\n- Loading a saved ladder or an elimination round fills the queue automatically\n\n" +
                    "The staging queue is always available — when it's empty, assign drivers manually in\nRace Control instead." },

                new HelpTopic { Key = "tree", Category = "Race Operations", Title = "Tree Types & Timing", Content =
                    "TREE TYPES:\n\n" +
                    "PRO TREE (.400 second):\n- All three amber lights flash simultaneously\n- Green follows after 0.400 seconds\n- Used in professional and heads-up racing\n\n" +
                    "FULL TREE (.500 second):\n- Amber lights cascade down one at a time (top, middle, bottom)\n- Green follows after the last amber (0.500 seconds total)\n- Used in bracket and sportsman racing\n\n" +
                    "PRO .500:\n- All ambers flash simultaneously, but with 0.500 second delay to green\n\n" +
                    "FULL .400:\n- Cascading ambers, but with 0.400 second delay to green\n\n" +
                    "STAGE-TO-GREEN:\n- No ambers, goes directly from staged to green\n\n" +
                    "TIMING POINTS:\n" +
                    "- Prestage / Stage: Car positioning beams\n" +
                    "- 60ft: First timing point after the start line\n" +
                    "- 330ft: Quarter of a quarter mile\n" +
                    "- 660ft: Eighth mile (half-track)\n" +
                    "- 1000ft: Intermediate point\n" +
                    "- 1320ft: Quarter mile (finish line)\n\n" +
                    "Each point has ET (elapsed time) and some have speed traps (MPH)." },

                new HelpTopic { Key = "breakout", Category = "Race Operations", Title = "Dial-Ins, Breakouts & Win Rules", Content =
                    "In bracket (dial-in) racing each driver predicts how quick their car will run and\nenters that as a DIAL-IN. The slower car gets a head start equal to the difference\nin dial-ins, so a perfectly-driven race finishes in a tie. The whole game is to run\nas close to your dial as possible WITHOUT going under it.\n\n" +
                    "WHAT IS A BREAKOUT?\nA breakout is running QUICKER than your dial-in — an elapsed time (ET) LOWER than\nthe number you dialed. Example: you dial 9.90 and run 9.85 — you \"broke out\" by 0.05.\n\n" +
                    "- Going UNDER your dial (lower ET) = breakout.\n- Running your dial EXACTLY, or SLOWER (higher ET), is NOT a breakout — that's legal.\n- Even 0.001 under the dial counts as a breakout.\n- A breakout is judged on the FINISH-LINE ET for the class distance (the 1/8-mile ET\n  on an eighth-mile race, the 1/4-mile ET on a quarter-mile race).\n- Dial-in of 0.000 means no dial is set (heads-up / Pro) — breakout does not apply.\n\n" +
                    "WHAT A BREAKOUT MEANS FOR THE RESULT:\nA breakout normally LOSES the round. But it's only a penalty relative to the other\nlane, decided in this order:\n\n" +
                    "1. RED-LIGHT FIRST. Leaving before the green (a foul start / red-light) loses the\n   round outright — a red-light is a worse foul than a breakout. If a driver\n   red-lights, they lose even if the other driver broke out. If BOTH red-light, the\n   one who left earlier (the deeper red-light) loses.\n\n" +
                    "2. BREAKOUT NEXT. If nobody red-lights and only ONE driver breaks out, that driver\n   loses and the clean driver wins — even if the clean driver was slower.\n\n" +
                    "3. BOTH BREAK OUT. If BOTH drivers go under their dials, the one who broke out by the\n   LEAST (closest to their dial) WINS. Breaking out by more is the bigger mistake.\n\n" +
                    "4. NOBODY FOULS. If there's no red-light and no breakout, the win goes to the driver\n   who got to the finish line first — the best combination of reaction time and\n   running closest to (without going under) the dial.\n\n" +
                    "QUICK EXAMPLES:\n" +
                    "- Left dials 9.90, runs 9.95 (legal). Right dials 7.00, runs 6.98 (breakout).\n  → Right broke out, Left wins.\n" +
                    "- Left dials 9.90 runs 9.85 (out 0.05). Right dials 7.00 runs 6.90 (out 0.10).\n  → Both broke out; Left broke out by less → Left wins.\n" +
                    "- Left red-lights; Right breaks out. → Right wins (the red-light is the worse foul).\n\n" +
                    "WHERE YOU SEE IT:\n" +
                    "- Race Control and the scoreboard light a BREAKOUT indicator for any lane that went\n  under its dial, and a RED indicator for a foul start.\n" +
                    "- The timeslip prints \"BREAKOUT\" (and \"REDLIGHT\" / \"WINNER\") under the affected lane.\n" +
                    "- Standings and run history flag breakout runs.\n\n" +
                    "NOTE: On the live timer the win/breakout/red-light call comes straight from the\ntiming console. The simulator applies these same rules so practice/offline runs\nbehave like the real thing." },

                new HelpTopic { Key = "classes", Category = "Classes & Drivers", Title = "Edit Classes", Content =
                    "Race classes define the rules for each category of racing.\n\n" +
                    "CLASS SETTINGS:\n" +
                    "- Class Name: Display name (e.g., \"Pro\", \"Street\", \"Junior Dragster\")\n" +
                    "- Min ET / Max ET: Allowed elapsed time range\n" +
                    "- Race Length: Finish distance — 1/4 mile (1320ft), 1000ft, or 1/8 mile (660ft). Drives which timing points and the FINAL ET/MPH the class is scored on.\n" +
                    "- Tree Type: PRO .400, FULL .500, PRO .500, FULL .400, or Stage-to-Green\n" +
                    "- Class Type: Dial-In Class or Index/Heads-Up\n" +
                    "- Crosstalk: Pro-tree handicap start (the dial-in difference is applied at the tree). Off for most classes.\n" +
                    "- Ladder Seed: Random, By ET, or By Dial-In\n" +
                    "- Ladder Sort: How qualifying results are sorted for ladder placement\n" +
                    "- Max Losses: how many losses eliminate a driver — Single, Double, Triple, or Quad\n" +
                    "  Elimination (plus Best 2-of-3 / 3-of-5). This drives the No-Ladder loss-count format\n" +
                    "  with buy-backs — see \"No-Ladder Eliminations\".\n" +
                    "- Elimination Style: Standard or Chicago Shootout. Marking a class Chicago Shootout runs\n" +
                    "  the all-rounds-then-count-back format — see \"Chicago Shootout\". \"Chicago Rounds\" sets\n" +
                    "  how many rounds (default 3).\n\n" +
                    "AUTO-START:\n" +
                    "- Auto-Start Mode: Disabled, Time-to-Stage, or Stage-to-Start\n" +
                    "- Configurable delays for automated tree activation\n\n" +
                    "FORMAT QUICK-PICK:\n" +
                    "- Single-elimination bracket → Ladder Eliminations.\n" +
                    "- Second chances (lose twice/three/four times) with buy-backs → set Max Losses and use\n  No-Ladder Eliminations.\n" +
                    "- Everyone runs every round, finalists by count-back → Chicago Shootout.\n\n" +
                    "SAVING (no \"Save All\"):\n" +
                    "Every action saves to the database immediately — there is no separate Save All step.\n" +
                    "\"Add New\" and \"Update\" persist the class; \"Delete\" removes it (and its drivers). The\n" +
                    "driver list/detail on the right edits the selected driver in place — click the driver\n" +
                    "\"Update\" button to save those edits.\n" +
                    "If you change a form and then switch to another class or driver, or leave the screen,\n" +
                    "without applying it (Update), the app warns you and offers Save / Discard / Cancel so a\n" +
                    "typed-but-not-saved edit isn't lost silently." },

                new HelpTopic { Key = "drivers", Category = "Classes & Drivers", Title = "Driver Registration", Content =
                    "Register drivers and assign them to race classes.\n\n" +
                    "ADDING A DRIVER:\n- Click \"New Driver\" to clear the form\n- Select the class from the dropdown\n- Enter car number, driver name, and dial-in\n- Fill in custom fields (City, State, Make, etc.)\n- Click \"Save Driver\"\n\n" +
                    "EDITING A DRIVER:\n- Select the driver from the list on the left\n- Modify any fields\n- Click \"Save Driver\" — updates the existing record (matched by database ID)\n\n" +
                    "DELETING A DRIVER:\n- Select the driver from the list\n- Click \"Delete Driver\"\n\n" +
                    "CUSTOM FIELDS:\nThe 7 custom field labels are configurable in System Settings under \"Custom Data Titles.\" Whatever you type there (e.g., \"City\", \"Sponsor\", \"Engine\") appears as the label on this screen.\n\n" +
                    "FILTERING:\nSelect a class in the dropdown to show only drivers in that class.\n\n" +
                    "SAVING:\n\"Save Driver\" writes to the database immediately. If you edit the form and then pick a\ndifferent driver, start a New Driver, or leave the screen without saving, the app warns\nyou and offers Save / Discard / Cancel so the edit isn't lost." },

                new HelpTopic { Key = "practice", Category = "Results", Title = "Practice Standings", Content =
                    "Practice mode records runs for drivers to warm up and test.\n\n" +
                    "- Results are saved but don't affect qualifying or elimination seeding\n" +
                    "- Each driver can have multiple practice runs\n" +
                    "- Sort by ET, Closest to Dial-In, Speed, or RT\n" +
                    "- Filter by class\n" +
                    "- Each row shows car number, driver, class, and the timing data" },

                new HelpTopic { Key = "qualifying", Category = "Results", Title = "Qualifying Standings", Content =
                    "Qualifying determines the seeding order for elimination brackets.\n\n" +
                    "- Best qualifying run per driver is used for seeding\n" +
                    "- Supports multiple qualifying sessions\n" +
                    "- Sort options: ET, Closest to Dial-In, Speed, or RT\n" +
                    "- Edit Qualifying Order: manually override a driver's rank position within a class (the override reserves that slot; everyone else fills in around it)\n" +
                    "- Disqualify / Reinstate a run, and add an operator comment, from this screen\n" +
                    "- Qualifying results feed into ladder bracket generation" },

                new HelpTopic { Key = "ladder", Category = "Results", Title = "Ladder Eliminations", Content =
                    "Traditional single-elimination bracket racing: lose once and you're out, win and you\nadvance, until one driver is left. Lane pairings come off a seeded ladder.\n\n" +
                    "BUILDING THE FIELD:\n- Pick the class, then choose a bracket size (2, 4, 8, 16, 32, or 64) and click \"+\".\n" +
                    "- The left side lists the drivers you can place, in TWO groups:\n" +
                    "    • QUALIFIED — drivers with a qualifying ET this event (seeded by that time).\n" +
                    "    • NOT QUALIFIED (\"DNQ\") — registered drivers with no qualifying run. They didn't\n" +
                    "      qualify, but a bracket day often has no qualifying session at all, so they're\n" +
                    "      still addable: drag them onto a slot, or include them with Auto-Seed.\n" +
                    "- \"Field\" limits the bracket to the fastest N qualifiers (drivers past the cut move to\n  an \"Outside Field\" list and don't race).\n\n" +
                    "SEEDING (Auto-Seed):\n" +
                    "- Random — luck of the draw.\n" +
                    "- Best ET (fastest first) — #1 is the quickest qualifier.\n" +
                    "- Closest ET Pairs — pairs similar ETs together.\n" +
                    "- By Qualifying Position — uses the qualifying order.\n" +
                    "- By Season Points — top seed is the points leader for the class (see Championship Points).\n" +
                    "Odd fields get bye runs, placed so the bye driver auto-advances one round.\n\n" +
                    "RUNNING IT:\n" +
                    "- The bracket draws round by round (First Round → … → Final). Each slot shows the car\n  number + name (e.g. \"#42 Smith\").\n" +
                    "- Advancing a winner: it happens AUTOMATICALLY when you Accept an Eliminations run in\n  Race Control (the winner copies forward, the loser is marked out). You can also click\n  a slot to assign the winner by hand.\n" +
                    "- Win/lose is decided by the dial-in / breakout / red-light rules — see \"Dial-Ins,\n  Breakouts & Win Rules\".\n\n" +
                    "SAVE / LOAD:\n" +
                    "- Type a Name and click \"Save Bracket\" to store it (a name is auto-filled when you\n  seed, so Save is ready immediately — edit it if you like).\n" +
                    "- Saved brackets appear in Race Control's \"Load Bracket\" dropdown; loading one fills the\n  staging queue with that round's pairings and switches Race Control to Eliminations mode.\n\n" +
                    "For double/triple/quad elimination or \"everyone runs every round\" formats, use No-Ladder\nEliminations or Chicago Shootout instead (separate topics)." },

                new HelpTopic { Key = "noladder", Category = "Results", Title = "No-Ladder Eliminations (Loss-Count)", Content =
                    "No-Ladder is round-based elimination where a driver is out only after a set number of\n" +
                    "LOSSES — so it covers single, double, triple, and quad elimination with buy-backs. It's\n" +
                    "the right choice when you want second chances rather than a fixed bracket.\n\n" +
                    "FORMAT (set per class, \"Max Losses\" in Edit Classes):\n" +
                    "- Single Elimination — out at 1 loss (same result as a ladder, scored by loss count).\n" +
                    "- Double Elimination — out at 2 losses.\n" +
                    "- Triple Elimination — out at 3 losses.\n" +
                    "- Quad Elimination — out at 4 losses.\n" +
                    "A driver is eliminated when their NET losses (losses minus buy-backs) reach the limit.\n\n" +
                    "RUNNING A NO-LADDER CLASS (No-Ladder Elims screen):\n" +
                    "1. Pick the class. Its registered drivers appear in \"Available Drivers\" — click \"+ Add\"\n" +
                    "   on each, or click \"Start Eliminations\" to seed the whole active field at once.\n" +
                    "2. Click \"Load Round to Queue\" to pair the current round and push it to the staging\n" +
                    "   queue (an odd driver gets a bye = a win). Race Control switches to Eliminations mode.\n" +
                    "3. Run the pairings. As you Accept each result, the winner advances and the loser gets a\n" +
                    "   loss; a driver who reaches the loss limit drops to the \"Eliminated\" column.\n" +
                    "4. Three columns track everyone: Not Yet Run, Advanced (won this round), Eliminated.\n\n" +
                    "BUY-BACK:\n" +
                    "Select an eliminated driver and click \"Buy Back Selected\" — they re-enter at the current\n" +
                    "round and their loss tolerance goes up by one (net loss = losses − buy-backs). Most\n" +
                    "tracks offer buy-backs; this is how a paid second chance is handled.\n\n" +
                    "VIEW PREVIOUS ROUNDS:\n" +
                    "The \"View\" dropdown replays earlier rounds — each round's matchups (winner def. loser,\n" +
                    "with ETs) and the field standings going into that round.\n\n" +
                    "NOTE: Win/lose in each pairing follows the same dial-in / breakout / red-light rules as\n" +
                    "ladder racing — see \"Dial-Ins, Breakouts & Win Rules\"." },

                new HelpTopic { Key = "chicago", Category = "Results", Title = "Chicago Shootout", Content =
                    "Chicago Shootout is NOT knock-out elimination — EVERY racer runs all rounds (three by\n" +
                    "default) whether they win or lose. After the rounds, a \"count-back\" decides the two\n" +
                    "finalists. It rewards consistency over the whole session, not just surviving each pair.\n\n" +
                    "SEEDING (Round 1):\n" +
                    "- Drivers are seeded by their REACTION TIME in the first qualifying session (best RT is\n  the top seed).\n" +
                    "- A driver who breaks out in qualifying, or who doesn't show for the first qualifying\n  session, is placed at the REAR of the field.\n" +
                    "- Lane choice in a pairing goes to the faster dial-in.\n\n" +
                    "THE ROUNDS:\n" +
                    "- Everyone races every round regardless of the previous result — there's no \"you're out\".\n" +
                    "- Each round you either win or lose your pairing (the usual first-worst red-light /\n  breakout rules apply — see \"Dial-Ins, Breakouts & Win Rules\"). Wins are tallied across\n  the rounds (a bye counts as a win).\n" +
                    "- The number of rounds is set per class (\"Chicago Rounds\", default 3).\n\n" +
                    "PICKING THE FINALISTS (count-back, after the last round):\n" +
                    "A. If exactly TWO racers have won all their rounds (e.g. 3-for-3), they are the finalists\n   automatically — regardless of any red-light or breakout in the last round.\n" +
                    "B. If MORE than two racers have all-round wins, a count-back breaks the tie:\n" +
                    "   1. Anyone with a red-light or breakout in the LAST round is set back.\n" +
                    "   2. Of the rest, rank by the CLOSEST elapsed time to the dial-in (without going under\n      it) in ANY round they won.\n" +
                    "   3. If that's a dead heat, use the next-closest in any won round.\n" +
                    "   Reaction times play no part in the count-back.\n" +
                    "The two top-ranked drivers race the final; lane choice again goes to the faster dial-in.\n\n" +
                    "SETUP:\n" +
                    "Mark the class \"Chicago Shootout\" (Edit Classes → Elimination Style) and set \"Chicago\n" +
                    "Rounds\" if it's not the default 3.\n\n" +
                    "(Per the official VelbeTia Chicago Shootout rules.)" },

                new HelpTopic { Key = "points", Category = "Results", Title = "Championship Points", Content =
                    "The software can tally season championship points from elimination racing and rank\n" +
                    "drivers across all events.\n\n" +
                    "HOW POINTS ARE EARNED (per class, from accepted Eliminations runs):\n" +
                    "- PER ROUND WIN — points for each round a driver wins (the main source).\n" +
                    "- PARTICIPATION — a flat amount for entering / running the eliminations.\n" +
                    "- EVENT WIN BONUS — extra for the event champion (optional).\n" +
                    "- RUNNER-UP BONUS — extra for the runner-up (optional).\n" +
                    "A bye counts as a round win. Season totals add a driver's points across every event in\n" +
                    "the database, per class. Drivers marked \"not points-eligible\" in Driver Registration are\n" +
                    "left out of the season standings.\n\n" +
                    "SETTING THE SCALE:\n" +
                    "System Settings → Race tab → \"Championship Points\" card. Set:\n" +
                    "- Per round win (default 20)\n" +
                    "- Participation / entered (default 10)\n" +
                    "- Event win bonus (default 0)\n" +
                    "- Runner-up bonus (default 0)\n" +
                    "Click SAVE SETTINGS. Tune these to match your series — they apply to every class.\n\n" +
                    "WHERE TO SEE / USE POINTS:\n" +
                    "- Reports → \"Season Points Standings\" — per class: position, car #, driver, events,\n  round wins, total points.\n" +
                    "- Utilities → \"EXPORT POINTS\" — the same standings as a CSV.\n" +
                    "- Ladder → Seed: \"By Season Points\" — seeds a bracket with the points leader as #1.\n\n" +
                    "NOTE: Championship points are about the SEASON. They are separate from the per-event\n" +
                    "Chicago Shootout \"count-back\" that picks that event's finalists." },

                new HelpTopic { Key = "diagnostics", Category = "Hardware", Title = "Diagnostic Tools", Content =
                    "The Diagnostic Tools page provides raw access to the timing hardware protocol.\n\n" +
                    "LEFT PANEL — COMMANDS:\n" +
                    "- Port Check: Verify the console is responding\n" +
                    "- Version: Request the hardware firmware version\n" +
                    "- PC Monitor: Enter PC monitoring mode (2750)\n" +
                    "- Recall: Request the last timing results\n" +
                    "- Recall HT: Request half-track (330/660/1000) times\n" +
                    "- Violation: Toggle the winner\n" +
                    "- Clear Tree / Clear Times: Reset displays\n\n" +
                    "2750 COMMANDS:\n" +
                    "- RF Status: Query all T-Link signal levels\n" +
                    "- Abort Run: Cancel a run in progress\n" +
                    "- Flash Reds: Flash red lights on the tree\n" +
                    "- Align Enter/Exit: Enter/exit sensor alignment mode\n\n" +
                    "RAW COMMAND:\n" +
                    "Type hex bytes (e.g., \"F4 56 0D\") and click Send to transmit directly.\n\n" +
                    "CENTER PANEL:\n" +
                    "- Timing results with ET, MPH, RT, 60ft, dial-in\n" +
                    "- Sensor trip indicators\n" +
                    "- Half-track times (330, 660, 1000)\n" +
                    "- Sensor alignment grid (20 sensors, 3-state color)\n" +
                    "- RF signal strength bar chart (10 T-Link units)\n\n" +
                    "RIGHT PANEL:\n" +
                    "- Packet log with timestamps\n" +
                    "- Raw bytes hex dump" },

                new HelpTopic { Key = "alignment", Category = "Hardware", Title = "Sensor Alignment", Content =
                    "The Align Sensors screen shows the alignment status of every sensor on the track.\n\n" +
                    "SENSOR COLORS:\n" +
                    "- GREEN: Sensor aligned and T-Link connected (beam intact)\n" +
                    "- YELLOW: Sensor misaligned (beam broken) but T-Link connected\n" +
                    "- RED: T-Link not connected (no RF signal)\n" +
                    "- GRAY: Not in alignment mode\n\n" +
                    "TO ALIGN SENSORS:\n" +
                    "1. Click \"ENTER ALIGN\" to activate alignment mode on the 2750\n" +
                    "2. Walk the track and adjust each sensor until its indicator turns GREEN\n" +
                    "3. Click \"EXIT ALIGN\" when done\n\n" +
                    "The alignment screen also shows the RF signal strength for each T-Link unit.\n\n" +
                    "SENSOR POSITIONS:\n" +
                    "- Prestage / Stage: Car positioning beams at the start line\n" +
                    "- 60ft: First timing sensor\n" +
                    "- 330ft / 660ft / 1000ft: Intermediate timing points\n" +
                    "- Finish Speed / Finish ET: Speed trap and finish line sensors" },

                new HelpTopic { Key = "rf", Category = "Hardware", Title = "RF Signal & T-Links", Content =
                    "The 2750 XL Wireless uses T-Link radio modules at each sensor position.\n\n" +
                    "T-LINK IDS:\n" +
                    "- A: Tree console (Prestage, Stage, 60ft sensors)\n" +
                    "- B: Reserved\n" +
                    "- C: Finish line — Left lane\n" +
                    "- D: Finish line — Right lane\n" +
                    "- E: 660ft — Left lane\n" +
                    "- F: 660ft — Right lane\n" +
                    "- G: 330ft — Left lane\n" +
                    "- H: 330ft — Right lane\n" +
                    "- J: 1000ft — Left lane\n" +
                    "- L: 1000ft — Right lane\n\n" +
                    "SIGNAL STRENGTH:\n" +
                    "- GREEN: Good signal (level >= 50)\n" +
                    "- ORANGE: Weak signal (level 1-49)\n" +
                    "- YELLOW: No signal (level 0)\n\n" +
                    "If a T-Link shows no signal, check:\n" +
                    "- Is the T-Link powered on?\n" +
                    "- Is it within range of the console?\n" +
                    "- Are the antennas properly connected?\n" +
                    "- Is there interference from other equipment?" },

                new HelpTopic { Key = "scoreboard", Category = "Hardware", Title = "Scoreboard Control", Content =
                    "Controls the physical LED scoreboards at the track.\n\n" +
                    "DISPLAY OPTIONS (what the boards show):\n" +
                    "- Reaction Times: Show at start of run\n" +
                    "- Dial-ins / Index: Show at start of run\n" +
                    "- Vehicle Speed: Show at finish\n" +
                    "- Elapsed Times: Show at finish\n" +
                    "These choices and the brightness are remembered and re-applied automatically the next time\nyou connect — click CONFIG SCOREBOARD to apply them to the console now and save them.\n\n" +
                    "BRIGHTNESS:\n" +
                    "Five levels from High to Low. Adjust based on ambient lighting conditions. Persisted.\n\n" +
                    "BLANK OUT:\n" +
                    "- After 30 seconds: auto-clears a result left sitting on the board (only when auto-accept is\n  off — otherwise the accept/hold flow clears it)\n" +
                    "- When receiving new results: clears the previous result as the next pair stages\n\n" +
                    "COUNTDOWN TIMER:\n" +
                    "Enter minutes and seconds, click DISPLAY TIMER to show on scoreboards.\n\n" +
                    "DISPLAY CLOCK:\n" +
                    "Shows the current time of day on the scoreboards.\n\n" +
                    "SCOREBOARD PREVIEW:\n" +
                    "The bottom of the screen shows a simulated LED display matching what the physical scoreboards show. Uses 7-segment LED digit rendering.\n\n" +
                    "SCOREBOARD TYPE & OUTPUTS:\n" +
                    "Whether this install drives VelbeTia LED boards or Accutime boards, and any\nfile / serial / TCP / HTTP / RA Vision output mirrors, are configured in System\nSettings (Scoreboard Outputs) — see the System Settings help topic." },

                new HelpTopic { Key = "settings", Category = "Settings", Title = "System Settings", Content =
                    "System Settings is organized into tabs across the top. All settings are stored in the\n" +
                    "database and shared across connected clients. Each tab has its own SAVE SETTINGS button —\n" +
                    "click it to persist that tab's changes.\n\n" +
                    "─── HARDWARE ───\n" +
                    "Connection: pick the Timing System Port (the COM port for the 2700/2750), then Connect /\n" +
                    "Disconnect. The status dot and chip-revision text show the live connection.\n" +
                    "Timer Hardware → Model: choose the timer family that's physically connected (2700, 2750,\n" +
                    "2752, 2900). This selects the protocol used to talk to it; it takes effect on the next Connect.\n" +
                    "Transport → Kind: Serial (USB/COM) is standard and uses the port above. Ethernet (2751)\n" +
                    "opens a TCP socket to the timer (set the host/port). TcpDual (2752) currently opens only the\n" +
                    "primary endpoint — full Ethernet+WiFi redundancy needs 2752 hardware and isn't implemented yet.\n" +
                    "Port Assignments: Dialin Boards Port is reserved for a future trackside dial-in board output\n" +
                    "(the port is saved but nothing drives boards yet). Logo Image File is printed on reports.\n" +
                    "TCP Server: Start/Stop the remote server (default port 9750) that iPad / staging apps connect to.\n\n" +
                    "─── TRACK INFORMATION ───\n" +
                    "Identity / Address / Contact / Notes for the track. Track Name and city/state print on report\n" +
                    "headers; Sanctioning Body drives the NHRA/LANDAVEL class-index lookup used for dial-ins; Time Zone\n" +
                    "is used when publishing to the LANDAVEL API. The rest is reference info stored with your data.\n\n" +
                    "─── RACE ───\n" +
                    "Speed Settings: MPH or Km/H, and the speed-trap distance (10 / 66 / 132 ft). Sent to the console.\n" +
                    "Result Handling: \"Auto accept race results\" + the accept delay (hands-free saving); Scoreboard\n" +
                    "hold time (how long a result stays up before clearing); Auto-logout after N idle minutes (0 = off).\n" +
                    "Race Options: \"Prestage echoes Stage Lights\"; \"Perfect RT = 0.000\" (a perfect light reads .000\n" +
                    "instead of the tree default); \"Disable Two Redlights\" (one-redlight scoring). These ride along\n" +
                    "in the console config sent on connect and before each run.\n" +
                    "Race Control: \"Tab car # → dial-in per lane\" sets the Race-Control entry tab order.\n" +
                    "Championship Points: the season points scale (per round win, participation, event-win and\n" +
                    "runner-up bonuses). See the \"Championship Points\" topic.\n" +
                    "Disqualification Reasons: the list shown when an operator DQs a run (Add / Save / Deactivate).\n\n" +
                    "─── PRINTERS & TIMESLIPS ───\n" +
                    "Timeslip Header: four lines printed centered at the top of every timeslip.\n" +
                    "Configured Printers: add / edit / delete / test timeslip printers. Each printer has its own\n" +
                    "connection (USB / COM / TCP), copies, line-feeds, cut-paper, \"Timeslip Output\" (both drivers on\n" +
                    "one slip vs a slip per driver), and \"Print on every run\" (auto-print at the end of each run;\n" +
                    "printers without it are reprint-only from Run History).\n\n" +
                    "─── DISPLAY ───\n" +
                    "Driver Registration custom data titles: rename the 7 custom driver fields.\n" +
                    "Appearance: toggle Dark / Light theme.\n" +
                    "Page Refresh: how often each web page (Scoreboard / Announcer / Practice / Qualify / Ladders /\n" +
                    "Staging) auto-refreshes in a browser.\n" +
                    "Scoreboard Video: an idle video file and the delay before it plays.\n\n" +
                    "─── SCOREBOARD ───\n" +
                    "Scoreboard Type: VelbeTia (native LED boards via the console) or Accutime (All-Sport dual-port\n" +
                    "serial). What the boards show — Reaction Times, Dial-ins, Vehicle Speed, Elapsed Times — plus\n" +
                    "Brightness are remembered and re-applied automatically on connect; click CONFIG SCOREBOARD to\n" +
                    "apply and save them. Blanking: \"After 30 seconds\" auto-clears a result left on the board; \"When\n" +
                    "receiving new results\" clears the previous result as the next pair stages.\n" +
                    "Display Timer / Display Clock send a countdown or time-of-day to the boards.\n" +
                    "Output mirrors: copy the live scoreboard state to a File (XML/JSON/PlainText, for OBS), the\n" +
                    "RA Vision wall (SSE), an RS-232 serial board, a TCP socket, or an HTTP webhook — each toggled\n" +
                    "independently. (The RA Vision toggle now actually starts/stops that feed.)\n\n" +
                    "─── DATA & NETWORK ───\n" +
                    "Database: New Database, Backup Now (also automatic at startup, rolling set), Restore… (takes a\n" +
                    "safety backup first; restart afterward), and Sample Data / Remove Samples for demos.\n" +
                    "LANDAVEL Results API: Server URL, API Key, Track ID for real-time result delivery (blank URL = off).\n" +
                    "VelbeTia Cloud: enable publishing, set the public Track Name, Test Connection, Reset Identity.\n" +
                    "Network Mode: shows Master vs Client; \"Reset Mode\" re-prompts on next restart.\n\n" +
                    "─── TOOLS ───\n" +
                    "Quick links to Align Sensors, Printer Setup, the 2750 Diagnostic Tools (with a Pop-Out for a\n" +
                    "second monitor), Utilities, and Live Timing Setup.\n\n" +
                    "─── USERS & ROLES ───\n" +
                    "Add / edit / delete users. Roles hold a set of per-screen permissions (the checkboxes); a role\n" +
                    "only sees the screens you allow. Built-in admin and built-in roles are protected.\n\n" +
                    "─── LIVE TIMING ───\n" +
                    "Built-in web server: Start / Stop and open the live pages in a browser, plus the per-page refresh\n" +
                    "rates. Race Results Stream: enable it and set a host/port to push every accepted result to an\n" +
                    "external system over TCP (pipe-delimited). Use Test Connection to verify the receiver." },

                new HelpTopic { Key = "multipc", Category = "Settings", Title = "Multi-PC Setup", Content =
                    $"Run multiple PCs at the track for data entry while one controls the hardware.\n\n" +
                    $"SETUP:\n1. On the MASTER PC: Share the Documents\\{BrandInfo.DataFolderName} folder on the network\n   - Right-click the folder > Properties > Sharing > Share\n   - Give read/write access to other users\n\n" +
                    "2. Connect all PCs to the same network\n   - A cheap WiFi router at the track works fine\n   - Or use an Ethernet switch for wired connections\n\n" +
                    $"3. On each CLIENT PC: Launch the application\n   - Choose \"Data Entry Client\" on first launch\n   - Browse to \\\\MASTER-PC\\{BrandInfo.DataFolderName} (the shared folder)\n   - The client connects to the shared database\n\n" +
                    "CLIENT CAPABILITIES:\n- Full access to driver registration, class editing\n- View and edit staging queue\n- View race results and standings\n- All changes are immediately visible to other clients\n\n" +
                    "CLIENT LIMITATIONS:\n- Cannot control timing hardware (Start Race, End Run, etc.)\n- No splash screen diagnostics\n- \"CLIENT MODE\" banner shows at the top\n\n" +
                    "The SQLite database uses WAL (Write-Ahead Logging) mode for safe concurrent access from multiple PCs." },

                new HelpTopic { Key = "api", Category = "API", Title = "Results API — Overview", Content =
                    "The Results API automatically pushes race results to a centralized cloud server in real-time as runs are accepted. This allows sanctioning bodies, websites, and other organizations to pull live data from your track without connecting directly to your timing system.\n\n" +
                    "ARCHITECTURE:\n  Track PC  ──POST──→  Cloud Server  ←──GET──  NHRA / Websites / Apps\n  (auto-push)           (stores data)          (pull anytime)\n\n" +
                    "WHY CENTRALIZED:\n- Track PCs are behind NATs, firewalls, and cellular hotspots\n- No static IP needed — the track pushes outbound\n- Data persists on the server even when the track PC is off\n- One standard API for all consumers\n\n" +
                    "SETUP:\n1. Go to System Settings\n2. Find the \"Results API (Cloud Publishing)\" card\n3. Enter the Server URL provided by the receiving organization\n4. Enter the API Key they gave you\n5. Enter your Track ID (unique identifier for your track)\n6. Click SAVE SETTINGS\n\nResults push automatically from that point on. Leave the URL blank to disable." },

                new HelpTopic { Key = "api-endpoints", Category = "API", Title = "Results API — Endpoints", Content =
                    "The app pushes data to these endpoints on the configured server:\n\n" +
                    "POST /api/results\n  Sent: Every time a run is accepted\n  Body: Single result JSON with all timing data\n  When: Immediately after \"Accept Run\" is clicked\n\n" +
                    "POST /api/results/batch\n  Sent: When reconnecting after being offline\n  Body: Array of queued results that failed to send earlier\n  When: Automatic retry every 30 seconds\n\n" +
                    "POST /api/event\n  Sent: When an event is activated\n  Body: Event name, venue, start/end dates\n  When: On event creation or activation\n\n" +
                    "POST /api/heartbeat\n  Sent: Every 60 seconds\n  Body: Track ID, timestamp, queued result count\n  When: Continuous while app is running\n\n" +
                    "HEADERS (on every request):\n  X-Api-Key: {your API key}\n  X-Track-Id: {your track ID}\n  Content-Type: application/json" },

                new HelpTopic { Key = "api-payload", Category = "API", Title = "Results API — Data Format", Content =
                    "Each result is sent as a JSON object with these fields:\n\n" +
                    "{\n" +
                    "  \"eventName\": \"Spring Nationals 2026\",\n" +
                    "  \"trackName\": \"Thunder Valley Dragway\",\n" +
                    "  \"mode\": \"Eliminations\",        // Practice, Qualifying, Eliminations, Manual\n" +
                    "  \"lane\": \"Left\",                 // Left or Right\n" +
                    "  \"driverName\": \"John Doe\",\n" +
                    "  \"className\": \"Pro\",\n" +
                    "  \"carNumber\": \"42\",\n" +
                    "  \"et\": 9.523,                    // Elapsed time (seconds)\n" +
                    "  \"speed\": 142.65,                // Finish speed (MPH or KPH)\n" +
                    "  \"rt\": 0.021,                    // Reaction time (seconds)\n" +
                    "  \"dialIn\": 9.500,                // Dial-in time\n" +
                    "  \"ft60\": 1.312,                  // 60ft ET\n" +
                    "  \"ft330\": 3.456,                 // 330ft ET\n" +
                    "  \"ft660\": 6.123,                 // 660ft ET (1/8 mile)\n" +
                    "  \"speed660\": 112.34,             // 660ft speed\n" +
                    "  \"ft1000\": 8.901,                // 1000ft ET\n" +
                    "  \"speed1000\": 132.10,            // 1000ft speed\n" +
                    "  \"isWinner\": true,\n" +
                    "  \"isRedLight\": false,\n" +
                    "  \"isBreakout\": false,\n" +
                    "  \"roundNumber\": 2,               // Elimination round (null for practice/qualifying)\n" +
                    "  \"pairedResultId\": 456,           // ID of the opponent's result\n" +
                    "  \"timestamp\": \"2026-04-06T14:23:45\"\n" +
                    "}\n\n" +
                    "Null fields are omitted from the JSON to reduce payload size.\n" +
                    "All times are in seconds. Speed unit matches the track's configuration (MPH or KPH)." },

                new HelpTopic { Key = "api-offline", Category = "API", Title = "Results API — Offline & Retry", Content =
                    "OFFLINE RESILIENCE:\nIf the cloud server is unreachable (no internet, server down, etc.), results are queued locally in memory and retried automatically.\n\n" +
                    "HOW IT WORKS:\n1. Result is accepted → app tries to POST to /api/results\n2. If POST fails → result is added to the retry queue\n3. Every 30 seconds → app tries to flush the queue via POST /api/results/batch\n4. On success → queued items are removed\n5. Status bar shows \"API: Result queued (offline) — N pending\"\n\n" +
                    "HEARTBEAT:\nA POST to /api/heartbeat is sent every 60 seconds. The server can use this to detect when a track goes offline. The heartbeat includes the number of queued results.\n\n" +
                    "IMPORTANT:\n- The queue is in-memory only — if the app is closed, unsent results are lost\n- Results are still saved to the local database regardless of API status\n- The API is fire-and-forget — it never blocks race operations\n\n" +
                    "FOR SERVER IMPLEMENTERS:\n- Return HTTP 200 for success\n- Any non-2xx status triggers a retry\n- The batch endpoint receives an array — process each result individually\n- Use X-Api-Key header for authentication\n- Use X-Track-Id header to identify which track sent the data" },

                new HelpTopic { Key = "utilities", Category = "Utilities", Title = "System Utilities", Content =
                    "REPRINT TIMESLIP:\nOpens Run History, where you reprint any past run's timeslip (and choose which printer).\n\n" +
                    "IMPORT / EXPORT (CSV):\nImport or export Classes, Drivers, and Results as Excel-friendly CSV files. Imports merge\nby key (class name / car number) and skip duplicate results.\n\n" +
                    "IMPORT .DAT:\nImport a legacy Director-11 / XLscorePRO result file (practice.dat, qualify.dat,\nelims.dat, manual.dat) into the active event — for migrating historical data.\n\n" +
                    "EXPORT POINTS:\nExport the season championship points standings (all classes) as a CSV.\n\n" +
                    "LOAD FILES / QUALIFY RUN ENTRY:\nShortcuts to the screens that do the work — \"Load Files\" opens Event Management (load /\nactivate / archive events; backup-restore is in System Settings), and \"Qualify Run Entry\"\nopens the editable Qualify standings screen.\n\n" +
                    "CHANGE CLASS:\nMove a registered driver from one class to another. Updates all related Practice and Qualifying runs.\n\n" +
                    "EDIT PRACTICE / EDIT QUALIFY / EDIT ELIMS:\nOpen the editable Practice / Qualify / Ladder screens to correct driver names, dial-ins,\nor results." },

                new HelpTopic { Key = "livetiming", Category = "Utilities", Title = "Live Timing Setup", Content =
                    "The built-in web server serves live timing pages accessible from any browser on the network.\n\n" +
                    "SETUP:\n1. Go to Live Timing Setup (sidebar or System Settings)\n2. Start the web server\n3. Note the URL displayed (e.g., http://192.168.1.100:9750)\n4. Open that URL on any device (phone, tablet, laptop)\n\n" +
                    "AVAILABLE PAGES:\n- /scoreboard — Live race results (ET, Speed, RT)\n- /announcer — Announcer display with driver info\n- /practice — Practice standings\n- /qualify — Qualifying standings\n- /staging — Staging queue\n- /ladder — Elimination brackets\n\n" +
                    "REFRESH RATES:\nConfigure auto-refresh intervals for each page here or in System Settings → Display.\nDefault: Scoreboard 5s, Announcer 10s, Standings 10s, Staging 10s.\n\n" +
                    "RACE RESULTS STREAM (TCP):\nEnable it and enter a host IP + port to push every accepted result to an external system\nas a pipe-delimited message (legacy \"makeStream\" format). Use Test Connection to verify the\nreceiver is reachable. The settings are saved and survive a restart." },

                new HelpTopic { Key = "noconnect", Category = "Troubleshooting", Title = "Cannot Connect to Hardware", Content =
                    "IF THE RED \"NOT CONNECTED\" BANNER SHOWS:\n\n" +
                    "1. CHECK THE CABLE\n" +
                    "   - Verify the USB-to-Serial adapter is plugged in\n" +
                    "   - Try a different USB port\n" +
                    "   - Check the serial cable to the 2750/2700 console\n\n" +
                    "2. CHECK THE COM PORT\n" +
                    "   - Go to System Settings\n" +
                    "   - Click the port dropdown — your adapter should appear (e.g., COM4)\n" +
                    "   - If no ports show, the adapter driver may not be installed\n\n" +
                    "3. VERIFY THE CONSOLE\n" +
                    "   - Is the 2750/2700 powered on?\n" +
                    "   - Check the console's display for error messages\n\n" +
                    "4. USE DIAGNOSTIC TOOLS\n" +
                    "   - Go to Diagnostic Tools in the sidebar\n" +
                    "   - Click \"Port Check\" — you should see an RX response in the log\n" +
                    "   - Click \"Version\" — should show the firmware revision\n" +
                    "   - If no responses, the cable or console may be the issue\n\n" +
                    "5. TRY OFFLINE MODE\n" +
                    "   - Go to System Settings and click \"PRACTICE OFFLINE\"\n" +
                    "   - This lets you test the software without hardware" },

                new HelpTopic { Key = "treeproblem", Category = "Troubleshooting", Title = "Tree Not Starting Correctly", Content =
                    "IF THE TREE GOES STRAIGHT TO GREEN:\n" +
                    "- Check the class tree type setting (Edit Classes)\n" +
                    "- PRO .400 should give simultaneous ambers\n" +
                    "- FULL .500 should cascade ambers one at a time\n" +
                    "- If wrong tree type, the protocol byte may not match — check Diagnostic Tools\n\n" +
                    "IF THE TREE DOESN'T START AT ALL:\n" +
                    "- Verify the system is connected (green status)\n" +
                    "- Check that a class is selected in Race Control\n" +
                    "- Try pressing START RACE on screen (not just the physical button)\n" +
                    "- Check the Diagnostic Tools packet log for errors\n\n" +
                    "IF THE PHYSICAL START BUTTON DOESN'T WORK:\n" +
                    "- The button sends F4 B to the PC\n" +
                    "- The PC should auto-send the tree start command\n" +
                    "- Check the Diagnostic Tools log — you should see \"START BUTTON pressed\"" },

                new HelpTopic { Key = "sensorissues", Category = "Troubleshooting", Title = "Sensor Alignment Issues", Content =
                    "IF SENSORS SHOW RED (NO RF):\n" +
                    "- The T-Link at that position has no signal\n" +
                    "- Check that the T-Link is powered on\n" +
                    "- Check antenna connections\n" +
                    "- Move closer to the console if out of range\n\n" +
                    "IF SENSORS SHOW YELLOW (MISALIGNED):\n" +
                    "- The beam is broken — something is blocking the sensor\n" +
                    "- Adjust the sensor alignment until the dot turns GREEN\n" +
                    "- Check for debris, dirt, or water on the sensor lenses\n\n" +
                    "IF ALL SENSORS STAY GRAY:\n" +
                    "- Alignment mode may not be active\n" +
                    "- Click \"ENTER ALIGN\" on the Align Sensors screen\n" +
                    "- Or use Diagnostic Tools > Align Enter\n\n" +
                    "USE THE SPLASH SCREEN:\nThe startup splash screen runs a 2-minute diagnostic showing all sensor and RF status. This is useful for a quick track check before racing starts." },

                new HelpTopic { Key = "printers", Category = "Settings", Title = "Printer Setup", Content =
                    "There are TWO kinds of printer, configured on the Printer Setup screen (also a tab\nunder System Settings → Printers).\n\n" +
                    "TIMESLIP PRINTERS:\n" +
                    "Thermal/receipt printers that print a slip at the end of each run. You can add as\nmany as you need — e.g. one at the end, one in the booth, one in the tech lane —\nand each has its own Enabled checkbox. Every ENABLED timeslip printer prints each\nrun at once.\n\n" +
                    "Per-printer settings:\n" +
                    "- Connection Type: Windows / Standard printer, Serial (COM / thermal), or Network (TCP/IP)\n" +
                    "- Address: pick from installed Windows printers, pick a COM port (+ baud), or enter host:port\n" +
                    "- Timeslip Output: how the slip(s) come out for this printer —\n" +
                    "    • Both drivers — 1 slip (the normal combined slip)\n" +
                    "    • Both drivers — 2 slips (the full slip printed twice)\n" +
                    "    • Both drivers — 3 slips\n" +
                    "    • Separate slip per driver (one slip per lane, each with just that driver)\n" +
                    "- Linefeeds After Print and Cut paper (for thermal printers)\n" +
                    "- Test Connection and Test Print buttons to verify it\n\n" +
                    "If a timeslip fails to print it's saved to a retry queue (survives restarts); the\nscreen shows the pending count with Retry and Discard buttons.\n\n" +
                    "REPORTS / DOCUMENTS PRINTER:\n" +
                    "A single standard Windows printer used for standings, ladders, and the reports\n(see the Reports topic) — separate from the timeslip printers. Pick the Windows\nprinter (leave blank for the Windows default), Save, and use Test Print to confirm.\n\"Print to PDF\" works by choosing a PDF printer here." },

                new HelpTopic { Key = "reports", Category = "Results", Title = "Reports", Content =
                    "The Reports screen generates printable documents for the active event. Pick a\nreport on the left, set any options (class, car number, mode, sort), click\nGENERATE PREVIEW to see it, then print or export.\n\n" +
                    "AVAILABLE REPORTS:\n" +
                    "- Registration List — entries for the event (optionally one class)\n" +
                    "- Check-In Sheet — registered drivers per class with car #, dial-in, and a ✓/☐ check\n" +
                    "  column, plus \"X of Y checked in\" counts — a printable staging-lanes check sheet\n" +
                    "- Bracket by Class — the saved elimination ladder for a class\n" +
                    "- Round Pairings (staging sheet) — the CURRENT round's matchups (left vs right lane,\n" +
                    "  car #, driver, dial-in) for a class, from the ladder or No-Ladder round\n" +
                    "- Run History by Car # / Class — every run for a car number\n" +
                    "- Standings — Practice or Qualifying, by class, with the same ranking as the standings screens\n" +
                    "- Season Points Standings — championship points per class, summed across events\n" +
                    "  (see Championship Points)\n" +
                    "- Practice Results / Qualifying Results / Final (Eliminations) Results\n" +
                    "- Driver List\n" +
                    "- Class List\n" +
                    "- System Configuration — a grouped summary of the current settings\n" +
                    "- Audit Log — the most recent changes (when / who / what), for review or compliance\n\n" +
                    "PRINTING & EXPORT:\n" +
                    "- \"Print to Reports Printer\" sends it silently to the Reports/Documents Windows\n" +
                    "  printer set on the Printer Setup screen.\n" +
                    "- \"Print…\" opens the Windows print dialog so you can choose any printer or Print to PDF.\n" +
                    "- \"Export PDF…\" saves a PDF directly — one click, no printer needed. The PDF is an\n" +
                    "  image-faithful copy of the printed layout (text is not selectable in the file).\n" +
                    "- \"Export CSV…\" saves the report's table data as a CSV you can open in Excel. Grouped\n" +
                    "  reports keep their section headings; the bracket ladder exports its matchup lines.\n\n" +
                    "NOTES:\n" +
                    "- Event-based reports need an active event; the Driver List, Class List, and System\n" +
                    "  Configuration reports work without one.\n" +
                    "- Result-distance reports respect the class finish distance (1/8, 1000ft, 1/4)." },
            };
    }
}
