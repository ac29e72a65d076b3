/*
 * Plain data holder for one announcement read from JSON; every property is settable and none is
 * validated, so unset strings stay null.
 */
using System;

namespace V_Shift
{
    /// <summary>
    /// お知らせモデル（JSON: Announce{version}.json の内容に対応）
    /// </summary>
    public class AnnounceModel
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string ImageUrl { get; set; }
        public int Version { get; set; }
        public bool IsRead { get; set; }
        public DateTime Date { get; set; }
    }
}
