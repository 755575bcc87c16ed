/*
 * Models a lookup table as a display name, a file path and an optional thumbnail path, built from
 * .cube files. Entries come from a file dialog, which also writes the chosen path into an effect's
 * string parameter, or from scanning one folder's top level. The folder scan can split files into
 * camera LUTs and looks, using LookLUTNameDict to turn numbered file names into titles.
 * FirstIndexInCollection then finds an entry by name, tolerating the underscore-to-space swap made
 * when names are built.
 */
using Microsoft.Win32;

using CalsaVel.Vegas;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;


namespace CalsaVel.Vegas.ColorGradingPanel.Controls
{
    public class LUT
    {
        public LUT()
        {

        }

        public string Name { get; set; }
        public string Path { get; set; }

        public string ThumbLUT { get; set; }

        public LUT(string name, string path, string thumbLut = null)
        {
            this.Name = name;
            this.Path = path;
            this.ThumbLUT = thumbLut;
        }

        public bool Equals(LUT other)
        {
            return Name == other.Name && Path == other.Path;
        }

        private static LUT GetLUT(string filePath)
        {
            // The extension test is a case-insensitive substring match, so any path containing
            // ".cube" passes; a missing file also yields null.
            if (!filePath.ToLowerInvariant().Contains(".cube") || !File.Exists(filePath))
                return null;

            FileInfo fileInfo = new FileInfo(filePath);
            // The name is the file name with its extension text removed, e.g. "Film.CUBE" becomes
            // "Film"; no thumbnail is set.
            return new LUT(fileInfo.Name.Replace(fileInfo.Extension, ""), fileInfo.FullName);
        }

        public static LUT AddLutFilter(Effect effect, string parameterName)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Cube format (.cube)|*.cube|All files (*.*)|*.*";
            openFileDialog.RestoreDirectory = true;

            // Cancelling the dialog, a missing or non-string parameter, or an exception all end in
            // the null return below.
            if (openFileDialog.ShowDialog() == true)
            {
                if (effect.OFXEffect.FindParameterByName(parameterName) is OFXStringParameter parameter)
                {
                    try
                    {
                        FileInfo file = new FileInfo(openFileDialog.FileName);
                        // The parameter is written before GetLUT checks the file, so a chosen file
                        // without .cube in its path is stored while null is returned.
                        parameter.Value = file.FullName;
                        return GetLUT(file.FullName);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            return null;
        }
        public static ObservableCollection<LUT> AddLutsFromPath(string path, string defaultIconPath = null)
        {
            var directory = new DirectoryInfo(path);
            var lutFiles = directory.GetFiles("*.cube", SearchOption.TopDirectoryOnly);
            var luts = new ObservableCollection<LUT>();

            foreach (var file in lutFiles)
            {
                var lutName = file.Name.Replace(".cube", "");
                lutName = lutName.Replace('_', ' ');

                // The thumbnail is a .png beside the LUT with the same base name; when absent the
                // default icon path is used, which may be null.
                var thumbLUTPath = file.FullName.Replace(".cube", ".png");
                if (!System.IO.File.Exists(thumbLUTPath))
                {
                    thumbLUTPath = defaultIconPath;
                }
                luts.Add(new LUT(lutName, file.FullName, thumbLUTPath));
            }
            luts = new ObservableCollection<LUT>(luts.OrderBy(i => i.Name));
            return luts;
        }
        public static void AddLutsFromPath(string path, ObservableCollection<LUT> cameraLuts, ObservableCollection<LUT> lookLuts)
        {
            var directory = new DirectoryInfo(path);
            var lutFiles = directory.GetFiles("*.cube", SearchOption.TopDirectoryOnly);
            // Both collections belong to the caller and are cleared and refilled in place, so the
            // caller keeps the same instances.
            cameraLuts.Clear();
            lookLuts.Clear();
            // This entry has an empty path and is added before the scan, so it always sits at
            // index 0 of the looks.
            lookLuts.Add(new LUT(Vegas.LRZ("VegasUtilities.AutoSave.None"), ""));

            foreach (var file in lutFiles)
            {
                // File names of seven characters or fewer that are listed in LookLUTNameDict
                // ("1.cube" to "41.cube") are treated as bundled looks; all others are camera LUTs.
                if (file.Name.Length > 7 || !LookLUTNameDict.ContainsKey(file.Name))
                {
                    // E.g. "Custom_Grade.cube" becomes the camera LUT "Custom Grade", while
                    // "12.cube" goes to the else branch as "Winter is Coming".
                    var lutName = file.Name.Replace(".cube", "");
                    lutName = lutName.Replace('_', ' ');

                    cameraLuts.Add(new LUT(lutName, file.FullName));

                }
                else
                {
                    // Only short names present in LookLUTNameDict reach this branch.
                    lookLuts.Add(new LUT(LookLUTNameDict[file.Name], file.FullName));
                }

            }

            // Camera LUTs are sorted by name and copied back into the same collection; look LUTs
            // stay in the order GetFiles returned them.
            var sortedCameraLuts = cameraLuts.OrderBy(i => i.Name).ToList();
            cameraLuts.Clear();
            foreach (var lut in sortedCameraLuts)
                cameraLuts.Add(lut);
        }

        public int FirstIndexInCollection(ObservableCollection<LUT> lutCollection)
        {
            // Returns -1 for a null collection or when no entry matches; otherwise the first match
            // wins.
            if (lutCollection == null)
                return -1;

            for (int i = 0; i < lutCollection.Count; i++)
            {
                if (lutCollection[i].Name == this.Name)
                    return i;

                // The second test undoes the underscore-to-space swap made when names are built:
                // an entry "Warm Film" matches a LUT named "Warm_Film".
                if (lutCollection[i].Name.Trim().Replace(' ', '_') == this.Name.Trim())
                    return i;
            }
            return -1;
        }

        public static ObservableCollection<LUT> RenameTitle(ObservableCollection<LUT> lookLuts)
        {
            // Names are replaced on the same objects: "5" becomes "Losing Private Brian", while
            // already mapped titles match no key and stay unchanged.
            foreach (var lut in lookLuts)
            {
                if (LookLUTNameDict.ContainsKey(lut.Name + ".cube"))
                {
                    lut.Name = LookLUTNameDict[lut.Name + ".cube"];
                }
            }
            return lookLuts;

        }

        /// <summary>
        /// Keys are file names with extension, compared case-sensitively; the field is public and
        /// writable, so all callers share one mutable map.
        /// </summary>
        public static Dictionary<string, string> LookLUTNameDict = new Dictionary<string, string>()
        {
            {"1.cube", "Conception"},
            {"2.cube", "Crime City"},
            {"3.cube", "Grand Berlin Hotel"},
            {"4.cube", "Hug Club"},
            {"5.cube", "Losing Private Brian"},
            {"6.cube", "Modfather"},
            {"7.cube", "Nade Gunner"},
            {"8.cube", "Nemesis"},
            {"9.cube", "Pirates of the Atlantic"},
            {"10.cube", "The Tom"},
            {"11.cube", "The Wobbit"},
            {"12.cube", "Winter is Coming"},
            {"13.cube", "90s Music Video"},
            {"14.cube", "Beer and Clothing in Las Vegas"},
            {"15.cube", "Dan's Labyrinth"},
            {"16.cube", "Incarnation"},
            {"17.cube", "Lutney Lope"},
            {"18.cube", "Muffelo 33"},
            {"19.cube", "Rad Jack 2015"},
            {"20.cube", "The Block"},
            {"21.cube", "The Book of Lie"},
            {"22.cube", "Urban Area"},
            {"23.cube", "Golden Field"},
            {"24.cube", "Teal and Orange (Version One)"},
            {"25.cube", "Downtown"},
            {"26.cube", "Clean Film Look"},
            {"27.cube", "Feeling Blue"},
            {"28.cube", "Cinematic"},
            {"29.cube", "Spring Heat"},
            {"30.cube", "Old Poster"},
            {"31.cube", "Siberian Winter"},
            {"32.cube", "Film Print"},
            {"33.cube", "Swampy Place"},
            {"34.cube", "Summer Warmth"},
            {"35.cube", "Dusty Storm"},
            {"36.cube", "Numero Siete"},
            {"37.cube", "Teal and Orange (Version Two)"},
            {"38.cube", "Ektar"},
            {"39.cube", "Blockbuster Movie"},
            {"40.cube", "Vintage Film Strip"},
            {"41.cube", "Atlantic Coast"},
        };
    }
}
