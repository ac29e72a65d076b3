/*
 * Shape of the favorites JSON file: a list of path and flag pairs, empty by default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace V_Shift
{
    public class FavoriteData
    {
        public List<FavoriteItem> Favorites { get; set; } = new List<FavoriteItem>();
    }

    public class FavoriteItem
    {
        public string FilePath { get; set; }
        public bool IsFavorite { get; set; }
    }
}
