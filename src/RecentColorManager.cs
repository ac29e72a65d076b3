/*
 * Stores recently used colors as a JSON list of color strings in a file under roaming application
 * data. The static constructor fixes the path and creates the folder once, before either method
 * runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Media;

namespace V_Shift
{
    public static class RecentColorManager
    {
        private static readonly string RecentColorsFilePath;

        static RecentColorManager()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appFolder = Path.Combine(appDataPath, "V-Shift");
            RecentColorsFilePath = Path.Combine(appFolder, "recent_colors.json");

            // フォルダがなければ作成
            string directory = Path.GetDirectoryName(RecentColorsFilePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static List<Color> LoadRecentColors()
        {
            if (!File.Exists(RecentColorsFilePath)) return new List<Color>();

            try
            {
                string json = File.ReadAllText(RecentColorsFilePath);
                var colorStrings = JsonConvert.DeserializeObject<List<string>>(json);
                // A string that fails to convert sends the whole load to the catch, which returns
                // an empty list. A file holding null also gives an empty list.
                return colorStrings?.Select(hex => (Color)ColorConverter.ConvertFromString(hex)).ToList() ?? new List<Color>();
            }
            catch
            {
                return new List<Color>();
            }
        }

        public static void SaveRecentColors(List<Color> colors)
        {
            try
            {
                // Each color is saved in its string form, which ColorConverter parses back on
                // load. Any failure while writing is silently dropped.
                var colorStrings = colors.Select(c => c.ToString()).ToList();
                string json = JsonConvert.SerializeObject(colorStrings, Formatting.Indented);
                File.WriteAllText(RecentColorsFilePath, json);
            }
            catch
            {
                // エラーは無視
            }
        }
    }
}
