// Stand-in for the unserved ABP package Volo.Abp.Ddd.Application.Contracts: the list result DTOs.
using System.Collections.Generic;

namespace Volo.Abp.Application.Dtos
{
    public class ListResultDto<T>
    {
        private IReadOnlyList<T> _items;

        public IReadOnlyList<T> Items
        {
            get => _items ??= new List<T>();
            set => _items = value;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }
    }
}
