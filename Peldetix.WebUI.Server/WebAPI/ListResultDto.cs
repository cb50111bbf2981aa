namespace Peldetix.WebUI.Server.WebAPI
{
    /// <summary>
    /// One page of a list with the count of all entries; without a count, the page length is the total.
    /// </summary>
    public class ListResultDto<T>
    {
        public ListResultDto(List<T> items, int total)
        {
            Items = items;
            Total = total;
        }

        public ListResultDto(List<T> items) : this(items, items.Count)
        {
        }

        public List<T> Items { get; set; }

        public int Total { get; set; }
    }
}
