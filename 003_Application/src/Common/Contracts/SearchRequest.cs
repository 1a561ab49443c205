/*
 * Paging parameters that default to page 1 with 50 items per page.
 */
namespace Application.Common.Contracts
{
    public class SearchRequest
    {
        public int PageSize { get; set; } = 50;
        public int CurrentPage { get; set; } = 1;
    }
}
