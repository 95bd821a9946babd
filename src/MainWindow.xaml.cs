/*
 * Loads a game's team and kit-colour data, lets the user edit kit slots and move teams between
 * unlicensed and licensed ids, then saves the results uncompressed. The Team files are read first
 * into Teams, which maps each team id to its source label and name; the UniColor file is then
 * parsed into UnicolorEntries, and each entry's name is looked up in Teams, so this order of
 * loading is required. Two list views show filtered views of UnicolorEntries, split at the 0x40000
 * id mask, and a grid edits the kit list of the selected licensed team in place. Edit handlers set
 * changesMade, which drives the unsaved-work prompts, and licensing can queue real ids whose
 * Team.bin kit-count byte is patched on save. Saving writes Team.bin only when ids are queued,
 * then writes UniColor.bin from UnicolorEntries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Ionic.Zlib;
using Wintellect.PowerCollections;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;

namespace Kit_Studio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One of the ten 8-byte kit slots of a UniColor record. The grid edits KitTypeName,
        /// IconType and the two colours; the type byte is not kept in step with those edits, so
        /// WriteUniColorBin maps KitTypeName back to a byte and recomputes KitTypeOrder from it.
        /// </summary>
        public class KitEntry
        {

            public byte KitType { get; set; }
            public string KitTypeName { get; set; }
            public string KitTypeOrder { get; set; }
            public byte IconType { get; set; }
            public System.Windows.Media.Color Color1 { get; set; }
            public System.Windows.Media.Color Color2 { get; set; }

            public KitEntry(byte kitType, byte iconType, System.Windows.Media.Color color1, System.Windows.Media.Color color2)
            {
                this.KitType = kitType;
                // Indexing throws KeyNotFoundException for a type byte that is not a key of
                // kitTypeNamePairs. LoadUniColorEntries replaces slots past the kit count with
                // 0xFF first, so only a used slot holding an unknown byte reaches this throw.
                this.KitTypeName = MainWindow.kitTypeNamePairs[kitType][0];
                // Two-digit sort key used when writing: CL kits "00" to "09", default kits "11" to
                // "21", and Unused "99", so used slots are written before unused ones.
                this.KitTypeOrder = MainWindow.kitTypeNamePairs[kitType][1];
                this.IconType = iconType;
                this.Color1 = color1;
                this.Color2 = color2;
            }
        };

        /// <summary>
        /// Item type for the kit-type combo box. The grid binds SelectedValuePath to _Value, so the
        /// display string is the value written back into KitEntry.KitTypeName. _Key holds the type
        /// byte but is not read.
        /// </summary>
        public class KitTypeComboBoxPairs
        {
            public int _Key { get; set; }
            public string _Value { get; set; }

            public KitTypeComboBoxPairs(int _key, string _value)
            {
                this._Key = _key;
                this._Value = _value;
            }

        };

        /// <summary>
        /// Combo items for the icon byte; key and value are equal and run from 0x00 to 0x17, so the
        /// list holds 24 choices.
        /// </summary>
        public class IconTypeComboBoxPairs
        {
            public int _Key { get; set; }
            public int _Value { get; set; }

            public IconTypeComboBoxPairs(int _key, int _value)
            {
                this._Key = _key;
                this._Value = _value;
            }
        };

        /// <summary>
        /// One 85-byte UniColor record. TeamId keeps any mask bits and equals the dictionary key;
        /// RealId is TeamId with only the low 14 bits kept.
        /// </summary>
        public class UniColorEntry
        {
            public int TeamId { get; set; }
            public int RealId { get; set; }
            /// <summary>
            /// The count read from the file. WriteUniColorBin does not read it; it counts the slots
            /// whose name is not "Unused" instead.
            /// </summary>
            public byte KitCount { get; set; }
            public string TeamName { get; set; }
            public List<KitEntry> KitEntries { get; set; }
            public UniColorEntry(int teamId, int realId, byte kitCount, string teamName, List<KitEntry> kitEntries)
            {
                this.TeamId = teamId;
                this.RealId = realId;
                this.KitCount = kitCount;
                this.TeamName = teamName;
                this.KitEntries = kitEntries;
            }

        };

        /// <summary>
        /// Two-way map for kit types. WriteUniColorBin finds the byte and the sort key by matching
        /// the display string, so each string here must equal the one in the ktcbp combo list
        /// character for character.
        /// </summary>
        public static readonly SortedDictionary<byte, string[]> kitTypeNamePairs = new SortedDictionary<byte, string[]>
        {
            // key: hex of kit/icon type, value: display name and correct sorting order
            {0, new[] {"00 - Def. Player 1st", "11"}},
            {1, new[] {"01 - Def. Player 2nd", "12"}},
            {2, new[] {"02 - Def. Player 3rd", "13"}},
            {3, new[] {"03 - Def. Player 4th", "14"}},
            {4, new[] {"04 - Def. Player 5th", "15"}},
            {5, new[] {"05 - Def. Player 6th", "16"}},
            {6, new[] {"06 - Def. Player 7th", "17"}},
            {7, new[] {"07 - Def. Player 8th", "18"}},
            {8, new[] {"08 - Def. Player 9th", "19"}},
            {16, new[] {"10 - Def. Goalkeeper 1st", "20"}},
            {17, new[] {"11 - Def. Goalkeeper 2nd", "21"}},
            {32, new[] {"20 - CL Player 1st", "00"}},
            {33, new[] {"21 - CL Player 2nd", "01"}},
            {34, new[] {"22 - CL Player 3rd", "02"}},
            {35, new[] {"23 - CL Player 4th", "03"}},
            {36, new[] {"24 - CL Player 5th", "04"}},
            {37, new[] {"25 - CL Player 6th", "05"}},
            {38, new[] {"26 - CL Player 7th", "06"}},
            {39, new[] {"27 - CL Player 8th", "07"}},
            {40, new[] {"28 - CL Player 9th", "08"}},
            {48, new[] {"30 - CL Goalkeeper 1st", "09"}},
            {255, new[] {"Unused", "99"}},
        };

        /// <summary>
        /// Team id to (source label, team name), filled from every opened Team file. The
        /// constructor argument allows duplicate values, so the same id read from several files
        /// keeps one pair per file, and lookups filter by label.
        /// </summary>
        Wintellect.PowerCollections.MultiDictionary<int, KeyValuePair<string, string>> Teams = new MultiDictionary<int, KeyValuePair<string, string>>(true);
        /// <summary>
        /// UniColor records keyed by their full id, so masked variants of one team sit apart and
        /// iteration, which WriteUniColorBin follows when writing, runs in ascending id order.
        /// </summary>
        SortedDictionary<int, UniColorEntry> UnicolorEntries = new SortedDictionary<int, UniColorEntry>();
        /// <summary>
        /// Real ids whose Team.bin kit-count byte is patched on the next save;
        /// btnLicenseTeams_Click adds each id at most once.
        /// </summary>
        List<int> TeamsToLicense = new List<int>();
        /// <summary>
        /// Id offsets for each team variant. A stored id is the real id plus one of these: for
        /// example 0x4000 + 100 = 16484 marks a Libertadores entry of team 100, and 0x40000 + 100 =
        /// 262244 an unlicensed regular one.
        /// </summary>
        int maskLibertadores = 0x4000,
            maskACL = 0x10000,
            maskSudam2013 = 0x14000,
            maskSudam2014 = 0x18000,
            maskUnlicensedRegular = 0x40000;

        /// <summary>
        /// Stays true until an open finishes, so the discard prompt in miOpen_Click is skipped when
        /// nothing is loaded.
        /// </summary>
        bool firstOpening = true;
        bool changesMade;
        string initialSavePath = "";
        /// <summary>
        /// Path of the selected file whose name ends with Team.bin, ignoring case; the last such
        /// file wins. An empty value stops licensing from queuing Team.bin patches.
        /// </summary>
        string teamBinPath = "";

        /// <summary>
        /// Builds the two combo item lists and stores them as window resources under "ktcbp" and
        /// "itcbp", which is how the markup's combo boxes can reach them.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            List<KitTypeComboBoxPairs> ktcbp = new List<KitTypeComboBoxPairs>();

            // "Unused" is listed first; its string matches the 255 entry of kitTypeNamePairs, so
            // choosing it clears the slot when the file is written.
            ktcbp.Add(new KitTypeComboBoxPairs(0xFF, "Unused"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x00, "00 - Def. Player 1st"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x01, "01 - Def. Player 2nd"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x02, "02 - Def. Player 3rd"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x03, "03 - Def. Player 4th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x04, "04 - Def. Player 5th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x05, "05 - Def. Player 6th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x06, "06 - Def. Player 7th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x07, "07 - Def. Player 8th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x08, "08 - Def. Player 9th"));

            ktcbp.Add(new KitTypeComboBoxPairs(0x10, "10 - Def. Goalkeeper 1st"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x11, "11 - Def. Goalkeeper 2nd"));

            ktcbp.Add(new KitTypeComboBoxPairs(0x20, "20 - CL Player 1st"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x21, "21 - CL Player 2nd"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x22, "22 - CL Player 3rd"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x23, "23 - CL Player 4th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x24, "24 - CL Player 5th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x25, "25 - CL Player 6th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x26, "26 - CL Player 7th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x27, "27 - CL Player 8th"));
            ktcbp.Add(new KitTypeComboBoxPairs(0x28, "28 - CL Player 9th"));

            ktcbp.Add(new KitTypeComboBoxPairs(0x30, "30 - CL Goalkeeper 1st"));

            // Resources.Add throws if the key already exists, so the constructor can only register
            // these once per window.
            this.Resources.Add("ktcbp", ktcbp);

            List<IconTypeComboBoxPairs> itcbp = new List<IconTypeComboBoxPairs>();

            itcbp.Add(new IconTypeComboBoxPairs(0x00, 0x00));
            itcbp.Add(new IconTypeComboBoxPairs(0x01, 0x01));
            itcbp.Add(new IconTypeComboBoxPairs(0x02, 0x02));
            itcbp.Add(new IconTypeComboBoxPairs(0x03, 0x03));
            itcbp.Add(new IconTypeComboBoxPairs(0x04, 0x04));
            itcbp.Add(new IconTypeComboBoxPairs(0x05, 0x05));
            itcbp.Add(new IconTypeComboBoxPairs(0x06, 0x06));
            itcbp.Add(new IconTypeComboBoxPairs(0x07, 0x07));
            itcbp.Add(new IconTypeComboBoxPairs(0x08, 0x08));
            itcbp.Add(new IconTypeComboBoxPairs(0x09, 0x09));

            itcbp.Add(new IconTypeComboBoxPairs(0x0A, 0x0A));
            itcbp.Add(new IconTypeComboBoxPairs(0x0B, 0x0B));
            itcbp.Add(new IconTypeComboBoxPairs(0x0C, 0x0C));
            itcbp.Add(new IconTypeComboBoxPairs(0x0D, 0x0D));
            itcbp.Add(new IconTypeComboBoxPairs(0x0E, 0x0E));
            itcbp.Add(new IconTypeComboBoxPairs(0x0F, 0x0F));
            itcbp.Add(new IconTypeComboBoxPairs(0x10, 0x10));
            itcbp.Add(new IconTypeComboBoxPairs(0x11, 0x11));
            itcbp.Add(new IconTypeComboBoxPairs(0x12, 0x12));
            itcbp.Add(new IconTypeComboBoxPairs(0x13, 0x13));

            itcbp.Add(new IconTypeComboBoxPairs(0x14, 0x14));
            itcbp.Add(new IconTypeComboBoxPairs(0x15, 0x15));
            itcbp.Add(new IconTypeComboBoxPairs(0x16, 0x16));
            itcbp.Add(new IconTypeComboBoxPairs(0x17, 0x17));

            this.Resources.Add("itcbp", itcbp);

        }

        /// <summary>
        /// Opening runs in two dialogs: Team files, then the UniColor file. Cancelling either
        /// dialog leaves all lists empty and resets the window to its first-opening state.
        /// </summary>
        private void miOpen_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirmation = MessageBoxResult.Yes;

            // No prompt is shown before the first successful open or when nothing was edited;
            // confirmation stays Yes and loading goes ahead.
            if (!this.firstOpening && this.changesMade == true)
            {
                confirmation = MessageBox.Show("You haven't saved your changes yet. Clicking YES at this point would discard all your unsaved work.\n\nDo you wish to proceed?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            }

            if (confirmation == MessageBoxResult.Yes)
            {
                bool cancelled = false;

                // reset everything first

                this.Teams.Clear();
                // All state is dropped before the dialogs open, so answering Yes discards the
                // previous data even if the user then cancels.
                this.UnicolorEntries.Clear();
                TeamsToLicense.Clear();
                txtDump.Clear();
                teamBinPath = "";

                // The views point at the now-empty dictionary until LoadUniColorEntries assigns
                // the filtered views.
                this.lvLicensedTeams.ItemsSource = this.UnicolorEntries;
                this.lvUnlicensedTeams.ItemsSource = this.UnicolorEntries;
                this.lvLicensedKits.ItemsSource = null;

                this.btnDeleteUniColorEntry.IsEnabled = false;
                this.btnLicenseTeams.IsEnabled = false;
                chkLicenseInTeamBinToo.IsEnabled = false;
                txtAddTeamId.IsEnabled = false;
                btnAddUniColorEntry.IsEnabled = false;
                txtLicFilter.IsEnabled = false;
                txtUnlicFilter.IsEnabled = false;

                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.RestoreDirectory = true;
                openFileDialog.FileName = "";
                openFileDialog.Filter = "Team files (*Team*.bin)|*Team*.bin|Bin files (*.bin)|*.bin|All files (*.*)|*.*";
                openFileDialog.Title = "Select Team.bin, Team1.bin, ..., Team6.bin files";
                openFileDialog.Multiselect = true;

                if (openFileDialog.ShowDialog() == true)
                {
                    // Every selected file is parsed, and their teams are merged into Teams; each
                    // record's source label comes from its own file name.
                    foreach (String file in openFileDialog.FileNames)
                    {
                        this.LoadTeamFile(file);

                        // This check ignores case, but LoadTeamFile's label checks do not, so a
                        // file named with different casing can be chosen here yet get an empty
                        // label there.
                        if (Path.GetFileName(file).EndsWith("Team.bin", StringComparison.OrdinalIgnoreCase))
                        {
                            teamBinPath = file;
                        }
                    }
                }
                else
                {
                    cancelled = true;
                }

                // The same dialog object is reused for the UniColor file, so every setting that
                // differs is assigned again.
                if (!cancelled)
                {
                    openFileDialog.RestoreDirectory = true;
                    openFileDialog.FileName = "";
                    openFileDialog.Filter = "UniColor files (*UniColor*.bin)|*UniColor*.bin|Bin files (*.bin)|*.bin|All files (*.*)|*.*";
                    openFileDialog.Title = "Select UniColor.bin file";

                    if (openFileDialog.ShowDialog() == true)
                    {
                        // LoadUniColorEntries needs Teams filled, which the first dialog did;
                        // DumpUniColorFile reads the file a second time to produce the text
                        // listing.
                        this.LoadUniColorEntries(openFileDialog.FileName);
                        this.DumpUniColorFile(openFileDialog.FileName);
                    }
                    else
                    {
                        cancelled = true;
                    }
                }

                // Both dialogs must succeed; on a cancel the Team data loaded by the first dialog
                // is thrown away too.
                if (cancelled)
                {
                    TeamsToLicense.Clear();
                    this.Teams.Clear();
                    this.UnicolorEntries.Clear();

                    this.lvLicensedTeams.ItemsSource = this.UnicolorEntries;
                    this.lvUnlicensedTeams.ItemsSource = this.UnicolorEntries;
                    this.lvLicensedKits.ItemsSource = null;
                    txtLicFilter.IsEnabled = false;
                    txtUnlicFilter.IsEnabled = false;

                    this.changesMade = false;
                    miSave.IsEnabled = false;
                    this.firstOpening = true;
                }
                else
                {
                    // A fresh load has no edits, so Save stays disabled until a handler marks a
                    // change.
                    this.firstOpening = false;
                    this.changesMade = false;
                    this.miSave.IsEnabled = false;

                    // Save dialogs start in the folder of the chosen UniColor file.
                    initialSavePath = Path.GetDirectoryName(openFileDialog.FileName);

                    // Adding and filtering only make sense with a loaded UniColor file, so they
                    // are enabled only here.
                    txtAddTeamId.IsEnabled = true;
                    btnAddUniColorEntry.IsEnabled = true;
                    txtLicFilter.IsEnabled = true;
                    txtUnlicFilter.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Reads one Team file as 1400-byte records and adds (label, name) under each record's team
        /// id to Teams.
        /// </summary>
        private void LoadTeamFile(string fName)
        {
            const int TEAM_ENTRY_SIZE = 1400;

            // The buffer is either the inflated body or, for an uncompressed file, the whole file
            // including its 16-byte header; records are counted from the start of whichever is
            // returned.
            byte[] body_buff = this.ReadCompressedStream(fName);

            // extract each entry
            // A trailing partial record is ignored by the integer division.
            var nEntries = body_buff.Length / TEAM_ENTRY_SIZE;

            for (var iEntry = 0; iEntry < nEntries; iEntry++)
            {
                var entry = Slice(body_buff, iEntry * TEAM_ENTRY_SIZE, TEAM_ENTRY_SIZE);
                // The team id is the 4-byte integer at record offset 8, read in machine byte
                // order.
                var teamId = BitConverter.ToInt32(Slice(entry, 8, 4), 0);

                var teamNameBytes = Slice(entry, 234, 70);
                // The name field is 70 bytes of UTF-8 padded with NULs; removing every NUL gives
                // the visible name.
                var teamName = System.Text.Encoding.UTF8.GetString(teamNameBytes).Replace("\0", "");

                var dataFileName = Path.GetFileName(fName);

                var teamType = "";

                // The label depends on the exact, case-sensitive end of the file name; a name
                // matching none of these leaves an empty label, which no later lookup searches
                // for.
                if (dataFileName.EndsWith("Team.bin")) { teamType = "(REGULAR)"; }
                else if (dataFileName.EndsWith("Team1.bin")) { teamType = "(LIBERTADORES)"; }
                else if (dataFileName.EndsWith("Team4.bin")) { teamType = "(ACL)"; }
                else if (dataFileName.EndsWith("Team5.bin")) { teamType = "(SUDAMERICANA 2013)"; }
                else if (dataFileName.EndsWith("Team6.bin")) { teamType = "(SUDAMERICANA 2014)"; }

                // Duplicate ids across files are allowed, so a team present in Team.bin and
                // Team1.bin gets two pairs under one key.
                Teams.Add(teamId, new KeyValuePair<string, string>(teamType, teamName));
            }
        }
        /// <summary>
        /// Parses UniColor records of 85 bytes: a 4-byte id, a kit-count byte and ten 8-byte kit
        /// slots.
        /// </summary>
        private void LoadUniColorEntries(string fName)
        {
            const int UNICOLOR_ENTRY_SIZE = 85;
            const int KIT_ENTRY_SIZE = 8;

            byte[] body_buff = this.ReadCompressedStream(fName);

            // Integer division drops a trailing partial record.
            var nEntries = body_buff.Length / UNICOLOR_ENTRY_SIZE;

            for (var iEntry = 0; iEntry < nEntries; iEntry++)
            {
                var entry = Slice(body_buff, iEntry * UNICOLOR_ENTRY_SIZE, UNICOLOR_ENTRY_SIZE);
                var teamId = BitConverter.ToInt32(Slice(entry, 0, 4), 0);
                // Masking with 16383 (0x3FFF) keeps the low 14 bits: 262244 & 16383 = 100.
                var realId = (teamId & 16383);

                // Count of used slots; slots at or beyond it are treated as unused below.
                var nKits = Slice(entry, 4, 1)[0];
                var kitEntries = Slice(entry, 5, 80);

                string teamType = "(REGULAR)";
                // The label comes from which mask, subtracted from the id, leaves exactly the real
                // id. For 82020: 82020 - 0x4000 is not 100 and 82020 - 0x10000 is not 100, but
                // 82020 - 0x14000 = 100, giving Sudamericana 2013. An id matching no mask stays
                // REGULAR.
                if (teamId - maskLibertadores == realId) { teamType = "(LIBERTADORES)"; }
                else if (teamId - maskACL == realId) { teamType = "(ACL)"; }
                else if (teamId - maskSudam2013 == realId) { teamType = "(SUDAMERICANA 2013)"; }
                else if (teamId - maskSudam2014 == realId) { teamType = "(SUDAMERICANA 2014)"; }
                else if (teamId - maskUnlicensedRegular == realId) { teamType = "(REGULAR)"; }

                // Picks the first Teams pair for the real id with the same label; with no match
                // ElementAtOrDefault yields a default pair, so the name is null.
                String teamName = Teams[realId].Where(pair => pair.Key == teamType).ElementAtOrDefault(0).Value;

                // Variants get the label appended to tell them apart in the lists; a null name
                // then becomes just a space and the label.
                if (teamType != "(REGULAR)")
                {
                    teamName += " " + teamType;
                }

                UniColorEntry uniColorEntry = new UniColorEntry(teamId, realId, nKits, teamName, new List<KitEntry>(10));

                for (var iKitEntry = 0; iKitEntry < 10; iKitEntry++)
                {
                    var kitEntry = Slice(kitEntries, iKitEntry * KIT_ENTRY_SIZE, KIT_ENTRY_SIZE);
                    byte kitType = Slice(kitEntry, 0, 1)[0];
                    // Slots past the count become 0xFF (Unused) whatever byte the file holds
                    // there, so KitEntry's lookup never sees them.
                    if (iKitEntry >= nKits) { kitType = 0xFF; }
                    byte logoType = Slice(kitEntry, 1, 1)[0];

                    // Each colour is stored as R, G, B bytes; alpha is forced to 255 because the
                    // file holds none.
                    var color1 = Slice(kitEntry, 2, 3);
                    System.Windows.Media.Color c1 = new System.Windows.Media.Color();
                    c1.R = color1[0]; c1.G = color1[1]; c1.B = color1[2]; c1.A = 255;

                    var color2 = Slice(kitEntry, 5, 3);
                    System.Windows.Media.Color c2 = new System.Windows.Media.Color();
                    c2.R = color2[0]; c2.G = color2[1]; c2.B = color2[2]; c2.A = 255;

                    KitEntry newKitEntry = new KitEntry(kitType, logoType, c1, c2);

                    uniColorEntry.KitEntries.Add(newKitEntry);
                }

                // Add throws if two records carry the same full id.
                UnicolorEntries.Add(teamId, uniColorEntry);
            }

            // The split is strict on both sides, so an entry whose key is exactly 0x40000 appears
            // in neither list. Licensed view includes the Libertadores, ACL and Sudamericana
            // variants, whose keys are all below 0x40000.
            this.lvLicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key < this.maskUnlicensedRegular);
            this.lvUnlicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key > this.maskUnlicensedRegular);
        }
        /// <summary>
        /// Appends one text line per UniColor record to txtDump, in file order, with the id, name,
        /// label, licence status and real id.
        /// </summary>
        private void DumpUniColorFile(string fName)
        {
            const int UNICOLOR_ENTRY_SIZE = 85;

            byte[] body_buff = this.ReadCompressedStream(fName);

            var nEntries = body_buff.Length / UNICOLOR_ENTRY_SIZE;

            for (var iEntry = 0; iEntry < nEntries; iEntry++)
            {
                var entry = Slice(body_buff, iEntry * UNICOLOR_ENTRY_SIZE, UNICOLOR_ENTRY_SIZE);
                var teamId = BitConverter.ToInt32(Slice(entry, 0, 4), 0);
                var realId = (teamId & 16383);

                String teamName = "";
                string teamType = "(REGULAR)";
                String legalStatus = "(LICENSED)";

                // When Teams has nothing for the real id, the line keeps the REGULAR and LICENSED
                // defaults and an empty name, whatever the mask bits say.
                if (Teams[realId].Count > 0)
                {
                    // Same mask tests as LoadUniColorEntries; only the 0x40000 case changes the
                    // status, for example 262244 prints as "262244 name (REGULAR) (UNLICENSED)
                    // (real ID: 100)".
                    if (teamId - maskLibertadores == realId) { teamType = "(LIBERTADORES)"; }
                    else if (teamId - maskACL == realId) { teamType = "(ACL)"; }
                    else if (teamId - maskSudam2013 == realId) { teamType = "(SUDAMERICANA 2013)"; }
                    else if (teamId - maskSudam2014 == realId) { teamType = "(SUDAMERICANA 2014)"; }
                    else if (teamId - maskUnlicensedRegular == realId) { teamType = "(REGULAR)"; legalStatus = "(UNLICENSED)"; }

                    var teamInfoPair = Teams[realId].Where(pair => pair.Key == teamType).ElementAtOrDefault(0);
                    
                    teamName = teamInfoPair.Value;
                }

                txtDump.AppendText(String.Format("{0} {1} {2} {3} (real ID: {4})", teamId.ToString(), teamName, teamType, legalStatus, realId.ToString()));
                txtDump.AppendText(System.Environment.NewLine);
            }
        }

        /// <summary>
        /// Copies a sub-range through LINQ; a range running past the end returns a shorter or empty
        /// array rather than throwing, so a following [0] on it fails instead.
        /// </summary>
        byte[] Slice(byte[] aBytes, int aStart, int aLength)
        {
            return aBytes
                .Skip(aStart)
                .Take(aLength)
                .ToArray();
        }

        /// <summary>
        /// Returns false, meaning compressed, only when header bytes 3 to 7 match the five-byte
        /// signature and the size at offset 8 equals the file length minus the 16-byte header. Any
        /// other header is treated as already uncompressed.
        /// </summary>
        private bool isInflated(byte[] header, long streamLen)
        {
            var zlibMagicWord = new byte[] { 0x57, 0x45, 0x53, 0x59, 0x53 };
            var packedSize = BitConverter.ToInt32(Slice(header, 8, 4), 0);

            if (zlibMagicWord.SequenceEqual(Slice(header, 3, 5)))
            {
                if (packedSize == streamLen - 16)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Returns the file's payload: for a compressed file the inflated bytes that follow the
        /// 16-byte header, otherwise every byte of the file, header included.
        /// </summary>
        private byte[] ReadCompressedStream(string fName)
        {
            using (var filestream = new FileStream(fName, FileMode.Open, FileAccess.Read))
            {
                var fiHeader = new byte[16];

                // The header and body are read in two calls; the body length assumes a file of at
                // least 16 bytes, since a shorter one gives a negative array size.
                filestream.Read(fiHeader, 0, 16);

                byte[] body_buff = new byte[filestream.Length - 16];
                filestream.Read(body_buff, 0, (int)(filestream.Length - 16));

                // isInflated gets the full file length so it can compare it with the size stored
                // in the header.
                if (!isInflated(fiHeader, filestream.Length))
                {
                    // inflate the zlib stream that follows the header
                    using (MemoryStream inStream = new MemoryStream(body_buff))
                    using (MemoryStream outStream = new MemoryStream())
                    using (ZlibStream zipStream = new ZlibStream(inStream, CompressionMode.Decompress, true))
                    {
                        this.CopyStream(zipStream, outStream);
                        // Only the inflated body is returned; the 16-byte header is dropped.
                        body_buff = outStream.ToArray();
                        return body_buff;
                    }
                }
                else
                {
                    // already uncompressed: return header and body unchanged
                    var rBuff = new byte[fiHeader.Length + body_buff.Length];
                    // Header first, then body, rebuilding the original byte order of the file.
                    fiHeader.CopyTo(rBuff, 0);
                    body_buff.CopyTo(rBuff, fiHeader.Length);

                    return rBuff;
                }
            }
        }

        /// <summary>
        /// Writes the buffer as is, with no compression. The status label is updated even when the
        /// write throws.
        /// </summary>
        private void WriteUncompressedFile(string fName, byte[] uncompressed_body_buff)
        {
            using (var filestream = new FileStream(fName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                try
                {
                    filestream.Write(uncompressed_body_buff, 0, uncompressed_body_buff.Length);
                    filestream.Flush();
                }
                finally
                {
                    lblStatus.Content = Path.GetFileName(fName) + " file saved!";
                }
            }
        }

        /// <summary>
        /// Copies in 1000-byte chunks until Read returns 0.
        /// </summary>
        private void CopyStream(System.IO.Stream src, System.IO.Stream dest)
        {
            var buffer = new byte[1000];

            var len = src.Read(buffer, 0, buffer.Length);

            while (len > 0)
            {
                dest.Write(buffer, 0, len);
                len = src.Read(buffer, 0, buffer.Length);
            }

            dest.Flush();
        }

        /// <summary>
        /// Saves in two steps: Team.bin only when ids are queued for licensing, then UniColor.bin.
        /// Both default to uncompressed names and start in the folder of the opened UniColor file.
        /// </summary>
        private void miSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.InitialDirectory = this.initialSavePath;
            saveFileDialog1.ValidateNames = true;

            // With nothing queued, the Team.bin dialog is skipped and only UniColor.bin is
            // offered.
            if (TeamsToLicense.Count > 0)
            {
                saveFileDialog1.FileName = "unzlib_Team.bin";
                saveFileDialog1.DefaultExt = ".bin";
                saveFileDialog1.Filter = "Team files (*Team*.bin)|*Team*.bin|Bin files (*.bin)|*.bin";
                saveFileDialog1.Title = "Save Team.bin file As ...";

                if (saveFileDialog1.ShowDialog() == true)
                {
                    string fName = saveFileDialog1.FileName;

                    // Overwrites an existing .bak of the same name, so only the most recent
                    // previous file is kept.
                    if (File.Exists(fName))
                    {
                        File.Copy(fName, fName + ".bak", true);
                    }

                    // Reads from the Team.bin chosen when opening, not from the file picked here,
                    // and writes the patched copy to the picked name.
                    LicenseTeamsInTeamBin(teamBinPath, fName, TeamsToLicense);
                }

            }

            // The same dialog is reused, so each property that differs is set again.
            saveFileDialog1.FileName = "unzlib_UniColor.bin";
            saveFileDialog1.DefaultExt = ".bin";
            saveFileDialog1.Filter = "UniColor files (*UniColor*.bin)|*UniColor*.bin|Bin files (*.bin)|*.bin";
            saveFileDialog1.Title = "Save UniColor.bin file As ...";

            if (saveFileDialog1.ShowDialog() == true)
            {
                string fName = saveFileDialog1.FileName;

                if (File.Exists(fName))
                {
                    File.Copy(fName, fName + ".bak", true);
                }

                // Cancelling this second dialog leaves changesMade set, so the unsaved prompts
                // still appear even if Team.bin was written.
                WriteUniColorBin(fName, UnicolorEntries);

                // Later edits set changesMade again, so the unsaved-changes prompt comes back.
                this.changesMade = false;
            }
        }

        /// <summary>
        /// Raises the kit-count byte at record offset 23 to 7 for each team whose id is in the
        /// list, then writes the whole buffer uncompressed.
        /// </summary>
        private void LicenseTeamsInTeamBin(string fileName, string saveName, List<int> TeamsToLicense)
        {
            const int TEAM_ENTRY_SIZE = 1400;

            byte[] body_buff = this.ReadCompressedStream(fileName);

            var nEntries = body_buff.Length / TEAM_ENTRY_SIZE;

            for (var iEntry = 0; iEntry < nEntries; iEntry++)
            {
                var entry = Slice(body_buff, iEntry * TEAM_ENTRY_SIZE, TEAM_ENTRY_SIZE);
                var teamId = BitConverter.ToInt32(Slice(entry, 8, 4), 0);
                // The kit-count byte of the Team record; the id read beside it at offset 8 is the
                // real id that btnLicenseTeams_Click queues.
                var kitCount = Slice(entry, 23, 1)[0];

                if (TeamsToLicense.Contains(teamId))
                {
                    // Counts 5, 1 and 4 become 7; any other count, including 7 itself, is left as
                    // it is.
                    if (kitCount == 0x05 || kitCount == 0x01) { body_buff[(iEntry * TEAM_ENTRY_SIZE) + 23] = 0x07; }
                    else if (kitCount == 0x04) { body_buff[(iEntry * TEAM_ENTRY_SIZE) + 23] = 0x07; }
                }
            }

            // The output holds exactly the buffer ReadCompressedStream returned, so a compressed
            // input is written as its inflated body without the 16-byte header.
            WriteUncompressedFile(saveName, body_buff);
        }

        /// <summary>
        /// Serialises every entry in ascending key order as a 4-byte id, a count byte and its kit
        /// slots, then writes the bytes uncompressed.
        /// </summary>
        private void WriteUniColorBin(string saveName, SortedDictionary<int, UniColorEntry> unicolorEntries)
        {
            MemoryStream memoryStream = new MemoryStream();

            foreach (KeyValuePair<int, UniColorEntry> item in unicolorEntries)
            {
                UniColorEntry uEntry = item.Value;
                int teamId = uEntry.TeamId;
                // The id is written in machine byte order, matching how the loader reads it.
                memoryStream.Write(BitConverter.GetBytes(teamId), 0, 4);

                // A shallow copy: the KitEntry objects are shared, so the KitTypeOrder updates
                // below also change the entries shown in the grid.
                List<KitEntry> sortedKitEntries = new List<KitEntry>(uEntry.KitEntries);

                foreach (KitEntry kitEntry in sortedKitEntries)
                {
                    // The grid changes only KitTypeName, so the sort key is looked up again from
                    // the name. A name missing from the table gives a default pair with a null
                    // array, and indexing it throws.
                    kitEntry.KitTypeOrder = kitTypeNamePairs.FirstOrDefault(x => x.Value[0] == kitEntry.KitTypeName).Value[1];
                }

                // The count is recomputed from the names: for example two default kits, one
                // goalkeeper kit and seven "Unused" slots give 3.
                byte writeKitCount = (byte)sortedKitEntries.Count(entry => entry.KitTypeName != "Unused");
                memoryStream.WriteByte(writeKitCount);

                // Sorting by the two-digit key writes CL kits first, then default kits, then
                // unused slots; OrderBy is stable, so slots with equal keys keep their list order.
                foreach (var kitEntry in from x in sortedKitEntries orderby x.KitTypeOrder ascending select x)
                {
                    var kitTypeName = kitEntry.KitTypeName;
                    // Maps the display name back to its type byte; "Unused" gives 255.
                    var writeKitType = kitTypeNamePairs.FirstOrDefault(x => x.Value[0] == kitTypeName).Key;

                    memoryStream.WriteByte(writeKitType);

                    var writeKitLogo = kitEntry.IconType;
                    memoryStream.WriteByte(writeKitLogo);

                    var writeColor1 = kitEntry.Color1;
                    memoryStream.WriteByte(writeColor1.R);
                    memoryStream.WriteByte(writeColor1.G);
                    memoryStream.WriteByte(writeColor1.B);

                    var writeColor2 = kitEntry.Color2;
                    memoryStream.WriteByte(writeColor2.R);
                    memoryStream.WriteByte(writeColor2.G);
                    memoryStream.WriteByte(writeColor2.B);
                }


            }


            // An entry holding ten kits writes 4 + 1 + 10 × 8 = 85 bytes, the record size the
            // loader expects.
            using (var filestream = new FileStream(saveName, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                try
                {
                    byte[] uncompressed_body_buff = memoryStream.ToArray();


                    filestream.Write(uncompressed_body_buff, 0, uncompressed_body_buff.Length);
                    filestream.Flush();
                }
                finally
                {
                    lblStatus.Content = Path.GetFileName(saveName) + " file saved!";
                }
            }
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirmation = MessageBoxResult.Yes;

            if (this.changesMade == true)
            {
                confirmation = MessageBox.Show("You haven't saved your changes. Do you really want to exit?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            }

            if (confirmation == MessageBoxResult.Yes)
            {
                // The user has answered already, so Window_Closing does not ask again.
                this.changesMade = false;
                // Close raises Window_Closing, which no longer prompts because changesMade was
                // just cleared.
                this.Close();
            }
        }

        /// <summary>
        /// Shows the kits of the newly selected licensed team; a change that only removes a
        /// selection leaves the grid as it was.
        /// </summary>
        private void lvLicensedTeams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The grid is bound to the entry's own list, so grid edits change UnicolorEntries
                // directly and are picked up by WriteUniColorBin.
                this.lvLicensedKits.ItemsSource = ((KeyValuePair<int, UniColorEntry>)lvLicensedTeams.SelectedValue).Value.KitEntries;
                // NaN restores automatic width after the filter code collapsed the grid to 0.
                this.lvLicensedKits.Width = double.NaN;
            }
        }

        /// <summary>
        /// Any new combo choice marks the data as changed; events that only clear a selection are
        /// ignored.
        /// </summary>
        private void cbKitType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.changesMade = true;
                this.miSave.IsEnabled = true;
            }
        }

        private void cbKitIcon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.changesMade = true;
                this.miSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only a real colour change counts, so setting the same colour again does not enable Save.
        /// </summary>
        private void cpColor1_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            if (e.OldValue != e.NewValue)
            {
                this.changesMade = true;
                this.miSave.IsEnabled = true;
            }
        }

        private void cpColor2_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            if (e.OldValue != e.NewValue)
            {
                this.changesMade = true;
                this.miSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Converts each selected unlicensed entry to a licensed one by moving it from its masked
        /// key to its real id, then refreshes both lists and clears the selection.
        /// </summary>
        private void btnLicenseTeams_Click(object sender, RoutedEventArgs e)
        {
            foreach (var selectedItem in lvUnlicensedTeams.SelectedItems)
            {
                KeyValuePair<int, UniColorEntry> kvp = (KeyValuePair<int, UniColorEntry>)selectedItem;
                int teamRealId = kvp.Value.RealId;
                int teamId = kvp.Value.TeamId;

                // A licensed entry under the real id blocks the move, since two records with one
                // id could not both be kept in the dictionary.
                if (!UnicolorEntries.ContainsKey(teamRealId))
                {
                    // The new entry has TeamId and RealId both equal to the real id; for example
                    // key 262394 (0x40000 + 250) becomes key 250, which falls in the licensed
                    // view.
                    UniColorEntry newEntry = new UniColorEntry(teamRealId, teamRealId, UnicolorEntries[teamId].KitCount, UnicolorEntries[teamId].TeamName, new List<KitEntry>(10));
                    // The kit list is shared with the old entry rather than copied, which keeps
                    // every edited colour and type.
                    newEntry.KitEntries = UnicolorEntries[teamId].KitEntries;
                    // The old masked key must be removed, or the unlicensed list would still show
                    // it and it would be saved as well.
                    UnicolorEntries.Remove(teamId);
                    UnicolorEntries.Add(teamRealId, newEntry);

                    this.changesMade = true;
                    this.miSave.IsEnabled = true;

                    // The real id is queued for the Team.bin kit-count patch only when the
                    // checkbox is ticked and a Team.bin was opened.
                    if (chkLicenseInTeamBinToo.IsChecked == true && teamBinPath != "")
                    {
                        // Prevents a duplicate id in the queue when a team is licensed again after
                        // a failed attempt.
                        bool alreadyExists = TeamsToLicense.Any(id => id == teamRealId);

                        if (!alreadyExists)
                        {
                            TeamsToLicense.Add(teamRealId);
                        }
                        
                    }
                }
                else
                {
                    // The entry stays unlicensed and the loop goes on with the rest of the
                    // selection.
                    MessageBox.Show(String.Format("Unlicensed team {0} (ID {1}) already exists as licensed team. You should rather delete this entry.", kvp.Value.TeamName, teamId), "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

            }

            // update listviews
            this.lvLicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key < this.maskUnlicensedRegular);
            // Both views are rebuilt because entries moved from one range to the other.
            this.lvUnlicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key > this.maskUnlicensedRegular);

            // Clearing the selection matches the buttons being disabled just below.
            this.lvUnlicensedTeams.SelectedIndex = -1;
            this.btnDeleteUniColorEntry.IsEnabled = false;
            this.btnLicenseTeams.IsEnabled = false;
            chkLicenseInTeamBinToo.IsEnabled = false;
        }

        /// <summary>
        /// Removes the selected unlicensed entries from UnicolorEntries by their full id; one entry
        /// is removed without asking, several only after the user confirms.
        /// </summary>
        private void btnDeleteUniColorEntry_Click(object sender, RoutedEventArgs e)
        {
            var numItems = lvUnlicensedTeams.SelectedItems.Count;

            if (numItems > 0)
            {
                MessageBoxResult confirmation = MessageBoxResult.Yes;

                // The single-item path asks nothing, so one click deletes the entry at once.
                if (numItems == 1)
                {
                    var selectedItem = lvUnlicensedTeams.SelectedItem;
                    KeyValuePair<int, UniColorEntry> kvp = (KeyValuePair<int, UniColorEntry>)selectedItem;
                    int teamId = kvp.Value.TeamId;

                    if (UnicolorEntries.ContainsKey(teamId))
                    {
                        // remove from UniColor
                        UnicolorEntries.Remove(teamId);

                        this.changesMade = true;
                        this.miSave.IsEnabled = true;
                    }
                }
                else
                {
                    // Answering No leaves every entry in place, but the list is still refreshed
                    // and the selection cleared below.
                    confirmation = MessageBox.Show(String.Format("You are about to delete {0} items. Do you wish to proceed?", numItems), "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                    if (confirmation == MessageBoxResult.Yes)
                    {
                        foreach (var selectedItem in lvUnlicensedTeams.SelectedItems)
                        {
                            KeyValuePair<int, UniColorEntry> kvp = (KeyValuePair<int, UniColorEntry>)selectedItem;
                            int teamId = kvp.Value.TeamId;

                            if (UnicolorEntries.ContainsKey(teamId))
                            {
                                // remove from UniColor
                                UnicolorEntries.Remove(teamId);

                                this.changesMade = true;
                                this.miSave.IsEnabled = true;
                            }
                        }
                    }
                }

                // Only the unlicensed view is rebuilt, since deletion here touches only keys above
                // 0x40000.
                this.lvUnlicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key > this.maskUnlicensedRegular);
                this.lvUnlicensedTeams.SelectedIndex = -1;

                this.btnDeleteUniColorEntry.IsEnabled = false;
                this.btnLicenseTeams.IsEnabled = false;
                chkLicenseInTeamBinToo.IsEnabled = false;
            }
        }

        /// <summary>
        /// Enables the licensing actions when something is added to the selection; this handler
        /// never disables them.
        /// </summary>
        private void lvUnlicensedTeams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                this.btnDeleteUniColorEntry.IsEnabled = true;
                this.btnLicenseTeams.IsEnabled = true;
                chkLicenseInTeamBinToo.IsEnabled = true;
            }
        }

        /// <summary>
        /// Re-syncs the licensing buttons with the selection when the unlicensed tab is shown
        /// again; other tabs need no update.
        /// </summary>
        private void OnTabSelected(object sender, RoutedEventArgs e)
        {
            TabItem selectedTab = sender as TabItem;

            if (selectedTab != null)
            {
                switch (selectedTab.Name)
                {
                    case "tabItemUnlicensed":
                        if (lvUnlicensedTeams.SelectedItems.Count > 0)
                        {
                            this.btnDeleteUniColorEntry.IsEnabled = true;
                            this.btnLicenseTeams.IsEnabled = true;
                            chkLicenseInTeamBinToo.IsEnabled = true;
                        }
                        else
                        {
                            this.btnDeleteUniColorEntry.IsEnabled = false;
                            this.btnLicenseTeams.IsEnabled = false;
                            chkLicenseInTeamBinToo.IsEnabled = false;
                        }
                        break;
                    case "tabItemLicensed":
                        break;
                    case "tabItemMisc":
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Marks a change whenever the binding pushes a value into a kit-type combo box.
        /// </summary>
        private void cbKitType_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            this.changesMade = true;
            this.miSave.IsEnabled = true;
        }

        /// <summary>
        /// Closing is only stopped when unsaved changes exist and the user answers No.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult confirmation = MessageBoxResult.Yes;

            if (this.changesMade == true)
            {
                confirmation = MessageBox.Show("You haven't saved your changes. Do you really want to exit?", "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            }

            if (confirmation == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Shows a fixed help text in a message box; it reads no state.
        /// </summary>
        private void miInstructions_Click(object sender, RoutedEventArgs e)
        {
            string msg = "1. What files are necessary for this program?\r\n" +
                "Latest versions of (preferrably from the same Data pack):\r\n" +
                "        - Team.bin\r\n" +
                "        - Team1.bin\r\n" +
                "        - Team4.bin\r\n" +
                "        - Team5.bin\r\n" +
                "        - Team6.bin\r\n" +
                "        - UniColor.bin\r\n" +
                "                \r\n" +
                "2. Does this program support EDIT.bin file?\r\n" +
                "No. Database files only.\r\n\r\n" +
                "3. Can this program read both zlibbed and unzlibbed .bin files?\r\n" +
                "Yes.\r\n\r\n" +
                "4. Can this program save zlibbed versions of files?\r\n" +
                "No. Currently, all files saved by this program are uncompressed. Compress them manually using PES Edit-Crypter.";

            MessageBox.Show(msg, "Help/F.A.Q.", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Blocks typed input that is not digits or that would go beyond four characters; the
        /// length test runs on the text before the new input is added.
        /// </summary>
        private void txtAddTeamId_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBox txtTeamId = sender as TextBox;

            // Setting Handled to true discards the keystroke; for example typing "7" into "1234"
            // is blocked by the length test.
            e.Handled = !(IsTextAllowed(e.Text) && txtTeamId.Text.Length < 4);
        }

        /// <summary>
        /// Accepts strings of zero to four ASCII digits, so the empty string passes too.
        /// </summary>
        private bool IsTextAllowed(string text)
        {
            Regex regex = new Regex("^[0-9]{0,4}$");
            return regex.IsMatch(text);
        }

        /// <summary>
        /// Lets a paste through only when it is a string of at most four digits; any other data or
        /// text cancels the paste.
        /// </summary>
        private void txtAddTeamId_DataPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));

                if (!IsTextAllowed(text))
                {
                    e.CancelCommand();
                }
                else
                {
                    TextBox txtTeamId = sender as TextBox;

                    // Clearing the box first makes an accepted paste replace the old value instead
                    // of being inserted into it, which keeps the result within four digits.
                    txtTeamId.Text = "";
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        
        /// <summary>
        /// Adds a licensed UniColor entry for a team id typed by the user, after checks against the
        /// loaded data and the Team files.
        /// </summary>
        private void btnAddUniColorEntry_Click(object sender, RoutedEventArgs e)
        {
            // An empty box gives -1; the input filters allow only up to four digits, so Parse sees
            // a value from 0 to 9999.
            int newTeamId = (txtAddTeamId.Text.Length > 0 ? Int32.Parse(txtAddTeamId.Text) : -1);

            if (newTeamId == -1)
            {
                MessageBox.Show("Please enter valid team ID", "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            else if (newTeamId > 9999)
            {
                MessageBox.Show("Largest Team ID allowed is 9999", "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            else if (UnicolorEntries.Any(pair => pair.Value.TeamId == newTeamId))
            {
                // Indexing by the id works because every entry's key equals its TeamId.
                MessageBox.Show(String.Format("Cannot add this entry because entry for team with ID {0} ({1}) already exists in UniColor.bin", newTeamId.ToString(), UnicolorEntries[newTeamId].TeamName), "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            else if (UnicolorEntries.Any(pair => pair.Value.RealId == newTeamId))
            {
                // The message names the variant with the highest id, which is the 0x40000
                // unlicensed one when it exists.
                MessageBox.Show(String.Format("Cannot add this entry because unlicensed entry for team with ID {0} ({1}, Fake ID: {2}) already exists in UniColor.bin\n\nYou might want to convert existing entry to licensed.", newTeamId.ToString(), UnicolorEntries.Last(pair => pair.Value.RealId == newTeamId).Value.TeamName, UnicolorEntries.Last(pair => pair.Value.RealId == newTeamId).Value.TeamId), "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // This check also matches Libertadores, ACL and Sudamericana variants, since all
                // of them share the real id.
                return;
            }
            else if (!Teams.Any(pair => pair.Key == newTeamId))
            {
                // A team missing from Teams would have no name, so the entry is refused.
                MessageBox.Show(String.Format("Cannot add this entry because team with ID {0} does not exist in your Team.bin through Team6.bin files.\n\nAdd new teams to Team files first using other external tools, then reopen Kit Studio to add this entry.", newTeamId.ToString()), "WARNING", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var white = new System.Windows.Media.Color();

            white.A = 255;
            white.R = 255;
            white.G = 255;
            white.B = 255;

            // Uses the first name the Teams collection yields for the id, whichever Team file it
            // came from.
            string teamName = Teams[newTeamId].ElementAt(0).Value;

            // The new entry starts with three white kits (default player 1st, 2nd and goalkeeper
            // 1st) and seven unused slots, so it holds ten kits and saves as an 85-byte record
            // with count 3.
            UniColorEntry newEntry = new UniColorEntry(newTeamId, newTeamId, 0x03, teamName, new List<KitEntry>(10){
                new KitEntry(0x00,0x00,white,white),
                new KitEntry(0x01,0x00,white,white),
                new KitEntry(0x10,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white),
                new KitEntry(0xFF,0x00,white,white)
            });

            // The id is at most 9999, below every mask, so the entry belongs to the licensed view.
            UnicolorEntries.Add(newTeamId, newEntry);

            // Only the licensed view is refreshed; the unlicensed one is unaffected by this key.
            this.lvLicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key < this.maskUnlicensedRegular);

            this.changesMade = true;
            this.miSave.IsEnabled = true;

            this.lblStatus.Content = String.Format("Team with ID {0} ({1}) added to licensed Unicolor entries.", newTeamId, teamName);
        }

        /// <summary>
        /// Re-applies the name filter of the list that owns the text box; the text is uppercased on
        /// both sides, so matching ignores case.
        /// </summary>
        private void txtFilter_KeyUp(object sender, KeyEventArgs e)
        {
            // Only letters, top-row and keypad digits, space, backspace and delete trigger
            // filtering; other keys such as arrows or punctuation leave the list unchanged.
            if ((e.Key >= Key.A && e.Key <= Key.Z) || 
                (e.Key >= Key.D0 && e.Key <= Key.D9) || 
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                e.Key == Key.Space || e.Key == Key.Back || e.Key == Key.Delete)
            {
                TextBox txtFilter = sender as TextBox;
                String filterText = txtFilter.Text;

                if (txtFilter.Name == "txtLicFilter")
                {
                    // Remembers the selected team so the selection can be dropped if filtering
                    // hides it; 0 means nothing was selected.
                    int oldSelectedTeamId = 0;
                    if (lvLicensedTeams.SelectedItem != null)
                    {
                        oldSelectedTeamId = ((KeyValuePair<int, UniColorEntry>)lvLicensedTeams.SelectedItem).Value.TeamId;
                    }

                    // An empty filter restores the full licensed view.
                    if (filterText == "")
                    {
                        this.lvLicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key < this.maskUnlicensedRegular);
                        lvLicensedTeams.ScrollIntoView(lvLicensedTeams.SelectedItem);
                    }
                    else
                    {
                        // Entries with a null name are left out whenever a filter is active, since
                        // they cannot be matched.
                        this.lvLicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key < this.maskUnlicensedRegular && item.Value.TeamName != null && item.Value.TeamName.ToUpper().Contains(filterText.ToUpper()));

                        // With no matches, the selection is cleared and the kit grid is collapsed
                        // to zero width so stale kits are not shown.
                        if (lvLicensedTeams.Items.Count == 0)
                        {
                            lvLicensedTeams.SelectedItem = null;
                            this.lvLicensedKits.Width = 0;
                        }
                        else
                        {
                            lvLicensedTeams.ScrollIntoView(lvLicensedTeams.SelectedItem);

                            // When the previously selected team is not among the results, the
                            // selection is cleared and the kit grid hidden.
                            if (oldSelectedTeamId > 0)
                            {
                                var teamExists = lvLicensedTeams.Items.Cast<KeyValuePair<int, UniColorEntry>>().Any(pair => pair.Value.TeamId == oldSelectedTeamId);

                                if (teamExists == false)
                                {
                                    lvLicensedTeams.SelectedItem = null;
                                    this.lvLicensedKits.Width = 0;
                                }
                            }
                        }
                    }
                }
                else if (txtFilter.Name == "txtUnlicFilter")
                {
                    int oldSelectedTeamId = 0;
                    if (lvUnlicensedTeams.SelectedItem != null)
                    {
                        oldSelectedTeamId = ((KeyValuePair<int, UniColorEntry>)lvUnlicensedTeams.SelectedItem).Value.TeamId;
                    }

                    if (filterText == "")
                    {
                        this.lvUnlicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key > this.maskUnlicensedRegular);
                        lvUnlicensedTeams.ScrollIntoView(lvUnlicensedTeams.SelectedItem);
                    }
                    else
                    {
                        // Same rule as the licensed filter, applied to keys above 0x40000.
                        this.lvUnlicensedTeams.ItemsSource = UnicolorEntries.Where(item => item.Key > this.maskUnlicensedRegular && item.Value.TeamName != null && item.Value.TeamName.ToUpper().Contains(filterText.ToUpper()));

                        // With no matches, the licensing and delete actions are disabled because
                        // nothing can be selected.
                        if (lvUnlicensedTeams.Items.Count == 0)
                        {
                            lvUnlicensedTeams.SelectedItem = null;
                            this.btnDeleteUniColorEntry.IsEnabled = false;
                            chkLicenseInTeamBinToo.IsEnabled = false;
                            this.btnLicenseTeams.IsEnabled = false;
                        }
                        else
                        {
                            lvUnlicensedTeams.ScrollIntoView(lvUnlicensedTeams.SelectedItem);

                            // If the old selection is filtered out, the actions are disabled as
                            // well, keeping them in step with the cleared selection.
                            if (oldSelectedTeamId > 0)
                            {
                                var teamExists = lvUnlicensedTeams.Items.Cast<KeyValuePair<int, UniColorEntry>>().Any(pair => pair.Value.TeamId == oldSelectedTeamId);

                                if (teamExists == false)
                                {
                                    lvUnlicensedTeams.SelectedItem = null;
                                    this.btnDeleteUniColorEntry.IsEnabled = false;
                                    chkLicenseInTeamBinToo.IsEnabled = false;
                                    this.btnLicenseTeams.IsEnabled = false;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
