/*
 * The jobs, each driven through the runner as a player would: a script of host commands on its
 * standard input, then checks on what it printed and left in its data folder.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ManaShield.Tests
{
    public class RunnerJobs
    {
        /// <summary>
        /// Worked out once for the whole class: the first folder, going up from the test binaries,
        /// that holds a stubs folder. The runner is looked up under it.
        /// </summary>
        private static readonly string Root = FindRoot();

        /// <summary>
        /// Goes up one parent at a time until a folder with a stubs subfolder is found. It never
        /// goes downwards.
        /// </summary>
        private static string FindRoot()
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        private static string NewData(string config = null)
        {
            // The GUID in "N" format gives every run its own folder, so saved profiles and configs
            // never carry over from one test to another.
            string data = Path.Combine(Path.GetTempPath(), "manashield-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // The config is written before the runner starts, so the runner reads it in place of
            // writing its defaults.
            if (config != null) File.WriteAllText(Path.Combine(data, "ValvoVex.ManaShield.cfg"), config);
            return data;
        }

        /// <summary>Runs the runner on a script (one command a line) and returns what it printed.</summary>
        private static string RunIn(string data, string script, string switches = "")
        {
            // The tests run from bin/<configuration>/<framework>/, so the parent of the base
            // folder names the build configuration (Debug, for example). The runner is taken from
            // the same configuration.
            string configuration = new DirectoryInfo(System.AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            string runner = Path.Combine(Root, "stubs", "Runner", "bin", configuration, "net10.0", "Runner.dll");
            // Both paths are quoted so that folders with spaces stay single arguments. The
            // switches follow unquoted, so they can hold several words.
            var info = new ProcessStartInfo("dotnet", $"\"{runner}\" \"{data}\" {switches}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            using var process = Process.Start(info);
            // Each ';' in the script becomes a line break, so a single command can't contain a
            // semicolon. A quit is added to every script so the session ends by itself.
            process.StandardInput.Write(script.Replace(';', '\n') + "\nquit\n");
            process.StandardInput.Close();
            // Output is read to the end before waiting for exit. A runner that fills the output
            // pipe can't then block while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Every run fails if the runner logged any error or printed a message of its own with
            // the "runner:" prefix.
            Assert.DoesNotContain("[Error", output);
            Assert.DoesNotContain("runner:", output);
            return output;
        }

        private static string Run(string script, string switches = "") => RunIn(NewData(), script, switches);

        /// <summary>The first capture of pattern after the marker line "> command".</summary>
        private static string After(string output, string command, string pattern)
        {
            // The runner echoes each command as "> command". A command with line breaks is matched
            // as consecutive echoed lines.
            string marker = "> " + command.Replace("\n", "\n> ") + "\n";
            // Only the first echo counts. After("press SecondaryAttack") reads from the first
            // press, and the pattern may match text printed by later commands. "([^>]*)" stops at
            // the next echo; "([^>]*>[^>]*)" also takes in the next command's output.
            int at = output.IndexOf(marker, System.StringComparison.Ordinal);
            Assert.True(at >= 0, "no command " + command);
            var match = Regex.Match(output.Substring(at + marker.Length), pattern);
            Assert.True(match.Success, $"'{pattern}' not printed after {command}");
            // Every pattern must have a capture group; its first group is returned.
            return match.Groups[1].Value;
        }

        private static float Number(string output, string command, string pattern) => Parse(After(output, command, pattern));

        /// <summary>
        /// Unlike After, this overload does not assert a match. A failed match yields an empty
        /// string, which Parse rejects with an exception.
        /// </summary>
        private static float Number(string text, string pattern) => Parse(Regex.Match(text, pattern).Groups[1].Value);

        /// <summary>
        /// Invariant culture keeps "2.5" readable on machines whose locale uses a decimal comma.
        /// </summary>
        private static float Parse(string number) => float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Gives a level-1 staff, equips it and waits a second so it can fill up. The number after
        /// the item is its level, as the menu test's "holding ManaShield level 3" shows.
        /// </summary>
        private const string Staff = "give ManaShield 1;equip ManaShield;wait 1";

        [Fact]
        public void Load_RegistersEverythingWritesTheConfigAndUnpatchesOnQuit()
        {
            string data = NewData();
            string output = RunIn(data, "wait 1");
            foreach (string line in new[] { "Registered DS_ManaShieldBall", "Registered ManaShield (clone of StaffShield, primary from StaffFireball).",
                "Registered DS_ManaShieldBubble", "Registered DS_ManaShieldDisk", "Mana Shield 1.6.0 loaded (", "Config: station=GaldrTable/1,", "Harmony patches left: 0" })
                Assert.Contains(line, output);
            string cfg = Path.Combine(data, "ValvoVex.ManaShield.cfg");
            Assert.Equal(new[] { "[1 - Item]", "[2 - Shield]", "[3 - Mana]", "[4 - HUD]", "[9 - Debug]" },
                File.ReadAllLines(cfg).Where(l => l.StartsWith("[")).ToArray());

            // The config file is written with five sections. Raising StationLevel to 15 is
            // reported as level 10 on the next run, so the level is capped there.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("StationLevel = 1", "StationLevel = 15"));
            Assert.Contains("Config: station=GaldrTable/10,", RunIn(data, "wait 1"));
        }

        [Fact]
        public void Settings_ExtraItemsWarnCountAndChangesRebuild()
        {
            // HelmetMage:5 is a valid entry, while 'Broken' and 'Foo:x' are only warned about. The
            // level-1 staff's 10 mana plus 5 gives 15, and at 8 pixels a mana that is the
            // 120-pixel width.
            string output = RunIn(NewData("[1 - Item]\nExtraManaItems = HelmetMage:5, Broken, Foo:x\n"),
                Staff + ";give HelmetMage;wait 1;screen;sync BubbleDiameter=8;sync BubbleDiameter=8;press SecondaryAttack;wait 1;look;set Requirements=Bronze:2;recipe ManaShield");
            Assert.Contains("[Warning:Mana Shield] ExtraManaItems: 'Broken'", output);
            Assert.Contains("[Warning:Mana Shield] ExtraManaItems: 'Foo:x'", output);
            Assert.Equal("120", After(output, "screen", @"width (\d+)"));
            Assert.Contains("bubble=8m", After(output, "sync BubbleDiameter=8", @"Received server config: (.*)"));
            // The same BubbleDiameter is synced twice but received only once. The diameter of 8
            // shows up as a radius of 4 on the next cast.
            Assert.Single(Regex.Matches(output, "Received server config"));
            Assert.Contains("Server config updated: ", output);
            Assert.Equal(4f, Number(output, "look", @"radius ([\d.]+)"));
            Assert.Equal("Bronze 2", After(output, "recipe ManaShield", @"(Bronze \d+)"));
        }

        [Fact]
        public void Staff_IsSetUpAndItsRecipeFollowsTheSettings()
        {
            string output = Run("recipe ManaShield");
            Assert.Contains("recipe ManaShield: piece_magetable level 1, Bronze 5 (+5 a level), ShieldCore 1 (+1 a level)", output);
            Assert.Contains("item ManaShield: 5 levels, attack fires DS_ManaShieldBall, secondary attack fires nothing", output);

            // An unknown item in Requirements is named in a warning. ShieldCore, left out of the
            // list, drops to 0 for the first level. A station of None makes the recipe craftable
            // by hand.
            output = RunIn(NewData("[1 - Item]\nRequirements = Bronze:5,Nope:2\nCraftingStation = None\n"), "recipe ManaShield");
            Assert.Contains("Requirements: 'Nope' is not an item", output);
            Assert.Contains("recipe ManaShield: by hand, Bronze 5 (+5 a level), ShieldCore 0 (+1 a level)", output);
        }

        [Fact]
        public void Mana_MaxFromGearRegenerationAfterTheDelayAndSavedAcrossLogin()
        {
            string data = NewData();
            // The mana bar already reads 14 before anything is equipped. Absorbing the shot drops
            // it to 11, and it stays there 1.9 s after the bubble is dropped. One more second
            // lifts it to 12.
            string output = RunIn(data, "give ManaShield 3;give ManaShield 1;wait 1;screen;equip ManaShield;press SecondaryAttack;wait 1;" +
                "shoot 300 0 1 -15 0 0 30;wait 1;press SecondaryAttack;wait 1.9;screen;wait 1.01;screen;logout;login;give ManaShield 3;wait 1;screen");
            Assert.Equal("14", After(output, "screen", @"mana bar: (\d+)"));
            Assert.Equal("11", After(output, "wait 1.9", @"mana bar: (\d+), fill 0.79"));
            Assert.Equal("12", After(output, "wait 1.01", @"mana bar: (\d+), fill 0.8,"));
            // The mana left is saved to profile.txt under a single key with up to three decimals.
            // After logging back in, the bar reads 12 again.
            Assert.Matches(@"^ValvoVex\.ManaShield\.mana=11\.\d{1,3}$", File.ReadAllText(Path.Combine(data, "profile.txt")).Trim());
            Assert.Equal("12", After(output, "login", @"mana bar: (\d+)"));
        }

        [Fact]
        public void Bubble_CastRefusedFadedCollapsedAndMobile()
        {
            // The first press comes before the staff has had time to fill, so it is refused. The
            // second press casts a radius-2.5 bubble with 10 fuel, the third lets it fade, and the
            // fourth casts one that the 1200 shot breaks.
            string output = Run("set DebugLogging=true;give ManaShield 1;equip ManaShield;press SecondaryAttack;wait 1;press SecondaryAttack;wait 1;look;" +
                "press SecondaryAttack;wait 1;press SecondaryAttack;wait 1;shoot 1200 0 1 -15 0 0 30;wait 1");
            Assert.Equal("Not enough mana.", After(output, "press SecondaryAttack", @"\[Center\] (.*)"));
            Assert.Contains("Cast trigger after 0.3", output);
            Assert.Equal(10f, Number(output, "look", @"radius 2.5, fuel ([\d.]+)"));
            Assert.Equal("Your shield fades.", After(output, "look", @"\[Center\] (.*)"));
            Assert.Contains("Your shield collapses.", After(output, "shoot 1200 0 1 -15 0 0 30", @"(.*collapses.*)"));

            // A disk thrown while the bubble stands: one heavy shot still gives a single collapse
            // message.
            output = Run(Staff + ";press SecondaryAttack;wait 1;press Attack;wait 1.5;shoot 1200 0 1 -15 0 0 30;wait 1");
            Assert.Single(Regex.Matches(output, "Your shield collapses."));

            // In Mobile mode the level-3 bubble (radius 7.5, a 15 m diameter) moves with the
            // player to z=4.
            output = Run("set ShieldMode=Mobile;give ManaShield 3;equip ManaShield;wait 1;press SecondaryAttack;wait 1;walk 0 0 2 2;look");
            Assert.Matches(@"player: at \(0, 0, 4\).*\nobject: DS_ManaShieldBubble\(Clone\) at \(0, 0, 4\), facing \(0, 0, 1\), radius 7.5", output);
        }

        [Fact]
        public void BubbleAbsorbs_ShotsFromOutsideOnly()
        {
            // The shot from z=-15 is outside the 2.5 radius and takes the fuel from 10 to 7. The
            // shot from z=1 starts inside, leaves the fuel at 7 and flies on past the bubble.
            string output = Run(Staff + ";press SecondaryAttack;wait 1;shoot 300 0 1 -15 0 0 30;wait 1;look;shoot 300 0 1 1 0 0 30;wait 1;look");
            Assert.Equal(7f, Number(output, "look", @"fuel ([\d.]+)"));
            Assert.Equal(7f, Number(output, "shoot 300 0 1 1 0 0 30", @"fuel ([\d.]+)"));
            Assert.True(Number(output, "shoot 300 0 1 1 0 0 30", @"projectile_shot\(Clone\) at \(0, 1, ([\d.]+)\)") > 2.5f);
        }

        [Fact]
        public void Disk_ThrownGrowsBlocksFromBeyondAndDrops()
        {
            // The disk lands about 15 m ahead, facing back toward the caster. It is under full
            // size 1.1 s after the throw and at 5 by 1.3 s.
            string output = Run(Staff + ";press Attack;wait 1.1;look;wait 0.2;look;shoot 300 0 1 40 0 0 -30;wait 2;shoot 300 0 1 1 0 0 30;wait 1;look;press Attack;wait 1.02;look;screen");
            Assert.Matches(@"object: DS_ManaShieldDisk\(Clone\) at \(0, 0, 15\.\d+\), facing \(0, 0, -1\), size ", output);
            Assert.True(Number(output, "wait 1.1", @"DS_ManaShieldDisk.*size ([\d.]+)") < 5f);
            Assert.Equal(5f, Number(output, "wait 0.2", @"DS_ManaShieldDisk.*size ([\d.]+)"));
            // A shot from inside the disk's range, flying outward, passes it, while the shot
            // coming in from z=40 is stopped. A second throw takes the disk away within 1.02 s.
            Assert.True(Number(output, "shoot 300 0 1 1 0 0 30", @"projectile_shot\(Clone\) at \(0, 1, ([\d.]+)\)") > 16f);
            Assert.Equal("Your shield fades.", After(output, "shoot 300 0 1 1 0 0 30", @"\[Center\] (.*)"));
            Assert.DoesNotContain("DS_ManaShieldDisk", After(output, "wait 1.02", @"([^>]*)"));
            Assert.Equal("7", After(output, "screen", @"mana bar: (\d+)"));
        }
    
        [Fact]
        public void Bodies_KeptOutOfBubblesAndDisksOneWay()
        {
            // A creature walking in from z=-8 stops at about -2.9. One spawned inside at z=1 walks
            // out freely. The log, cart and boat all stay at least 2.5 from the centre.
            string output = Run(Staff + ";press SecondaryAttack;wait 1;spawn Creature 0 0 -8 0 0 2;spawn Creature 0 0 1 0 0 -2;" +
                "spawn TreeLog 8 0.5 0 -6 0 0;spawn Cart -8 0 0 4 0 0;spawn Boat 0 0 8 0 0 -4;wait 5;look");
            string look = After(output, "look", @"([^>]*)");
            Assert.Matches(@"Creature\(Clone\) at \(0, [\d.]+, -2\.9\d?\)", look);
            Assert.True(Number(look, @"Creature\(Clone\) at \(0, 0, (-[\d.]+)\)") < -2.5f);
            Assert.True(Number(look, @"TreeLog\(Clone\) at \(([\d.]+),") >= 2.5f);
            Assert.True(Number(look, @"Cart\(Clone\) at \((-[\d.]+),") <= -2.5f);
            Assert.True(Number(look, @"Boat\(Clone\) at \(0, 0, ([\d.]+)\)") >= 2.5f);
            Assert.True(Number(look, @"fuel ([\d.]+)") < 10f, "the log's impact costs mana");

            // Bodies moving toward the caster from beyond the disk at z≈15.9 are held behind it.
            // The creature starting at z=14 and moving away crosses it to past 20, so the block
            // works one way only.
            output = Run(Staff + ";press Attack;wait 2;spawn Creature 0 0 25 0 0 -3;spawn Creature 0 0 14 0 0 3;" +
                "spawn TreeLog 0 0.5 22 0 0 -6;spawn Cart 0 0 24 0 0 -4;spawn Boat 0 0 26 0 0 -4;wait 4;look;screen");
            foreach (string body in new[] { @"Creature\(Clone\)", "TreeLog", "Cart", "Boat" })
                Assert.True(Number(output, "look", body + @".* at \(0, 0, ([\d.]+)\), facing \(0, 0, -1\)") > 15.9f, body + " crossed the disk");
            Assert.True(Number(output, "look", @"Creature\(Clone\) at \(0, 0, ([\d.]+)\), facing \(0, 0, 1\)") > 20f);
            Assert.Equal("9", After(output, "screen", @"mana bar: (\d+)"));

            // With BlockBodies off, the same creature walks in past -2.
            output = Run("set BlockBodies=false;" + Staff + ";press SecondaryAttack;wait 1;spawn Creature 0 0 -6 0 0 2;wait 3;look");
            Assert.True(Number(output, "look", @"Creature\(Clone\) at \(0, 0, (-?[\d.]+)\)") > -2f);
        }

        [Fact]
        public void Melee_FromOutsideStoppedForMana()
        {
            // A hit from z=-5, outside, costs 3 mana and leaves health at 1000. A hit from z=1,
            // inside, takes health to 700.
            string output = Run(Staff + ";press SecondaryAttack;wait 1;melee 300 0 0 -5;screen;melee 300 0 0 1;screen;" +
                "spawn Piece 0 0 1 0 0 0;melee 200 0 0 9 Piece;look;screen;set BlockMelee=false;melee 300 0 0 -6;screen;melee 200 0 0 9 Piece;look");
            Assert.Equal("7", After(output, "melee 300 0 0 -5", @"mana bar: (\d+)"));
            Assert.Equal("1000", After(output, "melee 300 0 0 -5", @"health (\d+)"));
            Assert.Equal("700", After(output, "melee 300 0 0 1", @"health (\d+)"));
            // The 200 hit aimed at the piece is paid from mana (7 to 5), so the piece keeps 400.
            // With BlockMelee off, both the player (700 to 400) and the piece (400 to 200) take
            // damage.
            Assert.Equal("400", After(output, "melee 200 0 0 9 Piece", @"Piece\(Clone\).*health (\d+)"));
            Assert.Equal("5", After(output, "melee 200 0 0 9 Piece", @"mana bar: (\d+)"));
            Assert.Equal("400", After(output, "melee 300 0 0 -6", @"health (\d+)"));
            Assert.Equal("200", After(output, "melee 300 0 0 -6", @"Piece\(Clone\).*health (\d+)"));
        }

        [Fact]
        public void Menu_PicksSizeAndClosesAndHoldsInput()
        {
            // Block opens the size menu; hover and click use 1-based tile numbers. Attack while
            // the menu is open throws no disk, and picking 5 m gives a bubble of radius 2.5.
            string output = Run("give ManaShield 3;equip ManaShield;wait 1;press Block;screen;hover 2;screen;press Attack;wait 2;look;" +
                "click 1;wait 0.1;screen;wait 0.5;press SecondaryAttack;wait 1.01;look;press Block;key Escape;screen;press Block;wait 0.11;press Block;wait 0.12;screen;" +
                "press Block;give StaffFireball;equip StaffFireball;wait 0.2;screen");
            Assert.Contains("tiles: [MAX*] [5 m] [10 m] [15 m] [OFF]\nlabel: Size: Max (15 m, follows the staff's level)   ·   Walk-through: OFF", output);
            Assert.Contains("blocking no, holding ManaShield level 3", output);
            Assert.Equal("Size: 10 m", After(output, "hover 2", @"label: (.*)"));
            Assert.DoesNotContain("DS_Mana", After(output, "wait 2", @"([^>]*>[^>]*)"));
            Assert.Equal("Mana Shield: Size: 5 m", After(output, "click 1", @"\[TopLeft\] (.*)"));
            Assert.Equal("menu: closed", After(output, "wait 0.1", @"(menu: \w+)"));
            Assert.Equal(2.5f, Number(output, "wait 1.01", @"radius ([\d.]+)"));
            // Escape, a second Block press and switching to another staff each close the menu.
            foreach (string closing in new[] { "key Escape", "wait 0.12", "equip StaffFireball" })
                Assert.Equal("menu: closed", After(output, closing, @"(menu: \w+)"));
        }

        [Fact]
        public void WalkThrough_OpenLetsTheCasterPassOnly()
        {
            // With walk-through on, the caster walks from 0 to 6 and back through the bubble,
            // while a creature is still stopped at about -2.9. Once it is switched off, the caster
            // can't get back in from outside.
            string output = Run(Staff + ";press Block;click 2;wait 0.5;press SecondaryAttack;wait 1;spawn Creature 0 0 -8 0 0 2;walk 0 0 2 3;look;walk 0 0 -2 3;look;" +
                "press Block;click 2;wait 0.5;walk 0 0 2 3.01;walk 0 0 -2 3.01;look");
            Assert.Equal("Walk-through: ON for every player", After(output, "click 2", @"Mana Shield: (.*)"));
            Assert.Equal("(0, 0, 6)", After(output, "walk 0 0 2 3", @"player: at (\(.*?\))"));
            string back = After(output, "walk 0 0 -2 3", @"([^>]*>[^>]*)");
            Assert.Contains("player: at (0, 0, 0)", back);
            Assert.Matches(@"Creature\(Clone\) at \(0, [\d.]+, -2\.9", back);
            Assert.True(Number(output, "walk 0 0 -2 3.01", @"player: at \(0, 0, ([\d.]+)\)") >= 2.5f);
        }

        [Fact]
        public void Hud_ManaBarFollowsManaAndHidesWhenFull()
        {
            string output = Run("give ManaShield 3;equip ManaShield;wait 1;screen;press SecondaryAttack;wait 1;shoot 300 0 1 -15 0 0 30;wait 1;screen;" +
                "set BarPixelsPerMana=2;press SecondaryAttack;wait 0.5;screen");
            // The bar hides while mana is full; at 8 pixels a mana, 14 mana is 112 pixels. With
            // BarPixelsPerMana=2 the same 14 mana takes 28 pixels.
            Assert.Contains("mana bar: 14, fill 1, width 112, hidden", output);
            Assert.Equal("11, fill 0.79, width 112, visible", After(output, "shoot 300 0 1 -15 0 0 30", @"mana bar: (.*)"));
            Assert.Equal("width 28, visible", After(output, "wait 0.5", @"(width .*)"));

            // While a bubble stands the bar shows even at full mana. It stays up 0.5 s after the
            // bubble drops and is hidden 1.2 s after.
            output = Run("give ManaShield 1;equip ManaShield;wait 1;press SecondaryAttack;wait 1.01;screen;press SecondaryAttack;wait 0.5;screen;wait 0.7;screen");
            Assert.Equal("visible", After(output, "wait 1.01", @"mana bar: 10, fill 1, width 80, (\w+)"));
            Assert.Equal("visible", After(output, "wait 0.5", @"mana bar: .*, (\w+)"));
            Assert.Equal("hidden", After(output, "wait 0.7", @"mana bar: .*, (\w+)"));
        }

        [Fact]
        public void Api_ExamplePlugInRaisesLiftsFeedsAndStopsABubble()
        {
            // The --example switch loads the example plug-in, and F7 to F10 call its raise, lift,
            // absorb and stop actions.
            string output = Run("give ManaShield 1;wait 1;screen;give HelmetMage;wait 1;key F7;wait 1.03;look;key F8;wait 1.01;look;key F9;wait 0.5;key F10;wait 1.02;key F9", "--example");
            Assert.Equal("80", After(output, "screen", @"mana bar: 10, fill 1, width (\d+)"));
            Assert.Contains("[Info   :Mana Shield Example] StartBubble (raised) -> 1001:", output);
            Assert.Equal("14", After(output, "key F7", @"mana=[\d.]+/(\d+)"));
            Assert.Contains("DS_ManaShieldBubble(Clone) at (0, 1.5, 0), facing (0, 0, 1), radius 4", After(output, "wait 1.03", @"([^>]*>[^>]*)"));
            Assert.Contains("at (0, 2.5, 0)", After(output, "wait 1.01", @"([^>]*>[^>]*)"));
            float before = Number(output, "key F8", @"mana=([\d.]+)");
            // Absorbing 200 through the API costs 4 mana, checked to two decimal places. After F10
            // stops the bubble, the same call returns False.
            Assert.Equal(before - 4f, Number(output, "key F9", @"AbsorbDamage 200 -> True;.*mana=([\d.]+)"), 2);
            Assert.Contains("HasBubble=False, LocalBubble=0:0", After(output, "key F10", @"(.*)"));
            Assert.Contains("AbsorbDamage 200 -> False", After(output, "wait 1.02", @"(AbsorbDamage.*)"));
        }

        [Fact]
        public void Guilds_OpenShieldTakesTheGuildAndItsBrightenedColour()
        {
            // The --guilds switch turns on guild support. The guild colour #804000 is scaled up so
            // its brightest channel reaches 1: 128/255≈0.502 becomes 1.0 and 64/255≈0.251 becomes
            // 0.5.
            string output = Run("set DebugLogging=true;guild 7 #804000;" + Staff + ";press SecondaryAttack;wait 1;press Block;click 2;wait 0.5;" +
                "spawn Player 1 0 -8 0 0 3;guild 7 #804000 spawned;spawn Player -1 0 -8 0 0 3;guild 9 #0000ff spawned;wait 5;look", "--guilds");
            Assert.Contains("Shields opened: scope Guild, guild 7, colour RGBA(1.000, 0.500, 0.000, 1.000)", output);
            Assert.Contains("Walk-through: ON for you and your guild", output);
            // The guild-mate at x=1 walks through to past z=3, while the player from guild 9 is
            // pushed out sideways to x≤-2.5.
            Assert.True(Number(output, "look", @"Player\(Clone\) at \(1, 0, ([\d.]+)\)") > 3f, "the guild-mate was held");
            Assert.True(Number(output, "look", @"Player\(Clone\) at \((-[\d.]+),") <= -2.5f, "the other guild's player walked through");
        }
    }
}
