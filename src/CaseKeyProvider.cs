/*
 * Supplies case keys to a paged list. The search text, case status, iteration method and order are
 * fixed when the provider is built. Each count or page request goes straight to the repository,
 * and each key it returns is wrapped in a view model. A different search or filter therefore needs
 * a new provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSPro.Data;

namespace DataViewer
{
    /// <summary>The keys of the repository's cases that the search text and filters select.</summary>
    public class CaseKeyProvider : IItemsProvider<CaseKeyViewModel>
    {
        private readonly DataRepository repository;
        private readonly String searchText;
        private readonly CasetainerIterationMethod method;
        private readonly CasetainerIterationOrder order;
        private readonly CasetainerIterationCaseStatus status;

        public CaseKeyProvider(DataRepository repository, String searchText, CasetainerIterationMethod method,
            CasetainerIterationOrder order, CasetainerIterationCaseStatus status)
        {
            this.repository = repository;
            this.searchText = searchText;
            this.method = method;
            this.order = order;
            this.status = status;
        }

        public int FetchCount()
        {
            // The count takes only the search text and status; method and order change the
            // sequence of keys, not how many there are.
            return repository.GetNumberCasetainersFiltered(searchText, status);
        }

        public IList<CaseKeyViewModel> FetchRange(int startIndex, int count)
        {
            return repository.GetCasetainerKeys(searchText, method, order, status, startIndex, count)
                .Select(key => new CaseKeyViewModel(key)).ToList();
        }
    }
}
