/*
 * Copies a case key's key, label and repository position into read-only properties, for display
 * and for reading the case back later.
 */
using System;
using CSPro.Data;

namespace DataViewer
{
    public class CaseKeyViewModel
    {
        public CaseKeyViewModel(CasetainerKey casetainerKey)
        {
            Key = casetainerKey.key;
            Label = casetainerKey.label;
            PositionInRepository = casetainerKey.positionInRepository;
        }

        public String Key { get; private set; }
        public String Label { get; private set; }
        public long PositionInRepository { get; private set; }
    }
}
