/*
 * Wraps another paginator so that only pages from startPage to endPage (both 1-based, both
 * included) are returned. Pages outside that range come back as DocumentPage.Missing, and the page
 * count is capped at endPage. The other members pass straight through to the wrapped paginator.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace V_Shift
{
    /// <summary>
    /// 印刷プレビュー表示専用の限定Paginator
    /// </summary>
    public class LimitedDocumentPaginator : DocumentPaginator
    {
        private readonly DocumentPaginator _basePaginator;
        private readonly int _startPage;
        private readonly int _endPage;

        public LimitedDocumentPaginator(DocumentPaginator basePaginator, int startPage, int endPage)
        {
            _basePaginator = basePaginator;
            _startPage = startPage;
            _endPage = endPage;
            // The wrapped page count is computed up front, so PageCount can be read at once.
            _basePaginator.ComputePageCount();
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // pageNumber is 0-based. With startPage 3 and endPage 5, index 1 (page 2) is Missing
            // and index 4 returns page 5.
            if (pageNumber + 1 < _startPage || pageNumber + 1 > _endPage)
                return DocumentPage.Missing;
            return _basePaginator.GetPage(pageNumber);
        }

        public override bool IsPageCountValid => _basePaginator.IsPageCountValid;

        /// <summary>
        /// With endPage 5 and 8 source pages this gives 5, so indexes 0–1 still exist but are
        /// Missing.
        /// </summary>
        public override int PageCount => Math.Min(_endPage, _basePaginator.PageCount);

        public override Size PageSize { 
            get =>_basePaginator.PageSize;
            set => _basePaginator.PageSize = value;
        }

        public override IDocumentPaginatorSource Source => _basePaginator.Source;
    }
}
