/*
 * A paging request with a nullable page size, a nullable page index and a typed filter.
 * DefaultValue is metadata only and does not assign these values.
 */
using System.ComponentModel;

namespace Peldetix.WebUI.Server.WebAPI
{
    public class RequestDto<TFilter>
        where TFilter : RequestFilterBaseDto
    {
        [DefaultValue(20)]
        public int? PageSize { get; set; }

        [DefaultValue(0)]
        public int? PageIndex { get; set; }

        public TFilter Filter { get; set; }
    }
}
