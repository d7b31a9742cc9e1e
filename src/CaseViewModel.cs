/*
 * Builds the display form of one case. It reads the case's lines from the repository by position
 * and matches each line to its dictionary record. For each line it lists the dictionary's ID items
 * followed by that record's own items, each with its label, the text cut from the line, and a
 * value label looked up through the shared cacher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSPro.Data;

namespace DataViewer
{
    /// <summary>A case: each record with its label and each item's label, code and value label.</summary>
    public class CaseViewModel
    {
        public CaseViewModel(DataRepository repository, FormattedValueCacher formattedValueCacher, CaseKeyViewModel caseKeyViewModel)
        {
            PositionInRepository = caseKeyViewModel.PositionInRepository;
            var dictionary = repository.Dictionary;

            // Records keep the order of the case's lines, so a record that repeats in the case
            // shows once per line.
            Records = repository.ReadCasetainer(PositionInRepository).Select(line =>
            {
                var record = dictionary.GetRecord(line);

                return new CaseRecordViewModel
                {
                    Label = record.Label,
                    Items = dictionary.IdItems.Concat(record.Items).Select(item => new CaseItemViewModel
                    {
                        Label = item.Label,
                        Code = item.GetValue(line),
                        ValueLabel = formattedValueCacher.GetValueLabel(item, item.GetValue(line))
                    }).ToList()
                };
            }).ToList();
        }

        public long PositionInRepository { get; private set; }
        public List<CaseRecordViewModel> Records { get; private set; }
    }

    public class CaseRecordViewModel
    {
        public String Label { get; set; }
        public List<CaseItemViewModel> Items { get; set; }
    }

    public class CaseItemViewModel
    {
        public String Label { get; set; }
        public String Code { get; set; }
        public String ValueLabel { get; set; }
    }
}
