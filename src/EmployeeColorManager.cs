/*
 * Persists a list of WPF colors as a JSON array of strings in EmployeeColors.json under the
 * roaming application-data V-Shift folder. LoadColors parses each stored string back into a Color,
 * and SaveColors replaces the whole file. Both methods swallow every exception, so callers get an
 * empty list or a silent no-op instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;

namespace V_Shift
{
    public static class EmployeeColorManager
    {
        private static readonly string ColorDataFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "V-Shift",
            "EmployeeColors.json");

        public static List<Color> LoadColors()
        {
            try
            {
                if (!File.Exists(ColorDataFilePath))
                    return new List<Color>();

                string json = File.ReadAllText(ColorDataFilePath);
                var colorStrings = JsonConvert.DeserializeObject<List<string>>(json);
                // A single string that ColorConverter cannot parse throws inside the projection,
                // so the catch discards the whole list and not just that entry.
                return colorStrings?.Select(c => (Color)ColorConverter.ConvertFromString(c))
                       .ToList() ?? new List<Color>();
            }
            catch
            {
                return new List<Color>();
            }
        }

        public static void SaveColors(List<Color> colors)
        {
            try
            {
                // Color.ToString gives the #AARRGGBB form, which ConvertFromString reads back on
                // load.
                var colorStrings = colors.Select(c => c.ToString()).ToList();
                string json = JsonConvert.SerializeObject(colorStrings, Formatting.Indented);
                File.WriteAllText(ColorDataFilePath, json);
            }
            catch
            {
                // 色データの保存失敗は静かに処理
            }
        }
    }
}
